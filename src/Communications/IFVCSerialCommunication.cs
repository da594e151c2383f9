/*
 * Declares the transport each device link implements, so callers read and write typed parameter
 * values, the status word and the command word without knowing the protocol. FCCommunication and
 * the Modbus classes implement it, and the tests substitute an in-memory one.
 */
namespace Configurator.Communications
{
    /// <summary>
    /// Транспорт связи с прибором. addr — адрес параметра (атрибут dec), index — индекс (regidx).
    /// </summary>
    public interface IFVCSerialCommunication
    {
        byte ReadByte(ushort addr, byte index);
        ushort ReadUInt16(ushort addr, byte index);
        uint ReadUInt32(ushort addr, byte index);
        short ReadInt16(ushort addr, byte index);
        int ReadInt32(ushort addr, byte index);
        string ReadString(ushort addr, byte index, int length);
        void WriteByte(int addr, byte index, byte value);
        void WriteUInt16(ushort addr, byte index, ushort value);
        void WriteUInt32(ushort addr, byte index, uint value);
        void WriteInt16(ushort addr, byte index, short value);
        void WriteInt32(ushort addr, byte index, int value);
        ushort ReadStatusWord();
        void WriteCommandWord(ushort word, ushort speed);
        void Disconnect();
    }
}
