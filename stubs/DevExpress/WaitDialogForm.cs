// Stand-in for DevExpress.Utils.WaitDialogForm, a commercial WinForms component that no package
// registry here serves: a small borderless form that shows a caption under a title while the
// caller loads data. Show and Close are the Form's own.
using System.Drawing;
using System.Windows.Forms;

namespace DevExpress.Utils
{
    public class WaitDialogForm : Form
    {
        public WaitDialogForm(string caption, string title)
        {
            this.Text = title;
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.ClientSize = new Size(260, 60);
            this.Controls.Add(new Label { Text = caption, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        }
    }
}
