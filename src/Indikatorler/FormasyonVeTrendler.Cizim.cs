/*
 * Computes the formation with Hesapla, then draws on price panel 1 each part whose Formasyon_*
 * setting is on: channels, trend lines, zig-zag, pivot labels, stop levels with cross signals, RSI
 * marks, an info text, repeats of the current pattern, classic and impulse Fibonacci levels,
 * targets and harmonic ratios. The newest pivot sets the direction: a bottom gives BOĞA and a top
 * gives AYI. That direction picks the colours and mirrors every level. EnUcBar finds the extreme
 * reached after a pivot, which the Tepe-D label, the impulse and target levels and the harmonic D
 * point all use.
 */
using ideal.Models;
using ideal.Properties;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ideal.Indikatorler
{
    public static partial class FormasyonVeTrendler
    {
        /// <summary>
        /// Computes the formation with nbar and draws on the price panel (1) what the Formasyon_*
        /// settings switch on.
        /// </summary>
        public static void Ciz(dynamic Sistem, GrafikVerileri gv, int nbar = 6, bool ileriBarKosulu = true)
        {
            FpivotVerileri d = Hesapla(Sistem, gv, nbar, ileriBarKosulu);
            int n = gv.BarSayisi, son = n - 1;
            int tN = d.TepeBarlar.Count, dN = d.DipBarlar.Count;
            // Without at least one top and one bottom there is no direction, and the [tN - 1] and
            // [dN - 1] reads below would fail, so nothing is drawn.
            if (tN == 0 || dN == 0) return;

            var s = Settings.Default;
            // With both kinds present the newest pivot is either a top or a bottom, so boga false
            // means AYI.
            bool boga = GetAyiBoga(d.TepeBarlar, d.DipBarlar) == "BOĞA";
            string yon = boga ? "BOĞA" : "AYI";
            string trend = d.FormasyonTrendi[son];
            Color yonRenk = boga ? Color.Lime : Color.Red;
            int sonTepe = d.TepeBarlar[tN - 1], sonDip = d.DipBarlar[dN - 1];
            // Tops and bottoms in bar order; they alternate, so each step joins a top and a bottom.
            var pivotlar = d.TepeBarlar.Select((b, i) => (Bar: b, Fiyat: d.TepeDegerler[i], Tepe: true))
                .Concat(d.DipBarlar.Select((b, i) => (Bar: b, Fiyat: d.DipDegerler[i], Tepe: false)))
                .OrderBy(p => p.Bar).ToList();

            // These helpers fix panel 1, the Tahoma font and the default width, style and size for
            // every drawing below.
            void Cizgi(int x1, float y1, int x2, float y2, Color renk, int kalinlik = 1, int stil = 1) => Sistem.CizgiCiz(1, x1, y1, x2, y2, renk, kalinlik, stil);
            void Yazi(string metin, int bar, float fiyat, Color renk, int boyut = 8) => Sistem.YaziEkle(metin, 1, bar, fiyat, renk, "Tahoma", boyut);
            // A 3-1 / 2-1 series is 0 before its first pivot and a straight line from there on.
            void Hat(List<float> seri, Color renk, int kalinlik)
            {
                // A series that is still all zero gives -1 and draws nothing. Only the two end
                // values are used, which relies on the series being straight after its start.
                int bas = seri.FindIndex(v => v != 0f);
                if (bas >= 0) Cizgi(bas, seri[bas], son, seri[son], renk, kalinlik);
            }
            void Kanal(List<float> ust, List<float> alt, Color renk)
            {
                int bas = ust.FindIndex(v => v != 0f);
                // The rectangle runs from the upper and lower values at the start bar to the lower
                // and upper values at the last bar. The lower series must also have started by
                // that bar. The fill is the same colour with alpha 40.
                if (bas >= 0 && alt[bas] != 0f)
                    Sistem.DortgenCiz(1, bas, ust[bas], bas, alt[bas], son, alt[son], son, ust[son], renk, 1, 1, Color.FromArgb(40, renk), 0, renk);
            }

            // The fills are drawn before the trend lines, so the lines come later than the filled
            // channels.
            if (s.Formasyon_DolguD31T31AcKapa) Kanal(d.Tepe31, d.Dip31, Color.Silver);
            if (s.Formasyon_DolguD21T21AcKapa) Kanal(d.Tepe21, d.Dip21, Color.Yellow);
            if (s.Formasyon_TrendD3D1AcKapa) Hat(d.Dip31, Color.Gray, 1);
            if (s.Formasyon_TrendT3T1AcKapa) Hat(d.Tepe31, Color.Gray, 1);
            if (s.Formasyon_TrendD2D1AcKapa) Hat(d.Dip21, yonRenk, 2);
            if (s.Formasyon_TrendT2T1AcKapa) Hat(d.Tepe21, yonRenk, 2);

            if (s.Formasyon_ZigZagAcKapa)
                for (int i = 1; i < pivotlar.Count; i++)
                    Cizgi(pivotlar[i - 1].Bar, pivotlar[i - 1].Fiyat, pivotlar[i].Bar, pivotlar[i].Fiyat, Color.DodgerBlue, 2);

            if (s.Formasyon_TepeDipEtiketleriAcKapa)
            {
                // Harmonic letters of the newest pivots: BOĞA reads D3-0, T2-X, D2-A, T1-B, D1-C,
                // AYI T3-0, D2-X, T2-A, D1-B, T1-C.
                string[] tepeEk = boga ? new[] { "-B", "-X", "" } : new[] { "-C", "-A", "-0" };
                // Index 0 is the newest pivot: under BOĞA, D1 gets "-C", D2 "-A" and D3 "-0".
                string[] dipEk = boga ? new[] { "-C", "-A", "-0" } : new[] { "-B", "-X", "" };
                for (int i = 0; i < 3 && i < tN; i++) Yazi($"T{i + 1}{tepeEk[i]}", d.TepeBarlar[tN - 1 - i], d.TepeDegerler[tN - 1 - i], Color.Red);
                for (int i = 0; i < 3 && i < dN; i++) Yazi($"D{i + 1}{dipEk[i]}", d.DipBarlar[dN - 1 - i], d.DipDegerler[dN - 1 - i], Color.Lime);
            }

            if (s.Formasyon_TrendTDEtiketAcKapa)
            {
                // The extreme reached since the newest pivot: the coming top under BOĞA, the coming
                // bottom under AYI.
                int bar = EnUcBar(gv, boga ? sonDip : sonTepe, boga);
                // EnUcBar gives -1 when the pivot is the last bar, and then no label is drawn.
                if (bar >= 0) Yazi(boga ? "Tepe-D" : "Dip-D", bar, boga ? gv.H[bar] : gv.L[bar], boga ? Color.Red : Color.Lime, 9);
            }

            if (s.Formasyon_OnayEtiketiAcKapa)
            {
                // A pivot is confirmed nbar bars after it, clamped to the last bar: with nbar 6, a
                // bottom at bar 95 and last bar 98, the label sits on bar 98.
                int dipOnay = Math.Min(son, sonDip + nbar), tepeOnay = Math.Min(son, sonTepe + nbar);
                Yazi("▲ onay", dipOnay, gv.L[dipOnay], Color.Lime);
                Yazi("▼ onay", tepeOnay, gv.H[tepeOnay], Color.Red);
            }

            // Buy stop: the low nbar-1 bars after a bottom; sell stop: the high nbar-1 bars after a
            // top. A level holds until nbar bars after the next opposite pivot; closes crossing it
            // are the signals.
            void Seviye(int pivotBar, bool dipMi, bool cizgi, bool sinyal, bool canli)
            {
                // Example: a pivot at bar 40 with nbar 6 gives x = 46 and a level taken from bar
                // 45. The x < 1 check keeps x - 1 a valid index.
                int x = Math.Min(son, pivotBar + nbar);
                if (x < 1) return;
                float fiyat = dipMi ? gv.L[x - 1] : gv.H[x - 1];
                var karsi = dipMi ? d.TepeBarlar : d.DipBarlar;
                // This is the first opposite pivot after this one. When there is none, the level
                // runs to the last bar.
                int k = karsi.FindIndex(b => b > pivotBar);
                int bitis = k < 0 ? son : Math.Min(son, karsi[k] + nbar);
                Color renk = dipMi ? Color.Lime : Color.Red;
                if (cizgi) Cizgi(x - 1, fiyat, bitis, fiyat, renk);
                // Only the live level on the formation's side gets a price label at son + 1: the
                // buy stop under BOĞA, the sell stop under AYI.
                if (cizgi && canli && dipMi == boga) Yazi($"{fiyat:0.##} {(dipMi ? "Buy Stop" : "Sell Stop")}", son + 1, fiyat, renk);
                if (!sinyal) return;
                // Live levels are scanned up to the last bar and past levels only up to bitis.
                // Because x ≥ 1, C[i - 1] is always valid.
                for (int i = x; i <= (canli ? son : bitis); i++)
                {
                    // A down cross means the previous close was at or above the level and this
                    // close is below it; the up cross is the exact opposite.
                    if (gv.C[i - 1] >= fiyat && gv.C[i] < fiyat) Yazi("↓", i, gv.H[i], Color.Red, 10);
                    if (gv.C[i - 1] < fiyat && gv.C[i] >= fiyat) Yazi("↑", i, gv.L[i], Color.Lime, 10);
                }
            }
            Seviye(sonDip, true, s.Formasyon_DestekDirencAcKapa, s.Formasyon_SinyalAcKapa, true);
            Seviye(sonTepe, false, s.Formasyon_DestekDirencAcKapa, s.Formasyon_SinyalAcKapa, true);
            // With either history setting on, every pivot gets a non-live level, including the two
            // newest ones already drawn above.
            if (s.Formasyon_GecmisDestekDirencAcKapa || s.Formasyon_GecmisSinyalAcKapa)
                foreach (var p in pivotlar)
                    Seviye(p.Bar, !p.Tepe, s.Formasyon_GecmisDestekDirencAcKapa, s.Formasyon_GecmisSinyalAcKapa, false);

            if (s.Formasyon_RSIAcKapa)
                foreach (var r in d.RsiBilgileri.Where(r => r.RsiPuNuBarNo >= 0))
                {
                    // An entry whose text contains "NU" gets a down arrow at the high; any other
                    // entry gets an up arrow at the low.
                    bool nu = r.RsiPuNu.Contains("NU");
                    Yazi((nu ? "▼ " : "▲ ") + r.RsiPuNu, r.RsiPuNuBarNo, nu ? gv.H[r.RsiPuNuBarNo] : gv.L[r.RsiPuNuBarNo], nu ? Color.IndianRed : Color.DarkSeaGreen);
                }

            // When the list is empty this is null, and the four zig-zag lines are left out of the
            // info text.
            var bilgi = d.FormasyonBilgileri.LastOrDefault();
            if (s.Formasyon_FormasyonBilgisiAcKapa)
                Yazi($"Formasyon: {trend}\r\nOnay Bar Sayısı: {d.FormasyonOnayBarSayisi[son]}\r\nOnaya Uzaklık: %{d.FormasyonOnayaUzaklik[son]:0.##}" +
                     (bilgi == null ? "" : $"\r\n3 ZigZag: {bilgi.Zigzag3}\r\n4 ZigZag: {bilgi.Zigzag4}\r\n5 ZigZag: {bilgi.Zigzag5}\r\n5 ZigZagNo: {bilgi.Zigzag5No}"),
                     son + 3, gv.C[son], yonRenk, 9);

            // Kod needs six pivots ending at j ≥ 5, and at least one earlier window must exist
            // besides the newest, so seven pivots are needed.
            if (s.Formasyon_GecmisAyniFormasyonAcKapa && pivotlar.Count >= 7)
            {
                string secim = s.Formasyon_GecmisAyniZigzagSecimi;
                // nokta is the number of pivots to highlight on a match, so nokta - 1 legs are
                // drawn.
                int nokta = secim == "5ZigZag" ? 6 : secim == "4ZigZag" ? 5 : 4;
                // Pattern of the six pivots ending at pivotlar[j], in the chosen zig-zag.
                string Kod(int j)
                {
                    // Reversed so the newest comes first: six alternating pivots give three tops
                    // and three bottoms, with t[0] and dp[0] the newest.
                    var alti = pivotlar.Skip(j - 5).Take(6).Reverse().ToList();
                    var t = alti.Where(p => p.Tepe).Select(p => p.Fiyat).ToList();
                    var dp = alti.Where(p => !p.Tepe).Select(p => p.Fiyat).ToList();
                    // The window's direction comes from its newest pivot, as GetAyiBoga does for
                    // the whole chart.
                    string b = pivotlar[j].Tepe ? "AYI" : "BOĞA";
                    // The five-wave code has no bias in it, so the bias is put in front to keep
                    // BOĞA and AYI codes apart.
                    return secim == "5ZigZag" ? b + GetPatternw5No(t[0], t[1], t[2], dp[0], dp[1], dp[2], b, d)
                         : secim == "4ZigZag" ? GetPatternw4(t[0], t[1], t[2], dp[0], dp[1], dp[2], b, d)
                         : GetPatternw3(t[0], t[1], t[2], dp[0], dp[1], dp[2], b, d);
                }
                string hedef = Kod(pivotlar.Count - 1);
                // Every window ending before the newest pivot is compared with the newest one. A
                // newest code ending in "99" (no four-wave shape) matches nothing. Example with
                // nokta 4: the inner loop gives i = j-2..j and draws the legs j-3→j-2, j-2→j-1 and
                // j-1→j.
                for (int j = 5; j < pivotlar.Count - 1; j++)
                    if (!hedef.EndsWith("99") && Kod(j) == hedef)
                        for (int i = j - nokta + 2; i <= j; i++)
                            Cizgi(pivotlar[i - 1].Bar, pivotlar[i - 1].Fiyat, pivotlar[i].Bar, pivotlar[i].Fiyat, boga ? Color.Blue : Color.Red, 2);
            }

            if (s.Formasyon_KlasikFiboAcKapa)
            {
                var p = GetLastPivotInfos(d);
                // This picks the highest top and the lowest bottom among the newest pivots of the
                // chosen wave count. Either bar is -1 when none was found.
                var (tepeBar, tepeFiyat, dipBar, dipFiyat) = WaveSec(s.Formasyon_KlasikFiboSecimi, yon, p.Item1, p.Item2, p.Item3, p.Item4, p.Item5, p.Item6, p.Item7, p.Item8, p.Item9, p.Item10, p.Item11, p.Item12);
                Color renk = boga ? Color.DarkSeaGreen : Color.IndianRed;
                if (tepeBar >= 0 && dipBar >= 0)
                    foreach (float seviye in new[] { 0f, 0.382f, 0.5f, 0.618f, 0.786f, 0.886f, 1f, 1.272f, 1.618f, 2.618f, 3.618f })
                    {
                        // BOĞA measures up from the bottom, AYI down from the top.
                        float fiyat = boga ? dipFiyat + (tepeFiyat - dipFiyat) * seviye : tepeFiyat - (tepeFiyat - dipFiyat) * seviye;
                        // Example, BOĞA with a bottom at 100 and a top at 120: level 0.618 gives
                        // 112.36. Levels 0 and 1 start at the older pivot, the rest at son - 1,
                        // and all end at son + 3 with dashed style 3.
                        Cizgi(seviye == 0f || seviye == 1f ? Math.Min(tepeBar, dipBar) : son - 1, fiyat, son + 3, fiyat, renk, 1, 3);
                        Yazi($"{seviye * 100:0.#}% : {fiyat:0.##}", son + 3, fiyat, renk, 7);
                    }
            }

            // onceki needs a second pivot of the formation's own kind: bottoms under BOĞA, tops
            // under AYI.
            if (s.Formasyon_ImpulseAcKapa && (boga ? dN : tN) >= 2)
            {
                // BOĞA: D1 + (T1 - D2) × level. Once the close is under the low nbar-1 bars after D1
                // the formation is broken and the levels hang down from the highest high since D1
                // by the D1-T1 leg. AYI mirrors.
                int pBar = boga ? sonDip : sonTepe;
                float pivot = boga ? d.DipDegerler[dN - 1] : d.TepeDegerler[tN - 1];
                float karsi = boga ? d.TepeDegerler[tN - 1] : d.DipDegerler[dN - 1];
                float onceki = boga ? d.DipDegerler[dN - 2] : d.TepeDegerler[tN - 2];
                // kontrolBar is the same bar the stop level is taken from; eksenBar is the extreme
                // since the pivot.
                int kontrolBar = pBar + nbar - 1, eksenBar = EnUcBar(gv, pBar, boga);
                if (kontrolBar < n && eksenBar >= 0)
                {
                    bool bozuldu = boga ? gv.C[son] < gv.L[kontrolBar] : gv.C[son] > gv.H[kontrolBar];
                    float eksen = boga ? gv.H[eksenBar] : gv.L[eksenBar];
                    float carpan = boga ? 1f : -1f;
                    // Unbroken BOĞA and broken AYI draw DarkSeaGreen; broken BOĞA and unbroken AYI
                    // draw IndianRed.
                    Color renk = bozuldu == boga ? Color.IndianRed : Color.DarkSeaGreen;
                    foreach (float seviye in new[] { 0f, 0.618f, 1f, 1.272f, 1.618f, 2f, 2.24f, 2.618f, 3.618f })
                    {
                        // BOĞA example with D1 100, T1 120 and D2 90: unbroken, level 1.618 gives
                        // 100 + 30 × 1.618 = 148.54. If broken with a highest high of 125, it
                        // gives 125 - 20 × 1.618 = 92.64.
                        float fiyat = bozuldu ? eksen - carpan * Math.Abs(karsi - pivot) * seviye : pivot + carpan * Math.Abs(karsi - onceki) * seviye;
                        // Level 0 starts at its anchor bar, levels 1 and 1.618 at son - 3, and the
                        // others at the last bar.
                        int bas = seviye == 0f ? (bozuldu ? eksenBar : pBar) : seviye == 1f || seviye == 1.618f ? son - 3 : son;
                        Cizgi(bas, fiyat, son + 5, fiyat, renk, 1, 3);
                        Yazi($"{seviye * 100:0.#}% : {fiyat:0.##}", son + 5, fiyat, renk, 7);
                    }
                }
            }

            if (s.Formasyon_Hedef1AcKapa || s.Formasyon_Hedef2AcKapa)
            {
                float onay = d.FormasyonOnayaUzaklik[son];
                // After a stop or a break the target is measured back from the extreme reached
                // since the pivot; otherwise from the pivot in the formation's direction.
                bool bozuk = boga ? trend == "BOĞA(stop)" || (onay > 0f && trend == "BOĞA(BozulmuşFormasyon)")
                                  : trend == "AYI(stop)" || (onay < 0f && trend == "AYI(BozulmuşFormasyon)");
                int pBar = boga ? sonDip : sonTepe;
                float pivot = boga ? d.DipDegerler[dN - 1] : d.TepeDegerler[tN - 1];
                int refBar = bozuk ? EnUcBar(gv, pBar, boga) : pBar;
                if (refBar >= 0)
                {
                    float refFiyat = bozuk ? (boga ? gv.H[refBar] : gv.L[refBar]) : pivot;
                    // The product is +1 when BOĞA is intact (target above the pivot) and -1 when
                    // it is broken (target below the extreme); AYI reverses both.
                    float carpan = (boga ? 1f : -1f) * (bozuk ? -1f : 1f);
                    int hedefBar = Math.Min(son, bozuk ? refBar + 1 : pBar + nbar - 1);
                    // Each entry holds the on flag, the percentage and the line style: style 1 for
                    // target 1, style 2 for target 2.
                    var hedefler = new[] { (s.Formasyon_Hedef1AcKapa, d.HareketlilikOrtalamasi.Safe(son), 1), (s.Formasyon_Hedef2AcKapa, d.HareketlilikOrtalamasi2.Safe(son), 2) };
                    foreach (var (acik, yuzde, stil) in hedefler)
                    {
                        // A percentage within 0.001 of zero would put the target on the reference
                        // price, so it is skipped.
                        if (!acik || Math.Abs(yuzde) <= 0.001f) continue;
                        // Example: reference 100, 5 percent, product +1 gives a target of 105.
                        float hedef = refFiyat * (1f + carpan * yuzde / 100f);
                        // When broken, the path first runs from the pivot to the extreme, then to
                        // the target at hedefBar, then flat to the last bar.
                        if (bozuk) Cizgi(pBar, pivot, refBar, refFiyat, Color.DodgerBlue, 1, stil);
                        Cizgi(refBar, refFiyat, hedefBar, hedef, Color.DodgerBlue, 1, stil);
                        Cizgi(hedefBar, hedef, son, hedef, Color.DodgerBlue, 1, stil);
                        Yazi($"{hedef:0.##}", son + 1, hedef, Color.DodgerBlue);
                    }
                }
            }

            if (s.Formasyon_HarmonicFibosuAcKapa && pivotlar.Count >= 5)
            {
                // 0-X-A-B-C path of the newest five pivots, and D, the extreme reached after C.
                var yol = pivotlar.Skip(pivotlar.Count - 5).ToList();
                // When C is on the last bar there is no D, and nothing is drawn.
                int dBar = EnUcBar(gv, yol[4].Bar, boga);
                if (dBar >= 0)
                {
                    float P0 = yol[0].Fiyat, PX = yol[1].Fiyat, PA = yol[2].Fiyat, PB = yol[3].Fiyat, PC = yol[4].Fiyat, PD = boga ? gv.H[dBar] : gv.L[dBar];
                    for (int i = 1; i < 5; i++) Cizgi(yol[i - 1].Bar, yol[i - 1].Fiyat, yol[i].Bar, yol[i].Fiyat, Color.DodgerBlue);
                    Cizgi(yol[4].Bar, PC, dBar, PD, Color.DodgerBlue, 1, 2);
                    Color renk = boga ? Color.LimeGreen : Color.Red;
                    void OranYaz(bool acik, string ad, float yuzde, int bar, float fiyat) { if (acik) Yazi($"{yuzde:0.#}% ({ad})", bar, fiyat, renk, 7); }
                    // Under BOĞA, X at or above B makes the first ratio measure from X (0XC);
                    // otherwise it measures from B (0BC). AYI mirrors this.
                    bool xOtede = boga ? PX >= PB : PX <= PB;
                    OranYaz(s.Formasyon_HarmonicFibo0XC0BCAcKapa, xOtede ? "0XC" : "0BC", (xOtede ? (PX - PC) / (PX - P0) : (PB - PC) / (PB - P0)) * 100f, yol[4].Bar, PC);
                    OranYaz(s.Formasyon_HarmonicFiboAAcKapa, "A", (PX - PA) / (PX - P0) * 100f, yol[2].Bar, PA);
                    OranYaz(s.Formasyon_HarmonicFiboBAcKapa, "B", (PB - PA) / (PX - PA) * 100f, yol[3].Bar, PB);
                    OranYaz(s.Formasyon_HarmonicFiboCAcKapa, "C", (PB - PC) / (PB - PA) * 100f, yol[4].Bar, PC);
                    OranYaz(s.Formasyon_HarmonicFiboDAcKapa, "D", (PD - PC) / (PB - PC) * 100f, dBar, PD);
                    OranYaz(s.Formasyon_HarmonicFiboXDAcKapa, "XD", (PD - PA) / (PX - PA) * 100f, dBar, PD);
                }
            }
        }

        // Bar of the highest high (enYuksek) or lowest low strictly after basBar; -1 when none.
        private static int EnUcBar(GrafikVerileri gv, int basBar, bool enYuksek)
        {
            // Only a strictly better value replaces the current one, so the earliest of equal
            // extremes is kept.
            int enIyi = -1;
            // When basBar is the last bar or later, the loop does not run and -1 is returned.
            for (int i = basBar + 1; i < gv.BarSayisi; i++)
                if (enIyi < 0 || (enYuksek ? gv.H[i] > gv.H[enIyi] : gv.L[i] < gv.L[enIyi])) enIyi = i;
            return enIyi;
        }
    }
}
