// Stand-in for the host program's (the broker's) VAT id filter, which no registry serves. It cleans
// a VAT id as typed by a buyer and sorts out the numbers when the text holds more than one.
namespace Broker
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;

    public static class VatIdFilter
    {
        public enum NumberKind
        {
            NIP = 0,
            REGON = 1,
            PESEL = 2
        }

        public static string FilterVatId(string vat_id, string country_iso_code, out Dictionary<NumberKind, string> numbers)
        {
            numbers = new Dictionary<NumberKind, string>();
            if (string.IsNullOrEmpty(vat_id))
            {
                return vat_id;
            }

            // A number is a run of digits that spaces, dashes and dots may split. For example,
            // "NIP 123-456-32-18, REGON 123456785" holds two.
            var found = Regex.Matches(vat_id, @"\d[\d .-]*").Cast<Match>().Select(m => Regex.Replace(m.Value, @"\D", "")).ToList();
            if (found.Count > 1)
            {
                foreach (var number in found)
                {
                    NumberKind? kind = null;
                    switch (number.Length)
                    {
                        case 10: kind = NumberKind.NIP; break;
                        case 9:
                        case 14: kind = NumberKind.REGON; break;
                        case 11: kind = NumberKind.PESEL; break;
                    }
                    if (kind.HasValue && !numbers.ContainsKey(kind.Value))
                    {
                        numbers[kind.Value] = number;
                    }
                }
                return numbers.ContainsKey(NumberKind.NIP) ? numbers[NumberKind.NIP] : found.First();
            }

            var result = Regex.Replace(vat_id, @"[\s.-]", "");
            if (!string.IsNullOrEmpty(country_iso_code) && result.StartsWith(country_iso_code, System.StringComparison.OrdinalIgnoreCase))
            {
                result = result.Substring(country_iso_code.Length);
            }
            return result;
        }
    }
}
