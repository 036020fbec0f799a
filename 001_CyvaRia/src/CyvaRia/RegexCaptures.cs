using System.Text.RegularExpressions;


namespace CyvaRia
{
  public static class RegexCaptures
  {
    /// <summary>
    /// The first group of the first match, or null when nothing matches.
    /// </summary>
    public static string ExtractOne(string pattern, string input, RegexOptions options)
    {
      Match match = Regex.Match(input, pattern, options);
      return match.Success ? match.Groups[1].Value : null;
    }
  }
}
