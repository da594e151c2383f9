using System;
using System.Globalization;

namespace Configurator
{
    /// <summary>
    /// Шкала задающего канала прибора: 100 % соответствует <see cref="FullScale"/>
    /// единицам, опорная частота — параметр 3-03 «Максимальное задание».
    /// </summary>
    public class ReferenceScale
    {
        /// <summary>
        /// Scale constant: 50 % gives 8192 raw, and 16384 raw gives 100 %.
        /// </summary>
        public const int FullScale = 16384;  // raw 16384 == 100 %

        public double MaxReferenceHz { get; }

        /// <summary>
        /// Rejecting zero and negative values keeps HzToPercent from dividing by zero.
        /// </summary>
        public ReferenceScale(double maxReferenceHz)
        {
            if (maxReferenceHz <= 0)
                throw new ArgumentOutOfRangeException("maxReferenceHz",
                    "максимальное задание должно быть больше нуля: иначе шкала не имеет смысла");
            MaxReferenceHz = maxReferenceHz;
        }

        /// <summary>
        /// With MaxReferenceHz 50, 50 % gives 25 Hz.
        /// </summary>
        public double PercentToHz(double percent)
            => percent / 100d * MaxReferenceHz;

        public double HzToPercent(double hz)
            => hz / MaxReferenceHz * 100d;

        /// <summary>
        /// No clamping: 200 % gives 32768. Small values round to zero, for example 0.003 % → 0.49 →
        /// 0.
        /// </summary>
        public int PercentToRaw(double percent)
            => (int)Math.Round(percent / 100d * FullScale, MidpointRounding.AwayFromZero);

        public double RawToPercent(int raw)
            => raw / (double)FullScale * 100d;

        /// <summary>Подсказка об опорном значении — показывается у полей записи.</summary>
        public string Hint => string.Format(CultureInfo.CurrentCulture,
            "100 % = {0:0.#} Гц (параметр 3-03 «Максимальное задание»)", MaxReferenceHz);

        /// <summary>Процент и его перевод, который подставляется рядом при записи.</summary>
        public string FormatPercent(double percent)
            => string.Format(CultureInfo.CurrentCulture,
                "{0:0.#} % = {1:0.#} Гц", percent, PercentToHz(percent));
    }
}
