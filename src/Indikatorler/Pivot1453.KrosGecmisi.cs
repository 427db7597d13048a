/*
 * Draws the history of bullish (positive) and bearish (negative) cross points on the chart through
 * `Sistem.CizgiCiz`. Each cross gets a horizontal line at its price, plus 17 multiplier levels
 * above it for a bullish cross or below it for a bearish one. These lines run until the next
 * opposite cross, or to the last bar if there is none. It then takes the most recent cross and
 * finds which level band holds the last close. That band is split into quarters, and the three
 * quarter lines are drawn.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ideal.Indikatorler
{
    public static partial class Pivot1453
    {
        /// <summary>
        /// `krosNoktasiGoster` only controls the short vertical tick drawn at each cross bar; the
        /// levels are drawn either way.
        /// </summary>
        static void CizKrosGecmisi(dynamic Sistem,Pivot1453Verileri d,bool krosNoktasiGoster=true)
        {
            //------------------------------------------------------
            // Yardımcı: verilen bar'dan sonraki ilk Kros barını bulur; bulunamazsa -1 döner
            int FindNextGreater(List<int> arr, int x)
            {
                // Returns the first element, in list order, that is larger than `x`, not the
                // smallest such element.
                for (int a = 0; a < arr.Count; a++)
                    if (arr[a] > x) return arr[a];
                return -1;
            }
            int n=d.BarSayisi;
            // With fewer than two bars nothing is drawn, which also keeps `d.C[n - 1]` from being
            // read on empty data.
            if (n < 2)
                return;
            // Index 0 (1×) is the cross price itself. It is only used as the lower bound of the
            // first band, while indices 1..17 are drawn as levels.
            float[] katsayi= {
                1f,
                1.5f,
                2f,
                3f,
                4.5f,
                10f,
                20f,
                30f,
                45f,
                100f,
                200f,
                300f,
                450f,
                1000f,
                2000f,
                3000f,
                4500f,
                10000f
            };

            // Both color arrays hold 17 entries, so `c % Length` sends level 17 back to index 0,
            // the base blue or red.
            Color[] bogaRenk= {
                Color.Blue,
                Color.Lime,
                Color.Gray,
                Color.Fuchsia,
                Color.Turquoise,
                Color.Lime,
                Color.Gray,
                Color.Fuchsia,
                Color.Turquoise,
                Color.Lime,
                Color.Gray,
                Color.Fuchsia,
                Color.Turquoise,
                Color.Lime,
                Color.Gray,
                Color.Fuchsia,
                Color.Turquoise
            };

            Color[] ayiRenk= {
                Color.Red,
                Color.Lime,
                Color.Gray,
                Color.Fuchsia,
                Color.Turquoise,
                Color.Lime,
                Color.Gray,
                Color.Fuchsia,
                Color.Turquoise,
                Color.Lime,
                Color.Gray,
                Color.Fuchsia,
                Color.Turquoise,
                Color.Lime,
                Color.Gray,
                Color.Fuchsia,
                Color.Turquoise
            };
            //------------------------------------------------------
            // Boğa ve Ayı Kros çizgileri
            //------------------------------
            void DrawKrosAndLevels(int basBar, float refFiyat, bool pozitif)
            {
                int sonrakiKrosBar = pozitif ? FindNextGreater(d.NegatifKrosBar, basBar) : FindNextGreater(d.PozitifKrosBar, basBar);
                // The lines end at the first opposite-direction cross after `basBar`, or at `n`
                // when none follows.
                int bitBar = sonrakiKrosBar == -1 ? n : sonrakiKrosBar;

                Color renk = pozitif ? Color.Blue : Color.Red;

                Sistem.CizgiCiz(1, basBar, refFiyat, bitBar, refFiyat, renk, 2, 1);

                // nokta sembolü
                if(krosNoktasiGoster)
                {
                    // Draws a vertical tick from 0.6% below to 0.6% above the cross price.
                    float altUc = refFiyat * 0.9940f;
                    float ustUc=refFiyat*1.006f;
                    Sistem.CizgiCiz(1, basBar, altUc, basBar, ustUc, renk, 2, 1);
                     
                }
                // katsayı çizgileri
                for (int c = 1; c <= 17; c++)
                {
                    // A bullish cross at 10 gives levels 15, 20, 30…100000. A bearish cross at 100
                    // gives 66.67, 50, 33.33 and so on.
                    float ct = pozitif ? refFiyat * katsayi[c] : refFiyat / katsayi[c];
                    Color renkKatsayi = pozitif ? bogaRenk[c % bogaRenk.Length] : ayiRenk[c % ayiRenk.Length];
                    
                    Sistem.CizgiCiz(1, basBar, ct, bitBar, ct, renkKatsayi, 1, 1);
                }
            }
            //------------------------------
            for (int b = 0; b < d.PozitifKrosBar.Count; b++)
                DrawKrosAndLevels(d.PozitifKrosBar[b], d.PozitifKrosFiyat[b], true);
            // `PozitifKrosBar`/`PozitifKrosFiyat` and their negative pair are read by the same
            // index, so each pair must have matching lengths.
            for (int c = 0; c < d.NegatifKrosBar.Count; c++)
                DrawKrosAndLevels(d.NegatifKrosBar[c], d.NegatifKrosFiyat[c], false);
            // Son fiyat hangi Kros bölgesinde yer alıyor
            float son = d.C[n - 1];
            int sonPozitifBar = d.PozitifKrosBar.Count > 0 ? d.PozitifKrosBar.Last() : -1;
            int sonNegatifBar = d.NegatifKrosBar.Count > 0 ? d.NegatifKrosBar.Last() : -1;
            if (sonPozitifBar >= 0 || sonNegatifBar >= 0)
            {
                // The bullish side wins on a tie, and also whenever there is no negative cross
                // (-1).
                bool bogaAktif = (sonPozitifBar >= sonNegatifBar);
                int basBar = bogaAktif ? sonPozitifBar : sonNegatifBar;
                float krosFiyat = bogaAktif ? d.PozitifKrosFiyat.Last() : d.NegatifKrosFiyat.Last();
                int sonrakiKrosBar = bogaAktif ? FindNextGreater(d.NegatifKrosBar, basBar) : FindNextGreater(d.PozitifKrosBar, basBar);
                int bitBar = sonrakiKrosBar == -1 ? n : sonrakiKrosBar;

                int hedefIdx = -1;
                float lower = 0, upper = 0;
                // Bullish example: a cross at 10 with close 37 passes the 10–15, 15–20 and 20–30
                // bands. It stops at 30–45, giving `hedefIdx` = 4.
                for (int c = 1; c <= 17; c++)
                {
                    if (bogaAktif)
                    {
                        lower = krosFiyat * katsayi[c - 1];
                        upper = krosFiyat * katsayi[c];
                        if (son >= lower && son < upper) { hedefIdx = c; break; }
                    }
                    else
                    {
                        // Bearish example: a cross at 100 with close 60 misses 66.67–100 and
                        // matches 50–66.67, so `hedefIdx` is 2.
                        upper = krosFiyat / katsayi[c - 1];
                        lower = krosFiyat / katsayi[c];
                        if (son <= upper && son > lower) { hedefIdx = c; break; }
                    }
                }

                // No quarter lines are drawn when the close is outside every band or the cross
                // price is not positive.
                if (hedefIdx != -1 && lower > 0 && upper > 0)
                {
                    float delta = upper - lower;
                    // For the 30–45 band, delta is 15, which gives lines at 33.75, 37.5 and 41.25.
                    float seg1 = lower + delta * 0.25f;
                    float seg2 = lower + delta * 0.5f;
                    float seg3 = lower + delta * 0.75f;
                    // Index `hedefIdx - 1` is the color of the band's lower level, so it matches
                    // the line the band starts from.
                    Color renk = bogaAktif ? bogaRenk[(hedefIdx - 1) % bogaRenk.Length] : ayiRenk[(hedefIdx - 1) % ayiRenk.Length];
                    Sistem.CizgiCiz(1, basBar, seg1, bitBar, seg1, renk, 1, 3);
                    Sistem.CizgiCiz(1, basBar, seg2, bitBar, seg2, renk, 1, 3);
                    Sistem.CizgiCiz(1, basBar, seg3, bitBar, seg3, renk, 1, 3);
                }
            
            }
            
        }
    }
}
