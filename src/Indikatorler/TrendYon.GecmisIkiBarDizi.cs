/*
 * Searches the chart's history for earlier two-bar sequences that resemble the last two bars and
 * marks what followed each one. The cc, hh and trendyonnedirx series come from HesaplaDetay. The
 * last two bars' cc and hh values are each placed in a half-unit band. An earlier pair matches
 * when both of its bars fall in the same bands and carry equal trend strings. For each match, the
 * arrow's direction comes from comparing the next two closes with the match's first close, and the
 * arrow is drawn through Sistem.YaziEkle on the given panel.
 */
using ideal.Models;
using System;
using System.Drawing;

namespace ideal.Indikatorler
{
    public static partial class TrendYon
    {
        /// <summary>
        /// Trend Yön formasyonu (2-bar dizi)
        /// panelIndex = 0: Ana panel, 1+: İndikatör panelleri
        /// </summary>
        public static void BoyaGecmis2BarDiziTrend(dynamic Sistem, GrafikVerileri gv, int panelIndex = 0)
        {
            // The returned object is read dynamically, and its cc, hh and trendyonnedirx members
            // are indexed by the same bar numbers as gv.
            dynamic formReferans = HesaplaDetay(Sistem, gv);

            int toplamBarSayisi = gv.BarSayisi; // ✅ Property olarak çalışır
            // With fewer than three bars there is no earlier pair to compare against the last two.
            if (toplamBarSayisi < 3)
                return;

            float[] son2Bar = { (float)formReferans.cc[toplamBarSayisi - 2], (float)formReferans.cc[toplamBarSayisi - 1] };
            float[] son2BarYüksek = { (float)formReferans.hh[toplamBarSayisi - 2], (float)formReferans.hh[toplamBarSayisi - 1] };

            string[] trendyonnedirx = { (string)formReferans.trendyonnedirx[toplamBarSayisi - 2], (string)formReferans.trendyonnedirx[toplamBarSayisi - 1] };

            float[] son2BarLow = new float[2];
            float[] son2BarHigh = new float[2];
            float[] son2BarYüksekLow = new float[2];
            float[] son2BarYüksekHigh = new float[2];

            for (int i = 0; i < 2; i++)
            {
                // Rounds down to the nearest half unit to form an inclusive band, so 101.37 gives
                // 101.0 to 101.5.
                son2BarLow[i] = (float)Math.Floor(son2Bar[i] * 2f) / 2f;
                son2BarHigh[i] = son2BarLow[i] + 0.5f;
                son2BarYüksekLow[i] = (float)Math.Floor(son2BarYüksek[i] * 2f) / 2f;
                son2BarYüksekHigh[i] = son2BarYüksekLow[i] + 0.5f;
            }

            // Geçmiş 2-bar dizilerini tara
            for (int bar = 0; bar < toplamBarSayisi - 3; bar++)
            {
                // The scan stops at bar N-4, so a candidate pair never overlaps the last pair and
                // bar+2 stays within gv.C.
                bool formasyonUyuyor = true;

                // Son 2-bar formasyonuyla karşılaştır
                for (int i = 0; i < 2; i++)
                {
                    // Bar i of the candidate is compared only with bar i of the recent pair, so
                    // order matters.
                    float barValue = (float)formReferans.cc[bar + i];
                    float barValueH = (float)formReferans.hh[bar + i];
                    string barTrend = (string)formReferans.trendyonnedirx[bar + i];

                    // All five conditions must hold, and the first bar that fails ends the check.
                    if (!(barValue >= son2BarLow[i] && barValue <= son2BarHigh[i] &&
                          barValueH >= son2BarYüksekLow[i] && barValueH <= son2BarYüksekHigh[i] &&
                          barTrend == trendyonnedirx[i]))
                    {
                        formasyonUyuyor = false;
                        break;
                    }
                }

                // Formasyon bulundu! Formasyon barı ve sonraki 2 bara çiz
                if (formasyonUyuyor)
                {
                    int baslangicBar = bar;
                    int bitisBar = Math.Min(bar + 2, toplamBarSayisi - 1);

                    // Formasyon barı ve sonraki 2 bara çiz
                    for (int hedefBar = baslangicBar; hedefBar <= bitisBar; hedefBar++)
                    {
                        // These values depend only on baslangicBar, so all three target bars of
                        // one match get the same arrow.
                        float formasyonTespitBariKapanis = gv.C[baslangicBar];
                        float formasyonTespitBari1 = gv.C[baslangicBar + 1];
                        float formasyonTespitBari2 = gv.C[baslangicBar + 2];

                        float formasyonOrtalamaFiyat = (formasyonTespitBari1 + formasyonTespitBari2) / 2;
                        // Example: a close of 100 followed by 102 and 104 averages 103, giving +3%
                        // and an up arrow.
                        float degisimYuzdesi = ((formasyonOrtalamaFiyat - formasyonTespitBariKapanis) / formasyonTespitBariKapanis) * 100;

                        // Hangi oku çizeceğimizi belirle
                        if (degisimYuzdesi > 0)
                        {
                            // The vertical position is a fixed 150 rather than a price.
                            Sistem.YaziEkle("▲", panelIndex, hedefBar, 150f, Color.Lime, "Bold", 12);
                        }
                        else if (degisimYuzdesi < 0)
                        {
                            // A change of exactly zero draws nothing.
                            Sistem.YaziEkle("▼", panelIndex, hedefBar, 150f, Color.Red, "Bold", 12);
                        }
                    }
                }
            }
        }
    }
}
