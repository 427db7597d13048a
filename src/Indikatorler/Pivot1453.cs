/*
 * Computes a trend indicator from close prices: five SMA-seeded EMAs (60, 90, 180, 270 and 360
 * bars), lists of the bars where the 270 EMA crosses the 360 EMA, and a summary record for one
 * chosen bar. Hesapla must run first. It fills a Pivot1453Verileri whose EMA and crossover lists
 * HesaplaSonBarBilgileri then reads, and to which that method appends one PivotSonBarBilgi. The
 * summary classifies the bar as a bull, bear or temporary state and takes a reference level from
 * the last crossover or the current 360 EMA. It then places the close in a band between fixed
 * multiples of that level and in a quarter of that band, and reports percent distances, level
 * breaks between consecutive closes and the move since a reference bar. MaskBefore and EmaPine2
 * are series helpers that handle warm-up bars with NaN.
 */
using ideal.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ideal.Indikatorler
{
    public static partial class Pivot1453
    {
        /// <summary>
        /// Overwrites the first startIndexInclusive entries with NaN so warm-up bars carry no
        /// value. A null list is left alone, a start past the end masks the whole list, and a start
        /// of zero or less masks nothing.
        /// </summary>
        private static void MaskBefore(List<float> series, int startIndexInclusive)
        {
            if (series == null) return;
            int n = Math.Min(series.Count, startIndexInclusive);
            for (int i = 0; i < n; i++) series[i] = float.NaN;
        }

        // TradingView ta.ema başlangıç davranışı: ilk len bar değeriyle doldu
        private static List<float> EmaPine2(List<float> src, int len)
        {
            int n = src.Count;
            // Starts all-NaN, but when there is at least one bar and len is positive every slot is
            // filled by the end, so NaN survives only in the early-return case.
            var res = Enumerable.Repeat(float.NaN, n).ToList();
            
            if (n == 0 || len <= 0) return res;
            
            // When the series is shorter than len, the seed averages every bar and no recursive
            // step follows; for example, len 10 over 4 bars fills all four slots with their mean.
            int actualLen = Math.Min(len, n);

            double sum = 0;
            for (int i = 0; i < actualLen; i++)
                sum += src[i];
            
            res[actualLen - 1] = (float)(sum / actualLen);

            if (actualLen < n)
            {
                // The smoothing factor still uses the requested len, not actualLen.
                float alpha = 2f / (len + 1f);
                for (int i = actualLen; i < n; i++)
                    res[i] = alpha * src[i] + (1 - alpha) * res[i - 1];
            }

            // Worked example: src [1,2,3,4] with len 2 gives a seed of 1.5 at index 1 and alpha
            // 2/3, then 2.5 and 3.5, and this loop sets index 0 to 1.5, giving [1.5, 1.5, 2.5,
            // 3.5].
            for (int i = 0; i < actualLen - 1; i++) // Başlangıç barlarını seed değeriyle dolduruyoruz
            {
                res[i] = res[actualLen - 1];
            }
            
            return res;
        }

        // EMA: Pine EMA(ta.ema) → seed: SMA(len), sonra EMA
        private static List<float> EmaPine(List<float> src, int len)
        {
            int n = src.Count;
            // Unlike EmaPine2, bars before the seed stay at 0 rather than NaN or the seed, and a
            // series shorter than len comes back all zeros. Hesapla's Mov360[n - 1] > 0 test uses
            // these zeros to skip warm-up bars.
            var res = Enumerable.Repeat(0f, n).ToList();
            if (n == 0 || len <= 0) return res;
            if (n < len) return res;

            double sum = 0;
            for (int i = 0; i < len; i++)
                sum += src[i];
            int seedBar = len - 1;
            // Worked example: src [1,2,3,4] with len 2 gives [0, 1.5, 2.5, 3.5]: the seed 1.5 sits
            // at index 1, then 2/3·3 + 1/3·1.5 = 2.5 and 2/3·4 + 1/3·2.5 = 3.5.
            res[seedBar] = (float)(sum / len);

            float alpha = 2f / (len + 1f);
            for (int i = seedBar + 1; i < n; i++)
                res[i] = alpha * src[i] + (1 - alpha) * res[i - 1];

            return res;
        }

        // Sadece hesaplama — O anlık  hesaplandığı için sadece grafik verisi döndürülür
        public static Pivot1453Verileri Hesapla(GrafikVerileri gv)
        {
            // Builds the shared result object that HesaplaSonBarBilgileri later reads. The EMA
            // lists are sized by gv.C.Count while the loop below runs to BarSayisi, so the two are
            // expected to match.
            var d = new Pivot1453Verileri();
            d.BarSayisi = gv.BarSayisi;
            d.H = gv.H;
            d.O = gv.O;
            d.L = gv.L;
            d.C = gv.C;
            d.V = gv.V;

            // Mov360 is 0 up to index 358 and gets its first value at index 359. Only Mov270 and
            // Mov360 drive the crossover lists; Mov60 is used later for the EMA60 distance.
            d.Mov60 = EmaPine(gv.C, 60);
            d.Mov90 = EmaPine(gv.C, 90);
            d.Mov180 = EmaPine(gv.C, 180);
            d.Mov270 = EmaPine(gv.C, 270);
            d.Mov360 = EmaPine(gv.C, 360);

            // Math.Max(1, 359) evaluates to 359, so n - 1 is never negative. With fewer than 360
            // bars the loop does not run and all four crossover lists stay empty.
            for (int n = Math.Max(1, 359); n < d.BarSayisi; n++)
            {
                // Mov360[n - 1] is 0 until the 360-bar seed exists, so for positive closes this
                // test fails at n = 359 and the first compared pair is bars 359 and 360.
                if (d.BarSayisi >= 359 && d.Mov360[n - 1] > 0)
                {
                    // A cross counts when the 270 EMA is strictly on one side at n - 1 and touches
                    // or passes the 360 EMA at n. A bar where the two are equal at n - 1 starts no
                    // cross in either direction.
                    bool crossUp = (d.Mov270[n - 1] < d.Mov360[n - 1]) && (d.Mov270[n] >= d.Mov360[n]);
                    bool crossDown = (d.Mov270[n - 1] > d.Mov360[n - 1]) && (d.Mov270[n] <= d.Mov360[n]);

                    if (crossUp)
                    {
                        // The stored level is the 360 EMA at the crossing bar, not the close. The
                        // bar list and the price list are appended together so that they stay
                        // parallel.
                        d.PozitifKrosFiyat.Add(d.Mov360[n]);
                        d.PozitifKrosBar.Add(n);
                    }
                    else if (d.PozitifKrosFiyat.Count == 0 && d.Mov270[n] > d.Mov360[n])
                    {
                        // When no upward cross has been seen yet but the 270 EMA is already above,
                        // one entry is added at bar 269, priced at Mov270's seed (the mean of the
                        // first 270 closes). It is added only while the list is empty, so it is
                        // always the first entry and bar numbers stay ascending.
                        d.PozitifKrosFiyat.Add(d.Mov270[269]);
                        d.PozitifKrosBar.Add(269);
                    }

                    if (crossDown)
                    {
                        d.NegatifKrosFiyat.Add(d.Mov360[n]);
                        d.NegatifKrosBar.Add(n);
                    }
                    else if (d.NegatifKrosFiyat.Count == 0 && d.Mov270[n] < d.Mov360[n])
                    {
                        // Same fallback on the downward side, so a bearish structure already
                        // present at the start of the data also gets a reference level.
                        d.NegatifKrosFiyat.Add(d.Mov270[269]);
                        d.NegatifKrosBar.Add(269);
                    }
                }
            }

            return d;
        }
        /// <summary>
        /// Summarises one bar of an already computed Pivot1453Verileri and appends the result to
        /// d.SonBarBilgileri. barOffset 0 targets the last bar, 1 the bar before it, and so on.
        /// Every exit before the final Add leaves the list unchanged.
        /// </summary>
        public static void HesaplaSonBarBilgileri(Pivot1453Verileri d, string sembol, int barOffset = 0)
        {
            // The empty catch means an out-of-range index or a null list ends the call silently
            // with no row added.
            try
            {
                if (d.BarSayisi == 0) return;
                // For example, 500 bars with barOffset 2 give n = 497. n must be at least 1
                // because the break checks read the previous close.
                int n = d.BarSayisi - 1 - barOffset;
                if (n < 1) return;

                float fiyat = d.C[n];

                // Durum belirleme - SADECE LİSTE VAR MI KONTROLÜ
                string durum;
                // These tests check only whether the crossover lists are non-empty, not whether an
                // entry lies at or before n. If the 270 EMA is above the 360 EMA and the close is
                // above it, the state is BOĞA; the mirror case is AYI. A close on the other side
                // of Mov360 from the EMA order gives the Geçici variants, and ties or empty lists
                // leave durum empty.
                if (d.Mov270[n] > d.Mov360[n] && d.PozitifKrosBar.Count > 0 && fiyat > d.Mov360[n])
                    durum = "BOĞA";
                else if (d.Mov270[n] < d.Mov360[n] && d.NegatifKrosBar.Count > 0 && fiyat < d.Mov360[n])
                    durum = "AYI";
                else if (d.Mov270[n] < d.Mov360[n] && d.NegatifKrosBar.Count > 0 && fiyat > d.Mov360[n])
                    durum = "Geçici BOĞA"; // Gerçekten aşağı kesilmiş olabilir, son veride fiyat yukarı kesmiş olsa da.
                else if (d.Mov270[n] > d.Mov360[n] && d.PozitifKrosBar.Count > 0 && fiyat < d.Mov360[n])
                    durum = "Geçici AYI";
                else
                    durum = "";

                // KAÇ BAR OLDU BULMA
                int kacBarOldu = 0;
                
                // LastOrDefault returns 0 when no crossover bar is at or before n, which makes the
                // count equal n. Example: a last upward cross at bar 400 and n = 450 give 50.
                if (durum == "BOĞA" && d.PozitifKrosBar.Count > 0)
                {
                    kacBarOldu = n - d.PozitifKrosBar.LastOrDefault(b => b <= n);
                }
                else if (durum == "AYI" && d.NegatifKrosBar.Count > 0)
                {
                    kacBarOldu = n - d.NegatifKrosBar.LastOrDefault(b => b <= n);
                }
                else if (durum == "Geçici BOĞA")
                {
                    // Fiyatın Mov360 üstünde kapattığı ardışık barlar sayılır.
                    for (int j = n; j >= 0; j--)
                    {
                        // Counts back from n while closes stay above Mov360. Geçici BOĞA already
                        // requires C[n] above Mov360[n], so the result is at least 1.
                        if (d.C[j] > d.Mov360[j])
                        {
                            kacBarOldu++;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                else if (durum == "Geçici AYI")
                {
                    // Mirror of the run count above for closes under Mov360; it is again at least
                    // 1 because of how Geçici AYI is chosen.
                    for (int j = n; j >= 0; j--)
                    {
                        if (d.C[j] < d.Mov360[j])
                        {
                            kacBarOldu++;
                        }
                        else
                        {
                            break;
                        }
                    }
                }

                // Seviye1 fiyatı
                float seviye1Fiyat = 0;
                // This must follow the same rule as the seviye1 computed in GetHangiSeviye and
                // GetHangiSeviyeDetay, so that Seviye1Uzaklik and the level bands measure from one
                // reference. In the Geçici states the reference is the current Mov360. The Count
                // test there passes because the state itself required the parallel bar list to be
                // non-empty.
                if (durum == "BOĞA")
                    seviye1Fiyat = KrosFiyati(d.PozitifKrosBar, d.PozitifKrosFiyat, n);
                else if (durum == "Geçici BOĞA")
                    seviye1Fiyat = d.NegatifKrosFiyat.Count > 0 ? d.Mov360[n] : 0;
                else if (durum == "AYI")
                    seviye1Fiyat = KrosFiyati(d.NegatifKrosBar, d.NegatifKrosFiyat, n);
                else if (durum == "Geçici AYI")
                    seviye1Fiyat = d.PozitifKrosFiyat.Count > 0 ? d.Mov360[n] : 0;
                else
                    seviye1Fiyat = 0;

                // Hangi seviyede - ÇARPAN SİSTEMİ
                var detay = GetHangiSeviyeDetay(d, n, fiyat, durum);
                float lowerTarget = detay.LowerTarget; // Uzaklıklar Ana Seviye Alt/Üst'ten hesaplanmalı
                float upperTarget = detay.UpperTarget;

                // ANA SEVİYE ALT/ÜST UZAKLIĞI
                float anaSeviyeAltUzaklik = 0;
                float anaSeviyeUstUzaklik = 0;
                // Distances are signed percentages of the current close: with close 170 and band
                // [150, 200), the lower distance is -11.76 and the upper 17.65. A target of 0
                // means no band was found and leaves the distance at 0.
                if (lowerTarget > 0)
                    anaSeviyeAltUzaklik = (lowerTarget - fiyat) / fiyat * 100f;
                if (upperTarget > 0)
                    anaSeviyeUstUzaklik = (upperTarget - fiyat) / fiyat * 100f;

                // ARA SEVİYE (Boğa ve Ayı için 4 seviyeli sistem)
                string araSeviyeler = "";
                float araSeviyeAltUzaklik = 0;
                float araSeviyeUstUzaklik = 0;

                // Aralığın alt ve üst sınırı, o aralığa denk gelen mevcut seviyenin alt ve üstü olmalı
                // BOĞA ve Geçici BOĞA ARALIKLARI (4 Seviyeli)
                if ((durum == "BOĞA" || durum == "Geçici BOĞA") && lowerTarget > 0 && upperTarget > 0)
                {
                        // Splits the band into quarters counted upward from lowerTarget. With band
                        // [150, 200) the edges are 162.5, 175 and 187.5, so a close of 170 lands
                        // in 1.AraSeviye with distances -4.41 and 2.94. Edges are lower-inclusive
                        // like the bull band, so any close inside the band falls in exactly one
                        // quarter.
                        float aralik = upperTarget - lowerTarget;
                        float seg1 = lowerTarget + (aralik * 0.25f);
                        float seg2 = lowerTarget + (aralik * 0.50f);
                        float seg3 = lowerTarget + (aralik * 0.75f);

                        if (fiyat >= lowerTarget && fiyat < seg1) 
                        {
                            araSeviyeler = "0.AraSeviye";
                            araSeviyeAltUzaklik = (lowerTarget - fiyat) / fiyat * 100f;
                            araSeviyeUstUzaklik = (seg1 - fiyat) / fiyat * 100f;
                        }
                        else if (fiyat >= seg1 && fiyat < seg2)
                        {
                            araSeviyeler = "1.AraSeviye";
                            araSeviyeAltUzaklik = (seg1 - fiyat) / fiyat * 100f;
                            araSeviyeUstUzaklik = (seg2 - fiyat) / fiyat * 100f;
                        }
                        else if (fiyat >= seg2 && fiyat < seg3)
                        {
                            araSeviyeler = "2.AraSeviye";
                            araSeviyeAltUzaklik = (seg2 - fiyat) / fiyat * 100f;
                            araSeviyeUstUzaklik = (seg3 - fiyat) / fiyat * 100f;
                        }
                        else if (fiyat >= seg3 && fiyat < upperTarget)
                        {
                            araSeviyeler = "3.AraSeviye";
                            araSeviyeAltUzaklik = (seg3 - fiyat) / fiyat * 100f;
                            araSeviyeUstUzaklik = (upperTarget - fiyat) / fiyat * 100f;
                        }
                }
                // AYI ve Geçici AYI ARALIKLARI (4 Seviyeli)
                else if ((durum == "AYI" || durum == "Geçici AYI") && lowerTarget > 0 && upperTarget > 0)
                {
                        // In bear states the quarters are numbered downward from upperTarget, so
                        // 0.AraSeviye is the top quarter. Example: band (50, 66.67] has edges
                        // 62.5, 58.33 and 54.17, and a close of 60 falls in 1.AraSeviye. Edges are
                        // upper-inclusive, matching the bear band test.
                        float aralik = upperTarget - lowerTarget;
                        float seg3 = upperTarget - (aralik * 0.25f);
                        float seg2 = upperTarget - (aralik * 0.50f);
                        float seg1 = upperTarget - (aralik * 0.75f);

                        if (fiyat <= upperTarget && fiyat > seg3) // Üst seviye 0.AraSeviye
                        {
                            araSeviyeler = "0.AraSeviye";
                            araSeviyeAltUzaklik = (seg3 - fiyat) / fiyat * 100f;
                            araSeviyeUstUzaklik = (upperTarget - fiyat) / fiyat * 100f;
                        }
                        else if (fiyat <= seg3 && fiyat > seg2)
                        {
                            araSeviyeler = "1.AraSeviye";
                            araSeviyeAltUzaklik = (seg2 - fiyat) / fiyat * 100f;
                            araSeviyeUstUzaklik = (seg3 - fiyat) / fiyat * 100f;
                        }
                        else if (fiyat <= seg2 && fiyat > seg1)
                        {
                            araSeviyeler = "2.AraSeviye";
                            araSeviyeAltUzaklik = (seg1 - fiyat) / fiyat * 100f;
                            araSeviyeUstUzaklik = (seg2 - fiyat) / fiyat * 100f;
                        }
                        else if (fiyat <= seg1 && fiyat > lowerTarget)
                        {
                            araSeviyeler = "3.AraSeviye";
                            araSeviyeAltUzaklik = (lowerTarget - fiyat) / fiyat * 100f;
                            araSeviyeUstUzaklik = (seg1 - fiyat) / fiyat * 100f;
                        }
                }

                // PİVOT BREAK
                float oncekiFiyat = d.C[n - 1];
                // Compares the previous close with the current close against each edge. Later
                // checks overwrite earlier ones, so an upper-target break replaces a lower-target
                // break and an intermediate break replaces both.
                string pivotBreak = "";

                // Ana Seviye Kontrolü
                if (lowerTarget > 0)
                {
                    if (oncekiFiyat <= lowerTarget && fiyat > lowerTarget)
                        pivotBreak = "Ana Seviye Yukarı Kırdı";
                    else if (oncekiFiyat >= lowerTarget && fiyat < lowerTarget)
                        pivotBreak = "Ana Seviye Aşağı Kırdı";
                }

                if (upperTarget > 0)
                {
                    if (oncekiFiyat <= upperTarget && fiyat > upperTarget)
                        pivotBreak = "Ana Seviye Yukarı Kırdı";
                    else if (oncekiFiyat >= upperTarget && fiyat < upperTarget)
                        pivotBreak = "Ana Seviye Aşağı Kırdı";
                }

                // Ara Seviye Kontrolleri
                if (!string.IsNullOrEmpty(araSeviyeler) && lowerTarget > 0 && upperTarget > 0)
                {
                    // Only the intermediate edges bounding the current quarter are checked, since
                    // the main targets were handled above. Entering a quarter from below means its
                    // lower edge broke upward; entering from above means its upper edge broke
                    // downward. In the bull case, edges a1, a2 and a3 are labelled 1, 2 and 3.
                    if (durum == "BOĞA" || durum == "Geçici BOĞA")
                    {
                        float aralik = upperTarget - lowerTarget;
                        float a1 = lowerTarget + (aralik * 0.25f);
                        float a2 = lowerTarget + (aralik * 0.50f);
                        float a3 = lowerTarget + (aralik * 0.75f);

                        if (araSeviyeler == "0.AraSeviye")
                        {
                            if (oncekiFiyat >= a1 && fiyat < a1) pivotBreak = "1.AraSeviye Aşağı Kırdı";
                        }
                        else if (araSeviyeler == "1.AraSeviye")
                        {
                            if (oncekiFiyat <= a1 && fiyat > a1) pivotBreak = "1.AraSeviye Yukarı Kırdı";
                            else if (oncekiFiyat >= a2 && fiyat < a2) pivotBreak = "2.AraSeviye Aşağı Kırdı";
                        }
                        else if (araSeviyeler == "2.AraSeviye")
                        {
                            if (oncekiFiyat <= a2 && fiyat > a2) pivotBreak = "2.AraSeviye Yukarı Kırdı";
                            else if (oncekiFiyat >= a3 && fiyat < a3) pivotBreak = "3.AraSeviye Aşağı Kırdı";
                        }
                        else if (araSeviyeler == "3.AraSeviye")
                        {
                            if (oncekiFiyat <= a3 && fiyat > a3) pivotBreak = "3.AraSeviye Yukarı Kırdı";
                        }
                    }
                    else if (durum == "AYI" || durum == "Geçici AYI")
                    {
                        // Bear labels count from the top: a break of s3 is reported as
                        // 1.AraSeviye, s2 as 2 and s1 as 3, matching the downward quarter
                        // numbering.
                        float aralik = upperTarget - lowerTarget;
                        float s3 = upperTarget - (aralik * 0.25f);
                        float s2 = upperTarget - (aralik * 0.50f);
                        float s1 = upperTarget - (aralik * 0.75f);

                        if (araSeviyeler == "0.AraSeviye")
                        {
                            if (oncekiFiyat <= s3 && fiyat > s3) pivotBreak = "1.AraSeviye Yukarı Kırdı";
                        }
                        else if (araSeviyeler == "1.AraSeviye")
                        {
                            if (oncekiFiyat >= s3 && fiyat < s3) pivotBreak = "1.AraSeviye Aşağı Kırdı";
                            else if (oncekiFiyat <= s2 && fiyat > s2) pivotBreak = "2.AraSeviye Yukarı Kırdı";
                        }
                        else if (araSeviyeler == "2.AraSeviye")
                        {
                            if (oncekiFiyat >= s2 && fiyat < s2) pivotBreak = "2.AraSeviye Aşağı Kırdı";
                            else if (oncekiFiyat <= s1 && fiyat > s1) pivotBreak = "3.AraSeviye Yukarı Kırdı";
                        }
                        else if (araSeviyeler == "3.AraSeviye")
                        {
                            if (oncekiFiyat >= s1 && fiyat < s1) pivotBreak = "3.AraSeviye Aşağı Kırdı";
                        }
                    }
                }

                // ÖNCEKİ BAR PİVOT BREAK
                if (d.C == null || d.C.Count < 3) return;
                // Repeats the break checks one bar earlier, from the close at n - 2 to the close
                // at n - 1. It uses the targets and quarter found for bar n, not those bar n - 1
                // would have had. Because of the return just above, a series with fewer than three
                // closes produces no row.
                float oncekiOncekiFiyat = d.C[n - 2];
                string onceki1Pivot = "";

                // Ana Seviye Kontrolü
                if (lowerTarget > 0)
                {
                    if (oncekiOncekiFiyat <= lowerTarget && oncekiFiyat > lowerTarget)
                        onceki1Pivot = "Ana Seviye Yukarı Kırdı";
                    else if (oncekiOncekiFiyat >= lowerTarget && oncekiFiyat < lowerTarget)
                        onceki1Pivot = "Ana Seviye Aşağı Kırdı";
                }

                if (upperTarget > 0)
                {
                    if (oncekiOncekiFiyat <= upperTarget && oncekiFiyat > upperTarget)
                        onceki1Pivot = "Ana Seviye Yukarı Kırdı";
                    else if (oncekiOncekiFiyat >= upperTarget && oncekiFiyat < upperTarget)
                        onceki1Pivot = "Ana Seviye Aşağı Kırdı";
                }

                // Ara Seviye Kontrolleri
                if (!string.IsNullOrEmpty(araSeviyeler) && lowerTarget > 0 && upperTarget > 0)
                {
                    if (durum == "BOĞA" || durum == "Geçici BOĞA")
                    {
                        float aralik = upperTarget - lowerTarget;
                        float a1 = lowerTarget + (aralik * 0.25f);
                        float a2 = lowerTarget + (aralik * 0.50f);
                        float a3 = lowerTarget + (aralik * 0.75f);

                        if (araSeviyeler == "0.AraSeviye")
                        {
                            if (oncekiOncekiFiyat >= a1 && oncekiFiyat < a1) onceki1Pivot = "1.AraSeviye Aşağı Kırdı";
                        }
                        else if (araSeviyeler == "1.AraSeviye")
                        {
                            if (oncekiOncekiFiyat <= a1 && oncekiFiyat > a1) onceki1Pivot = "1.AraSeviye Yukarı Kırdı";
                            else if (oncekiOncekiFiyat >= a2 && oncekiFiyat < a2) onceki1Pivot = "2.AraSeviye Aşağı Kırdı";
                        }
                        else if (araSeviyeler == "2.AraSeviye")
                        {
                            if (oncekiOncekiFiyat <= a2 && oncekiFiyat > a2) onceki1Pivot = "2.AraSeviye Yukarı Kırdı";
                            else if (oncekiOncekiFiyat >= a3 && oncekiFiyat < a3) onceki1Pivot = "3.AraSeviye Aşağı Kırdı";
                        }
                        else if (araSeviyeler == "3.AraSeviye")
                        {
                            if (oncekiOncekiFiyat <= a3 && oncekiFiyat > a3) onceki1Pivot = "3.AraSeviye Yukarı Kırdı";
                        }
                    }
                    else if (durum == "AYI" || durum == "Geçici AYI")
                    {
                        float aralik = upperTarget - lowerTarget;
                        float s3 = upperTarget - (aralik * 0.25f);
                        float s2 = upperTarget - (aralik * 0.50f);
                        float s1 = upperTarget - (aralik * 0.75f);

                        if (araSeviyeler == "0.AraSeviye")
                        {
                            if (oncekiOncekiFiyat <= s3 && oncekiFiyat > s3) onceki1Pivot = "1.AraSeviye Yukarı Kırdı";
                        }
                        else if (araSeviyeler == "1.AraSeviye")
                        {
                            if (oncekiOncekiFiyat >= s3 && oncekiFiyat < s3) onceki1Pivot = "1.AraSeviye Aşağı Kırdı";
                            else if (oncekiOncekiFiyat <= s2 && oncekiFiyat > s2) onceki1Pivot = "2.AraSeviye Yukarı Kırdı";
                        }
                        else if (araSeviyeler == "2.AraSeviye")
                        {
                            if (oncekiOncekiFiyat >= s2 && oncekiFiyat < s2) onceki1Pivot = "2.AraSeviye Aşağı Kırdı";
                            else if (oncekiOncekiFiyat <= s1 && oncekiFiyat > s1) onceki1Pivot = "3.AraSeviye Yukarı Kırdı";
                        }
                        else if (araSeviyeler == "3.AraSeviye")
                        {
                            if (oncekiOncekiFiyat >= s1 && oncekiFiyat < s1) onceki1Pivot = "3.AraSeviye Aşağı Kırdı";
                        }
                    }
                }

                // Pivot Prim
                float pivotPrim = 0;
                // Pivot prim is the percent move in the trend's direction measured from a
                // reference bar up to n.
                if (durum == "BOĞA" && d.PozitifKrosBar.Count > 0)
                {
                    int sonPozitifBar = d.PozitifKrosBar.LastOrDefault(b => b <= n);
                    // The reference price is the close at the crossing bar, not the Mov360 level
                    // stored in PozitifKrosFiyat; for the bar-269 fallback entry it is the close
                    // of bar 269.
                    float krosFiyat = d.C[sonPozitifBar];
                    
                    // Kros bar'ından yani barından sonraki en yüksek
                    if (sonPozitifBar < n)
                    {
                        // The search window runs from the bar after the crossover up to bar n, so
                        // later bars are not included.
                        float enYuksek = d.H.Skip(sonPozitifBar + 1).Take(n - sonPozitifBar).Max();
                        // Example: a close of 100 at the cross bar and a highest later high of 130
                        // give 30. When the cross is on bar n itself, the guard above leaves
                        // pivotPrim at 0 instead of calling Max on an empty window.
                        pivotPrim = (enYuksek - krosFiyat) / krosFiyat * 100f;
                    }
                }
                else if (durum == "Geçici BOĞA" && d.NegatifKrosBar.Count > 0)
                {
                    // Finds the last bar up to n whose close is above Mov360. LastOrDefault yields
                    // 0 when none exists, and the > 0 test below treats that as no reference.
                    // DefaultIfEmpty supplies the reference close when no bars follow it up to n,
                    // giving 0 instead of an exception from Max.
                    int lastPositifIdx = Enumerable.Range(0, n + 1)
                        .Where(i => d.C[i] > d.Mov360[i])
                        .LastOrDefault();
                        
                    if (lastPositifIdx > 0 && lastPositifIdx < d.BarSayisi)
                    {
                        float crossFiyat = d.C[lastPositifIdx];
                        float enYuksek = d.H.Skip(lastPositifIdx + 1).Take(n - lastPositifIdx).DefaultIfEmpty(crossFiyat).Max();
                        pivotPrim = (enYuksek - crossFiyat) / crossFiyat * 100f;
                    }
                }
                else if (durum == "AYI" && d.NegatifKrosBar.Count > 0)
                {
                    int sonNegatifBar = d.NegatifKrosBar.LastOrDefault(b => b <= n);
                    float krosFiyat = d.C[sonNegatifBar];
                    
                    // Kros bar'ından yani barından sonraki en düşük
                    if (sonNegatifBar < n)
                    {
                        // Mirror of the bull case using lows: a close of 100 at the cross and a
                        // lowest later low of 80 give a prim of 20, so a fall is reported as a
                        // positive number.
                        float enDusuk = d.L.Skip(sonNegatifBar + 1).Take(n - sonNegatifBar).Min();
                        pivotPrim = (krosFiyat - enDusuk) / krosFiyat * 100f;
                    }
                }
                else if (durum == "Geçici AYI" && d.PozitifKrosBar.Count > 0)
                {
                    // Same search as the Geçici BOĞA branch but for closes below Mov360, with the
                    // same empty-window fallback.
                    int lastNegatifIdx = Enumerable.Range(0, n + 1)
                        .Where(i => d.C[i] < d.Mov360[i])
                        .LastOrDefault();
                        
                    if (lastNegatifIdx > 0 && lastNegatifIdx < d.BarSayisi)
                    {
                        float crossFiyat = d.C[lastNegatifIdx];
                        float enDusuk = d.L.Skip(lastNegatifIdx + 1).Take(n - lastNegatifIdx).DefaultIfEmpty(crossFiyat).Min();
                        pivotPrim = (crossFiyat - enDusuk) / crossFiyat * 100f;
                    }
                }

                // EMA60 and EMA360 hold the signed percent distance of each EMA from the close,
                // not the EMA values. Seviye1Uzaklik becomes -100 when seviye1Fiyat is 0.
                var bilgi = new PivotSonBarBilgi
                {
                    Sembol = sembol,
                    Fiyat = fiyat,
                    Durum = durum,
                    KacBarOldu = kacBarOldu,
                    Seviye1Uzaklik = (seviye1Fiyat - fiyat) / fiyat * 100f,
                    HangiSeviye = GetHangiSeviye(d, n, fiyat, durum),
                    AnaSeviyeAltUzaklik = anaSeviyeAltUzaklik,
                    AnaSeviyeUstUzaklik = anaSeviyeUstUzaklik,
                    PivotBreak = pivotBreak,
                    OncekiBarPivotBreak = onceki1Pivot,
                    EMA60 = (d.Mov60[n] - fiyat) / fiyat * 100f,
                    EMA360 = (d.Mov360[n] - fiyat) / fiyat * 100f,
                    AraSeviyeler = araSeviyeler,
                    AraSeviyeAltUzaklik = araSeviyeAltUzaklik,
                    AraSeviyeUstUzaklik = araSeviyeUstUzaklik,
                    PivotPrim = pivotPrim
                };

                // Each successful call adds one row, so calls with several offsets collect several
                // bars' summaries in the same list.
                d.SonBarBilgileri.Add(bilgi);
            }
            catch { }
        }

        /// <summary>
        /// Price of the last crossover at or before bar n (the bar and price lists run in
        /// parallel), or 0 when there is none.
        /// </summary>
        private static float KrosFiyati(List<int> barlar, List<float> fiyatlar, int n)
        {
            int i = barlar.FindLastIndex(b => b <= n);
            // FindLastIndex scans from the end, so with bar numbers ascending this picks the most
            // recent crossover not after n. The bar-269 fallback entry is what remains when every
            // real crossover lies after n.
            return i >= 0 ? fiyatlar[i] : 0;
        }

        /// <summary>
        /// Names the level of the close by fixed multiples of seviye1: multiplying upward in bull
        /// states and dividing downward in bear states. Each test includes its boundary, so a close
        /// exactly on a multiple gets a lower-numbered level than in GetHangiSeviyeDetay. For
        /// example, seviye1 100 and close 150 give Boğa 1.ANA here but band 2, [150, 200), there.
        /// </summary>
        private static string GetHangiSeviye(Pivot1453Verileri d, int n, float fiyat, string durum)
        {
            float seviye1 = durum == "BOĞA" ?
                KrosFiyati(d.PozitifKrosBar, d.PozitifKrosFiyat, n) :
                durum == "Geçici BOĞA" ?
                (d.NegatifKrosFiyat.Count > 0 ? d.Mov360[n] : 0) :
                durum == "AYI" ?
                KrosFiyati(d.NegatifKrosBar, d.NegatifKrosFiyat, n) :
                durum == "Geçici AYI" ?
                (d.PozitifKrosFiyat.Count > 0 ? d.Mov360[n] : 0) : 0;

            // BOĞA: seviye1'den yukarıya
            if (durum == "BOĞA" || durum == "Geçici BOĞA")
            {
                // A close at or beyond seviye1 on the wrong side gives an empty name. Example:
                // with seviye1 100 and a bull close of 170, the 150 test fails and the 200 test
                // passes, giving Boğa 2.ANA Yeşil Seviye.
                if (fiyat <= seviye1) return "";
                if (fiyat <= seviye1 * 1.5f) return "Boğa 1.ANA Mavi Seviye";
                if (fiyat <= seviye1 * 2) return "Boğa 2.ANA Yeşil Seviye";
                if (fiyat <= seviye1 * 3) return "Boğa 3.ANA Gri Seviye";
                if (fiyat <= seviye1 * 4.5f) return "Boğa 4.ANA Fuşya Seviye";
                if (fiyat <= seviye1 * 10) return "Boğa 5.ANA Turkuaz Seviye";
                if (fiyat <= seviye1 * 20) return "Boğa 6.ANA Yeşil Seviye";
                if (fiyat <= seviye1 * 30) return "Boğa 7.ANA Gri Seviye";
                if (fiyat <= seviye1 * 45) return "Boğa 8.ANA Fuşya Seviye";
                if (fiyat <= seviye1 * 100) return "Boğa 9.ANA Turkuaz Seviye";
                if (fiyat <= seviye1 * 200) return "Boğa 10.ANA Yeşil Seviye";
                if (fiyat <= seviye1 * 300) return "Boğa 11.ANA Gri Seviye";
                if (fiyat <= seviye1 * 450) return "Boğa 12.ANA Fuşya Seviye";
                if (fiyat <= seviye1 * 1000) return "Boğa 13.ANA Turkuaz Seviye";
                if (fiyat <= seviye1 * 2000) return "Boğa 14.ANA Yeşil Seviye";
                if (fiyat <= seviye1 * 3000) return "Boğa 15.ANA Gri Seviye";
                if (fiyat <= seviye1 * 4500) return "Boğa 16.ANA Fuşya Seviye";
                return "Boğa 17.ANA Turkuaz Seviye";
            }
            // AYI: seviye1'den aşağıya
            else if (durum == "AYI" || durum == "Geçici AYI")
            {
                // Bear thresholds divide seviye1: with seviye1 100 and close 60, the 66.67 test
                // fails and the 50 test passes, giving Ayı 2.ANA Yeşil Seviye.
                if (fiyat >= seviye1) return "";
                if (fiyat >= seviye1 / 1.5f) return "Ayı 1.ANA Kırmızı Seviye";
                if (fiyat >= seviye1 / 2) return "Ayı 2.ANA Yeşil Seviye";
                if (fiyat >= seviye1 / 3) return "Ayı 3.ANA Gri Seviye";
                if (fiyat >= seviye1 / 4.5f) return "Ayı 4.ANA Fuşya Seviye";
                if (fiyat >= seviye1 / 10) return "Ayı 5.ANA Turkuaz Seviye";
                if (fiyat >= seviye1 / 20) return "Ayı 6.ANA Yeşil Seviye";
                if (fiyat >= seviye1 / 30) return "Ayı 7.ANA Gri Seviye";
                if (fiyat >= seviye1 / 45) return "Ayı 8.ANA Fuşya Seviye";
                if (fiyat >= seviye1 / 100) return "Ayı 9.ANA Turkuaz Seviye";
                if (fiyat >= seviye1 / 200) return "Ayı 10.ANA Yeşil Seviye";
                if (fiyat >= seviye1 / 300) return "Ayı 11.ANA Gri Seviye";
                if (fiyat >= seviye1 / 450) return "Ayı 12.ANA Fuşya Seviye";
                if (fiyat >= seviye1 / 1000) return "Ayı 13.ANA Turkuaz Seviye";
                if (fiyat >= seviye1 / 2000) return "Ayı 14.ANA Yeşil Seviye";
                if (fiyat >= seviye1 / 3000) return "Ayı 15.ANA Gri Seviye";
                if (fiyat >= seviye1 / 4500) return "Ayı 16.ANA Fuşya Seviye";
                return "Ayı 17.ANA Turkuaz Seviye";
            }

            return "";
        }

        /// <summary>
        /// Returns the band holding the close as a name plus bounds; the caller uses the bounds for
        /// all distance, quarter and break calculations. When no band matches, the bounds are 0 and
        /// the caller treats that as no targets. This happens with a seviye1 of 0, a close on the
        /// wrong side of seviye1 or an empty durum, and the Geçici states then get an empty name.
        /// </summary>
        private static (string Name, float LowerTarget, float UpperTarget) GetHangiSeviyeDetay(Pivot1453Verileri d, int n, float fiyat, string durum)
        {
            float seviye1 = durum == "BOĞA" ?
                KrosFiyati(d.PozitifKrosBar, d.PozitifKrosFiyat, n) :
                durum == "Geçici BOĞA" ?
                (d.NegatifKrosFiyat.Count > 0 ? d.Mov360[n] : 0) :
                durum == "AYI" ?
                KrosFiyati(d.NegatifKrosBar, d.NegatifKrosFiyat, n) :
                durum == "Geçici AYI" ?
                (d.PozitifKrosFiyat.Count > 0 ? d.Mov360[n] : 0) : 0;

            // Otomatik olarak çok üst seviyelere kadar destekleyen Multipliers
            float[] list = new[] { 1f, 1.5f, 2f, 3f, 4.5f, 10f, 20f, 30f, 45f, 100f, 200f, 300f, 450f, 1000f, 2000f, 3000f, 4500f, 10000f };

            // The last multiplier only serves as an upper bound, so there are 17 bands. Example
            // with seviye1 100: a bull close of 170 skips [100, 150) and matches [150, 200) as
            // Boğa 2. Seviye, and a bear close of 60 skips (66.67, 100] and matches (50, 66.67] as
            // Ayı 2. Seviye.
            for (int i = 0; i < list.Length - 1; i++)
            {
                float lower, upper;

                if (durum == "BOĞA" || durum == "Geçici BOĞA")
                {
                    lower = seviye1 * list[i];
                    upper = seviye1 * list[i + 1];

                    if (fiyat >= lower && fiyat < upper)
                        return ($"Boğa {i + 1}. Seviye", lower, upper);
                }
                else if (durum == "AYI" || durum == "Geçici AYI")
                {
                    // Dividing by the larger multiplier gives the lower bound, so lower stays
                    // below upper; the test includes the upper bound and excludes the lower, the
                    // reverse of the bull case.
                    lower = seviye1 / list[i + 1];
                    upper = seviye1 / list[i];

                    if (fiyat <= upper && fiyat > lower)
                        return ($"Ayı {i + 1}. Seviye", lower, upper);
                }
            }

            // Son seviyenin üstüne veya altına taşınırsa sınır yoksa
            return (durum == "BOĞA" ? "Boğa Son Seviye" : (durum == "AYI" ? "Ayı Son Seviye" : ""), 0, 0);
        }
    }
}
