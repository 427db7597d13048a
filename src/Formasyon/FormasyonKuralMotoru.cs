/*
 * Detects one chart pattern from a list of per-system indicator values and grades it with a 0–100
 * strength score. Degerlendir splits the rows by system name into case-insensitive maps, bundles
 * them with a set of pre-read values into an OrtakFormasyonDegerleri, and then tries the pattern
 * rules in a fixed priority order, returning the first one that reports Uygun. Each rule checks
 * the formation trend label and then tests Fibonacci ratios, trend-line squeezes or zigzag digit
 * strings against ranges or percentage bands. On a match, the rule calls the bullish or bearish
 * scorer, which turns the shared values into weighted items and averages them in HesaplaSkor.
 * Missing or unparsable values fall back to defaults such as -999, 999, 0 or an empty string, and
 * these defaults feed the range checks and sub-scores like any other value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ideal.Models;


namespace ideal.Formasyon
{
    /// <summary>
    /// Every member is static and works only on its arguments and locals; there are no static
    /// fields, so calls to Degerlendir share no state.
    /// </summary>
    public static class FormasyonKuralMotoru
    {
        /// <summary>
        /// Collects the DegerAdi→Deger pairs of the rows whose SistemAdi matches sistemAdi,
        /// ignoring case, into a case-insensitive map. Null or empty input, or a blank system name,
        /// yields an empty map rather than null. The getters therefore receive a usable map from
        /// here in every case.
        /// </summary>
        private static Dictionary<string, object> BuildSystemMap(List<SistemSonDeger> veriler, string sistemAdi)
        {
            // OrdinalIgnoreCase lets later lookups such as "Zigzag5No" find a key stored as
            // "zigzag5no".
            var map = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            if (veriler == null || veriler.Count == 0 || string.IsNullOrWhiteSpace(sistemAdi))
                return map;

            // Rows with a blank DegerAdi are skipped. A null key would make the dictionary indexer
            // throw, and a blank key could never be requested, because every getter rejects blank
            // keys.
            foreach (var x in veriler.Where(x =>
                string.Equals(x.SistemAdi, sistemAdi, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(x.DegerAdi)))
            {
                // The indexer is used instead of Add, so a repeated DegerAdi overwrites the
                // earlier value instead of throwing. The row later in veriler wins.
                map[x.DegerAdi] = x.Deger;
            }

            return map;
        }

        /// <summary>
        /// Returns the stored value as text. It returns varsayilan when the map is null, when the
        /// key is blank or absent, or when the key maps to null.
        /// </summary>
        private static string GetMapString(Dictionary<string, object> map, string key, string varsayilan = "")
        {
            if (map == null || string.IsNullOrWhiteSpace(key))
                return varsayilan;

            if (!map.TryGetValue(key, out var value) || value == null)
                return varsayilan;

            // Convert.ToString formats numbers with the current culture, so a boxed double may
            // come back with a comma decimal separator. The ?? covers a conversion that yields
            // null.
            return Convert.ToString(value) ?? varsayilan;
        }

        /// <summary>
        /// Reads a value as float. Boxed numbers are converted directly and anything else goes
        /// through text. Example: the string "12,5" becomes "12.5" and parses to 12.5f, while "abc"
        /// falls back to varsayilan.
        /// </summary>
        private static float GetMapFloat(Dictionary<string, object> map, string key, float varsayilan = 0f)
        {
            if (map == null || string.IsNullOrWhiteSpace(key))
                return varsayilan;

            if (!map.TryGetValue(key, out var value) || value == null)
                return varsayilan;

            try
            {
                // Type patterns match the exact boxed type. A short or a byte, for instance, is
                // not caught here and takes the text path below.
                switch (value)
                {
                    case float f: return f;
                    // Narrowing casts: a double beyond float range becomes infinity, and a decimal
                    // keeps only about seven significant digits.
                    case double d: return (float)d;
                    case decimal m: return (float)m;
                    case int i: return i;
                    case long l: return l;
                }

                string raw = Convert.ToString(value);
                if (string.IsNullOrWhiteSpace(raw))
                    return varsayilan;

                // Commas become dots, so "1,5" and "1.5" both parse under the invariant culture.
                // Text that already uses thousands separators, such as "1.234,5", turns into
                // "1.234.5" and fails to parse, which returns varsayilan.
                raw = raw.Replace(',', '.');

                // NumberStyles.Any also accepts leading or trailing signs, whitespace, exponents
                // and the invariant currency symbol.
                return float.TryParse(
                    raw,
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out float result
                ) ? result : varsayilan;
            }
            catch
            {
                // Any exception thrown during conversion is swallowed, and the default is returned
                // instead.
                return varsayilan;
            }
        }

        /// <summary>
        /// Reads a value as int and truncates any fraction toward zero. Example: "7,9" becomes
        /// "7.9", which int.TryParse rejects; double.TryParse then gives 7.9, and the cast yields
        /// 7.
        /// </summary>
        private static int GetMapInt(Dictionary<string, object> map, string key, int varsayilan = 0)
        {
            if (map == null || string.IsNullOrWhiteSpace(key))
                return varsayilan;

            if (!map.TryGetValue(key, out var value) || value == null)
                return varsayilan;

            try
            {
                switch (value)
                {
                    case int i: return i;
                    // Casts from float, double and decimal drop the fraction. A decimal outside
                    // the int range throws OverflowException, which the catch below turns into
                    // varsayilan.
                    case long l: return (int)l;
                    case float f: return (int)f;
                    case double d: return (int)d;
                    case decimal m: return (int)m;
                }

                string raw = Convert.ToString(value);
                if (string.IsNullOrWhiteSpace(raw))
                    return varsayilan;

                raw = raw.Replace(',', '.');

                // Whole-number text is tried as int first. NumberStyles.Any includes
                // AllowDecimalPoint, so "12.0" is accepted here as 12, while "12.5" is rejected
                // and falls through to the double attempt.
                if (int.TryParse(
                    raw,
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out int intResult))
                {
                    return intResult;
                }

                // Fallback for text with a non-zero fraction, such as "7.9".
                if (double.TryParse(
                    raw,
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out double dblResult))
                {
                    // The cast truncates toward zero, so -7.9 becomes -7, not -8.
                    return (int)dblResult;
                }

                return varsayilan;
            }
            catch
            {
                return varsayilan;
            }
        }

        /// <summary>
        /// Bundle handed to every rule and scorer. It holds the seven per-system maps built once in
        /// OrtakDegerleriOku, a set of values extracted from them up front, and typed accessors for
        /// reading any other key on demand. The rules read Fibonacci and trend-line keys through
        /// the accessors, and the scorers mostly use the pre-read properties.
        /// </summary>
        private sealed class OrtakFormasyonDegerleri
        {
            /// <summary>
            /// Each map starts as an empty case-insensitive dictionary, so the accessors return
            /// defaults instead of failing on an instance whose maps were never replaced.
            /// </summary>
            public Dictionary<string, object> Formasyon { get; set; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, object> ZigZag { get; set; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, object> Fibonacci { get; set; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, object> Rsi { get; set; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, object> TrendCizgisi { get; set; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, object> Ftrend { get; set; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, object> TrendYon { get; set; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Pre-read values. For each property that OrtakDegerleriOku assigns, a missing key
            /// leaves the default given there: empty text, 0, or 999 for the distance percentages.
            /// </summary>
            public string zigzag4 { get; set; }
            public string zigzag5 { get; set; }
            public string zigzag5No { get; set; }
            public string formasyonTrendi { get; set; }
            /// <summary>
            /// Percentage distance to formation confirmation, 999 when absent. Its sign decides
            /// between -1 and the positive bands in FormasyonOnayveGriNoktayaUzaklik*, and its
            /// absolute value enters the risk-penalty test.
            /// </summary>
            public float onayaUzaklik { get; set; }
            public string t2t1Konum { get; set; }
            public string t3t1Konum { get; set; }
            public string d2d1Konum { get; set; }
            public string d3d1Konum { get; set; }
            public float t2t1Uzaklik { get; set; }
            /// <summary>
            /// Remaining percentage to the first target, 999 when absent. With that default,
            /// HedefSkoruBoga returns 1 and HedefSkoruAyi returns -100.
            /// </summary>
            public float hedef1Kalan { get; set; }
            public float hedef1Sonfiyat { get; set; }
            public string griNoktaFiyatDurum { get; set; }
            public string griEgim { get; set; }
            public float griEgimSayac { get; set; }
            public string trendYonNedir { get; set; }
            public float trendYonCizgi { get; set; }
            public int trendyonKacbar { get; set; }

            /// <summary>
            /// Each group of three accessors reads one system's map as a string, a float or an int,
            /// with the same fallbacks as the outer GetMap* helpers.
            /// </summary>
            public string FormasyonStr(string key, string varsayilan = "") => GetAsString(Formasyon, key, varsayilan);
            public float FormasyonFloat(string key, float varsayilan = 0f) => GetAsFloat(Formasyon, key, varsayilan);
            public int FormasyonInt(string key, int varsayilan = 0) => GetAsInt(Formasyon, key, varsayilan);

            public string ZigZagStr(string key, string varsayilan = "") => GetAsString(ZigZag, key, varsayilan);
            public float ZigZagFloat(string key, float varsayilan = 0f) => GetAsFloat(ZigZag, key, varsayilan);
            public int ZigZagInt(string key, int varsayilan = 0) => GetAsInt(ZigZag, key, varsayilan);

            public string FibonacciStr(string key, string varsayilan = "") => GetAsString(Fibonacci, key, varsayilan);
            public float FibonacciFloat(string key, float varsayilan = 0f) => GetAsFloat(Fibonacci, key, varsayilan);
            public int FibonacciInt(string key, int varsayilan = 0) => GetAsInt(Fibonacci, key, varsayilan);

            public string RsiStr(string key, string varsayilan = "") => GetAsString(Rsi, key, varsayilan);
            public float RsiFloat(string key, float varsayilan = 0f) => GetAsFloat(Rsi, key, varsayilan);
            public int RsiInt(string key, int varsayilan = 0) => GetAsInt(Rsi, key, varsayilan);

            public string TrendCizgisiStr(string key, string varsayilan = "") => GetAsString(TrendCizgisi, key, varsayilan);
            public float TrendCizgisiFloat(string key, float varsayilan = 0f) => GetAsFloat(TrendCizgisi, key, varsayilan);
            public int TrendCizgisiInt(string key, int varsayilan = 0) => GetAsInt(TrendCizgisi, key, varsayilan);

            public string FtrendStr(string key, string varsayilan = "") => GetAsString(Ftrend, key, varsayilan);
            public float FtrendFloat(string key, float varsayilan = 0f) => GetAsFloat(Ftrend, key, varsayilan);
            public int FtrendInt(string key, int varsayilan = 0) => GetAsInt(Ftrend, key, varsayilan);

            public string TrendYonStr(string key, string varsayilan = "") => GetAsString(TrendYon, key, varsayilan);
            public float TrendYonFloat(string key, float varsayilan = 0f) => GetAsFloat(TrendYon, key, varsayilan);
            public int TrendYonInt(string key, int varsayilan = 0) => GetAsInt(TrendYon, key, varsayilan);

            /// <summary>
            /// These are private copies of the outer GetMapString, GetMapFloat and GetMapInt logic.
            /// A change to the conversion rules has to be made in both places, or pre-read values
            /// and on-demand values will disagree for the same key.
            /// </summary>
            private static string GetAsString(Dictionary<string, object> map, string key, string varsayilan)
            {
                if (map == null || string.IsNullOrWhiteSpace(key))
                    return varsayilan;

                if (!map.TryGetValue(key, out var value) || value == null)
                    return varsayilan;

                return Convert.ToString(value) ?? varsayilan;
            }

            private static float GetAsFloat(Dictionary<string, object> map, string key, float varsayilan)
            {
                if (map == null || string.IsNullOrWhiteSpace(key))
                    return varsayilan;

                if (!map.TryGetValue(key, out var value) || value == null)
                    return varsayilan;

                try
                {
                    switch (value)
                    {
                        case float f: return f;
                        case double d: return (float)d;
                        case decimal m: return (float)m;
                        case int i: return i;
                        case long l: return l;
                    }

                    string raw = Convert.ToString(value);
                    if (string.IsNullOrWhiteSpace(raw))
                        return varsayilan;

                    // Same comma-to-dot normalisation as GetMapFloat, so "3,2" and "3.2" read
                    // alike.
                    raw = raw.Replace(',', '.');

                    return float.TryParse(
                        raw,
                        NumberStyles.Any,
                        CultureInfo.InvariantCulture,
                        out float result
                    ) ? result : varsayilan;
                }
                catch
                {
                    return varsayilan;
                }
            }

            private static int GetAsInt(Dictionary<string, object> map, string key, int varsayilan)
            {
                if (map == null || string.IsNullOrWhiteSpace(key))
                    return varsayilan;

                if (!map.TryGetValue(key, out var value) || value == null)
                    return varsayilan;

                try
                {
                    switch (value)
                    {
                        case int i: return i;
                        case long l: return (int)l;
                        case float f: return (int)f;
                        case double d: return (int)d;
                        case decimal m: return (int)m;
                    }

                    string raw = Convert.ToString(value);
                    if (string.IsNullOrWhiteSpace(raw))
                        return varsayilan;

                    // Same normalisation as GetMapInt: int parsing first, then double with
                    // truncation.
                    raw = raw.Replace(',', '.');

                    if (int.TryParse(
                        raw,
                        NumberStyles.Any,
                        CultureInfo.InvariantCulture,
                        out int intResult))
                    {
                        return intResult;
                    }

                    if (double.TryParse(
                        raw,
                        NumberStyles.Any,
                        CultureInfo.InvariantCulture,
                        out double dblResult))
                    {
                        return (int)dblResult;
                    }

                    return varsayilan;
                }
                catch
                {
                    return varsayilan;
                }
            }
        }

        /// <summary>
        /// Builds one map per system name and extracts the values the scorers use most. The
        /// defaults shape the scoring when keys are missing. An absent onay distance of 999 scores
        /// -1 on the bullish side and .05 on the bearish side. An absent trend-line value reads as
        /// 0.
        /// </summary>
        private static OrtakFormasyonDegerleri OrtakDegerleriOku(List<SistemSonDeger> veriler)
        {
            // System names are matched ignoring case only. "trendçizgisi" contains non-ASCII
            // letters and must otherwise match the producing side's spelling exactly.
            var formasyonMap = BuildSystemMap(veriler, "formasyon");
            var zigzagMap = BuildSystemMap(veriler, "ZigZag");
            var fibonacciMap = BuildSystemMap(veriler, "fibonacci");
            var rsiMap = BuildSystemMap(veriler, "RSI");
            var trendMap = BuildSystemMap(veriler, "trendçizgisi");
            var ftrendMap = BuildSystemMap(veriler, "ftrend");
            var trendyonMap = BuildSystemMap(veriler, "trendyon");

            var o = new OrtakFormasyonDegerleri
            {
                Formasyon = formasyonMap,
                ZigZag = zigzagMap,
                Fibonacci = fibonacciMap,
                Rsi = rsiMap,
                TrendCizgisi = trendMap,
                Ftrend = ftrendMap,
                TrendYon = trendyonMap,

                zigzag4 = GetMapString(formasyonMap, "Zigzag4", ""),
                zigzag5 = GetMapString(formasyonMap, "Zigzag5", ""),
                zigzag5No = GetMapString(formasyonMap, "Zigzag5No", ""),
                formasyonTrendi = GetMapString(formasyonMap, "FormasyonTrendi", ""),
                onayaUzaklik = GetMapFloat(formasyonMap, "FormasyonOnayaUzaklik%", 999),

                t2t1Konum = GetMapString(trendMap, "T2T1Konum", ""),
                t2t1Uzaklik = GetMapFloat(trendMap, "T2T1UzaklikYuzde", 0),

                hedef1Kalan = GetMapFloat(zigzagMap, "Hedef1Kalan%", 999),
                hedef1Sonfiyat = GetMapFloat(zigzagMap, "Hedef1SonFiyatUzaklik%", 999),

                griNoktaFiyatDurum = GetMapString(ftrendMap, "GriNoktaFiyatDurum", ""),
                griEgim = GetMapString(ftrendMap, "GriNoktaEgim", ""),
                griEgimSayac = GetMapFloat(ftrendMap, "GriNoktaEgimSayac", 0),

                trendYonNedir = GetMapString(trendyonMap, "TrendYonNedir", ""),
                trendYonCizgi = GetMapFloat(trendyonMap, "Cizgi", 0),
                trendyonKacbar = GetMapInt(trendyonMap, "YonKacBar", 0)
            };


            return o;
        }

        /// <summary>
        /// Returns the first pattern whose rule reports Uygun, or null when the input is empty or
        /// no rule matches. Because the first hit wins, the order of the calls below is a priority
        /// list, and moving a line changes which pattern is reported for data that fits several.
        /// Each rule returns either null or a result, so the null-conditional test handles both
        /// outcomes.
        /// </summary>
        public static FormasyonKuralSonuc Degerlendir(List<SistemSonDeger> veriler)
        {
            if (veriler == null || veriler.Count == 0)
                return null;

            // The maps are built once here and shared by every rule, so veriler is scanned only
            // seven times, once per system name.
            var o = OrtakDegerleriOku(veriler);

            FormasyonKuralSonuc sonuc;

            // TOBO is tried first, so its shapes take precedence over every other pattern.
            sonuc = TOBO(o);      if (sonuc?.Uygun == true) return sonuc;
            sonuc = FINCANKULP(o);if (sonuc?.Uygun == true) return sonuc;
            sonuc = AltTobo(o);   if (sonuc?.Uygun == true) return sonuc;
            sonuc = Qm(o);        if (sonuc?.Uygun == true) return sonuc;
            sonuc = FLAMA(o);     if (sonuc?.Uygun == true) return sonuc;
            sonuc = SimetrikUcgen(o); if (sonuc?.Uygun == true) return sonuc;
            sonuc = KAMA(o);      if (sonuc?.Uygun == true) return sonuc;
            sonuc = IKILITEPEDIP(o);   if (sonuc?.Uygun == true) return sonuc;
            // From Butterfly onward, the rules use percentage tolerance bands around target ratios
            // instead of fixed min–max ranges.
            sonuc = Butterfly(o); if (sonuc?.Uygun == true) return sonuc;
            sonuc = Gartley(o);   if (sonuc?.Uygun == true) return sonuc;
            sonuc = BAT(o);       if (sonuc?.Uygun == true) return sonuc;
            sonuc = CRAB(o);      if (sonuc?.Uygun == true) return sonuc;
            sonuc = DeepCRAB(o);  if (sonuc?.Uygun == true) return sonuc;
            sonuc = SHARK(o);     if (sonuc?.Uygun == true) return sonuc;
            sonuc = CYPHER(o);    if (sonuc?.Uygun == true) return sonuc;
            sonuc = ABCD(o);      if (sonuc?.Uygun == true) return sonuc;

            return null;
        }
        /// <summary>
        /// Matches when the formation trend is BOĞA or AYI and that side's two Fibonacci
        /// retracements lie in 78–99 and 10–44, both inclusive. Example: bullish with B = 85 and C
        /// = 30 matches, while B = 77.9 fails. The -999 default for a missing key fails both
        /// ranges.
        /// </summary>
        private static FormasyonKuralSonuc FINCANKULP(OrtakFormasyonDegerleri o)
        {
            if (o == null) return null;

            string trend = o.formasyonTrendi;

            // A trend label that Esittir does not equate to AYI or BOĞA ends the rule with null
            // before any ratio is read.
            bool ayiFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "AYI");
            bool bogaFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "BOĞA");

            if (!ayiFormasyon && !bogaFormasyon)
                return null;

            float Boga_T2D2_T1_Fibo_B = o.FibonacciFloat("BoğaT2D2(T1)Fibo-B", -999);
            float Boga_D2T1_D1_Fibo_C = o.FibonacciFloat("BoğaD2T1(D1)Fibo-C", -999);
            float Ayi_T2D1_T1_Fibo_C = o.FibonacciFloat("AyıT2D1(T1)Fibo-C", -999);
            float Ayi_D2T2_D1_Fibo_B = o.FibonacciFloat("AyıD2T2(D1)Fibo-B", -999);

            bool boga =
                   bogaFormasyon &&
                   Aralikta(Boga_T2D2_T1_Fibo_B, 78, 99) &&
                   Aralikta(Boga_D2T1_D1_Fibo_C, 10, 44);

            bool ayi =
                   ayiFormasyon &&
                      Aralikta(Ayi_D2T2_D1_Fibo_B, 78, 99) &&
                      Aralikta(Ayi_T2D1_T1_Fibo_C, 10, 44);

            if (!ayi && !boga)
                return null;


            // Past the check above, exactly the side that matched is scored. The trailing 0 is
            // only the fallback of the conditional.
            int skor = boga ? BogaSkoruHesapla(o)
             : ayi ? AyiSkoruHesapla(o)
              : 0;

            // Yonu follows the formation trend flag, and IcGucPuani carries the 0–100 score from
            // the scorer.
            return new FormasyonKuralSonuc
            {
                Uygun = true,
                Tip = FormasyonTipi.FincanKulp,
                FormasyonAdi = "Fincan Kulp",
                Yonu = bogaFormasyon ? "BOĞA" :
                      ayiFormasyon ? "AYI" : "",
                IcGucPuani = skor
            };
        }
        /// <summary>
        /// A bullish match needs either a flat (Eşit) D2D1 slope with B at 0–78, or a flat T2T1
        /// slope with the T2T1/D2D1 squeeze at 55–100. The bearish side swaps which slope goes with
        /// which test. &amp;&amp; binds tighter than ||, so each pair forms one alternative.
        /// </summary>
        private static FormasyonKuralSonuc IKILITEPEDIP(OrtakFormasyonDegerleri o)
        {
            if (o == null) return null;

            string trend = o.formasyonTrendi;

            bool ayiFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "AYI");
            bool bogaFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "BOĞA");

            if (!ayiFormasyon && !bogaFormasyon)
                return null;

            // Slope labels default to empty text, which never equals Eşit, so a missing slope
            // disables its alternative.
            string t2t1 = o.TrendCizgisiStr("T2T1Egim", "");
            string d2d1 = o.TrendCizgisiStr("D2D1Egim", "");

            float Boga_T2D2_T1_Fibo_B = o.FibonacciFloat("BoğaT2D2(T1)Fibo-B", -999);
            float Ayi_D2T2_D1_Fibo_B = o.FibonacciFloat("AyıD2T2(D1)Fibo-B", -999);
            // The squeeze defaults to -999 and so fails the 55–100 range when absent.
            float t2t1SikismaYuzde = o.TrendCizgisiFloat("T2T1D2D1Sıkısma%", -999);

            bool boga =
                   bogaFormasyon &&
                   (
                        string.Equals(d2d1, "Eşit", StringComparison.OrdinalIgnoreCase) &&
                        Aralikta(Boga_T2D2_T1_Fibo_B, 0, 78)
                        ||
                        string.Equals(t2t1, "Eşit", StringComparison.OrdinalIgnoreCase) &&
                        Aralikta(t2t1SikismaYuzde, 55, 100)
                    );

            bool ayi =
                   ayiFormasyon &&
                   (
                        string.Equals(t2t1, "Eşit", StringComparison.OrdinalIgnoreCase) &&
                        Aralikta(Ayi_D2T2_D1_Fibo_B, 0, 78)
                        ||
                        string.Equals(d2d1, "Eşit", StringComparison.OrdinalIgnoreCase) &&
                        Aralikta(t2t1SikismaYuzde, 55, 100)
                    );

            if (!ayi && !boga)
                return null;


            int skor = boga ? BogaSkoruHesapla(o)
             : ayi ? AyiSkoruHesapla(o)
              : 0;

            return new FormasyonKuralSonuc
            {
                Uygun = true,
                Tip = FormasyonTipi.IkiliTepeDip,
                FormasyonAdi = "ikili Tepe-Dip",
                Yonu = bogaFormasyon ? "BOĞA" :
                      ayiFormasyon ? "AYI" : "",
                IcGucPuani = skor
            };
        }
        /// <summary>
        /// Requires Zigzag3 to carry the matching SİMETRİK ÜÇGEN label for the trend side, and the
        /// A-leg ratio to lie within 0–49 inclusive.
        /// </summary>
        private static FormasyonKuralSonuc FLAMA(OrtakFormasyonDegerleri o)
        {
            if (o == null) return null;

            string trend = o.formasyonTrendi;

            bool ayiFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "AYI");
            bool bogaFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "BOĞA");

            if (!ayiFormasyon && !bogaFormasyon)
                return null;

            // Zigzag3 is read on demand from the formasyon map rather than taken from a pre-read
            // property.
            string Zigzag3 = o.FormasyonStr("Zigzag3", "");
            float Boga_D3T2_D2_Fibo_A = o.FibonacciFloat("BoğaD3T2(D2)Fibo-A", -999);
            float Ayi_T3D2_T2_Fibo_A = o.FibonacciFloat("AyıT3D2(T2)Fibo-A", -999);

            bool boga =
                   bogaFormasyon &&
                   string.Equals(Zigzag3, "BOĞA SİMETRİK ÜÇGEN", StringComparison.OrdinalIgnoreCase) &&
                   Aralikta(Boga_D3T2_D2_Fibo_A, 0, 49)
                   ;

            bool ayi =
                   ayiFormasyon &&
                   string.Equals(Zigzag3, "AYI SİMETRİK ÜÇGEN", StringComparison.OrdinalIgnoreCase) &&
                   Aralikta(Ayi_T3D2_T2_Fibo_A, 0, 49)
                   ;

            if (!ayi && !boga)
                return null;

            int skor = boga ? BogaSkoruHesapla(o)
             : ayi ? AyiSkoruHesapla(o)
              : 0;

            return new FormasyonKuralSonuc
            {
                Uygun = true,
                Tip = FormasyonTipi.Flama,
                FormasyonAdi = "FLAMA",
                Yonu = bogaFormasyon ? "BOĞA" :
                      ayiFormasyon ? "AYI" : "",
                IcGucPuani = skor
            };
        }
        /// <summary>
        /// Bullish needs Zigzag5No shaped like A2111AA, X at 44–99 and A at 101–362. Bearish uses
        /// A2122AA with the mirrored keys. The pattern name becomes OBO on the bearish side, while
        /// Tip stays TOBO.
        /// </summary>
        private static FormasyonKuralSonuc TOBO(OrtakFormasyonDegerleri o)
        {
            if (o == null) return null;

            string trend = o.formasyonTrendi;

            bool ayiFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "AYI");
            bool bogaFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "BOĞA");

            if (!ayiFormasyon && !bogaFormasyon)
                return null;

            string Zigzag5No = o.FormasyonStr("Zigzag5No", "");
            float Boga_T3D3_T2_Fibo_X = o.FibonacciFloat("BoğaT3D3(T2)Fibo-X", -999);
            float Boga_D3T2_D2_Fibo_A = o.FibonacciFloat("BoğaD3T2(D2)Fibo-A", -999);
            float Ayi_D3T3_D2_Fibo_X = o.FibonacciFloat("AyıD3T3(D2)Fibo-X", -999);
            float Ayi_T3D2_T2_Fibo_A = o.FibonacciFloat("AyıT3D2(T2)Fibo-A", -999);

            // Example: "3211132" fits A2111AA, because A accepts 1, 2 or 3 and the fixed digits
            // match. "1211212" fails at the fifth character, where the pattern needs 1 and the
            // value has 2.
            bool boga = bogaFormasyon
                       && CheckPattern(Zigzag5No, "A2111AA")
                        && Aralikta(Boga_T3D3_T2_Fibo_X, 44, 99)
                        && Aralikta(Boga_D3T2_D2_Fibo_A, 101, 362)
                        ;

            bool ayi = ayiFormasyon
                      && CheckPattern(Zigzag5No, "A2122AA")
                      && Aralikta(Ayi_D3T3_D2_Fibo_X, 44, 99)
                      && Aralikta(Ayi_T3D2_T2_Fibo_A, 101, 362)
                      ;
            if (!ayi && !boga)
                return null;


            int skor = boga ? BogaSkoruHesapla(o)
             : ayi ? AyiSkoruHesapla(o)
              : 0;



            return new FormasyonKuralSonuc
            {
                Uygun = true,
                Tip = FormasyonTipi.TOBO,
                FormasyonAdi = bogaFormasyon ? "TOBO" :
                       ayiFormasyon ? "OBO" : "",
                Yonu = bogaFormasyon ? "BOĞA" :
                      ayiFormasyon ? "AYI" : "",
                IcGucPuani = skor
            };
        }
        /// <summary>
        /// Both sides require the exact string 1211212 and an X ratio of 100–267. Only the trend
        /// flag and the key read for X differ. This rule runs after TOBO and FINCANKULP.
        /// </summary>
        private static FormasyonKuralSonuc AltTobo(OrtakFormasyonDegerleri o)
        {
            if (o == null) return null;

            string trend = o.formasyonTrendi;

            bool ayiFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "AYI");
            bool bogaFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "BOĞA");

            if (!ayiFormasyon && !bogaFormasyon)
                return null;

            string Zigzag5No = o.FormasyonStr("Zigzag5No", "");
            float Boga_T3D3_T2_Fibo_X = o.FibonacciFloat("BoğaT3D3(T2)Fibo-X", -999);
            float Ayi_D3T3_D2_Fibo_X = o.FibonacciFloat("AyıD3T3(D2)Fibo-X", -999);

            // Plain string equality is used here instead of CheckPattern, so no wildcard positions
            // apply.
            bool boga =
                   bogaFormasyon &&
                   string.Equals(Zigzag5No, "1211212", StringComparison.OrdinalIgnoreCase) &&
                   Aralikta(Boga_T3D3_T2_Fibo_X, 100, 267);

            bool ayi =
                   ayiFormasyon &&
                   string.Equals(Zigzag5No, "1211212", StringComparison.OrdinalIgnoreCase) &&
                   Aralikta(Ayi_D3T3_D2_Fibo_X, 100, 267);

            if (!ayi && !boga)
                return null;

            int skor = boga ? BogaSkoruHesapla(o)
             : ayi ? AyiSkoruHesapla(o)
              : 0;

            return new FormasyonKuralSonuc
            {
                Uygun = true,
                Tip = FormasyonTipi.AlternatifTobo,
                FormasyonAdi = bogaFormasyon ? "ALT TOBO" :
                       ayiFormasyon ? "ALT OBO" : "",
                Yonu = bogaFormasyon ? "BOĞA" :
                      ayiFormasyon ? "AYI" : "",
                IcGucPuani = skor
            };
        }
        /// <summary>
        /// Bullish needs the pattern A2211AA and B at 101–267. Bearish needs A1122AA and the
        /// bearish B key in the same range.
        /// </summary>
        private static FormasyonKuralSonuc Qm(OrtakFormasyonDegerleri o)
        {
            if (o == null) return null;

            string trend = o.formasyonTrendi;

            bool ayiFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "AYI");
            bool bogaFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "BOĞA");

            if (!ayiFormasyon && !bogaFormasyon)
                return null;

            string Zigzag5No = o.FormasyonStr("Zigzag5No", "");
            float Boga_T2D2_T1_Fibo_B = o.FibonacciFloat("BoğaT2D2(T1)Fibo-B", -999);
            float Ayi_D2T2_D1_Fibo_B = o.FibonacciFloat("AyıD2T2(D1)Fibo-B", -999);

            bool boga =
                   bogaFormasyon &&
                   CheckPattern(Zigzag5No, "A2211AA") &&
                   Aralikta(Boga_T2D2_T1_Fibo_B, 101, 267);

            bool ayi =
                   ayiFormasyon &&
                   CheckPattern(Zigzag5No, "A1122AA") &&
                   Aralikta(Ayi_D2T2_D1_Fibo_B, 101, 267);

            if (!ayi && !boga)
                return null;


            int skor = boga ? BogaSkoruHesapla(o)
             : ayi ? AyiSkoruHesapla(o)
              : 0;

            return new FormasyonKuralSonuc
            {
                Uygun = true,
                Tip = FormasyonTipi.Qm,
                FormasyonAdi = "QM",
                Yonu = bogaFormasyon ? "BOĞA" :
                      ayiFormasyon ? "AYI" : "",
                IcGucPuani = skor
            };
        }
        /// <summary>
        /// Both sides use the same Zigzag5No of 1212112 and the same squeeze thresholds: T3T1/D3D1
        /// at 50–100 and T2T1/D2D1 at 55–100. The trend flag alone decides which scorer runs.
        /// </summary>
        private static FormasyonKuralSonuc SimetrikUcgen(OrtakFormasyonDegerleri o)
        {
            if (o == null) return null;

            string trend = o.formasyonTrendi;

            bool ayiFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "AYI");
            bool bogaFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "BOĞA");

            if (!ayiFormasyon && !bogaFormasyon)
                return null;

            string Zigzag5No = o.FormasyonStr("Zigzag5No", "");
            float Boga_T3T1_D3D1_Sikisma = o.TrendCizgisiFloat("T3T1D3D1Sıkısma%", -999);
            float Boga_T2T1_D2D1_Sikisma = o.TrendCizgisiFloat("T2T1D2D1Sıkısma%", -999);

            bool boga =
                   bogaFormasyon &&
                   string.Equals(Zigzag5No, "1212112", StringComparison.OrdinalIgnoreCase) &&
                   Aralikta(Boga_T3T1_D3D1_Sikisma, 50, 100) &&
                   Aralikta(Boga_T2T1_D2D1_Sikisma, 55, 100);

            bool ayi =
                   ayiFormasyon &&
                   string.Equals(Zigzag5No, "1212112", StringComparison.OrdinalIgnoreCase) &&
                   Aralikta(Boga_T3T1_D3D1_Sikisma, 50, 100) &&
                   Aralikta(Boga_T2T1_D2D1_Sikisma, 55, 100);

            if (!ayi && !boga)
                return null;

            int skor = boga ? BogaSkoruHesapla(o)
                 : ayi ? AyiSkoruHesapla(o)
                  : 0;

            // HesaplaSkor only returns values from 0 to 100, so skor >= 0 holds for every match
            // that reaches this point.
            return new FormasyonKuralSonuc
            {
                Uygun = skor >= 0,
                Tip = FormasyonTipi.SimetrikUcgen,
                FormasyonAdi = "SİMETRİK ÜÇGEN",
                Yonu = bogaFormasyon ? "BOĞA" :
                      ayiFormasyon ? "AYI" : "",
                IcGucPuani = skor,
            };
        }
        /// <summary>
        /// Bullish needs all ones (1111111) and bearish all twos (2222222), with squeeze floors of
        /// 60 and 70, which are stricter than SimetrikUcgen's 50 and 55.
        /// </summary>
        private static FormasyonKuralSonuc KAMA(OrtakFormasyonDegerleri o)
        {
            if (o == null) return null;

            string trend = o.formasyonTrendi;

            bool ayiFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "AYI");
            bool bogaFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "BOĞA");

            if (!ayiFormasyon && !bogaFormasyon)
                return null;


            string Zigzag5No = o.FormasyonStr("Zigzag5No", "");
            float Boga_T3T1_D3D1_Sikisma = o.TrendCizgisiFloat("T3T1D3D1Sıkısma%", -999);
            float Boga_T2T1_D2D1_Sikisma = o.TrendCizgisiFloat("T2T1D2D1Sıkısma%", -999);

            bool boga =
                   bogaFormasyon &&
                   string.Equals(Zigzag5No, "1111111", StringComparison.OrdinalIgnoreCase) &&
                   Aralikta(Boga_T3T1_D3D1_Sikisma, 60, 100) &&
                   Aralikta(Boga_T2T1_D2D1_Sikisma, 70, 100);

            bool ayi =
                   ayiFormasyon &&
                   string.Equals(Zigzag5No, "2222222", StringComparison.OrdinalIgnoreCase) &&
                   Aralikta(Boga_T3T1_D3D1_Sikisma, 60, 100) &&
                   Aralikta(Boga_T2T1_D2D1_Sikisma, 70, 100);

            if (!ayi && !boga)
                return null;

            int skor = boga ? BogaSkoruHesapla(o)
             : ayi ? AyiSkoruHesapla(o)
              : 0;

            return new FormasyonKuralSonuc
            {
                Uygun = true,
                Tip = FormasyonTipi.Kama,
                FormasyonAdi = "KAMA",
                Yonu = bogaFormasyon ? "BOĞA" :
                      ayiFormasyon ? "AYI" : "",
                IcGucPuani = skor
            };
        }
        /// <summary>
        /// Each ratio must lie within ±sikisma percent of at least one target value. Example: with
        /// sikisma 8, the target 127 accepts 116.84–137.16. The bullish B test passes 5 instead of
        /// sikisma, so its 78.6 target accepts only 74.67–82.53.
        /// </summary>
        private static FormasyonKuralSonuc Butterfly(OrtakFormasyonDegerleri o)
        {
            if (o == null) return null;

            string trend = o.formasyonTrendi;

            bool ayiFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "AYI");
            bool bogaFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "BOĞA");

            if (!ayiFormasyon && !bogaFormasyon)
                return null;

            // The tolerance is a percentage of each target, not an absolute width, so bands widen
            // with the target: ±8 at 100, ±28.96 at 362.
            float sikisma = 8.0f;
            float Ayi_T3D2_T1_Fibo_0XC = o.FibonacciFloat("AyıT3D2(T1)Fibo-0XC", -999);
            float Ayi_T2D1_T1_Fibo_C = o.FibonacciFloat("AyıT2D1(T1)Fibo-C", -999);
            float Ayi_D2T2_D1_Fibo_B = o.FibonacciFloat("AyıD2T2(D1)Fibo-B", -999);
            float Ayi_T3D2_T2_Fibo_A = o.FibonacciFloat("AyıT3D2(T2)Fibo-A", -999);
            float Boga_D3T2_D1_Fibo_0XC = o.FibonacciFloat("BoğaD3T2(D1)Fibo-0XC", -999);
            float Boga_D2T1_D1_Fibo_C = o.FibonacciFloat("BoğaD2T1(D1)Fibo-C", -999);
            float Boga_T2D2_T1_Fibo_B = o.FibonacciFloat("BoğaT2D2(T1)Fibo-B", -999);
            float Boga_D3T2_D2_Fibo_A = o.FibonacciFloat("BoğaD3T2(D2)Fibo-A", -999);
            // All four ratios must pass, and missing keys read as -999, which lies in no band
            // around a positive target.
            bool ayi =
                      ayiFormasyon &&
                       AraliktaYuzdeliCoklu(Ayi_T3D2_T1_Fibo_0XC, sikisma, 127, 141, 162)
                       && AraliktaYuzdeliCoklu(Ayi_T2D1_T1_Fibo_C, sikisma, 162, 200, 224, 262)
                       && AraliktaYuzdeliCoklu(Ayi_D2T2_D1_Fibo_B, sikisma, 38, 61.8f, 78.6f, 88.6f)
                       && AraliktaYuzdeliCoklu(Ayi_T3D2_T2_Fibo_A, sikisma, 78.6f);


            bool boga =
                   bogaFormasyon &&
                   AraliktaYuzdeliCoklu(Boga_D3T2_D1_Fibo_0XC, sikisma, 127, 141, 162)
                   && AraliktaYuzdeliCoklu(Boga_D2T1_D1_Fibo_C, sikisma, 162, 200, 224, 262)
                   && AraliktaYuzdeliCoklu(Boga_T2D2_T1_Fibo_B, 5, 38, 61.8f, 78.6f, 88.6f)
                   && AraliktaYuzdeliCoklu(Boga_D3T2_D2_Fibo_A, sikisma, 78.6f);

            if (!ayi && !boga)
                return null;

            int skor =
                 boga ? BogaSkoruHesapla(o)
                 : ayi ? AyiSkoruHesapla(o)
                  : 0;


            // From here on, Yonu comes from the side that matched rather than from the trend flag.
            // Only a matched side reaches this point.
            return new FormasyonKuralSonuc
            {
                Uygun = true,
                Tip = FormasyonTipi.Butterfly,
                FormasyonAdi = "BUTTERFLY",
                Yonu = boga ? "BOĞA" : "AYI",
                IcGucPuani = skor
            };
        }
        /// <summary>
        /// Same four-ratio structure as Butterfly, with targets 78 for 0XC, 113/127/162 for C, the
        /// shared B set, and 61.8 for A, all at ±8%.
        /// </summary>
        private static FormasyonKuralSonuc Gartley(OrtakFormasyonDegerleri o)
        {
            if (o == null) return null;

            string trend = o.formasyonTrendi;

            bool ayiFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "AYI");
            bool bogaFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "BOĞA");

            if (!ayiFormasyon && !bogaFormasyon)
                return null;


            float sikisma = 8.0f;
            float Ayi_T3D2_T1_Fibo_0XC = o.FibonacciFloat("AyıT3D2(T1)Fibo-0XC", -999);
            float Ayi_T2D1_T1_Fibo_C = o.FibonacciFloat("AyıT2D1(T1)Fibo-C", -999);
            float Ayi_D2T2_D1_Fibo_B = o.FibonacciFloat("AyıD2T2(D1)Fibo-B", -999);
            float Ayi_T3D2_T2_Fibo_A = o.FibonacciFloat("AyıT3D2(T2)Fibo-A", -999);
            float Boga_D3T2_D1_Fibo_0XC = o.FibonacciFloat("BoğaD3T2(D1)Fibo-0XC", -999);
            float Boga_D2T1_D1_Fibo_C = o.FibonacciFloat("BoğaD2T1(D1)Fibo-C", -999);
            float Boga_T2D2_T1_Fibo_B = o.FibonacciFloat("BoğaT2D2(T1)Fibo-B", -999);
            float Boga_D3T2_D2_Fibo_A = o.FibonacciFloat("BoğaD3T2(D2)Fibo-A", -999);
            bool ayi =
                       ayiFormasyon &&
                       AraliktaYuzdeliCoklu(Ayi_T3D2_T1_Fibo_0XC, sikisma, 78)
                       && AraliktaYuzdeliCoklu(Ayi_T2D1_T1_Fibo_C, sikisma, 113, 127, 162)
                       && AraliktaYuzdeliCoklu(Ayi_D2T2_D1_Fibo_B, sikisma, 38, 61.8f, 78.6f, 88.6f)
                       && AraliktaYuzdeliCoklu(Ayi_T3D2_T2_Fibo_A, sikisma, 61.8f)
                        ;

            bool boga =
                   bogaFormasyon &&
                   AraliktaYuzdeliCoklu(Boga_D3T2_D1_Fibo_0XC, sikisma, 78)
                   && AraliktaYuzdeliCoklu(Boga_D2T1_D1_Fibo_C, sikisma, 113, 127, 162)
                   && AraliktaYuzdeliCoklu(Boga_T2D2_T1_Fibo_B, sikisma, 38, 61.8f, 78.6f, 88.6f)
                   && AraliktaYuzdeliCoklu(Boga_D3T2_D2_Fibo_A, sikisma, 61.8f)
                   ;

            if (!ayi && !boga)
                return null;

            int skor =
                   boga ? BogaSkoruHesapla(o)
                 : ayi ? AyiSkoruHesapla(o)
                  : 0;
            return new FormasyonKuralSonuc
            {
                Uygun = true,
                Tip = FormasyonTipi.Gartley,
                FormasyonAdi = "GARTLEY",
                Yonu = boga ? "BOĞA" : "AYI",
                IcGucPuani = skor
            };
        }
        /// <summary>
        /// BAT targets 88.6 or 113 for 0XC, 162–262 for C, the shared B set, and 38 or 50 for A.
        /// </summary>
        private static FormasyonKuralSonuc BAT(OrtakFormasyonDegerleri o)
        {
            if (o == null) return null;

            string trend = o.formasyonTrendi;

            bool ayiFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "AYI");
            bool bogaFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "BOĞA");

            if (!ayiFormasyon && !bogaFormasyon)
                return null;

            float sikisma = 8.0f;
            float Ayi_T3D2_T1_Fibo_0XC = o.FibonacciFloat("AyıT3D2(T1)Fibo-0XC", -999);
            float Ayi_T2D1_T1_Fibo_C = o.FibonacciFloat("AyıT2D1(T1)Fibo-C", -999);
            float Ayi_D2T2_D1_Fibo_B = o.FibonacciFloat("AyıD2T2(D1)Fibo-B", -999);
            float Ayi_T3D2_T2_Fibo_A = o.FibonacciFloat("AyıT3D2(T2)Fibo-A", -999);
            float Boga_D3T2_D1_Fibo_0XC = o.FibonacciFloat("BoğaD3T2(D1)Fibo-0XC", -999);
            float Boga_D2T1_D1_Fibo_C = o.FibonacciFloat("BoğaD2T1(D1)Fibo-C", -999);
            float Boga_T2D2_T1_Fibo_B = o.FibonacciFloat("BoğaT2D2(T1)Fibo-B", -999);
            float Boga_D3T2_D2_Fibo_A = o.FibonacciFloat("BoğaD3T2(D2)Fibo-A", -999);

            // Example for A: with target 50 at ±8%, 47 passes (46–54), while 44 fails both the 50
            // band and the 38 band (34.96–41.04).
            bool ayi =
               ayiFormasyon &&
               AraliktaYuzdeliCoklu(Ayi_T3D2_T1_Fibo_0XC, sikisma, 88.6f, 113)
               && AraliktaYuzdeliCoklu(Ayi_T2D1_T1_Fibo_C, sikisma, 162, 200, 224, 262)
               && AraliktaYuzdeliCoklu(Ayi_D2T2_D1_Fibo_B, sikisma, 38, 61.8f, 78.6f, 88.6f)
               && AraliktaYuzdeliCoklu(Ayi_T3D2_T2_Fibo_A, sikisma, 38, 50)
                ;
            bool boga =
                   bogaFormasyon &&
                   AraliktaYuzdeliCoklu(Boga_D3T2_D1_Fibo_0XC, sikisma, 88.6f, 113)
                   && AraliktaYuzdeliCoklu(Boga_D2T1_D1_Fibo_C, sikisma, 162, 200, 224, 262)
                   && AraliktaYuzdeliCoklu(Boga_T2D2_T1_Fibo_B, sikisma, 38, 61.8f, 78.6f, 88.6f)
                   && AraliktaYuzdeliCoklu(Boga_D3T2_D2_Fibo_A, sikisma, 38, 50)
                        ;

            if (!ayi && !boga)
                return null;

            int skor =
                boga ? BogaSkoruHesapla(o)
                 : ayi ? AyiSkoruHesapla(o)
                  : 0;
            return new FormasyonKuralSonuc
            {
                Uygun = true,
                Tip = FormasyonTipi.Bat,
                FormasyonAdi = "BAT",
                Yonu = boga ? "BOĞA" : "AYI",
                IcGucPuani = skor
            };
        }
        /// <summary>
        /// CRAB needs 0XC near 162, C near 224/262/300/362, the shared B set, and A near 38 or
        /// 61.8.
        /// </summary>
        private static FormasyonKuralSonuc CRAB(OrtakFormasyonDegerleri o)
        {
            if (o == null) return null;

            string trend = o.formasyonTrendi;

            bool ayiFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "AYI");
            bool bogaFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "BOĞA");

            if (!ayiFormasyon && !bogaFormasyon)
                return null;


            float sikisma = 8.0f;
            float Ayi_T3D2_T1_Fibo_0XC = o.FibonacciFloat("AyıT3D2(T1)Fibo-0XC", -999);
            float Ayi_T2D1_T1_Fibo_C = o.FibonacciFloat("AyıT2D1(T1)Fibo-C", -999);
            float Ayi_D2T2_D1_Fibo_B = o.FibonacciFloat("AyıD2T2(D1)Fibo-B", -999);
            float Ayi_T3D2_T2_Fibo_A = o.FibonacciFloat("AyıT3D2(T2)Fibo-A", -999);
            float Boga_D3T2_D1_Fibo_0XC = o.FibonacciFloat("BoğaD3T2(D1)Fibo-0XC", -999);
            float Boga_D2T1_D1_Fibo_C = o.FibonacciFloat("BoğaD2T1(D1)Fibo-C", -999);
            float Boga_T2D2_T1_Fibo_B = o.FibonacciFloat("BoğaT2D2(T1)Fibo-B", -999);
            float Boga_D3T2_D2_Fibo_A = o.FibonacciFloat("BoğaD3T2(D2)Fibo-A", -999);

            bool ayi =
               ayiFormasyon &&
               AraliktaYuzdeliCoklu(Ayi_T3D2_T1_Fibo_0XC, sikisma, 162)
               && AraliktaYuzdeliCoklu(Ayi_T2D1_T1_Fibo_C, sikisma, 224, 262, 300, 362)
               && AraliktaYuzdeliCoklu(Ayi_D2T2_D1_Fibo_B, sikisma, 38, 61.8f, 78.6f, 88.6f)
               && AraliktaYuzdeliCoklu(Ayi_T3D2_T2_Fibo_A, sikisma, 38, 61.8f)
                ;
            bool boga =
                   bogaFormasyon &&
                   AraliktaYuzdeliCoklu(Boga_D3T2_D1_Fibo_0XC, sikisma, 162)
                   && AraliktaYuzdeliCoklu(Boga_D2T1_D1_Fibo_C, sikisma, 224, 262, 300, 362)
                   && AraliktaYuzdeliCoklu(Boga_T2D2_T1_Fibo_B, sikisma, 38, 61.8f, 78.6f, 88.6f)
                   && AraliktaYuzdeliCoklu(Boga_D3T2_D2_Fibo_A, sikisma, 38, 61.8f)
                        ;

            if (!ayi && !boga)
                return null;

            int skor =
                boga ? BogaSkoruHesapla(o)
                 : ayi ? AyiSkoruHesapla(o)
                  : 0;
            return new FormasyonKuralSonuc
            {
                Uygun = true,
                Tip = FormasyonTipi.Crab,
                FormasyonAdi = "CRAB",
                Yonu = boga ? "BOĞA" : "AYI",
                IcGucPuani = skor
            };
        }
        /// <summary>
        /// DEEP CRAB adds 200 to the C targets and moves the A target to 88.6 (81.51–95.69 at ±8%).
        /// It runs after CRAB, so CRAB is reported for any data that would satisfy both.
        /// </summary>
        private static FormasyonKuralSonuc DeepCRAB(OrtakFormasyonDegerleri o)
        {
            if (o == null) return null;

            string trend = o.formasyonTrendi;

            bool ayiFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "AYI");
            bool bogaFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "BOĞA");

            if (!ayiFormasyon && !bogaFormasyon)
                return null;


            float sikisma = 8.0f;
            float Ayi_T3D2_T1_Fibo_0XC = o.FibonacciFloat("AyıT3D2(T1)Fibo-0XC", -999);
            float Ayi_T2D1_T1_Fibo_C = o.FibonacciFloat("AyıT2D1(T1)Fibo-C", -999);
            float Ayi_D2T2_D1_Fibo_B = o.FibonacciFloat("AyıD2T2(D1)Fibo-B", -999);
            float Ayi_T3D2_T2_Fibo_A = o.FibonacciFloat("AyıT3D2(T2)Fibo-A", -999);
            float Boga_D3T2_D1_Fibo_0XC = o.FibonacciFloat("BoğaD3T2(D1)Fibo-0XC", -999);
            float Boga_D2T1_D1_Fibo_C = o.FibonacciFloat("BoğaD2T1(D1)Fibo-C", -999);
            float Boga_T2D2_T1_Fibo_B = o.FibonacciFloat("BoğaT2D2(T1)Fibo-B", -999);
            float Boga_D3T2_D2_Fibo_A = o.FibonacciFloat("BoğaD3T2(D2)Fibo-A", -999);
            bool ayi =
               ayiFormasyon &&
               AraliktaYuzdeliCoklu(Ayi_T3D2_T1_Fibo_0XC, sikisma, 162)
               && AraliktaYuzdeliCoklu(Ayi_T2D1_T1_Fibo_C, sikisma, 200, 224, 262, 300, 362)
               && AraliktaYuzdeliCoklu(Ayi_D2T2_D1_Fibo_B, sikisma, 38, 61.8f, 78.6f, 88.6f)
               && AraliktaYuzdeliCoklu(Ayi_T3D2_T2_Fibo_A, sikisma, 88.6f)
                ;
            bool boga =
                 bogaFormasyon &&
                 AraliktaYuzdeliCoklu(Boga_D3T2_D1_Fibo_0XC, sikisma, 162)
                 && AraliktaYuzdeliCoklu(Boga_D2T1_D1_Fibo_C, sikisma, 200, 224, 262, 300, 362)
                 && AraliktaYuzdeliCoklu(Boga_T2D2_T1_Fibo_B, sikisma, 38, 61.8f, 78.6f, 88.6f)
                 && AraliktaYuzdeliCoklu(Boga_D3T2_D2_Fibo_A, sikisma, 88.6f);

            if (!ayi && !boga)
                return null;

            int skor =
                boga ? BogaSkoruHesapla(o)
                 : ayi ? AyiSkoruHesapla(o)
                  : 0;
            return new FormasyonKuralSonuc
            {
                Uygun = true,
                Tip = FormasyonTipi.DeepCrab,
                FormasyonAdi = "DEEP CRAB",
                Yonu = boga ? "BOĞA" : "AYI",
                IcGucPuani = skor
            };
        }
        /// <summary>
        /// SHARK reads the 0BC keys instead of 0XC and needs B near 113 or 162. The A ratio is
        /// checked with a plain inclusive range of 13–78.6 rather than a band.
        /// </summary>
        private static FormasyonKuralSonuc SHARK(OrtakFormasyonDegerleri o)
        {
            if (o == null) return null;

            string trend = o.formasyonTrendi;

            bool ayiFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "AYI");
            bool bogaFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "BOĞA");

            if (!ayiFormasyon && !bogaFormasyon)
                return null;


            float sikisma = 8.0f;
            float Ayi_T3D1_D1_Fibo_0BC = o.FibonacciFloat("AyıT3D1(T1)Fibo-0BC", -999);
            float Ayi_T2D1_T1_Fibo_C = o.FibonacciFloat("AyıT2D1(T1)Fibo-C", -999);
            float Ayi_D2T2_D1_Fibo_B = o.FibonacciFloat("AyıD2T2(D1)Fibo-B", -999);
            float Ayi_T3D2_T2_Fibo_A = o.FibonacciFloat("AyıT3D2(T2)Fibo-A", -999);
            float Boga_D3T1_D1_Fibo_0BC = o.FibonacciFloat("BoğaD3T1(D1)Fibo-0BC", -999);
            float Boga_D2T1_D1_Fibo_C = o.FibonacciFloat("BoğaD2T1(D1)Fibo-C", -999);
            float Boga_T2D2_T1_Fibo_B = o.FibonacciFloat("BoğaT2D2(T1)Fibo-B", -999);
            float Boga_D3T2_D2_Fibo_A = o.FibonacciFloat("BoğaD3T2(D2)Fibo-A", -999);
            bool ayi =
               ayiFormasyon &&
               AraliktaYuzdeliCoklu(Ayi_T3D1_D1_Fibo_0BC, sikisma, 88.6f, 113)
               && AraliktaYuzdeliCoklu(Ayi_T2D1_T1_Fibo_C, sikisma, 162, 200, 224)
               && AraliktaYuzdeliCoklu(Ayi_D2T2_D1_Fibo_B, sikisma, 113, 162)
               && Aralikta(Ayi_T3D2_T2_Fibo_A, 13, 78.6f)
               ;
            bool boga =
                   bogaFormasyon &&
                   AraliktaYuzdeliCoklu(Boga_D3T1_D1_Fibo_0BC, sikisma, 88.6f, 113)
                   && AraliktaYuzdeliCoklu(Boga_D2T1_D1_Fibo_C, sikisma, 162, 200, 224)
                   && AraliktaYuzdeliCoklu(Boga_T2D2_T1_Fibo_B, sikisma, 113, 162)
                   && Aralikta(Boga_D3T2_D2_Fibo_A, 13, 78.6f)
                        ;

            if (!ayi && !boga)
                return null;

            int skor =
                boga ? BogaSkoruHesapla(o)
                 : ayi ? AyiSkoruHesapla(o)
                  : 0;
            return new FormasyonKuralSonuc
            {
                Uygun = true,
                Tip = FormasyonTipi.Shark,
                FormasyonAdi = "SHARK",
                Yonu = boga ? "BOĞA" : "AYI",
                IcGucPuani = skor
            };
        }
        /// <summary>
        /// CYPHER tests three ratios and no C leg: 0BC near 78.6, B near 127 or 141, and A near 38
        /// or 61.8.
        /// </summary>
        private static FormasyonKuralSonuc CYPHER(OrtakFormasyonDegerleri o)
        {
            if (o == null) return null;

            string trend = o.formasyonTrendi;

            bool ayiFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "AYI");
            bool bogaFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "BOĞA");

            if (!ayiFormasyon && !bogaFormasyon)
                return null;


            float sikisma = 8.0f;
            float Ayi_T3D1_D1_Fibo_0BC = o.FibonacciFloat("AyıT3D1(T1)Fibo-0BC", -999);
            float Ayi_D2T2_D1_Fibo_B = o.FibonacciFloat("AyıD2T2(D1)Fibo-B", -999);
            float Ayi_T3D2_T2_Fibo_A = o.FibonacciFloat("AyıT3D2(T2)Fibo-A", -999);
            float Boga_D3T1_D1_Fibo_0BC = o.FibonacciFloat("BoğaD3T1(D1)Fibo-0BC", -999);
            float Boga_T2D2_T1_Fibo_B = o.FibonacciFloat("BoğaT2D2(T1)Fibo-B", -999);
            float Boga_D3T2_D2_Fibo_A = o.FibonacciFloat("BoğaD3T2(D2)Fibo-A", -999);

            bool ayi =
               ayiFormasyon &&
               AraliktaYuzdeliCoklu(Ayi_T3D1_D1_Fibo_0BC, sikisma, 78.6f)
               && AraliktaYuzdeliCoklu(Ayi_D2T2_D1_Fibo_B, sikisma, 127, 141)
               && AraliktaYuzdeliCoklu(Ayi_T3D2_T2_Fibo_A, sikisma, 38, 61.8f)
               ;
            bool boga =
                   bogaFormasyon &&
                   AraliktaYuzdeliCoklu(Boga_D3T1_D1_Fibo_0BC, sikisma, 78.6f)
                   && AraliktaYuzdeliCoklu(Boga_T2D2_T1_Fibo_B, sikisma, 127, 141)
                   && AraliktaYuzdeliCoklu(Boga_D3T2_D2_Fibo_A, sikisma, 38, 61.8f)
                   ;

            if (!ayi && !boga)
                return null;

            int skor =
                 boga ? BogaSkoruHesapla(o)
                 : ayi ? AyiSkoruHesapla(o)
                  : 0;

            return new FormasyonKuralSonuc
            {
                Uygun = true,
                Tip = FormasyonTipi.Cypher,
                FormasyonAdi = "CYPHER",
                Yonu = boga ? "BOĞA" : "AYI",
                IcGucPuani = skor
            };
        }
        /// <summary>
        /// Tried last, with only two ratios. Example: C = 170 lies within 149.04–174.96 around 162,
        /// and B = 60 lies within 56.856–66.744 around 61.8, so the pattern matches.
        /// </summary>
        private static FormasyonKuralSonuc ABCD(OrtakFormasyonDegerleri o)
        {
            if (o == null) return null;

            string trend = o.formasyonTrendi;

            bool ayiFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "AYI");
            bool bogaFormasyon = FormasyonDegerOkuyucu.Esittir(trend, "BOĞA");

            if (!ayiFormasyon && !bogaFormasyon)
                return null;

            float sikisma = 8.0f;
            float Ayi_T2D1_T1_Fibo_C = o.FibonacciFloat("AyıT2D1(T1)Fibo-C", -999);
            float Ayi_D2T2_D1_Fibo_B = o.FibonacciFloat("AyıD2T2(D1)Fibo-B", -999);
            float Boga_D2T1_D1_Fibo_C = o.FibonacciFloat("BoğaD2T1(D1)Fibo-C", -999);
            float Boga_T2D2_T1_Fibo_B = o.FibonacciFloat("BoğaT2D2(T1)Fibo-B", -999);
            var ayi =
              ayiFormasyon &&
              AraliktaYuzdeliCoklu(Ayi_T2D1_T1_Fibo_C, sikisma, 162)
              && AraliktaYuzdeliCoklu(Ayi_D2T2_D1_Fibo_B, sikisma, 61.8f)
              ;
            var boga =
                   bogaFormasyon &&
                   AraliktaYuzdeliCoklu(Boga_D2T1_D1_Fibo_C, sikisma, 162)
                   && AraliktaYuzdeliCoklu(Boga_T2D2_T1_Fibo_B, sikisma, 61.8f)
                   ;
            if (!ayi && !boga)
                return null;

            int skor =
                   boga ? BogaSkoruHesapla(o)
                 : ayi ? AyiSkoruHesapla(o)
                  : 0;
            return new FormasyonKuralSonuc
            {
                Uygun = true,
                Tip = FormasyonTipi.AbCd,
                FormasyonAdi = "AB=CD",
                Yonu = boga ? "BOĞA" : "AYI",
                IcGucPuani = skor
            };

        }

        /// <summary>
        /// Compares character by character after requiring equal lengths. An empty Zigzag5No, which
        /// is what a missing key gives through FormasyonStr, fails the length check against every
        /// seven-character pattern.
        /// </summary>
        private static bool CheckPattern(string value, string pattern)
        {
            if (value.Length != pattern.Length)
                return false;

            for (int i = 0; i < pattern.Length; i++)
            {
                char p = pattern[i];
                char v = value[i];

                if (p == 'X') continue; // herhangi biri

                if (p == 'A') // A = 1,2,3 geçerli
                {
                    if (v != '1' && v != '2' && v != '3')
                        return false;

                    continue;
                }

                // sabit rakkam
                if (p != '1' && p != '2' && p != '3')
                    return false;

                // A fixed digit in the pattern must appear literally in the value.
                if (p != v)
                    return false;
            }

            return true;
        }
        /// <summary>
        /// Returns true as soon as deger lies within ±yuzde percent of any centre, with both bounds
        /// inclusive, and false when no centres are passed. For a negative centre alt comes out
        /// above ust, so no value can pass.
        /// </summary>
        private static bool AraliktaYuzdeliCoklu(float deger, float yuzde, params float[] merkezler)
        {
            foreach (var merkez in merkezler)
            {
                float alt = merkez * (1 - yuzde / 100f);
                float ust = merkez * (1 + yuzde / 100f);

                if (deger >= alt && deger <= ust)
                    return true;
            }

            return false;
        }
        /// <summary>
        /// Inclusive on both ends. NaN always fails, because comparisons with NaN are false.
        /// </summary>
        private static bool Aralikta(float deger, float min, float max)
        {
            return deger >= min && deger <= max;
        }
        /// <summary>
        /// One weighted item of the score. Agirlik is its weight and Deger its sub-score, normally
        /// between -1 and 1, but -100 for a target on the wrong side and -2 for the risk penalty.
        /// Ad only labels the item, and the computation does not read it.
        /// </summary>
        private sealed class SkorKalemi
        {
            public string Ad { get; set; }
            public float Agirlik { get; set; }
            public float Deger { get; set; }
        }

        /// <summary>
        /// Takes the weighted average of Deger, scales it to percent, clamps it to 0–100 and rounds
        /// it. Example: all eight standard items at 1 except GriEgim at 0.5 give a total weight of
        /// 97.5 and a weighted sum of 96.25. The ratio is 0.987, which scales to 98.72 and rounds
        /// to 99.
        /// </summary>
        private static int HesaplaSkor(params SkorKalemi[] kalemler)
        {
            if (kalemler == null || kalemler.Length == 0)
                return 0;

            float toplamAgirlik = kalemler.Sum(x => x.Agirlik);
            // With a total weight of zero or less the division has no meaning, so the result is 0.
            if (toplamAgirlik <= 0)
                return 0;

            float toplam = kalemler.Sum(x => x.Agirlik * x.Deger);

            // Negative items can push this below 0, for example when a -100 target item dominates,
            // and the clamp then yields 0.
            float skor = (toplam / toplamAgirlik) * 100f;

            // 0-100 aralığına kırp
            skor = Math.Max(0f, Math.Min(100f, skor));

            // Math.Round defaults to rounding halves to even, so 98.5 gives 98 and 99.5 gives 100.
            return (int)Math.Round(skor);
        }
        /// <summary>
        /// Same formula as HesaplaSkor, but the weighted sum is accumulated in a loop with each
        /// item's contribution held in katki.
        /// </summary>
        private static int HesaplaSkordebug(params SkorKalemi[] kalemler)
        {
            if (kalemler == null || kalemler.Length == 0)
                return 0;

            float toplamAgirlik = kalemler.Sum(x => x.Agirlik);
            if (toplamAgirlik <= 0)
                return 0;

            float toplam = 0f;
            foreach (var k in kalemler)
            {
                float katki = k.Agirlik * k.Deger;
                toplam += katki;
            }

            float skor = (toplam / toplamAgirlik) * 100f;

            // 0-100 aralığına kırp
            skor = Math.Max(0f, Math.Min(100f, skor));

            return (int)Math.Round(skor);
        }

        /// <summary>
        /// Maps the trend-direction label to a bullish sub-score. BOĞA scores 1 and AYI KARARSIZ
        /// 0.85, then lower through the mixed labels down to -1 for AYI. Empty or unlisted labels
        /// score 0.10.
        /// </summary>
        private static float TrendYonSkoruBoga(string trendYon)
        {
            if (FormasyonDegerOkuyucu.Esittir(trendYon, "BOĞA"))
                return 1f;

            if (FormasyonDegerOkuyucu.Esittir(trendYon, "AYI KARARSIZ"))
                return 0.85f;


            if (FormasyonDegerOkuyucu.Esittir(trendYon, "BOĞA AŞIRI ALIŞ"))
                return 0.4f;

            if (FormasyonDegerOkuyucu.Esittir(trendYon, "AYI AŞIRI SATIŞ"))
                return -0.1f;


            if (FormasyonDegerOkuyucu.Esittir(trendYon, "BOĞA KARARSIZ "))
                return -0.15f;

            if (FormasyonDegerOkuyucu.Esittir(trendYon, "AYI"))
                return -1f;

            return 0.10f;
        }

        /// <summary>
        /// Bearish mirror of TrendYonSkoruBoga: AYI scores 1, BOĞA -1, and unlisted labels 0.10.
        /// </summary>
        private static float TrendYonSkoruAyi(string trendYon)
        {
            if (FormasyonDegerOkuyucu.Esittir(trendYon, "AYI"))
                return 1f;

            if (FormasyonDegerOkuyucu.Esittir(trendYon, "BOĞA KARARSIZ"))
                return 0.85f;

            if (FormasyonDegerOkuyucu.Esittir(trendYon, "AYI AŞIRI SATIŞ"))
                return 0.40f;

            if (FormasyonDegerOkuyucu.Esittir(trendYon, "BOĞA AŞIRI ALIŞ"))
                return -0.10f;

            if (FormasyonDegerOkuyucu.Esittir(trendYon, "AYI KARARSIZ"))
                return -0.15f;

            if (FormasyonDegerOkuyucu.Esittir(trendYon, "BOĞA"))
                return -1f;

            return 0.10f;
        }
        /// <summary>
        /// Scores the trend-line value cizgi in bands chosen by the side passed in trend and by
        /// whether trendYon falls in the long or the short group. trend is compared with ==, and
        /// the scorers pass the literals BOĞA and AYI. Bullish with a long trend: 15 scores 1.00,
        /// 40 scores 0.85, 65 scores 0.60 and 90 scores 0.20. A value of 25 hits no band and gets
        /// 0.10. A label in neither group also gets 0.10.
        /// </summary>
        private static float TrendCizgiSkoru(float cizgi, string trendYon, string trend)
        {
            bool longTrend = FormasyonDegerOkuyucu.Esittir(trendYon, "BOĞA")
                             || FormasyonDegerOkuyucu.Esittir(trendYon, "AYI KARARSIZ")
                             || FormasyonDegerOkuyucu.Esittir(trendYon, "BOĞA AŞIRI ALIŞ");

            bool shortTrend = FormasyonDegerOkuyucu.Esittir(trendYon, "AYI")
                            || FormasyonDegerOkuyucu.Esittir(trendYon, "BOĞA KARARSIZ")
                            || FormasyonDegerOkuyucu.Esittir(trendYon, "AYI AŞIRI SATIŞ");

            // =========================
            // YÖN TEYİDİ VARSA
            // =========================
            if (trend == "BOĞA")
            {
                // These bands include their upper bound, while the other tables include their
                // lower bound and exclude 100. So cizgi = 100 scores 0.20 here but 0.10 in the
                // other tables.
                if (longTrend)
                {
                    if (cizgi > 80 && cizgi <= 100) return 0.20f;
                    if (cizgi >= 0 && cizgi <= 20) return 1.00f;
                    if (cizgi > 30 && cizgi <= 50) return 0.85f;
                    if (cizgi > 50 && cizgi <= 80) return 0.60f;
                    return 0.10f;
                }

                // A short trend on the bullish side also favours low values: 10 scores 1.00 and 85
                // scores 0.20.
                if (shortTrend)
                {
                    if (cizgi >= 80 && cizgi < 100) return 0.20f;
                    if (cizgi >= 50 && cizgi < 80) return 0.60f;
                    if (cizgi >= 30 && cizgi < 50) return 0.85f;
                    if (cizgi >= 0 && cizgi < 30) return 1.00f;
                    return 0.10f;
                }
            }

            // For AYI both trend groups use the same table, which rewards high values: 85 scores
            // 1.00, 60 scores 0.85 and 10 scores 0.20.
            if (trend == "AYI")
            {
                if (shortTrend)
                {
                    if (cizgi >= 80 && cizgi < 100) return 1.00f;
                    if (cizgi >= 50 && cizgi < 80) return 0.85f;
                    if (cizgi >= 30 && cizgi < 50) return 0.60f;
                    if (cizgi >= 0 && cizgi < 30) return 0.20f;
                    return 0.10f;
                }

                if (longTrend)
                {
                    if (cizgi >= 80 && cizgi < 100) return 1.00f;
                    if (cizgi >= 50 && cizgi < 80) return 0.85f;
                    if (cizgi >= 30 && cizgi < 50) return 0.60f;
                    if (cizgi >= 0 && cizgi < 30) return 0.20f;
                    return 0.10f;
                }
            }

            return 0.10f;
        }
        /// <summary>
        /// Upward breaks of the grey point score highest (1 and 0.85), and staying above it scores
        /// 0.65. Staying below and downward breaks are negative, down to -0.9. Unlisted labels
        /// score 0.10.
        /// </summary>
        private static float GriDurumSkoruBoga(string durum)
        {
            if (FormasyonDegerOkuyucu.Esittir(durum, "Yukarı Kırdı"))
                return 1f;

            if (FormasyonDegerOkuyucu.Esittir(durum, "ÖncekiBar Yukarı Kırdı"))
                return 0.85f;

            if (FormasyonDegerOkuyucu.Esittir(durum, "Üstünde"))
                return 0.65f;


            if (FormasyonDegerOkuyucu.Esittir(durum, "Altında"))
                return -0.6f;

            if (FormasyonDegerOkuyucu.Esittir(durum, "Aşağı Kırdı"))
                return -0.75f;

            if (FormasyonDegerOkuyucu.Esittir(durum, "ÖncekiBar Aşağı Kırdı"))
                return -0.9f;

            return 0.10f;
        }

        /// <summary>
        /// Ayı yön teyidinde Griden Fiyata Son Durum puanı
        /// </summary>
        private static float GriDurumSkoruAyi(string durum)
        {
            // Mirror of GriDurumSkoruBoga: the downward labels take the positive scores and the
            // upward labels the negative ones.
            if (FormasyonDegerOkuyucu.Esittir(durum, "Aşağı Kırdı"))
                return 1f;

            if (FormasyonDegerOkuyucu.Esittir(durum, "ÖncekiBar Aşağı Kırdı"))
                return 0.85f;

            if (FormasyonDegerOkuyucu.Esittir(durum, "Altında"))
                return 0.65f;




            if (FormasyonDegerOkuyucu.Esittir(durum, "Üstünde"))
                return -0.6f;

            if (FormasyonDegerOkuyucu.Esittir(durum, "Yukarı Kırdı"))
                return -0.75f;

            if (FormasyonDegerOkuyucu.Esittir(durum, "ÖncekiBar Yukarı Kırdı"))
                return -0.9f;

            return 0.10f;
        }

        /// <summary>
        /// Every outcome is positive, and Yatay scores highest for both sides. At weight 2.5 the
        /// slope contributes at most 1.25 to the weighted sum.
        /// </summary>
        private static float GriEgimSkoruBoga(string egim)
        {
            if (FormasyonDegerOkuyucu.Esittir(egim, "Yatay"))
                return 0.5f;

            if (FormasyonDegerOkuyucu.Esittir(egim, "Düşen"))
                return 0.35f;

            if (FormasyonDegerOkuyucu.Esittir(egim, "Yükselen"))
                return 0.15f;

            return 0.10f;
        }
        /// <summary>
        /// Same values as the bullish version, with the roles of Yükselen and Düşen swapped.
        /// </summary>
        private static float GriEgimSkoruAyi(string egim)
        {
            if (FormasyonDegerOkuyucu.Esittir(egim, "Yatay"))
                return 0.5f;

            if (FormasyonDegerOkuyucu.Esittir(egim, "Yükselen"))
                return 0.35f;

            if (FormasyonDegerOkuyucu.Esittir(egim, "Düşen"))
                return 0.15f;

            return 0.10f;
        }

        /// <summary>
        /// A negative remaining distance returns -100. At weight 10 that contributes -1000, which
        /// the other standard items cannot offset, since their maximum total is 87.5, so the
        /// bullish score clamps to 0. Otherwise, farther targets score higher: 3 gives 0.5, 15
        /// gives 0.8 and 50 gives 1.
        /// </summary>
        private static float HedefSkoruBoga(float kalan)
        {
            if (kalan < 0)
                return -100f;

            if (kalan <= 5)
                return 0.5f;
            if (kalan <= 10)
                return 0.7f;
            if (kalan <= 20)
                return 0.8f;
            if (kalan <= 30)
                return 0.85f;
            if (kalan <= 40)
                return 0.9f;
            if (kalan > 40)
                return 1f;

            // Reached only for NaN, since every real number falls into one of the branches above.
            return 0.1f;
        }

        /// <summary>
        /// Any positive value returns -100 and forces the bearish score to 0, and this includes the
        /// 999 default for a missing key. Otherwise: -3 gives 0.6, -25 gives 0.85 and -50 gives 1.
        /// </summary>
        private static float HedefSkoruAyi(float kalan)
        {
            if (kalan > 0)
                return -100f;

            if (kalan >= -5)
                return 0.6f;
            if (kalan >= -10)
                return 0.7f;
            if (kalan >= -20)
                return 0.8f;
            if (kalan >= -30)
                return 0.85f;
            if (kalan >= -40)
                return 0.9f;
            if (kalan < -40)
                return 1f;


            return 0.1f;
        }

        /// <summary>
        /// Used for both the confirmation distance (weight 45) and the grey-point distance (weight
        /// 15) on the bullish side. A positive value scores -1, so the 999 default does as well.
        /// Zero scores 1, and more negative values score lower: -4 gives .85, -6 gives .6, -9 gives
        /// .35, -12 gives .15 and -20 gives .05.
        /// </summary>
        private static float FormasyonOnayveGriNoktayaUzaklikBoga(float kalan)
        {
            if (kalan > 0)
                return -1f;
            if (kalan == 0)
                return 1f;

            // Values just below zero, within 0.00001, are scored like zero.
            if (kalan >= -0.00001f)
                return 1f;
            if (kalan >= -5)
                return .85f;
            if (kalan >= -7)
                return .6f;
            if (kalan >= -10)
                return .35f;


            if (kalan >= -15)
                return .15f;

            if (kalan < -15)
                return .05f;
            return 0.1f;
        }

        /// <summary>
        /// Bearish mirror: a negative value scores -1, zero and tiny positives score 1, and larger
        /// values decline through .85, .6, .35 and .15 to .05. The 999 default therefore scores
        /// .05.
        /// </summary>
        private static float FormasyonOnayveGriNoktayaUzaklikAyi(float kalan)
        {
            if (kalan < 0)
                return -1f;
            if (kalan == 0)
                return 1f;

            if (kalan <= 0.000001f)
                return 1f;

            if (kalan <= 5)
                return .85f;
            if (kalan <= 7)
                return .6f;
            if (kalan <= 10)
                return .35f;


            if (kalan <= 15)
                return .15f;

            if (kalan > 15)
                return .05f;
            return 0.1f;
        }

        /// <summary>
        /// Returns 1 unless an opposing divergence code appears at bar 1, 2 or 3. For BOĞA the
        /// opposing codes are the three ending in NU, and for AYI the three ending in PU. Bar 1
        /// gives -1, bar 2 -0.4 and bar 3 -0.2, and any other bar number leaves 1. Example: bullish
        /// with RSI-GNU at bar 2 gives -0.4, which contributes -2 at weight 5.
        /// </summary>
        private static float RsiUyumsuzluk(string rsi, string formasyontrendi, int rsibar)
        {
            if (FormasyonDegerOkuyucu.Esittir(formasyontrendi, "BOĞA"))
            {
                if (FormasyonDegerOkuyucu.Esittir(rsi, "RSI-KNU") ||
                    FormasyonDegerOkuyucu.Esittir(rsi, "RSI-GNU") ||
                    FormasyonDegerOkuyucu.Esittir(rsi, "RSI-ANU"))
                {
                    if (rsibar == 1) return -1f;
                    if (rsibar == 2) return -0.4f;
                    if (rsibar == 3) return -0.2f;
                }
            }

            if (FormasyonDegerOkuyucu.Esittir(formasyontrendi, "AYI"))
            {
                if (FormasyonDegerOkuyucu.Esittir(rsi, "RSI-KPU") ||
                    FormasyonDegerOkuyucu.Esittir(rsi, "RSI-GPU") ||
                    FormasyonDegerOkuyucu.Esittir(rsi, "RSI-APU"))
                {
                    if (rsibar == 1) return -1f;
                    if (rsibar == 2) return -0.4f;
                    if (rsibar == 3) return -0.2f;
                }
            }

            return 1f;
        }
        private static int BogaSkoruHesapla(
          OrtakFormasyonDegerleri o,
          bool trendYon = true,
          bool trendBar = true,
          bool trendCizgi = true,
          bool griDurum = true,
          bool griEgim = true,
          bool kalanhedef1 = true,
          bool sonfiyathedef1 = true,
          bool grinoktayauzaklik = true,
          bool rsiuyumsuzluk = true,
          bool onayauzaklik = true
        )
        {
            var kalemler = new List<SkorKalemi>();

            if (rsiuyumsuzluk)
            {
                // The formation trend is read again from the formasyon map here instead of through
                // o.formasyonTrendi. Both come from the FormasyonTrendi key.
                kalemler.Add(new SkorKalemi
                {
                    Ad = "RsiUyumsuzluk",
                    Agirlik = 5.0f,
                    Deger = RsiUyumsuzluk(o.RsiStr("RSIUyumsuzluk"), o.FormasyonStr("FormasyonTrendi"),o.RsiInt("RSIUyumsuzlukBarNo"))
                });
            }

            if (onayauzaklik)
            {
                kalemler.Add(new SkorKalemi
                {
                    Ad = "OnayaUzaklik",
                    Agirlik = 45.0f,
                    Deger = FormasyonOnayveGriNoktayaUzaklikBoga(o.onayaUzaklik)
                });
            }
           
            if (grinoktayauzaklik)
            {
                // The grey-point distance is read on demand from the ftrend map. A missing key
                // gives 0, which scores 1.
                kalemler.Add(new SkorKalemi
                {
                    Ad = "GriNoktayaUzaklik",
                    Agirlik = 15.0f,
                    Deger = FormasyonOnayveGriNoktayaUzaklikBoga(o.FtrendFloat("GriNoktaFiyataUzaklik%"))
                });
            }

            // This item alone can zero the score when hedef1Kalan is negative; see HedefSkoruBoga.
            if (kalanhedef1)
            {
                kalemler.Add(new SkorKalemi
                {
                    Ad = "Hedef1Kalan",
                    Agirlik = 10.0f,
                    Deger = HedefSkoruBoga(o.hedef1Kalan)
                });
            }


            if (griDurum)
            {
                kalemler.Add(new SkorKalemi
                {
                    Ad = "GriDurum",
                    Agirlik = 10.0f,
                    Deger = GriDurumSkoruBoga(o.griNoktaFiyatDurum)
                });
            }
            // ⚡ GridenFiyataEğimDurumu
            if (griEgim)
            {
                kalemler.Add(new SkorKalemi
                {
                    Ad = "GriEgim",
                    Agirlik = 2.5f,
                    Deger = GriEgimSkoruBoga(o.griEgim)
                });
            }

            if (trendYon)
            {
                kalemler.Add(new SkorKalemi
                {
                    Ad = "TrendYon",
                    Agirlik = 5f,
                    Deger = TrendYonSkoruBoga(o.trendYonNedir)
                });
            }
            if (trendCizgi)
            {
                // The literal BOĞA selects the bullish band tables in TrendCizgiSkoru.
                kalemler.Add(new SkorKalemi
                {
                    Ad = "TrendCizgi",
                    Agirlik = 5f,
                    Deger = TrendCizgiSkoru(o.trendYonCizgi, o.trendYonNedir, "BOĞA")
                });
            }
            // Adds a penalty when the remaining target distance is smaller than the absolute
            // confirmation distance. Example: hedef1Kalan 3 and onayaUzaklik -5 give 3 - 5 = -2,
            // which is below zero. The penalty adds -10 to the weighted sum and 5 to the total
            // weight, making 102.5.
            if ((o.hedef1Kalan - Math.Abs(o.onayaUzaklik)) < 0)
            {
                kalemler.Add(new SkorKalemi
                {
                    Ad = "RiskPenalty",
                    Agirlik = 5f,
                    Deger = -2f
                });
            }

            return HesaplaSkor(kalemler.ToArray());
        }
        /// <summary>
        /// Bearish counterpart with the same weights. It uses the Ayi sub-score functions and the
        /// opposite sign test for the risk penalty. Every rule calls it with only o, so all items
        /// are included.
        /// </summary>
        private static int AyiSkoruHesapla(
        OrtakFormasyonDegerleri o,
        bool trendYon = true,
        bool trendBar = true,
        bool trendCizgi = true,
        bool griDurum = true,
        bool griEgim = true,
        bool kalanhedef1 = true,
        bool sonfiyathedef1 = true,
        bool grinoktayauzaklik = true,
        bool rsiuyumsuzluk = true,
        bool onayauzaklik = true
        )
        {
            var kalemler = new List<SkorKalemi>();

            if (rsiuyumsuzluk)
            {
                kalemler.Add(new SkorKalemi
                {
                    Ad = "RsiUyumsuzluk",
                    Agirlik = 5.0f,
                    Deger = RsiUyumsuzluk(o.RsiStr("RSIUyumsuzluk"), o.FormasyonStr("FormasyonTrendi"), o.RsiInt("RSIUyumsuzlukBarNo"))
                });
            }
            if (onayauzaklik)
            {
                if (onayauzaklik)
                {
                    kalemler.Add(new SkorKalemi
                    {
                        Ad = "OnayaUzaklik",
                        Agirlik = 45.0f,
                        Deger = FormasyonOnayveGriNoktayaUzaklikAyi(o.onayaUzaklik)
                    });
                }
            }
            
            // The same ftrend key as on the bullish side, scored by the bearish distance table. A
            // missing key reads as 0, which scores 1.
            if (grinoktayauzaklik)
            {
                kalemler.Add(new SkorKalemi
                {
                    Ad = "GriNoktayaUzaklik",
                    Agirlik = 15.0f,
                    Deger = FormasyonOnayveGriNoktayaUzaklikAyi(o.FtrendFloat("GriNoktaFiyataUzaklik%"))
                });
            }

            if (kalanhedef1)
            {
                kalemler.Add(new SkorKalemi
                {
                    Ad = "Hedef1Kalan",
                    Agirlik = 10.0f,
                    Deger = HedefSkoruAyi(o.hedef1Kalan)
                });
            }
            if (griDurum)
            {
                kalemler.Add(new SkorKalemi
                {
                    Ad = "GriDurum",
                    Agirlik = 10.0f,
                    Deger = GriDurumSkoruAyi(o.griNoktaFiyatDurum)
                });
            }
            // ⚡ GridenFiyataEğimDurumu
            if (griEgim)
            {
                kalemler.Add(new SkorKalemi
                {
                    Ad = "GriEgim",
                    Agirlik = 2.5f,
                    Deger = GriEgimSkoruAyi(o.griEgim)
                });
            }

            if (trendYon)
            {
                kalemler.Add(new SkorKalemi
                {
                    Ad = "TrendYon",
                    Agirlik = 5f,
                    Deger = TrendYonSkoruAyi(o.trendYonNedir)
                });
            }
            // The literal AYI selects the bearish band table, which rewards high trend-line
            // values.
            if (trendCizgi)
            {
                kalemler.Add(new SkorKalemi
                {
                    Ad = "TrendCizgi",
                    Agirlik = 5f,
                    Deger = TrendCizgiSkoru(o.trendYonCizgi, o.trendYonNedir, "AYI")
                });
            }
            // Adds a penalty when hedef1Kalan exceeds the absolute confirmation distance. Example:
            // hedef1Kalan -3 with onayaUzaklik 5 gives -8, so no penalty is added. hedef1Kalan 10
            // with onayaUzaklik 4 gives 6, which adds the -2 item at weight 5.
            if ((o.hedef1Kalan - Math.Abs(o.onayaUzaklik)) > 0)
            {
                kalemler.Add(new SkorKalemi
                {
                    Ad = "RiskPenalty",
                    Agirlik = 5f,
                    Deger = -2f
                });
            }

            return HesaplaSkor(kalemler.ToArray());
        }
    }

}
