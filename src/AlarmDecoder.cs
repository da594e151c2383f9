/*
 * Turns device fault codes and fault bit words into readable AlarmInfo entries, using tables
 * parsed once from an XML description. The constructor fills a dictionary of codes and two lists
 * of mask and text pairs, one list per status word. ByCode looks up a single code. ByWord tests
 * each mask against a word value and reports any bits left over. Describe joins the texts from
 * both words into one line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Configurator
{
    // Расшифровка кодов и слов неисправностей.
    public class AlarmInfo
    {
        public int Code { get; set; }
        public string Text { get; set; }
        public string Reason { get; set; }
        public bool IsWarning { get; set; }
        public bool IsAlarm { get; set; }
        public bool IsTripLock { get; set; }

        public override string ToString()
        {
            // Trip-lock outranks alarm. An entry with neither flag reads as a warning even when
            // IsWarning is false.
            var kind = IsTripLock ? "отключение с блокировкой" : IsAlarm ? "авария" : "предупреждение";
            // Bit entries carry Code -1, so negative codes are left out. A code 7 entry prints as
            // "7 text (…)" and a bit entry prints as "text (…)".
            var code = Code >= 0 ? Code + " " : "";
            return string.IsNullOrEmpty(Reason) ? $"{code}{Text} ({kind})" : $"{code}{Text} ({kind}): {Reason}";
        }
    }

    public class AlarmDecoder
    {
        private readonly Dictionary<int, AlarmInfo> _codes = new Dictionary<int, AlarmInfo>();
        private readonly List<Tuple<uint, string>> _word1 = new List<Tuple<uint, string>>();
        private readonly List<Tuple<uint, string>> _word2 = new List<Tuple<uint, string>>();

        // xml — описание кодов и разрядов аварий
        public AlarmDecoder(string xml)
        {
            // A blank description is rejected here. Malformed XML, a missing or non-numeric id, or
            // a mask that is not hex makes the parse calls below throw instead.
            if (string.IsNullOrWhiteSpace(xml))
                throw new ArgumentException("пустое описание аварий", nameof(xml));
            var doc = new XmlDocument();
            doc.LoadXml(xml);

            foreach (XmlElement node in doc.SelectNodes("/alarms/codes/code"))
            {
                // The three flags come from substring matches on the kind attribute, so one kind
                // value can set several of them.
                var kind = node.GetAttribute("kind") ?? "";
                var alarm = new AlarmInfo
                {
                    Code = int.Parse(node.GetAttribute("id"), CultureInfo.InvariantCulture),
                    Text = node.GetAttribute("text"),
                    Reason = node.InnerText,
                    IsWarning = kind.Contains("предупреждение"),
                    IsAlarm = kind.Contains("авария"),
                    IsTripLock = kind.Contains("блокировка"),
                };
                // The indexer assignment lets a repeated id silently replace the earlier entry.
                _codes[alarm.Code] = alarm;
            }

            foreach (XmlElement node in doc.SelectNodes("/alarms/bits"))
            {
                // Any word attribute other than word2, including a missing one, puts the bits into
                // the first word's list.
                var word = node.GetAttribute("word") == "word2" ? _word2 : _word1;
                foreach (XmlElement bit in node.SelectNodes("bit"))
                {
                    var hex = bit.GetAttribute("mask");
                    // The 0x prefix is stripped because HexNumber parsing does not accept it.
                    // Masks without a prefix parse the same way.
                    if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                        hex = hex.Substring(2);
                    word.Add(Tuple.Create(
                        uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                        bit.InnerText));
                }
            }
        }

        public int CodesCount => _codes.Count;
        public int BitsCount(int word) => (word == 2 ? _word2 : _word1).Count;

        public AlarmInfo ByCode(int code)
        {
            AlarmInfo alarm;
            // An unknown code gets a fresh entry flagged as an alarm and is not stored in the
            // table, so callers never receive null.
            return _codes.TryGetValue(code, out alarm)
                ? alarm
                : new AlarmInfo { Code = code, Text = "неизвестный код", Reason = "", IsAlarm = true };
        }

        // Разряды 1-го (word = 1) или 2-го (word = 2) слова; сверх известных разрядов — строка с остатком
        public IList<AlarmInfo> ByWord(uint value, int word = 1)
        {
            // Any word number other than 2 selects the first word, the same rule BitsCount uses.
            var bits = word == 2 ? _word2 : _word1;
            var result = new List<AlarmInfo>();

            foreach (var bit in bits)
            {
                // A mask with several bits matches if any one of them is set. Entries come out in
                // table order.
                if ((value & bit.Item1) != 0)
                    result.Add(new AlarmInfo { Code = -1, Text = bit.Item2, Reason = "", IsAlarm = true });
            }

            uint known = 0;
            foreach (var bit in bits)
                known |= bit.Item1;
            // Example: value 0x05 with masks 0x01 and 0x02 gives one entry for 0x01. Known is 0x03
            // and rest is 0x04, which is reported as a separate remainder entry.
            var rest = value & ~known;
            if (rest != 0)
            {
                result.Add(new AlarmInfo
                {
                    Code = -1,
                    Text = $"нерасшифрованные разряды 0x{rest:X8}",
                    Reason = "в таблице этих разрядов нет — сверьте с руководством на прибор",
                    IsAlarm = true,
                });
            }
            return result;
        }

        // Текст обоих слов целиком
        public string Describe(uint word1, uint word2 = 0)
        {
            // A zero word adds nothing, because no mask matches and its remainder is zero. With
            // the default word2 of 0, only the first word is decoded.
            var all = ByWord(word1).Concat(ByWord(word2, 2)).ToList();
            return all.Count == 0 ? "неисправностей нет" : string.Join("; ", all.Select(a => a.Text));
        }
    }
}
