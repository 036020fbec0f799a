/*
 * A fixed-size dialog, centred on its parent, that shows the program name and the entry assembly's
 * version above one OK button.
 */
using System.Drawing;
using System.Windows.Forms;
using CyvaRia;

namespace SdfBrowser
{
    /// <summary>
    /// Shows the program's name and version.
    /// </summary>
    public class AboutBox : Form
    {
        public AboutBox()
        {
            Text = "About SdfBrowser";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(300, 120);

            Label label = new Label
            {
                Text = "SdfBrowser\r\nVersion " + Misc.AppVersion,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Top,
                Height = 80
            };
            // x 112 centres a button of the default 75 width in the 300-wide client, (300 - 75) /
            // 2 = 112.5; y 85 puts it just below the 80-high label.
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(112, 85) };
            Controls.Add(label);
            Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = ok;
        }
    }
}
