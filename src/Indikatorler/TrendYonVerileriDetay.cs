/*
 * Keeps per-index trend values in parallel lists that callers fill in step, and turns one index of
 * six of them into a comma-separated line. Nothing here keeps the lists the same length.
 */
using System.Collections.Generic;
using System.Globalization;

namespace ideal.Indikatorler
{
    public class TrendYonVerileriDetay
    {
        public List<float> hh { set; get; }
        public List<float> cc { set; get; }

        public List<string> trendyonnedirx { set; get; }

        public List<string> trendyonnedir { set; get; }

        public List<int> trendyonnedirnumber { set; get; }
        public List<int> sayac { set; get; }
        public List<float> Buy { set; get; }
        public List<float> Sell { set; get; }
        public List<string> kosul { set; get; }
        public List<string> modeller { set; get; }

        /// <summary>
        /// Every list starts empty rather than null, so callers can add to them directly.
        /// </summary>
        public TrendYonVerileriDetay()
        {
            hh = new List<float>();
            cc = new List<float>();
            trendyonnedirx = new List<string>();
            trendyonnedir = new List<string>();
            trendyonnedirnumber = new List<int>();
            sayac = new List<int>();
            Buy = new List<float>();
            Sell = new List<float>();
            kosul = new List<string>();
            modeller = new List<string>();
        }
        /// <summary>
        /// Index i must exist in all six lists read, or an ArgumentOutOfRangeException is thrown.
        /// Invariant culture keeps the decimal point, so commas only separate fields. "#.##"
        /// rounds, so 12.345 gives "12.35" and 3.10 gives "3.1".
        /// </summary>
        public string SonucString(int i)
        {
            return hh[i].ToString("#.##", CultureInfo.InvariantCulture) + "," + cc[i].ToString("#.##", CultureInfo.InvariantCulture) + "," + trendyonnedirnumber[i].ToString(CultureInfo.InvariantCulture) + "," + sayac[i].ToString(CultureInfo.InvariantCulture) + "," + Buy[i].ToString("#.##", CultureInfo.InvariantCulture) + "," + Sell[i].ToString("#.##", CultureInfo.InvariantCulture);
        }

    }
}
