using System;
using System.Globalization;

namespace Configurator
{
    /// <summary>
    /// Коэффициент частотных параметров VFD1: регистр 0xF01A хранит число знаков после запятой.
    /// </summary>
    public static class Vfd1FrequencyScale
    {
        public const ushort DecimalsRegister = 0xF01A;

        /// <summary>
        /// 10^-decimals as invariant text: 0 gives "1", 1 gives "0.1", 2 gives "0.01".
        /// </summary>
        public static string Multiplier(ushort decimals)
        {
            return Math.Pow(10, -decimals).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// True for the frequency group F000-F0FF, "0x" prefix allowed, except F01A itself.
        /// </summary>
        public static bool AppliesTo(string hex)
        {
            if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                hex = hex.Substring(2);
            ushort address;
            return ushort.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out address)
                && address >> 8 == 0xF0 && address != DecimalsRegister;
        }
    }
}
