using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;


namespace CyvaRia
{
  public static class Misc
  {
    /// <summary>
    /// The running program's .exe.
    /// </summary>
    public static string ExePath
    {
      get { return Application.ExecutablePath; }
    }

    /// <summary>
    /// The running program's folder, where its files ship.
    /// </summary>
    public static string ExeDirectory
    {
      get { return AppDomain.CurrentDomain.BaseDirectory; }
    }

    /// <summary>
    /// This program's folder in the user's application data, created when missing.
    /// </summary>
    public static string UserDirectory
    {
      get
      {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
          Path.GetFileNameWithoutExtension(ExePath));
        Directory.CreateDirectory(dir);
        return dir;
      }
    }

    public static string AppVersion
    {
      get { return Assembly.GetEntryAssembly().GetName().Version.ToString(); }
    }
  }
}
