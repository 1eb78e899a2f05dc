/*
 * Lists the units that a background discovery loop finds and the units saved in the configuration,
 * and opens a device window for whichever one the user picks. The constructor subscribes to the
 * static DeviceDiscovered and DeviceRemoved events and starts a thread that calls Discover over
 * and over until the closed flag is set. The handlers run on that thread, so they queue their list
 * changes to the UI thread with Dispatcher.BeginInvoke. Every connection, whether local, saved or
 * automatic, ends in Open, which hands the application over to the new window and closes this one.
 * Window_Closing stops the loop and detaches the handlers.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using JalviRio.ZalveRex.PowerGenius.Client;
using JalviRio.ZalveRex.PowerGenius.Classes;
using JalviRio.ZalveRex.PowerGenius.Panel.Controls;

namespace JalviRio.ZalveRex.PowerGenius.Panel
{
    /// <summary>
    /// Interaction logic for Main.xaml: the units found on the network and the saved ones.
    /// </summary>
    public partial class Main : Window
    {
        // Discovery runs until the window closes:
        private volatile bool closed = false;

        public Main()
        {
            this.InitializeComponent();

            // Title:
            this.Title = string.Format("Power Genius {0}", App.MinVersion);

            // Saved devices:
            this.lstSaved.ItemsSource = Configuration.Current.Devices;

            // Autoconnect:
            this.chkAutoConnect.IsChecked = App.AutoConnect;

            // Discovery events are static and raised on the discovery thread:
            Client.Device.DeviceDiscovered += Device_DeviceDiscovered;
            Client.Device.DeviceRemoved += Device_DeviceRemoved;
            // InitDiscover runs once on the UI thread before the loop thread makes its first
            // Discover call.
            Client.Device.InitDiscover();
            // The thread is a background thread, so it does not keep the process alive if it is
            // inside Discover when the application exits. The closed flag is volatile so that the
            // write in Window_Closing reaches this thread.
            new Thread(() =>
            {
                while (!this.closed)
                    Client.Device.Discover();
            }) { IsBackground = true }.Start();
        }

        #region Discovery:

        private void Device_DeviceDiscovered(object sender, EventArgs e)
        {
            var info = (DeviceInfo)sender;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // A callback queued just before the window closed can still run afterwards. This
                // check keeps it from adding an item to, or auto-connecting from, a closed window.
                if (this.closed) return;

                this.lstLocal.Items.Add(new ConnectItemLocal { DataContext = info });

                // Connect at once to the unit given by -s or remembered from the last connection,
                // once per start: the device list that reopens later connects by hand only.
                if (App.AutoConnect && !string.IsNullOrEmpty(App.SerialNumber) && info.SerialNumber == App.SerialNumber)
                {
                    App.SerialNumber = null;
                    this.Connect(info);
                }
            }));
        }

        private void Device_DeviceRemoved(object sender, EventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The match is by reference against the DeviceInfo that DeviceDiscovered stored as
                // DataContext. An item is removed only if the same object is the sender of
                // DeviceRemoved; otherwise nothing changes.
                var item = this.lstLocal.Items.OfType<ConnectItemLocal>().FirstOrDefault(it => it.DataContext == sender);
                if (item != null)
                    this.lstLocal.Items.Remove(item);
            }));
        }

        #endregion

        #region Connect:

        private void Connect(DeviceInfo info)
        {
            // Remember the unit for autoconnect:
            App.Registry.SetValue("SerialNumber", info.SerialNumber ?? "");
            // A null serial number is stored as an empty string, and the auto-connect check in
            // Device_DeviceDiscovered skips an empty string.
            this.Open(new Device(info));
        }

        private void Connect(PowerGenius.Classes.Device saved)
        {
            // CurrentConfig is set before the window is built. The connection is made from the
            // saved name, address and port, with the saved Code passed along.
            App.CurrentConfig = saved;
            this.Open(new Device(new DeviceInfo(saved.Name, saved.Address, saved.Port), saved.Code));
        }

        private void Open(Device window)
        {
            // The device window becomes the main window before this one closes, so the application goes on:
            App.Current.MainWindow = window;
            window.Show();
            this.Close();
        }

        private void BtnConnectLocal_Click(object sender, RoutedEventArgs e)
        {
            // With no selection, nothing happens.
            if (this.lstLocal.SelectedItem is ConnectItemLocal item)
                this.Connect((DeviceInfo)item.DataContext);
        }

        private void LstLocal_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            this.BtnConnectLocal_Click(sender, e);
        }

        private void BtnConnectSaved_Click(object sender, RoutedEventArgs e)
        {
            if (this.lstSaved.SelectedItem is PowerGenius.Classes.Device saved)
                this.Connect(saved);
        }

        private void LstSaved_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            this.BtnConnectSaved_Click(sender, e);
        }

        #endregion

        #region Saved devices:

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new DeviceAddEdit(null) { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                Configuration.Current.Devices.Add(dialog.Device);
                this.SaveDevices();
            }
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            if (this.lstSaved.SelectedItem is PowerGenius.Classes.Device saved)
            {
                // The dialog edits a copy, which replaces the saved entry on OK:
                var dialog = new DeviceAddEdit(saved) { Owner = this };
                if (dialog.ShowDialog() == true)
                {
                    // The dialog's Device takes the position of the edited entry, so the list
                    // order stays the same. The entry must still be in Devices, because IndexOf
                    // gives -1 otherwise.
                    Configuration.Current.Devices[Configuration.Current.Devices.IndexOf(saved)] = dialog.Device;
                    this.SaveDevices();
                }
            }
        }

        private void BtnRemove_Click(object sender, RoutedEventArgs e)
        {
            if (this.lstSaved.SelectedItem is PowerGenius.Classes.Device saved)
            {
                Configuration.Current.Devices.Remove(saved);
                this.SaveDevices();
            }
        }

        private void SaveDevices()
        {
            Configuration.Current.Save();
            // Refresh rebuilds the displayed list from Devices, so an added, replaced or removed
            // entry shows at once.
            this.lstSaved.Items.Refresh();
        }

        #endregion

        private void ChkAutoConnect_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable. An indeterminate (null) box counts as off.
            App.AutoConnect = this.chkAutoConnect.IsChecked == true;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Stop discovery and detach the static handlers:
            this.closed = true;
            // The static events keep a reference to this window until the handlers are removed.
            // Detaching them stops further callbacks and lets the closed window be collected.
            Client.Device.DeviceDiscovered -= Device_DeviceDiscovered;
            Client.Device.DeviceRemoved -= Device_DeviceRemoved;
        }
    }
}
