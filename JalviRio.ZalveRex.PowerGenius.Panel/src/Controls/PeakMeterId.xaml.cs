/*
 * Shows a device's current as a whole number and as three overlapping bars sized at 5 px per unit,
 * where the orange and red bars show only the part beyond 250 and 300 px.
 */
namespace JalviRio.ZalveRex.PowerGenius.Panel.Controls
{
    using Client;
    using System.Globalization;
    using System.Windows.Controls;

    /// <summary>
    ///     Interaction logic for PeakMeterId.xaml
    /// </summary>
    public partial class PeakMeterId : UserControl
    {
        #region Construtors

        public PeakMeterId()
        {
            InitializeComponent();
        }

        #endregion Construtors

        #region Internal Methods

        internal void UpdateStatus(DeviceStatus status)
        {
            lblCurrent.Content = string.Format(CultureInfo.InvariantCulture, "{0:N0}", status.Current);

            // For example, a current of 56 gives 280 px, so the blue bar is 280, the orange bar is
            // 30 and the red bar is 0.
            var w = (double)(status.Current * 5);
            peakBlue.Width = w;
            peakOrange.Width = w > 250 ? w - 250 : 0;
            peakRed.Width = w > 300 ? w - 300 : 0;
        }

        #endregion Internal Methods
    }
}
