// Stand-in for the host trading platform: a plain stand-in, not a rebuilt platform.
// The series functions of cxSistem. Each returns a new list as long as its input; where a
// window reaches before the first bar, it uses the bars there are.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ideal
{
    public partial class cxSistem
    {
        /// <summary>A new list of n copies of deger.</summary>
        public List<float> Liste(int n, float deger)
        {
            return Enumerable.Repeat(deger, Math.Max(0, n)).ToList();
        }

        /// <summary>
        /// Moving average of liste over periyot bars. yontem: "Simple", "Exp"/"Exponential",
        /// "Weighted" (linear weights, newest heaviest) or "TimeSeries" (end point of the least-
        /// squares line through the window).
        /// </summary>
        public List<float> MA(IList<float> liste, string yontem, int periyot)
        {
            if (liste == null)
                throw new ArgumentNullException(nameof(liste));
            if (periyot <= 0)
                throw new ArgumentOutOfRangeException(nameof(periyot));

            int n = liste.Count;
            var sonuc = new List<float>(n);
            switch ((yontem ?? "").Trim().ToLowerInvariant())
            {
                case "simple":
                    {
                        double toplam = 0;
                        for (int i = 0; i < n; i++)
                        {
                            toplam += liste[i];
                            if (i >= periyot)
                                toplam -= liste[i - periyot];
                            sonuc.Add((float)(toplam / Math.Min(i + 1, periyot)));
                        }
                        break;
                    }
                case "exp":
                case "exponential":
                    {
                        double k = 2.0 / (periyot + 1);
                        double ema = n > 0 ? liste[0] : 0;
                        for (int i = 0; i < n; i++)
                        {
                            ema = i == 0 ? liste[0] : ema + k * (liste[i] - ema);
                            sonuc.Add((float)ema);
                        }
                        break;
                    }
                case "weighted":
                    for (int i = 0; i < n; i++)
                    {
                        int m = Math.Min(i + 1, periyot);
                        double pay = 0, payda = 0;
                        for (int j = 0; j < m; j++)
                        {
                            double w = m - j; // j = 0 is the newest bar
                            pay += w * liste[i - j];
                            payda += w;
                        }
                        sonuc.Add((float)(pay / payda));
                    }
                    break;
                case "timeseries":
                    for (int i = 0; i < n; i++)
                    {
                        int m = Math.Min(i + 1, periyot);
                        if (m == 1)
                        {
                            sonuc.Add(liste[i]);
                            continue;
                        }
                        // x = 0 .. m-1 over the window, oldest first; the value at x = m-1.
                        double sx = 0, sy = 0, sxx = 0, sxy = 0;
                        for (int x = 0; x < m; x++)
                        {
                            double y = liste[i - m + 1 + x];
                            sx += x; sy += y; sxx += (double)x * x; sxy += x * y;
                        }
                        double egim = (m * sxy - sx * sy) / (m * sxx - sx * sx);
                        double kesen = (sy - egim * sx) / m;
                        sonuc.Add((float)(kesen + egim * (m - 1)));
                    }
                    break;
                default:
                    throw new ArgumentException("Bilinmeyen ortalama yöntemi: " + yontem, nameof(yontem));
            }
            return sonuc;
        }

        /// <summary>
        /// Average true range of the current bars over periyot bars, smoothed as Wilder did; the
        /// first periyot bars hold the plain average of the true ranges so far.
        /// </summary>
        public List<float> AverageTrueRange(int periyot)
        {
            if (periyot <= 0)
                throw new ArgumentOutOfRangeException(nameof(periyot));

            List<cxBar> bars = GrafikVerileri;
            var sonuc = new List<float>(bars.Count);
            double atr = 0, toplam = 0;
            for (int i = 0; i < bars.Count; i++)
            {
                double tr = bars[i].High - bars[i].Low;
                if (i > 0)
                {
                    double onceki = bars[i - 1].Close;
                    tr = Math.Max(tr, Math.Max(Math.Abs(bars[i].High - onceki), Math.Abs(bars[i].Low - onceki)));
                }
                if (i < periyot)
                {
                    toplam += tr;
                    atr = toplam / (i + 1);
                }
                else
                {
                    atr = (atr * (periyot - 1) + tr) / periyot;
                }
                sonuc.Add((float)atr);
            }
            return sonuc;
        }

        /// <summary>Highest value of the last periyot bars.</summary>
        public List<float> HHV(int periyot, IList<float> liste)
        {
            return Pencere(periyot, liste, (a, b) => Math.Max(a, b));
        }

        /// <summary>Lowest value of the last periyot bars.</summary>
        public List<float> LLV(int periyot, IList<float> liste)
        {
            return Pencere(periyot, liste, (a, b) => Math.Min(a, b));
        }

        /// <summary>Sum of the last periyot bars.</summary>
        public List<float> Sum(IList<float> liste, int periyot)
        {
            return Pencere(periyot, liste, (a, b) => a + b);
        }

        private static List<float> Pencere(int periyot, IList<float> liste, Func<float, float, float> birlestir)
        {
            if (liste == null)
                throw new ArgumentNullException(nameof(liste));
            if (periyot <= 0)
                throw new ArgumentOutOfRangeException(nameof(periyot));

            var sonuc = new List<float>(liste.Count);
            for (int i = 0; i < liste.Count; i++)
            {
                float v = liste[i];
                for (int j = Math.Max(0, i - periyot + 1); j < i; j++)
                    v = birlestir(v, liste[j]);
                sonuc.Add(v);
            }
            return sonuc;
        }
    }
}
