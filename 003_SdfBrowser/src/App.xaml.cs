using System.Linq;
using System.Windows;

namespace SdfBrowser
{
    /// <summary>
    /// The program: it opens MainWindow, which reads the command line.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            MainWindow window = new MainWindow();
            // A .sdf-auto file on the command line closes the window once its action is done,
            // unless it asks to keep it open.
            if (Windows.Cast<Window>().Contains(window))
                window.Show();
            else
                Shutdown();
        }
    }
}
