/*
 * Wraps one reply line from the device: Raw keeps the full text, Type, SequenceNumber and
 * ErrorCode describe it, and Data holds the space-separated key=value payload. IsValid is true
 * only for error code 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalviRio.ZalveRex.PowerGenius.Client
{
    public class ResponseData : IDisposable
    {
        public string Raw { get; set; }
        public string Type { get; set; }
        public int SequenceNumber { get; set; }
        public int ErrorCode { get; set; }
        public bool IsValid { get { return ErrorCode == 0; } }

        public string Data { get; set; }

        public Dictionary<string,string> Values 
        {
            get {
                // Re-parsed on every read and null when Data is empty; "a=1 b=2" gives {a: "1", b:
                // "2"}.
                return string.IsNullOrEmpty(Data) ? null :
                    Data.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(it => it.Split('='))
                        .ToDictionary(it => it[0], it => it[1]);
            } 
        }
        
        public int GetInt(string name)
        {
            // The key is used both as literal text and as the capture group name; the first match
            // wins and a missing key yields 0.
            var m = Regex.Match(Data, name + @"=(?<" + name + @">[^\s]+)");
            if (m.Success) return int.Parse(m.Groups[name].Value);
            return 0;
        }

        public decimal GetDecimal(string name)
        {
            var m = Regex.Match(Data, name + @"=(?<" + name + @">[^\s]+)");
            // Invariant culture makes "12.5" parse with a dot decimal separator regardless of the
            // machine's locale.
            if (m.Success) return decimal.Parse(m.Groups[name].Value, CultureInfo.InvariantCulture);
            return 0;
        }

        void IDisposable.Dispose()
        {
        }

        public override string ToString()
        {
            return Raw;
        }
    }
}
