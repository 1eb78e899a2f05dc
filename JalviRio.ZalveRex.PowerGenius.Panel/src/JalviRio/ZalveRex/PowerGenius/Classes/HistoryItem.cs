using System;
using System.Globalization;
using JalviRio.ZalveRex.PowerGenius.Client;

namespace JalviRio.ZalveRex.PowerGenius.Classes
{
    /// <summary>
    /// One line of the history log: what the device window shows at one status update. Power is
    /// the forward power in dBm and SWR the return loss in dB, as the device reports them.
    /// </summary>
    public class HistoryItem
    {
        public DateTime Time { get; set; }
        public bool Operate { get; set; }
        public bool PTT { get; set; }
        public Bands Band { get; set; }
        public int Antenna { get; set; }
        public decimal Power { get; set; }
        public decimal SWR { get; set; }
        public decimal Current { get; set; }
        public decimal Voltage { get; set; }
        public decimal VoltageAC { get; set; }
        public decimal Temperature { get; set; }
        public decimal HarmonicTemperature { get; set; }

        public static HistoryItem Extract(DeviceStatus status)
        {
            return new HistoryItem
            {
                Time = DateTime.Now,
                Operate = status.Operate,
                PTT = status.PTTA,
                Band = status.BandA,
                Antenna = status.AntA,
                Power = status.PeakPWR,
                SWR = status.PeakSWR,
                Current = status.Current,
                Voltage = status.Voltage,
                VoltageAC = status.VoltageAC,
                Temperature = status.Temperature,
                HarmonicTemperature = status.HarmonicTemperature
            };
        }

        /// <summary>
        /// Fields separated by ';', the time in round-trip form, numbers in invariant culture.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:o};{1};{2};{3};{4};{5};{6};{7};{8};{9};{10};{11}",
                this.Time, this.Operate, this.PTT, this.Band, this.Antenna, this.Power, this.SWR, this.Current,
                this.Voltage, this.VoltageAC, this.Temperature, this.HarmonicTemperature);
        }

        /// <summary>
        /// Throws on a line that ToString did not write.
        /// </summary>
        public static HistoryItem Parse(string line)
        {
            var f = line.Split(';');
            if (f.Length != 12)
                throw new FormatException("Not a history line: " + line);
            Func<int, decimal> number = i => decimal.Parse(f[i], CultureInfo.InvariantCulture);

            return new HistoryItem
            {
                Time = DateTime.Parse(f[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                Operate = bool.Parse(f[1]),
                PTT = bool.Parse(f[2]),
                Band = (Bands)Enum.Parse(typeof(Bands), f[3]),
                Antenna = int.Parse(f[4], CultureInfo.InvariantCulture),
                Power = number(5),
                SWR = number(6),
                Current = number(7),
                Voltage = number(8),
                VoltageAC = number(9),
                Temperature = number(10),
                HarmonicTemperature = number(11)
            };
        }
    }
}
