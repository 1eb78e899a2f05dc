/*
 * Snapshot of the amplifier's live state: connection status, operate and fault flags, selected
 * band and antenna, power, SWR, bias readings, supply values and temperatures. Public setters let
 * a parser fill it field by field, and Clone gives a separate object to hand out.
 */
namespace JalviRio.ZalveRex.PowerGenius.Client
{
    public class DeviceStatus
    {
        public ConnectStatus Status { get; set; }

        public bool Operate { get; set; }
        public bool Unkey { get; set; }
        public bool APC { get; set; }
        public bool Foldback { get; set; }
        public string Error { get; set; }

        public Bands BandA { get; set; }

        public int AntA { get; set; }
        public bool[] AntAvailable { get; set; }
        public bool PTTA { get; set; }

        public decimal CAT1 { get; set; }
        public decimal PeakPWR { get; set; }
        public decimal PeakPWRLine { get; set; }
        public string PeakPWRText { get; set; }
        public decimal PeakSWR { get; set; }
        public string BiasA { get; set; }
        public string BiasAM { get; set; }
        public string BiasAT { get; set; }

        public decimal Current { get; set; }
        public decimal Voltage { get; set; }
        public decimal VoltageAC { get; set; }
        public decimal Temperature { get; set; }
        public decimal HarmonicTemperature { get; set; }

        public bool BandSourceAutoA { get; internal set; }
        public string BandSourceA { get; internal set; }
        public string FlexRadioA { get; internal set; }

        public DeviceStatus Clone()
        {
            // MemberwiseClone is shallow: the clone shares the same AntAvailable array, so
            // changing an element in one is seen by the other.
            return (DeviceStatus)this.MemberwiseClone();
        }
    }
}
