/*
 * Builds a bar-by-bar trend-direction report from the chart's high, low and close series, using
 * the dynamic Sistem object to create lists and to compute sums, range extremes and weighted
 * averages. HesaplaDetay runs its passes in order, and each pass reads arrays built by the earlier
 * ones: numeric bands, a raw state per bar, a relabelled state with transition names, then numeric
 * codes, run counters and a two-chain pattern state machine. The result object receives the bands,
 * the buy/sell flags, every label list, the counters and the pattern names.
 */
using ideal.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ideal.Indikatorler
{
    public static partial class TrendYon
    {
        public static TrendYonVerileriDetay HesaplaDetay(dynamic Sistem, GrafikVerileri gv)
        {
            int a = gv.BarSayisi;
            var td = new TrendYonVerileriDetay();
            // With no bars, the result goes back without any of its fields assigned here.
            if (a <= 0) return td;

            // ADIM 0 — hesaplama
            dynamic RSI1 = Sistem.Liste(a, 0.0f);
            dynamic Hyeni1 = Sistem.Liste(a, 0.0f);
            dynamic KYeni1 = Sistem.Liste(a, 0.0f);
            for (int i = 0; i < a; i++)
            {
                // Takes the high-to-low ratio through the RSI form; for example, H=110 and L=100
                // give 100 - 100/2.1 ≈ 52.38.
                RSI1[i] = 100.0f - 100.0f / (1.0f + gv.H[i] / gv.L[i]);
                // Weighted price with the close counted twice; for example, C=105, H=110 and L=100
                // give (210+110+100)/4 = 105.
                Hyeni1[i] = (2.0f * gv.C[i] + gv.H[i] + gv.L[i]) / 4.0f;
                // The price-times-RSI product is the numerator of the weighted average built just
                // below.
                KYeni1[i] = Hyeni1[i] * RSI1[i];
            }
            dynamic MKYeni1 = Sistem.Sum(KYeni1, 5);
            dynamic RSIKYeni1 = Sistem.Sum(RSI1, 5);
            // Divides the period-5 Sum of price×RSI by the period-5 Sum of RSI. When both are
            // rolling totals, each bar's price is weighted by its RSI value.
            dynamic Aylik_Taban = Sistem.Liste(a, 0.0f);
            for (int i = 0; i < a; i++)
                Aylik_Taban[i] = MKYeni1[i] / RSIKYeni1[i];

            // LLV and HHV of the weighted average over 10 bars give the range used to scale each
            // bar to 0–100.
            dynamic ORet1 = Sistem.LLV(10, Aylik_Taban);
            dynamic TRet1 = Sistem.HHV(10, Aylik_Taban);
            dynamic Boga_Ayi = Sistem.Liste(a, 0.0f);
            for (int i = 0; i < a; i++)
            {
                // If any source list is shorter than the bar count, the bar gets 0 instead of
                // indexing past the end.
                if (i >= TRet1.Count || i >= ORet1.Count || i >= Aylik_Taban.Count)
                {
                    Boga_Ayi[i] = 0f;
                    continue;
                }
                float aralik = TRet1[i] - ORet1[i];
                // A flat range or a non-finite range gives 0 instead of a division by zero.
                if (aralik == 0f || float.IsNaN(aralik) || float.IsInfinity(aralik))
                {
                    Boga_Ayi[i] = 0f;
                }
                else
                {
                    // Position inside the range; for example, low 100, high 110 and value 105 give
                    // 50.
                    float deger = (Aylik_Taban[i] - ORet1[i]) / aralik * 100f;
                    if (float.IsNaN(deger) || float.IsInfinity(deger)) deger = 0f;
                    Boga_Ayi[i] = deger;
                }
            }
            // Smooths the 0–100 series with a Weighted MA of period 5, then smooths that result
            // again, giving a fast line and a slow line.
            dynamic Matlik1 = Sistem.MA(Boga_Ayi, "Weighted", 5);
            dynamic Yetmis1 = Sistem.MA(Matlik1, "Weighted", 5);
            dynamic LowerBand = Sistem.Liste(a, 0);
            dynamic UpperBand = Sistem.Liste(a, 0);
            dynamic BuyLine = Sistem.Liste(a, 0);
            dynamic SellLine = Sistem.Liste(a, 0);
            // Lower and upper bands are the min and the max of the two lines, so LowerBand never
            // exceeds UpperBand. Buy and sell flags go to 100 only when both lines sit exactly at
            // 0 or exactly at 100.
            for (int ii = 0; ii < a; ii++)
            {
                float matlikDeger = Matlik1[ii];
                float yetmisDeger = Yetmis1[ii];
                float alt = matlikDeger < yetmisDeger ? matlikDeger : yetmisDeger;
                float ust = matlikDeger < yetmisDeger ? yetmisDeger : matlikDeger;
                LowerBand[ii] = alt;
                UpperBand[ii] = ust;
                BuyLine[ii] = alt == 0f && ust == 0f ? 100 : 0;
                SellLine[ii] = alt == 100f && ust == 100f ? 100 : 0;
            }

            // ADIM 1 — durum
            var Ctrendyonnedirx = new List<string>(Enumerable.Repeat("", a));
            for (int i = 0; i < a; i++)
            {
                // The first bar compares with itself, so it can never be rising or falling. It can
                // only become one of the extreme states or "".
                float oncekiAlt = i - 1 >= 0 ? LowerBand[i - 1] : LowerBand[i];
                float oncekiUst = i - 1 >= 0 ? UpperBand[i - 1] : UpperBand[i];
                // Order matters. Both bands rising or both falling win before the 0/100 extreme
                // checks, so a band pinned at 0 after a drop is labelled AYI. Bands moving apart
                // or moving together give KARARSIZ.
                string durum = (LowerBand[i] > oncekiAlt && UpperBand[i] > oncekiUst) ? "BOĞA"
                    : (LowerBand[i] < oncekiAlt && UpperBand[i] < oncekiUst) ? "AYI"
                    : (LowerBand[i] == 0 && UpperBand[i] == 0) ? "AYI AŞIRI SATIŞ"
                    : (LowerBand[i] == 100 && UpperBand[i] == 100) ? "BOĞA AŞIRI ALIŞ"
                    : (LowerBand[i] > oncekiAlt && UpperBand[i] == oncekiUst) ? "BOĞA"
                    : (LowerBand[i] == oncekiAlt && UpperBand[i] < oncekiUst) ? "AYI"
                    : (LowerBand[i] > oncekiAlt && UpperBand[i] < oncekiUst) ? "KARARSIZ"
                    : (LowerBand[i] < oncekiAlt && UpperBand[i] > oncekiUst) ? "KARARSIZ"
                    : "";
                Ctrendyonnedirx[i] = durum;
            }

            // ADIM 2 — etiketler
            bool IsBoga(string durum) => durum == "BOĞA" || durum == "Yeni BOĞA" || durum == "AYI KARARSIZ" || durum == "BOĞA AŞIRI ALIŞ";
            bool IsAyi(string durum) => durum == "AYI" || durum == "Yeni AYI" || durum == "BOĞA KARARSIZ" || durum == "AYI AŞIRI SATIŞ";
            var Ctrendyonnedir = new List<string>(Enumerable.Repeat("", a));
            for (int i = 0; i < a; i++)
            {
                string krt = Ctrendyonnedirx[i];
                // Lookbacks of up to three bars fall back to the nearest available label, so at
                // i=0 all of them equal the current label.
                string krtOnce = i - 1 >= 0 ? Ctrendyonnedirx[i - 1] : krt;
                string krtOnceOnce = i - 2 >= 0 ? Ctrendyonnedirx[i - 2] : krtOnce;
                string krtOnceOnceOnce = i - 3 >= 0 ? Ctrendyonnedirx[i - 3] : krtOnceOnce;
                // Marks flips into BOĞA or AYI as "Yeni", and names KARARSIZ runs of up to three
                // bars after the trend they follow. Any other label passes through unchanged.
                string trendEtiketi = (krtOnce == "AYI" && krt == "BOĞA") ? "Yeni BOĞA"
                    : (krtOnce == "AYI AŞIRI SATIŞ" && krt == "BOĞA") ? "Yeni BOĞA"
                    : (krtOnce == "KARARSIZ" && krt == "BOĞA") ? "Yeni BOĞA"
                    : (krtOnce == "BOĞA" && krt == "AYI") ? "Yeni AYI"
                    : (krtOnce == "BOĞA AŞIRI ALIŞ" && krt == "AYI") ? "Yeni AYI"
                    : (krtOnce == "KARARSIZ" && krt == "AYI") ? "Yeni AYI"
                    : (krtOnce == "AYI" && krt == "KARARSIZ") ? "AYI KARARSIZ"
                    : (krtOnce == "BOĞA" && krt == "KARARSIZ") ? "BOĞA KARARSIZ"
                    : (krtOnceOnce == "AYI" && krtOnce == "KARARSIZ" && krt == "KARARSIZ") ? "AYI KARARSIZ"
                    : (krtOnceOnce == "BOĞA" && krtOnce == "KARARSIZ" && krt == "KARARSIZ") ? "BOĞA KARARSIZ"
                    : (krtOnceOnceOnce == "AYI" && krtOnceOnce == "KARARSIZ" && krtOnce == "KARARSIZ" && krt == "KARARSIZ") ? "AYI KARARSIZ"
                    : (krtOnceOnceOnce == "BOĞA" && krtOnceOnce == "KARARSIZ" && krtOnce == "KARARSIZ" && krt == "KARARSIZ") ? "BOĞA KARARSIZ"
                    : krt;
                Ctrendyonnedir[i] = trendEtiketi;
            }

            // ADIM 2.5 — sayaç
            var Ctrendyonnedirnumber = new List<int>(Enumerable.Repeat(0, a));
            for (int i = 0; i < a; i++)
            {
                // Codes 1–4 are bullish labels and 5–8 are bearish labels. KARARSIZ and "" map to
                // 0.
                Ctrendyonnedirnumber[i] =
                    Ctrendyonnedir[i] == "Yeni BOĞA" ? 1 :
                    Ctrendyonnedir[i] == "BOĞA" ? 2 :
                    Ctrendyonnedir[i] == "BOĞA KARARSIZ" ? 3 :
                    Ctrendyonnedir[i] == "BOĞA AŞIRI ALIŞ" ? 4 :
                    Ctrendyonnedir[i] == "Yeni AYI" ? 5 :
                    Ctrendyonnedir[i] == "AYI" ? 6 :
                    Ctrendyonnedir[i] == "AYI KARARSIZ" ? 7 :
                    Ctrendyonnedir[i] == "AYI AŞIRI SATIŞ" ? 8 : 0;
            }
            var sayacDizisi = new List<int>(Enumerable.Repeat(0, a));
            for (int i = 0; i < a; i++)
            {
                string krt = Ctrendyonnedir[i];
                string krtOnce = i > 0 ? Ctrendyonnedir[i - 1] : krt;
                int onceki = i > 0 ? sayacDizisi[i - 1] : 0;
                // The count restarts whenever the label changes. At i=0 there is no reset, because
                // krtOnce equals krt.
                if (krt != krtOnce) onceki = 0;
                if (krt == "BOĞA AŞIRI ALIŞ") { onceki += 1; }
                else if (krt == "AYI AŞIRI SATIŞ") { onceki += 1; }
                else if (krt == "Yeni AYI") { onceki += 1; }
                else if (krt == "Yeni BOĞA") { onceki += 1; }
                else if (krt == "AYI") { if (onceki == 0) onceki = 1; onceki += 1; }
                else if (krt == "BOĞA") { if (onceki == 0) onceki = 1; onceki += 1; }
                else if (krt == "BOĞA KARARSIZ") { onceki += 1; }
                else if (krt == "AYI KARARSIZ") { onceki += 1; }
                else onceki = 0;
                sayacDizisi[i] = onceki;
            }

            // ADIM 3 — K1/K2/K3/K4
            var K1K2K3K4 = new List<string>(Enumerable.Repeat("", a));
            var Modeller = new List<string>(Enumerable.Repeat("", a));
            for (int ss = 0; ss < a; ss++)
            {
                // The state carries over from the previous bar and changes only when the current
                // label moves it.
                string onceki = ss > 0 ? K1K2K3K4[ss - 1] : "";
                string etiket = Ctrendyonnedir[ss];
                float ustDeger = UpperBand[ss];
                // UpperBand at or above 50 drives the K chain and below 50 drives the BK chain.
                // Crossing the threshold clears the other chain's state.
                bool kosulkontrol = ustDeger >= 50f;
                bool kosulkontrolyok = !kosulkontrol;
                string arr = onceki;
                if (kosulkontrol && arr.StartsWith("BK", StringComparison.Ordinal)) arr = "";
                if (kosulkontrolyok && (arr == "K1" || arr == "K2" || arr == "K3" || arr == "K4")) arr = "";
                if (kosulkontrol)
                {
                    // The ifs run in sequence on the same label. K4 followed by a bullish label
                    // becomes K2 and then immediately K3 within one bar.
                    if (string.IsNullOrEmpty(arr) && IsBoga(etiket)) arr = "K1";
                    if (arr == "K1" && IsAyi(etiket)) arr = "K2";
                    if (arr == "K2" && IsBoga(etiket)) arr = "K3";
                    if (arr == "K3" && IsAyi(etiket)) arr = "K4";
                    if (arr == "K4" && IsBoga(etiket)) arr = "K2";
                    K1K2K3K4[ss] = arr;
                    // An empty state maps to ModelYok, while K1 and K2 map to "".
                    Modeller[ss] = arr == "K3" ? "Boğa Devam Trendi" :
                                   arr == "K4" ? "Ayı Uzamış Yükseliş" :
                                   (arr == "K1" || arr == "K2" || arr == "K4") ? "" : "ModelYok";
                }
                else
                {
                    // Mirrors the K chain for bearish labels. BK4 followed by a bearish label ends
                    // at BK3 within one bar.
                    if (string.IsNullOrEmpty(arr) && IsAyi(etiket)) arr = "BK1";
                    if (arr == "BK1" && IsBoga(etiket)) arr = "BK2";
                    if (arr == "BK2" && IsAyi(etiket)) arr = "BK3";
                    if (arr == "BK3" && IsBoga(etiket)) arr = "BK4";
                    if (arr == "BK4" && IsAyi(etiket)) arr = "BK2";
                    K1K2K3K4[ss] = arr;
                    Modeller[ss] = arr == "BK3" ? "Ayı Devam Trendi" :
                                   arr == "BK4" ? "Boğa Uzamış Düşüş" :
                                   (arr == "BK1" || arr == "BK2" || arr == "BK4") ? "" : "ModelYok";
                }
            }

            // hh holds the lower band and cc holds the upper band.
            td.hh = LowerBand;
            td.cc = UpperBand;
            td.trendyonnedirx = Ctrendyonnedirx;
            td.trendyonnedir = Ctrendyonnedir;
            td.trendyonnedirnumber = Ctrendyonnedirnumber;
            td.sayac = sayacDizisi;
            td.Buy = BuyLine;
            td.Sell = SellLine;
            td.kosul = K1K2K3K4;
            td.modeller = Modeller;
            return td;
        }
    }
}
