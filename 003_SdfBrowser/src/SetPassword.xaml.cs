/*
 * Modal dialog for changing a password: OK checks that both new-password entries match, then
 * exposes the old and new passwords and closes with a true dialog result.
 */
namespace SdfBrowser {
    /// <summary>
    /// Interaction logic for SetPassword.xaml
    /// </summary>
    public partial class SetPassword :System.Windows.Window   {
        public string OldPassword { get; private set; }
        public string NewPassword { get; private set; }
        
        public SetPassword() {
            InitializeComponent();
        }

        private void ok_Click(object sender, System.Windows.RoutedEventArgs e) {
            // On a mismatch the dialog stays open with neither property set, and focus returns to
            // the first new-password box.
            if (npass1.Password != npass2.Password) {
                CyvaRia.Alerts.Error("Passwords not match");
                npass1.Focus();
                return;
            }
            this.OldPassword = this.pass.Password;
            this.NewPassword = this.npass1.Password;
            this.DialogResult = true;
            Close();
        }
    }
}
