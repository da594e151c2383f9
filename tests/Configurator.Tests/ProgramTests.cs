/*
 * Runs Program.Main end to end on a project file written into a fresh temp directory that also
 * holds a copy of the example settings.xml, with console output and error captured. The
 * constructor finds the examples, copies the settings file and redirects Console, and Dispose
 * undoes both, so each test gets its own files and streams. The Main helper builds a one-port,
 * one-device project from the test's arguments. Tests check the exit code, values saved to
 * settings.xml, stdout report lines and the stderr text.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace Configurator.Tests
{
    /// <summary>Program.Main on a project file, as the README starts it.</summary>
    public class ProgramTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly StringWriter _out = new StringWriter(), _error = new StringWriter();
        /// <summary>
        /// Captured before the constructor redirects Console, so Dispose can restore them.
        /// </summary>
        private readonly TextWriter _oldOut = Console.Out, _oldError = Console.Error;

        public ProgramTests()
        {
            // The example settings file that ships with the program.
            var examples = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up parent directories; if none has src/examples, GetDirectoryName reaches null
            // and Path.Combine throws, failing the constructor.
            while (!Directory.Exists(Path.Combine(examples, "src", "examples")))
                examples = Path.GetDirectoryName(examples);
            Directory.CreateDirectory(_dir);
            File.Copy(Path.Combine(examples, "src", "examples", "settings.xml"), Path.Combine(_dir, "settings.xml"));
            Console.SetOut(_out);
            Console.SetError(_error);
        }

        public void Dispose()
        {
            Console.SetOut(_oldOut);
            Console.SetError(_oldError);
            Directory.Delete(_dir, true);
        }

        private int Main(string portName, string port, string protocol, string mode)
        {
            var project = Path.Combine(_dir, "project.xml");
            // The same portName goes on both elements, linking the device to the port; port is
            // inserted raw as attributes, so an empty string leaves the port with none.
            File.WriteAllText(project, $@"<project><port portname='{portName}' {port} />
                <device name='Насос' comment='цех 2' type='fvc1' protocol='{protocol}' address='1' port='{portName}' settings='settings.xml' /></project>");
            return Program.Main(new[] { project, mode });
        }

        [Fact]
        public void Read_SavesValuesAndPrintsReport()
        {
            // Main runs while standIn is alive; the using block disposes it before settings.xml is
            // read.
            using (var standIn = new StandIn("tcp"))
                Assert.Equal(0, Main("net-read", $"tcpHost='localhost' tcpPort='{standIn.TcpPort}'", "ModbusTCP", "read"));

            var saved = new XmlDocument();
            saved.Load(Path.Combine(_dir, "settings.xml"));
            var item = (XmlElement)saved.SelectSingleNode("//item[@number='3-03']");
            Assert.Equal(new[] { "100", "100" }, new[] { item.GetAttribute("read"), item.GetAttribute("read1") });
            var report = _out.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // Skip(1) passes over the first output line; the next four are the device header.
            Assert.Equal(new[] { "Прибор: ПЧВ1,2", "Сетевой адрес: 1", "Версия ПО: V1.02", "Примечание: цех 2" }, report.Skip(1).Take(4));
            Assert.Contains("1-23\tЧастота двигателя, Гц\t50\t50\t50\tноминальная частота по паспортной табличке", report);
            Assert.Equal("", _error.ToString());
        }

        [Fact]
        public void EmptyPort_FailsWithDataFeederMessage()
        {
            // An empty port name with no attributes must make Main return 1 and print exactly one
            // error line.
            Assert.Equal(1, Main("", "", "ModbusRTU", "write"));
            Assert.Equal("Ошибка: Порт не задан" + Environment.NewLine, _error.ToString());
        }
    }
}
