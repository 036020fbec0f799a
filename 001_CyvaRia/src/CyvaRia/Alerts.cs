using System;
using System.Windows.Forms;


namespace CyvaRia
{
  /// <summary>
  /// The program's message boxes. A text given with no args is shown as it is, unformatted.
  /// </summary>
  public static class Alerts
  {
    static string Text(string format, object[] args)
    {
      return args == null || args.Length == 0 ? format : String.Format(format, args);
    }

    public static void Error(string format, params object[] args)
    {
      MessageBox.Show(Text(format, args), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    public static void Error(Exception ex)
    {
      Error(ex.Message);
    }

    public static void Warning(string format, params object[] args)
    {
      MessageBox.Show(Text(format, args), "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    public static void Info(string format, params object[] args)
    {
      MessageBox.Show(Text(format, args), "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// True when the user answers Yes.
    /// </summary>
    public static bool Ask(string format, params object[] args)
    {
      return MessageBox.Show(Text(format, args), "Question", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
    }

    /// <summary>
    /// Writes the exception to the debug output; no box is shown.
    /// </summary>
    public static void Debug(Exception ex)
    {
      System.Diagnostics.Debug.WriteLine(ex);
    }
  }
}
