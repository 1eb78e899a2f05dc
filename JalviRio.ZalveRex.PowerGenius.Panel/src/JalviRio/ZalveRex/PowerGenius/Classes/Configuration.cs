/*
 * Keeps the device list in an XML file. Load deserializes it, remembers the file name and
 * publishes the result in the static Current. Save writes it back to that same file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace JalviRio.ZalveRex.PowerGenius.Classes
{
    public class Configuration
    {
        /// <summary>
        /// Set by every call to Load, whether it succeeds or fails.
        /// </summary>
        public static Configuration Current { get; set; }

        public static Configuration Load(string fileName)
        {
            StreamReader sr = null;

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Configuration));

                sr = new StreamReader(fileName);

                var config = (Configuration)serializer.Deserialize(sr);

                // FileName is XmlIgnore, so it is not stored in the file and must be set after
                // deserializing.
                config.FileName = fileName;
                sr.Close();

                return Current = config;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);

                return Current = new Configuration() { FileName = fileName, Devices = new List<Device>() };
            }
            finally
            {
                if (sr != null) sr.Close();
            }
        }

        public void Save()
        {
            Save(this.FileName);
        }

        public void Save(string fileName)
        {
            string dir = Path.GetDirectoryName(fileName);

            // Creates any missing folders. It does nothing when the folder already exists.
            Directory.CreateDirectory(dir);

            XmlSerializer serializer = new XmlSerializer(typeof(Configuration));

            TextWriter writer = new StreamWriter(fileName);

            serializer.Serialize(writer, this);

            writer.Close();
        }

        [XmlIgnore]
        public string FileName { get; set; }

        [XmlArray]
        public List<Device> Devices { get; set; }
    }

    public class Device
    {
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public string Address { get; set; }
        [XmlAttribute]
        public int Port { get; set; }
        [XmlAttribute]
        public string Code { get; set; }

        [XmlIgnore]
        public string AddressFull { get => String.Format("{0}:{1}", this.Address, this.Port); }
    }
}
