/*
 * Tests the panel's history log, the removal of old log files and the XML device list, using the
 * file system only. xUnit builds a new instance for each test, so each test gets its own temporary
 * folder, and Dispose deletes it afterwards. History writes its records and alerts to files named
 * by serial. Configuration.Load both returns the instance and sets Configuration.Current, and Save
 * writes back to the file it was loaded from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalviRio.ZalveRex.PowerGenius.Classes;
using JalviRio.ZalveRex.PowerGenius.Client;
using Xunit;

namespace JalviRio.ZalveRex.PowerGenius.Tests
{
    public class PanelTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "panel-tests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Directory.Delete throws when the folder is absent, so the check covers a test that
            // writes nothing.
            if (Directory.Exists(this.folder))
                Directory.Delete(this.folder, true);
        }

        [Fact]
        public void HistoryReadsBackWhatItWroteForItsSerial()
        {
            var history = new History(this.folder);
            // This record goes to another serial's file and must not appear in what is loaded
            // after switching serial.
            history.SetSerial("OTHER-1");
            history.Write(AlertItem.Extract("OTHER ALARM"));
            history.SetSerial("1234-5678");

            var status = new DeviceStatus
            {
                Operate = true, PTTA = true, BandA = Bands.Band_40m, AntA = 2, PeakPWR = 61.5m, PeakSWR = 20m,
                Current = 30.2m, Voltage = 50.1m, VoltageAC = 230m, Temperature = 40.5m, HarmonicTemperature = 45m
            };
            var item = HistoryItem.Extract(status);
            history.Write(item);
            history.Write(AlertItem.Extract("HIGH SWR"));
            // The dashes in the serial appear as underscores in the log name. The extra line must
            // be skipped by LoadHistory, so Single sees only the one record.
            File.AppendAllText(Directory.GetFiles(this.folder, "*_1234_5678.log").Single(), "not a history line" + Environment.NewLine);

            var read = history.LoadHistory().Single();
            // The time must read back equal to the written time.
            Assert.Equal(item.Time, read.Time);
            Assert.True(read.Operate && read.PTT);
            Assert.Equal(Bands.Band_40m, read.Band);
            Assert.Equal(2, read.Antenna);
            Assert.Equal(61.5m, read.Power);
            Assert.Equal(20m, read.SWR);
            Assert.Equal(30.2m, read.Current);
            Assert.Equal(50.1m, read.Voltage);
            Assert.Equal(230m, read.VoltageAC);
            Assert.Equal(40.5m, read.Temperature);
            Assert.Equal(45m, read.HarmonicTemperature);
            // The alert is stored apart from the history records and is read back only through
            // LoadAlerts.
            Assert.Equal("HIGH SWR", history.LoadAlerts().Single().Error);
        }

        [Fact]
        public void CleanupDeletesLogsOlderThanTwoDaysOnly()
        {
            var history = new History(this.folder);
            // Names start with the hour in yyyyMMddHH form. Fifty hours is past two days, while
            // the current hour is not.
            var old = Path.Combine(this.folder, string.Format("{0:yyyyMMddHH}_SN.log", DateTime.Now.AddHours(-50)));
            var current = Path.Combine(this.folder, string.Format("{0:yyyyMMddHH}_SN.log", DateTime.Now));
            var alert = Path.Combine(this.folder, string.Format("{0:yyyyMMddHH}_SN.err", DateTime.Now.AddHours(-50)));
            foreach (var file in new[] { old, current, alert })
                File.WriteAllText(file, "");

            history.Cleanup();

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(current));
            // The .err file of the same age stays, so Cleanup removes only .log files.
            Assert.True(File.Exists(alert));
        }

        [Fact]
        public void ConfigurationSavesAndLoadsDevices()
        {
            var file = Path.Combine(this.folder, "Configuration.xml");
            // A file that does not exist yet loads as an empty device list.
            var empty = Configuration.Load(file);
            Assert.Empty(empty.Devices);
            Assert.Same(empty, Configuration.Current);

            empty.Devices.Add(new Classes.Device { Name = "Shack Amp", Address = "127.0.0.1", Port = 9008, Code = "secret" });
            empty.Save();

            var loaded = Configuration.Load(file).Devices.Single();
            Assert.Equal("Shack Amp", loaded.Name);
            Assert.Equal("127.0.0.1:9008", loaded.AddressFull);
            Assert.Equal("secret", loaded.Code);
        }
    }
}
