namespace JalviRio.ZalveRex.PowerGenius.Panel.Controls
{
    using Client;
    using System;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    ///     Interaction logic for PeakMeterSWR.xaml
    /// </summary>
    public partial class PeakMeterSWR : UserControl
    {
        #region Construtors

        public PeakMeterSWR()
        {
            InitializeComponent();
        }

        #endregion Construtors

        #region Internal Methods

        internal void UpdateStatus(DeviceStatus status)
        {
            swrText.Visibility = status.PTTA ? Visibility.Visible : Visibility.Hidden;
            // The bars and text are hidden while not transmitting, and their widths keep their
            // last values.
            peakOrange.Visibility = peakRed.Visibility = peakYellow.Visibility = peakGreen.Visibility = status.PTTA ? Visibility.Visible : Visibility.Hidden;
            if (status.PTTA)
            {
                // PeakSWR is read as return loss in dB: SWR = (10^(RL/20)+1)/(10^(RL/20)-1). For
                // example, 20 dB gives 11/9, about 1.2:1. At 0 dB the divisor is zero and SWR is
                // infinite, so the bars stop at the end of the 352 px scale, 3.0:1.
                var swr = (Math.Pow(10, (double)status.PeakSWR / 20) + 1) / (Math.Pow(10, (double)status.PeakSWR / 20) - 1);
                swrText.Content = $"{swr:N1}:1";
                swr = Math.Min(swr, 3.0);
                // Each colour covers one half-step of SWR, about 88 px (176 per 1.0), starting at
                // its XAML margin: green at 1.0, yellow at 1.5, orange at 2.0, red at 2.5.
                var greenW = (swr - 1) * 176;
                var yellowW = (swr - 1.5) * 176;
                var orangeW = (swr - 2.0) * 176;
                var redW = (swr - 2.5) * 176;

                peakGreen.Width = greenW;
                peakYellow.Width = swr > 1.5 ? yellowW : 0;
                peakOrange.Width = swr > 2.0 ? orangeW : 0;
                peakRed.Width = swr > 2.5 ? redW : 0;
            }
        }

        #endregion Internal Methods
    }
}
