/*
 * Add and edit dialog for a saved device entry that works on a copy, so Cancel leaves the caller's
 * Device untouched. A new entry starts with port 9008. The caller reads the result from the Device
 * property once ShowDialog returns true. PasswordBox.Password is not bindable, so the code is
 * copied into the box here and back out on OK.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using JalviRio.ZalveRex.PowerGenius.Classes;

namespace JalviRio.ZalveRex.PowerGenius.Panel
{
    /// <summary>
    /// Interaction logic for DeviceAddEdit.xaml
    /// </summary>
    public partial class DeviceAddEdit : Window
    {
        public PowerGenius.Classes.Device Device { get; set; }

        public DeviceAddEdit(PowerGenius.Classes.Device device)
        {
            // Init ViewModel:
            this.Device = device == null ? new PowerGenius.Classes.Device { Port = 9008 } : new PowerGenius.Classes.Device { Name = device.Name, Address = device.Address, Port = device.Port, Code = device.Code };

            // Init view:
            InitializeComponent();

            // Set Title:
            this.Title = device == null ? "Add a new device" : "Edit device";

            // Set DataContext:
            this.DataContext = this.Device;

            // Set Password:
            txtPassword.Password = this.Device.Code;
        }

        // Move Window:
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging starts only when the left button triggered the event, since DragMove
            // requires it.
            if (e.ChangedButton == MouseButton.Left) this.DragMove();
        }

        // Cancel:
        private void Button_Close(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        // OK:
        private void Button_OK(object sender, RoutedEventArgs e)
        {
            this.Device.Code = txtPassword.Password;
            // Setting DialogResult closes the window and makes ShowDialog return true.
            this.DialogResult = true;
        }
    }
}
