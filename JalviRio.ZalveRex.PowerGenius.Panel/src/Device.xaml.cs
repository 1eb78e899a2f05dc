/*
 * Shows one device in its own window. The constructor builds a client for the chosen DeviceInfo,
 * subscribes to its status updates and connects. Each update then drives the labels, the
 * visibility of the display area, history records and alarm entries. Window position and the
 * always-on-top flag are read from App.Registry when the window source is initialised, and written
 * back on close, after which a new Main window is shown. Menu actions that open modal dialogs
 * clear Topmost first and restore it afterwards.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Timers;
using JalviRio.ZalveRex.PowerGenius.Client;
using JalviRio.ZalveRex.PowerGenius.Classes;
using JalviRio.ZalveRex.PowerGenius.Panel.Controls;
using System.Windows.Threading;
using JalviRio.ZalveRex.PowerGenius.Panel.Classes;

namespace JalviRio.ZalveRex.PowerGenius.Panel
{
    /// <summary>
    /// Interaction logic for Device.xaml
    /// </summary>
    public partial class Device : Window
    {
        public Client.Device CurrentDevice { get; set; }
        public DeviceInfo Info { get; set; }

        /// <summary>
        /// Holds the one open snapshot form; it is reset to null when that form closes, so the
        /// shortcut creates a new one next time.
        /// </summary>
        private frmSnapshot snapshot;
        /// <summary>
        /// Tracks whether the current error has already been logged, so one continuous error
        /// produces a single alert entry.
        /// </summary>
        private bool hasAlarm = false;

        public Device(DeviceInfo device, string authCode = null)
        {
            // Initialize Window Source:
            this.Info = device;
            // authCode is optional and is passed to the client unchanged. PollRate stays null
            // unless -t was given.
            this.CurrentDevice = new Client.Device(device.Name, device.Address, device.Port, authCode);
            this.CurrentDevice.PollRate = App.PollRate;

            this.InitializeComponent();

            // Bind Title Label:
            this.lblTitle.Content = device.Name;
            this.Title = device.Name;

            // Reset Display Area:
            this.deviceDisplay.Visibility = System.Windows.Visibility.Hidden;
            // These labels show the DeviceInfo values until the first Connected update replaces
            // them with values from the client.
            this.deviceDisplay.lblSN.Content = string.Format("S/N: {0}", device.SerialNumber);
            this.deviceDisplay.lblFW.Content = string.Format("FW: {0}", device.Version);

            // The handler is attached before Connect so that status updates raised by the
            // connection reach this window.
            this.CurrentDevice.OnStatusUpdated += CurrentDevice_OnStatusUpdated;
            this.CurrentDevice.Connect();

            // Bind Device to Display Area:
            this.deviceDisplay.Device = this.CurrentDevice;

            // Placement is applied here, once the window source exists. The current placement is
            // kept so that it can be restored if the stored "Position" (empty when never saved)
            // puts the top-left corner off every screen.
            this.SourceInitialized += (ss, ee) =>
            {
                // Store Placement:
                string Placement = WindowPlacement.GetPlacement(this);

                // Assert New Placement
                WindowPlacement.SetPlacement(this, (string)App.Registry.GetValue("Position", ""));

                // Compare Window Position:
                if (!isOnScreen(new Point(this.Left, this.Top)))
                    WindowPlacement.SetPlacement(this, Placement); 

                // Matches the "True" or "False" string that Window_Closing stores for the bool
                // Topmost.
                this.Topmost = App.Registry.GetValue("Topmost", "False").Equals("True");
            };
        }

        #region Business:

        /// <summary>
        /// The comparisons are strict, so a point exactly on a screen edge counts as off-screen.
        /// For example, Left = 0 and Top = 0 on a screen whose bounds start at 0 returns false.
        /// </summary>
        private bool isOnScreen(Point p)
        {
            foreach (System.Windows.Forms.Screen s in System.Windows.Forms.Screen.AllScreens)
                if (p.X < s.Bounds.Right && p.X > s.Bounds.Left && p.Y > s.Bounds.Top && p.Y < s.Bounds.Bottom)
                    return true;
            return false;
        }
        private void CurrentDevice_OnStatusUpdated(object sender, EventArgs e)
        {
            // The sender is the DeviceStatus object, not the client device.
            Client.DeviceStatus Status = sender as Client.DeviceStatus;

            // Update Label:
            this.txtStatus.Content = Status.Status + "...";
            // Runs only on a switch from hidden to Connected. Visibility is set to Visible right
            // after, so later Connected updates skip this block.
            if (Status.Status == ConnectStatus.Connected && this.deviceDisplay.Visibility == System.Windows.Visibility.Hidden)
            {
                this.lblTitle.Content = this.CurrentDevice.Name;
                this.Title = this.CurrentDevice.Name;

                // Update Serial Number:
                App.History.SetSerial(this.CurrentDevice.SerialNumber);

                // Update Display:
                this.deviceDisplay.lblSN.Content = string.Format("S/N: {0}", this.CurrentDevice.SerialNumber);
                this.deviceDisplay.lblFW.Content = string.Format("FW: {0}", this.CurrentDevice.Version);
            }

            // Update Visibility:
            this.deviceDisplay.Visibility = Status.Status == ConnectStatus.Connected ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;

            // Allocate Data:
            if (Status.Status == ConnectStatus.Connected)
            {
                this.deviceDisplay.UpdateStatus(Status);
                // Falls back to the DeviceInfo version while the client has none.
                this.deviceDisplay.lblFW.Content = string.Format("FW: {0}", this.CurrentDevice.Version ?? this.Info.Version);
                // DHCP enabled and acquired shows DHCP, DHCP enabled but not acquired shows
                // FALLBACK, and DHCP disabled shows STATIC.
                this.deviceDisplay.lblIP.Content = string.Format("IP: {0} [{1}]", this.CurrentDevice.Address, this.CurrentDevice.Config.DHCP? this.CurrentDevice.Config.DHCPAcquired ? "DHCP" : "FALLBACK" : "STATIC");

                // A failed history write is ignored so that the display keeps updating.
                try { App.History.Write(HistoryItem.Extract(Status)); }
                catch { }

                // The alarm logic is edge-triggered. An empty error clears the flag, and a
                // non-empty error writes one AlertItem and sets it. An error, then a clear update,
                // then an error again logs two alerts. This is evaluated only while Connected.
                if (this.hasAlarm && string.IsNullOrEmpty(Status.Error))
                    this.hasAlarm = false;

                if (!this.hasAlarm && !string.IsNullOrEmpty(Status.Error))
                {
                    try { App.History.Write(AlertItem.Extract(Status.Error)); }
                    catch { }

                    this.hasAlarm = true;
                }
            } 

        }

        #endregion

        /// <summary>
        /// Saves position and topmost state for the next start, then shows a new Main window.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Disconnect device:
            this.CurrentDevice.Disconnect();

            // Store Placement:
            App.Registry.SetValue("Position", WindowPlacement.GetPlacement(this));
            App.Registry.SetValue("Topmost", this.Topmost);

            App.Current.MainWindow = new Main();
            App.Current.MainWindow.Show();
        }

        // Move Window:
        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed) this.DragMove();
        }

        // Close Window:
        private void Button_Close(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        // Minimize Window:
        private void Button_Minimize(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }


        // Configure:
        private void MenuConfigure_Click(object sender, RoutedEventArgs e)
        {
            // Setup and config are loaded from the device before the dialog is built, so it shows
            // current values. Topmost is cleared so that the modal dialog is not hidden behind
            // this window.
            if (this.CurrentDevice.Status.Status == ConnectStatus.Connected)
            {
                bool TopMost = this.Topmost;
                this.Topmost = false;
                this.CurrentDevice.LoadSetup();
                this.CurrentDevice.LoadConfig();
                frmConfiguration cfg = new frmConfiguration(this.CurrentDevice);
                cfg.ShowDialog();
                this.Topmost = TopMost;
            }
        }
        // History:
        private void BtnHistory_Click(object sender, RoutedEventArgs e)
        {
            bool TopMost = this.Topmost;
            this.Topmost = false;
            // The wait dialog covers the frmHistory constructor and is closed before the history
            // form becomes modal.
            DevExpress.Utils.WaitDialogForm wait = new DevExpress.Utils.WaitDialogForm("Please wait...", "Loading data");
            wait.Show();
            frmHistory Form = new frmHistory();
            wait.Close();
            Form.ShowDialog();
            this.Topmost = TopMost;
        }


        // Operate:
        private void Operate_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // ClickCount == 1 ignores the second press of a double-click. Operate is sent only
            // while Connected; Standby below is sent regardless of status.
            if (e.ChangedButton == MouseButton.Left && e.ClickCount == 1 && this.CurrentDevice.Status.Status == ConnectStatus.Connected)
                this.CurrentDevice.SetOperate(true);
        }
        private void Standby_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && e.ClickCount == 1)
                this.CurrentDevice.SetOperate(false);
        }

        // Upgrade Firmware:
        private void MenuUpgrade_Click(object sender, RoutedEventArgs e)
        {
            bool TopMost = this.Topmost;
            this.Topmost = false;

            // The client is disconnected and the display hidden while the modal upgrade dialog
            // runs. The window reconnects after the dialog closes.
            this.CurrentDevice.Disconnect();
            this.txtStatus.Content = "Upgrading...";
            this.deviceDisplay.Visibility = System.Windows.Visibility.Hidden;
            new frmUpgrade(this.Info).ShowDialog();

            this.CurrentDevice.OnStatusUpdated += CurrentDevice_OnStatusUpdated;
            this.CurrentDevice.Connect();

            this.Topmost = TopMost;
        }

        // Toggle Always on Top:
        private void MenuTopmost_Click(object sender, RoutedEventArgs e)
        {
            this.Topmost = !this.Topmost;
        }


        // Disable resizing:

        private void Window_StateChanged(object sender, EventArgs e)
        {
            // Maximizing is undone at once, which keeps the window at its fixed size.
            if (this.WindowState == WindowState.Maximized)
                this.WindowState = WindowState.Normal;
        }

        // Open About:
        private void BtnAbout_Click(object sender, RoutedEventArgs e)
        {
            bool TopMost = this.Topmost;
            this.Topmost = false;
            frmAbout About = new frmAbout();
            About.ShowDialog();
            this.Topmost = TopMost;
        }

        // Configuration / Tools Preview Dialog:
        private void BtnConfigure_Click(object sender, RoutedEventArgs e)
        {
            this.btnConfigure.ContextMenu.IsOpen = true;
        }

        // Context Menu Open time
        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            var cm = sender as System.Windows.Controls.ContextMenu;

            // OfType skips non-MenuItem entries such as separators, so the indexes count only menu
            // items. The menu needs at least three of them, with the Topmost toggle first and the
            // next two enabled only while Connected.
            var mi = cm.Items.OfType<MenuItem>().ToArray();
            mi[0].IsChecked = this.Topmost;
            mi[1].IsEnabled = CurrentDevice.Status.Status == ConnectStatus.Connected;
            mi[2].IsEnabled = CurrentDevice.Status.Status == ConnectStatus.Connected;
        }

        // CTRL-ALT-P Short Key Preview RT Dialog
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keyboard.Modifiers must equal exactly Ctrl+Alt, so holding Shift as well does not
            // trigger. When a snapshot form is already open, it is focused and Start is called on
            // it instead of opening a second one.
            if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Alt) && e.Key == Key.P && this.CurrentDevice.Connected)
            {
                if (this.snapshot == null)
                {
                    this.snapshot = new frmSnapshot(this.CurrentDevice) { TopMost = true };
                    this.snapshot.FormClosed += (ss, ee) => { this.snapshot = null; };
                    this.snapshot.Show();
                }
                else
                {
                    this.snapshot.BringToFront();
                    this.snapshot.Focus();
                    this.snapshot.Start();
                }
            }
        }
    }
}
