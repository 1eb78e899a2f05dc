using JalviRio.ZalveRex.PowerGenius.Client;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace JalviRio.ZalveRex.PowerGenius.Panel.Controls
{
    /// <summary>
    /// Interaction logic for Display.xaml
    /// </summary>
    public partial class Display : UserControl
    {
        public Client.Device Device { get; set; }

        public Display()
        {
            InitializeComponent();

            // Band, source and bias changes go to slice A:
            this.sliceA.OnBandChanges += (ss, ee) => this.Device.SetBand("A", (Bands)ee.Source);
            this.sliceA.OnSourceChanges += (ss, ee) => this.Device.SetSource("A", (string)ee.Source);
            this.sliceA.OnBiasToggle += SliceA_OnBiasToggle;

            // The sender is the antenna number:
            this.sliceAntenna.OnAntennaSelect += (ss, ee) => this.Device.SetAntenna((int)ss);
        }

        internal void UpdateStatus(DeviceStatus status)
        {
            // Operate Line:
            this.lblOperate.Content = status.Operate ? "Operate" : "Standby";
            this.lblError.Content = status.Error;

            // Controls:
            this.sliceA.UpdateStatus(status);
            this.sliceAntenna.UpdateStatus(status);
            this.peakMeterPWR.UpdateStatus(this.Device, status);
            this.peakMeterSWR.UpdateStatus(status);
            this.peakMeterId.UpdateStatus(status);
            this.statusInfo.UpdateStatus(status);
        }

        // Toggle Bias:
        private void SliceA_OnBiasToggle(object sender, RoutedEventArgs e)
        {
            // The class swaps between AB and AAB in the same mode; in RADIO mode the radio sets it.
            var status = this.Device.Status;
            string mode = status.BiasAM ?? "AUTO";
            if (mode != "RADIO")
                this.Device.SetBias("A", string.Format("{0}_{1}", mode, status.BiasA == "AB" ? "AAB" : "AB"));
        }

        // Reset Alarm:
        private void LblError_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Device.ResetAlarm();
        }
    }
}
