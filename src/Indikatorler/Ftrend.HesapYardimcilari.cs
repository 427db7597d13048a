using System;
using System.Collections.Generic;
using System.Linq;

namespace ideal.Indikatorler
{
    public static partial class Ftrend
    {
        // TradingView ta.ema: NaN (na) until len valid values have come, seeded with their plain
        // average, then the usual EMA; a NaN input starts the seeding again.
        private static List<float> EmaPine(List<float> src, int len)
        {
            var res = Enumerable.Repeat(float.NaN, src.Count).ToList();
            float alpha = 2f / (len + 1f);
            int gecerli = 0;
            double toplam = 0;
            for (int i = 0; i < src.Count; i++)
            {
                if (!MathEx.IsNum(src[i])) { gecerli = 0; toplam = 0; continue; }
                if (i > 0 && MathEx.IsNum(res[i - 1])) { res[i] = alpha * src[i] + (1 - alpha) * res[i - 1]; continue; }
                toplam += src[i];
                if (++gecerli == len) res[i] = (float)(toplam / len);
            }
            return res;
        }

        // TradingView ta.atr: Wilder average (RMA) of the true range, seeded with the plain
        // average of the first len ranges; NaN before that.
        private static List<float> AtrPine(List<float> h, List<float> l, List<float> c, int len)
        {
            var res = Enumerable.Repeat(float.NaN, c.Count).ToList();
            double toplam = 0;
            for (int i = 0; i < c.Count; i++)
            {
                float tr = i == 0 ? h[i] - l[i] : Math.Max(h[i] - l[i], Math.Max(Math.Abs(h[i] - c[i - 1]), Math.Abs(l[i] - c[i - 1])));
                if (i >= len) { res[i] = (res[i - 1] * (len - 1) + tr) / len; continue; }
                toplam += tr;
                if (i == len - 1) res[i] = (float)(toplam / len);
            }
            return res;
        }

        // TradingView nz(onceki, simdiki): the previous bar's value, or this bar's while it is NaN.
        private static float Safe(float onceki, float simdiki) => MathEx.IsNum(onceki) ? onceki : simdiki;

        /// <summary>
        /// One band set: the short band sits atr × multi above upin, the long band the same below
        /// dnin. While ema1 stays on the right side of a band, the band only moves towards it
        /// (long up, short down). ema1 closing over the previous short band turns the trend bull,
        /// under the previous long band bear; before the first turn the side of ema1 against
        /// esmavg decides. Supt is the long band in a bull trend and the short band in a bear one.
        /// </summary>
        private static FunResult FunCore(dynamic Sistem, List<float> esmavg, List<float> ema1, List<float> upin, List<float> dnin, List<float> atr, float multi)
        {
            var r = new FunResult();
            int trend = 0;
            for (int i = 0; i < ema1.Count; i++)
            {
                float yeniShort = upin[i] + atr[i] * multi;
                float yeniLong = dnin[i] - atr[i] * multi;
                float oncekiShort = i > 0 ? r.ShortBand[i - 1] : float.NaN;
                float oncekiLong = i > 0 ? r.LongBand[i - 1] : float.NaN;
                float kaynak = ema1[i], oncekiKaynak = i > 0 ? ema1[i - 1] : float.NaN;

                float longBand = oncekiKaynak > oncekiLong && kaynak > oncekiLong ? Math.Max(oncekiLong, yeniLong) : yeniLong;
                float shortBand = oncekiKaynak < oncekiShort && kaynak < oncekiShort ? Math.Min(oncekiShort, yeniShort) : yeniShort;

                if (trend == 0 && MathEx.IsNum(kaynak) && MathEx.IsNum(esmavg[i])) trend = kaynak >= esmavg[i] ? 1 : -1;
                else if (trend != 1 && kaynak > oncekiShort) trend = 1;
                else if (trend != -1 && kaynak < oncekiLong) trend = -1;

                r.NewShort.Add(yeniShort);
                r.NewLong.Add(yeniLong);
                r.ShortBand.Add(shortBand);
                r.LongBand.Add(longBand);
                r.Supt.Add(trend == 1 ? longBand : trend == -1 ? shortBand : float.NaN);
            }
            return r;
        }

        private sealed class NoktaYonSonuc
        {
            public List<float> Nokta = new List<float>();
            public List<string> Yon = new List<string>();
        }

        /// <summary>
        /// Yon is "BOĞA" while Supt is the long band and "AYI" while it is the short band ("" with
        /// no value). The point (Nokta) marks the level where the line last stood flat: it starts
        /// on the line when the direction turns, moves to the line on every bar the line does not
        /// move, and waits on its step while the line moves, so the points form a staircase.
        /// </summary>
        private static NoktaYonSonuc HesaplaNoktaYon(List<float> shortBand, List<float> longBand, List<float> supt)
        {
            var r = new NoktaYonSonuc();
            for (int i = 0; i < supt.Count; i++)
            {
                string yon = !MathEx.IsNum(supt[i]) ? "" : supt[i] == longBand[i] ? "BOĞA" : "AYI";
                bool yeniYon = i == 0 || yon != r.Yon[i - 1];
                bool yatay = i > 0 && supt[i] == supt[i - 1];
                r.Yon.Add(yon);
                r.Nokta.Add(yon == "" ? float.NaN : yeniYon || yatay ? supt[i] : r.Nokta[i - 1]);
            }
            return r;
        }

        // Bars the direction has held, the turning bar being 1; 0 without a direction.
        private static List<int> HesaplaSuptSayac(List<string> yon)
        {
            var sayac = new List<int>();
            for (int i = 0; i < yon.Count; i++)
                sayac.Add(yon[i] == "" ? 0 : i > 0 && yon[i] == yon[i - 1] ? sayac[i - 1] + 1 : 1);
            return sayac;
        }

        // Steps the points have climbed since the direction turned "BOĞA"; 0 under any other direction.
        private static List<int> HesaplaNoktaBogaSayac(List<float> nokta, List<string> yon) => BasamakSay(nokta, yon, "BOĞA", 1);

        // Steps the points have come down since the direction turned "AYI".
        private static List<int> HesaplaNoktaAyiSayac(List<float> nokta, List<string> yon) => BasamakSay(nokta, yon, "AYI", -1);

        private static List<int> BasamakSay(List<float> nokta, List<string> yon, string taraf, int isaret)
        {
            var sayac = new List<int>();
            for (int i = 0; i < nokta.Count; i++)
            {
                bool devam = i > 0 && yon[i] == taraf && yon[i - 1] == taraf;
                sayac.Add(yon[i] != taraf ? 0 : !devam ? 0 : sayac[i - 1] + ((nokta[i] - nokta[i - 1]) * isaret > 0 ? 1 : 0));
            }
            return sayac;
        }

        // Where the close stands against the point: the point is a flat level, so a cross is
        // read against the level of the bar itself.
        private static string HesaplaFiyatNoktaNeresindeBar(List<float> c, List<float> nokta, int i) => FiyatNeresinde(c, nokta, i, true);

        // Where the close stands against the line, which moves: a cross compares each close with
        // the line on its own bar.
        private static string HesaplaFiyatCizgiNeresindeBar(List<float> c, List<float> cizgi, int i) => FiyatNeresinde(c, cizgi, i, false);

        private static string FiyatNeresinde(List<float> c, List<float> seri, int i, bool sabitSeviye)
        {
            if (!MathEx.IsNum(seri[i])) return "";
            string Kesis(int k)
            {
                if (k < 1) return "";
                float simdi = seri[k], once = sabitSeviye ? seri[k] : seri[k - 1];
                if (!MathEx.IsNum(once)) return "";
                return c[k - 1] <= once && c[k] > simdi ? "Yukarı Kırdı" : c[k - 1] >= once && c[k] < simdi ? "Aşağı Kırdı" : "";
            }
            string bu = Kesis(i);
            if (bu != "") return bu;
            string onceki = i > 0 && MathEx.IsNum(seri[i - 1]) ? Kesis(i - 1) : "";
            if (onceki != "") return "ÖncekiBar " + onceki;
            return c[i] >= seri[i] ? "Üstünde" : "Altında";
        }

        /// <summary>
        /// Slope of each bar against the previous one ("Yükselen", "Düşen", "Yatay"; "" with no
        /// value) and how many bars in a row it has kept. With esitteYonKorunur an unchanged
        /// value keeps the last slope instead of "Yatay".
        /// </summary>
        private static Tuple<List<string>, List<int>> TrendVeSayac_OncekiBar(List<float> seri, bool esitteYonKorunur)
        {
            var egim = new List<string>();
            var sayac = new List<int>();
            for (int i = 0; i < seri.Count; i++)
            {
                float x = seri[i], once = i > 0 ? seri[i - 1] : float.NaN;
                string onceEgim = i > 0 ? egim[i - 1] : "";
                string e = !MathEx.IsNum(x) || !MathEx.IsNum(once) ? ""
                    : x > once ? "Yükselen" : x < once ? "Düşen"
                    : esitteYonKorunur && onceEgim != "" ? onceEgim : "Yatay";
                egim.Add(e);
                sayac.Add(e == "" ? 0 : e == onceEgim ? sayac[i - 1] + 1 : 1);
            }
            return Tuple.Create(egim, sayac);
        }

        // The points stand still between steps, so their slope is the slope of the last step.
        private static Tuple<List<string>, List<int>> TrendVeSayac_NoktaSonGecerli(List<float> nokta) => TrendVeSayac_OncekiBar(nokta, true);
    }
}
