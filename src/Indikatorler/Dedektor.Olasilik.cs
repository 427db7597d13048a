/*
 * Marks bars whose price tended to rise or fall after other bars with similar momentum. Hesapla
 * supplies Mom1, and each bar is compared against every other bar, so the cost grows with the
 * square of the bar count. A majority direction places a colored arrow on the chart.
 */
using ideal.Models;
using System;
using System.Drawing;

namespace ideal.Indikatorler
{
    public static partial class Dedektor
    {
        public static void CizOlasilik(
            object Sistem,
            GrafikVerileri gv,
            int panelIndex = 2,
            int atrPeriyot = 115,
            int qmaPeriyot = 8,
            int atrmaPeriyot = 55,
            float tolerans = 5f)
        {
            dynamic sistem = Sistem;

            // 1. Hesaplamaları Yap
            dynamic sonuc = Hesapla(sistem, gv, atrPeriyot, qmaPeriyot, atrmaPeriyot);
            int n = gv.BarSayisi;
            if (n < 10) return;

            // 2. EA'daki gibi istatistik toplamak için tarama
            // Not: C#'ta incremental olmadığı için her çağrıda tam olasılık tarayacağız.
            for (int h1 = 0; h1 < n - 3; h1++)
            {
                float mom_h1 = sonuc.Mom1[h1];
                if (mom_h1 == 0f) continue;

                // Yükseliş/düşüş sayaçları
                int gercek0 = 0, gercek1 = 0, gorulen = 0;

                // Stopping at n - 3 keeps h + 3 inside the close array.
                for (int h = 0; h < n - 3; h++)
                {
                    if (h == h1) continue;

                    // Benzer momentum değerine sahip barlar
                    if (Math.Abs(sonuc.Mom1[h] - mom_h1) <= tolerans)
                    {
                        float fiyatTabani = gv.C[h];
                        float gelecekOrt = (gv.C[h + 1] + gv.C[h + 2] + gv.C[h + 3]) / 3f;
                        float degisimYuzde = ((gelecekOrt - fiyatTabani) / fiyatTabani) * 100f;

                        // A zero change still counts in gorulen but in neither direction, so both
                        // probabilities can stay at 50 or below.
                        if (degisimYuzde > 0) gercek0++;
                        else if (degisimYuzde < 0) gercek1++;
                        gorulen++;
                    }
                }

                // Only the last 1000 bars get arrows, but all bars feed the statistics.
                if (gorulen > 0 && h1 >= n - 1000)
                {
                    float olasilikUp = ((float)gercek0 / gorulen) * 100f;
                    float olasilikDown = ((float)gercek1 / gorulen) * 100f;

                    // Example: with gercek0 = 6, gercek1 = 3 and gorulen = 10, up is 60%, so a
                    // lime arrow is drawn at the bar's low.
                    if (olasilikUp > 50f)
                        sistem.YaziEkle("▲", panelIndex, h1, gv.L[h1], Color.Lime, "Bold", 9);
                    else if (olasilikDown > 50f)
                        sistem.YaziEkle("▼", panelIndex, h1, gv.H[h1], Color.Red, "Bold", 9);
                }
            }
        }
    }
}
