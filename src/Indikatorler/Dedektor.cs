/*
 * Derives a volatility indicator from the chart's bars. An ATR series and its weighted moving
 * average come from Sistem, and a time-series average of a scaled ATR copy serves as the baseline.
 * Both series are expressed as percentages of that baseline. The second percentage is scanned for
 * three-bar runs that mark direction changes.
 */
using System;
using System.Linq;
using ideal.Models;

namespace ideal.Indikatorler
{
    public static partial class Dedektor
    {
        public static DedektorVerileri Hesapla(dynamic Sistem, GrafikVerileri gv, int atrPeriyot = 115, int qmaPeriyot = 8, int atrmaPeriyot = 55)
        {
            int n = gv.BarSayisi;
            var r = new DedektorVerileri(n);
            // With fewer than 10 bars, the empty result is returned without calling Sistem.
            if (n < 10) return r;

            // 1. VQ (DVQ) Calculation
            dynamic atr = Sistem.AverageTrueRange(atrPeriyot);
            dynamic qma = Sistem.MA(atr, "Weighted", qmaPeriyot);

            var vq = Enumerable.Repeat(0.0f, n).ToList();
            int vqSayisi = (int)Math.Min(n, atr.Count);
            // Index 0 stays 0 because the loop starts at 1.
            for (int i = 1; i < vqSayisi; i++) vq[i] = (float)(atr[i] * 0.9999f);

            // 2. VHI (ATRMA) Calculation
            dynamic tmp = Sistem.MA(vq, "TimeSeries", atrmaPeriyot);
            string pYon = "";

            // 3. Extraction Logic
            int sayi = (int)Math.Min(n, Math.Min(qma.Count, tmp.Count));
            for (int i = 1; i < sayi; i++)
            {
                r.Atr[i] = (float)(i < atr.Count ? atr[i] : 0f);
                r.Qma[i] = (float)(i < qma.Count ? qma[i] : 0f);
                r.AtrMa[i] = (float)(i < tmp.Count ? tmp[i] : 0f);

                // Example: atr 2 and baseline 2 gives 2/2*100-100+1 = 1. A zero baseline yields 0.
                r.VhiYuzde[i] = (float)(i < atr.Count && i < tmp.Count && tmp[i] != 0 ? atr[i] / tmp[i] * 100 - 100 + 1 : 0f); // % hesaplaması

                r.Mom1[i] = (float)(i < qma.Count && i < tmp.Count && tmp[i] != 0 ? qma[i] / tmp[i] * 100 - 100 + 1 : 0f);
            }

            for (int i = 3; i < n; i++)
            {
                // pYon records only a switch. After rising bars 0–3 mark bar 3, further rises add
                // nothing until a falling run occurs.
                if (r.Mom1[i] > r.Mom1[i-1] && r.Mom1[i-1] > r.Mom1[i-2] && r.Mom1[i-2] > r.Mom1[i-3] && pYon != "A")
                {
                    pYon = "A";
                    r.YonABarlar.Add(i);
                }
                if (r.Mom1[i] < r.Mom1[i-1] && r.Mom1[i-1] < r.Mom1[i-2] && r.Mom1[i-2] < r.Mom1[i-3] && pYon != "S")
                {
                    pYon = "S";
                    r.YonSBarlar.Add(i);
                }
            }

            // Keeps up to the last three marked bars, each paired with its Mom1 value.
            r.Son3A = r.YonABarlar.Skip(Math.Max(0, r.YonABarlar.Count - 3)).Select(b => (b, r.Mom1[b])).ToList();
            r.Son3S = r.YonSBarlar.Skip(Math.Max(0, r.YonSBarlar.Count - 3)).Select(b => (b, r.Mom1[b])).ToList();

            return r;
        }
    }
}
