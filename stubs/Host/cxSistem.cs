// Stand-in for the host trading platform: a plain stand-in, not a rebuilt platform.
// cxSistem is the object the host hands to a system or indicator: the current symbol and
// period with their bars (read from the data folder), price and indicator series computed
// from those bars, the chart lines and drawings (recorded in Cizimler and printed, one line
// each, on standard output), and a few queries about other symbols.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ideal
{
    public partial class cxSistem
    {
        private const int CizgiSayisi = 50;

        private readonly object _kilit = new object();
        private string _sembol = "";
        private string _periyot = "G";
        private List<cxBar> _grafikVerileri;

        /// <summary>
        /// The host's named systems, for SistemGetir: each runs on a fresh cxSistem of the asked
        /// symbol and period and fills its lines. Empty until the host part registers some.
        /// </summary>
        public static Dictionary<string, Action<cxSistem>> Dictionary { get; } =
            new Dictionary<string, Action<cxSistem>>(StringComparer.OrdinalIgnoreCase);

        public cxSistem()
        {
            Cizgiler = new List<Cizgi>(CizgiSayisi);
            for (int i = 0; i < CizgiSayisi; i++)
                Cizgiler.Add(new Cizgi(this, i));
        }

        public cxSistem(string sembol, string periyot) : this()
        {
            Sembol = sembol;
            Periyot = periyot;
        }

        /// <summary>Full symbol, e.g. IMKBH'EREGL. Changing it drops the loaded bars.</summary>
        public string Sembol
        {
            get { return _sembol; }
            set
            {
                lock (_kilit)
                {
                    _sembol = value ?? "";
                    _grafikVerileri = null;
                }
            }
        }

        /// <summary>Period: minutes ("1", "5", "60", "240" …), "G" day, "H" week, "A" month.</summary>
        public string Periyot
        {
            get { return _periyot; }
            set
            {
                lock (_kilit)
                {
                    _periyot = value ?? "";
                    _grafikVerileri = null;
                }
            }
        }

        /// <summary>The bars of Sembol and Periyot, read from the data folder when first asked for.</summary>
        public List<cxBar> GrafikVerileri
        {
            get
            {
                lock (_kilit)
                {
                    if (_grafikVerileri == null)
                    {
                        var liste = new List<cxBar>();
                        cxBar.Read(_sembol, _periyot, liste);
                        _grafikVerileri = liste;
                    }
                    return _grafikVerileri;
                }
            }
        }

        /// <summary>The host's licence flag; the stand-in grants nothing.</summary>
        public bool WELROVIO
        {
            get { return false; }
        }

        public bool BaglantiVar
        {
            get { return true; }
        }

        /// <summary>Today, dd.MM.yyyy.</summary>
        public string Tarih
        {
            get { return DateTime.Now.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture); }
        }

        /// <summary>The time now, HH:mm:ss.</summary>
        public string Saat
        {
            get { return DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture); }
        }

        public void Mesaj(string mesaj)
        {
            Console.WriteLine("MESAJ " + Tek(mesaj));
        }

        /// <summary>
        /// The host would download the symbol's bars; the stand-in reloads them from the data
        /// folder and throws when it has none for that period.
        /// </summary>
        public void GrafikVerisiIndir(string sembol, string periyot)
        {
            cxBar.Unut(sembol);
            lock (_kilit)
            {
                if (string.Equals(sembol, _sembol, StringComparison.Ordinal) && string.Equals(periyot, _periyot, StringComparison.Ordinal))
                    _grafikVerileri = null;
            }
            int adet = cxBar.Yukle(sembol, periyot).Count;
            Console.WriteLine("VERI GrafikVerisiIndir sembol=" + sembol + " periyot=" + periyot + " bar=" + adet);
            if (adet == 0)
                throw new InvalidOperationException(sembol + " " + periyot + " için veri yok: " + HostData.BarDosyasi(sembol, periyot));
        }

        /// <summary>
        /// Runs the named system of Dictionary on the symbol and period and returns it with its
        /// lines; null when no system has that name.
        /// </summary>
        public cxSistem SistemGetir(string ad, string sembol, string periyot)
        {
            Action<cxSistem> tanim;
            lock (Dictionary)
            {
                if (ad == null || !Dictionary.TryGetValue(ad, out tanim))
                    tanim = null;
            }
            Console.WriteLine("SISTEM SistemGetir ad=" + ad + " sembol=" + sembol + " periyot=" + periyot + (tanim == null ? " (tanimsiz)" : ""));
            if (tanim == null)
                return null;

            var s = new cxSistem(sembol, periyot);
            tanim(s);
            return s;
        }

        /// <summary>Defines a symbol (when not yet defined) and returns its record; basamak is its price decimals.</summary>
        public cxBasic SembolTanimla(string sembol, int basamak)
        {
            cxBasic b = cxBasic.Tanimla(sembol);
            Console.WriteLine("SEMBOL SembolTanimla sembol=" + sembol + " basamak=" + basamak);
            return b;
        }

        /// <summary>Surface data of a defined symbol, from its definition, daily bars and depth; null when not defined.</summary>
        public YuzeyselVeri YuzeyselVeriOku(string sembol)
        {
            cxBasic b = cxBasic.Bul(sembol);
            if (b == null)
                return null;

            List<cxBar> g = cxBar.Yukle(sembol, "G");
            float son = g.Count > 0 ? g[g.Count - 1].Close : 0f;
            float alis = son, satis = son;
            Dictionary<string, cxDepth> derinlikler = cxDepth.Dictionary;
            if (derinlikler != null && derinlikler.TryGetValue(sembol.Trim(), out cxDepth d))
            {
                if (d.Bids != null && d.Bids.Count > 0)
                    alis = (float)d.Bids.Max(x => x.Price);
                if (d.Asks != null && d.Asks.Count > 0)
                    satis = (float)d.Asks.Min(x => x.Price);
            }

            return new YuzeyselVeri
            {
                Prefix = b.Prefix,
                Sector = b.Sector,
                FI182 = b.FI182,
                BidPrice = alis,
                AskPrice = satis,
                NetDifWeek1 = Yuzde(g, t => t.AddDays(-7), dahil: true)
            };
        }

        public class YuzeyselVeri
        {
            public string Prefix { get; set; }
            public string Sector { get; set; }
            /// <summary>Percent change of the last daily close against the close one week earlier.</summary>
            public float NetDifWeek1 { get; set; }
            /// <summary>1 when the symbol trades under gross settlement or a penalty.</summary>
            public float FI182 { get; set; }
            public float BidPrice { get; set; }
            public float AskPrice { get; set; }
        }

        /// <summary>Last daily close of the symbol; 0 without data.</summary>
        public float SonFiyat(string sembol)
        {
            List<cxBar> g = cxBar.Yukle(sembol, "G");
            return g.Count > 0 ? g[g.Count - 1].Close : 0f;
        }

        /// <summary>Percent change of the last daily close against the one before.</summary>
        public float YuzdeGun(string sembol)
        {
            List<cxBar> g = cxBar.Yukle(sembol, "G");
            if (g.Count < 2 || g[g.Count - 2].Close == 0)
                return 0f;
            return (g[g.Count - 1].Close / g[g.Count - 2].Close - 1f) * 100f;
        }

        /// <summary>Percent change since the last close before this week (weeks start on Monday).</summary>
        public float YuzdeBuHafta(string sembol)
        {
            return Yuzde(cxBar.Yukle(sembol, "G"), t => t.Date.AddDays(-(((int)t.DayOfWeek + 6) % 7)), dahil: false);
        }

        /// <summary>Percent change since the last close before this month.</summary>
        public float YuzdeBuAy(string sembol)
        {
            return Yuzde(cxBar.Yukle(sembol, "G"), t => new DateTime(t.Year, t.Month, 1), dahil: false);
        }

        /// <summary>Percent change against the close one month earlier.</summary>
        public float YuzdeBirAy(string sembol)
        {
            return Yuzde(cxBar.Yukle(sembol, "G"), t => t.AddMonths(-1), dahil: true);
        }

        /// <summary>
        /// Percent change of the last close against the last close before (dahil: on or before)
        /// the date that sinir gives for the last bar's date; 0 when there is no such bar.
        /// </summary>
        private static float Yuzde(List<cxBar> g, Func<DateTime, DateTime> sinir, bool dahil)
        {
            if (g.Count < 2)
                return 0f;
            cxBar son = g[g.Count - 1];
            DateTime t = sinir(son.Date);
            for (int i = g.Count - 2; i >= 0; i--)
            {
                if (dahil ? g[i].Date <= t : g[i].Date < t)
                    return g[i].Close == 0 ? 0f : (son.Close / g[i].Close - 1f) * 100f;
            }
            return 0f;
        }

        /// <summary>One price series of the current bars: "Acilis", "Yuksek", "Dusuk", "Kapanis" or "Hacim".</summary>
        public List<float> GrafikFiyatSec(string fiyat)
        {
            Func<cxBar, float> sec;
            switch ((fiyat ?? "").Trim().ToLowerInvariant())
            {
                case "acilis": sec = b => b.Open; break;
                case "yuksek": sec = b => b.High; break;
                case "dusuk": sec = b => b.Low; break;
                case "kapanis": sec = b => b.Close; break;
                case "hacim": sec = b => b.Vol; break;
                default: throw new ArgumentException("Bilinmeyen fiyat: " + fiyat, nameof(fiyat));
            }
            return GrafikVerileri.Select(sec).ToList();
        }

        /// <summary>Text on one output line: line breaks shown as \n.</summary>
        private static string Tek(string s)
        {
            return (s ?? "").Replace("\r", "").Replace("\n", "\\n");
        }
    }
}
