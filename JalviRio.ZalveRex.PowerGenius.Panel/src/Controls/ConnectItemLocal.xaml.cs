/*
 * Marks a device entry that fails its compatibility check. When the control's data context becomes
 * such a DeviceInfo, the upgrade element is shown and the background turns translucent red.
 */
using JalviRio.ZalveRex.PowerGenius.Client;
using System.Windows.Controls;
using System.Windows.Media;

namespace JalviRio.ZalveRex.PowerGenius.Panel.Controls
{
    /// <summary>
    /// Interaction logic for ConnectItemLocal.xaml
    /// </summary>
    public partial class ConnectItemLocal : UserControl
    {
        public ConnectItemLocal()
        {
            InitializeComponent();

            this.DataContextChanged += ConnectItem_DataContextChanged;
        }

        private void ConnectItem_DataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // A data context of any other type leaves the control as it is.
            if (this.DataContext is DeviceInfo d)
            {
                // Hidden rather than Collapsed keeps the upgrade element's layout space, so the
                // row has the same size either way.
                this.upgrade.Visibility = !d.IsCompatable() ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                if (!d.IsCompatable())
                    this.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#66FF0000"));
            }
        }
    }
}
