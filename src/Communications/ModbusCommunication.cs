/*
 * Modbus transport over holding registers through ModbusDriver. The abstract base implements every
 * read and write. The two subclasses only open the link, serial for RTU or TCP, and set driver and
 * address, which every base method uses. Status and command words go to fixed registers.
 */
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using OsmModbusController;

namespace Configurator.Communications
{
    /// <summary>
    /// Modbus: адрес параметра — регистр хранения, индекс не используется. 32-битные значения
    /// занимают два регистра, старшее слово первым; строка — два символа на регистр.
    /// </summary>
    public abstract class ModbusCommunication : IFVCSerialCommunication
    {
        public const ushort StatusWordRegister = 50199;
        public const ushort CommandWordRegister = 49999;
        public const ushort ReferenceRegister = 50009;

        /// <summary>
        /// Assigned only in subclass constructors; if a subclass leaves it null, every call throws
        /// NullReferenceException.
        /// </summary>
        protected ModbusDriver driver;
        protected byte address;

        public byte ReadByte(ushort addr, byte index) => (byte)ReadUInt16(addr, index);

        public ushort ReadUInt16(ushort addr, byte index) => driver.ReadHoldingRegisters(address, addr, 1)[0];

        public uint ReadUInt32(ushort addr, byte index)
        {
            var words = driver.ReadHoldingRegisters(address, addr, 2);
            // High word first: words 0x0001 and 0x86A0 give 0x000186A0 = 100000.
            return (uint)(words[0] << 16 | words[1]);
        }

        public short ReadInt16(ushort addr, byte index) => (short)ReadUInt16(addr, index);

        public int ReadInt32(ushort addr, byte index) => (int)ReadUInt32(addr, index);

        public string ReadString(ushort addr, byte index, int length)
        {
            // Length 5 reads (5 + 1) / 2 = 3 registers, giving six characters, high byte first,
            // and ToString(0, 5) drops the sixth.
            var words = driver.ReadHoldingRegisters(address, addr, (ushort)((length + 1) / 2));
            var text = new StringBuilder();
            foreach (var word in words)
                text.Append((char)(word >> 8)).Append((char)(word & 0xFF));
            var s = text.ToString(0, length);
            var end = s.IndexOf('\0');
            return end < 0 ? s : s.Substring(0, end);
        }

        public void WriteByte(int addr, byte index, byte value) => driver.WriteSingleRegister(address, (ushort)addr, value);

        public void WriteUInt16(ushort addr, byte index, ushort value) => driver.WriteSingleRegister(address, addr, value);

        public void WriteUInt32(ushort addr, byte index, uint value)
            => driver.WriteMultipleRegisters(address, addr, new[] { (ushort)(value >> 16), (ushort)value });

        /// <summary>
        /// The sign lives in the bits: -25 is written as 65511, and ReadInt16 casts it back to -25.
        /// </summary>
        public void WriteInt16(ushort addr, byte index, short value) => WriteUInt16(addr, index, (ushort)value);

        public void WriteInt32(ushort addr, byte index, int value) => WriteUInt32(addr, index, (uint)value);

        public ushort ReadStatusWord() => ReadUInt16(StatusWordRegister, 0);

        /// <summary>
        /// Two separate requests, reference first; if the command-word write fails, the new
        /// reference has already been written.
        /// </summary>
        public void WriteCommandWord(ushort word, ushort speed)
        {
            WriteUInt16(ReferenceRegister, 0, speed);
            WriteUInt16(CommandWordRegister, 0, word);
        }

        public void Disconnect() => driver.Close();
    }

    // Modbus RTU по последовательному порту
    public class ModbusRTUCommunication : ModbusCommunication
    {
        public ModbusRTUCommunication(DeviceType deviceType, string portname, int baud, Parity parity, int databits, StopBits stopbits, int address, int timeout)
        {
            var port = new SerialPort(portname, baud, parity, databits, stopbits);
            port.Open();
            driver = new ModbusDriver(port, timeout);
            this.address = (byte)address;
        }
    }

    // Modbus TCP, адрес прибора — идентификатор устройства (unit id)
    public class ModbusTCPCommunication : ModbusCommunication
    {
        public ModbusTCPCommunication(DeviceType deviceType, string host, int port, int address, int timeout)
        {
            // The TcpClient(host, port) constructor connects at once, so an unreachable host
            // throws here, before the driver exists.
            driver = new ModbusDriver(new TcpClient(host, port), timeout);
            this.address = (byte)address;
        }
    }
}
