namespace CyvaRia
{
  public static class StringExtensions
  {
    /// <summary>
    /// Raises the first letter: "ddl" gives "Ddl".
    /// </summary>
    public static string Capitalize(this string text)
    {
      return string.IsNullOrEmpty(text) ? text : char.ToUpper(text[0]) + text.Substring(1);
    }
  }
}
