/*
 * Upgrades a unit's firmware over a connection this form opens for itself from the DeviceInfo. The
 * user chooses a file, which enables the Upgrade button. Clicking it runs Upgrade on a worker
 * task. That method connects, waits up to ten seconds for the connection to report Connected or
 * Unauthorized, sends the file's bytes with Device.Upgrade, and always disconnects. Every outcome,
 * including exceptions, comes back as a message string that the click handler shows.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using JalviRio.ZalveRex.PowerGenius.Client;

namespace JalviRio.ZalveRex.PowerGenius.Panel
{
    /// <summary>
    /// Sends a firmware file to the unit over a connection of its own; the caller disconnects its
    /// own connection before and reconnects after.
    /// </summary>
    public class frmUpgrade : Form
    {
        private readonly DeviceInfo info;
        private readonly TextBox txtFile = new TextBox { Dock = DockStyle.Top, ReadOnly = true };
        private readonly Label lblResult = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
        private readonly Button btnUpgrade = new Button { Text = "Upgrade", Dock = DockStyle.Bottom, Enabled = false };

        public frmUpgrade(DeviceInfo info)
        {
            this.info = info;

            // Init Form:
            this.Text = "Upgrade firmware";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(380, 200);

            // Unit:
            var lblUnit = new Label
            {
                Dock = DockStyle.Top,
                Height = 50,
                Text = string.Format("{0}\r\nS/N: {1}   FW: {2}\r\n{3}", info.Name, info.SerialNumber, info.Version,
                    info.IsCompatable() ? "The firmware matches this program." : "The firmware does not match this program.")
            };

            // Firmware File:
            var btnBrowse = new Button { Text = "Choose firmware file...", Dock = DockStyle.Top };
            btnBrowse.Click += BtnBrowse_Click;
            this.btnUpgrade.Click += BtnUpgrade_Click;

            // Docked controls are laid out in reverse order of adding. So lblUnit, added last,
            // sits at the very top, with the browse button and the file box below it. The Upgrade
            // button is at the bottom, and the result label, added first, fills the space left
            // over.
            this.Controls.Add(this.lblResult);
            this.Controls.Add(this.btnUpgrade);
            this.Controls.Add(this.txtFile);
            this.Controls.Add(btnBrowse);
            this.Controls.Add(lblUnit);
        }

        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog { Title = "Firmware file", Filter = "All files (*.*)|*.*" })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    this.txtFile.Text = dialog.FileName;
                    // The Upgrade button stays disabled until a file has been chosen.
                    this.btnUpgrade.Enabled = true;
                }
            }
        }

        private async void BtnUpgrade_Click(object sender, EventArgs e)
        {
            this.btnUpgrade.Enabled = false;
            this.lblResult.Text = "Upgrading...";
            var file = this.txtFile.Text;

            // The connection's events would be raised on this thread, so the work runs on another:
            this.lblResult.Text = await Task.Run(() => this.Upgrade(file));
            // The button is re-enabled after every outcome, because Upgrade reports failures as
            // text and does not throw.
            this.btnUpgrade.Enabled = true;
        }

        private string Upgrade(string file)
        {
            try
            {
                var firmware = File.ReadAllBytes(file);
                // This is a new connection of its own. The caller's connection is not used.
                var device = this.info.Create();
                var reached = new ManualResetEventSlim();
                // The handler is attached before Connect, so a status reached right away is not
                // missed. Either Connected or Unauthorized ends the wait.
                device.OnStatusUpdated += (ss, ee) =>
                {
                    var status = ((DeviceStatus)ss).Status;
                    if (status == ConnectStatus.Connected || status == ConnectStatus.Unauthorized)
                        reached.Set();
                };
                device.Connect();
                try
                {
                    // If neither status arrives within ten seconds, the method gives up and
                    // returns a message.
                    if (!reached.Wait(TimeSpan.FromSeconds(10)))
                        return "No connection to " + this.info.Address;
                    // The event fires for both states, so the current status tells them apart.
                    if (device.Status.Status == ConnectStatus.Unauthorized)
                        return "The unit refused the connection (unauthorized).";

                    device.Upgrade(firmware);
                    return "Upgrade complete.";
                }
                finally
                {
                    // Disconnect runs on every path out of the inner block, including when Upgrade
                    // throws. That exception then reaches the outer catch and becomes "Upgrade
                    // failed: " with its message.
                    device.Disconnect();
                }
            }
            catch (Exception ex)
            {
                return "Upgrade failed: " + ex.Message;
            }
        }
    }
}
