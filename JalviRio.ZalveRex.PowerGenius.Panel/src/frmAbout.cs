using System.Drawing;
using System.Windows.Forms;

namespace JalviRio.ZalveRex.PowerGenius.Panel
{
    /// <summary>
    /// The program's name and version, and a button that closes the form.
    /// </summary>
    public class frmAbout : Form
    {
        public frmAbout()
        {
            // Init Form:
            this.Text = "About";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(300, 120);

            // Name and Version:
            this.Controls.Add(new Label
            {
                Text = string.Format("Power Genius\r\nVersion {0}", App.MinVersion),
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill
            });

            // Close:
            var btnOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            this.Controls.Add(btnOK);
            this.AcceptButton = btnOK;
        }
    }
}
