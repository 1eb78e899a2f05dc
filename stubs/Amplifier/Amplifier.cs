// Stand-in for the networked HF power amplifier, a device that no machine here has. It speaks the
// protocol as the client library's Device and DeviceInfo use it, keeps its state and answers from
// that state. It listens on this machine's loopback address only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Amplifier
{
    public class Amplifier : IDisposable
    {
        private static readonly string[] StatusKeys =
        {
            "state", "antA", "bsrcAutoA", "bsrcA", "bandA", "flexA", "biasA", "fwd", "peakfwd", "peakpwr", "swr",
            "id", "vac", "vdd", "temp", "hltemp", "fanmode", "meffa", "ants", "apc", "foldback", "cat1freq"
        };

        // Band wavelengths in the order of the antenna mask bits: 160 m is bit 1, 6 m is bit 11.
        private static readonly int[] MaskBands = { 160, 80, 60, 40, 30, 20, 17, 15, 12, 10, 6 };

        private readonly object sync = new object();
        private readonly TcpListener listener;
        private readonly IPEndPoint announce;
        private readonly Dictionary<string, Dictionary<string, string>> sections;
        private MemoryStream image;
        private int imageLength;
        private volatile bool stopped;
        private TcpClient current;

        public string Serial { get; }
        public string Version { get; }
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }
        public byte[] Firmware { get; private set; }

        public Amplifier(int port, string serial, string nickname, string version, string authCode, IPEndPoint announce)
        {
            Serial = serial;
            Version = version;
            this.announce = announce;
            sections = new Dictionary<string, Dictionary<string, string>>
            {
                ["ifconf"] = Section("address=127.0.0.1 netmask=255.0.0.0 gateway=127.0.0.1 dhcp=false dhcpstatus=false"),
                ["catradio A"] = Section("active=1 type=ICOM baud=19200 parity=N stopbits=2 civ=5E"),
                ["catradio B"] = Section("active=0 type=KENWOOD baud=9600 parity=N stopbits=2 civ=00"),
                ["flexradio A"] = Section("active=1 serial=1234-5678-9012 txant=ANT1 ptt=1"),
                ["flexradio B"] = Section("active=0 serial= txant=ANT1 ptt=0"),
                ["setup"] = Section("nickname= ledintens=50 fanmode=STANDARD meffa=OFF inactivity-timeout=0 authcode= ants=000FFFFFF"),
                ["status"] = Section("state=STANDBY antA=1 bsrcAutoA=0 bsrcA=MANUAL bandA=20 flexA= biasA=AUTO_AB fwd=0 peakfwd=0 "
                    + "peakpwr=0 swr=0 id=0 vac=230 vdd=50.0 temp=30.0 hltemp=30.0 apc=0 foldback=0 cat1freq=0 error=")
            };
            sections["setup"]["nickname"] = (nickname ?? "").Replace(" ", "_");
            sections["setup"]["authcode"] = authCode ?? "";
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            if (announce != null)
                new Thread(Announce) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            stopped = true;
            listener.Stop();
            current?.Close();
        }

        /// <summary>
        /// Sets the status fields named in a "k=v ..." line, such as "state=TRANSMIT_A fwd=60".
        /// </summary>
        public void Set(string line)
        {
            lock (sync)
                Store(sections["status"], line);
        }

        /// <summary>
        /// Reads one stored value, from the status or any other section ("setup", "catradio A", ...).
        /// </summary>
        public string Get(string key, string section = "status")
        {
            lock (sync)
                return sections[section][key];
        }

        private static Dictionary<string, string> Section(string values)
        {
            var section = new Dictionary<string, string>();
            Store(section, values);
            return section;
        }

        private static void Store(Dictionary<string, string> section, string values)
        {
            foreach (var pair in Pairs(values))
                section[pair.Key] = pair.Value;
        }

        private static IEnumerable<KeyValuePair<string, string>> Pairs(string values)
        {
            foreach (var token in (values ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var at = token.IndexOf('=');
                yield return at < 0
                    ? new KeyValuePair<string, string>(token, "")
                    : new KeyValuePair<string, string>(token.Substring(0, at), token.Substring(at + 1));
            }
        }

        private static string Join(Dictionary<string, string> section)
        {
            return string.Join(" ", section.Select(it => it.Key + "=" + it.Value));
        }

        private void Accept()
        {
            while (!stopped)
            {
                try
                {
                    using (current = listener.AcceptTcpClient())
                        Serve(current.GetStream());
                }
                catch (Exception ex)
                {
                    if (!stopped)
                        Console.WriteLine("connection ended: " + ex.Message);
                }
            }
        }

        private void Serve(NetworkStream stream)
        {
            string code;
            lock (sync)
                code = sections["setup"]["authcode"];
            bool authorized = code == "";
            bool authorizedBefore = false;
            Send(stream, "V" + Version + (authorized ? "" : " AUTH"));

            var line = new List<byte>();
            int b;
            while (!stopped && (b = stream.ReadByte()) >= 0)
            {
                if (b == 0xFE && line.Count == 0)
                {
                    var frame = new byte[128];
                    frame[0] = 0xFE;
                    for (int read = 1; read < 128;)
                    {
                        int n = stream.Read(frame, read, 128 - read);
                        if (n == 0)
                            return;
                        read += n;
                    }
                    Console.WriteLine("frame 0x{0:X2}", frame[1]);
                    Frame(frame);
                    Send(stream, "R0|0|");
                }
                else if (b == '\n')
                {
                    var text = Encoding.UTF8.GetString(line.ToArray());
                    line.Clear();
                    Console.WriteLine(Regex.Replace(text, @"(auth code|authcode)=\S*", "$1=***"));

                    var m = Regex.Match(text, @"^C(\d+)\|(\S+) ?(.*)$");
                    if (!m.Success)
                        continue;
                    var seq = m.Groups[1].Value;
                    var command = m.Groups[2].Value;
                    var args = Pairs(m.Groups[3].Value).ToDictionary(it => it.Key, it => it.Value);

                    if (command == "auth")
                    {
                        if (!args.ContainsKey("code") || args["code"] != code)
                            Send(stream, "R" + seq + "|1|Wrong code");
                        else
                        {
                            Send(stream, "R" + seq + "|0|" + (authorizedBefore ? "Already authorized" : "Authorized"));
                            authorized = authorizedBefore = true;
                        }
                    }
                    else if (!authorized)
                        Send(stream, "R" + seq + "|1|Not authorized");
                    else
                    {
                        string data;
                        lock (sync)
                            data = Command(command, args, stream);
                        Send(stream, data == null ? "R" + seq + "|1|Unknown command" : "R" + seq + "|0|" + data);
                    }
                }
                else if (b != '\r')
                    line.Add((byte)b);
            }
        }

        /// <summary>
        /// Runs one text command and returns the reply's data, or null for a command it does not know.
        /// </summary>
        private string Command(string command, Dictionary<string, string> args, NetworkStream stream)
        {
            var status = sections["status"];
            switch (command)
            {
                case "ifconf":
                case "setup":
                    var section = sections[command];
                    if (args.ContainsKey("read"))
                        return Join(section);
                    foreach (var pair in args)
                    {
                        if (pair.Key == "bsrcA" && pair.Value == "AUTO")
                            status["bsrcAutoA"] = "1";
                        else if (pair.Key == "bsrcA")
                        {
                            status["bsrcA"] = pair.Value;
                            status["bsrcAutoA"] = "0";
                        }
                        else if (pair.Key == "bandA" || pair.Key == "biasA")
                            status[pair.Key] = pair.Value;
                        else
                            section[pair.Key] = pair.Value;
                    }
                    return "";
                case "catradio":
                case "flexradio":
                    string slice;
                    if (args.TryGetValue("read", out slice))
                        return sections.ContainsKey(command + " " + slice) ? Join(sections[command + " " + slice]) : null;
                    if (!args.TryGetValue("ampslice", out slice) || !sections.ContainsKey(command + " " + slice))
                        return null;
                    foreach (var pair in args.Where(it => it.Key != "ampslice"))
                        sections[command + " " + slice][pair.Key] = pair.Value;
                    return "";
                case "info":
                    return "serial=" + Serial + " version=" + Version + " protocol=1";
                case "status":
                    return StatusLine();
                case "save":
                    return "";
                case "snapshot":
                    var target = new IPEndPoint(IPAddress.Parse(args["address"]), int.Parse(args["port"]));
                    using (var udp = new UdpClient(AddressFamily.InterNetwork))
                    {
                        var bytes = Encoding.UTF8.GetBytes(StatusLine());
                        udp.Send(bytes, bytes.Length, target);
                    }
                    return "";
                case "operate=1":
                case "operate=0":
                    status["state"] = command == "operate=1" ? "IDLE" : "STANDBY";
                    return "";
            }
            if (command.StartsWith("ant="))
            {
                status["antA"] = command.Substring(4);
                return "";
            }
            return null;
        }

        private string StatusLine()
        {
            var status = sections["status"];
            if (status["error"] != "")
                return "error=" + status["error"];
            return string.Join(" ", StatusKeys.Select(key => key + "=" + (
                key == "ants" ? AntennasOnBand() :
                key == "fanmode" || key == "meffa" ? sections["setup"][key] : status[key])));
        }

        /// <summary>
        /// One 0/1 character per antenna: whether the setup mask (three hex digits per antenna,
        /// antenna 1 last) allows it on the current band.
        /// </summary>
        private string AntennasOnBand()
        {
            var ants = sections["setup"]["ants"];
            var bit = 1 << (Array.IndexOf(MaskBands, int.Parse(sections["status"]["bandA"])) + 1);
            var result = "";
            for (int ant = 1; ant <= 3; ant++)
                result += (Convert.ToUInt16(ants.Substring(9 - 3 * ant, 3), 16) & bit) > 0 ? "1" : "0";
            return result;
        }

        private void Frame(byte[] frame)
        {
            lock (sync)
            {
                switch (frame[1])
                {
                    case 0x01:
                        imageLength = BitConverter.ToInt32(frame, 2);
                        image = new MemoryStream();
                        break;
                    case 0x02:
                        sections["status"]["error"] = "";
                        break;
                    case 0x03:
                        if (image == null)
                            break;
                        image.Write(frame, 2, (int)Math.Min(125, imageLength - image.Length));
                        if (image.Length == imageLength)
                        {
                            Firmware = image.ToArray();
                            image = null;
                        }
                        break;
                }
            }
        }

        private static void Send(NetworkStream stream, string line)
        {
            var bytes = Encoding.UTF8.GetBytes(line + "\n");
            stream.Write(bytes, 0, bytes.Length);
        }

        private void Announce()
        {
            using (var udp = new UdpClient(AddressFamily.InterNetwork))
            {
                udp.Connect(announce);
                var ip = ((IPEndPoint)udp.Client.LocalEndPoint).Address;
                while (!stopped)
                {
                    string nickname;
                    lock (sync)
                        nickname = sections["setup"]["nickname"];
                    var bytes = Encoding.UTF8.GetBytes(string.Format("PowerGeniusXL3 ip={0} v={1} serial={2} nickname={3}",
                        ip, Version, Serial, nickname == "" ? "empty" : nickname));
                    try { udp.Send(bytes, bytes.Length); }
                    catch (SocketException) { }
                    Thread.Sleep(1000);
                }
            }
        }
    }
}
