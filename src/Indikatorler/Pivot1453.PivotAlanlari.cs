/*
 * Draws pivot zone bands on the chart for the latest bar. The method picks at most one of four
 * trend scenarios, and a scenario needs a recorded positive or negative cross. The choice then
 * depends on how Mov270 compares with Mov360 on the last bar, and how the close C compares with
 * Mov360. It hands a base price and a direction to HazirlaVeCiz, which turns the base into 18
 * levels and stores them in the level lists of d. For each adjacent pair of levels it calls
 * AlanSeviyeCiz, which draws quarter lines, labels, a main line and, when the
 * Pivot1453_DolguAcKapa setting is on, a translucent fill through the dynamic Sistem object.
 */
using ideal.Properties;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
namespace ideal.Indikatorler
{
    public static partial class Pivot1453
    {
        /// <summary>
        /// Every test reads index n-1, so d.BarSayisi must be at least 1 and Mov270, Mov360 and C
        /// must reach that index. No scenario fires when Mov270 equals Mov360, when C equals
        /// Mov360, or when the needed cross list is empty. In those cases neither d.BogaSeviyeler
        /// nor d.AyiSeviyeler is cleared, so both keep whatever they held before.
        /// </summary>
        private static void CizPivotAlanlar(dynamic Sistem,
    Pivot1453Verileri d)
        {
            // All x positions below are relative to n: quarter lines span bars n-25 to n+3, and
            // labels sit at n, n+1 or n+3.
            int n = d.BarSayisi;

            // Draws one band between two adjacent levels. HazirlaVeCiz always passes the larger
            // coefficient as carpan1 and the smaller as carpan2. seviye picks a branch by exact
            // string match, and each branch re-checks its scenario's cross and average test but
            // not the close, so an unknown string draws nothing. kosul1 is the rounded level of
            // the smaller coefficient and serves as both label text and label position.
            void AlanSeviyeCiz(double carpan1, double carpan2, double kosul1, double kosul2, string seviye, Color renk, string seviyenoktayazi, Color renk2)
            {
                // Cross-based upward layout: the upper edge is base*carpan1 and the lower edge is
                // base*carpan2, and the quarter lines are measured down from the upper edge.
                if ((d.PozitifKrosBar.Count >= 1) && (d.Mov270[n - 1] > d.Mov360[n - 1]) && (seviye == "BOĞA ALANDA"))
                {
                    float pozkros_bartakifiyat;
                    // The base is read again from d rather than taken from HazirlaVeCiz, which in
                    // scenario 1 passes this same last positive-cross price.
                    pozkros_bartakifiyat = d.PozitifKrosFiyat.Last();

                    // Example with base 100, carpan2 1 and carpan1 1.5: the edges are 150 and 100
                    // and the span is 50, so the three lines fall at 137.5, 125 and 112.5.
                    Sistem.CizgiCiz(1, n - 25, pozkros_bartakifiyat * carpan1 - (pozkros_bartakifiyat * carpan1 - pozkros_bartakifiyat * carpan2) * 0.25, n + 3, pozkros_bartakifiyat * carpan1 - (pozkros_bartakifiyat * carpan1 - pozkros_bartakifiyat * carpan2) * 0.25, renk, 1, 2);

                    Sistem.CizgiCiz(1, n - 25, pozkros_bartakifiyat * carpan1 - (pozkros_bartakifiyat * carpan1 - pozkros_bartakifiyat * carpan2) * 0.5, n + 3, pozkros_bartakifiyat * carpan1 - (pozkros_bartakifiyat * carpan1 - pozkros_bartakifiyat * carpan2) * 0.5, renk, 1, 2);

                    Sistem.CizgiCiz(1, n - 25, pozkros_bartakifiyat * carpan1 - (pozkros_bartakifiyat * carpan1 - pozkros_bartakifiyat * carpan2) * 0.75, n + 3, pozkros_bartakifiyat * carpan1 - (pozkros_bartakifiyat * carpan1 - pozkros_bartakifiyat * carpan2) * 0.75, renk, 1, 2);

                    // The 0.25 step, nearest the upper edge, is named 3.AraSeviye and the 0.75
                    // step is named 1.AraSeviye, so the numbering rises toward the upper edge.
                    // Each text starts with a line break and a space and is placed at bar n+1.
                    string yaziText = "\r\n " + Math.Round(pozkros_bartakifiyat * carpan1 - (pozkros_bartakifiyat * carpan1 - pozkros_bartakifiyat * carpan2) * 0.25, 2).ToString() + " :3.AraSeviye";
                    Sistem.YaziEkle(yaziText, 1, n + 1, (float)(pozkros_bartakifiyat * carpan1 - (pozkros_bartakifiyat * carpan1 - pozkros_bartakifiyat * carpan2) * 0.25), renk, "Tahoma", 8);

                    string yaziText1 = "\r\n " + Math.Round(pozkros_bartakifiyat * carpan1 - (pozkros_bartakifiyat * carpan1 - pozkros_bartakifiyat * carpan2) * 0.5, 2).ToString() + " :2.AraSeviye";
                    Sistem.YaziEkle(yaziText1, 1, n + 1, (float)(pozkros_bartakifiyat * carpan1 - (pozkros_bartakifiyat * carpan1 - pozkros_bartakifiyat * carpan2) * 0.5), renk, "Tahoma", 8);

                    string yaziText2 = "\r\n " + Math.Round(pozkros_bartakifiyat * carpan1 - (pozkros_bartakifiyat * carpan1 - pozkros_bartakifiyat * carpan2) * 0.75, 2).ToString() + " :1.AraSeviye";
                    Sistem.YaziEkle(yaziText2, 1, n + 1, (float)(pozkros_bartakifiyat * carpan1 - (pozkros_bartakifiyat * carpan1 - pozkros_bartakifiyat * carpan2) * 0.75), renk, "Tahoma", 8);

                    // Labels the level itself at bar n, using the already-rounded kosul1 and the
                    // etiket text from the caller.
                    string yaziText3 = "\r\n " + kosul1.ToString() + " :" + seviyenoktayazi;
                    Sistem.YaziEkle(yaziText3, 1, n, (float)kosul1, renk, "Tahoma", 8);

                    // The main level line sits at base*carpan2, the unrounded value of kosul1. It
                    // ends at bar n, and its trailing arguments differ from those of the quarter
                    // lines.
                    Sistem.CizgiCiz(1, n - 25, d.PozitifKrosFiyat.Last() * carpan2, n, d.PozitifKrosFiyat.Last() * carpan2, renk, 2, 1);

                    if (Settings.Default.Pivot1453_DolguAcKapa == true)
                    {
                        // The fill runs from the bar of the last positive cross to bar n between
                        // the two edges, using renk2, the alpha-50 copy of renk, as its fill
                        // colour.
                        Sistem.DortgenCiz(1, d.PozitifKrosBar.Last(), d.PozitifKrosFiyat.Last() * carpan1, d.PozitifKrosBar.Last(), d.PozitifKrosFiyat.Last() * carpan2, n, d.PozitifKrosFiyat.Last() * carpan2, n, d.PozitifKrosFiyat.Last() * carpan1, renk, 1, 1, renk2, 0, renk);
                    }
                }
                // Temporary downward layout from the last Mov360 value. Dividing makes
                // base/carpan1 the lower edge and base/carpan2 the upper edge, so the quarter
                // lines are measured up from the lower edge.
                if ((d.PozitifKrosBar.Count >= 1) && (d.Mov270[n - 1] > d.Mov360[n - 1]) && (seviye == "BOĞA ALANDA AYI"))
                {
                    float mavihat_bartakifiyat;
                    mavihat_bartakifiyat = d.Mov360.Last();

                    // Example with base 150, carpan2 1 and carpan1 1.5: the edges are 100 and 150,
                    // so the lines fall at 112.5 for 3.AraSeviye, 125, and 137.5 for 1.AraSeviye.
                    // Here the numbering rises toward the lower edge.
                    Sistem.CizgiCiz(1, n - 25, mavihat_bartakifiyat / carpan1 + (-mavihat_bartakifiyat / carpan1 + mavihat_bartakifiyat / carpan2) * 0.25, n + 3, mavihat_bartakifiyat / carpan1 + (-mavihat_bartakifiyat / carpan1 + mavihat_bartakifiyat / carpan2) * 0.25, renk, 1, 2);

                    Sistem.CizgiCiz(1, n - 25, mavihat_bartakifiyat / carpan1 + (-mavihat_bartakifiyat / carpan1 + mavihat_bartakifiyat / carpan2) * 0.5, n + 3, mavihat_bartakifiyat / carpan1 + (-mavihat_bartakifiyat / carpan1 + mavihat_bartakifiyat / carpan2) * 0.5, renk, 1, 2);

                    Sistem.CizgiCiz(1, n - 25, mavihat_bartakifiyat / carpan1 + (-mavihat_bartakifiyat / carpan1 + mavihat_bartakifiyat / carpan2) * 0.75, n + 3, mavihat_bartakifiyat / carpan1 + (-mavihat_bartakifiyat / carpan1 + mavihat_bartakifiyat / carpan2) * 0.75, renk, 1, 2);

                    // In this branch the labels are shifted to bar n+3, and the main line is also
                    // extended to n+3.
                    string yaziText = "\r\n " + Math.Round(mavihat_bartakifiyat / carpan1 + (-mavihat_bartakifiyat / carpan1 + mavihat_bartakifiyat / carpan2) * 0.25, 2).ToString() + " :3.AraSeviye";
                    Sistem.YaziEkle(yaziText, 1, n + 3, (float)(mavihat_bartakifiyat / carpan1 + (-mavihat_bartakifiyat / carpan1 + mavihat_bartakifiyat / carpan2) * 0.25), renk, "Tahoma", 8);

                    string yaziText1 = "\r\n " + Math.Round(mavihat_bartakifiyat / carpan1 + (-mavihat_bartakifiyat / carpan1 + mavihat_bartakifiyat / carpan2) * 0.5, 2).ToString() + " :2.AraSeviye";
                    Sistem.YaziEkle(yaziText1, 1, n + 3, (float)(mavihat_bartakifiyat / carpan1 + (-mavihat_bartakifiyat / carpan1 + mavihat_bartakifiyat / carpan2) * 0.5), renk, "Tahoma", 8);

                    string yaziText2 = "\r\n " + Math.Round(mavihat_bartakifiyat / carpan1 + (-mavihat_bartakifiyat / carpan1 + mavihat_bartakifiyat / carpan2) * 0.75, 2).ToString() + " :1.AraSeviye";
                    Sistem.YaziEkle(yaziText2, 1, n + 3, (float)(mavihat_bartakifiyat / carpan1 + (-mavihat_bartakifiyat / carpan1 + mavihat_bartakifiyat / carpan2) * 0.75), renk, "Tahoma", 8);

                    // The (geçiçi) suffix marks the level labels of the two branches built on
                    // Mov360 rather than on a cross price.
                    string yaziText3 = "\r\n " + kosul1.ToString() + " :" + seviyenoktayazi + "(geçiçi)";
                    Sistem.YaziEkle(yaziText3, 1, n + 3, (float)kosul1, renk, "Tahoma", 8);

                    // The main line is drawn at base/carpan2, which is kosul1 unrounded. This
                    // branch draws no fill rectangle.
                    Sistem.CizgiCiz(1, n - 25, d.Mov360.Last() / carpan2, n + 3, d.Mov360.Last() / carpan2, renk, 2, 1);
                }
                // Negatif kesisme alanlari çizimi
                if ((d.NegatifKrosBar.Count >= 1) && (d.Mov270[n - 1] < d.Mov360[n - 1]) && (seviye == "AYI ALANDA"))
                {
                    float negkros_bartakifiyat;
                    // Cross-based downward layout: it uses the same division formula as the branch
                    // above but takes the last negative-cross price as its base. With that base at
                    // 150 and coefficients 1 and 1.5, the lines again fall at 112.5, 125 and
                    // 137.5.
                    negkros_bartakifiyat = d.NegatifKrosFiyat.Last();

                    Sistem.CizgiCiz(1, n - 25, negkros_bartakifiyat / carpan1 + (-negkros_bartakifiyat / carpan1 + negkros_bartakifiyat / carpan2) * 0.25, n + 3, negkros_bartakifiyat / carpan1 + (-negkros_bartakifiyat / carpan1 + negkros_bartakifiyat / carpan2) * 0.25, renk, 1, 2);

                    Sistem.CizgiCiz(1, n - 25, negkros_bartakifiyat / carpan1 + (-negkros_bartakifiyat / carpan1 + negkros_bartakifiyat / carpan2) * 0.5, n + 3, negkros_bartakifiyat / carpan1 + (-negkros_bartakifiyat / carpan1 + negkros_bartakifiyat / carpan2) * 0.5, renk, 1, 2);

                    Sistem.CizgiCiz(1, n - 25, negkros_bartakifiyat / carpan1 + (-negkros_bartakifiyat / carpan1 + negkros_bartakifiyat / carpan2) * 0.75, n + 3, negkros_bartakifiyat / carpan1 + (-negkros_bartakifiyat / carpan1 + negkros_bartakifiyat / carpan2) * 0.75, renk, 1, 2);

                    string yaziText = "\r\n " + Math.Round(negkros_bartakifiyat / carpan1 + (-negkros_bartakifiyat / carpan1 + negkros_bartakifiyat / carpan2) * 0.25, 2).ToString() + " :3.AraSeviye";
                    // As in the bull branch, the quarter labels go at bar n+1 and the kosul1 label
                    // goes at bar n.
                    Sistem.YaziEkle(yaziText, 1, n + 1, (float)(negkros_bartakifiyat / carpan1 + (-negkros_bartakifiyat / carpan1 + negkros_bartakifiyat / carpan2) * 0.25), renk, "Tahoma", 8);

                    string yaziText1 = "\r\n " + Math.Round(negkros_bartakifiyat / carpan1 + (-negkros_bartakifiyat / carpan1 + negkros_bartakifiyat / carpan2) * 0.5, 2).ToString() + " :2.AraSeviye";
                    Sistem.YaziEkle(yaziText1, 1, n + 1, (float)(negkros_bartakifiyat / carpan1 + (-negkros_bartakifiyat / carpan1 + negkros_bartakifiyat / carpan2) * 0.5), renk, "Tahoma", 8);

                    string yaziText2 = "\r\n " + Math.Round(negkros_bartakifiyat / carpan1 + (-negkros_bartakifiyat / carpan1 + negkros_bartakifiyat / carpan2) * 0.75, 2).ToString() + " :1.AraSeviye";
                    Sistem.YaziEkle(yaziText2, 1, n + 1, (float)(negkros_bartakifiyat / carpan1 + (-negkros_bartakifiyat / carpan1 + negkros_bartakifiyat / carpan2) * 0.75), renk, "Tahoma", 8);

                    string yaziText3 = "\r\n " + kosul1.ToString() + " :" + seviyenoktayazi;
                    Sistem.YaziEkle(yaziText3, 1, n, (float)kosul1, renk, "Tahoma", 8);

                    // The main line at base/carpan2 is the upper edge of this band, because the
                    // band extends downward to base/carpan1.
                    Sistem.CizgiCiz(1, n - 25, d.NegatifKrosFiyat.Last() / carpan2, n, d.NegatifKrosFiyat.Last() / carpan2, renk, 2, 1);

                    if (Settings.Default.Pivot1453_DolguAcKapa == true)
                    {
                        // The fill starts at the bar of the last negative cross, with base/carpan2
                        // as the top and base/carpan1 as the bottom.
                        Sistem.DortgenCiz(1, d.NegatifKrosBar.Last(), d.NegatifKrosFiyat.Last() / carpan2, d.NegatifKrosBar.Last(), d.NegatifKrosFiyat.Last() / carpan1, n, d.NegatifKrosFiyat.Last() / carpan1, n, d.NegatifKrosFiyat.Last() / carpan2, renk, 1, 1, renk2, 0, renk);
                    }
                }
                // Temporary upward layout from the last Mov360 value: it reuses the multiply
                // formula of the bull branch, with labels at n+3, the (geçiçi) suffix and no fill.
                if ((d.NegatifKrosBar.Count >= 1) && (d.Mov270[n - 1] < d.Mov360[n - 1]) && (seviye == "AYI ALANDA BOĞA"))
                {
                    float mavihat_bartakifiyat;
                    mavihat_bartakifiyat = d.Mov360.Last();

                    Sistem.CizgiCiz(1, n - 25, mavihat_bartakifiyat * carpan1 - (mavihat_bartakifiyat * carpan1 - mavihat_bartakifiyat * carpan2) * 0.25, n + 3, mavihat_bartakifiyat * carpan1 - (mavihat_bartakifiyat * carpan1 - mavihat_bartakifiyat * carpan2) * 0.25, renk, 1, 2);

                    Sistem.CizgiCiz(1, n - 25, mavihat_bartakifiyat * carpan1 - (mavihat_bartakifiyat * carpan1 - mavihat_bartakifiyat * carpan2) * 0.5, n + 3, mavihat_bartakifiyat * carpan1 - (mavihat_bartakifiyat * carpan1 - mavihat_bartakifiyat * carpan2) * 0.5, renk, 1, 2);

                    Sistem.CizgiCiz(1, n - 25, mavihat_bartakifiyat * carpan1 - (mavihat_bartakifiyat * carpan1 - mavihat_bartakifiyat * carpan2) * 0.75, n + 3, mavihat_bartakifiyat * carpan1 - (mavihat_bartakifiyat * carpan1 - mavihat_bartakifiyat * carpan2) * 0.75, renk, 1, 2);

                    string yaziText = "\r\n " + Math.Round(mavihat_bartakifiyat * carpan1 - (mavihat_bartakifiyat * carpan1 - mavihat_bartakifiyat * carpan2) * 0.25, 2).ToString() + " :3.AraSeviye";
                    Sistem.YaziEkle(yaziText, 1, n + 3, (float)(mavihat_bartakifiyat * carpan1 - (mavihat_bartakifiyat * carpan1 - mavihat_bartakifiyat * carpan2) * 0.25), renk, "Tahoma", 8);

                    string yaziText1 = "\r\n " + Math.Round(mavihat_bartakifiyat * carpan1 - (mavihat_bartakifiyat * carpan1 - mavihat_bartakifiyat * carpan2) * 0.5, 2).ToString() + " :2.AraSeviye";
                    Sistem.YaziEkle(yaziText1, 1, n + 3, (float)(mavihat_bartakifiyat * carpan1 - (mavihat_bartakifiyat * carpan1 - mavihat_bartakifiyat * carpan2) * 0.5), renk, "Tahoma", 8);

                    string yaziText2 = "\r\n " + Math.Round(mavihat_bartakifiyat * carpan1 - (mavihat_bartakifiyat * carpan1 - mavihat_bartakifiyat * carpan2) * 0.75, 2).ToString() + " :1.AraSeviye";
                    Sistem.YaziEkle(yaziText2, 1, n + 3, (float)(mavihat_bartakifiyat * carpan1 - (mavihat_bartakifiyat * carpan1 - mavihat_bartakifiyat * carpan2) * 0.75), renk, "Tahoma", 8);

                    string yaziText3 = "\r\n " + kosul1.ToString() + " :" + seviyenoktayazi + "(geçiçi)";
                    Sistem.YaziEkle(yaziText3, 1, n + 3, (float)kosul1, renk, "Tahoma", 8);

                    // The main line is drawn at base*carpan2, the lower edge of this upward band,
                    // and extended to bar n+3.
                    Sistem.CizgiCiz(1, n - 25, d.Mov360.Last() * carpan2, n + 3, d.Mov360.Last() * carpan2, renk, 2, 1);
                }
            }
            // When carpanla is true the base is multiplied by each coefficient, so the levels
            // rise; when it is false the base is divided, so they fall. seviyeListesi must hold at
            // least 18 lists, and renkler and etiketler are indexed modulo their length.
            void HazirlaVeCiz(string trendAdi, float temelDeger, bool carpanla,
                      List<List<float>> seviyeListesi, Color[] renkler, string[] etiketler)
            {
                // The 18 coefficients form 17 adjacent pairs, and each pair becomes one band.
                float[] katsayilar = { 1f, 1.5f, 2f, 3f, 4.5f, 10f, 20f, 30f, 45f, 100f, 200f, 300f, 450f, 1000f, 2000f, 3000f, 4500f, 10000f };

                for (int i = 0; i < katsayilar.Length; i++)
                {
                    // The list is cleared before the validity check, so a skipped level leaves its
                    // slot empty rather than holding an old value.
                    seviyeListesi[i].Clear();
                    // Example with base 100: multiplying gives 100, 150, 200, 300 and so on, while
                    // dividing gives 100, 66.67, 50, 33.33 and so on.
                    float suankiSeviye = carpanla ? temelDeger * katsayilar[i] : temelDeger / katsayilar[i];

                    // Eğer geçersiz veri (0 veya negatif) varsa çizme
                    if (!(suankiSeviye > 0)) continue;

                    // Each slot holds at most one value, the level for coefficient i, which is
                    // read back as [0] for the label below.
                    seviyeListesi[i].Add(suankiSeviye);

                    // Bir sonraki seviye ile arasındaki dolgu alanını çiz
                    if (i < katsayilar.Length - 1)
                    {
                        // The last coefficient (i = 17) is still stored, but it gets no band
                        // because no level follows it.
                        float sonrakiSeviye = carpanla ? temelDeger * katsayilar[i + 1] : temelDeger / katsayilar[i + 1];
                        if (sonrakiSeviye > 0)
                        {
                            // The larger coefficient always goes first. When dividing, k[i+1]
                            // produces the lower level, so the band lies below level i. The fill
                            // colour keeps the RGB of the band colour with alpha 50. Here i is at
                            // most 16, so with the 17 colours and labels the callers pass, the
                            // modulo never wraps.
                            AlanSeviyeCiz(katsayilar[i + 1], katsayilar[i],
                                Math.Round(seviyeListesi[i][0], 2),
                                Math.Round(sonrakiSeviye, 2),
                                trendAdi,
                                renkler[i % renkler.Length],
                                etiketler[i % etiketler.Length],
                                Color.FromArgb(50, renkler[i % renkler.Length].R, renkler[i % renkler.Length].G, renkler[i % renkler.Length].B));
                        }
                    }
                }
            }

            // --- ANA TREND MANTIĞI ---

            // SENARYO 1: BOĞA ALANDA (Pozitif Kesişim ve Artış)
            if (d.PozitifKrosBar.Count >= 1 && d.Mov270[n - 1] > d.Mov360[n - 1] && d.C[n - 1] > d.Mov360[n - 1])
            {
                // The base is the price of the most recent positive cross, and the levels are
                // multiplied upward into BogaSeviyeler.
                float temelFiyat = d.PozitifKrosFiyat.Last();
                Color[] bogaRenkler = { Color.Blue, Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise, Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise, Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise, Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise };
                string[] bogaEtiketler = { "Boğa 1.ANA Mavi Seviye", "Boğa 2.ANA Yeşil Seviye", "Boğa 3.ANA Gri Seviye", "Boğa 4.ANA Fuşya Seviye", "Boğa 5.ANA Turkuaz Seviye", "Boğa 6.ANA Yeşil Seviye", "Boğa 7.ANA Gri Seviye", "Boğa 8.ANA Fuşya Seviye", "Boğa 9.ANA Turkuaz Seviye", "Boğa 10.ANA Yeşil Seviye", "Boğa 11.ANA Gri Seviye", "Boğa 12.ANA Fuşya Seviye", "Boğa 13.ANA Turkuaz Seviye", "Boğa 14.ANA Yeşil Seviye", "Boğa 15.ANA Gri Seviye", "Boğa 16.ANA Fuşya Seviye", "Boğa 17.ANA Turkuaz Seviye" };

                HazirlaVeCiz("BOĞA ALANDA", temelFiyat, true, d.BogaSeviyeler, bogaRenkler, bogaEtiketler);
            }

            // SENARYO 2: BOĞA ALANDA AYI (Pozitif Kesişim ama Düşüş)
            if (d.PozitifKrosBar.Count >= 1 && d.Mov270[n - 1] > d.Mov360[n - 1] && d.C[n - 1] < d.Mov360[n - 1])
            {
                // The base is the last Mov360 value, and the levels are divided downward into
                // AyiSeviyeler.
                float temelFiyat = d.Mov360.Last();
                // Burada ayının rengi Kırmızıdır
                Color[] ayiRenkler = { Color.Red, Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise, Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise, Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise, Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise };
                string[] ayiEtiketler = { "Ayı 1.ANA Kırmızı Seviye", "Ayı 2.ANA Yeşil Seviye", "Ayı 3.ANA Gri Seviye", "Ayı 4.ANA Fuşya Seviye", "Ayı 5.ANA Turkuaz Seviye", "Ayı 6.ANA Yeşil Seviye", "Ayı 7.ANA Gri Seviye", "Ayı 8.ANA Fuşya Seviye", "Ayı 9.ANA Turkuaz Seviye", "Ayı 10.ANA Yeşil Seviye", "Ayı 11.ANA Gri Seviye", "Ayı 12.ANA Fuşya Seviye", "Ayı 13.ANA Turkuaz Seviye", "Ayı 14.ANA Yeşil Seviye", "Ayı 15.ANA Gri Seviye", "Ayı 16.ANA Fuşya Seviye", "Ayı 17.ANA Turkuaz Seviye" };

                HazirlaVeCiz("BOĞA ALANDA AYI", temelFiyat, false, d.AyiSeviyeler, ayiRenkler, ayiEtiketler);
            }

            // SENARYO 3: AYI ALANDA (Negatif Kesişim ve Düşüş)
            if (d.NegatifKrosBar.Count >= 1 && d.Mov270[n - 1] < d.Mov360[n - 1] && d.C[n - 1] < d.Mov360[n - 1])
            {
                // The base is the most recent negative-cross price, divided downward. It shares
                // AyiSeviyeler with scenario 2, but the opposite Mov270 test means the two never
                // run in the same call.
                float temelFiyat = d.NegatifKrosFiyat.Last();
                // Burada ayının rengi Kırmızıdır
                Color[] ayiRenkler = { Color.Red, Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise, Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise, Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise, Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise };
                string[] ayiEtiketler = { "Ayı 1.ANA Kırmızı Seviye", "Ayı 2.ANA Yeşil Seviye", "Ayı 3.ANA Gri Seviye", "Ayı 4.ANA Fuşya Seviye", "Ayı 5.ANA Turkuaz Seviye", "Ayı 6.ANA Yeşil Seviye", "Ayı 7.ANA Gri Seviye", "Ayı 8.ANA Fuşya Seviye", "Ayı 9.ANA Turkuaz Seviye", "Ayı 10.ANA Yeşil Seviye", "Ayı 11.ANA Gri Seviye", "Ayı 12.ANA Fuşya Seviye", "Ayı 13.ANA Turkuaz Seviye", "Ayı 14.ANA Yeşil Seviye", "Ayı 15.ANA Gri Seviye", "Ayı 16.ANA Fuşya Seviye", "Ayı 17.ANA Turkuaz Seviye" };

                HazirlaVeCiz("AYI ALANDA", temelFiyat, false, d.AyiSeviyeler, ayiRenkler, ayiEtiketler);
            }

            // === SENARYO 4: AYI ALANDA BOĞA (Negatif Kesişim ama Yükseliş) ===
            if (d.NegatifKrosBar.Count >= 1 && d.Mov270[n - 1] < d.Mov360[n - 1] && d.C[n - 1] > d.Mov360[n - 1])
            {
                // The base is the last Mov360 value, and the levels are multiplied upward into
                // BogaSeviyeler.
                float temelFiyat = d.Mov360.Last();
                // Burada boğanın rengi Mavidir, boğa direnci Yukarı çarpandır
                Color[] bogaRenkler = { Color.Blue, Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise, Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise, Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise, Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise };
                string[] bogaEtiketler = { "Boğa 1.ANA Mavi Seviye", "Boğa 2.ANA Yeşil Seviye", "Boğa 3.ANA Gri Seviye", "Boğa 4.ANA Fuşya Seviye", "Boğa 5.ANA Turkuaz Seviye", "Boğa 6.ANA Yeşil Seviye", "Boğa 7.ANA Gri Seviye", "Boğa 8.ANA Fuşya Seviye", "Boğa 9.ANA Turkuaz Seviye", "Boğa 10.ANA Yeşil Seviye", "Boğa 11.ANA Gri Seviye", "Boğa 12.ANA Fuşya Seviye", "Boğa 13.ANA Turkuaz Seviye", "Boğa 14.ANA Yeşil Seviye", "Boğa 15.ANA Gri Seviye", "Boğa 16.ANA Fuşya Seviye", "Boğa 17.ANA Turkuaz Seviye" };

                HazirlaVeCiz("AYI ALANDA BOĞA", temelFiyat, true, d.BogaSeviyeler, bogaRenkler, bogaEtiketler);
            }
        }

    }
}
