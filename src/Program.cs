/*
 * Loads a project XML from the command line, builds its port list and one device, opens a
 * DataFeeder and reads or writes every settings item for one or both setups. After a successful
 * read it saves the settings file and prints a header plus one tab-separated row per item. Exit
 * codes are 2 for bad arguments, 1 for a failed open or operation, and 0 otherwise.
 */
using System.IO.Ports;
using System.Xml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Configurator.Helpers;

namespace Configurator
{
    static class Program
    {
        public static string projectFileName;
        public static XmlDocument project;

        /// <summary>
        /// Configurator.exe PROJECT read|write. read fills "read" (and "read1" for two setups),
        /// saves the settings file and prints the report; write sends the values from it.
        /// </summary>
        public static int Main(string[] args)
        {
            // Exactly two arguments are required, and the mode must be the lower-case word read or
            // write.
            if (args.Length != 2 || (args[1] != "read" && args[1] != "write"))
            {
                Console.Error.WriteLine("Использование: Configurator.exe ПРОЕКТ read|write");
                return 2;
            }
            projectFileName = Path.GetFullPath(args[0]);
            project = new XmlDocument();
            project.Load(projectFileName);
            // Number and Value turn missing or unparseable attributes into 0 or the enum's zero
            // value, so a partial port element still yields a Port.
            foreach (XmlElement e in project.SelectNodes("//port"))
                ports.Add(new Port
                {
                    portname = e.GetAttribute("portname"),
                    baud = Number(e, "baud"),
                    parity = Value<Parity>(e, "parity"),
                    databits = Number(e, "databits"),
                    stopbits = Value<StopBits>(e, "stopbits"),
                    tcpHost = e.GetAttribute("tcpHost"),
                    tcpPort = Number(e, "tcpPort"),
                    isOffline = e.GetAttribute("isOffline") == "true",
                    xml = e,
                });

            // SelectSingleNode takes the first device element in document order.
            var d = (XmlElement)project.SelectSingleNode("//device");
            var device = new Device
            {
                Name = d.GetAttribute("name"),
                Comment = d.GetAttribute("comment"),
                DeviceType = Value<DeviceType>(d, "type"),
                ConnectionProtocol = Value<DataFeeder.Protocol>(d, "protocol"),
                address = Number(d, "address"),
                port = getPort(d.GetAttribute("port")),
            };
            device.LoadSettings(d.GetAttribute("settings"));

            var feeder = device.OpenFeeder();
            if (feeder == null)
                return 1;
            var items = device.settings.SelectNodes("//item").Cast<XmlElement>().ToArray();
            // With two setups, setup 1 runs first and fills read, then setup 2 fills read1.
            var setups = ConnectionHelper.IsExistTwoSetups(device) ? new[] { true, false } : new[] { true };
            bool ok = true;
            // &= evaluates the call every time, so setup 2 is processed even if setup 1 failed.
            // ReadXmlData returns true despite per-parameter errors, so in read mode only a
            // failure of a whole scan gives exit code 1.
            foreach (var isSetup1 in setups)
                ok &= args[1] == "read"
                    ? feeder.ReadXmlData(items, CancellationToken.None, isSetup1)
                    : feeder.WriteXmlData(items, CancellationToken.None, null, isSetup1);
            // Write mode, or any failure, returns here without saving the settings file or
            // printing the report.
            device.CloseFeeder(feeder);
            if (!ok || args[1] == "write")
                return ok ? 0 : 1;

            // Saves back to the file the settings document was loaded from, taking the path from
            // its BaseURI.
            device.settings.Save(new Uri(device.settings.BaseURI).LocalPath);
            // Firmware is the read value, resolved through ref, of the first item in document
            // order whose number is listed in FirmwareParams. If no item matches it is null, and
            // the header prints the not-read placeholder.
            var header = new ReportHeader
            {
                Moment = DateTime.Now,
                Address = device.address,
                Model = device.DevicetypeString,
                Comment = device.Comment,
                Firmware = items.Where(i => ReportHeader.FirmwareParams.Contains(i.GetAttribute("number")))
                    .Select(i => DataFeeder.GetItemAttribute(i, "read")).FirstOrDefault(),
            };
            foreach (var line in header.Lines())
                Console.WriteLine(line.Key + ": " + line.Value);
            foreach (var item in items)
            {
                var row = new ReportRow
                {
                    Number = item.GetAttribute("number"),
                    Name = item.GetAttribute("name"),
                    Setup1 = DataFeeder.GetItemAttribute(item, "read"),
                    Setup2 = DataFeeder.GetItemAttribute(item, "read1"),
                    Default = item.GetAttribute("default"),
                    Description = item.GetAttribute("description"),
                };
                // Empty attributes print as empty fields, so each row keeps six tab-separated
                // columns.
                Console.WriteLine(string.Join("\t", row.Number, row.Name, row.Setup1, row.Setup2, row.Default, row.Description));
            }
            return 0;
        }

        /// <summary>
        /// Returns 0 when the attribute is missing or is not an integer.
        /// </summary>
        private static int Number(XmlElement e, string name)
        {
            int.TryParse(e.GetAttribute(name), out int value);
            return value;
        }

        /// <summary>
        /// Returns default(T), the zero value, when parsing fails; names are matched
        /// case-sensitively.
        /// </summary>
        private static T Value<T>(XmlElement e, string name) where T : struct
        {
            Enum.TryParse(e.GetAttribute(name), out T value);
            return value;
        }

        /// <summary>
        /// Performs the same lookup as Port.getPort over the same list.
        /// </summary>
        public static Port getPort(string name)
        {
            for (int i = 0; i < ports.Count; i++)
                if (String.Compare(ports[i].portname, name, ignoreCase: true) == 0)
                {
                    return ports[i];
                }
            return null;
        }

        public static List<Port> ports = new List<Port>();
    }
}
