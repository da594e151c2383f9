/*
 * Turns a device's refusal of a write into Russian text. Describe checks the exception and then
 * each InnerException in turn. The first SlaveException or FCErrorException found takes its text
 * from the Modbus code table or the FC error table. Any other failure, such as a timeout, gives
 * null.
 */
using System;
using FCprotocol;
using OsmModbusController.Exceptions;

namespace Configurator
{
    /// <summary>
    /// Текст отказа прибора в записи: код исключения Modbus или номер ошибки FC.
    /// </summary>
    public static class WriteRefusal
    {
        /// <summary>
        /// Walks the InnerException chain as DataFeeder.IsNoAnswer does. null when no refusal of
        /// the device is found.
        /// </summary>
        public static string Describe(Exception e)
        {
            // The outermost exception is tested first, and a wrapped refusal is still found:
            // Exception("x", SlaveException(2)) gives "нет такого регистра".
            for (Exception x = e; x != null; x = x.InnerException)
            {
                if (x is SlaveException slave)
                    return ModbusText(slave.Code);
                if (x is FCErrorException fc)
                    return FcText(fc.Error);
            }
            return null;
        }

        private static string ModbusText(byte code)
        {
            switch (code)
            {
                case 1: return "функция не поддерживается прибором";
                case 2: return "нет такого регистра";
                case 3: return "недопустимое значение";
                case 4: return "сбой прибора";
                // Codes without their own text keep the number: Modbus code 6 gives "исключение
                // Modbus 6", and FcText does the same for FC errors.
                default: return "исключение Modbus " + code;
            }
        }

        private static string FcText(int error)
        {
            switch (error)
            {
                case 0: return "нет такого параметра";
                case 1: return "параметр только для чтения";
                case 2: return "значение вне допустимых пределов";
                case 3: return "неверный индекс";
                case 4: return "параметр не является массивом";
                case 5: return "неверный тип данных";
                case 11: return "нет доступа на запись";
                case 17: return "запись невозможна во время работы";
                default: return "ошибка FC № " + error;
            }
        }
    }
}
