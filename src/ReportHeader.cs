/*
 * Builds the header lines of the summary report as label/value pairs in a fixed order. It
 * substitutes NotRead for a missing model or firmware and leaves out the comment line when the
 * comment is empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Configurator
{
    /// <summary>
    /// Реквизиты сводного отчёта: паспортные данные устройства и момент выгрузки.
    /// </summary>
    public class ReportHeader
    {
        public const string NotRead = "не прочитано";

        public DateTime Moment { get; set; }
        public int Address { get; set; }

        /// <summary>Модель прибора. null/пусто → <see cref="NotRead"/>.</summary>
        public string Model { get; set; }

        /// <summary>Версия ПО. null/пусто → <see cref="NotRead"/>.</summary>
        public string Firmware { get; set; }

        public string Comment { get; set; }

        /// <summary>
        /// Parameter numbers that Program matches, in the order items appear, to fill Firmware.
        /// </summary>
        public static readonly string[] FirmwareParams = { "15-43", "0.28" };

        public IEnumerable<KeyValuePair<string, string>> Lines()
        {
            // The moment is formatted as dd.MM.yyyy HH:mm with the ru-RU culture, and the address
            // with the invariant culture.
            var ru = CultureInfo.GetCultureInfo("ru-RU");

            yield return new KeyValuePair<string, string>(
                "Выгружено", Moment.ToString("dd.MM.yyyy HH:mm", ru));

            yield return new KeyValuePair<string, string>(
                "Прибор", string.IsNullOrEmpty(Model) ? NotRead : Model);

            yield return new KeyValuePair<string, string>(
                "Сетевой адрес", Address.ToString(CultureInfo.InvariantCulture));

            yield return new KeyValuePair<string, string>(
                "Версия ПО", string.IsNullOrEmpty(Firmware) ? NotRead : Firmware);

            if (!string.IsNullOrEmpty(Comment))
                yield return new KeyValuePair<string, string>("Примечание", Comment);
        }
    }
}
