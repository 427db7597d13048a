// Stand-in for the host trading platform: a plain stand-in, not a rebuilt platform.
// cxBasic holds the symbol definitions, read from symbols.csv of the data folder
// (header Symbol,Prefix,Root,Seri,Grup,Sector,Date,Description,WebUpdateBool[,FI182];
// plain comma-separated fields without commas inside them; keys are the full symbol,
// e.g. IMKBH'EREGL).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ideal
{
    public class cxBasic
    {
        private static readonly object _kilit = new object();
        private static Dictionary<string, cxBasic> _dictionary;

        public string Prefix { get; set; }
        public string Root { get; set; }
        public string Seri { get; set; }
        public string Grup { get; set; }
        public string Sector { get; set; }
        /// <summary>Date of the symbol's latest data; empty for a symbol without data.</summary>
        public string Date { get; set; }
        public string Description { get; set; }
        public bool WebUpdateBool { get; set; }

        /// <summary>Gross-settlement / penalty flag that YuzeyselVeriOku reports (1 = flagged).</summary>
        internal float FI182 { get; set; }

        /// <summary>Every defined symbol by its full name; loaded from symbols.csv on first use.</summary>
        public static Dictionary<string, cxBasic> Dictionary
        {
            get
            {
                lock (_kilit)
                {
                    if (_dictionary == null)
                        _dictionary = Oku(HostData.Dosya("symbols.csv"));
                    return _dictionary;
                }
            }
        }

        /// <summary>The definition of a symbol, or null when it is not defined.</summary>
        internal static cxBasic Bul(string sembol)
        {
            if (string.IsNullOrWhiteSpace(sembol))
                return null;
            Dictionary.TryGetValue(sembol.Trim(), out cxBasic b);
            return b;
        }

        /// <summary>Defines a symbol when it is not yet defined (SembolTanimla) and returns its record.</summary>
        internal static cxBasic Tanimla(string sembol)
        {
            sembol = (sembol ?? "").Trim();
            Dictionary<string, cxBasic> d = Dictionary;
            lock (_kilit)
            {
                if (d.TryGetValue(sembol, out cxBasic mevcut))
                    return mevcut;
                int ayrac = sembol.IndexOf('\'');
                var yeni = new cxBasic
                {
                    Prefix = ayrac > 0 ? sembol.Substring(0, ayrac) : "",
                    Root = ayrac >= 0 ? sembol.Substring(ayrac + 1) : sembol,
                    Seri = "",
                    Grup = "",
                    Sector = "",
                    Date = "",
                    Description = "",
                    WebUpdateBool = false
                };
                d[sembol] = yeni;
                return yeni;
            }
        }

        private static Dictionary<string, cxBasic> Oku(string dosya)
        {
            var d = new Dictionary<string, cxBasic>(StringComparer.Ordinal);
            if (!File.Exists(dosya))
                return d;

            string[] satirlar = File.ReadAllLines(dosya);
            if (satirlar.Length == 0)
                return d;

            string[] baslik = satirlar[0].Split(',');
            var sutun = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < baslik.Length; i++)
                sutun[baslik[i].Trim()] = i;

            for (int s = 1; s < satirlar.Length; s++)
            {
                if (satirlar[s].Trim().Length == 0)
                    continue;
                string[] p = satirlar[s].Split(',');
                string Al(string ad) => sutun.TryGetValue(ad, out int i) && i < p.Length ? p[i].Trim() : "";

                string sembol = Al("Symbol");
                if (sembol.Length == 0)
                    continue;
                float.TryParse(Al("FI182"), NumberStyles.Float, CultureInfo.InvariantCulture, out float fi182);
                d[sembol] = new cxBasic
                {
                    Prefix = Al("Prefix"),
                    Root = Al("Root"),
                    Seri = Al("Seri"),
                    Grup = Al("Grup"),
                    Sector = Al("Sector"),
                    Date = Al("Date"),
                    Description = Al("Description"),
                    WebUpdateBool = string.Equals(Al("WebUpdateBool"), "true", StringComparison.OrdinalIgnoreCase) || Al("WebUpdateBool") == "1",
                    FI182 = fi182
                };
            }
            return d;
        }
    }
}
