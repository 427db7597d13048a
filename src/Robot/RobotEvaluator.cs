/*
 * Decides whether a list of saved filters matches the latest system values. UyarMiFiltreBazli
 * turns the value list into a lookup keyed by system and value name. It then parses each filter's
 * JSON condition map and passes every criterion to KosulSaglandiMi_Item. That method picks a rule
 * by criterion name: bound checks over a JSON list of system lines, option matching for zigzag
 * formations, or a generic numeric range or text option test. All numbers go through
 * TryParseFilterNumber, which accepts either a comma or a dot as the decimal separator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ideal.Domain;
using ideal.Models;

namespace ideal.Robot
{
    public static class RobotEvaluator
    {
        /// <summary>
        /// Tries more lenient parses one after another, so "55.5" and "55,5" both give 55.5
        /// whatever the current culture. The first two attempts refuse thousands grouping, so a
        /// lone separator is read as a decimal point. For example, "1,234" under a dot-decimal
        /// culture fails twice and then becomes 1.234 through the invariant attempt. When every
        /// attempt fails, false is returned and value ends as 0.
        /// </summary>
        private static bool TryParseFilterNumber(string text, out decimal value)
        {
            value = 0m;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            var t = text.Trim();
            if (decimal.TryParse(t, System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out value))
                return true;
            if (decimal.TryParse(t.Replace('.', ','), System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out value))
                return true;
            if (decimal.TryParse(t.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value))
                return true;
            // Virgül karmaşası: double ile son çare (ör. "55,9999" tek noktayla)
            if (double.TryParse(t.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dd))
            {
                value = Convert.ToDecimal(dd);
                return true;
            }

            // Last, the current culture with group separators, e.g. "1.234,56" under tr-TR.
            return decimal.TryParse(t, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out value);
        }

        public static bool UyarMiFiltreBazli(TradeBot bot, string sembol, List<Filtre> filtreler, List<SistemSonDeger> degerler, bool andMode, bool satisModu)
        {
            if (filtreler == null || filtreler.Count == 0)
                return false;

            // Keys are SistemAdi and DegerAdi joined by an underscore, with spaces removed and
            // upper-cased, the same way criterion names are normalized below. When several entries
            // share a key, the last one wins. A null Deger becomes an empty string, which every
            // rule treats as not matched.
            var degerlerDict = degerler
                .Where(x => !string.IsNullOrEmpty(x.SistemAdi) && !string.IsNullOrEmpty(x.DegerAdi))
                .GroupBy(x => (x.SistemAdi + "_" + x.DegerAdi).Replace(" ", "").ToUpperInvariant())
                .ToDictionary(g => g.Key, g => g.LastOrDefault() != null && g.LastOrDefault().Deger != null ? g.LastOrDefault().Deger.ToString() : "");

            var sonuclar = new List<bool>();
            foreach (var filtre in filtreler)
            {
                if (string.IsNullOrWhiteSpace(filtre.Kosul)) continue;
                Dictionary<string, Dictionary<string, string>> kosul;
                try
                {
                    // Kosul maps each criterion name to an object holding Item1 and Item2 strings.
                    // A filter whose JSON fails to parse is skipped rather than counted as false.
                    kosul = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(filtre.Kosul);
                }
                catch { continue; }
                // In AND mode the filter starts true and the first failing criterion ends the
                // loop. In OR mode it starts false and the first passing criterion ends it.
                bool hepsiTrue = andMode;
                bool kosulVar = false;
                foreach (var kv in kosul)
                {
                    var kriter = kv.Key.Replace(" ", "").ToUpperInvariant();
                    var item1 = kv.Value.ContainsKey("Item1") ? kv.Value["Item1"].Trim() : "";
                    var item2 = kv.Value.ContainsKey("Item2") ? kv.Value["Item2"].Trim() : "";
                    if (string.IsNullOrEmpty(item1) && string.IsNullOrEmpty(item2)) continue;
                    bool sonuc = KosulSaglandiMi_Item(kriter, item1, item2, degerlerDict);
                    kosulVar = true;
                    if (andMode)
                    {
                        if (!sonuc) { hepsiTrue = false; break; }
                    }
                    else
                    {
                        if (sonuc) { hepsiTrue = true; break; }
                    }
                }
                // A filter with no usable criterion counts as false, even in AND mode where
                // hepsiTrue started true.
                if (!kosulVar) hepsiTrue = false;
                sonuclar.Add(hepsiTrue);
            }
            // andMode also joins the filter results. For example, results [false, true] give true
            // when andMode is false and false when it is true. If every filter was skipped, the
            // result is false.
            if (sonuclar.Count == 0) return false;
            if (satisModu)
            {
                if (!andMode)
                    return sonuclar.Any(x => x);
                return sonuclar.All(x => x);
            }
            if (!andMode)
                return sonuclar.Any(x => x);
            return sonuclar.All(x => x);
        }

        private static bool KosulSaglandiMi_Item(string kriter, string item1, string item2, Dictionary<string, string> dict)
        {
            // Item1 holds a JSON array of objects with Sistem, CizgiNo, Min and Max, and every
            // entry must pass. For example, Sistem "RSI", CizgiNo 1, Min "30" and Max "70" look up
            // SISTEMGETIR_RSI_C1, and a stored "45,5" passes because 30 <= 45.5 <= 70. An empty
            // array passes.
            if (kriter.Equals("BASIC_SISTEMGETIR", StringComparison.OrdinalIgnoreCase))
            {
                var j = item1 ?? "";
                List<object> list;
                try
                {
                    list = JsonConvert.DeserializeObject<List<object>>(j) ?? new List<object>();
                }
                catch { return false; }
                foreach (dynamic itemObj in list)
                {
                    string raw = Convert.ToString(itemObj.Sistem)?.Trim();
                    if (string.IsNullOrWhiteSpace(raw)) return false;
                    int col;
                    // A missing or non-numeric CizgiNo falls back to column 0.
                    try { col = Convert.ToInt32(itemObj.CizgiNo); } catch { col = 0; }
                    string ikey = ("SISTEMGETIR_" + raw + "_C" + col).Replace(" ", "").ToUpperInvariant();
                    if (!dict.TryGetValue(ikey, out var rawVal) || string.IsNullOrWhiteSpace(rawVal)) return false;
                    if (!TryParseFilterNumber(rawVal, out var vSis)) return false;
                    string minP = Convert.ToString(itemObj.Min);
                    // Bounds are inclusive, and a blank or unparsable Min or Max is ignored.
                    if (!string.IsNullOrWhiteSpace(minP) && TryParseFilterNumber(minP, out var minVal))
                    {
                        if (vSis < minVal) return false;
                    }
                    string maxP = Convert.ToString(itemObj.Max);
                    if (!string.IsNullOrWhiteSpace(maxP) && TryParseFilterNumber(maxP, out var maxVal))
                    {
                        if (vSis > maxVal) return false;
                    }
                }

                return true;
            }

            // Item1 is a comma list of selections matched as substrings of the stored value, so
            // selection "1" also matches a stored "12".
            if (kriter.Equals("FORMASYON_ZIGZAG5NO", StringComparison.OrdinalIgnoreCase))
            {
                if (!dict.TryGetValue("FORMASYON_ZIGZAG5NO", out var zigNo) || string.IsNullOrWhiteSpace(zigNo))
                    return false;
                var secilenNolar = (item1 ?? "").Split(',')
                    .Select(x => (x ?? "").Trim().ToUpperInvariant())
                    .Where(x => x.Length > 0)
                    .ToList();
                var no = (zigNo ?? "").Trim().ToUpperInvariant();
                return secilenNolar.Count > 0 && secilenNolar.Any(sel => no.Contains(sel));
            }

            // Uses the same substring test as above, keyed by whichever of the two criterion names
            // was given.
            if (kriter.Equals("FORMASYON_ZIGZAG3", StringComparison.OrdinalIgnoreCase)
                || kriter.Equals("FORMASYON_ZIGZAG5", StringComparison.OrdinalIgnoreCase))
            {
                if (!dict.TryGetValue(kriter, out var zigDurum) || string.IsNullOrWhiteSpace(zigDurum))
                    return false;
                var secimler = (item1 ?? "").Split(',')
                    .Select(x => (x ?? "").Trim().ToUpperInvariant())
                    .Where(x => x.Length > 0)
                    .ToList();
                var no = (zigDurum ?? "").Trim().ToUpperInvariant();
                return secimler.Count > 0 && secimler.Any(sel => no.Contains(sel));
            }

            // Unlike the other zigzag criteria, a selection must equal the stored value exactly,
            // ignoring case.
            if (kriter.Equals("FORMASYON_ZIGZAG4", StringComparison.OrdinalIgnoreCase))
            {
                if (!dict.TryGetValue(kriter, out var zigDurum) || string.IsNullOrWhiteSpace(zigDurum))
                    return false;
                var secimler = (item1 ?? "").Split(',')
                    .Select(x => (x ?? "").Trim().ToUpperInvariant())
                    .Where(x => x.Length > 0)
                    .ToList();
                var no = (zigDurum ?? "").Trim().ToUpperInvariant();
                return secimler.Count > 0 && secimler.Any(sel => string.Equals(no, sel, StringComparison.OrdinalIgnoreCase));
            }

            // This is the generic rule: Item1 and Item2 act as an inclusive minimum and maximum
            // when they are numeric.
            if (!dict.TryGetValue(kriter, out var value) || string.IsNullOrWhiteSpace(value))
                return false;
            var ok = TryParseFilterNumber(value, out var sistemDouble);
            var aciklama1Ok = TryParseFilterNumber(item1, out var aciklamaDouble);
            var aciklama2Ok = TryParseFilterNumber(item2, out var aciklama2Double);
            // When none of the three is numeric, Item1 is read as a comma list of allowed text
            // values, so a stored "UP" matches Item1 "DOWN, UP".
            if (!ok && !aciklama1Ok && !aciklama2Ok)
            {
                if (!string.IsNullOrEmpty(item1))
                {
                    var secilenOptions = item1.Split(',').Select(x => x.Trim().ToUpperInvariant()).Where(x => !string.IsNullOrEmpty(x)).ToList();
                    var gelenDeger = value.Trim().ToUpperInvariant();
                    return secilenOptions.Any(opt => string.Equals(gelenDeger, opt, StringComparison.OrdinalIgnoreCase));
                }
                return false;
            }
            if (ok)
            {
                if (aciklama1Ok && sistemDouble < aciklamaDouble) return false;
                if (aciklama2Ok && sistemDouble > aciklama2Double) return false;
            }
            // For example, value 50 with Item1 "30" and an empty Item2 passes, because only the
            // minimum applies.
            return true;
        }
    }
}
