/*
 * FC-protocol transport over a serial port that the constructor opens and Disconnect closes. Every
 * call builds one FCtelegram in Request and passes it to FCdriver.Transact. Reads take Value, Text
 * or PCD1 from the answer, and writes ignore it. Narrow reads fetch the 32-bit Value and cast it
 * down, while status and command words use PCD1 and PCD2 with AK 0.
 */
using System.IO.Ports;
using System.Text;
using FCprotocol;

namespace Configurator.Communications
{
    /// <summary>
    /// Протокол FC: номер параметра PNU = (dec + 1) / 10, индекс — в IND.
    /// </summary>
    public class FCCommunication : IFVCSerialCommunication
    {
        /// <summary>
        /// AK request codes: 8- and 16-bit writes use WriteWord, 32-bit writes use WriteDoubleWord,
        /// and every numeric read uses ReadValue.
        /// </summary>
        private const int ReadValue = 1, WriteWord = 14, WriteDoubleWord = 13;
        private const int ReadTimeout = 500;

        private readonly SerialPort _port;
        private readonly FCdriver _driver;
        private readonly byte _address;

        public FCCommunication(string portname, int baud, Parity parity, int databits, StopBits stopbits, int address)
        {
            _port = new SerialPort(portname, baud, parity, databits, stopbits) { ReadTimeout = ReadTimeout };
            _port.Open();
            _driver = new FCdriver(_port);
            _address = (byte)address;
        }

        /// <summary>
        /// Integer division gives the PNU: addr 1239 gives (1239 + 1) / 10 = 124.
        /// </summary>
        private FCtelegram Request(int ak, int addr, byte index, uint value = 0, ushort pcd1 = 0, ushort pcd2 = 0)
        {
            return _driver.Transact(new FCtelegram
            {
                Address = _address, AK = ak, PNU = (addr + 1) / 10, Index = index, Value = value, PCD1 = pcd1, PCD2 = pcd2
            });
        }

        /// <summary>
        /// The cast keeps the low bits of the 32-bit answer, e.g. 0x00012345 read as a byte gives
        /// 0x45 and as a ushort gives 0x2345.
        /// </summary>
        public byte ReadByte(ushort addr, byte index) => (byte)ReadUInt32(addr, index);

        public ushort ReadUInt16(ushort addr, byte index) => (ushort)ReadUInt32(addr, index);

        public uint ReadUInt32(ushort addr, byte index) => Request(ReadValue, addr, index).Value;

        public short ReadInt16(ushort addr, byte index) => (short)ReadUInt32(addr, index);

        public int ReadInt32(ushort addr, byte index) => (int)ReadUInt32(addr, index);

        public string ReadString(ushort addr, byte index, int length)
        {
            // The text is decoded as ASCII, cut at the first NUL, then cut to at most length
            // characters; a shorter text is never padded.
            var s = Encoding.ASCII.GetString(Request(FCtelegram.ReadText, addr, index).Text);
            var end = s.IndexOf('\0');
            if (end >= 0)
                s = s.Substring(0, end);
            return s.Length > length ? s.Substring(0, length) : s;
        }

        public void WriteByte(int addr, byte index, byte value) => Request(WriteWord, addr, index, value);

        public void WriteUInt16(ushort addr, byte index, ushort value) => Request(WriteWord, addr, index, value);

        public void WriteUInt32(ushort addr, byte index, uint value) => Request(WriteDoubleWord, addr, index, value);

        /// <summary>
        /// Casting to ushort first keeps the value 16 bits wide, so -1 goes out as 65535, not
        /// 0xFFFFFFFF.
        /// </summary>
        public void WriteInt16(ushort addr, byte index, short value) => Request(WriteWord, addr, index, (ushort)value);

        public void WriteInt32(ushort addr, byte index, int value) => Request(WriteDoubleWord, addr, index, (uint)value);

        /// <summary>
        /// Control word 0: bit 10 clear, so the drive ignores it and only answers its status.
        /// </summary>
        public ushort ReadStatusWord() => Request(0, 0, 0).PCD1;

        public void WriteCommandWord(ushort word, ushort speed) => Request(0, 0, 0, 0, word, speed);

        public void Disconnect() => _port.Close();
    }
}
