// Stand-in for OsmModbusController, the maker's Modbus library: Modbus RTU over a SerialPort and
// Modbus TCP over a TcpClient, functions 03, 06 and 16. The framing helpers serve the device
// stand-in (stubs/Device) as well.
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using OsmModbusController.Exceptions;

namespace OsmModbusController.Exceptions
{
    /// <summary>No whole answer within the timeout.</summary>
    public class DeviceIsNotRespondingException : Exception
    {
        public DeviceIsNotRespondingException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>The device answered with a Modbus exception code.</summary>
    public class SlaveException : Exception
    {
        public byte Code { get; }

        public SlaveException(byte code) : base("Прибор ответил исключением Modbus " + code)
        {
            Code = code;
        }
    }
}

namespace OsmModbusController
{
    public class ModbusDriver
    {
        private readonly Stream _stream;
        private readonly bool _tcp;
        private ushort _transaction;

        public ModbusDriver(SerialPort port, int timeout)
        {
            port.ReadTimeout = timeout;
            _stream = port.BaseStream;
        }

        public ModbusDriver(TcpClient client, int timeout)
        {
            client.ReceiveTimeout = timeout;
            _stream = client.GetStream();
            _tcp = true;
        }

        public ushort[] ReadHoldingRegisters(byte unit, ushort start, ushort count)
        {
            var pdu = Exchange(unit, new byte[] { 3, (byte)(start >> 8), (byte)start, (byte)(count >> 8), (byte)count });
            var values = new ushort[count];
            for (int i = 0; i < count; i++)
                values[i] = (ushort)(pdu[2 + 2 * i] << 8 | pdu[3 + 2 * i]);
            return values;
        }

        public void WriteSingleRegister(byte unit, ushort register, ushort value)
        {
            Exchange(unit, new byte[] { 6, (byte)(register >> 8), (byte)register, (byte)(value >> 8), (byte)value });
        }

        public void WriteMultipleRegisters(byte unit, ushort start, ushort[] values)
        {
            var pdu = new byte[6 + 2 * values.Length];
            pdu[0] = 16;
            pdu[1] = (byte)(start >> 8);
            pdu[2] = (byte)start;
            pdu[4] = (byte)values.Length;
            pdu[5] = (byte)(2 * values.Length);
            for (int i = 0; i < values.Length; i++)
            {
                pdu[6 + 2 * i] = (byte)(values[i] >> 8);
                pdu[7 + 2 * i] = (byte)values[i];
            }
            Exchange(unit, pdu);
        }

        public void Close()
        {
            _stream.Close();
        }

        private byte[] Exchange(byte unit, byte[] pdu)
        {
            byte[] answer;
            try
            {
                if (_tcp)
                {
                    var transaction = ++_transaction;
                    Write(_stream, TcpFrame(transaction, unit, pdu));
                    ushort answerTransaction;
                    byte answerUnit;
                    answer = ReadTcpFrame(_stream, out answerTransaction, out answerUnit);
                    if (answerTransaction != transaction)
                        throw new IOException("ответ на чужой запрос");
                }
                else
                {
                    Write(_stream, RtuFrame(unit, pdu));
                    answer = ReadRtuFrame(_stream, false);
                    answer = Slice(answer, 1, answer.Length - 1);
                }
            }
            catch (Exception e) when (e is TimeoutException || e is IOException)
            {
                throw new DeviceIsNotRespondingException("Прибор не отвечает", e);
            }
            if ((answer[0] & 0x80) != 0)
                throw new SlaveException(answer[1]);
            return answer;
        }

        // --- Framing, shared with the device stand-in ---

        /// <summary>CRC-16 of Modbus RTU: polynomial 0xA001, start 0xFFFF.</summary>
        public static ushort Crc(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        /// <summary>Address, PDU, CRC low byte first.</summary>
        public static byte[] RtuFrame(byte unit, byte[] pdu)
        {
            var frame = new byte[pdu.Length + 3];
            frame[0] = unit;
            pdu.CopyTo(frame, 1);
            var crc = Crc(frame, pdu.Length + 1);
            frame[pdu.Length + 1] = (byte)crc;
            frame[pdu.Length + 2] = (byte)(crc >> 8);
            return frame;
        }

        /// <summary>
        /// Reads one RTU frame, a request or an answer, and returns address and PDU without the
        /// CRC. Its length follows from the function code.
        /// </summary>
        public static byte[] ReadRtuFrame(Stream stream, bool request)
        {
            var head = ReadExactly(stream, 2);
            int function = head[1], counted = request ? 5 : 1;
            byte[] middle = new byte[0];
            int rest = 4;
            if (function >= 0x80)
                rest = 1;
            else if (function == (request ? 16 : 3))
            {
                middle = ReadExactly(stream, counted);
                rest = middle[counted - 1];
            }
            var tail = ReadExactly(stream, rest + 2);
            var frame = new byte[2 + middle.Length + rest + 2];
            head.CopyTo(frame, 0);
            middle.CopyTo(frame, 2);
            tail.CopyTo(frame, 2 + middle.Length);
            var crc = Crc(frame, frame.Length - 2);
            if (frame[frame.Length - 2] != (byte)crc || frame[frame.Length - 1] != (byte)(crc >> 8))
                throw new IOException("неверная контрольная сумма кадра Modbus RTU");
            return Slice(frame, 0, frame.Length - 2);
        }

        /// <summary>MBAP header (transaction, protocol 0, length, unit) and PDU.</summary>
        public static byte[] TcpFrame(ushort transaction, byte unit, byte[] pdu)
        {
            var frame = new byte[7 + pdu.Length];
            frame[0] = (byte)(transaction >> 8);
            frame[1] = (byte)transaction;
            frame[4] = (byte)((pdu.Length + 1) >> 8);
            frame[5] = (byte)(pdu.Length + 1);
            frame[6] = unit;
            pdu.CopyTo(frame, 7);
            return frame;
        }

        /// <summary>Reads one MBAP frame and returns its PDU.</summary>
        public static byte[] ReadTcpFrame(Stream stream, out ushort transaction, out byte unit)
        {
            var header = ReadExactly(stream, 7);
            transaction = (ushort)(header[0] << 8 | header[1]);
            unit = header[6];
            return ReadExactly(stream, (header[4] << 8 | header[5]) - 1);
        }

        public static void Write(Stream stream, byte[] data)
        {
            stream.Write(data, 0, data.Length);
            stream.Flush();
        }

        /// <summary>Reads exactly count bytes; the end of the stream is an IOException.</summary>
        public static byte[] ReadExactly(Stream stream, int count)
        {
            var data = new byte[count];
            for (int done = 0; done < count;)
            {
                int n = stream.Read(data, done, count - done);
                if (n <= 0)
                    throw new IOException("соединение закрыто");
                done += n;
            }
            return data;
        }

        private static byte[] Slice(byte[] data, int start, int count)
        {
            var part = new byte[count];
            Array.Copy(data, start, part, 0, count);
            return part;
        }
    }
}
