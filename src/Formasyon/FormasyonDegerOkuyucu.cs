/*
 * Reads typed values from a flat list of SistemSonDeger records, matching system name and value
 * name case-insensitively. Get<T> takes the last matching record and converts its boxed value to
 * the requested type. A missing record, a null value or a failed conversion gives the caller's
 * default instead. The trend helpers pick records of one fixed system by value-name suffix into
 * case-insensitive dictionaries, and Icerir and Esittir are blank-safe text tests.
 */
using ideal.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ideal.Formasyon
{
    public static class FormasyonDegerOkuyucu
    {
        /// <summary>
        /// Every failure path returns varsayilan rather than throwing. For numeric targets, a value
        /// that is already a numeric CLR type is cast directly, and only other values fall back to
        /// parsing their string form.
        /// </summary>
        public static T Get<T>(List<SistemSonDeger> list, string sistemAdi, string degerAdi, T varsayilan = default)
        {
            if (list == null || list.Count == 0) return varsayilan;

            // LastOrDefault makes the most recently appended record win when the same system and
            // value name appear more than once.
            var kayit = list.LastOrDefault(x =>
                string.Equals(x.SistemAdi, sistemAdi, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.DegerAdi, degerAdi, StringComparison.OrdinalIgnoreCase));

            if (kayit == null || kayit.Deger == null) return varsayilan;

            object raw = kayit.Deger;

            try
            {
                // string ise direkt değer döndür
                if (typeof(T) == typeof(string))
                    return (T)(object)Convert.ToString(raw);

                // numeric hedef tipler için string/decimal/double/int karmaşasını çöz,
                // ondalık ayıracı için InvariantCulture kullan ve hata olursa varsayılana dön.
                var s = Convert.ToString(raw)?.Trim();

                // Target float -> parse with invariant
                if (typeof(T) == typeof(float))
                {
                    // Direct casts come before parsing, so a boxed double 1.5 becomes 1.5f without
                    // a string round trip, while a bool or any other type goes down the string
                    // path.
                    if (raw is float ff) return (T)(object)ff;
                    if (raw is double dd) return (T)(object)(float)dd;
                    if (raw is decimal mm) return (T)(object)(float)mm;
                    if (raw is int ii) return (T)(object)(float)ii;
                    if (raw is long ll) return (T)(object)(float)ll;

                    if (string.IsNullOrWhiteSpace(s)) return varsayilan;
                    // Commas become dots so a comma decimal separator still parses under
                    // InvariantCulture, for example "12,5" becomes "12.5" and then 12.5f.
                    s = s.Replace(',', '.');
                    if (float.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out float outF))
                        return (T)(object)outF;
                    return varsayilan;
                }

                if (typeof(T) == typeof(double))
                {
                    if (raw is double dd2) return (T)(object)dd2;
                    if (raw is float ff2) return (T)(object)(double)ff2;
                    if (raw is decimal mm2) return (T)(object)(double)mm2;
                    if (raw is int ii2) return (T)(object)(double)ii2;
                    if (raw is long ll2) return (T)(object)(double)ll2;

                    if (string.IsNullOrWhiteSpace(s)) return varsayilan;
                    s = s.Replace(',', '.');
                    if (double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double outD))
                        return (T)(object)outD;
                    return varsayilan;
                }

                if (typeof(T) == typeof(decimal))
                {
                    if (raw is decimal mm3) return (T)(object)mm3;
                    if (raw is float ff3) return (T)(object)(decimal)ff3;
                    // Casting NaN or a double outside decimal's range throws OverflowException,
                    // which the catch turns into varsayilan.
                    if (raw is double dd3) return (T)(object)(decimal)dd3;
                    if (raw is int ii3) return (T)(object)(decimal)ii3;
                    if (raw is long ll3) return (T)(object)(decimal)ll3;

                    if (string.IsNullOrWhiteSpace(s)) return varsayilan;
                    s = s.Replace(',', '.');
                    if (decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal outM))
                        return (T)(object)outM;
                    return varsayilan;
                }

                if (typeof(T) == typeof(int))
                {
                    // Float, double and decimal inputs are truncated toward zero, so 3.9 gives 3;
                    // a long has no direct case here and goes through its string form.
                    if (raw is int ii4) return (T)(object)ii4;
                    if (raw is float ff4) return (T)(object)(int)ff4;
                    if (raw is double dd4) return (T)(object)(int)dd4;
                    if (raw is decimal mm4) return (T)(object)(int)mm4;

                    if (string.IsNullOrWhiteSpace(s)) return varsayilan;
                    s = s.Replace(',', '.');
                    // int.TryParse rejects a non-zero fraction, so "12,7" becomes "12.7", fails
                    // here, then parses as the double 12.7 below and is truncated to 12.
                    if (int.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out int outI))
                        return (T)(object)outI;
                    // try floating parse then cast
                    if (double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double outD2))
                        return (T)(object)(int)outD2;
                    return varsayilan;
                }

                // Diğer tipler için Convert.ChangeType, invariant culture ile
                return (T)Convert.ChangeType(raw, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                // Any exception, including a FormatException or InvalidCastException from
                // Convert.ChangeType for other target types, ends here and yields the default.
                return varsayilan;
            }
        }


        /// <summary>
        /// Each matching value goes through Get&lt;float&gt;, so duplicate names resolve to the
        /// last record's value, and an unparseable value becomes 0.
        /// </summary>
        public static Dictionary<string, float> GetTrendUzakliklari(List<SistemSonDeger> list)
        {
            var dict = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            if (list == null) return dict;

            foreach (var x in list.Where(x =>
                string.Equals(x.SistemAdi, "trendçizgisi", StringComparison.OrdinalIgnoreCase) &&
                x.DegerAdi != null && x.DegerAdi.EndsWith("UzaklikYuzde", StringComparison.OrdinalIgnoreCase)))
            {
                float v = Get<float>(list, x.SistemAdi, x.DegerAdi, 0f);
                dict[x.DegerAdi] = v;
            }

            return dict;
        }

        /// <summary>
        /// Stores each record's own value as text, so later duplicates overwrite earlier ones in
        /// list order; a null value becomes an empty string via Convert.ToString.
        /// </summary>
        public static Dictionary<string, string> GetTrendKonumlari(List<SistemSonDeger> list)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (list == null) return dict;

            foreach (var x in list.Where(x =>
                string.Equals(x.SistemAdi, "trendçizgisi", StringComparison.OrdinalIgnoreCase) &&
                x.DegerAdi != null && x.DegerAdi.EndsWith("Konum", StringComparison.OrdinalIgnoreCase)))
            {
                dict[x.DegerAdi] = Convert.ToString(x.Deger);
            }

            return dict;
        }

        /// <summary>
        /// Works like GetTrendUzakliklari but for names ending in Egim, compared ordinally and
        /// ignoring case.
        /// </summary>
        public static Dictionary<string, float> GetTrendEğimleri(List<SistemSonDeger> list)
        {
            var dict = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            if (list == null) return dict;

            foreach (var x in list.Where(x =>
                string.Equals(x.SistemAdi, "trendçizgisi", StringComparison.OrdinalIgnoreCase) &&
                x.DegerAdi != null && x.DegerAdi.EndsWith("Egim", StringComparison.OrdinalIgnoreCase)))
            {
                float v = Get<float>(list, x.SistemAdi, x.DegerAdi, 0f);
                dict[x.DegerAdi] = v;
            }

            return dict;
        }

        public static bool Icerir(string text, string aranacak)
        {
            // Returns false when either argument is null, empty or whitespace; otherwise does an
            // ordinal case-insensitive substring test.
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(aranacak)) return false;
            return text.IndexOf(aranacak, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool Esittir(string text, string aranacak)
        {
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(aranacak)) return false;
            // Both sides are trimmed first, so " abc " equals "ABC".
            return string.Equals(text.Trim(), aranacak.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Degerler starts as an empty list, so a new instance can be passed to the helpers above
    /// without a null check.
    /// </summary>
    public sealed class FormasyonHamVeri
    {
        public string Sembol { get; set; }
        public string Periyot { get; set; }
        public List<SistemSonDeger> Degerler { get; set; } = new List<SistemSonDeger>();
    }
}
