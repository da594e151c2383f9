// Stand-in for FCprotocol, the maker's FC protocol library: telegrams over a SerialPort.
// STX 0x02, LGE, ADR (0x80 | address), PKE (AK in bits 12-15, PNU in bits 0-10), IND, PWE (32 bits,
// high word first, or the text of an AK 15 reply), PCD1, PCD2, BCC (XOR of every byte before it).
// FCtelegram serves the device stand-in (stubs/Device) as well.
using System;
using System.IO;
using System.IO.Ports;
using OsmModbusController;

namespace FCprotocol
{
    /// <summary>The device answered AK 7; Error is the error number from PWE.</summary>
    public class FCErrorException : Exception
    {
        public int Error { get; }

        public FCErrorException(int error) : base("Прибор ответил ошибкой FC " + error)
        {
            Error = error;
        }
    }

    public class FCtelegram
    {
        public const int ReadText = 15, ErrorReply = 7;

        public byte Address;
        public int AK;
        public int PNU;
        public ushort Index;
        public uint Value;
        /// <summary>Text in place of PWE: an AK 15 reply.</summary>
        public byte[] Text;
        public ushort PCD1;
        public ushort PCD2;

        public byte[] ToBytes()
        {
            var pwe = Text ?? new[] { (byte)(Value >> 24), (byte)(Value >> 16), (byte)(Value >> 8), (byte)Value };
            var t = new byte[12 + pwe.Length];
            t[0] = 0x02;
            t[1] = (byte)(t.Length - 2);
            t[2] = (byte)(0x80 | Address);
            t[3] = (byte)(AK << 4 | PNU >> 8 & 0x07);
            t[4] = (byte)PNU;
            t[5] = (byte)(Index >> 8);
            t[6] = (byte)Index;
            pwe.CopyTo(t, 7);
            t[7 + pwe.Length] = (byte)(PCD1 >> 8);
            t[8 + pwe.Length] = (byte)PCD1;
            t[9 + pwe.Length] = (byte)(PCD2 >> 8);
            t[10 + pwe.Length] = (byte)PCD2;
            for (int i = 0; i < t.Length - 1; i++)
                t[t.Length - 1] ^= t[i];
            return t;
        }

        /// <summary>Reads one telegram, skipping bytes before STX.</summary>
        public static FCtelegram Read(Stream stream)
        {
            while (ModbusDriver.ReadExactly(stream, 1)[0] != 0x02) { }
            var lge = ModbusDriver.ReadExactly(stream, 1)[0];
            var b = ModbusDriver.ReadExactly(stream, lge);
            byte bcc = (byte)(0x02 ^ lge);
            for (int i = 0; i < lge - 1; i++)
                bcc ^= b[i];
            if (lge < 10 || bcc != b[lge - 1])
                throw new IOException("неверная телеграмма FC");
            int n = lge - 10;  // bytes in place of PWE
            var t = new FCtelegram
            {
                Address = (byte)(b[0] & 0x7F),
                AK = b[1] >> 4,
                PNU = (b[1] & 0x07) << 8 | b[2],
                Index = (ushort)(b[3] << 8 | b[4]),
                PCD1 = (ushort)(b[5 + n] << 8 | b[6 + n]),
                PCD2 = (ushort)(b[7 + n] << 8 | b[8 + n]),
            };
            if (t.AK == ReadText)
            {
                t.Text = new byte[n];
                Array.Copy(b, 5, t.Text, 0, n);
            }
            else
                t.Value = (uint)(b[5] << 24 | b[6] << 16 | b[7] << 8 | b[8]);
            return t;
        }
    }

    public class FCdriver
    {
        private readonly SerialPort _port;

        public FCdriver(SerialPort port)
        {
            _port = port;
        }

        /// <summary>
        /// Sends a request and returns the reply. No reply within the port's ReadTimeout:
        /// TimeoutException; an AK 7 reply: FCErrorException.
        /// </summary>
        public FCtelegram Transact(FCtelegram request)
        {
            ModbusDriver.Write(_port.BaseStream, request.ToBytes());
            var reply = FCtelegram.Read(_port.BaseStream);
            if (reply.AK == FCtelegram.ErrorReply)
                throw new FCErrorException((int)reply.Value);
            return reply;
        }
    }
}
