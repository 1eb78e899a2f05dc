/*
 * Stores per-device history and alert lines in hourly text files under one folder. Files are named
 * by the item's hour and the sanitized serial, with ".log" for history and ".err" for alerts.
 * Write appends one line per item. The Load methods parse every matching file line by line.
 * Cleanup removes history files older than about two days. File and parse errors are swallowed
 * throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalviRio.ZalveRex.PowerGenius.Classes
{
    public class History
    {
        private string Path { get; set; }
        private string Serial { get; set; }

        public History(string path)
        {
            // If the folder cannot be created, Path stays null and every other method silently
            // does nothing.
            try
            {
                var dir = Directory.CreateDirectory(path);

                this.Path = dir.FullName;
            }
            catch
            {
            }
        }

        public void SetSerial(string serialNo)
        {
            // Any character outside ASCII letters and digits becomes "_", so "AB-12 3" becomes
            // "AB_12_3". Until this runs, Serial is null and file names end in "_.log".
            this.Serial = new Regex("[^a-zA-Z0-9]").Replace(serialNo ?? "", "_");
        }

        public void Cleanup()
        {
            if (!string.IsNullOrEmpty(this.Path))
            {
                try
                {
                    var day = new List<string>();

                    // Collects 49 hour prefixes, from the current hour back 48 hours, in the same
                    // yyyyMMddHH_ form used by Write.
                    for (int i = 0; i <= (24 * 2); i++)
                    {
                        day.Add(String.Format("{0:yyyyMMddHH}_", DateTime.Now.AddHours(-i)));
                    }

                    var files = Directory.EnumerateFiles(this.Path).ToArray();

                    foreach (var item in files)
                    {
                        var name = System.IO.Path.GetFileName(item);

                        // Deletes ".log" files of every serial whose name starts with none of
                        // those prefixes. ".err" alert files are never removed here.
                        if (item.EndsWith(".log") && !day.Any(it => name.StartsWith(it)))
                            File.Delete(item);
                    }
                }
                catch { }
            }
        }

        public void Write(HistoryItem history)
        {
            if (!string.IsNullOrEmpty(this.Path))
            {
                try
                {
                    // The file hour comes from the item's own Time rather than the clock, so each
                    // item lands in the file for its hour.
                    var fn = String.Format("{0:yyyyMMddHH}_{1}.log", history.Time, this.Serial);

                    File.AppendAllText(this.Path + "\\" + fn, history.ToString() + Environment.NewLine);
                }
                catch { }
            }
        }

        public List<HistoryItem> LoadHistory()
        {
            var list = new List<HistoryItem>();

            if (!string.IsNullOrEmpty(this.Path))
            {
                // Only this serial's files match the pattern. Lines come back in file enumeration
                // order.
                var files = Directory.EnumerateFiles(this.Path, String.Format("*_{0}.log", this.Serial)).ToArray();

                foreach (var it in files)
                {
                    try
                    {
                        var lines = File.ReadAllLines(it);

                        foreach (var line in lines)
                        {
                            // A line that fails to parse is dropped, and so is a file that cannot
                            // be read. The rest still load.
                            try { list.Add(HistoryItem.Parse(line)); }
                            catch { }
                        }
                    }
                    catch { }
                }
            }

            return list;
        }

        public void Write(AlertItem alert)
        {
            if (!string.IsNullOrEmpty(this.Path))
            {
                try
                {
                    // Same naming as history, but with the ".err" extension. Cleanup therefore
                    // leaves these files alone.
                    var fn = String.Format("{0:yyyyMMddHH}_{1}.err", alert.Time, this.Serial);

                    File.AppendAllText(this.Path + "\\" + fn, alert.ToString() + Environment.NewLine);
                }
                catch { }
            }
        }

        public List<AlertItem> LoadAlerts()
        {
            var list = new List<AlertItem>();

            if (!string.IsNullOrEmpty(this.Path))
            {
                var files = Directory.EnumerateFiles(this.Path, String.Format("*_{0}.err", this.Serial)).ToArray();

                foreach (var it in files)
                {
                    try
                    {
                        var lines = File.ReadAllLines(it);

                        foreach (var line in lines)
                        {
                            try { list.Add(AlertItem.Parse(line)); }
                            catch { }
                        }
                    }
                    catch { }
                }
            }

            return list;
        }
    }
}
