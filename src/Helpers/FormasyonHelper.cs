/*
 * Derives chart-pattern measures from the top and dip pivots in an FpivotVerileri and the close,
 * high and low series (C, H, L) of a GrafikVerileri. Bar indexes come from TepeBarlar/DipBarlar
 * and prices from TepeDegerler/DipDegerler. Some methods return lists of length N, most of them
 * filled only at slot N-1; others write their results straight into fields of d. Several read what
 * earlier steps stored in d (FormasyonTrendi, FormasyonOnayaUzaklik, HareketlilikOrtalamasi,
 * HareketlilikOrtalamasi2), so those must be filled first for current results. Pivot lists are
 * walked as if sorted by ascending bar, and the private Lowest/Highest helpers return window
 * extremes with offsets counted from the window start.
 */
using ideal.Indikatorler;
using ideal.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ideal.Helpers
{
    public static class FormasyonHelper
    {
        /// <summary>
        /// Builds four straight-line series of length N. t3 and d3 run through the third-last and
        /// last top or dip; t2 and d2 run through the second-last and last. A side with too few
        /// pivots yields an all-zero list. ort3 and ort2 are shared start bars, and every bar
        /// before them stays 0, so lines of the same span begin together. The tuple item named
        /// lastBar carries the last top bar. The inner tuple holds the last top value, last dip bar
        /// and last dip value; the bars are -1 and the values 0 when fewer than two pivots exist.
        /// </summary>
        public static (List<float> t3, List<float> d3, List<float> t2, List<float> d2, int ort3, int ort2, int lastBar, (float lastTepe, int lastDip, float lastDipValue)) HesaplaPivotSerileri(
            FpivotVerileri d, int N)
        {
            // === Yardımcı: iki nokta arası eğilim serisi ===
            List<float> BuildAlignedSerie(int ad, int xA, float yA, int xB, float yB, int ortakBaslangic)
            {
                // Pre-sized list of ad zeros, so indexes below ortakBaslangic keep 0; with ad of
                // zero the empty list is returned as is.
                var s = new List<float>(new float[ad]);
                if (ad <= 0) return s;

                // Line through (xA,yA) and (xB,yB), evaluated at each bar index i. Example: xA=10,
                // yA=100, xB=20, yB=120 gives slope 2 and intercept 80, so bar 25 gets 130. Equal
                // x values give a flat line at yA.
                float slope = (xB == xA) ? 0f : (yB - yA) / (xB - xA);
                float intercept = yA - slope * xA;

                // Math.Max keeps a negative start from indexing before 0; bars after xB are
                // extrapolated along the same line.
                for (int i = Math.Max(0, ortakBaslangic); i < ad; i++)
                    s[i] = slope * i + intercept;

                return s;
            }

            // === Uygun T3/D3 ve T2/D2 seçimi ===
            bool hasT3 = d.TepeBarlar.Count >= 3;
            // Pivots are taken from the ends of the lists (last, second-last, third-last). Missing
            // ones fall back to bar -1 and value 0, which only feed a series when the matching has
            // flag is true but still flow out through the return tuple.
            bool hasT2 = d.TepeBarlar.Count >= 2;
            int lastTepe = hasT2 ? d.TepeBarlar[d.TepeBarlar.Count - 1] : -1;
            float lastTepeValue = hasT2 ? d.TepeDegerler[d.TepeDegerler.Count - 1] : 0f;

            int prevTepe = hasT2 ? d.TepeBarlar[d.TepeBarlar.Count - 2] : -1;
            float prevTepeValue = hasT2 ? d.TepeDegerler[d.TepeBarlar.Count - 2] : 0f;

            int prev2Tepe = hasT3 ? d.TepeBarlar[d.TepeBarlar.Count - 3] : -1;
            float prev2TepeValue = hasT3 ? d.TepeDegerler[d.TepeBarlar.Count - 3] : 0f;

            bool hasD3 = d.DipBarlar.Count >= 3;
            bool hasD2 = d.DipBarlar.Count >= 2;
            int lastDip = hasD2 ? d.DipBarlar[d.DipBarlar.Count - 1] : -1;
            float lastDipValue = hasD2 ? d.DipDegerler[d.DipDegerler.Count - 1] : 0f;

            int prevDip = hasD2 ? d.DipBarlar[d.DipBarlar.Count - 2] : -1;
            float prevDipValue = hasD2 ? d.DipDegerler[d.DipBarlar.Count - 2] : 0f;

            int prev2Dip = hasD3 ? d.DipBarlar[d.DipBarlar.Count - 3] : -1;
            float prev2DipValue = hasD3 ? d.DipDegerler[d.DipBarlar.Count - 3] : 0f;

            // === Barlar üzerinden ortak başlangıç ===
            int ort3 = 0;
            // ort3 is the earlier of the third-last top and third-last dip, so both lines start at
            // the same bar. Example: third-last top at 40 and third-last dip at 35 give ort3 = 35.
            // When only one side has three pivots, that side's own span is used. When neither
            // does, ort3 stays 0.
            if (hasT3 && hasD3)
                ort3 = Math.Min(prev2Tepe, prev2Dip);
            else if (hasT3)
                ort3 = Math.Min(prev2Tepe, lastTepe);
            else if (hasD3)
                ort3 = Math.Min(prev2Dip, lastDip);

            // Same choice for the two-pivot lines, based on the second-last top and dip.
            int ort2 = 0;
            if (hasT2 && hasD2)
                ort2 = Math.Min(prevTepe, prevDip);
            else if (hasT2)
                ort2 = Math.Min(prevTepe, lastTepe);
            else if (hasD2)
                ort2 = Math.Min(prevDip, lastDip);

            // === Serilerin oluşturulması ===
            var t3 = hasT3 ? BuildAlignedSerie(N, prev2Tepe, prev2TepeValue, lastTepe, lastTepeValue, ort3)
            : new List<float>(new float[N]);

            var d3 = hasD3 ? BuildAlignedSerie(N, prev2Dip, prev2DipValue, lastDip, lastDipValue, ort3)
                           : new List<float>(new float[N]);

            var t2 = hasT2 ? BuildAlignedSerie(N, prevTepe, prevTepeValue, lastTepe, lastTepeValue, ort2)
                           : new List<float>(new float[N]);

            var d2 = hasD2 ? BuildAlignedSerie(N, prevDip, prevDipValue, lastDip, lastDipValue, ort2)
                           : new List<float>(new float[N]);

            return (t3, d3, t2, d2, ort3, ort2, lastTepe, (lastTepeValue, lastDip, lastDipValue));
        }

        /// <summary>
        /// Labels every bar from 0 to N-1 using only pivots at or before that bar, so each label
        /// reflects the structure known at that bar. The base label is BOĞA or AYI from the side of
        /// the last pivot. A (stop) suffix is added when the close crosses the price at the
        /// confirmation bar (last pivot bar + nbar - 1). A (BozulmuşFormasyon) suffix replaces it
        /// when price after the last pivot passes that pivot's value.
        /// </summary>
        public static List<string> HesaplaFormasyonTrendi(FpivotVerileri d, GrafikVerileri gv, int N, int nbar = 6)
        {
            // Filled with NÖTR up front so bars skipped by continue, and the whole list when a
            // side has no pivots, keep that label.
            var trend = new List<string>(N);
            for (int i = 0; i < N; i++)
                trend.Add("NÖTR");
            if (d.TepeBarlar.Count < 1 || d.DipBarlar.Count < 1)
                return trend;

            for (int bar = 0; bar < N; bar++)
            {
                // The prefix scan stops at the first pivot after bar, which relies on ascending
                // bar order in TepeBarlar and DipBarlar. Both prefixes are rebuilt for every bar,
                // so the cost grows with N times the pivot count.
                List<int> tepeler = new List<int>();
                for (int j = 0; j < d.TepeBarlar.Count; j++)
                {
                    int pivot = d.TepeBarlar[j];
                    if (pivot > bar) break;
                    tepeler.Add(pivot);
                }
                List<int> dipler = new List<int>();
                for (int j = 0; j < d.DipBarlar.Count; j++)
                {
                    int pivot = d.DipBarlar[j];
                    if (pivot > bar) break;
                    dipler.Add(pivot);
                }
                if (tepeler.Count == 0 || dipler.Count == 0) continue;

                // SON PIVOT NERESİYSE
                string lastPivotSide = FormasyonVeTrendler.GetLastPivotSide(tepeler, dipler);
                string basetrend;
                // Only DIP and TEPE give a side; any other result leaves the bar NÖTR.
                if (lastPivotSide == "DIP")
                    basetrend = "BOĞA";
                else if (lastPivotSide == "TEPE")
                    basetrend = "AYI";
                else
                    continue;

                string t = basetrend;
                // Close of the bar being labelled; it is compared with a price at the confirmation
                // bar.
                float y = gv.C[bar];

                if (basetrend == "BOĞA")
                {
                    int lastDipBar = dipler[dipler.Count - 1];
                    // Confirmation bar: with nbar 6 and the last dip at bar 40 it is 45, and a
                    // close under L[45] gives BOĞA(stop). yp is bounded only by gv.L.Count, not by
                    // bar; when it lies past the data the stop test is skipped.
                    int yp = lastDipBar + nbar - 1;
                    // En uçtaki DİP fiyatı
                    if (yp < gv.L.Count && y < gv.L[yp])
                        t = "BOĞA(stop)";
                }
                else
                {
                    int lastTepeBar = tepeler[tepeler.Count - 1];
                    // Bear mirror: a close above H at the last top bar + nbar - 1 gives AYI(stop).
                    int yp = lastTepeBar + nbar - 1;
                    // En uçtaki TEPE fiyatı
                    if (yp < gv.H.Count && y > gv.H[yp])
                        t = "AYI(stop)";
                }

                // --------- Bozulmuş BOĞA TREND -------
                if (basetrend == "BOĞA")
                {
                    // dipler is a prefix of DipBarlar, so its last index also picks the matching
                    // price in DipDegerler. A value of 0 (null or short list) skips the
                    // broken-formation test.
                    int lastDipIndex = dipler.Count - 1;
                    int lastDipBar = dipler[lastDipIndex];
                    float lastDipValue = d.DipDegerler != null && d.DipDegerler.Count > lastDipIndex
                        ? d.DipDegerler[lastDipIndex]
                        : 0f;

                    // Needs at least one bar between the dip and bar, inclusive of bar. Example: a
                    // dip of 100 at bar 40 followed by lows of 102 and 99 gives
                    // BOĞA(BozulmuşFormasyon) at bar 42. That label overrides any (stop) set above
                    // because it is assigned later.
                    if (lastDipValue > 0f && lastDipBar + 1 <= bar && bar < gv.L.Count)
                    {
                        float minAfter = float.MaxValue;
                        int endIdx = Math.Min(bar, gv.L.Count - 1);

                        for (int k = lastDipBar + 1; k <= endIdx; k++)
                        {
                            if (gv.L[k] < minAfter)
                                minAfter = gv.L[k];
                        }

                        if (minAfter < lastDipValue)
                            t = "BOĞA(BozulmuşFormasyon)";
                    }
                }
                // --------- Bozulmuş AYI TREND -------
                else if (basetrend == "AYI")
                {
                    // Mirror for tops: any high after the last top, up to and including bar, above
                    // the top price turns the label into AYI(BozulmuşFormasyon).
                    int lastTepeIndex = tepeler.Count - 1;
                    int lastTepeBar = tepeler[lastTepeIndex];
                    float lastTepeValue = d.TepeDegerler != null && d.TepeDegerler.Count > lastTepeIndex
                        ? d.TepeDegerler[lastTepeIndex]
                        : 0f;

                    if (lastTepeValue > 0f && lastTepeBar + 1 <= bar && bar < gv.H.Count)
                    {
                        float maxAfter = float.MinValue;
                        int endIdx = Math.Min(bar, gv.H.Count - 1);

                        for (int k = lastTepeBar + 1; k <= endIdx; k++)
                        {
                            if (gv.H[k] > maxAfter)
                                maxAfter = gv.H[k];
                        }

                        if (maxAfter > lastTepeValue)
                            t = "AYI(BozulmuşFormasyon)";
                    }
                }

                // Only bars that reached a side are written here; all others keep NÖTR.
                trend[bar] = t;
            }

            return trend;
        }

        /// <summary>
        /// Same per-bar walk with the same base and (stop) rules as HesaplaFormasyonTrendi, but
        /// without the broken-formation pass. Its labels are therefore only NÖTR, BOĞA, AYI,
        /// BOĞA(stop) and AYI(stop).
        /// </summary>
        public static List<string> HesaplaFormasyonTrendieski(FpivotVerileri d, GrafikVerileri gv, int N, int nbar = 6)
        {
            var trend = new List<string>(N);
            for (int i = 0; i < N; i++)
                trend.Add("NÖTR");
            if (d.TepeBarlar.Count < 1 || d.DipBarlar.Count < 1)
                return trend;

            for (int bar = 0; bar < N; bar++)
            {
                // barın sonuna KADAR olan tepeleri bul
                var tepeler = new List<int>();
                for (int j = 0; j < d.TepeBarlar.Count; j++)
                {
                    int pivot = d.TepeBarlar[j];
                    if (pivot > bar) break;
                    tepeler.Add(pivot);
                }
                // barın sonuna KADAR olan dipleri bul
                var dipler = new List<int>();
                for (int j = 0; j < d.DipBarlar.Count; j++)
                {
                    int pivot = d.DipBarlar[j];
                    if (pivot > bar) break;
                    dipler.Add(pivot);
                }
                if (tepeler.Count == 0 || dipler.Count == 0) continue;

                // SON PIVOT NERESİYSE  
                string lastPivotSide = FormasyonVeTrendler.GetLastPivotSide(tepeler, dipler);
                string basetrend;
                if (lastPivotSide == "DIP")
                    basetrend = "BOĞA";
                else if (lastPivotSide == "TEPE")
                    basetrend = "AYI";
                else
                    continue;

                string t = basetrend;
                float y = gv.C[bar];

                if (basetrend == "BOĞA")
                {
                    int lastDipBar = dipler[dipler.Count - 1];
                    int yp = lastDipBar + nbar - 1;
                    // En uçtaki DİP fiyatı
                    if (yp < gv.L.Count && y < gv.L[yp])
                        t = "BOĞA(stop)";
                }
                else if (basetrend == "AYI")
                {
                    int lastTepeBar = tepeler[tepeler.Count - 1];
                    int yp = lastTepeBar + nbar - 1;
                    // En uçtaki TEPE fiyatı
                    if (yp < gv.H.Count && y > gv.H[yp])
                        t = "AYI(stop)";
                }

                trend[bar] = t;
            }

            return trend;
        }


        /// <summary>
        /// Writes one number, at slot N-1: N minus (last pivot bar + nbar), for the side GetAyiBoga
        /// reports over the full pivot lists. Example: N=200, last top at 180 and nbar 6 give 14,
        /// while a top at 197 gives -3. All other slots stay 0, as does N-1 when a side has no
        /// pivots or the side is neither AYI nor BOĞA.
        /// </summary>
        public static List<int> HesaplaFormasyonOnayBarSayisi(FpivotVerileri d, GrafikVerileri gv, int N, int nbar)
        {
            var result = new List<int>(new int[N]);
            if (d.TepeBarlar.Count < 1 || d.DipBarlar.Count < 1)
                return result;

            string trendlist = FormasyonVeTrendler.GetAyiBoga(d.TepeBarlar, d.DipBarlar);

            if (trendlist == "AYI")
            {
                int lastTepeBar = d.TepeBarlar[d.TepeBarlar.Count - 1];
                int bar2 = lastTepeBar + nbar;
                int barsBetween = N - bar2;
                result[(N - 1)] = barsBetween;
            }
            else if (trendlist == "BOĞA")
            {
                int lastDipBar = d.DipBarlar[d.DipBarlar.Count - 1];
                int bar2 = lastDipBar + nbar;
                int barsBetween = N - bar2;
                result[(N - 1)] = barsBetween;
            }
            return result;
        }

        /// <summary>
        /// Zeroes the list in place, keeping its Count and the same list instance.
        /// </summary>
        static void ClearList(List<float> list)
        {
            for (int i = 0; i < list.Count; i++)
                list[i] = 0;
        }
        /// <summary>
        /// Percent distance from the latest close to the confirmation price at last pivot bar +
        /// nbar - 1: L on the bull side, H on the bear side. Example: L of 95 against a last close
        /// of 100 gives (95-100)/100*100 = -5. The close comes from the end of gv.C while the value
        /// lands at index N-1. When the confirmation bar lies beyond the series, the slot stays 0.
        /// </summary>
        public static List<float> HesaplaFormasyonOnayaUzaklik(FpivotVerileri d, GrafikVerileri gv, int N, int nbar)
        {
            var result = new List<float>(new float[N]);
            if (d.TepeBarlar.Count < 1 || d.DipBarlar.Count < 1)
            {
                return result;
            }

            string ayiboga = FormasyonVeTrendler.GetAyiBoga(d.TepeBarlar, d.DipBarlar);
            float sonKapanis = gv.C[gv.C.Count - 1];

            if (ayiboga == "BOĞA")
            {
                int lastDipBar = d.DipBarlar[d.DipBarlar.Count - 1];
                int firstD1BreakBar = lastDipBar + nbar - 1;
                if (firstD1BreakBar < gv.L.Count)
                {
                    float firstD1BreakPrice = gv.L[firstD1BreakBar];
                    float distance = firstD1BreakPrice - sonKapanis;
                    result[N - 1] = ((distance / sonKapanis) * 100);
                }
            }
            else if (ayiboga == "AYI")
            {
                int lastTepeBar = d.TepeBarlar[d.TepeBarlar.Count - 1];
                int firstT1BreakBar = lastTepeBar + nbar - 1;
                if (firstT1BreakBar < gv.H.Count)
                {
                    float firstT1BreakPrice = gv.H[firstT1BreakBar];
                    float distance = firstT1BreakPrice - sonKapanis;
                    result[N - 1] = ((distance / sonKapanis) * 100);
                }
            }
            return result;
        }
        /// <summary>
        /// Per-bar version of the distance; pivots and the bull/bear side are both cut to each
        /// bar.
        /// </summary>
        public static List<float> HesaplaFormasyonOnayaUzaklik2(FpivotVerileri d, GrafikVerileri gv, int N, int nbar)
        {
            var sonuclar = new List<float>(new float[N]);
            if (d.TepeBarlar.Count < 1 || d.DipBarlar.Count < 1)
                return sonuclar;

            // Bars are limited to the shortest of N, C, H and L; slots beyond that stay 0.
            var size = Math.Min(N, Math.Min(gv.C.Count, Math.Min(gv.H.Count, gv.L.Count)));
            for (int bar = 0; bar < size; bar++)
            {
                var tepeler = new List<int>();
                for (int t = 0; t < d.TepeBarlar.Count; t++)
                {
                    int pivot = d.TepeBarlar[t];
                    if (pivot > bar) break;
                    tepeler.Add(pivot);
                }

                var dipler = new List<int>();
                for (int t = 0; t < d.DipBarlar.Count; t++)
                {
                    int pivot = d.DipBarlar[t];
                    if (pivot > bar) break;
                    dipler.Add(pivot);
                }

                if (tepeler.Count < 1 || dipler.Count < 1) continue;

                // This uses the cut lists, so each bar takes the side of its own latest pivot.
                var ayiboga = FormasyonVeTrendler.GetAyiBoga(tepeler, dipler);
                float sonKapanis = gv.C[bar];

                // Any side string other than BOĞA falls into the bear branch here. The
                // confirmation bar may lie after bar and is bounded only by the series length.
                if (ayiboga == "BOĞA")
                {
                    int lastDipBar = dipler[dipler.Count - 1];
                    int firstD1BreakBar = lastDipBar + nbar - 1;

                    if (firstD1BreakBar < gv.L.Count)
                    {
                        float firstD1BreakPrice = gv.L[firstD1BreakBar];
                        float distance = firstD1BreakPrice - sonKapanis;

                        // Measured against this bar's own close; e.g. a confirmation low of 98
                        // with a close of 100 gives -2.
                        sonuclar[bar] = ((distance / sonKapanis) * 100);
                    }
                }
                else
                {
                    int lastTepeBar = tepeler[tepeler.Count - 1];
                    int firstT1BreakBar = lastTepeBar + nbar - 1;

                    if (firstT1BreakBar < gv.H.Count)
                    {
                        float firstT1BreakPrice = gv.H[firstT1BreakBar];
                        float distance = firstT1BreakPrice - sonKapanis;

                        sonuclar[bar] = ((distance / sonKapanis) * 100);
                    }
                }
            }

            return sonuclar;
        }



        /// <summary>
        /// Averages the sizes of the last five swings and needs three tops and three dips. Each
        /// swing is the absolute percent change from its start pivot price to its end price. sonuc,
        /// the plain mean of the five, goes to the returned list at N-1. longMove, the mean of
        /// swings 1, 3, 5 plus the mean of swings 2 and 4, goes to d.HareketlilikOrtalamasi2 at
        /// N-1. Example: swings 10, 5, 8, 4, 6 give sonuc 6.6 and longMove 8 + 4.5 = 12.5.
        /// </summary>
        public static List<float> HesaplaHareketlilikOrtalamasi(FpivotVerileri d, GrafikVerileri gv, int N)

        {

            // Başlangıç barından sonraki en yüksek H değeri
            void SonrakiEnYuksek(int baslangicBar, out float fiyat)
            {
                // Highest H strictly after baslangicBar; with no later bar it stays
                // float.MinValue, which the maxAlt > 0 test rejects.
                fiyat = float.MinValue;
                for (int i = baslangicBar + 1; i < gv.H.Count; i++)
                {
                    if (gv.H[i] > fiyat)
                        fiyat = gv.H[i];
                }
            }

            // Başlangıç barından sonraki en düşük L değeri
            void SonrakiEnDusuk(int baslangicBar, out float fiyat)
            {
                // Lowest L strictly after baslangicBar; with no later bar it stays float.MaxValue.
                fiyat = float.MaxValue;
                for (int i = baslangicBar + 1; i < gv.L.Count; i++)
                {
                    if (gv.L[i] < fiyat)
                        fiyat = gv.L[i];
                }
            }

            // Last FormasyonTrendi label, or empty when there is none; it chooses between the
            // stop/broken swing set and the plain one.
            string trend =

                (d.FormasyonTrendi != null && d.FormasyonTrendi.Count > 0)

                    ? d.FormasyonTrendi[d.FormasyonTrendi.Count - 1]

                    : "";



            // Every slot except N-1 stays 0; the list is returned all-zero when pivots are too
            // few.
            var results = new List<float>(new float[N]);



            // Pivot sayısı görece küçükse güvenilmez; en az 3 tepe/dip gerekir.

            if (d.TepeBarlar.Count < 3 || d.DipBarlar.Count < 3)

                return results;



            // Ayı/Boğa durumunu son pivot durumuna göre çıkaran fonksiyon

            var ayiboga = FormasyonVeTrendler.GetAyiBoga(d.TepeBarlar, d.DipBarlar);



            // These stay 0 when no branch computes them, so both outputs are written as 0 for a
            // side other than BOĞA or AYI.
            float buyuk2 = 0, buyuk3 = 0, buyuk4 = 0, buyuk5 = 0;

            float sonuc = 0f, longMove = 0f;

            // Last FormasyonOnayaUzaklik value. With the broken label, a positive value on the
            // bull side (or a negative one on the bear side) selects the stop swing set.
            float foz = d.FormasyonOnayaUzaklik != null && d.FormasyonOnayaUzaklik.Count > 0 ? d.FormasyonOnayaUzaklik[d.FormasyonOnayaUzaklik.Count - 1] : 0f;


            if (ayiboga == "BOĞA")

            {

                // Bull stop/broken set. The swings run from the third-last dip to the second-last
                // top, the second-last dip, the last top, the last dip, and finally the highest H
                // after the last dip. T1 holds the last dip price, and the local names follow the
                // list positions read.
                if (trend == "BOĞA(stop)" || (foz > 0f && trend == "BOĞA(BozulmuşFormasyon)" && trend != "BOĞA"))

                {

                    float T1 = d.DipDegerler[d.DipDegerler.Count - 1];                          // T1

                    int lastDipBar = d.DipBarlar[d.DipBarlar.Count - 1];

                    float maxAlt;

                    SonrakiEnYuksek(lastDipBar, out maxAlt);                                // son dipten sonraki en yüksek

                    // Skipped when no bar follows the last dip, leaving sonuc and longMove at 0.
                    if (maxAlt > 0)

                    {

                        float T3 = d.DipDegerler[d.DipDegerler.Count - 3];                      // T3

                        float D1 = d.TepeDegerler[d.TepeDegerler.Count - 2];                    // D1

                        float buyuk1 = Math.Abs((D1 - T3) / T3 * 100);



                        float T2 = d.DipDegerler[d.DipDegerler.Count - 2];                      // T2

                        buyuk2 = Math.Abs((T2 - D1) / D1 * 100);



                        float D2 = d.TepeDegerler[d.TepeDegerler.Count - 1];                    // D2

                        buyuk3 = Math.Abs((D2 - T2) / T2 * 100);



                        buyuk4 = Math.Abs((T1 - D2) / D2 * 100);

                        buyuk5 = Math.Abs((maxAlt - T1) / T1 * 100);



                        sonuc = (buyuk1 + buyuk2 + buyuk3 + buyuk4 + buyuk5) / 5;



                        // Yeni: alt-grup ortalamaları

                        float a = buyuk1, b = buyuk2, c = buyuk3, dv = buyuk4, c2 = buyuk5;

                        float group2 = (a + c + c2) / 3f; // 1,3,5

                        float group1 = (b + dv) / 2f;  // 2,4





                        longMove = group1 + group2;

                    }
                }
                else
                {
                    // Plain bull set: the swings follow top3, dip3, top2, dip2, top1, dip1, each
                    // measured from its start price; e.g. a top of 120 to a dip of 108 is 10.
                    float buyuk1 = Math.Abs((d.DipDegerler[d.DipDegerler.Count - 3] - d.TepeDegerler[d.TepeDegerler.Count - 3]) / d.TepeDegerler[d.TepeDegerler.Count - 3] * 100);

                    buyuk2 = Math.Abs((d.TepeDegerler[d.TepeDegerler.Count - 2] - d.DipDegerler[d.DipDegerler.Count - 3]) / d.DipDegerler[d.DipDegerler.Count - 3] * 100);

                    buyuk3 = Math.Abs((d.DipDegerler[d.DipDegerler.Count - 2] - d.TepeDegerler[d.TepeDegerler.Count - 2]) / d.TepeDegerler[d.TepeDegerler.Count - 2] * 100);

                    buyuk4 = Math.Abs((d.TepeDegerler[d.TepeDegerler.Count - 1] - d.DipDegerler[d.DipDegerler.Count - 2]) / d.DipDegerler[d.DipDegerler.Count - 2] * 100);

                    buyuk5 = Math.Abs((d.DipDegerler[d.DipDegerler.Count - 1] - d.TepeDegerler[d.TepeDegerler.Count - 1]) / d.TepeDegerler[d.TepeDegerler.Count - 1] * 100);



                    sonuc = (buyuk1 + buyuk2 + buyuk3 + buyuk4 + buyuk5) / 5;



                    // Yeni: alt-grup ortalamaları

                    float a = buyuk1, b = buyuk2, c = buyuk3, dv = buyuk4, c2 = buyuk5;

                    float group3 = (a + c + c2) / 3f;  // 1,3,5

                    float group4 = (b + dv) / 2f;     // 2,4



                    longMove = group4 + group3;

                }

            }

            else if (ayiboga == "AYI")

            {

                // Bear stop/broken set: the swings run from the third-last top to the second-last
                // dip, the second-last top, the last dip, the last top, and finally the lowest L
                // after the last top.
                if (trend == "AYI(stop)" || (foz < 0f && trend == "AYI(BozulmuşFormasyon)" && trend != "AYI"))

                {

                    float T1 = d.TepeDegerler[d.TepeDegerler.Count - 1];

                    float minAlt;

                    SonrakiEnDusuk(d.TepeBarlar[d.TepeBarlar.Count - 1], out minAlt);

                    if (minAlt > 0) {

                        float T3 = d.TepeDegerler[d.TepeDegerler.Count - 3];

                        float D2 = d.DipDegerler[d.DipDegerler.Count - 2];

                        float buyuk1 = Math.Abs((D2 - T3) / T3 * 100);



                        float T2 = d.TepeDegerler[d.TepeDegerler.Count - 2];

                        buyuk2 = Math.Abs((T2 - D2) / D2 * 100);



                        float D1 = d.DipDegerler[d.DipDegerler.Count - 1];

                        buyuk3 = Math.Abs((D1 - T2) / T2 * 100);



                        buyuk4 = Math.Abs((T1 - D1) / D1 * 100);

                        buyuk5 = Math.Abs((minAlt - T1) / T1 * 100);



                        sonuc = (buyuk1 + buyuk2 + buyuk3 + buyuk4 + buyuk5) / 5;



                        // Yeni: alt-grup ortalamaları

                        float a = buyuk1, b = buyuk2, c = buyuk3, dv = buyuk4, c2 = buyuk5;

                        float group2 = (a + c + c2) / 3f;   // 1,3,5

                        float group1 = (b + dv) / 2f;     // 2,4



                        longMove = group2 + group1;

                    }
                }
                else
                {

                    // Plain bear set: the swings follow dip3, top3, dip2, top2, dip1, top1.
                    float buyuk1 = Math.Abs((d.TepeDegerler[d.TepeDegerler.Count - 3] - d.DipDegerler[d.DipDegerler.Count - 3]) / d.DipDegerler[d.DipDegerler.Count - 3] * 100);

                    buyuk2 = Math.Abs((d.DipDegerler[d.DipDegerler.Count - 2] - d.TepeDegerler[d.TepeDegerler.Count - 3]) / d.TepeDegerler[d.TepeDegerler.Count - 3] * 100);

                    buyuk3 = Math.Abs((d.TepeDegerler[d.TepeDegerler.Count - 2] - d.DipDegerler[d.DipDegerler.Count - 2]) / d.DipDegerler[d.DipDegerler.Count - 2] * 100);

                    buyuk4 = Math.Abs((d.DipDegerler[d.DipDegerler.Count - 1] - d.TepeDegerler[d.TepeDegerler.Count - 2]) / d.TepeDegerler[d.TepeDegerler.Count - 2] * 100);

                    buyuk5 = Math.Abs((d.TepeDegerler[d.TepeDegerler.Count - 1] - d.DipDegerler[d.DipDegerler.Count - 1]) / d.DipDegerler[d.DipDegerler.Count - 1] * 100);



                    sonuc = (buyuk1 + buyuk2 + buyuk3 + buyuk4 + buyuk5) / 5;



                    // Yeni: alt-grup ortalamaları

                    float a = buyuk1, b = buyuk2, c = buyuk3, dv = buyuk4, c2 = buyuk5;

                    float group1 = (b + dv) / 2f;       // 2,4

                    float group2 = (a + c + c2) / 3f;   // 1,3,5

                    longMove = group1 + group2;

                }

            }



            // yeni format store

            if (d.HareketlilikOrtalamasi2 == null || d.HareketlilikOrtalamasi2.Count < N)

                d.HareketlilikOrtalamasi2 = new List<float>(new float[N]);

            // HareketlilikOrtalamasi2 is recreated only when null or shorter than N; otherwise the
            // existing list is kept and only slot N-1 is overwritten. HesaplaKalanHareketliAlan
            // reads its last element.
            d.HareketlilikOrtalamasi2[N - 1] = longMove;

            //eski format

            results[N - 1] = sonuc;

            return results;

        }

        /// <summary>
        /// Projects price targets from a pivot using the swing averages h1 (last
        /// HareketlilikOrtalamasi) and h2 (last HareketlilikOrtalamasi2). It reports each target's
        /// percent distance from an extreme after the last pivot (res1/res2) and from the last
        /// close (res3/res4). res1 is returned at N-1; res2, res3 and res4 go to
        /// KalanHareketliAlan2, 3 and 4 at N-1. With fewer than three tops or dips, zeros are
        /// returned and d is not changed.
        /// </summary>
        public static List<float> HesaplaKalanHareketliAlan(FpivotVerileri d, GrafikVerileri gv, int N)
        {
            var results = new List<float>(new float[N]);

            // Saf gereksinim
            if (d.TepeBarlar.Count < 3 || d.DipBarlar.Count < 3)
                return results;

            string ayiboga = FormasyonVeTrendler.GetAyiBoga(d.TepeBarlar, d.DipBarlar);

            // These stay 0 when no branch applies or a positive-price guard fails, and are still
            // written out.
            float res1 = 0f;
            float res2 = 0f;
            float res3 = 0f;
            float res4 = 0f;

            // --- Formasyon verilerini kaynaklarından al ---
            float h1 = d.HareketlilikOrtalamasi != null && d.HareketlilikOrtalamasi.Count > 0 ? d.HareketlilikOrtalamasi[d.HareketlilikOrtalamasi.Count - 1] : 0f;
            float h2 = d.HareketlilikOrtalamasi2 != null && d.HareketlilikOrtalamasi2.Count > 0 ? d.HareketlilikOrtalamasi2[d.HareketlilikOrtalamasi2.Count - 1] : 0f;
            // trend and foz choose the stop/broken branch with the same conditions as
            // HesaplaHareketlilikOrtalamasi.
            string trend = d.FormasyonTrendi != null && d.FormasyonTrendi.Count > 0 ? d.FormasyonTrendi[d.FormasyonTrendi.Count - 1] : "";
            float foz = d.FormasyonOnayaUzaklik != null && d.FormasyonOnayaUzaklik.Count > 0 ? d.FormasyonOnayaUzaklik[d.FormasyonOnayaUzaklik.Count - 1] : 0f;

            int lastTepeBarValue = d.TepeBarlar[d.TepeBarlar.Count - 1];
            float lastTepeFiyatValue = d.TepeDegerler[d.TepeDegerler.Count - 1];

            int lastDipBarValue = d.DipBarlar[d.DipBarlar.Count - 1];
            float lastDipFiyatValue = d.DipDegerler[d.DipDegerler.Count - 1];

            // An empty or null C gives 0, which the > 0 checks below turn into 0 results.
            float sonKapanisValue = gv.C != null && gv.C.Count > 0 ? gv.C[gv.C.Count - 1] : 0f;

            // ====== AYI YAPI ======
            if (ayiboga == "AYI")
            {
                // Bear stop/broken: the target is the lowest L after the last top, raised by h1
                // (or h2) percent. Example: a low of 100 with h1 of 12 gives 112. A last close of
                // 105 then makes res3 about 6.67, and a high of 110 after the top makes res1 about
                // 1.82.
                if (trend == "AYI(stop)" || (foz < 0f && trend == "AYI(BozulmuşFormasyon)" && trend != "AYI"))
                {
                    // Son tepe barından sonraki en düşük L ve en yüksek H
                    float T1 = Lowest(gv.L, lastTepeBarValue + 1, gv.L.Count - (lastTepeBarValue + 1)).value;
                    // Windows run from the bar after the last top to the end. If the top is on the
                    // last bar, the length is 0, Lowest and Highest return 0, and the T1 > 0 test
                    // leaves every result at 0.
                    float maxAfter = Highest(gv.H, lastTepeBarValue + 1, gv.H.Count - (lastTepeBarValue + 1)).value;

                    if (T1 > 0.0f)
                    {
                        float tepeFiyat = T1 * (1.0f + h1 / 100.0f);
                        float tepeFiyatD = T1 * (1.0f + h2 / 100.0f);

                        res3 = sonKapanisValue > 0f ? ((tepeFiyat - sonKapanisValue) / sonKapanisValue * 100.0f) : 0f;
                        res4 = sonKapanisValue > 0f ? ((tepeFiyatD - sonKapanisValue) / sonKapanisValue * 100.0f) : 0f;

                        res1 = maxAfter > 0f ? ((tepeFiyat - maxAfter) / maxAfter * 100.0f) : 0f;
                        res2 = maxAfter > 0f ? ((tepeFiyatD - maxAfter) / maxAfter * 100.0f) : 0f;
                    }
                }
                else
                {
                    // Son tepe fiyatından hedefler
                    float T1 = lastTepeFiyatValue;
                    // Plain bear: the target is the last top price cut by h1 (or h2) percent, e.g.
                    // 120 with h1 of 10 gives 108. res1/res2 measure it from the lowest L after
                    // that top.
                    float tepeFiyat = T1 * (1.0f - h1 / 100.0f);
                    float tepeFiyatD = T1 * (1.0f - h2 / 100.0f);

                    res3 = sonKapanisValue > 0f ? ((tepeFiyat - sonKapanisValue) / sonKapanisValue * 100.0f) : 0f;
                    res4 = sonKapanisValue > 0f ? ((tepeFiyatD - sonKapanisValue) / sonKapanisValue * 100.0f) : 0f;

                    float T1ALT = Lowest(gv.L, lastTepeBarValue + 1, gv.L.Count - (lastTepeBarValue + 1)).value;

                    if (T1ALT > 0f)
                    {
                        res1 = (tepeFiyat - T1ALT) / T1ALT * 100.0f;
                        res2 = (tepeFiyatD - T1ALT) / T1ALT * 100.0f;
                    }
                }
            }
            // ====== BOĞA YAPI ======
            else if (ayiboga == "BOĞA")
            {
                // Bull stop/broken: the target is the highest H after the last dip, cut by h1 (or
                // h2) percent. res1/res2 measure it from the lowest L after that dip. Both windows
                // are empty when the dip is on the last bar, which the dipSiyahFiyat > 0 test
                // catches.
                if (trend == "BOĞA(stop)" || (foz > 0f && trend == "BOĞA(BozulmuşFormasyon)" && trend != "BOĞA"))
                {
                    // Son DİP BARINDAN SONRAKİ EN YÜKSEK H ve EN DÜŞÜK L
                    float maxAfter = Highest(gv.H, lastDipBarValue + 1, gv.H.Count - (lastDipBarValue + 1)).value;
                    float dipSiyahFiyat = Lowest(gv.L, lastDipBarValue + 1, gv.L.Count - (lastDipBarValue + 1)).value;

                    if (dipSiyahFiyat > 0.0f)
                    {
                        float hedef1 = maxAfter * (1.0f - h1 / 100.0f);
                        float hedef2 = maxAfter * (1.0f - h2 / 100.0f);

                        res3 = (sonKapanisValue > 0.0f) ? ((hedef1 - sonKapanisValue) / sonKapanisValue * 100.0f) : 0.0f;
                        res4 = (sonKapanisValue > 0.0f) ? ((hedef2 - sonKapanisValue) / sonKapanisValue * 100.0f) : 0.0f;

                        res1 = (dipSiyahFiyat > 0.0f) ? ((hedef1 - dipSiyahFiyat) / dipSiyahFiyat * 100.0f) : 0.0f;
                        res2 = (dipSiyahFiyat > 0.0f) ? ((hedef2 - dipSiyahFiyat) / dipSiyahFiyat * 100.0f) : 0.0f;
                    }
                }
                else
                {
                    // Son dip fiyatından hedefler
                    float T1 = lastDipFiyatValue;
                    // Plain bull: the target is the last dip price raised by h1 (or h2) percent,
                    // e.g. 100 with h1 of 8 gives 108. res1/res2 measure it from the highest H
                    // after that dip.
                    float dipFiyat = T1 * (1.0f + h1 / 100.0f);
                    float dipFiyatD = T1 * (1.0f + h2 / 100.0f);

                    res3 = (sonKapanisValue > 0.0f) ? ((dipFiyat - sonKapanisValue) / sonKapanisValue * 100.0f) : 0f;
                    res4 = (sonKapanisValue > 0.0f) ? ((dipFiyatD - sonKapanisValue) / sonKapanisValue * 100.0f) : 0f;

                    float T1ALT = Highest(gv.H, lastDipBarValue + 1, gv.H.Count - (lastDipBarValue + 1)).value;

                    if (T1ALT > 0.0f)
                    {
                        res1 = (dipFiyat - T1ALT) / T1ALT * 100.0f;
                        res2 = (dipFiyatD - T1ALT) / T1ALT * 100.0f;
                    }
                }
            }

            // --- Sonuçları yaz ---
            if (d.KalanHareketliAlan2 == null || d.KalanHareketliAlan2.Count < N)
                d.KalanHareketliAlan2 = new List<float>(new float[N]);
            if (d.KalanHareketliAlan3 == null || d.KalanHareketliAlan3.Count < N)
                d.KalanHareketliAlan3 = new List<float>(new float[N]);
            if (d.KalanHareketliAlan4 == null || d.KalanHareketliAlan4.Count < N)
                d.KalanHareketliAlan4 = new List<float>(new float[N]);

            // Output lists are recreated only when null or shorter than N; existing lists keep
            // their other slots and only N-1 changes.
            results[N - 1] = res1;
            d.KalanHareketliAlan2[N - 1] = res2;
            d.KalanHareketliAlan3[N - 1] = res3;
            d.KalanHareketliAlan4[N - 1] = res4;

            return results;
        }


        /// <summary>
        /// Rebuilds d.TrendBilgileri with four trend lines (T2T1, T3T1, D2D1, D3D1), each through
        /// an older pivot and the last top or dip, and rates the close at bar kontrol against each
        /// line. It then sets the two Sikisma narrowing values from the gap between the Tepe/Dip
        /// series. Returns early, leaving d unchanged, when either side has fewer than three
        /// pivots.
        /// </summary>
        public static void HesaplaTrendBilgileri(FpivotVerileri d, GrafikVerileri gv, int N, int barOffset = 0)
        {
            if (d.TepeBarlar.Count < 3) return;
            if (d.DipBarlar.Count < 3) return;

            // The checked bar is N-1 moved back by barOffset, never below 2, so kontrol-1 and
            // kontrol-2 stay valid; e.g. N=300 with barOffset 5 gives 294.
            int kontrol = Math.Max(2, N - 1 - barOffset);

            var barDeger = gv.C[kontrol];

            // Each tuple is (older bar, its price, last bar, its price, code); the code names the
            // pair of pivots joined.
            var veriler = new List<(int bar1, float deger1, int bar2, float deger2, string kod)>
                {
                    (d.TepeBarlar[d.TepeBarlar.Count - 2], d.TepeDegerler[d.TepeDegerler.Count - 2], d.TepeBarlar[d.TepeBarlar.Count - 1], d.TepeDegerler[d.TepeDegerler.Count - 1], "T2T1"),
                    (d.TepeBarlar[d.TepeBarlar.Count - 3], d.TepeDegerler[d.TepeBarlar.Count - 3], d.TepeBarlar[d.TepeBarlar.Count - 1], d.TepeDegerler[d.TepeDegerler.Count - 1], "T3T1"),
                    (d.DipBarlar[d.DipBarlar.Count - 2], d.DipDegerler[d.DipDegerler.Count - 2], d.DipBarlar[d.DipBarlar.Count - 1], d.DipDegerler[d.DipDegerler.Count - 1], "D2D1"),
                    (d.DipBarlar[d.DipBarlar.Count - 3], d.DipDegerler[d.DipBarlar.Count - 3], d.DipBarlar[d.DipBarlar.Count - 1], d.DipDegerler[d.DipDegerler.Count - 1], "D3D1")
                };

            d.TrendBilgileri = new List<TrendBilgi>();

            for (int i = 0; i < veriler.Count; i++)
            {
                var veri = veriler[i];

                // Bar index’leri geçerli mi?
                if (veri.bar1 >= 0 && veri.bar2 >= 0)
                {
                    // Label from the two prices: an older higher price means Düşen, a lower one
                    // means Yükselen.
                    string TrendEgim = (veri.deger1 > veri.deger2) ? "Düşen" :
                                        (veri.deger1 < veri.deger2) ? "Yükselen" : "Eşit";

                    // Doğrusal eğim hesapla
                    float slope = (veri.bar2 == veri.bar1) ? 0f :
                        (veri.deger2 - veri.deger1) / (veri.bar2 - veri.bar1);
                    // Line through both pivots, extended to any bar. Example: 110 at bar 50 and
                    // 100 at bar 100 give slope -0.2, intercept 120, and 94 at bar 130.
                    float intercept = veri.deger1 - slope * veri.bar1;

                    // Tahmin fonksiyonu
                    float tahminEt(int bar) => slope * bar + intercept;

                    // Analiz edilecek barlar
                    float barOncesi = tahminEt(kontrol);
                    // barOncesi is the line value at kontrol and currentBarDate the line value at
                    // kontrol-1; barDeger is the close at kontrol.
                    float currentBarDate = tahminEt(kontrol - 1);

                    // Uzaklık yüzdesi
                    float UzaklikYuzde = barOncesi != 0f ? (barOncesi - barDeger) / barDeger * 100 : 0f;

                    // Fiyatlar (kapanış)
                    float fiyatOnceki = gv.C[kontrol - 1];

                    // Break tests come first: a close at kontrol-1 at or under the line, followed
                    // by a close at kontrol above it, is an upward break. Above, below or equal is
                    // used only when neither break fits. OncekiBarKonum repeats the test one bar
                    // earlier, from kontrol-2 to kontrol-1.
                    string Konum = fiyatOnceki <= currentBarDate && barDeger > barOncesi ? "Fiyat Yukarı Kırdı" :
                                   fiyatOnceki >= currentBarDate && barDeger < barOncesi ? "Fiyat Aşağı Kırdı" :
                                   barDeger > barOncesi ? "Fiyat Üstünde" :
                                   barDeger < barOncesi ? "Fiyat Altında" : "Fiyat eşit";

                    float barOncesiFiyat = gv.C[Math.Max(0, kontrol - 2)];
                    float oncekiTrend = tahminEt(Math.Max(0, kontrol - 2));

                    string OncekiBarKonum = barOncesiFiyat <= oncekiTrend && fiyatOnceki > currentBarDate ? "Fiyat Yukarı Kırdı" :
                                            barOncesiFiyat >= oncekiTrend && fiyatOnceki < currentBarDate ? "Fiyat Aşağı Kırdı" :
                                            fiyatOnceki > currentBarDate ? "Fiyat Üstünde" :
                                            fiyatOnceki < currentBarDate ? "Fiyat Altında" : "Fiyat eşit";

                    // Eğim yüzdesi
                    float egimYuzde = 0;
                    if (barOncesi > 0)
                    {
                        // Percent the line moved between kontrol-1 and kontrol, relative to its
                        // value at kontrol. A negative line value uses magnitudes with the sign
                        // flipped, and a zero value leaves 0.
                        egimYuzde = (barOncesi - currentBarDate) / barOncesi * 100;
                    }
                    else if (barOncesi < 0)
                    {
                        float abs1 = Math.Abs(barOncesi);
                        float abs2 = Math.Abs(currentBarDate);
                        egimYuzde = -1 * ((abs1 - abs2) / abs1 * 100);
                    }

                    // Maps the percent onto an angle scale strictly between -100 and 100 via
                    // atan(p/50)*200/π, so 50 gives 50 and 0 gives 0.
                    var egim = (float)(Math.Atan(egimYuzde / 50) * (200 / Math.PI));

                    // Listeye ekle
                    d.TrendBilgileri.Add(new TrendBilgi
                    {
                        Kod = veri.kod,
                        TrendDeger = barOncesi,
                        Egim = TrendEgim,
                        EgimAci = egim,
                        UzaklikYuzde = UzaklikYuzde,
                        Konum = Konum,
                        OncekiBarKonum = OncekiBarKonum
                    });
                }
            }
          
            // --- Formasyon darlık (sıkışma) ölçüleri: T3T1 vs D3D1 ve T2T1 vs D2D1 ---
            d.T3T1D3D1Sikisma = null;
            // Both values are reset first, so a previous value never survives when the checks
            // below fail.
            d.T2T1D2D1Sikisma = null;

            if (d.FormasyonTrendi != null && d.FormasyonTrendi.Count > kontrol)
            {
                var form = d.FormasyonTrendi[kontrol];
                // Any label containing BOĞA, including the (stop) and broken labels, counts as
                // bull.
                bool isBoga = form != null && form.IndexOf("BOĞA", StringComparison.OrdinalIgnoreCase) >= 0;

                if (d.Tepe31 != null && d.Dip31 != null && d.Tepe31.Count > kontrol && d.Dip31.Count > kontrol
                    && d.TepeBarlar.Count > 2 && d.DipBarlar.Count > 2)
                {
                    // The reference bar is the third-last top on the bull side and the third-last
                    // dip otherwise. The Tepe31-Dip31 gap there is compared with the gap at
                    // kontrol. Example: a gap of 10 then 4 gives 60, a narrowing of 60 percent. A
                    // wider gap gives a negative value, and a zero reference gap leaves null.
                    int idxT1Old = isBoga ? d.TepeBarlar[d.TepeBarlar.Count - 3] : d.DipBarlar[d.DipBarlar.Count - 3];
                    float gercekIdeal = Math.Abs(d.Tepe31[idxT1Old] - d.Dip31[idxT1Old]);
                    float yanilgiIdeal = Math.Abs(d.Tepe31[kontrol] - d.Dip31[kontrol]);
                    if (gercekIdeal > 0)
                        d.T3T1D3D1Sikisma = (gercekIdeal - yanilgiIdeal) / gercekIdeal * 100f;
                }

                if (d.Tepe21 != null && d.Dip21 != null && d.Tepe21.Count > kontrol && d.Dip21.Count > kontrol
                    && d.TepeBarlar.Count >= 2 && d.DipBarlar.Count >= 2)
                {
                    // Same measure on the Tepe21/Dip21 series, referenced at the second-last top
                    // or dip.
                    int idxPrevOld = isBoga ? d.TepeBarlar[d.TepeBarlar.Count - 2] : d.DipBarlar[d.DipBarlar.Count - 2];
                    float gercekIdeal = Math.Abs(d.Tepe21[idxPrevOld] - d.Dip21[idxPrevOld]);
                    float yanilgiIdeal = Math.Abs(d.Tepe21[kontrol] - d.Dip21[kontrol]);
                    if (gercekIdeal > 0)
                        d.T2T1D2D1Sikisma = (gercekIdeal - yanilgiIdeal) / gercekIdeal * 100f;
                }
            }
        }


        /// <summary>
        /// Rebuilds d.RsiBilgileri with RSI/price divergence codes chosen by the last
        /// FormasyonTrendi label. It compares the RSI at the last top (RSIH) or last dip (RSIL)
        /// with RSI and price extremes in a window after those pivots. Within each branch the tests
        /// exclude each other, so at most one code is added, with the bar of the compared extreme
        /// clamped to 0..lastBar. With no match a single RSI Uyumsuzluk Yok entry is added, so a
        /// normal return leaves exactly one entry.
        /// </summary>
        public static void HesaplaRSIBilgileri(FpivotVerileri d, GrafikVerileri gv, int lastBar,
    IList<float> RSIH, IList<float> RSIL)
        {
            if (d.TepeBarlar.Count < 1 || d.DipBarlar.Count < 1)
                return;

            // Reset logic
            d.RsiBilgileri = new List<RsiBilgi>();

            try
            {
                // Son bar indeksleri
                int iT = d.TepeBarlar[d.TepeBarlar.Count - 1];
                float T1 = d.TepeDegerler[d.TepeDegerler.Count - 1];
                int iD = d.DipBarlar[d.DipBarlar.Count - 1];
                float dipF = d.DipDegerler[d.DipDegerler.Count - 1];

                // RSI seviyeleri
                float rsiT = (RSIH != null && iT >= 0 && iT < RSIH.Count) ? RSIH[iT] : 0f;
                float rsiD = (RSIL != null && iD >= 0 && iD < RSIL.Count) ? RSIL[iD] : 0f;

                // Tepe pencere
                int lenT = (iT >= 0) ? Clamp(lastBar - iT, 1, 200) : 0;
                float minRsiAfterT = 0f, maxRsiAfterT = 0f, minLfromT = 0f, maxHfromT = 0f;
                int iMinRsiAfterT = 0, iMaxHfromT = 0;
                // The window after the last top starts at iT+1, with length lastBar - iT clamped
                // to 1..200. Example: lastBar 250 and iT 230 give 20 bars, 231 to 250; a top 300
                // bars back is limited to 200.
                if (lenT > 0)
                {
                    // Offsets returned by Lowest and Highest count from iT+1, so iT + offset + 1
                    // below is the absolute bar. A window beyond the series gives +∞ from Lowest
                    // or -∞ from Highest, with offset 0.
                    var rsiLowT = Lowest(RSIL, iT + 1, lenT);
                    minRsiAfterT = rsiLowT.value;
                    iMinRsiAfterT = rsiLowT.index;
                    maxRsiAfterT = Highest(RSIH, iT + 1, lenT).value;
                    minLfromT = Lowest(gv.L, iT + 1, lenT).value;
                    var highT = Highest(gv.H, iT + 1, lenT);
                    maxHfromT = highT.value;
                    iMaxHfromT = highT.index;
                }

                // Dip pencere
                int lenD = (iD >= 0) ? Clamp(lastBar - iD, 1, 200) : 0;
                float maxRsiAfterD = 0f, minRsiAfterD = 0f, maxHfromD = 0f, minLfromD = 0f;
                int iMaxRsiAfterD = 0, iMinLfromD = 0;
                if (lenD > 0)
                {
                    var rsiHighD = Highest(RSIH, iD + 1, lenD);
                    maxRsiAfterD = rsiHighD.value;
                    iMaxRsiAfterD = rsiHighD.index;
                    minRsiAfterD = Lowest(RSIL, iD + 1, lenD).value;
                    maxHfromD = Highest(gv.H, iD + 1, lenD).value;
                    var lowD = Lowest(gv.L, iD + 1, lenD);
                    minLfromD = lowD.value;
                    iMinLfromD = lowD.index;
                }

                // Uyumsuzluk için referans değer
                float btwTHL = Math.Max(dipF, maxHfromD);
                // Reference prices: btwTHL is the higher of the last dip price and the highest H
                // after the dip; btwBLH is the lower of the last top price and the lowest L after
                // the top.
                float btwBLH = Math.Min(T1, minLfromT);

                // Branches use exact label matches; NÖTR or an empty label adds nothing but the
                // fallback entry.
                string ayiboga = d.FormasyonTrendi != null && d.FormasyonTrendi.Count > 0 ? d.FormasyonTrendi[d.FormasyonTrendi.Count - 1] : "";

                // Plain bull: the RSI at the last top is set against the highest RSIH after the
                // last dip, and the top price against btwTHL.
                if (ayiboga == "BOĞA")
                {
                    // RSI düşerken fiyat yükseliyor => KNU
                    if (rsiT > maxRsiAfterD && T1 < btwTHL)
                    {
                        // Bar of the highest RSIH after the dip, e.g. iD 200 with offset 7 gives
                        // 208.
                        int bar = Clamp(iD + iMaxRsiAfterD + 1, 0, lastBar);
                        d.RsiBilgileri.Add(new RsiBilgi { RsiPuNu = "RSI-KNU", RsiPuNuBarNo = bar });
                    }
                    // RSI yükselirken fiyat düşüyor => GNU
                    if (rsiT < maxRsiAfterD && T1 > btwTHL)
                    {
                        int bar = Clamp(iD + iMaxRsiAfterD + 1, 0, lastBar);
                        d.RsiBilgileri.Add(new RsiBilgi { RsiPuNu = "RSI-GNU", RsiPuNuBarNo = bar });
                    }
                    // RSI düşüyor, fiyat eşit => ANU
                    if (rsiT > maxRsiAfterD && T1 == btwTHL)
                    {
                        int bar = Clamp(iD + iMaxRsiAfterD + 1, 0, lastBar);
                        d.RsiBilgileri.Add(new RsiBilgi { RsiPuNu = "RSI-ANU", RsiPuNuBarNo = bar });
                    }
                }
                else if (ayiboga == "BOĞA(stop)" || ayiboga == "BOĞA(BozulmuşFormasyon)")
                {
                    // RSI yükselirken fiyat düşüyor => KPU
                    if (rsiD < minRsiAfterD && dipF > minLfromD)
                    {
                        // Bull stop/broken: the dip's RSI is set against the lowest RSIL after it,
                        // and the dip price against the lowest L after it. The bar reported is
                        // where that lowest L sits.
                        int bar = Clamp(iD + iMinLfromD + 1, 0, lastBar);
                        d.RsiBilgileri.Add(new RsiBilgi { RsiPuNu = "RSI-KPU", RsiPuNuBarNo = bar });
                    }
                    // RSI düşerken fiyat yükseliyor => GPU
                    if (rsiD > minRsiAfterD && dipF < minLfromD)
                    {
                        int bar = Clamp(iD + iMinLfromD + 1, 0, lastBar);
                        d.RsiBilgileri.Add(new RsiBilgi { RsiPuNu = "RSI-GPU", RsiPuNuBarNo = bar });
                    }
                    // RSI artıyor, fiyat eşit => APU
                    if (rsiD < minRsiAfterD && dipF == minLfromD)
                    {
                        int bar = Clamp(iD + iMinLfromD + 1, 0, lastBar);
                        d.RsiBilgileri.Add(new RsiBilgi { RsiPuNu = "RSI-APU", RsiPuNuBarNo = bar });
                    }
                }
                else if (ayiboga == "AYI")
                {
                    // RSI düşerken fiyat yükseliyor => GPU
                    if (rsiD > minRsiAfterT && dipF < btwBLH)
                    {
                        // Plain bear: the last dip's RSI and price are set against the lowest RSIL
                        // after the last top and btwBLH. The bar reported is where that lowest
                        // RSIL sits.
                        int bar = Clamp(iT + iMinRsiAfterT + 1, 0, lastBar);
                        d.RsiBilgileri.Add(new RsiBilgi { RsiPuNu = "RSI-GPU", RsiPuNuBarNo = bar });
                    }
                    // RSI yükselirken fiyat düşüyor => KPU
                    if (rsiD < minRsiAfterT && dipF > btwBLH)
                    {
                        int bar = Clamp(iT + iMinRsiAfterT + 1, 0, lastBar);
                        d.RsiBilgileri.Add(new RsiBilgi { RsiPuNu = "RSI-KPU", RsiPuNuBarNo = bar });
                    }
                    // RSI artıyor, fiyat eşit => APU
                    if (rsiD < minRsiAfterT && dipF == btwBLH)
                    {
                        int bar = Clamp(iT + iMinRsiAfterT + 1, 0, lastBar);
                        d.RsiBilgileri.Add(new RsiBilgi { RsiPuNu = "RSI-APU", RsiPuNuBarNo = bar });
                    }
                }
                else if (ayiboga == "AYI(stop)" || ayiboga == "AYI(BozulmuşFormasyon)")
                {
                    // RSI düşerken fiyat yükseliyor => KNU
                    if (rsiT > maxRsiAfterT && T1 < maxHfromT)
                    {
                        // Bear stop/broken: the top's RSI is set against the highest RSIH after
                        // it, and the top price against the highest H after it. The bar reported
                        // is where that high sits.
                        int bar = Clamp(iT + iMaxHfromT + 1, 0, lastBar);
                        d.RsiBilgileri.Add(new RsiBilgi { RsiPuNu = "RSI-KNU", RsiPuNuBarNo = bar });
                    }
                    // RSI yükselirken fiyat düşüyor => GNU
                    if (rsiT < maxRsiAfterT && T1 > maxHfromT)
                    {
                        int bar = Clamp(iT + iMaxHfromT + 1, 0, lastBar);
                        d.RsiBilgileri.Add(new RsiBilgi { RsiPuNu = "RSI-GNU", RsiPuNuBarNo = bar });
                    }
                    // RSI düşüyor, fiyat eşit => ANU
                    if (rsiT > maxRsiAfterT && T1 == maxHfromT)
                    {
                        int bar = Clamp(iT + iMaxHfromT + 1, 0, lastBar);
                        d.RsiBilgileri.Add(new RsiBilgi { RsiPuNu = "RSI-ANU", RsiPuNuBarNo = bar });
                    }
                }
            }

            catch (DivideByZeroException)
            {
                // ignore
            }
            // Fallback so readers always find one entry; bar -1 marks that no divergence was
            // found.
            if (!d.RsiBilgileri.Any())
            {
                d.RsiBilgileri.Add(new RsiBilgi
                {
                    RsiPuNu = "RSI Uyumsuzluk Yok",
                    RsiPuNuBarNo = -1
                });
            }
        }

        // Lowest/Highest yardımcıları
        private static (float value, int index) Lowest(IList<float> s, int from, int len)
        {
            // Minimum of s over from..from+len-1, with the range clipped to the list; the index is
            // i - from, and ties keep the first. Null, empty or len <= 0 give (0, 0); a clipped
            // range with no items gives (+∞, 0). Example: from 5 and len 3 over values 4, 2, 2
            // give (2, 1).
            if (s == null || s.Count == 0 || len <= 0)
                return (0f, 0);
            int start = Math.Max(0, from);
            int end = Math.Min(s.Count - 1, from + len - 1);
            float min = float.PositiveInfinity;
            int minIdx = 0;
            for (int i = start; i <= end; i++)
            {
                if (s[i] < min)
                {
                    min = s[i];
                    minIdx = i - from;
                }
            }
            return (min, minIdx);
        }

        /// <summary>
        /// Mirror of Lowest for the maximum; an empty clipped range gives (-∞, 0).
        /// </summary>
        private static (float value, int index) Highest(IList<float> s, int from, int len)
        {
            if (s == null || s.Count == 0 || len <= 0)
                return (0f, 0);
            int start = Math.Max(0, from);
            int end = Math.Min(s.Count - 1, from + len - 1);
            float max = float.NegativeInfinity;
            int maxIdx = 0;
            for (int i = start; i <= end; i++)
            {
                if (s[i] > max)
                {
                    max = s[i];
                    maxIdx = i - from;
                }
            }
            return (max, maxIdx);
        }

        /// <summary>
        /// Limits v to lo..hi; when lo &gt; hi it returns lo.
        /// </summary>
        private static int Clamp(int v, int lo, int hi)
        {
            return Math.Max(lo, Math.Min(hi, v));
        }



        /// <summary>
        /// Reads the last three top and dip prices from GetLastPivotInfos and passes them, with
        /// ayiboga and d, to the four pattern getters. The one resulting FormasyonBilgi becomes the
        /// only entry of d.FormasyonBilgileri. Nothing changes when either side has fewer than
        /// three pivots.
        /// </summary>
        public static void DoldurZigzagBilgileri(FpivotVerileri d, string ayiboga)
        {
            if (d.TepeBarlar.Count < 3 || d.DipBarlar.Count < 3)
                return;

            var pivotInfo = FormasyonVeTrendler.GetLastPivotInfos(d);

            float lastTepeFiyat = pivotInfo.Item2;
            float tepeFiyat2 = pivotInfo.Item4;
            float tepeFiyat3 = pivotInfo.Item6;

            // Rest.Item1 is the eighth tuple element: tops are read from items 2, 4 and 6, dips
            // from items 8, 10 and 12.
            float lastDipFiyat = pivotInfo.Rest.Item1;
            float dipFiyat2 = pivotInfo.Rest.Item3;
            float dipFiyat3 = pivotInfo.Rest.Item5;

            var bilgi = new FormasyonBilgi();

            bilgi.Zigzag3 = FormasyonVeTrendler.GetPatternw3(lastTepeFiyat, tepeFiyat2, tepeFiyat3, lastDipFiyat, dipFiyat2, dipFiyat3, ayiboga, d);

            bilgi.Zigzag4 = FormasyonVeTrendler.GetPatternw4(lastTepeFiyat, tepeFiyat2, tepeFiyat3, lastDipFiyat, dipFiyat2, dipFiyat3, ayiboga, d);

            bilgi.Zigzag5 = FormasyonVeTrendler.GetPatternw5(lastTepeFiyat, tepeFiyat2, tepeFiyat3, lastDipFiyat, dipFiyat2, dipFiyat3, ayiboga, d);

            bilgi.Zigzag5No = FormasyonVeTrendler.GetPatternw5No(lastTepeFiyat, tepeFiyat2, tepeFiyat3, lastDipFiyat, dipFiyat2, dipFiyat3, ayiboga, d);

            // An existing list is cleared rather than replaced, so other holders of the same
            // instance see the new entry.
            if (d.FormasyonBilgileri == null)
            {
                d.FormasyonBilgileri = new List<FormasyonBilgi>();
            }
            else
                d.FormasyonBilgileri.Clear();

            d.FormasyonBilgileri.Add(bilgi);
        }

        /// <summary>
        /// Computes retracement ratios between the last three tops (T3..T1) and dips (D3..D1), the
        /// extremes after the last pivots, and the last close. They are stored in one
        /// FibonacciBilgi that becomes the only entry of d.FibonacciBilgileri. Every series has
        /// length N and only slot N-1 is set. AYI and AYI(stop) fill the bear set, BOĞA and
        /// BOĞA(stop) the bull set, and any other non-empty label leaves all zeros.
        /// </summary>
        public static void HesaplaFormasyonFibonacci(FpivotVerileri d, GrafikVerileri gv, int N)
        {
            if (d.TepeDegerler == null || d.DipDegerler == null) return;
            if (d.TepeDegerler.Count < 3 || d.DipDegerler.Count < 3) return;

            string trend = FormasyonVeTrendler.GetAyiBoga(d.TepeBarlar, d.DipBarlar);
            // An empty side label returns before d.FibonacciBilgileri is touched.
            if (trend == "") return;

            // Formasyon noktaları
            float sonKapanis = gv?.C != null && gv.C.Count > 0 ? gv.C[gv.C.Count - 1] : 0f;

            float lastTepeFiyat = d.TepeDegerler[d.TepeDegerler.Count - 1];  // T1
            float secondTepeFiyat = d.TepeDegerler[d.TepeDegerler.Count - 2];  // T2
            float thirdTepeFiyat = d.TepeDegerler[d.TepeDegerler.Count - 3];  // T3

            float lastDipFiyat = d.DipDegerler[d.DipDegerler.Count - 1];  // D1
            float secondDipFiyat = d.DipDegerler[d.DipDegerler.Count - 2];  // D2
            float thirdDipFiyat = d.DipDegerler[d.DipDegerler.Count - 3];  // D3

            // Son tepeden sonraki en düşük fiyat
            float endipTpDip = lastDipFiyat;
            // Lowest L from the last top bar, inclusive, to the end. When that bar is the last one
            // or out of range, the last dip price is used instead.
            if (d.TepeBarlar.Count > 0)
            {
                int lastTepeBar = d.TepeBarlar[d.TepeBarlar.Count - 1];
                if (lastTepeBar >= 0 && lastTepeBar < gv.L.Count - 1)
                {
                    float alt = gv.L[lastTepeBar];
                    for (int i = lastTepeBar + 1; i < gv.L.Count; i++)
                        if (gv.L[i] < alt) alt = gv.L[i];
                    endipTpDip = alt;
                }
            }

            // Son dipten sonraki en yüksek fiyat
            float entepTpTepe = lastTepeFiyat;
            // Highest H from the last dip bar, inclusive, onward, with the last top price used
            // when that bar is the last one or out of range.
            if (d.DipBarlar.Count > 0)
            {
                int lastDipBar = d.DipBarlar[d.DipBarlar.Count - 1];
                if (lastDipBar >= 0 && lastDipBar < gv.H.Count - 1)
                {
                    float ust = gv.H[lastDipBar];
                    for (int i = lastDipBar + 1; i < gv.H.Count; i++)
                        if (gv.H[i] > ust) ust = gv.H[i];
                    entepTpTepe = ust;
                }
            }



            // Liste başlat
            if (d.FibonacciBilgileri == null)
                d.FibonacciBilgileri = new List<FibonacciBilgi>();
            else
                d.FibonacciBilgileri.Clear();

            // InitAll and the helpers below are local functions, so they can be called here
            // although declared later in the method.
            var obj = new FibonacciBilgi();
            InitAll(obj, N);

            // Ana oran formülü
            float FiboOran(float tepe, float dip, float nokta)
            {
                float fark = tepe - dip;
                // Position of nokta between two prices as a percent rounded to one decimal: 0 at
                // dip, 100 at tepe. Example: tepe 120, dip 100 and nokta 110 give 50.0; equal
                // prices give 0. Bear calls pass the dip first, so the ratio counts from the top:
                // FiboOran(90, 110, 95) gives 75.0.
                return fark == 0f ? 0f : (float)Math.Round((nokta - dip) / fark * 100f, 1);
            }

            // Tüm serileri başlat
            void InitAll(FibonacciBilgi fibo, int x)
            {
                fibo.D3T3D2Fibo = NewList(x);
                fibo.T3D2T2Fibo = NewList(x);
                fibo.T3D2T1Fibo = NewList(x);
                fibo.T3D1T1Fibo = NewList(x);
                fibo.D2T2D1Fibo = NewList(x);
                fibo.T2D1T1Fibo = NewList(x);
                fibo.D1T1EndipFibo = NewList(x);
                fibo.D2T2EndipFibo = NewList(x);
                fibo.D2T1EndipFibo = NewList(x);
                fibo.T1EndipSonFiyatFibo = NewList(x);

                fibo.T3D3T2Fibo = NewList(x);
                fibo.D3T2D2Fibo = NewList(x);
                fibo.D3T2D1Fibo = NewList(x);
                fibo.D3T1D1Fibo = NewList(x);
                fibo.T2D2T1Fibo = NewList(x);
                fibo.D2T1D1Fibo = NewList(x);
                fibo.T1D1EnTepeFibo = NewList(x);
                fibo.T2D2EnTepeFibo = NewList(x);
                fibo.T2D1EnTepeFibo = NewList(x);
                fibo.D1EnTepeSonFiyatFibo = NewList(x);

                fibo.impulseABCDFibo = NewList(x);
            }
            List<float> NewList(int y)
            {
                // New list of y zeros, one per bar.
                var list = new List<float>();
                for (int i = 0; i < y; i++) list.Add(0f);
                return list;
            }

            // Impulse ABCD oranı
            float impulseABCDFibo(string basetrend, float baseT2, float baseD1, float baseT1, float baseD2, float baseEnDip, float baseEnTepe)
            {
                // Bear: the move from T1 to the lowest low after it, over the T2-D1 swing; e.g. T2
                // 120, D1 100, T1 115 and a low of 95 give 100.0. Bull: the move from D1 to the
                // highest high after it, over the T1-D2 swing. A zero swing gives 0.
                if (trend.StartsWith("AYI"))
                {
                    float t2D1Farki = baseT2 - baseD1;
                    if (t2D1Farki == 0f) return 0f;
                    return (float)Math.Round(Math.Abs(baseT1 - baseEnDip) / Math.Abs(t2D1Farki) * 100, 1);
                }
                else if (trend.StartsWith("BOĞA"))
                {
                    float t1D2Farki = baseT1 - baseD2;
                    if (t1D2Farki == 0f) return 0f;
                    return (float)Math.Round(Math.Abs(baseEnTepe - baseD1) / Math.Abs(t1D2Farki) * 100, 1);
                }
                return 0f;
            }


            // Doldur
            if (trend == "AYI" || trend == "AYI(stop)")
            {
                // Bear set: each new pivot is placed within the range of the two before it; e.g.
                // D2 is placed within the D3-T3 range.
                obj.D3T3D2Fibo[N - 1] = FiboOran(thirdDipFiyat, thirdTepeFiyat, secondDipFiyat);
                obj.T3D2T2Fibo[N - 1] = FiboOran(thirdTepeFiyat, secondDipFiyat, secondTepeFiyat);
                obj.D2T2D1Fibo[N - 1] = FiboOran(secondDipFiyat, secondTepeFiyat, lastDipFiyat);
                obj.T2D1T1Fibo[N - 1] = FiboOran(secondTepeFiyat, lastDipFiyat, lastTepeFiyat);
                obj.D1T1EndipFibo[N - 1] = FiboOran(lastDipFiyat, lastTepeFiyat, endipTpDip);
                obj.T1EndipSonFiyatFibo[N - 1] = FiboOran(lastTepeFiyat, endipTpDip, sonKapanis);

                obj.impulseABCDFibo[N - 1] = impulseABCDFibo(trend, secondTepeFiyat, lastDipFiyat, lastTepeFiyat, secondDipFiyat, endipTpDip, entepTpTepe);

                // Only one of the pair is set: the low after the last top is measured against the
                // higher of T2 and T1.
                if (secondTepeFiyat > lastTepeFiyat)
                    obj.D2T2EndipFibo[N - 1] = FiboOran(secondDipFiyat, secondTepeFiyat, endipTpDip);
                else
                    obj.D2T1EndipFibo[N - 1] = FiboOran(secondDipFiyat, lastTepeFiyat, endipTpDip);

                // The lower of D2 and D1 is the base for the ratio that places T1; the series for
                // the other base stays 0.
                if (secondDipFiyat < lastDipFiyat)
                    obj.T3D2T1Fibo[N - 1] = FiboOran(thirdTepeFiyat, secondDipFiyat, lastTepeFiyat);
                else
                    obj.T3D1T1Fibo[N - 1] = FiboOran(thirdTepeFiyat, lastDipFiyat, lastTepeFiyat);
            }
            else if (trend == "BOĞA" || trend == "BOĞA(stop)")
            {
                // Bull set: the same structure with tops and dips swapped, ending at the highest
                // high after D1 and the last close.
                obj.T3D3T2Fibo[N - 1] = FiboOran(thirdTepeFiyat, thirdDipFiyat, secondTepeFiyat);
                obj.D3T2D2Fibo[N - 1] = FiboOran(thirdDipFiyat, secondTepeFiyat, secondDipFiyat);
                obj.T2D2T1Fibo[N - 1] = FiboOran(secondTepeFiyat, secondDipFiyat, lastTepeFiyat);
                obj.D2T1D1Fibo[N - 1] = FiboOran(secondDipFiyat, lastTepeFiyat, lastDipFiyat);
                obj.T1D1EnTepeFibo[N - 1] = FiboOran(lastTepeFiyat, lastDipFiyat, entepTpTepe);
                obj.D1EnTepeSonFiyatFibo[N - 1] = FiboOran(lastDipFiyat, entepTpTepe, sonKapanis);

                obj.impulseABCDFibo[N - 1] = impulseABCDFibo(trend, secondTepeFiyat, lastDipFiyat, lastTepeFiyat, secondDipFiyat, endipTpDip, entepTpTepe);

                // The lower of D2 and D1 is the base for placing the highest high after the last
                // dip.
                if (secondDipFiyat < lastDipFiyat)
                    obj.T2D2EnTepeFibo[N - 1] = FiboOran(secondTepeFiyat, secondDipFiyat, entepTpTepe);
                else
                    obj.T2D1EnTepeFibo[N - 1] = FiboOran(secondTepeFiyat, lastDipFiyat, entepTpTepe);

                // The higher of T2 and T1 is the base for placing D1.
                if (secondTepeFiyat > lastTepeFiyat)
                    obj.D3T2D1Fibo[N - 1] = FiboOran(thirdDipFiyat, secondTepeFiyat, lastDipFiyat);
                else
                    obj.D3T1D1Fibo[N - 1] = FiboOran(thirdDipFiyat, lastTepeFiyat, lastDipFiyat);
            }

            // Added even when neither branch ran, so other labels produce one all-zero entry.
            d.FibonacciBilgileri.Add(obj);
        }
    }
}
