using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;

namespace Configurator.Tests
{
    /// <summary>
    /// The device stand-in (stubs/Device) started as its own program, as the README starts it.
    /// Serial links use the line of stubs/serial/serial-line.sh: SERIAL_A for the program,
    /// SERIAL_B for the stand-in.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public const string Values = "1239=500 1259=1420 3039=100000 4129=-25 15429=V1.02";

        private readonly Process _process;
        public readonly int TcpPort;

        public StandIn(string protocol, int address = 1, string values = Values)
        {
            string line = protocol == "tcp" ? "0" : SerialEnd("SERIAL_B");
            _process = Process.Start(new ProcessStartInfo("mono",
                $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Device.exe")}\" {protocol} {line} {address} {values}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // "Прибор 1: Modbus TCP 127.0.0.1:PORT" once it listens or has opened its port.
            var ready = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("прибор не запустился");
            if (protocol == "tcp")
                TcpPort = int.Parse(ready.Substring(ready.LastIndexOf(':') + 1));
        }

        public static string SerialEnd(string name) => Environment.GetEnvironmentVariable(name)
            ?? throw new InvalidOperationException(name + " не задан: тесты запускаются через stubs/serial/serial-line.sh");

        /// <summary>A device of the test on this stand-in's link.</summary>
        public Device Device(DataFeeder.Protocol protocol, DeviceType type = DeviceType.fvc1, int address = 1)
        {
            var port = protocol == DataFeeder.Protocol.ModbusTCP
                ? new Port { tcpHost = "localhost", tcpPort = TcpPort }
                : new Port { portname = SerialEnd("SERIAL_A"), baud = 9600, parity = Parity.None, databits = 8, stopbits = StopBits.One };
            return new Device("p.xml") { DeviceType = type, ConnectionProtocol = protocol, address = address, port = port, TimeOut = 200 };
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
