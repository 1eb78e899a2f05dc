/*
 * Shows the status snapshot that the unit sends by UDP. Start opens a socket on a port the OS
 * chooses and asks the unit, through Device.Snapshot, to send to that port. A background thread
 * then waits for datagrams from the address that Snapshot returned. Each accepted datagram
 * replaces the text, split so that each space-separated field sits on its own line. Stop closes
 * the socket, which makes the thread's Receive throw and so ends the thread.
 */
using System;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace JalviRio.ZalveRex.PowerGenius.Panel
{
    /// <summary>
    /// Shows the status snapshot that the unit sends by UDP. It starts once when first shown, and
    /// Start again takes a new one; closing the form ends the listening.
    /// </summary>
    public class frmSnapshot : Form
    {
        private readonly Client.Device device;
        private readonly TextBox txtSnapshot;
        private UdpClient listener;

        public frmSnapshot(Client.Device device)
        {
            this.device = device;

            // Init Form:
            this.Text = "Snapshot";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(360, 480);
            this.txtSnapshot = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Font = new Font(FontFamily.GenericMonospace, 9)
            };
            this.Controls.Add(this.txtSnapshot);

            this.Shown += (ss, ee) => this.Start();
            this.FormClosed += (ss, ee) => this.Stop();
        }

        public void Start()
        {
            // Closing any earlier socket first ends its listening thread, so only one listener
            // runs at a time.
            this.Stop();
            this.txtSnapshot.Text = "Waiting for the snapshot...";

            // Listen on a free port, then ask the unit to send there:
            var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            this.listener = udp;
            try
            {
                var from = this.device.Snapshot(((IPEndPoint)udp.Client.LocalEndPoint).Port);
                // The thread is given this socket directly, not the field. A later Start that
                // replaces the field therefore cannot switch the socket under a running thread.
                new Thread(() => this.Listen(udp, from)) { IsBackground = true }.Start();
            }
            catch (Exception ex)
            {
                this.txtSnapshot.Text = ex.Message;
                this.Stop();
            }
        }

        private void Stop()
        {
            this.listener?.Close();
            this.listener = null;
        }

        private void Listen(UdpClient udp, IPAddress from)
        {
            // Closing the socket, or the form going away, ends the loop through these exceptions.
            // They are swallowed silently because they are how the thread stops.
            try
            {
                while (true)
                {
                    var endpoint = new IPEndPoint(IPAddress.Any, 0);
                    var data = udp.Receive(ref endpoint);
                    // Datagrams from any other address are ignored, and the loop waits again.
                    if (!endpoint.Address.Equals(from))
                        continue;

                    // One field a line:
                    var text = Encoding.UTF8.GetString(data).Replace(" ", Environment.NewLine);
                    // The text box belongs to the UI thread, so the update is queued there.
                    this.BeginInvoke(new Action(() => this.txtSnapshot.Text = text));
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }
    }
}
