/*
 * Shows device temperature, DC voltage, AC voltage and harmonic temperature as plain text labels
 * refreshed from each DeviceStatus.
 */
using JalviRio.ZalveRex.PowerGenius.Client;
using System.Windows.Controls;

namespace JalviRio.ZalveRex.PowerGenius.Panel.Controls
{
    /// <summary>
    /// Interaction logic for Status.xaml
    /// </summary>
    public partial class Status : UserControl
    {
        public Status()
        {
            InitializeComponent();
        }

        internal void UpdateStatus(DeviceStatus status)
        {
            // Invariant culture always gives "." decimals and "," grouping, so 41.26 reads "41.3"
            // with N1 and 230.6 reads "231" with N0.
            this.lblT.Content = status.Temperature.ToString("N1", System.Globalization.CultureInfo.InvariantCulture);
            this.lblVdd.Content = status.Voltage.ToString("N1", System.Globalization.CultureInfo.InvariantCulture);
            this.lblVac.Content = status.VoltageAC.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
            this.lblH.Content = status.HarmonicTemperature.ToString("N1", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
