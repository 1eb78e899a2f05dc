/*
 * Draws a power meter from a device status. While PTTA is set, it converts the dBm readings to
 * watts, shrinks a cover bar to reveal forward power, and places and colours a peak marker. It
 * tints the display red or yellow for APC or foldback.
 */
namespace JalviRio.ZalveRex.PowerGenius.Panel.Controls
{
    using Client;
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    ///     Interaction logic for PeakMeterPWR.xaml
    /// </summary>
    public partial class PeakMeterPWR : UserControl
    {
        #region Construtors

        public PeakMeterPWR()
        {
            InitializeComponent();
        }

        #endregion Construtors

        #region Internal Methods

        internal void UpdateStatus(Device device, DeviceStatus status)
        {
            peakText.Visibility = status.PTTA ? Visibility.Visible : Visibility.Hidden;
            peakLine.Visibility = status.PTTA ? Visibility.Visible : Visibility.Hidden;
            // Any Voltage other than "120", including a null device, selects the 240 grid and the
            // 0.176 px-per-watt scale.
            grid120.Visibility = device?.Voltage == "120" ? Visibility.Visible : Visibility.Hidden;
            grid240.Visibility = device?.Voltage == "120" ? Visibility.Hidden : Visibility.Visible;

            if (status.PTTA)
            {
                var forwardPowerW = dbmToW(status.PeakPWR);
                var peakPowerW = dbmToW(status.PeakPWRLine);
                peakText.Content = ((int)peakPowerW).ToString();
                // At 0.352 px per watt, 1000 W fills the 352 px scale; at 0.176, it fills half.
                var w = forwardPowerW * (device?.Voltage == "120" ? 0.352 : 0.176);
                if (w > 352) w = 352;
                // peakBar covers the scale above the forward power, so it narrows as power rises.
                peakBar.Width = 352 - w;
                var p = peakPowerW * (device?.Voltage == "120" ? 0.352 : 0.176);
                if (p > 345) p = 345;
                peakLine.Margin = new Thickness(p + 117, 14, 0, 0);

                // The colour changes at 175 and 261 px; for example, 500 W at 0.176 is 88 px,
                // which gives the first colour.
                if (p < 175) peakLine.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF009CD4");
                else if (p < 261) peakLine.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#FFFCA000");
                else peakLine.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#FFFF0000");

                // APC's red takes precedence over foldback and replaces the marker colour chosen
                // above.
                if ((status.APC || status.Foldback) && status.PTTA)
                {
                    apcfoldbackBar.Width = w;
                    peakLine.Background = pwrText.Foreground = peakText.Foreground = apcfoldbackBar.Background = status.APC ? Brushes.Red : Brushes.Yellow;
                    apcfoldbackBar.Visibility = Visibility.Visible;
                }
                else
                {
                    peakText.Foreground = pwrText.Foreground = Brushes.White;
                    apcfoldbackBar.Visibility = Visibility.Hidden;
                }
            }
            else
            {
                // With PTTA off, the cover bar spans the full scale, which hides any power
                // reading.
                peakBar.Width = 352;
                peakText.Foreground = pwrText.Foreground = Brushes.White;
                apcfoldbackBar.Visibility = Visibility.Hidden;
            }
        }

        #endregion Internal Methods

        #region Private Methods

        private static double dbmToW(decimal dbm)
        {
            // 10^(dBm/10) gives milliwatts; for example, 60 dBm is 1,000,000 mW, or 1000 W.
            return Math.Pow(10, (double)dbm / 10) / 1000;
        }

        #endregion Private Methods
    }
}
