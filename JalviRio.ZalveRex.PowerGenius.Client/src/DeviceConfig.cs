/*
 * Holds one device's settings: two CAT ports, two Flex radio bindings, display, fan,
 * authorization, network addresses and a packed antenna-per-band mask. Setters are internal except
 * the two DHCP flags, so outside code reads the values but only this assembly fills them.
 * GetAntenna is the only logic; it decodes the Antennas string.
 */
using System;
using System.Linq;
using System.Net;

namespace JalviRio.ZalveRex.PowerGenius.Client
{
    public class DeviceConfig
    {
        public bool CAT1_Active { get; internal set; }
        public string CAT1_Type { get; internal set; }
        public int CAT1_Baud { get; internal set; }
        public string CAT1_Param { get; internal set; }
        public byte CAT1_CIV { get; internal set; }

        public bool CAT2_Active { get; internal set; }
        public string CAT2_Type { get; internal set; }
        public int CAT2_Baud { get; internal set; }
        public string CAT2_Param { get; internal set; }
        public byte CAT2_CIV { get; internal set; }

        public bool Flex1Active { get; internal set; }
        public string Flex1 { get; internal set; }
        public string Flex1Ant { get; internal set; }
        public string Flex1PTT { get; internal set; }

        public bool Flex2Active { get; internal set; }
        public string Flex2 { get; internal set; }
        public string Flex2Ant { get; internal set; }
        public string Flex2PTT { get; internal set; }

        public int Backlight { get; internal set; }
        public int Timeout { get; internal set; }
        public string AuthCode { get; internal set; }
        public string Antennas { get; internal set; }
        public string FanMode { get; internal set; }
        public string Meffa { get; internal set; }

        public bool DHCP { get; set; }
        public bool DHCPAcquired { get; set; }
        public IPAddress IPAddress { get; internal set; }
        public IPAddress Netmask { get; internal set; }
        public IPAddress Gateway { get; internal set; }

        public bool GetAntenna(int ant, Bands band)
        {
            // Band order for bit positions: every enum value except the first, reversed, so the
            // last declared band lands at index 0.
            var bands = Enum.GetValues(typeof(Bands)).OfType<Bands>().Skip(1).Reverse().ToList();
            // Antennas packs one 3-hex-digit group per antenna, highest antenna first: ant 1 reads
            // characters 6–8, ant 2 reads 3–5, ant 3 reads 0–2.
            var mask = Antennas.Substring(9 - (3 * ant), 3);
            var value = Convert.ToUInt16(mask, 16);
            // Addition binds tighter than the shift, so this is 1 << (index + 1) and bit 0 is
            // never tested for a listed band; e.g. index 0 with mask "00A" (1010 binary) tests bit
            // 1 and returns true.
            return ((1 << bands.IndexOf(band) + 1) & value) > 0;
        }
    }
}
