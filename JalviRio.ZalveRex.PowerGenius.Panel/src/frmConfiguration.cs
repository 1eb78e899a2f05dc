/*
 * Builds a form with one field for each parameter of Device.Configure, laid out as label and field
 * pairs in a two-column table and filled from the device's name and Config. Below them sits a grid
 * with one row per band in MaskBands and one checkbox per antenna. Save parses the text fields,
 * folds the grid into a nine-hex-digit mask with Antennas, and passes everything to
 * Device.Configure in a single call. If Configure succeeds the form closes. Any exception, whether
 * from parsing or from Configure itself, is shown in a message box and leaves the form open with
 * the user's edits intact.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using JalviRio.ZalveRex.PowerGenius.Client;

namespace JalviRio.ZalveRex.PowerGenius.Panel
{
    /// <summary>
    /// Every parameter of Device.Configure, filled from the unit's name and configuration. Save
    /// sends them and closes; an error is shown and the form stays open.
    /// </summary>
    public class frmConfiguration : Form
    {
        // The antenna mask's bands, in the order of their bits (as DeviceConfig.GetAntenna reads them):
        private static readonly Bands[] MaskBands = Enum.GetValues(typeof(Bands)).OfType<Bands>().Skip(1).Reverse().ToArray();

        private readonly Client.Device device;
        private readonly TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
        private readonly DataGridView gridAntennas = new DataGridView
        {
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            Height = 220,
            Dock = DockStyle.Fill
        };
        private readonly TextBox txtNickname, txtAddress, txtNetmask, txtGateway, txtAuthCode, txtCat1Radio, txtCat1Baud,
            txtCat1Parity, txtCat1StopBits, txtCat1Civ, txtFlex1, txtFlex1Ant, txtFlex1Ptt, txtBacklight, txtFanMode;
        private readonly CheckBox chkDhcp, chkCat1Active, chkFlex1Active, chkMeffa;

        public frmConfiguration(Client.Device device)
        {
            this.device = device;
            var config = device.Config;

            // Init Form:
            this.Text = "Configure " + device.Name;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(420, 760);
            this.layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // Fields:
            this.txtNickname = this.AddText("Name", device.Name);
            this.chkDhcp = this.AddCheck("DHCP", config.DHCP);
            this.txtAddress = this.AddText("Address", config.IPAddress?.ToString());
            this.txtNetmask = this.AddText("Netmask", config.Netmask?.ToString());
            this.txtGateway = this.AddText("Gateway", config.Gateway?.ToString());
            this.txtAuthCode = this.AddText("Auth code", config.AuthCode);
            this.chkCat1Active = this.AddCheck("CAT active", config.CAT1_Active);
            this.txtCat1Radio = this.AddText("CAT radio", config.CAT1_Type);
            // Invariant culture is used here so that Save can parse the text back with the same
            // culture.
            this.txtCat1Baud = this.AddText("CAT baud", config.CAT1_Baud.ToString(CultureInfo.InvariantCulture));
            // CAT1_Param is data bits, parity and stop bits, such as "8N2":
            string param = config.CAT1_Param ?? "8N2";
            // The parity is the character at index 1 and the stop bits are the rest. For example,
            // "8N2" gives "N" and "2". The leading data-bits digit is neither shown nor passed to
            // Configure.
            this.txtCat1Parity = this.AddText("CAT parity", param.Substring(1, 1));
            this.txtCat1StopBits = this.AddText("CAT stop bits", param.Substring(2));
            // The address is shown as two hex digits, so 94 appears as "5E". Save parses it with
            // NumberStyles.HexNumber, which does not accept a "0x" prefix.
            this.txtCat1Civ = this.AddText("CI-V address (hex)", config.CAT1_CIV.ToString("X2"));
            this.chkFlex1Active = this.AddCheck("Flex active", config.Flex1Active);
            this.txtFlex1 = this.AddText("Flex serial", config.Flex1);
            this.txtFlex1Ant = this.AddText("Flex TX antenna", config.Flex1Ant);
            this.txtFlex1Ptt = this.AddText("Flex PTT", config.Flex1PTT);
            this.txtBacklight = this.AddText("Backlight", config.Backlight.ToString(CultureInfo.InvariantCulture));
            this.txtFanMode = this.AddText("Fan mode", config.FanMode);
            // Only the stored value "AUTO" shows as checked. Save sends only the checkbox's bool.
            this.chkMeffa = this.AddCheck("MEFFA", config.Meffa == "AUTO");

            // Antennas by band:
            this.gridAntennas.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Band", ReadOnly = true });
            // Column 0 holds the band label and columns 1 to 3 hold the antennas, so a cell's
            // index equals its antenna number. Antennas depends on this.
            for (int ant = 1; ant <= 3; ant++)
                this.gridAntennas.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Antenna " + ant });
            // The row order follows MaskBands, so row index plus one is the band's bit. The label
            // is the enum's numeric value followed by "m", so a Bands value of 20 shows as "20m".
            foreach (var band in MaskBands)
                this.gridAntennas.Rows.Add(string.Format("{0}m", (int)band), config.GetAntenna(1, band), config.GetAntenna(2, band), config.GetAntenna(3, band));
            this.layout.Controls.Add(this.gridAntennas);
            // The grid spans both columns, so it takes a full row of the table.
            this.layout.SetColumnSpan(this.gridAntennas, 2);

            // Save, docked below the scrolling layout so it stays in view (added last, it is docked first):
            var btnSave = new Button { Text = "Save", Dock = DockStyle.Bottom };
            btnSave.Click += BtnSave_Click;

            this.Controls.Add(this.layout);
            this.Controls.Add(btnSave);
        }

        /// <summary>
        /// The TableLayoutPanel places controls in the order they are added, across its two
        /// columns. So each label and field pair fills one row. A null value shows as an empty box.
        /// </summary>
        private TextBox AddText(string label, string value)
        {
            var text = new TextBox { Text = value ?? "", Dock = DockStyle.Fill };
            this.layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            this.layout.Controls.Add(text);
            return text;
        }

        private CheckBox AddCheck(string label, bool value)
        {
            var check = new CheckBox { Checked = value };
            this.layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            this.layout.Controls.Add(check);
            return check;
        }

        /// <summary>
        /// Nine hex digits, three per antenna: antenna 3 first, antenna 1 last; a band's bit is its
        /// position in MaskBands plus one.
        /// </summary>
        private string Antennas()
        {
            // The array has four slots so that the index equals the antenna number. Slot 0 is
            // never used. For example, if the first band row is ticked for antenna 1 and the
            // eleventh for antenna 3, masks[1] is 1<<1 = 0x002 and masks[3] is 1<<11 = 0x800,
            // giving "800000002".
            var masks = new int[4];
            for (int row = 0; row < MaskBands.Length; row++)
                for (int ant = 1; ant <= 3; ant++)
                    if (true.Equals(this.gridAntennas.Rows[row].Cells[ant].Value))
                        masks[ant] |= 1 << (row + 1);
            return string.Format("{0:X3}{1:X3}{2:X3}", masks[3], masks[2], masks[1]);
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            try
            {
                this.Cursor = Cursors.WaitCursor;
                // EndEdit commits a checkbox the user just clicked. Otherwise the cell still being
                // edited can hold its old Value when Antennas reads it.
                this.gridAntennas.EndEdit();
                // Arguments are evaluated left to right. A baud, stop-bits, CI-V or backlight text
                // that does not parse throws FormatException or OverflowException before Configure
                // is called, and the catch below shows that message.
                this.device.Configure(this.txtNickname.Text, this.chkDhcp.Checked, this.txtAddress.Text, this.txtNetmask.Text,
                    this.txtGateway.Text, this.txtAuthCode.Text, this.Antennas(), this.chkCat1Active.Checked, this.txtCat1Radio.Text,
                    int.Parse(this.txtCat1Baud.Text, CultureInfo.InvariantCulture), this.txtCat1Parity.Text,
                    int.Parse(this.txtCat1StopBits.Text, CultureInfo.InvariantCulture),
                    byte.Parse(this.txtCat1Civ.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture), this.chkFlex1Active.Checked,
                    this.txtFlex1.Text, this.txtFlex1Ant.Text, this.txtFlex1Ptt.Text,
                    int.Parse(this.txtBacklight.Text, CultureInfo.InvariantCulture), this.txtFanMode.Text, this.chkMeffa.Checked);
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The cursor is restored on both paths: after a successful save and after an
                // error.
                this.Cursor = Cursors.Default;
            }
        }
    }
}
