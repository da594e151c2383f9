// Stand-in for a frequency converter. It keeps one register memory per setup (register 109 picks
// the setup that parameter reads and writes reach, 99 is the active setup, both start at 1) and
// speaks one protocol a run: Modbus TCP on a loopback port, or Modbus RTU or the FC protocol on a
// serial port (9600 8N1). It answers only its own address, stores what is written and answers
// what is stored; a register it was not given at its start does not exist.
//   mono Device.exe tcp PORT ADDRESS [DEC=VALUE ...]
//   mono Device.exe rtu|fc SERIALPORT ADDRESS [DEC=VALUE ...]
// VALUE is a number (one register, or two, high word first, beyond 16 bits) or text (two
// characters a register, NUL-padded to 20 characters at least), given to both setups.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FCprotocol;
using OsmModbusController;

namespace DeviceStandIn
{
    public class Memory
    {
        public const int ActiveSetupRegister = 99, EditedSetupRegister = 109;
        public const int StatusRegister = 50199, CommandRegister = 49999, ReferenceRegister = 50009;
        private const int NoSuchRegister = 2, ValueNotAllowed = 3;

        private readonly Dictionary<int, ushort>[] _setups = { new Dictionary<int, ushort>(), new Dictionary<int, ushort>() };
        private ushort _active = 1, _edited = 1, _command, _reference;

        public Memory(IEnumerable<string> values)
        {
            foreach (var pair in values)
            {
                int eq = pair.IndexOf('=');
                int dec = int.Parse(pair.Substring(0, eq));
                string value = pair.Substring(eq + 1);
                var words = new List<ushort>();
                if (long.TryParse(value, out long n))
                {
                    if (n < short.MinValue || n > ushort.MaxValue)
                        words.Add((ushort)(n >> 16));
                    words.Add((ushort)n);
                }
                else
                {
                    // A parameter has 10 registers before the next one's: a text field holds 20
                    // characters or more, NUL-padded.
                    var text = value + "\0";
                    var bytes = Encoding.ASCII.GetBytes(text.PadRight(Math.Max(20, text.Length + text.Length % 2), '\0'));
                    for (int k = 0; k < bytes.Length; k += 2)
                        words.Add((ushort)(bytes[k] << 8 | bytes[k + 1]));
                }
                foreach (var setup in _setups)
                    for (int k = 0; k < words.Count; k++)
                        setup[dec + k] = words[k];
            }
        }

        private Dictionary<int, ushort> Setup => _setups[_edited - 1];

        // Бит 11 «работа», пока в слове управления установлены биты 10 и 6
        private ushort Status => (ushort)((_command & 0x0440) == 0x0440 ? 0x0800 : 0);

        /// <summary>null: no such register.</summary>
        private ushort? Read(int register)
        {
            switch (register)
            {
                case ActiveSetupRegister: return _active;
                case EditedSetupRegister: return _edited;
                case StatusRegister: return Status;
                case CommandRegister: return _command;
                case ReferenceRegister: return _reference;
            }
            return Setup.TryGetValue(register, out ushort value) ? value : (ushort?)null;
        }

        /// <summary>0 when written, else the Modbus exception code.</summary>
        private int Write(int register, ushort value)
        {
            switch (register)
            {
                case ActiveSetupRegister:
                case EditedSetupRegister:
                    if (value != 1 && value != 2)
                        return ValueNotAllowed;
                    if (register == ActiveSetupRegister) _active = value; else _edited = value;
                    return 0;
                case CommandRegister: _command = value; return 0;
                case ReferenceRegister: _reference = value; return 0;
            }
            if (!Setup.ContainsKey(register))
                return NoSuchRegister;
            Setup[register] = value;
            return 0;
        }

        /// <summary>Answers a Modbus request PDU with functions 03, 06 and 16.</summary>
        public byte[] Modbus(byte[] pdu)
        {
            lock (this)
            {
                int function = pdu[0], start = pdu[1] << 8 | pdu[2], count = pdu[3] << 8 | pdu[4];
                int code = 0;
                switch (function)
                {
                    case 3:
                        var answer = new byte[2 + 2 * count];
                        answer[0] = 3;
                        answer[1] = (byte)(2 * count);
                        for (int i = 0; i < count; i++)
                        {
                            var value = Read(start + i);
                            if (value == null)
                                return new byte[] { 0x83, NoSuchRegister };
                            answer[2 + 2 * i] = (byte)(value >> 8);
                            answer[3 + 2 * i] = (byte)value;
                        }
                        return answer;
                    case 6:
                        code = Write(start, (ushort)count);
                        break;
                    case 16:
                        for (int i = 0; i < count && code == 0; i++)
                            code = Write(start + i, (ushort)(pdu[6 + 2 * i] << 8 | pdu[7 + 2 * i]));
                        pdu = pdu.Take(5).ToArray();
                        break;
                    default:
                        code = 1;
                        break;
                }
                return code == 0 ? pdu : new[] { (byte)(function | 0x80), (byte)code };
            }
        }

        /// <summary>
        /// Answers an FC telegram. PNU p is register 10p - 1. A control word with bit 10 set is
        /// taken with PCD2 as the reference; the reply carries the status word and the reference.
        /// </summary>
        public FCtelegram Fc(FCtelegram request)
        {
            lock (this)
            {
                if ((request.PCD1 & 0x0400) != 0)
                {
                    _command = request.PCD1;
                    _reference = request.PCD2;
                }
                var reply = new FCtelegram { Address = request.Address, AK = request.AK, PNU = request.PNU, Index = request.Index };
                int error = request.AK == 0 ? -1 : FcParameter(request, reply, request.PNU * 10 - 1);
                if (error >= 0)
                {
                    reply.AK = FCtelegram.ErrorReply;
                    reply.Value = (uint)error;
                    reply.Text = null;
                }
                reply.PCD1 = Status;
                reply.PCD2 = _reference;
                return reply;
            }
        }

        /// <summary>-1 when done, else the FC error number.</summary>
        private int FcParameter(FCtelegram request, FCtelegram reply, int register)
        {
            const int NoSuchParameter = 0, OutsideLimits = 2, NotAnArray = 4, WrongDataType = 5;
            var high = Read(register);
            if (high == null)
                return NoSuchParameter;
            if (request.Index != 0)
                return NotAnArray;
            // A double word parameter holds the next register too.
            var low = Read(register + 1);
            int code;
            switch (request.AK)
            {
                case 1:
                    reply.AK = low == null ? 1 : 2;
                    reply.Value = low == null ? high.Value : (uint)(high.Value << 16 | low.Value);
                    return -1;
                case 14:
                case 13:
                    if ((request.AK == 13) != (low != null))
                        return WrongDataType;
                    code = Write(register, (ushort)(request.AK == 14 ? request.Value : request.Value >> 16));
                    if (code == 0 && request.AK == 13)
                        code = Write(register + 1, (ushort)request.Value);
                    return code == 0 ? -1 : code == ValueNotAllowed ? OutsideLimits : NoSuchParameter;
                case FCtelegram.ReadText:
                    var text = new List<byte>();
                    for (int r = register; Read(r) is ushort word && text.IndexOf(0) < 0; r++)
                        text.AddRange(new[] { (byte)(word >> 8), (byte)word });
                    int end = text.IndexOf(0);
                    reply.Text = (end < 0 ? text : text.Take(end)).ToArray();
                    return -1;
                default:
                    return WrongDataType;
            }
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3 || !new[] { "tcp", "rtu", "fc" }.Contains(args[0]))
            {
                Console.Error.WriteLine("Использование: Device.exe tcp ПОРТ|rtu ПОРТ|fc ПОРТ АДРЕС [DEC=ЗНАЧЕНИЕ ...]");
                return 2;
            }
            var memory = new Memory(args.Skip(3));
            byte address = byte.Parse(args[2]);
            if (args[0] == "tcp")
            {
                var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
                listener.Start();
                Console.WriteLine("Прибор {0}: Modbus TCP {1}", address, listener.LocalEndpoint);
                ServeTcp(listener, memory, address);
            }
            else
            {
                var port = new SerialPort(args[1], 9600, Parity.None, 8, StopBits.One);
                port.Open();
                Console.WriteLine("Прибор {0}: {1} на {2}", address, args[0] == "fc" ? "FC" : "Modbus RTU", args[1]);
                Serve(port.BaseStream, memory, address, args[0] == "fc");
            }
            return 0;
        }

        /// <summary>Answers every client of the listener until the listener stops.</summary>
        public static void ServeTcp(TcpListener listener, Memory memory, byte address)
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() =>
                {
                    try
                    {
                        using (var stream = client.GetStream())
                            while (true)
                            {
                                var pdu = ModbusDriver.ReadTcpFrame(stream, out ushort transaction, out byte unit);
                                if (unit == address)
                                    ModbusDriver.Write(stream, ModbusDriver.TcpFrame(transaction, unit, memory.Modbus(pdu)));
                            }
                    }
                    catch (IOException) { }
                }) { IsBackground = true }.Start();
            }
        }

        /// <summary>Answers Modbus RTU or FC on a serial line until the stream fails.</summary>
        public static void Serve(Stream stream, Memory memory, byte address, bool fc)
        {
            while (true)
            {
                if (fc)
                {
                    var request = FCtelegram.Read(stream);
                    if (request.Address == address)
                        ModbusDriver.Write(stream, memory.Fc(request).ToBytes());
                }
                else
                {
                    var frame = ModbusDriver.ReadRtuFrame(stream, true);
                    if (frame[0] == address)
                        ModbusDriver.Write(stream, ModbusDriver.RtuFrame(address, memory.Modbus(frame.Skip(1).ToArray())));
                }
            }
        }
    }
}
