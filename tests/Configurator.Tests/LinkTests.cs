/*
 * Runs DataFeeder against a StandIn device over real links, Modbus TCP, Modbus RTU and FC, opened
 * through Device.OpenFeeder or DataFeeder.Init. The tests read both setups, write back and read
 * again, drive the command and status words, and switch setups. They also check the single message
 * shown for a unit that never answers or for a refused write. Each StandIn lives in a using block,
 * and RecordedMessages catches every message box for the test instance.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Xml;
using Xunit;

namespace Configurator.Tests
{
    /// <summary>Device.OpenFeeder and DataFeeder against the device stand-in.</summary>
    public class LinkTests : IDisposable
    {
        private readonly RecordedMessages _messages = new RecordedMessages();

        public void Dispose() => _messages.Dispose();

        /// <summary>
        /// One item of each kind: uint16 and uint32 with mul, a signed int16, and a 20-character
        /// VisStr marked modify='НЕТ', the one item whose read1 the test never changes.
        /// </summary>
        private static XmlElement[] Items() => DataFeederTests.Items(@"
            <item number='1-23' type='uint16' dec='1239' mul='0.1' />
            <item number='3-03' type='uint32' dec='3039' mul='0.001' />
            <item number='4-12' type='int16' dec='4129' />
            <item number='15-43' type='VisStr[20]' dec='15429' modify='НЕТ' />");

        /// <summary>
        /// Takes one attribute per item: "read" holds setup 1 and "read1" holds setup 2.
        /// </summary>
        private static string[] Values(XmlElement[] items, string setup) => items.Select(i => i.GetAttribute(setup)).ToArray();

        /// <summary>
        /// Reads both setups, writes changed values to setup 2, reads again: setup 1 keeps the
        /// stand-in's values.
        /// </summary>
        private void ReadBothSetupsAndWriteBack(Device device)
        {
            var feeder = device.OpenFeeder();
            Assert.NotNull(feeder);
            var items = Items();
            // True fills "read" and false fills "read1"; before any write, both setups hold the
            // StandIn's starting values.
            Assert.True(feeder.ReadXmlData(items, CancellationToken.None, true));
            Assert.True(feeder.ReadXmlData(items, CancellationToken.None, false));
            // Through mul, 50 for 1-23 is raw 500 and 100 for 3-03 is raw 100000.
            var initial = new[] { "50", "100", "-25", "V1.02" };
            Assert.Equal(initial, Values(items, "read"));
            Assert.Equal(initial, Values(items, "read1"));

            items[0].SetAttribute("read1", "47.5");
            // 70000.5 at mul 0.001 is raw 70000500, past 16 bits, so the uint32 path carries a
            // full 32-bit value; -300 tests the int16 sign.
            items[1].SetAttribute("read1", "70000.5");
            items[2].SetAttribute("read1", "-300");
            // The later reads show only "read1" changed, so these arguments write to setup 2
            // alone.
            Assert.True(feeder.WriteXmlData(items, CancellationToken.None, null, false));
            Assert.True(feeder.ReadXmlData(items, CancellationToken.None, true));
            Assert.True(feeder.ReadXmlData(items, CancellationToken.None, false));
            device.CloseFeeder(feeder);

            Assert.Equal(initial, Values(items, "read"));
            Assert.Equal(new[] { "47.5", "70000.5", "-300", "V1.02" }, Values(items, "read1"));
            Assert.Empty(_messages.Texts);
        }

        [Fact]
        public void ModbusTcp_ReadsBothSetupsAndWritesBack()
        {
            using (var standIn = new StandIn("tcp"))
                ReadBothSetupsAndWriteBack(standIn.Device(DataFeeder.Protocol.ModbusTCP));
        }

        [Fact]
        public void Fc_ReadsBothSetupsAndWritesBack()
        {
            using (var standIn = new StandIn("fc"))
                ReadBothSetupsAndWriteBack(standIn.Device(DataFeeder.Protocol.FC));
        }

        [Fact]
        public void ModbusRtu_ReadsTheList()
        {
            using (var standIn = new StandIn("rtu"))
            {
                var device = standIn.Device(DataFeeder.Protocol.ModbusRTU);
                var feeder = device.OpenFeeder();
                var items = Items();
                Assert.True(feeder.ReadXmlData(items, CancellationToken.None, true));
                device.CloseFeeder(feeder);
                Assert.Equal(new[] { "50", "100", "-25", "V1.02" }, Values(items, "read"));
            }
        }

        [Fact]
        public void ModbusTcp_AddressWithoutDeviceEndsScanWithNoAnswer()
        {
            using (var standIn = new StandIn("tcp"))
            {
                var device = standIn.Device(DataFeeder.Protocol.ModbusTCP, DeviceType.fvc_m01, address: 7);
                // Retry 1 keeps the failing scan short; nothing answers unit 7, so every request
                // goes unanswered.
                device.Retry = 1;
                var feeder = device.OpenFeeder();
                // IsOnline is true right after opening although unit 7 never answered; only the
                // failed scan turns it false.
                Assert.True(device.IsOnline);
                Assert.False(feeder.ReadXmlData(Items(), CancellationToken.None, true));
                device.CloseFeeder(feeder);
                Assert.False(device.IsOnline);
                Assert.Contains("Прибор не отвечает", Assert.Single(_messages.Texts));
            }
        }

        [Fact]
        public void ModbusTcp_RefusedWriteShowsRefusal()
        {
            using (var standIn = new StandIn("tcp"))
            {
                var device = standIn.Device(DataFeeder.Protocol.ModbusTCP);
                var feeder = device.OpenFeeder();
                // Register 9999 does not exist on the StandIn; its Modbus exception code 2 is
                // shown as "нет такого регистра".
                Assert.False(feeder.WriteXmlData(DataFeederTests.Items("<item number='9-99' type='uint16' dec='9999' read='1' />"), CancellationToken.None));
                device.CloseFeeder(feeder);
                Assert.Contains("Ошибка записи: нет такого регистра", Assert.Single(_messages.Texts));
            }
        }

        [Fact]
        public void ModbusTcp_CommandWordAndSetups()
        {
            using (var standIn = new StandIn("tcp"))
            {
                var device = standIn.Device(DataFeeder.Protocol.ModbusTCP);
                var feeder = device.OpenFeeder();
                // The status read back follows the last command: 0x047C with reference 8192 gives
                // 0x0800, and 0x0400 with 0 gives 0.
                feeder.WriteCommandWord(0x047C, 8192);
                Assert.Equal(0x0800, feeder.ReadStatusWord());
                feeder.WriteCommandWord(0x0400, 0);
                Assert.Equal(0, feeder.ReadStatusWord());

                // Writing 1500 while setup 2 is being edited leaves the active setup at 1, and
                // switching back with 1 still reads 1420, so the edited and active setups are
                // separate.
                feeder.SetChangeingSetup(SetupN.Setup2);
                feeder.WriteUInt16(1259, 1500);
                Assert.Equal(1, feeder.GetActiveSetup());
                feeder.SetChangeingSetup(1);
                Assert.Equal(1420, feeder.ReadUInt16(1259));
                device.CloseFeeder(feeder);
            }
        }

        [Fact]
        public void Fc_InitWithoutTypeCommandWordAndErrorReply()
        {
            using (new StandIn("fc"))
            {
                var feeder = new DataFeeder();
                // Opens the FC link by DataFeeder.Init on the StandIn's serial end SERIAL_A,
                // without a Device or a device type.
                Assert.True(feeder.Init(StandIn.SerialEnd("SERIAL_A"), 9600, Parity.None, 8, StopBits.One, 1, 500, 0, 1, 0, true));
                feeder.WriteCommandWord(0x047C, 8192);
                Assert.Equal(0x0800, feeder.ReadStatusWord());
                // Parameter 9999 is unknown to the StandIn, whose FC error 0 is shown as "нет
                // такого параметра"; Uninit runs before the message is checked.
                Assert.False(feeder.WriteXmlData(DataFeederTests.Items("<item number='9-99' type='uint16' dec='9999' read='1' />"), CancellationToken.None));
                feeder.Uninit();
                Assert.Contains("Ошибка записи: нет такого параметра", Assert.Single(_messages.Texts));
            }
        }
    }
}
