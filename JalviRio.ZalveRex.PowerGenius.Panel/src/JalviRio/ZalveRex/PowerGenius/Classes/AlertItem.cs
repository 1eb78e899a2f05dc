using System;
using System.Globalization;

namespace JalviRio.ZalveRex.PowerGenius.Classes
{
    /// <summary>
    /// One line of the alert log: the error text the device reported, and when.
    /// </summary>
    public class AlertItem
    {
        public DateTime Time { get; set; }
        public string Error { get; set; }

        public static AlertItem Extract(string error)
        {
            return new AlertItem { Time = DateTime.Now, Error = error };
        }

        /// <summary>
        /// The time in round-trip form, ';', then the error text.
        /// </summary>
        public override string ToString()
        {
            return this.Time.ToString("o", CultureInfo.InvariantCulture) + ";" + this.Error;
        }

        public static AlertItem Parse(string line)
        {
            var at = line.IndexOf(';');
            if (at < 0)
                throw new FormatException("Not an alert line: " + line);

            return new AlertItem
            {
                Time = DateTime.Parse(line.Substring(0, at), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                Error = line.Substring(at + 1)
            };
        }
    }
}
