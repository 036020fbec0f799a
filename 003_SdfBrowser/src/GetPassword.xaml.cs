/*
 * Modal password prompt: OK copies the entered password into Password and closes the window with a
 * true dialog result.
 */
using System.Windows;
using System.Windows.Controls;

namespace SdfBrowser {
    /// <summary>
    /// Interaction logic for GetPassword.xaml
    /// </summary>
    public partial class GetPassword : Window {
    public string Password { get; private set; }
      
        public GetPassword() {
            InitializeComponent();
        }

        private void ok_Click(object sender, RoutedEventArgs e) {
            // The value is copied before closing, so callers can still read Password after the
            // window is gone.
            this.Password = this.pass.Password;
            this.DialogResult = true;
            Close();
        }
    }
}
