// Stand-in for the host trading platform: a plain stand-in, not a rebuilt platform.
// cxBar reads a symbol's bars for one period from the CSV files of the data folder
// (bars/<symbol>_<period>.csv, header Date,Open,High,Low,Close,Vol, invariant culture,
// date yyyy-MM-dd HH:mm). A period without its own file is built from a finer one:
// "H" (week), "A" (month) and "Y" (year) from "G" (day), "G" from minute bars, and a
// minute period from a finer minute period that divides it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ideal
{
    public class cxBar
    {
        public DateTime Date { get; set; }
        public float Open { get; set; }
        public float High { get; set; }
        public float Low { get; set; }
        public float Close { get; set; }
        public float Vol { get; set; }

        private static readonly object _kilit = new object();
        private static readonly Dictionary<string, Tuple<DateTime, List<cxBar>>> _onbellek =
            new Dictionary<string, Tuple<DateTime, List<cxBar>>>(StringComparer.OrdinalIgnoreCase);

        private static readonly int[] _dakikalar = { 240, 120, 60, 30, 20, 15, 10, 8, 5, 4, 3, 2, 1 };

        /// <summary>Adds every bar of the symbol and period to liste, oldest first.</summary>
        public static void Read(string sembol, string periyot, List<cxBar> liste)
        {
            if (liste == null)
                throw new ArgumentNullException(nameof(liste));
            foreach (cxBar b in Yukle(sembol, periyot))
                liste.Add(b.Kopya());
        }

        /// <summary>Adds the last barSayisi bars of the symbol and period to liste, oldest first.</summary>
        public static void ReadBarCount(string sembol, string periyot, List<cxBar> liste, int barSayisi)
        {
            if (liste == null)
                throw new ArgumentNullException(nameof(liste));
            List<cxBar> tum = Yukle(sembol, periyot);
            int bas = Math.Max(0, tum.Count - Math.Max(0, barSayisi));
            for (int i = bas; i < tum.Count; i++)
                liste.Add(tum[i].Kopya());
        }

        private cxBar Kopya()
        {
            return (cxBar)MemberwiseClone();
        }

        /// <summary>The bars of a symbol and period; an empty list when the data folder has none.</summary>
        internal static List<cxBar> Yukle(string sembol, string periyot)
        {
            periyot = (periyot ?? "").Trim().ToUpperInvariant();
            List<cxBar> dosyadan = DosyadanOku(sembol, periyot);
            if (dosyadan != null)
                return dosyadan;

            switch (periyot)
            {
                case "H":
                    return Grupla(Yukle(sembol, "G"), t => HaftaBasi(t));
                case "A":
                    return Grupla(Yukle(sembol, "G"), t => new DateTime(t.Year, t.Month, 1));
                case "Y":
                    return Grupla(Yukle(sembol, "G"), t => new DateTime(t.Year, 1, 1));
                case "G":
                    foreach (int m in _dakikalar)
                    {
                        List<cxBar> ince = DosyadanOku(sembol, m.ToString(CultureInfo.InvariantCulture));
                        if (ince != null)
                            return Grupla(ince, t => t.Date, gunlukTarih: true);
                    }
                    break;
                default:
                    if (int.TryParse(periyot, NumberStyles.None, CultureInfo.InvariantCulture, out int dakika) && dakika > 0)
                    {
                        foreach (int m in _dakikalar)
                        {
                            if (m >= dakika || dakika % m != 0)
                                continue;
                            List<cxBar> ince = DosyadanOku(sembol, m.ToString(CultureInfo.InvariantCulture));
                            if (ince != null)
                                return DakikaGrupla(ince, dakika);
                        }
                    }
                    break;
            }
            return new List<cxBar>();
        }

        /// <summary>Forgets the parsed copy of a symbol's files, so the next read reloads them.</summary>
        internal static void Unut(string sembol)
        {
            string onek = Path.GetFileNameWithoutExtension(HostData.BarDosyasi(sembol, ""));
            lock (_kilit)
            {
                foreach (string k in _onbellek.Keys.Where(k => Path.GetFileName(k).StartsWith(onek, StringComparison.OrdinalIgnoreCase)).ToList())
                    _onbellek.Remove(k);
            }
        }

        /// <summary>The bars of the period's own file, or null when there is no such file.</summary>
        private static List<cxBar> DosyadanOku(string sembol, string periyot)
        {
            string dosya = HostData.BarDosyasi(sembol, periyot);
            if (!File.Exists(dosya))
                return null;

            DateTime zaman = File.GetLastWriteTimeUtc(dosya);
            lock (_kilit)
            {
                if (_onbellek.TryGetValue(dosya, out var kayit) && kayit.Item1 == zaman)
                    return kayit.Item2;
            }

            var bars = new List<cxBar>();
            string[] satirlar = File.ReadAllLines(dosya);
            for (int i = 0; i < satirlar.Length; i++)
            {
                string satir = satirlar[i].Trim();
                if (satir.Length == 0 || (i == 0 && satir.StartsWith("Date", StringComparison.OrdinalIgnoreCase)))
                    continue;
                string[] p = satir.Split(',');
                if (p.Length < 6)
                    throw new FormatException(dosya + ":" + (i + 1) + ": 6 alan bekleniyordu");
                bars.Add(new cxBar
                {
                    Date = DateTime.ParseExact(p[0].Trim(), new[] { "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd" },
                        CultureInfo.InvariantCulture, DateTimeStyles.None),
                    Open = float.Parse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture),
                    High = float.Parse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture),
                    Low = float.Parse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture),
                    Close = float.Parse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture),
                    Vol = float.Parse(p[5], NumberStyles.Float, CultureInfo.InvariantCulture)
                });
            }
            bars.Sort((a, b) => a.Date.CompareTo(b.Date));

            lock (_kilit)
                _onbellek[dosya] = Tuple.Create(zaman, bars);
            return bars;
        }

        private static DateTime HaftaBasi(DateTime t)
        {
            int geri = ((int)t.DayOfWeek + 6) % 7; // Monday = 0
            return t.Date.AddDays(-geri);
        }

        /// <summary>
        /// Joins consecutive bars with the same key into one: first open, highest high, lowest
        /// low, last close, summed volume. The new bar is dated at its first bar (at midnight for
        /// daily bars).
        /// </summary>
        private static List<cxBar> Grupla(List<cxBar> kaynak, Func<DateTime, DateTime> anahtar, bool gunlukTarih = false)
        {
            var sonuc = new List<cxBar>();
            cxBar cur = null;
            DateTime curKey = DateTime.MinValue;
            foreach (cxBar b in kaynak)
            {
                DateTime k = anahtar(b.Date);
                if (cur == null || k != curKey)
                {
                    cur = b.Kopya();
                    if (gunlukTarih)
                        cur.Date = b.Date.Date;
                    curKey = k;
                    sonuc.Add(cur);
                }
                else
                {
                    Birlestir(cur, b);
                }
            }
            return sonuc;
        }

        /// <summary>Minute bars of one day are joined in blocks of dakika minutes from that day's first bar.</summary>
        private static List<cxBar> DakikaGrupla(List<cxBar> kaynak, int dakika)
        {
            var sonuc = new List<cxBar>();
            cxBar cur = null;
            DateTime gunBasi = DateTime.MinValue;
            long curBlok = -1;
            foreach (cxBar b in kaynak)
            {
                if (cur == null || b.Date.Date != gunBasi.Date)
                {
                    gunBasi = b.Date;
                    curBlok = -1;
                }
                long blok = (long)((b.Date - gunBasi).TotalMinutes / dakika);
                if (blok != curBlok)
                {
                    cur = b.Kopya();
                    cur.Date = gunBasi.AddMinutes(blok * dakika);
                    curBlok = blok;
                    sonuc.Add(cur);
                }
                else
                {
                    Birlestir(cur, b);
                }
            }
            return sonuc;
        }

        private static void Birlestir(cxBar hedef, cxBar b)
        {
            hedef.High = Math.Max(hedef.High, b.High);
            hedef.Low = Math.Min(hedef.Low, b.Low);
            hedef.Close = b.Close;
            hedef.Vol += b.Vol;
        }
    }
}
