/*
 * Describes one amplifier found on the network or entered by hand. The byte-array constructor
 * parses a UTF-8 discovery reply and stamps the discovery time, Update copies a newer reply into
 * an existing entry, and DiscoverExpired lets callers drop entries not refreshed for 10 seconds.
 * Create turns the description into a Device using the stored name, address and port.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace JalviRio.ZalveRex.PowerGenius.Client
{
    public class DeviceInfo
    {
        public string Name { get; set; }
        public Version Version { get; set; }
        public string SerialNumber { get; set; }
        public string SerialVersion {
            get { return string.Format("{0} (v{1})", SerialNumber, Version); } 
        }
        public string Address { get; set; }
        public int Port { get; set; }
        public string AddressFull
        {
            get { return string.Format("{0}:{1}", Address, Port); }
        }
        private DateTime Discovered { get; set; }
        /// <summary>
        /// The name/address/port constructor never sets Discovered, so it stays at
        /// DateTime.MinValue and such entries always report expired.
        /// </summary>
        internal bool DiscoverExpired { get { return (DateTime.Now - Discovered).TotalSeconds > 10; } }

        public bool IsCompatable()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            // Major, minor and build must match the executing assembly; revision is ignored, and a
            // null Version yields false.
            return Version?.Major == version.Major && Version?.Minor == version.Minor && Version?.Build == version.Build;
        }

        public DeviceInfo(byte[] data, IPEndPoint client)
        {
            var response = Encoding.UTF8.GetString(data);
            // Groups: 1 model name, 2 ip, 3 version, 4 serial, 5 nickname; each key=value part is
            // optional but must appear in this order.
            var m = Regex.Match(response, @"^(PowerGeniusXL3)\s(?:ip=([^\s]+))?\s?(?:v=([^\s]+))?\s?(?:serial=([^\s]+))?\s?(?:nickname=([^\s]+))?");
            if (m.Success)
            {
                // The nickname wins unless it is missing or the literal "empty"; underscores
                // become spaces, e.g. "Shack_Amp" gives "Shack Amp".
                Name = (!string.IsNullOrEmpty(m.Groups[5].Value) && m.Groups[5].Value != "empty" ? m.Groups[5].Value : m.Groups[1].Value).Replace("_", " ").Trim();
                // An unparsable version leaves Version null, which makes IsCompatable return
                // false.
                try { Version = new Version(m.Groups[3].Value); } catch { }
                SerialNumber = m.Groups[4].Value;
            }
            else if (response != "Bootloader") throw new Exception("Invalid device");
            Address = client.Address.ToString();
            // The port is fixed at 9008, whatever port the reply came from.
            Port = 9008;
            Discovered = DateTime.Now;
        }

        public DeviceInfo(string name, string address, int port)
        {
            Name = name;
            Address = address;
            Port = port;
        }

        internal void Update(DeviceInfo info)
        {
            Name = info.Name;
            Version = info.Version;
            SerialNumber = info.SerialNumber;
            Address = info.Address;
            Port = 9008;
            Discovered = DateTime.Now;
        }

        public Device Create()
        {
            return new Device(Name, Address, Port);
        }
    }
}
