/*
 * Unit tests for single pieces: alarm decoding from XML, reference scaling, the report header, the
 * connection summary, the LinkLost event, closing views while Disconnect hangs, and the
 * progress-bar step. Parallel runs are off for the whole assembly. Tests here and in the other
 * files need this, because they change static state: DataFeeder.InBackground,
 * DataFeeder.MessageBox and the static Device.LinkLost event.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Configurator.Tests
{
    public class CoreTests
    {
        [Fact]
        public void AlarmDecoder_DecodesCodesAndWords()
        {
            var decoder = new AlarmDecoder(@"<alarms>
                <codes><code id='13' text='Перегрузка по току' kind='авария, блокировка'>КЗ на выходе</code></codes>
                <bits><bit mask='0x0001'>Перегрев</bit><bit mask='0002'>Обрыв фазы</bit></bits>
                <bits word='word2'><bit mask='0x0100'>Нет связи</bit></bits></alarms>");

            Assert.Equal("13 Перегрузка по току (отключение с блокировкой): КЗ на выходе", decoder.ByCode(13).ToString());
            Assert.Equal("неизвестный код", decoder.ByCode(99).Text);
            // 0x13 is bits 0x01, 0x02 and 0x10. The masks written '0x0001' and '0002' both match,
            // and the leftover 0x10 is listed as undecoded.
            Assert.Equal(new[] { "Перегрев", "Обрыв фазы", "нерасшифрованные разряды 0x00000010" },
                decoder.ByWord(0x13).Select(a => a.Text));
            // The second word is decoded against the word2 list, so 0x100 gives "Нет связи" there.
            Assert.Equal("Перегрев; Нет связи", decoder.Describe(1, 0x100));
            Assert.Equal("неисправностей нет", decoder.Describe(0));
        }

        [Fact]
        public void ReferenceScale_ConvertsAndRefusesZeroMaximum()
        {
            // Maximum 50 Hz: 50 % is 25 Hz and raw 16384 is 100 %, so 50 % gives raw 8192.
            var scale = new ReferenceScale(50);
            Assert.Equal(25, scale.PercentToHz(50));
            Assert.Equal(50, scale.HzToPercent(25));
            Assert.Equal(8192, scale.PercentToRaw(50));
            Assert.Equal(100, scale.RawToPercent(16384));
            Assert.Throws<ArgumentOutOfRangeException>(() => new ReferenceScale(0));
        }

        [Fact]
        public void ReportHeader_LinesInFixedOrder()
        {
            var header = new ReportHeader { Moment = new DateTime(2026, 3, 4, 5, 6, 0), Address = 12345, Model = "ПЧВ3" };
            Assert.Equal(new[]
            {
                new KeyValuePair<string, string>("Выгружено", "04.03.2026 05:06"),
                new KeyValuePair<string, string>("Прибор", "ПЧВ3"),
                new KeyValuePair<string, string>("Сетевой адрес", "12345"),
                new KeyValuePair<string, string>("Версия ПО", ReportHeader.NotRead),
            }, header.Lines());
        }

        [Fact]
        public void Device_ConnectionSummary()
        {
            var device = new Device("p.xml") { address = 1, port = new Port { portname = "COM3", baud = 9600, databits = 8, parity = Parity.None, stopbits = StopBits.One } };
            // 8 data bits, no parity and one stop bit show as 8N1.
            Assert.Equal("COM3, 9600 8N1, адрес 1", device.ConnectionSummary);
            device.ConnectionProtocol = DataFeeder.Protocol.ModbusTCP;
            device.port = new Port { tcpHost = "plc", tcpPort = 502 };
            Assert.Equal("plc:502, адрес 1", device.ConnectionSummary);
            device.port = new Port { isOffline = true };
            Assert.Equal("автономно, без связи", device.ConnectionSummary);
        }

        [Fact]
        public void Device_LinkLostOnlyInBackground()
        {
            var lost = new List<Device>();
            // Kept in a variable so finally removes the same delegate; LinkLost is static, so a
            // handler left behind would collect other tests' devices.
            Action<Device> handler = lost.Add;
            Device.LinkLost += handler;
            try
            {
                var device = new Device("p.xml") { IsOnline = true };
                // With DataFeeder.InBackground false, going offline raises nothing; only after it
                // is set does the loss reach the handler.
                device.IsOnline = false;
                Assert.Empty(lost);
                device.IsOnline = true;
                DataFeeder.InBackground = true;
                device.IsOnline = false;
                Assert.Equal(new[] { device }, lost);
            }
            finally
            {
                DataFeeder.InBackground = false;
                Device.LinkLost -= handler;
            }
        }

        private class NeverDisconnects : FvcLcpLib.IFVC
        {
            /// <summary>
            /// The task never completes, so any await of this Disconnect hangs.
            /// </summary>
            public Task Disconnect() => new TaskCompletionSource<bool>().Task;
        }

        private class View : IView
        {
            public bool Closed;
            public void Close() => Closed = true;
        }

        [Fact]
        public async Task Device_CloseViewsDespiteHangingDisconnect()
        {
            var view = new View();
            var device = new Device("p.xml") { McFvc = new NeverDisconnects() };
            device.InitViews(new IView[] { null, view });
            var closing = Task.Run(() => device.CloseViews());
            // WhenAny returns closing only if CloseViews ends within 5000 ms; otherwise it returns
            // the delay and the test fails.
            Assert.Same(closing, await Task.WhenAny(closing, Task.Delay(5000)));
            Assert.True(view.Closed);
        }

        [Fact]
        public void DataFeeder_StepPBMovesProgressBar()
        {
            using (var bar = new ProgressBar { Maximum = 10, Step = 3 })
            {
                // One StepPB call moves Value from 0 by Step, to 3.
                new DataFeeder().StepPB(bar);
                Assert.Equal(3, bar.Value);
            }
        }
    }
}
