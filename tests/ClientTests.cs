using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using JalviRio.ZalveRex.PowerGenius.Client;
using Xunit;

namespace JalviRio.ZalveRex.PowerGenius.Tests
{
    public class ClientTests
    {
        /// <summary>
        /// The serial, nickname and version set here are the values the tests later assert back
        /// from discovery and Connect. A null code and a null announce endpoint are the defaults
        /// for tests that need neither.
        /// </summary>
        internal static Amplifier.Amplifier StartUnit(string authCode = null, IPEndPoint announce = null)
        {
            var unit = new Amplifier.Amplifier(0, "1234-5678", "Shack Amp", "1.0.0", authCode, announce);
            unit.Start();
            return unit;
        }

        /// <summary>
        /// The handler is attached before device.Connect, so an update that reports Connected
        /// straight away is not missed. The event's sender is the DeviceStatus rather than the
        /// device. The handler stays attached for the device's lifetime, and the wait gives up
        /// after 15 s.
        /// </summary>
        internal static Device Connect(Device device)
        {
            var connected = new ManualResetEventSlim();
            device.OnStatusUpdated += (s, e) => { if (((DeviceStatus)s).Status == ConnectStatus.Connected) connected.Set(); };
            device.Connect();
            Assert.True(connected.Wait(15000), "not connected");
            return device;
        }

        /// <summary>
        /// The deadline is fixed when the call starts, so a condition that is already true returns
        /// at once. A condition that never holds fails through the Assert with "timed out" about 15
        /// s later, polled every 20 ms.
        /// </summary>
        internal static void WaitFor(Func<bool> condition)
        {
            var until = DateTime.Now.AddSeconds(15);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out");
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void DiscoverFindsTheAnnouncedUnit()
        {
            using (StartUnit(announce: new IPEndPoint(IPAddress.Loopback, 9008)))
            {
                DeviceInfo raised = null;
                EventHandler handler = (s, e) => raised = (DeviceInfo)s;
                // The event is static, so the handler is detached again after Discover and does
                // not reach other tests.
                Device.DeviceDiscovered += handler;
                Device.InitDiscover();
                // Single with a serial filter accepts other announcements but fails if this unit
                // is seen twice or not at all.
                var info = Device.Discover().Single(it => it.SerialNumber == "1234-5678");
                Device.DeviceDiscovered -= handler;

                // The event's sender must be the same DeviceInfo instance that Discover returns,
                // not just an equal one.
                Assert.Same(info, raised);
                Assert.Equal("Shack Amp", info.Name);
                Assert.Equal(new Version(1, 0, 0), info.Version);
                Assert.Equal("127.0.0.1", info.Address);
                Assert.Equal(9008, info.Port);
                Assert.Equal("127.0.0.1:9008", info.AddressFull);
                Assert.True(info.IsCompatable());
            }
        }

        [Fact]
        public void DeviceInfoReadsBootloaderAndRejectsOthers()
        {
            var from = new IPEndPoint(IPAddress.Parse("127.0.0.2"), 4000);
            var boot = new DeviceInfo(Encoding.UTF8.GetBytes("Bootloader"), from);
            Assert.Equal("127.0.0.2", boot.Address);
            // The address comes from the sender, but the port is 9008 and not the sender's 4000.
            Assert.Equal(9008, boot.Port);
            Assert.Null(boot.SerialNumber);
            Assert.False(boot.IsCompatable());
            // Assert.Throws needs the exact type, so a reply from another product must raise a
            // plain Exception and not a subclass.
            Assert.Throws<Exception>(() => new DeviceInfo(Encoding.UTF8.GetBytes("OtherProduct ip=1"), from));
        }

        [Fact]
        public void ConnectLoadsConfigAndStatus()
        {
            using (var unit = StartUnit())
            {
                // A saved unit with no address fails to resolve; once it has one, Connect starts again.
                var device = new Device("Unit", null, unit.Port);
                device.Connect();
                // The failed attempt leaves the device in Reconnecting rather than stopped, so
                // setting Address is enough for the next Connect.
                WaitFor(() => device.Status.Status == ConnectStatus.Reconnecting);
                device.Address = "127.0.0.1";
                Connect(device);
                Assert.True(device.Connected);
                Assert.Equal("Shack Amp", device.Name);
                Assert.Equal("1234-5678", device.SerialNumber);
                Assert.Equal(new Version(1, 0, 0), device.Version);
                Assert.Equal(IPAddress.Loopback, device.Config.IPAddress);
                Assert.Equal(IPAddress.Parse("255.0.0.0"), device.Config.Netmask);
                Assert.False(device.Config.DHCP);
                Assert.True(device.Config.CAT1_Active);
                Assert.Equal("ICOM", device.Config.CAT1_Type);
                Assert.Equal(19200, device.Config.CAT1_Baud);
                Assert.Equal("8N2", device.Config.CAT1_Param);
                // CIV is handled as a number here, but the unit stores it as hex text ("5E"), as
                // the Configure test checks.
                Assert.Equal(0x5E, device.Config.CAT1_CIV);
                Assert.True(device.Config.Flex1Active);
                Assert.Equal("1234-5678-9012", device.Config.Flex1);
                Assert.Equal("ANT1", device.Config.Flex1Ant);
                Assert.Equal(50, device.Config.Backlight);
                Assert.Equal("STANDARD", device.Config.FanMode);
                Assert.Equal("OFF", device.Config.Meffa);
                Assert.Equal("000FFFFFF", device.Config.Antennas);
                Assert.Equal(Bands.Band_20m, device.Status.BandA);
                Assert.Equal("MANUAL", device.Status.BandSourceA);
                Assert.Equal(1, device.Status.AntA);
                Assert.Equal(new[] { true, true, false }, device.Status.AntAvailable);
                Assert.Equal(50.0m, device.Status.Voltage);
                Assert.Equal(230m, device.Status.VoltageAC);
                Assert.Equal("AB", device.Status.BiasA);
                Assert.False(device.Status.Operate);
                device.Disconnect();
            }
        }

        [Fact]
        public void AuthorizedOnlyWithTheUnitsCode()
        {
            using (var unit = StartUnit("secret"))
            {
                // The correct code must reach Connected, or the Connect helper fails.
                Connect(new Device("Unit", "127.0.0.1", unit.Port, "secret")).Disconnect();

                var wrong = new Device("Unit", "127.0.0.1", unit.Port, "guess");
                var unauthorized = new ManualResetEventSlim();
                // The wrong code is waited on through Unauthorized, because the Connect helper
                // would only time out after 15 s.
                wrong.OnStatusUpdated += (s, e) => { if (((DeviceStatus)s).Status == ConnectStatus.Unauthorized) unauthorized.Set(); };
                wrong.Connect();
                Assert.True(unauthorized.Wait(15000));
                wrong.Disconnect();
                // Connected stays false after an unauthorized attempt is disconnected.
                Assert.False(wrong.Connected);
            }
        }

        [Fact]
        public void SettersChangeTheUnit()
        {
            using (var unit = StartUnit())
            {
                var device = Connect(new Device("Unit", "127.0.0.1", unit.Port));
                device.SetOperate(true);
                // Each setter is confirmed by polling the status, because the change only shows
                // after the next update.
                WaitFor(() => device.Status.Operate);
                device.SetAntenna(2);
                WaitFor(() => device.Status.AntA == 2);
                device.SetBand("A", Bands.Band_40m);
                WaitFor(() => device.Status.BandA == Bands.Band_40m);
                device.SetSource("A", "CAT");
                WaitFor(() => device.Status.BandSourceA == "CAT");
                device.SetSource("A", "AUTO");
                // AUTO shows up in the BandSourceAutoA flag and not in the BandSourceA text,
                // unlike "CAT" above.
                WaitFor(() => device.Status.BandSourceAutoA);
                device.SetBias("A", "MANUAL_AAB");
                // A combined value is split on the underscore: "MANUAL_AAB" gives BiasAM "MANUAL"
                // and BiasA "AAB".
                WaitFor(() => device.Status.BiasA == "AAB" && device.Status.BiasAM == "MANUAL");
                device.SetMeffa(true);
                // SetMeffa(true) shows up as the text "AUTO" in the config, not as a flag.
                WaitFor(() => device.Config.Meffa == "AUTO");
                device.SetFanMode("CONTEST");
                // The unit's setup section is read without polling, so the fan mode must already
                // be stored there when SetFanMode returns.
                Assert.Equal("CONTEST", unit.Get("fanmode", "setup"));
                device.SetOperate(false);
                WaitFor(() => !device.Status.Operate);
                device.Disconnect();
            }
        }

        [Fact]
        public void ConfigureStoresAndReconnects()
        {
            using (var unit = StartUnit())
            {
                var device = Connect(new Device("Unit", "127.0.0.1", unit.Port, "secret"));
                device.Configure("Shack Two", false, "127.0.0.1", "255.0.0.0", "127.0.0.1", "secret", "0A30A30A3",
                    true, "KENWOOD", 9600, "E", 1, 0x5E, false, "", "ANT2", "0", 70, "CONTEST", true);

                // The space in the nickname is stored as an underscore ("Shack_Two"), yet
                // device.Name reads back "Shack Two" after reconnecting.
                Assert.Equal("Shack_Two", unit.Get("nickname", "setup"));
                Assert.Equal("0A30A30A3", unit.Get("ants", "setup"));
                Assert.Equal("secret", unit.Get("authcode", "setup"));
                // The number 0x5E reaches the unit's "catradio A" section as the hex text "5E".
                Assert.Equal("5E", unit.Get("civ", "catradio A"));
                Assert.Equal("E", unit.Get("parity", "catradio A"));
                Assert.Equal("ANT2", unit.Get("txant", "flexradio A"));

                // The checks below read Name and Config only after the device is connected again.
                WaitFor(() => device.Status.Status == ConnectStatus.Connected);
                Assert.Equal("Shack Two", device.Name);
                // The parity "E" and the 1 passed to Configure come back as the parameter text
                // "8E1", in place of the earlier "8N2".
                Assert.Equal("8E1", device.Config.CAT1_Param);
                device.Disconnect();
            }
        }

        [Fact]
        public void SnapshotArrivesFromTheUnit()
        {
            using (var unit = StartUnit())
            using (var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var device = Connect(new Device("Unit", "127.0.0.1", unit.Port));
                // With the timeout set, a missing datagram makes Receive throw after 5 s instead
                // of blocking the test.
                listener.Client.ReceiveTimeout = 5000;
                var address = device.Snapshot(((IPEndPoint)listener.Client.LocalEndPoint).Port);
                var from = new IPEndPoint(IPAddress.Any, 0);
                var text = Encoding.UTF8.GetString(listener.Receive(ref from));
                // The address that Snapshot returns must be the source address of the datagram
                // that arrives.
                Assert.Equal(address, from.Address);
                Assert.StartsWith("state=STANDBY antA=1 ", text);
                device.Disconnect();
            }
        }

        [Fact]
        public void ResetAlarmClearsTheError()
        {
            using (var unit = StartUnit())
            {
                var device = Connect(new Device("Unit", "127.0.0.1", unit.Port));
                device.SetOperate(true);
                // The error is injected on the unit itself. Its underscore comes back as a space
                // in Status.Error ("HIGH_SWR" gives "HIGH SWR").
                unit.Set("error=HIGH_SWR");
                WaitFor(() => device.Status.Error == "HIGH SWR");
                device.ResetAlarm();
                // ResetAlarm clears the error to null, not to an empty string.
                WaitFor(() => device.Status.Error == null);
                device.Disconnect();
            }
        }

        [Fact]
        public void UpgradeSendsTheWholeImage()
        {
            using (var unit = StartUnit())
            {
                // The image is 2 * 125 + 1 = 251 bytes. The cast wraps each value, so i = 37 gives
                // 259, which becomes 3.
                var image = Enumerable.Range(0, 2 * 125 + 1).Select(i => (byte)(i * 7)).ToArray();
                var device = Connect(new DeviceInfo("Unit", "127.0.0.1", unit.Port).Create());
                device.Upgrade(image);
                // Assert.Equal compares the arrays element by element, so every byte must arrive
                // in order with nothing extra.
                Assert.Equal(image, unit.Firmware);
                device.Disconnect();
            }
        }

        [Fact]
        public void GetAntennaReadsTheBandBitOfEachAntenna()
        {
            var config = new DeviceConfig();
            // Reflection sets the antenna text directly, so GetAntenna can be checked without a
            // connection.
            typeof(DeviceConfig).GetProperty("Antennas").SetValue(config, "FFF0000A3");
            Assert.True(config.GetAntenna(1, Bands.Band_160m));
            Assert.False(config.GetAntenna(1, Bands.Band_80m));
            Assert.False(config.GetAntenna(2, Bands.Band_6m));
            Assert.True(config.GetAntenna(3, Bands.Band_6m));
        }

        [Fact]
        public void ProcessStatusReadsMetersWhileTransmittingAndKeepsThemOnStateOnly()
        {
            var device = new Device("Unit", "127.0.0.1", 0);
            // ProcessStatus is private and is invoked by reflection on a device that never
            // connects.
            var process = typeof(Device).GetMethod("ProcessStatus", BindingFlags.NonPublic | BindingFlags.Instance);
            process.Invoke(device, new object[] { new ResponseData { Data = "state=TRANSMIT_A antA=2 bsrcAutoA=0 bsrcA=CAT bandA=15 flexA= "
                + "biasA=AUTO_T_AAB fwd=60 peakfwd=61 peakpwr=1250 swr=20 id=30 vac=230 vdd=50 temp=40 hltemp=45 ants=101 cat1freq=2107400" } });

            // TRANSMIT_A sets both PTTA and Operate.
            Assert.True(device.Status.PTTA && device.Status.Operate);
            // Peak power follows peakfwd (61), not fwd (60). The text comes from peakpwr (1250
            // gives "1250W"), and cat1freq 2107400 becomes 21074.
            Assert.Equal(61m, device.Status.PeakPWRLine);
            Assert.Equal(61m, device.Status.PeakPWR);
            Assert.Equal(20m, device.Status.PeakSWR);
            Assert.Equal("1250W", device.Status.PeakPWRText);
            Assert.Equal(21074m, device.Status.CAT1);
            Assert.Equal("AAB", device.Status.BiasAT);
            Assert.Equal(40m, device.Status.Temperature);
            Assert.Equal(45m, device.Status.HarmonicTemperature);
            // The ants value "101" becomes one flag per digit: true, false, true.
            Assert.Equal(new[] { true, false, true }, device.Status.AntAvailable);

            // This reply has only a state key, so the values that follow show what the device
            // keeps from the earlier reply.
            process.Invoke(device, new object[] { new ResponseData { Data = "state=UNKEY_LOCK" } });
            Assert.False(device.Status.PTTA || device.Status.Operate);
            Assert.True(device.Status.Unkey);
            Assert.Equal(61m, device.Status.PeakPWR);
            // PeakPWR and BandA keep their earlier values (61 and bandA=15 as Band_15m) because
            // this reply does not carry those keys.
            Assert.Equal(Bands.Band_15m, device.Status.BandA);
        }

        [Fact]
        public void ResponseDataReadsValues()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // de-DE uses a comma as its decimal separator, so "13.8" reads as 13.8 only if parsing
            // ignores the thread culture. The finally block restores the culture for the other
            // tests.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var rx = new ResponseData { Data = "vdd=13.8 bandA=20 dhcp=true" };
                Assert.Equal("true", rx.Values["dhcp"]);
                Assert.Equal(3, rx.Values.Count);
                Assert.Equal(20, rx.GetInt("bandA"));
                // A key that is absent gives 0 instead of throwing.
                Assert.Equal(0, rx.GetInt("antA"));
                Assert.Equal(13.8m, rx.GetDecimal("vdd"));
                // Empty data gives a null Values, not an empty dictionary.
                Assert.Null(new ResponseData { Data = "" }.Values);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
