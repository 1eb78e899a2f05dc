/*
 * Renders the amplifier's "A" slice from a DeviceStatus and turns mouse clicks into events for the
 * host. UpdateStatus stores the status and repaints the PTT, band, bias and band-source blocks.
 * The band and source menus read that stored status when they open. A 200 ms timer flips ShowT,
 * which UpdateStatus samples to blink the bias block. Menu choices are not applied here; they are
 * raised as OnBiasToggle, OnSourceChanges and OnBandChanges.
 */
using JalviRio.ZalveRex.PowerGenius.Client;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Timers;

namespace JalviRio.ZalveRex.PowerGenius.Panel.Controls
{
    /// <summary>
    /// Interaction logic for Slice.xaml
    /// </summary>
    public partial class Slice : UserControl
    {
        SolidColorBrush COLOR_GRAY = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF464646"));
        /// <summary>
        /// Runs for the control's lifetime and only toggles ShowT; it does not repaint anything
        /// itself.
        /// </summary>
        Timer Timer { get; set; }
        /// <summary>
        /// Blink phase. Its value is only seen on the next UpdateStatus call, so the blink rate
        /// follows how often status updates arrive.
        /// </summary>
        bool ShowT { get; set; } = false;
        /// <summary>
        /// The last status passed to UpdateStatus. The menu and mouse handlers dereference it, so
        /// UpdateStatus must run before the user can click.
        /// </summary>
        DeviceStatus Status { get; set; }
        public event RoutedEventHandler OnBiasToggle;
        public event RoutedEventHandler OnSourceChanges;
        public event RoutedEventHandler OnBandChanges;

        public Slice()
        {
            InitializeComponent();
            this.mainGrid.DataContext = this;

            Timer = new Timer { Enabled = true, Interval = 200, AutoReset = true };
            Timer.Elapsed += (ss, ee) => this.ShowT = !this.ShowT;
            Timer.Start();

            // Builds one menu item per Bands value, with the enum value in Tag. Band_None shows as
            // "No band" and is disabled. Other values show their numeric value plus "m", so a
            // value of 20 reads "20m".
            foreach (Bands e in Enum.GetValues(typeof(Bands)))
            {
                var m = new MenuItem { Header = e == Bands.Band_None ? "No band" : String.Format("{0}m", (int)e), Tag = e, IsEnabled = e != Bands.Band_None};
                m.Click += bandMenu_Click;
                this.bandMenu.Items.Add(m);
            }
        }

        internal void UpdateStatus(DeviceStatus status)
        {
            // The control's Tag picks the slice. Only "A" is mapped, so any other Tag keeps the
            // defaults below: no PTT, no band, "AUTO" bias and "NULL" source.
            string code = this.Tag as string;

            this.Status = status;

            bool ptt = false;
            Bands band = Bands.Band_None;
            string bias = null;
            string biasMode = "AUTO";
            string biasTemp = null;
            string bandSrcMode = "NULL";
            string bandSourceRadio = null;
            decimal freq = 0;

            switch (code)
            {
                case "A":
                    ptt = status.PTTA;
                    band = status.BandA;
                    bias = status.BiasA;
                    // A null bias mode falls back to "AUTO". biasMode is therefore never null when
                    // FirstCharToUpper runs.
                    biasMode = status.BiasAM ?? "AUTO";
                    biasTemp = status.BiasAT;
                    bandSrcMode = status.BandSourceA;
                    bandSourceRadio = status.FlexRadioA;
                    freq = status.CAT1;
                    break;
            }

            this.pttGrid.Background = ptt ? Brushes.Red : COLOR_GRAY;

            this.bandGrid.Background = band != Bands.Band_None ? Brushes.Green : COLOR_GRAY;
            // Shows the enum name with its "Band_" prefix and any "m" removed, or "N/A" when there
            // is no band.
            this.bandText.Content = band != Bands.Band_None ? band.ToString().Replace("Band_", "").Replace("m", "") : "N/A";

            // While a bias temperature is reported, the block alternates between transparent and
            // dark blue on each update, following ShowT. Otherwise its colour encodes the mode:
            // dark blue for AUTO, orange for MANUAL, green for anything else.
            if (biasTemp != null)
                this.biasBlock.Background = ShowT ? Brushes.Transparent : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF000096"));
            else
                this.biasBlock.Background = biasMode == "AUTO" ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF000096")) : biasMode == "MANUAL" ? Brushes.Orange : Brushes.Green;

            this.biasBlock.ToolTip = "Bias mode: " + FirstCharToUpper(biasMode.ToLower());
            // In RADIO mode the arrow cursor hints that clicking does nothing useful. The click
            // still raises OnBiasToggle.
            this.biasBlock.Cursor = biasMode == "RADIO" ? System.Windows.Input.Cursors.Arrow : System.Windows.Input.Cursors.Hand;
            this.biasText.Content = bias;

            this.noSource.Visibility = bandSrcMode == "NULL" ? Visibility.Visible : Visibility.Hidden;
            this.sourceName.Visibility = noSource.Visibility == Visibility.Visible ? Visibility.Hidden : Visibility.Visible;
            // Prefers the radio name over the mode text and replaces underscores with spaces, so
            // "A_B" shows as "A B".
            this.sourceName.Content = (bandSourceRadio ?? bandSrcMode ?? "").Replace('_', ' ');
            this.sourceFreq.Visibility = bandSrcMode == "CAT" ? Visibility.Visible : Visibility.Hidden;
            // Two decimals with the current culture's separators. The frequency only appears in
            // CAT mode.
            this.sourceFreq.Content = string.Format("{0:N2}", freq);

            // APC and foldback warnings only show while transmitting.
            this.apcWarning.Visibility = ptt && status.APC ? Visibility.Visible : Visibility.Hidden;
            this.foldbackWarning.Visibility = ptt && status.Foldback ? Visibility.Visible : Visibility.Hidden;

            this.bsrcBlock.ToolTip = "Band source: " + bandSrcMode;
        }

        private void biasBlock_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            OnBiasToggle?.Invoke(this, e);
        }

        /// <summary>
        /// Capitalises only the first character. For example, "manual" becomes "Manual". Null and
        /// empty input are rejected with exceptions.
        /// </summary>
        public static string FirstCharToUpper(string input)
        {
            switch (input)
            {
                case null: throw new ArgumentNullException(nameof(input));
                case "": throw new ArgumentException($"{nameof(input)} cannot be empty", nameof(input));
                default: return input.First().ToString().ToUpper() + input.Substring(1);
            }
        }

        private void SourceName_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if(e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                bsrcMenu.IsOpen = true;
            }
        }

        private void BsrcMenu_Opened(object sender, RoutedEventArgs e)
        {
            string source = this.Status.BandSourceA;
            bool auto = this.Status.BandSourceAutoA;

            ((MenuItem)bsrcMenu.Items[0]).FontWeight = auto ? FontWeights.Bold : FontWeights.Normal;

            foreach(MenuItem m in bsrcMenu.Items)
            {
                // An item matches by Tag, or by Header when Tag is null, compared as a string with
                // the current band source.
                m.IsChecked = (string)(m.Tag ?? m.Header) == source;
            }
        }

        private void BsrcMenu_Click(object sender, RoutedEventArgs e)
        {
            MenuItem m = (MenuItem)sender;
            OnSourceChanges?.Invoke(this, new RoutedEventArgs(e.RoutedEvent, (string)(m.Tag ?? m.Header)));
        }

        private void Band_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                string srcMode = this.Status.BandSourceA;

                // The band menu opens only in MANUAL source mode. In other modes the band comes
                // from the source and clicks are ignored.
                bandMenu.IsOpen = srcMode == "MANUAL";
            }
        }

        private void BandMenu_Opened(object sender, RoutedEventArgs e)
        {
            Bands band = this.Status.BandA;

            foreach (MenuItem m in bandMenu.Items)
            {
                m.IsChecked = (Bands)m.Tag == band;
            }
        }

        private void bandMenu_Click(object sender, RoutedEventArgs e)
        {
            MenuItem m = (MenuItem)sender;
            // The chosen Bands value travels as the event's Source, so the handler reads it from
            // there.
            OnBandChanges?.Invoke(this, new RoutedEventArgs(e.RoutedEvent, (Bands)m.Tag));
        }

        private void BandGrid_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            string srcMode = this.Status.BandSourceA;

            // Marking the event handled suppresses the right-click menu outside MANUAL mode,
            // matching the left-click rule above.
            e.Handled = srcMode != "MANUAL";
        }
    }
}
