/*
 * Decides whether an alert's filter conditions all hold against the latest system values.
 * UyarMiHazir first applies a substring check on the formasyon Zigzag5No value. It then builds a
 * lookup keyed by system and value name and walks every condition, returning false at the first
 * one that fails. TryParseFilterNumber turns stored values and bounds into decimals for the range
 * checks. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ideal.Models; // SistemSonDeger için
using Newtonsoft.Json;

namespace ideal.Services
{
    public static class FiltreEvaluator
    {
        /// <summary>
        /// Sets value to 0 and returns false for null or blank text; otherwise it stops at the
        /// first parse attempt that succeeds.
        /// </summary>
        private static bool TryParseFilterNumber(string text, out decimal value)
        {
            value = 0m;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            string t = text.Trim();

            // Parse order: current culture first, then with dots turned into commas, both without
            // group separators, then invariant with commas turned into dots, then as a double,
            // and finally the current culture with group separators ("1.234,56" under tr-TR). So
            // "1.5" and "1,5" both give 1.5 whatever the culture is.
            if (decimal.TryParse(t, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value))
                return true;
            if (decimal.TryParse(t.Replace('.', ','), NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value))
                return true;
            if (decimal.TryParse(t.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                return true;
            if (double.TryParse(t.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
            {
                value = Convert.ToDecimal(d);
                return true;
            }

            // The last attempt allows group separators, so thousands-grouped text is accepted only
            // when every stricter reading has failed.
            return decimal.TryParse(t, NumberStyles.Any, CultureInfo.CurrentCulture, out value);
        }

        /// <summary>
        /// Verilen kosullar dictionary’si ve SistemSonDeger listesine göre
        /// uyarının gösterilmeye hazır olup olmadığını son kontrol eder.
        /// Ana sınıfta yaptığımız sadeleştirilmiş tüm filtre kuralları:
        /// </summary>
        public static bool UyarMiHazir(Dictionary<string, (string degerAlt, string degerUst)> kosullar, List<SistemSonDeger> degerler)
        {
            // With no conditions there is nothing to fail, so the alert counts as ready.
            if (kosullar == null || kosullar.Count == 0)
                return true;

            // 1) Formasyon Zigzag5No
            if (kosullar.ContainsKey("formasyon_Zigzag5No"))
            {
                // The condition holds a comma-separated list; tokens are trimmed and upper-cased,
                // and blank tokens are dropped.
                var fs = kosullar["formasyon_Zigzag5No"].degerAlt.Split(',').Select(x => x.Trim().ToUpperInvariant()).Where(x => !string.IsNullOrEmpty(x)).ToList();
                var mevcut = degerler.FirstOrDefault(x => string.Equals(x.SistemAdi, "formasyon", StringComparison.OrdinalIgnoreCase) && string.Equals(x.DegerAdi, "Zigzag5No", StringComparison.OrdinalIgnoreCase))?.Deger?.ToString()?.ToUpperInvariant() ?? "";

                // Substring test: "AB, cd" passes a stored "XABY". An empty token list makes Any
                // false, so the check fails. The same key is checked again in the loop below,
                // where an exact match is required, so both tests must pass.
                if (!fs.Any(a => mevcut.Contains(a)))
                    return false;
            }

            // Keys are "SISTEMADI_DEGERADI" with spaces removed and upper-cased; "formasyon" and
            // "Zig zag3" give "FORMASYON_ZIGZAG3". For duplicate keys the last entry wins, and a
            // null Deger becomes "".
            var sozluk = degerler.Where(x => !string.IsNullOrEmpty(x.SistemAdi) && !string.IsNullOrEmpty(x.DegerAdi))
                                 .GroupBy(x => (x.SistemAdi + "_" + x.DegerAdi).Replace(" ", "").ToUpperInvariant())
                                 .ToDictionary(g => g.Key, g => g.LastOrDefault()?.Deger?.ToString() ?? "");

            // 2) Birebir kosullar
            foreach (var kv in kosullar)
            {
                // Condition keys are normalised exactly like the lookup keys so that the two can
                // match.
                string mapKey = kv.Key.Replace(" ", "").ToUpperInvariant();
                string degerAlt = kv.Value.degerAlt?.Trim() ?? "";
                string degerUst = kv.Value.degerUst?.Trim() ?? "";

                // BASIC_SISTEMGETIR (Min/Max vs)
                if (mapKey == "BASIC_SISTEMGETIR")
                {
                    string withData = degerAlt ?? "";
                    List<dynamic> list;
                    try
                    {
                        // degerAlt holds a JSON array of objects with Sistem, CizgiNo, Min and
                        // Max; malformed JSON fails the whole check.
                        list = JsonConvert.DeserializeObject<List<dynamic>>(withData) ?? new List<dynamic>();
                    }
                    catch { return false; }

                    foreach (var item in list)
                    {
                        string sistemAdi = Convert.ToString(item.Sistem);
                        int cizgiNo = 0;
                        // A missing or non-integer CizgiNo falls back to 0.
                        try { dynamic xx = item.CizgiNo; cizgiNo = Convert.ToInt32(xx); } catch { cizgiNo = 0; }

                        // Sistem "RSI" with CizgiNo 2 gives "SISTEMGETIR_RSI_C2"; a missing key
                        // fails the check.
                        string key = $"SISTEMGETIR_{sistemAdi}_C{cizgiNo}".Replace(" ", "").ToUpperInvariant();
                        if (!sozluk.TryGetValue(key, out string sistemDeger))
                            return false;

                        // An empty or non-numeric stored value fails the condition.
                        if (!TryParseFilterNumber(sistemDeger, out decimal curVal))
                            return false;

                        string minText = Convert.ToString(item.Min);
                        // A blank or unparsable Min sets no lower bound, and the comparison is
                        // inclusive.
                        if (!string.IsNullOrWhiteSpace(minText) && TryParseFilterNumber(minText, out decimal minVal))
                        {
                            if (curVal < minVal)
                                return false;
                        }

                        string maxText = Convert.ToString(item.Max);
                        // Max is treated the same way: if it is blank or unparsable there is no
                        // upper bound.
                        if (!string.IsNullOrWhiteSpace(maxText) && TryParseFilterNumber(maxText, out decimal maxVal))
                        {
                            if (curVal > maxVal)
                                return false;
                        }
                    }
                    // Skips the generic lookup below, which would otherwise need a
                    // "BASIC_SISTEMGETIR" entry in the values.
                    continue;
                }

                // FORMASYON_ZIGZAG5NO (tekil filtre fallback)
                if (string.Equals(mapKey, "FORMASYON_ZIGZAG5NO", StringComparison.OrdinalIgnoreCase))
                {
                    // Unlike the first Zigzag5No test, this one requires the whole stored value to
                    // equal one of the tokens.
                    var vals = degerAlt.Split(',').Select(x => x.Trim().ToUpperInvariant()).Where(x => !string.IsNullOrEmpty(x)).ToList();
                    string mevcutZ = degerler.FirstOrDefault(x => string.Equals(x.SistemAdi, "formasyon", StringComparison.OrdinalIgnoreCase) && string.Equals(x.DegerAdi, "Zigzag5No", StringComparison.OrdinalIgnoreCase))?.Deger?.ToString()?.ToUpperInvariant() ?? "";
                    if (vals.Any(x => mevcutZ.Equals(x, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    return false;
                }

                // FORMASYON_ZIGZAG4
                if (string.Equals(mapKey, "FORMASYON_ZIGZAG4", StringComparison.OrdinalIgnoreCase))
                {
                    // Zigzag4 uses the same exact, case-insensitive match against the
                    // comma-separated choices.
                    var vals = degerAlt.Split(',').Select(x => x.Trim().ToUpperInvariant()).Where(x => !string.IsNullOrEmpty(x)).ToList();
                    string mevcutZ = degerler.FirstOrDefault(x => string.Equals(x.SistemAdi, "formasyon", StringComparison.OrdinalIgnoreCase) && string.Equals(x.DegerAdi, "Zigzag4", StringComparison.OrdinalIgnoreCase))?.Deger?.ToString()?.ToUpperInvariant() ?? "";
                    if (vals.Any(x => mevcutZ.Equals(x, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    return false;
                }

                // 3) Birebir match kontrolü
                if (!sozluk.TryGetValue(mapKey, out string mevcutSonuc) || string.IsNullOrWhiteSpace(mevcutSonuc))
                    return false;

                // FORMASYON_ZIGZAG3 & ZIGZAG5 çok filtreli
                if (mapKey.Equals("FORMASYON_ZIGZAG3", StringComparison.OrdinalIgnoreCase) || mapKey.Equals("FORMASYON_ZIGZAG5", StringComparison.OrdinalIgnoreCase))
                {
                    // ZIGZAG3 and ZIGZAG5 use substring matching. An empty selection list accepts
                    // any value, which the lookup just above already required to be non-blank.
                    var secimler = (degerAlt ?? "").Split(',').Select(x => (x ?? "").Trim().ToUpperInvariant()).Where(x => x.Length > 0).ToList();
                    string deger = (mevcutSonuc ?? "").Trim().ToUpperInvariant();
                    if (secimler.Count > 0 && !secimler.Any(sel => deger.Contains(sel)))
                        return false;
                    continue;
                }

                // Diğer sayısal filtreler (ve fallback text filtreleri)
                if (!TryParseFilterNumber(mevcutSonuc, out decimal degerMevcut))
                {
                    // If the stored value is not numeric but the condition is, the condition is
                    // ignored; a stored "N/A" with degerAlt "30" passes.
                    if (TryParseFilterNumber(degerAlt, out _))
                        continue;

                    // An empty text condition accepts any stored value.
                    if (string.IsNullOrEmpty(degerAlt))
                        continue;

                    // Text conditions need an exact, case-insensitive match with one of the
                    // comma-separated options.
                    var opts = degerAlt.Split(',')
                                       .Select(x => x.Trim().ToUpperInvariant())
                                       .Where(x => !string.IsNullOrEmpty(x))
                                       .ToList();

                    string deger = mevcutSonuc.Trim().ToUpperInvariant();
                    if (string.IsNullOrEmpty(mevcutSonuc))
                        return false;

                    if (!opts.Any(opt => string.Equals(deger, opt, StringComparison.OrdinalIgnoreCase)))
                        return false;

                    continue;
                }

                // Min Max (Sayısal)
                if (TryParseFilterNumber(mevcutSonuc, out decimal kVal))
                {
                    // Both bounds are inclusive, and a bound that does not parse is ignored. For
                    // stored "45,5" with bounds "40" and "50", the check passes; 55 would fail on
                    // the upper bound.
                    if (TryParseFilterNumber(degerAlt, out decimal minBound))
                    {
                        if (kVal < minBound) return false;
                    }
                    if (TryParseFilterNumber(degerUst, out decimal maxBound))
                    {
                        if (kVal > maxBound) return false;
                    }
                }
            }

            // Reached only when no condition returned false.
            return true;
        }
    }
}
