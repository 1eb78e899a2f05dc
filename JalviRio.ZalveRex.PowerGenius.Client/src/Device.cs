/*
 * Finds devices on the local network and keeps one connected over TCP with a line-based text
 * protocol. Commands go out as "C<seq>|<command> key=value…" and the code reads three reply
 * shapes: R lines (reply with error code), S lines (status) and a V banner (version, auth flag).
 * Static Discover listens for UDP announcements on port 9008 and keeps a shared list keyed by
 * serial number. Per instance, Connect starts a BackgroundWorker that connects, optionally
 * authenticates, loads configuration, then polls "status" and feeds each reply to ProcessStatus,
 * raising OnStatusUpdated through progress reports. Every command-and-reply exchange, the public
 * setters included, holds Lock so its reply is not read by the polling loop. Disconnect cancels
 * the worker and waits until the worker clears Worker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace JalviRio.ZalveRex.PowerGenius.Client
{
    public class Device
    {
        /// <summary>
        /// Shared by all Discover calls. Entries are matched by SerialNumber, so a device heard
        /// again updates its entry instead of adding a second one.
        /// </summary>
        private static List<DeviceInfo> Devices = new List<DeviceInfo>();

        /// <summary>
        /// Both events are raised on the thread calling Discover, with the DeviceInfo as sender and
        /// empty EventArgs.
        /// </summary>
        public static event EventHandler DeviceDiscovered;
        public static event EventHandler DeviceRemoved;
        /// <summary>
        /// Replaces the list without raising DeviceRemoved, so the next Discover reports every
        /// device it hears as newly discovered.
        /// </summary>
        public static void InitDiscover()
        {
            Devices = new List<DeviceInfo>();
        }
        /// <summary>
        /// One listening pass runs per IPv4 address of each up interface. Each pass binds to
        /// IPAddress.Any, so it hears all interfaces; the loop only sets how many passes run. A
        /// pass ends once 3 s have passed at the loop check, or when Receive times out after 5 s of
        /// silence. With two such addresses and no traffic, the call takes about 10 s. The result
        /// is a copy of the whole list, devices from earlier calls included.
        /// </summary>
        public static DeviceInfo[] Discover(int timeout = 1000)
        {
            foreach (var netInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (netInterface.OperationalStatus != OperationalStatus.Up) continue;
                var properties = netInterface.GetIPProperties();
                foreach (var unicast in properties.UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;
                    try
                    {
                        UdpClient client = new UdpClient();
                        
                        try
                        {
                            client.Client.ReceiveTimeout = 5000;
                            // Lets the bind to port 9008 share the port with other sockets that
                            // set the same option.
                            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                            client.Client.Bind(new IPEndPoint(IPAddress.Any, 9008));

                            DateTime discoverStart = DateTime.Now;
                            while ((DateTime.Now - discoverStart).TotalSeconds < 3)
                            {
                                try
                                {
                                    var endPoint = new IPEndPoint(IPAddress.Any, 0);
                                    // A receive timeout throws, and the catch below turns it into
                                    // the end of this pass.
                                    var buffer = client.Receive(ref endPoint);
                                    Console.WriteLine(endPoint.ToString());

                                    var device = new DeviceInfo(buffer, endPoint);
                                    // Matching on serial number, not endpoint, keeps one entry per
                                    // device even if it announces from another address.
                                    var existing = Devices.FirstOrDefault(it => it.SerialNumber == device.SerialNumber);
                                    if (existing == null)
                                    {
                                        Devices.Add(device);
                                        DeviceDiscovered?.Invoke(device, new EventArgs());
                                    }
                                    else
                                    {
                                        // The object already in the list stays in it, so
                                        // references handed out through DeviceDiscovered remain
                                        // the live entries.
                                        existing.Update(device);
                                    }
                                }
                                catch { break; }
                            }
                            // ToList is taken first because removing from Devices while
                            // enumerating the Where query would throw.
                            var expired = Devices.Where(it=>it.DiscoverExpired).ToList();
                            foreach(var ex in expired)
                            {
                                Devices.Remove(ex);
                                DeviceRemoved?.Invoke(ex, new EventArgs());
                            }
                        }
                        finally
                        {
                             // Closing here frees port 9008 before the next pass binds it again.
                             client.Close();
                        }
                    }
                    catch { }
                }
            }
            return Devices.ToArray();
        }

        /// <summary>
        /// Raised from Worker_ProgressChanged, and from Configure on the caller's thread, with
        /// Status as sender. ProgressChanged runs on the SynchronizationContext captured by
        /// RunWorkerAsync, such as a forms UI thread, or on a pool thread if there is none.
        /// </summary>
        public event EventHandler OnStatusUpdated;
        public string Name { get; set; }
        public string Address { get; set; }
        public int Port { get; set; }
        public DeviceStatus Status { get; set; }
        public DeviceConfig Config { get; set; }
        public string SerialNumber { get; internal set; }
        public Version Version { get; internal set; }
        public string Protocol { get; internal set; }
        public string Voltage { get; internal set; }
        /// <summary>
        /// Milliseconds the worker sleeps between polls; null means 80.
        /// </summary>
        public int? PollRate { get; set; }
        /// <summary>
        /// Set from the V banner line read right after connecting; when true, the worker sends
        /// AuthCode before loading anything.
        /// </summary>
        public bool AuthRequired { get; internal set; }
        public string AuthCode { get; internal set; }

        /// <summary>
        /// Resolved once at the start of each worker run and reused for every reconnect in that
        /// run.
        /// </summary>
        private IPEndPoint Endpoint { get; set; }
        private TcpClient Client { get; set; }
        /// <summary>
        /// Replies are read as lines through this reader, while commands are written straight to
        /// the socket.
        /// </summary>
        private System.IO.StreamReader Reader { get; set; }
        /// <summary>
        /// Non-null while a run is active. Connect uses it as a guard, and Disconnect waits for
        /// DoWork to set it back to null.
        /// </summary>
        private BackgroundWorker Worker { get; set; }
        // Created with the device, so a setter called before the worker starts has a lock to take.
        private object Lock { get; set; } = new object();

        /// <summary>
        /// Incremented before each text command and reset to 1 right after C1000 is sent, so the
        /// next command is C2. Replies are not matched against it: each exchange takes the next
        /// line read as its reply.
        /// </summary>
        private int SequenceNumber { get; set; }

        public bool Connected
        {
            get
            {
                // TcpClient.Connected reflects only the last socket operation, so the worker state
                // is also required. That state becomes Connected only after authentication and the
                // initial loads succeed.
                return Client != null && Client.Connected && Status.Status == ConnectStatus.Connected;
            }
        }

        /// <summary>
        /// Leaves Status and Config null, so both must be assigned before Connect or any Load
        /// method is called.
        /// </summary>
        public Device()
        {
        }

        public Device(string name, string address, int port, string authCode = null)
        {
            Name = name;
            Address = address;
            Port = port;
            AuthCode = authCode;
            // Three entries, matching the three characters ProcessStatus reads from the "ants"
            // value.
            Status = new DeviceStatus { AntAvailable = new bool[3] };
            Config = new DeviceConfig();
        }

        /// <summary>
        /// Returns at once. Results arrive through OnStatusUpdated, and a call while a worker is
        /// running does nothing.
        /// </summary>
        public void Connect()
        {
            if (Worker == null)
            {   
                Status.Status = ConnectStatus.Connecting;

                Worker = new BackgroundWorker
                {
                    WorkerReportsProgress = true,
                    WorkerSupportsCancellation = true
                };
                Worker.DoWork += Worker_DoWork;
                Worker.ProgressChanged += Worker_ProgressChanged;
                Worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
                Worker.RunWorkerAsync();
            }
        }

        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            var worker = (BackgroundWorker)sender;
            // Resolved once per worker run; the first address returned is used, and an address
            // change needs Disconnect and Connect. An address that cannot be resolved ends the run,
            // so Connect can start it again and Disconnect does not wait for it.
            try
            {
                Endpoint = new IPEndPoint(Dns.GetHostAddresses(Address).FirstOrDefault(), Port);
            }
            catch (Exception ex)
            {
                Worker = null;
                worker.ReportProgress(1, ex.Message);
                return;
            }
            // Each iteration holds Lock for one connect-or-poll step, then sleeps outside it so
            // public setters can take the lock between polls.
            while (!worker.CancellationPending)
            {
                lock (Lock)
                {
                    // Error paths below close the client, which sends the next iteration here to
                    // reconnect.
                    if (Client == null || !Client.Connected)
                    {
                        if (Client != null)
                        {
                            try
                            {
                                Client.Close();
                            }
                            catch
                            {
                                // If Close throws, the client is dropped; otherwise
                                // InitializeConnection replaces it.
                                Client = null;
                            }
                        }

                        try
                        {
                            InitializeConnection();
                            // Reads the V banner: it sets Version and AuthRequired and returns
                            // null, so the result is not used.
                            ReceiveMessage();

                            if (AuthRequired)
                            {
                                Thread.Sleep(500);
                                SendMessage("auth code=" + AuthCode);

                                var rx2 = ReceiveMessage();
                                // The ?. operators make a missing or unparsed reply count as
                                // unauthorized; either success text is accepted.
                                if (rx2?.Data != "Authorized" && rx2?.Data != "Already authorized")
                                {
                                    Status.Status = ConnectStatus.Unauthorized;
                                    // Progress 0 leaves the status alone, so listeners see
                                    // Unauthorized, and break ends the run through the cleanup
                                    // below.
                                    Worker.ReportProgress(0);
                                    worker.CancelAsync();
                                    break;
                                }
                            }

                            // These loads take Lock again on the same thread, which Monitor
                            // allows. An exception from any of them leads to the catch, a
                            // Reconnecting report and another attempt after 500 ms.
                            LoadIfConfig();
                            LoadVersion();
                            LoadConfig();
                            Status.Status = ConnectStatus.Connected;
                        }
                        catch (Exception ex)
                        {
                            Worker.ReportProgress(1, ex.Message);
                            Client?.Close();
                            Client = null;
                            Thread.Sleep(500);
                            // Skips the poll, so the next iteration retries the connection at
                            // once.
                            continue;
                        }
                    }

                    ResponseData rx = null;
                    try
                    {
                        // When nothing is waiting, a status is requested. Otherwise the pending
                        // line is read first without sending, so queued lines drain before the
                        // next request.
                        if (Client.Available == 0)
                        {
                            SendMessage("status");
                            rx = ReceiveMessage();
                        }
                        else
                            rx = ReceiveMessage();
                    }
                    catch (Exception ex)
                    {
                        // Closing makes the next iteration reconnect.
                        rx = null;
                        Worker.ReportProgress(1, ex.Message);
                        try
                        {
                            if (Client != null)
                                Client.Close();
                        }
                        catch { }
                    }
                    finally
                    {
                        // ReceiveMessage returns null on timeouts, unparsed lines and read errors,
                        // so all of these close the connection here and report progress 1
                        // (Reconnecting).
                        if (rx != null)
                            ProcessStatus(rx);
                        else
                        {
                            Worker.ReportProgress(1);
                            try
                            {
                                if (Client != null)
                                    Client.Close();
                            }
                            catch { }
                        }
                        // Raised on every iteration, so listeners get a status update once per
                        // poll, and after errors as well.
                        Worker.ReportProgress(0);
                    }
                }
                Thread.Sleep(PollRate ?? 80);
            }

            // Reached only after cancellation or the unauthorized break. Clearing Worker last lets
            // Disconnect's wait end and lets Connect start a new run.
            try
            {
                if (Client != null)
                    Client.Close();
            }
            catch { }

            Worker = null;
        }

        /// <summary>
        /// The 1 s timeouts make a silent device fail a read after 1 s, which ReceiveMessage turns
        /// into null. The connect itself may wait up to 5 s; on timeout the status is set to
        /// Reconnecting and the exception goes to the worker's retry path.
        /// </summary>
        private void InitializeConnection()
        {
            Client = new TcpClient();
            Client.ReceiveTimeout = 1000;
            Client.SendTimeout = 1000;
            var connState = Client.BeginConnect(Endpoint.Address, Endpoint.Port, null, null);

            var success = connState.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5));
            if (!success)
            {
                Status.Status = ConnectStatus.Reconnecting;
                throw new Exception("Could not connet to device '" + Name + "' on " + Address);
            }

            // EndConnect rethrows a failed attempt, such as a refused connection, so that also
            // reaches the retry path.
            Client.EndConnect(connState);
            Reader = new System.IO.StreamReader(Client.GetStream(), Encoding.UTF8);
            Reader.DiscardBufferedData();
        }

        private void SendMessage(byte cmd)
        {
            SendMessage(cmd, new byte[0]);
        }

        /// <summary>
        /// Builds a fixed 128-byte frame: 0xFE, the command byte, data from offset 2, and 0xEF in
        /// the last byte, with unused bytes left zero. Data must be at most 125 bytes, or
        /// Array.Copy throws. Nothing is sent when the client is missing or disconnected.
        /// </summary>
        private void SendMessage(byte cmd, byte[] data)
        {
            var msg = new byte[128];
            msg[0] = 0xFE;
            msg[1] = cmd;
            if (data != null)
                Array.Copy(data, 0, msg, 2, data.Length);
            msg[127] = 0xEF;

            if (Client != null && Client.Connected)
                Client.Client.Send(msg);
        }

        private void SendMessage(string command)
        {
            SendMessage(command, new Dictionary<string, string>());
        }

        /// <summary>
        /// Sending "setup" with {meffa: AUTO} when SequenceNumber is 4 produces "C5|setup
        /// meffa=AUTO\n". Values are joined with spaces and not escaped, so a value must not
        /// contain a space; Configure replaces spaces in the nickname for this reason.
        /// </summary>
        private void SendMessage(string command, Dictionary<string, string> values)
        {
            SequenceNumber++;
            string cmd = null;
            if (values.Any())
                cmd = $"C{SequenceNumber}|{command} {string.Join(" ", values.Select(it => $"{it.Key}={it.Value}").ToArray())}";
            else
                cmd = $"C{SequenceNumber}|{command}";
            // Status polls, auth commands and any command carrying an authcode value are not
            // echoed to the console.
            if (command != "status" && !command.StartsWith("auth") && !values.ContainsKey("authcode")) Console.WriteLine(cmd);
            cmd += "\n";
            Client.Client.Send(Encoding.UTF8.GetBytes(cmd));
            
            if (SequenceNumber == 1000)
                SequenceNumber = 1;
        }

        /// <summary>
        /// Reads one line and returns null for anything it cannot use: a V banner, a line of
        /// another shape, a failed match, a read timeout, or a closed stream (ReadLine returns null
        /// and the StartsWith call throws, which is caught).
        /// </summary>
        private ResponseData ReceiveMessage()
        {
            try
            {
                string raw = Reader.ReadLine();
                
                if (raw.StartsWith("R"))
                {
                    // "R12|0|serial=…" gives Type R, SequenceNumber 12, ErrorCode 0 and Data
                    // "serial=…". "R12|0|" matches too, with Data empty.
                    var rx = System.Text.RegularExpressions.Regex.Match(raw, @"^(\w)(\d+)\|(\d+)\|(.+)?$");
                    if (rx.Success)
                        return new ResponseData
                        {
                            Raw = raw,
                            Type = rx.Groups[1].Value,
                            SequenceNumber = int.Parse(rx.Groups[2].Value),
                            ErrorCode = int.Parse(rx.Groups[3].Value),
                            Data = rx.Groups[4].Value
                        };
                }
                else if (raw.StartsWith("S"))
                {
                    // S lines carry no error code. The sequence group stretches to the last '|',
                    // and a non-numeric sequence makes int.Parse throw, so the line yields null.
                    var rx = System.Text.RegularExpressions.Regex.Match(raw, @"^(\w)(.+)\|(.+)$");
                    if (rx.Success)
                        return new ResponseData
                        {
                            Raw = raw,
                            Type = rx.Groups[1].Value,
                            SequenceNumber = int.Parse(rx.Groups[2].Value),
                            Data = rx.Groups[3].Value
                        };
                }
                else if (raw.StartsWith("V"))
                {
                    // "V1.2.3 AUTH" sets Version 1.2.3 and AuthRequired true; without " AUTH",
                    // AuthRequired becomes false.
                    var rx = System.Text.RegularExpressions.Regex.Match(raw, @"^V((\d+).(\d+).(\d+))(?:\s(AUTH))?");
                    if (rx.Success)
                    {
                        Version = Version.Parse(rx.Groups[1].Value);
                        AuthRequired = rx.Groups[5].Value == "AUTH";
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Updates Status, and parts of Config, from one reply. A missing key throws
        /// KeyNotFoundException, so the catch logs the raw line and fields set before that key keep
        /// their new values.
        /// </summary>
        private void ProcessStatus(ResponseData data)
        {
            try
            {
                if (data.Values == null) return;
                if (data.Values.ContainsKey("apc")) Status.APC = data.Values["apc"] == "1";
                if (data.Values.ContainsKey("foldback")) Status.Foldback = data.Values["foldback"] == "1";
                // "error=FIRMWARE_FAULT" sets Error to "FB FAULT" and skips the rest of the reply.
                if (data.Data.StartsWith("error="))
                {
                    Status.Error = data.Values["error"].Replace("FIRMWARE", "FB").Replace("_", " ");
                    return;
                }
                Status.Operate = data.Values["state"] == "IDLE" || data.Values["state"].StartsWith("TRANSMIT_");
                // A stored error is cleared only once the state reads IDLE.
                if (Status.Error != null && data.Values["state"] == "IDLE")
                    Status.Error = null;

                Status.PTTA = data.Values["state"].StartsWith("TRANSMIT_A");
                Status.Unkey = data.Values["state"] == "UNKEY_LOCK";

                // Replies with at most one value stop here; full status lines continue, and every
                // key read below must be present.
                if (data.Values.Count > 1)
                {
                    Status.AntA = int.Parse(data.Values["antA"]);
                    string[] external = new[] { "CAT", "CI-V", "FLEX" };

                    Status.BandSourceAutoA = data.Values["bsrcAutoA"] == "1";
                    Status.BandSourceA = data.Values["bsrcA"];
                    Status.BandA = (Bands)data.GetInt("bandA");
                    if (external.Contains(Status.BandSourceA))
                    {
                        // The value is divided by 100, so 1407400 becomes 14074.00. A missing or
                        // bad value leaves CAT1 unchanged.
                        try { Status.CAT1 = data.GetDecimal("cat1freq") / 100m; }
                        catch { }
                    }

                    Status.FlexRadioA = Status.BandSourceA == "FLEX" ? data.Values["flexA"] : null;

                    // "AUTO_T_AAB" gives BiasA "AAB", BiasAM "AUTO" and BiasAT "AAB". "RADIO_AB"
                    // gives BiasA "AB" and BiasAT null. Other text goes into BiasA unchanged, and
                    // BiasAM and BiasAT keep their old values.
                    var rx = System.Text.RegularExpressions.Regex.Match(data.Values["biasA"], @"^(RADIO|AUTO|MANUAL)_(T_)?(AB|AAB)$");
                    if (rx.Success)
                    {
                        Status.BiasA = rx.Groups[3].Value;
                        Status.BiasAM = rx.Groups[1].Value;
                        Status.BiasAT = string.IsNullOrEmpty(rx.Groups[2].Value) ? null : Status.BiasA;
                    }
                    else
                        Status.BiasA = data.Values["biasA"];
                    Status.PeakPWR = Status.PTTA ? data.GetDecimal("fwd") : 35m;
                    var prevpeakPWR = Status.PeakPWRLine;
                    Status.PeakPWRLine = Status.PTTA ? data.GetDecimal("peakfwd") : 50m;
                    if (Status.PeakPWRLine > prevpeakPWR)
                        Status.PeakPWR = Status.PeakPWRLine;
                    Status.PeakPWRText = $"{data.GetInt("peakpwr")}W";
                    Status.PeakSWR = Math.Abs(Status.PTTA ? data.GetDecimal("swr") : 30m);

                    Status.Current = data.GetDecimal("id");
                    Status.VoltageAC = data.GetDecimal("vac");
                    Status.Voltage = data.GetDecimal("vdd");
                    Status.Temperature = data.GetDecimal("temp");
                    Status.HarmonicTemperature = data.GetDecimal("hltemp");

                    // Optional keys: when absent, Config keeps the values from LoadSetup or
                    // earlier polls.
                    if (data.Values.TryGetValue("fanmode", out var fanmode))
                        Config.FanMode = fanmode;
                    if (data.Values.TryGetValue("meffa", out var meffa))
                        Config.Meffa = meffa;
                    if (data.Values.ContainsKey("ants") && !string.IsNullOrEmpty(data.Values["ants"]))
                    {
                        // "101" marks antennas 1 and 3 available. A value shorter than three
                        // characters throws on the missing index, and the earlier entries keep
                        // their new values.
                        Status.AntAvailable[0] = data.Values["ants"][0] == '1';
                        Status.AntAvailable[1] = data.Values["ants"][1] == '1';
                        Status.AntAvailable[2] = data.Values["ants"][2] == '1';
                    }
                }
            }
            catch 
            {
                Console.WriteLine(data.Raw);
            }
        }

        /// <summary>
        /// Progress 1 signals a failure and sets Reconnecting; 0 leaves the status as it is. Both
        /// notify listeners with the same Status object.
        /// </summary>
        private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage == 1)
                Status.Status = ConnectStatus.Reconnecting;

            OnStatusUpdated?.Invoke(Status, new EventArgs());
        }

        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        /// <summary>
        /// Holding Lock keeps this exchange out of the polling loop, but whatever line arrives next
        /// is taken as the reply. All errors, including a null reply, are swallowed.
        /// </summary>
        public void SetOperate(bool op)
        {
            lock (Lock)
            {
                try
                {
                    SendMessage("operate=" + (op ? "1" : "0"));
                    var rx = ReceiveMessage();
                    Console.WriteLine(rx.Raw);
                }
                catch { }
            }
        }

        /// <summary>
        /// Port "A" with mode "AUTO_AB" sends "setup biasA=AUTO_AB". Errors are swallowed.
        /// </summary>
        public void SetBias(string port, string mode)
        {
            lock (Lock)
            {
                try
                {
                    SendMessage("setup bias" + port + "=" + mode);
                    ReceiveMessage();
                }
                catch { }
            }
        }

        /// <summary>
        /// The enum's integer is sent, so Band_20m on port "A" becomes "setup bandA=20".
        /// </summary>
        public void SetBand(string port, Bands band)
        {
            lock (Lock)
            {
                try
                {
                    SendMessage("setup band" + port + "=" + ((int)band).ToString());
                    ReceiveMessage();
                }
                catch { }
            }
        }

        /// <summary>
        /// Port "A" with source "CAT" sends "setup bsrcA=CAT".
        /// </summary>
        public void SetSource(string port, string source)
        {
            lock (Lock)
            {
                try
                {
                    SendMessage("setup bsrc" + port + "=" + source);
                    ReceiveMessage();
                }
                catch { }
            }
        }

        /// <summary>
        /// Sends binary command 0x02 with no data. Unlike the setters, exceptions are not caught
        /// here.
        /// </summary>
        public void ResetAlarm()
        {
            lock (Lock)
            {
                SendMessage(0x02);
                ReceiveMessage();
            }
        }

        /// <summary>
        /// Binary command 0x01 carries the image length (4 bytes, little-endian), then 0x03 frames
        /// carry the image in 125-byte pieces; each frame must be answered with error code 0.
        /// </summary>
        public void Upgrade(byte[] firmware)
        {
            // The lock is held for the whole transfer, so status polling pauses until it finishes
            // or a frame fails.
            lock (Lock)
            {
                SendUpgradeFrame(0x01, BitConverter.GetBytes(firmware.Length));
                // A 300-byte image goes out as frames of 125, 125 and 50 bytes, after the 4-byte
                // length frame. A failed reply throws and stops the remaining frames.
                for (int offset = 0; offset < firmware.Length; offset += 125)
                {
                    var piece = new byte[Math.Min(125, firmware.Length - offset)];
                    Array.Copy(firmware, offset, piece, 0, piece.Length);
                    SendUpgradeFrame(0x03, piece);
                }
            }
        }

        private void SendUpgradeFrame(byte cmd, byte[] data)
        {
            SendMessage(cmd, data);
            var rx = ReceiveMessage();
            // A null reply covers timeouts and lines ReceiveMessage could not parse.
            if (rx == null || !rx.IsValid)
                throw new Exception("Upgrade failed: " + (rx == null ? "no reply" : rx.Raw));
        }

        /// <summary>
        /// Skips one S line that arrived before the awaited reply. If the second read gives null,
        /// the S line is returned instead. A null first read throws NullReferenceException to the
        /// caller.
        /// </summary>
        private ResponseData ReadExplicit()
        {
            var rx = ReceiveMessage();
            if (rx.Type == "S")
                rx = ReceiveMessage() ?? rx;
            return rx;
        }

        /// <summary>
        /// Parse and missing-key errors other than dhcpstatus propagate, so during connection setup
        /// they send the worker into its retry path.
        /// </summary>
        public void LoadIfConfig()
        {
            lock (Lock)
            {
                SendMessage("ifconf read");

                using (var rx = ReadExplicit())
                {
                    Console.WriteLine(rx);

                    Config.IPAddress = IPAddress.Parse(rx.Values["address"]);
                    Config.Netmask = IPAddress.Parse(rx.Values["netmask"]);
                    Config.Gateway = IPAddress.Parse(rx.Values["gateway"]);
                    Config.DHCP = rx.Values["dhcp"] == "true";
                    try
                    {
                        Config.DHCPAcquired = rx.Values["dhcpstatus"] == "true";
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Every error is swallowed. A version reported here replaces the one taken from the
        /// banner.
        /// </summary>
        public void LoadVersion()
        {
            lock (Lock)
            {
                SendMessage("info");

                using (var rx = ReadExplicit())
                {
                    try
                    {
                        if (rx.Values.TryGetValue("serial", out string value))
                            SerialNumber = value;
                        if (rx.Values.TryGetValue("version", out value))
                            Version = new Version(value);
                        if (rx.Values.TryGetValue("protocol", out value))
                            Protocol = value;
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Parsing stops at the first failing value, and the keys after it are left unchanged.
        /// </summary>
        public void LoadSetup()
        {
            lock (Lock)
            {
                SendMessage("setup read");

                using (var rx = ReadExplicit())
                {
                    Console.WriteLine(rx);
                    try
                    {
                        if (rx.Values.TryGetValue("nickname", out string nickname))
                            Name = (nickname == "empty") ? Name : nickname.Replace("_", " ").Trim();
                        if (rx.Values.TryGetValue("ledintens", out string value))
                            Config.Backlight = int.Parse(value);
                        if (rx.Values.TryGetValue("fanmode", out value))
                            Config.FanMode = value;
                        if (rx.Values.TryGetValue("meffa", out value))
                            Config.Meffa = value;
                        if (rx.Values.TryGetValue("inactivity-timeout", out value))
                            Config.Timeout = int.Parse(value);
                        if (rx.Values.TryGetValue("authcode", out value))
                            Config.AuthCode = value;
                        if (rx.Values.TryGetValue("ants", out value))
                            Config.Antennas = value;
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Reads network, CAT A/B and Flex A/B settings, then LoadSetup, with 100 ms pauses between
        /// requests. Only the network read propagates errors. The method returns the same Config
        /// instance it fills.
        /// </summary>
        public DeviceConfig LoadConfig()
        {
            lock (Lock)
            {
                SendMessage("ifconf read");

                using (var rx = ReadExplicit())
                {
                    Console.WriteLine(rx);

                    Config.IPAddress = IPAddress.Parse(rx.Values["address"]);
                    Config.Netmask = IPAddress.Parse(rx.Values["netmask"]);
                    Config.Gateway = IPAddress.Parse(rx.Values["gateway"]);
                    Config.DHCP = rx.Values["dhcp"] == "true";
                    try
                    {
                        Config.DHCPAcquired = rx.Values["dhcpstatus"] == "true";
                    }
                    catch { }
                }

                Thread.Sleep(100);

                SendMessage("catradio read=A");
                using (var rx = ReadExplicit())
                {
                    Console.WriteLine(rx);
                    try
                    {
                        Config.CAT1_Active = rx.Values.ContainsKey("active") && rx.Values["active"] == "1";
                        Config.CAT1_Type = rx.Values["type"];
                        Config.CAT1_Baud = int.Parse(rx.Values["baud"]);
                        // Parity "N" with stopbits "1" gives "8N1". The CI-V address is hex, so
                        // "94" becomes 148, the inverse of Configure's X2 formatting.
                        Config.CAT1_Param = "8" + rx.Values["parity"] + rx.Values["stopbits"];
                        Config.CAT1_CIV = byte.Parse(rx.Values["civ"], System.Globalization.NumberStyles.HexNumber);
                    }
                    catch
                    {
                        // Fallback values, applied after a failure; fields assigned before the
                        // failure keep what was read.
                        Config.CAT1_Baud = 9600;
                        Config.CAT1_Param = "8N2";
                        Config.CAT1_CIV = 0;
                    }
                }

                Thread.Sleep(100);

                SendMessage("catradio read=B");
                using (var rx = ReadExplicit())
                {
                    Console.WriteLine(rx);
                    try
                    {
                        Config.CAT2_Active = rx.Values.ContainsKey("active") && rx.Values["active"] == "1";
                        Config.CAT2_Type = rx.Values["type"];
                        Config.CAT2_Baud = int.Parse(rx.Values["baud"]);
                        Config.CAT2_Param = "8" + rx.Values["parity"] + rx.Values["stopbits"];
                        Config.CAT2_CIV = byte.Parse(rx.Values["civ"], System.Globalization.NumberStyles.HexNumber);
                    }
                    catch
                    {
                        Config.CAT2_Baud = 9600;
                        Config.CAT2_Param = "8N2";
                        Config.CAT2_CIV = 0;
                    }
                }

                Thread.Sleep(100);

                SendMessage("flexradio read=A");
                using (var rx = ReadExplicit())
                {
                    Console.WriteLine(rx);
                    try
                    {
                        Config.Flex1Active = rx.Values.ContainsKey("active") && rx.Values["active"] == "1";
                        Config.Flex1 = rx.Values["serial"];
                        Config.Flex1Ant = rx.Values["txant"];
                        Config.Flex1PTT = rx.Values["ptt"];
                    }
                    catch { }
                }

                Thread.Sleep(100);

                SendMessage("flexradio read=B");
                using (var rx = ReadExplicit())
                {
                    Console.WriteLine(rx);
                    try
                    {
                        Config.Flex2Active = rx.Values.ContainsKey("active") && rx.Values["active"] == "1";
                        Config.Flex2 = rx.Values["serial"];
                        Config.Flex2Ant = rx.Values["txant"];
                        Config.Flex2PTT = rx.Values["ptt"];
                    }
                    catch { }
                }

                Thread.Sleep(100);

                LoadSetup();
            }

            return Config;
        }

        /// <summary>
        /// Not wrapped in try, so send errors reach the caller; the reply is only printed.
        /// </summary>
        public void SetAntenna(int antenna)
        {
            lock (Lock)
            {
                SendMessage("ant=" + antenna.ToString());
                var rx = ReceiveMessage();
                Console.WriteLine(rx);
            }
        }

        /// <summary>
        /// Config.Meffa is not updated here; the next status reply that carries meffa updates it.
        /// </summary>
        public void SetMeffa(bool meffa)
        {
            lock (Lock)
            {
                var values = new Dictionary<string, string>();
                values.Add("meffa", meffa ? "AUTO" : "OFF");
                SendMessage("setup", values);
                var rx = ReceiveMessage();
                Console.WriteLine(rx);
            }
        }

        /// <summary>
        /// Sends network, CAT A, Flex A and setup settings, then "save". Only the save reply is
        /// checked: a non-empty Data text is thrown as an exception. After a successful save it
        /// waits 3 s, marks the device Reconnecting and not operating, notifies listeners on this
        /// thread, and closes the client. The worker then reconnects to the Endpoint it resolved at
        /// the start of its run.
        /// </summary>
        public void Configure(string nickname, bool dhcp, string address, string netmask, string gateway,
            string authCode, string antennas, bool cat1_active, string cat1_radio, int cat1_baud, string cat1_parity,
            int cat1_stopbits, byte cat1_civ, bool flex1active, string flex1, string flex1ant, string flex1ptt,
            int backlight, string fanmode, bool meffa)
        {
            lock (Lock)
            {
                var values = new Dictionary<string, string>();
                values.Add("address", address);
                values.Add("netmask", netmask);
                values.Add("gateway", gateway);
                values.Add("dhcp", dhcp ? "true" : "false");
                SendMessage("ifconf", values);
                var rx = ReceiveMessage();
                Console.WriteLine(rx);

                values.Clear();
                values.Add("ampslice", "A");
                values.Add("active", cat1_active ? "1" : "0");
                values.Add("type", cat1_radio);
                values.Add("baud", cat1_baud.ToString());
                values.Add("parity", cat1_parity);
                values.Add("stopbits", cat1_stopbits.ToString());
                values.Add("civ", cat1_civ.ToString("X2"));
                SendMessage("catradio", values);
                rx = ReceiveMessage();
                Console.WriteLine(rx);

                values.Clear();
                values.Add("ampslice", "A");
                values.Add("serial", flex1);
                values.Add("txant", flex1ant);
                values.Add("ptt", flex1ptt);
                values.Add("active", flex1active ? "1" : "0");
                SendMessage("flexradio", values);
                rx = ReceiveMessage();
                Console.WriteLine(rx);

                // Spaces would split the value in the command line, so they become underscores. An
                // empty name falls back to the default nickname.
                string nick = nickname.Trim().Replace(" ", "_");
                if (string.IsNullOrEmpty(nick))
                    nick = "PowerGeniusXL";

                values.Clear();
                values.Add("nickname", nick);
                values.Add("meffa", meffa ? "AUTO" : "OFF");
                values.Add("ledintens", backlight.ToString());
                values.Add("fanmode", fanmode ?? "STANDARD");
                values.Add("authcode", authCode);
                values.Add("ants", antennas);
                SendMessage("setup", values);
                rx = ReceiveMessage();
                Console.WriteLine(rx);

                SendMessage("save");
                rx = ReceiveMessage();
                Console.WriteLine(rx);
                if (!string.IsNullOrEmpty(rx.Data))
                    throw new Exception(rx.Data);

                Thread.Sleep(3000);
                try
                {
                    Status.Status = ConnectStatus.Reconnecting;
                    Status.Operate = false;
                    this.OnStatusUpdated?.Invoke(this.Status, new EventArgs());
                    if (Client != null)
                    {
                        this.Client.Close();
                        this.Client = null;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// A null fanmode sends STANDARD to the device, while Config.FanMode takes the argument as
        /// given.
        /// </summary>
        public void SetFanMode(string fanmode)
        {
            lock (Lock)
            {
                Dictionary<string, string> values = new Dictionary<string, string>();
                values.Add("fanmode", fanmode ?? "STANDARD");
                SendMessage("setup", values);
                ReceiveMessage();
                Config.FanMode = fanmode;
            }
        }

        /// <summary>
        /// Sends the local IP of this TCP connection and the given port with "snapshot", then
        /// returns the device's IP as seen on the socket. Throws when there is no client.
        /// </summary>
        public IPAddress Snapshot(int port)
        {
            lock (Lock)
            {
                var endpoint = ((IPEndPoint)Client.Client.LocalEndPoint);
                Dictionary<string, string> values = new Dictionary<string, string>();
                values.Add("address", endpoint.Address.ToString());
                values.Add("port", port.ToString());
                SendMessage("snapshot", values);
                ReceiveMessage();
                return ((IPEndPoint)Client.Client.RemoteEndPoint).Address;
            }
        }

        /// <summary>
        /// Cancellation is checked only between worker iterations, so the spin on Worker can last
        /// through one poll step and its read timeouts. Handlers are dropped first, so no status
        /// updates follow. Close errors, including a null Client, are ignored.
        /// </summary>
        public void Disconnect()
        {
            if (Worker != null)
                Worker.CancelAsync();
            this.OnStatusUpdated = null;
            while (Worker != null) { }
            try
            {
                this.Client.Close();
            }
            catch { }
        }
    }
}
