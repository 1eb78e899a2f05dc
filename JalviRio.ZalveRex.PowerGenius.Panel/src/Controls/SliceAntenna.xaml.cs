/*
 * Shows three antenna selectors for slice A and reports clicks as antenna numbers. UpdateStatus
 * highlights the selected antenna, dims unavailable ones and lets the TX indicators show through
 * only while PTT is active.
 */
using JalviRio.ZalveRex.PowerGenius.Client;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JalviRio.ZalveRex.PowerGenius.Panel.Controls
{
    /// <summary>
    /// Interaction logic for SliceAntenna.xaml
    /// </summary>
    public partial class SliceAntenna : UserControl
    {
        SolidColorBrush COLOR_WHITE = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFFFF"));

        public event RoutedEventHandler OnAntennaSelect;

        public SliceAntenna()
        {
            InitializeComponent();

            this.mainGrid.DataContext = this;
        }

        internal void UpdateStatus(DeviceStatus status)
        {
            // The selected antenna gets white text on red. The others clear their local foreground
            // so the XAML style's colour applies again.
            if (status.AntA == 1) this.ant1.Foreground = COLOR_WHITE; else this.ant1.ClearValue(Label.ForegroundProperty);
            this.grid1.Background = status.AntA == 1 ? Brushes.Red : Brushes.Black;

            if (status.AntA == 2) this.ant2.Foreground = COLOR_WHITE; else this.ant2.ClearValue(Label.ForegroundProperty);
            this.grid2.Background = status.AntA == 2 ? Brushes.Red : Brushes.Black;

            if (status.AntA == 3) this.ant3.Foreground = COLOR_WHITE; else this.ant3.ClearValue(Label.ForegroundProperty);
            this.grid3.Background = status.AntA == 3 ? Brushes.Red : Brushes.Black;

            // Runs after the selection pass, so an unavailable antenna is dimmed to dark gray even
            // when it is the selected one. AntAvailable needs at least three entries.
            if (!status.AntAvailable[0]) this.ant1.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF222222"));
            if (!status.AntAvailable[1]) this.ant2.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF222222"));
            if (!status.AntAvailable[2]) this.ant3.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF222222"));

            // Black covers the TX indicators. During PTT they turn transparent so whatever lies
            // underneath becomes visible.
            this.grid1TX.Background = this.grid2TX.Background = this.grid3TX.Background = status.PTTA ? Brushes.Transparent : Brushes.Black;
        }

        private void Grid_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {

        }

        private void Grid_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Each label's Tag holds its antenna number as text. The parsed int is raised as the
            // event sender instead of the control.
            var a = int.Parse(((Label)sender).Tag.ToString());
            OnAntennaSelect?.Invoke(a, e);
        }

        private void Grid_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {

        }
    }
}
