/*
 * Drives DataFeeder's read and write scans against Transport, an in-memory IFVCSerialCommunication
 * that logs each call. Each test can then assert the exact order of register reads and writes:
 * setup selection, mul scaling and rounding, address remapping, the no-answer limit, and the
 * messages for unparseable values and refusals. RecordedMessages takes DataFeeder.MessageBox for
 * the test and gives it back on Dispose. xUnit builds a new class instance per test, so registers,
 * log, link states and messages start empty each time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Xml;
using Configurator.Communications;
using OsmModbusController.Exceptions;
using Xunit;

namespace Configurator.Tests
{
    /// <summary>Messages the feeder shows, for the test to read.</summary>
    public class RecordedMessages : IMessageBox, IDisposable
    {
        public readonly List<string> Texts = new List<string>();

        /// <summary>
        /// Sets the static DataFeeder.MessageBox on construction, so the newest instance gets every
        /// message until Dispose puts a DefaultMessageBox back.
        /// </summary>
        public RecordedMessages() => DataFeeder.MessageBox = this;

        /// <summary>
        /// Stored as "caption: text", so tests find the text with Contains.
        /// </summary>
        public void Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon) => Texts.Add(caption + ": " + text);

        public void Dispose() => DataFeeder.MessageBox = new DefaultMessageBox();
    }

    public class DataFeederTests : IDisposable
    {
        /// <summary>A transport of the test's own: registers in memory, a log of the calls.</summary>
        private class Transport : IFVCSerialCommunication
        {
            public readonly Dictionary<int, uint> Registers = new Dictionary<int, uint>();
            public readonly List<string> Log = new List<string>();
            /// <summary>
            /// When set, each read or write logs its call before throwing this, so the log counts
            /// failed attempts as well as successes.
            /// </summary>
            public Exception Failure;

            private uint Read(ushort addr)
            {
                Log.Add("read " + addr);
                if (Failure != null) throw Failure;
                return Registers[addr];
            }

            private void Write(int addr, uint value)
            {
                Log.Add("write " + addr + "=" + value);
                if (Failure != null) throw Failure;
                Registers[addr] = value;
            }

            public byte ReadByte(ushort addr, byte index) => (byte)Read(addr);
            public ushort ReadUInt16(ushort addr, byte index) => (ushort)Read(addr);
            public uint ReadUInt32(ushort addr, byte index) => Read(addr);
            public short ReadInt16(ushort addr, byte index) => (short)Read(addr);
            public int ReadInt32(ushort addr, byte index) => (int)Read(addr);
            /// <summary>
            /// These throw NotSupportedException, so a scan that reaches them fails the test.
            /// </summary>
            public string ReadString(ushort addr, byte index, int length) => throw new NotSupportedException();
            public void WriteByte(int addr, byte index, byte value) => Write(addr, value);
            public void WriteUInt16(ushort addr, byte index, ushort value) => Write(addr, value);
            public void WriteUInt32(ushort addr, byte index, uint value) => Write(addr, value);
            /// <summary>
            /// Casting a negative short to uint sign-extends, so -1 is stored as 0xFFFFFFFF.
            /// </summary>
            public void WriteInt16(ushort addr, byte index, short value) => Write(addr, (uint)value);
            public void WriteInt32(ushort addr, byte index, int value) => Write(addr, (uint)value);
            public ushort ReadStatusWord() => throw new NotSupportedException();
            public void WriteCommandWord(ushort word, ushort speed) => throw new NotSupportedException();
            public void Disconnect() { }
        }

        private readonly Transport _transport = new Transport();
        private readonly RecordedMessages _messages = new RecordedMessages();
        private readonly List<bool> _linkStates = new List<bool>();

        public void Dispose() => _messages.Dispose();

        /// <summary>
        /// InitTcp with no host sets the device type and setup switching, then fails; the test's
        /// transport takes the place of the network link.
        /// </summary>
        private DataFeeder Feeder(DeviceType type, bool twoSetups)
        {
            var feeder = new DataFeeder { LinkState = _linkStates.Add };
            // The tests that expect exactly one message rely on this failed connect showing none.
            Assert.False(feeder.InitTcp(type, "", 0, 1, 100, 0, twoSetups, bSilent: true));
            // From here on, every transport call of the scans lands in _transport and its log.
            feeder.UseCommunication(_transport, 1);
            return feeder;
        }

        internal static XmlElement[] Items(string items)
        {
            var doc = new XmlDocument();
            // One root lets several items load at once; //item returns them in document order.
            doc.LoadXml("<parameters>" + items + "</parameters>");
            return doc.SelectNodes("//item").Cast<XmlElement>().ToArray();
        }

        [Fact]
        public void ReadScan_SelectsSetupFirstAndAppliesMul()
        {
            _transport.Registers[1239] = 500;
            var items = Items("<item number='1-23' type='uint16' dec='1239' mul='0.1' />");

            Assert.True(Feeder(DeviceType.fvc1, true).ReadXmlData(items, CancellationToken.None, false));

            // The setup is selected before the read: register 109 gets 2 for the read1 column,
            // then 1239 is read.
            Assert.Equal(new[] { "write 109=2", "read 1239" }, _transport.Log);
            // Raw 500 times mul 0.1 gives 50.
            Assert.Equal("50", items[0].GetAttribute("read1"));
        }

        [Fact]
        public void WriteScan_ReversesMulWithRounding()
        {
            var items = Items("<item number='1-23' type='uint16' dec='1239' mul='0.1' read='0.25' />");

            Assert.True(Feeder(DeviceType.fvc1, true).WriteXmlData(items, CancellationToken.None));

            // Setup 1 (109=1) is used for the read column. 0.25 / 0.1 comes to 2.5 and is written
            // as 3, so a half rounds away from zero, not to the even 2.
            Assert.Equal(new[] { "write 109=1", "write 1239=3" }, _transport.Log);
        }

        [Fact]
        public void WriteWithoutSetups_UpdatesAddress()
        {
            var items = Items("<item number='1-23' type='uint16' dec='1239' read='7' /><item number='F0-03' type='uint16' dec='61443' read='8' />");

            Assert.True(Feeder(DeviceType.fvc_m01, false).WriteXmlData(items, CancellationToken.None));

            // No setup write is made without setups; 1-23 goes to 1239 + 4096 = 5335, while F0-03
            // keeps 61443.
            Assert.Equal(new[] { "write 5335=7", "write 61443=8" }, _transport.Log);
        }

        [Fact]
        public void Vfd1_FrequencyMultiplierFromDevice()
        {
            _transport.Registers[0xF01A] = 2;
            _transport.Registers[0xF003] = 5000;
            var items = Items("<item number='F0-03' type='uint16' dec='61443' hex='0xF003' />");

            // Register 0xF01A holds 2, which Vfd1FrequencyScale.Multiplier turns into 0.01; the
            // scan stores it as mul and shows raw 5000 as 50.
            Assert.True(Feeder(DeviceType.VFD1_m01, false).ReadXmlData(items, CancellationToken.None));

            Assert.Equal("0.01", items[0].GetAttribute("mul"));
            Assert.Equal("50", items[0].GetAttribute("read"));
        }

        [Fact]
        public void Vfd1FrequencyScale_Rules()
        {
            Assert.Equal(new[] { "1", "0.1", "0.01" }, new ushort[] { 0, 1, 2 }.Select(Vfd1FrequencyScale.Multiplier));
            // AppliesTo takes hex with or without 0x, in any case, within F000–F0FF, except F01A,
            // the multiplier register itself.
            Assert.True(Vfd1FrequencyScale.AppliesTo("F0FF"));
            Assert.True(Vfd1FrequencyScale.AppliesTo("0xf000"));
            Assert.False(Vfd1FrequencyScale.AppliesTo("F01A"));
            Assert.False(Vfd1FrequencyScale.AppliesTo("F100"));
            Assert.False(Vfd1FrequencyScale.AppliesTo(""));
        }

        [Fact]
        public void ReadScan_EndsAfterNoAnswerLimit()
        {
            _transport.Failure = new TimeoutException();
            var items = Items("<item number='1' type='uint16' dec='9' /><item number='2' type='uint16' dec='19' /><item number='3' type='uint16' dec='29' />");

            // Every read times out, so each item is tried MaxRetries times. After NoAnswerLimit
            // unanswered items the scan stops, so the log holds exactly their product. Item 29 is
            // never read, and the link is reported lost once.
            Assert.False(Feeder(DeviceType.fvc_m01, false).ReadXmlData(items, CancellationToken.None));

            Assert.Equal(DataFeeder.NoAnswerLimit * DataFeeder.MaxRetries, _transport.Log.Count);
            Assert.DoesNotContain("read 29", _transport.Log);
            Assert.Equal(new[] { false }, _linkStates);
        }

        [Fact]
        public void WriteScan_ReportsUnparseableValueAndGoesOn()
        {
            var items = Items("<item number='1-23' type='uint16' dec='1239' read='5O' /><item number='1-25' type='uint16' dec='1259' read='1420' />");

            // "5O" has the letter O, so it is neither parsed nor written, and one message reports
            // it. 1-25 is still written to 1259 + 4096 = 5355, and the scan returns false.
            Assert.False(Feeder(DeviceType.fvc_m01, false).WriteXmlData(items, CancellationToken.None));

            Assert.Equal(new[] { "write 5355=1420" }, _transport.Log);
            Assert.Contains("Значение не распознано как число: \"5O\"", Assert.Single(_messages.Texts));
        }

        [Fact]
        public void WriteScan_ShowsWriteRefusal()
        {
            _transport.Failure = new SlaveException(3);
            var items = Items("<item number='1-23' type='uint16' dec='1239' read='1' />");

            Assert.False(Feeder(DeviceType.fvc1, false).WriteXmlData(items, CancellationToken.None));

            // Refusal code 3 reaches the message through WriteRefusal, and the message lines are
            // joined with CRLF.
            Assert.Contains("Параметр: 1-23\r\nЗаписываемое значение: 1\r\nОшибка записи: недопустимое значение", Assert.Single(_messages.Texts));
        }

        [Fact]
        public void WriteRefusal_DescribesModbusAndFcRefusals()
        {
            Assert.Equal("нет такого регистра", WriteRefusal.Describe(new Exception("x", new SlaveException(2))));
            Assert.Equal("параметр только для чтения", WriteRefusal.Describe(new FCprotocol.FCErrorException(1)));
            Assert.Equal("ошибка FC № 9", WriteRefusal.Describe(new FCprotocol.FCErrorException(9)));
            Assert.Null(WriteRefusal.Describe(new TimeoutException()));
        }
    }
}
