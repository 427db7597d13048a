using ideal.Helpers;
using ideal.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ideal.Indikatorler
{
    /// <summary>
    /// Zig-zag tops (TEPE) and bottoms (DİP) of the bars, the formation built on them (trend, stop,
    /// confirmation, swing averages, trend lines, RSI divergence, patterns, Fibonacci ratios) and
    /// its drawing. T1/D1 are the newest top/bottom, T3/D3 the third newest.
    /// </summary>
    public static partial class FormasyonVeTrendler
    {
        // Two prices closer than this share of the older one count as equal ('3', İKİLİ, PARALEL
        // in the pattern codes). Channel widths get the wider share.
        private const float FiyatEsitlikPayi = 0.003f;
        private const float GenislikEsitlikPayi = 0.05f;
        // Harmonic ratios match a Fibonacci centre within ±8 percent of that centre.
        private const float HarmonikPay = 8f;

        /// <summary>
        /// A bar is a top when its high is above the nbar highs before it and not below the nbar
        /// highs after it; bottoms mirror this on the lows. With ileriBarKosulu the nbar later bars
        /// must exist, so a pivot is only final nbar bars after it; without it the bars that exist
        /// are enough and the newest pivots may still move. Tops and bottoms alternate: of two
        /// same-kind pivots in a row the more extreme one stays.
        /// </summary>
        public static FpivotVerileri Hesapla(dynamic Sistem, GrafikVerileri gv, int nbar = 6, bool ileriBarKosulu = true, int barOffset = 0)
        {
            int N = gv.BarSayisi;
            var d = new FpivotVerileri { BarSayisi = N };
            if (N == 0) return d;

            PivotlariBul(gv, nbar, ileriBarKosulu, d);

            var seriler = FormasyonHelper.HesaplaPivotSerileri(d, N);
            d.Tepe31 = seriler.t3;
            d.Dip31 = seriler.d3;
            d.Tepe21 = seriler.t2;
            d.Dip21 = seriler.d2;
            int tN = d.TepeBarlar.Count, dN = d.DipBarlar.Count;
            if (tN >= 2) d.TepeTrend = new TrendSegment(d.TepeBarlar[tN - 2], d.TepeDegerler[tN - 2], d.TepeBarlar[tN - 1], d.TepeDegerler[tN - 1]);
            if (dN >= 2) d.DipTrend = new TrendSegment(d.DipBarlar[dN - 2], d.DipDegerler[dN - 2], d.DipBarlar[dN - 1], d.DipDegerler[dN - 1]);

            // Order matters: the swing averages read the trend and the confirmation distance, the
            // remaining room reads the swing averages, the trend lines read the 3-1/2-1 series.
            d.FormasyonTrendi = FormasyonHelper.HesaplaFormasyonTrendi(d, gv, N, nbar);
            d.FormasyonOnayBarSayisi = FormasyonHelper.HesaplaFormasyonOnayBarSayisi(d, gv, N, nbar);
            d.FormasyonOnayaUzaklik = FormasyonHelper.HesaplaFormasyonOnayaUzaklik(d, gv, N, nbar);
            d.FormasyonOnayaUzaklik2 = FormasyonHelper.HesaplaFormasyonOnayaUzaklik2(d, gv, N, nbar);
            d.HareketlilikOrtalamasi = FormasyonHelper.HesaplaHareketlilikOrtalamasi(d, gv, N);
            d.KalanHareketliAlan = FormasyonHelper.HesaplaKalanHareketliAlan(d, gv, N);
            FormasyonHelper.HesaplaTrendBilgileri(d, gv, N, barOffset);
            FormasyonHelper.HesaplaRSIBilgileri(d, gv, N - 1, Rsi(gv.H, 14), Rsi(gv.L, 14));
            FormasyonHelper.DoldurZigzagBilgileri(d, GetAyiBoga(d.TepeBarlar, d.DipBarlar));
            FormasyonHelper.HesaplaFormasyonFibonacci(d, gv, N);
            return d;
        }

        private static void PivotlariBul(GrafikVerileri gv, int nbar, bool ileriBarKosulu, FpivotVerileri d)
        {
            int n = gv.BarSayisi;
            bool? sonTepe = null;
            for (int i = nbar; i < n; i++)
            {
                if (ileriBarKosulu && i + nbar >= n) break;
                bool tepe = UcMu(gv.H, i, nbar, 1);
                bool dip = UcMu(gv.L, i, nbar, -1);
                // A bar that is both takes the kind that continues the alternation.
                if (tepe && dip)
                {
                    if (sonTepe == true) tepe = false;
                    else dip = false;
                }

                if (tepe)
                {
                    int k = d.TepeBarlar.Count - 1;
                    if (sonTepe != true) { d.TepeBarlar.Add(i); d.TepeDegerler.Add(gv.H[i]); }
                    else if (gv.H[i] > d.TepeDegerler[k]) { d.TepeBarlar[k] = i; d.TepeDegerler[k] = gv.H[i]; }
                    sonTepe = true;
                }
                else if (dip)
                {
                    int k = d.DipBarlar.Count - 1;
                    if (sonTepe != false) { d.DipBarlar.Add(i); d.DipDegerler.Add(gv.L[i]); }
                    else if (gv.L[i] < d.DipDegerler[k]) { d.DipBarlar[k] = i; d.DipDegerler[k] = gv.L[i]; }
                    sonTepe = false;
                }
            }
        }

        // yon 1: strictly above the nbar values before, not below the (up to) nbar after; -1 mirrors.
        private static bool UcMu(List<float> seri, int i, int nbar, int yon)
        {
            for (int j = i - nbar; j < i; j++)
                if ((seri[j] - seri[i]) * yon >= 0) return false;
            for (int j = i + 1; j <= i + nbar && j < seri.Count; j++)
                if ((seri[j] - seri[i]) * yon > 0) return false;
            return true;
        }

        // Wilder RSI, seeded by the plain average of the first len changes; 50 before that.
        internal static List<float> Rsi(List<float> src, int len)
        {
            var r = Enumerable.Repeat(50f, src.Count).ToList();
            double yukari = 0, asagi = 0;
            for (int i = 1; i < src.Count; i++)
            {
                double fark = src[i] - src[i - 1];
                double u = Math.Max(fark, 0), a = Math.Max(-fark, 0);
                if (i <= len) { yukari += u / len; asagi += a / len; }
                else { yukari = (yukari * (len - 1) + u) / len; asagi = (asagi * (len - 1) + a) / len; }
                if (i >= len && yukari + asagi > 0) r[i] = (float)(100 * yukari / (yukari + asagi));
            }
            return r;
        }

        /// <summary>"DIP" when the newest pivot is a bottom, "TEPE" when it is a top, else "".</summary>
        public static string GetLastPivotSide(List<int> tepeler, List<int> dipler)
        {
            int t = tepeler != null && tepeler.Count > 0 ? tepeler[tepeler.Count - 1] : -1;
            int d = dipler != null && dipler.Count > 0 ? dipler[dipler.Count - 1] : -1;
            return d > t ? "DIP" : t > d ? "TEPE" : "";
        }

        /// <summary>After a bottom the formation is "BOĞA", after a top "AYI"; "" with no pivot.</summary>
        public static string GetAyiBoga(List<int> tepeBarlar, List<int> dipBarlar)
        {
            string taraf = GetLastPivotSide(tepeBarlar, dipBarlar);
            return taraf == "DIP" ? "BOĞA" : taraf == "TEPE" ? "AYI" : "";
        }

        /// <summary>
        /// Bar and price of the three newest tops, then of the three newest bottoms (newest first);
        /// a missing pivot gives bar -1 and price 0.
        /// </summary>
        public static (int, float, int, float, int, float, int, float, int, float, int, float) GetLastPivotInfos(FpivotVerileri d)
        {
            int Bar(List<int> l, int k) => l.Count >= k ? l[l.Count - k] : -1;
            float Fiyat(List<float> l, int k) => l.Count >= k ? l[l.Count - k] : 0f;
            return (Bar(d.TepeBarlar, 1), Fiyat(d.TepeDegerler, 1), Bar(d.TepeBarlar, 2), Fiyat(d.TepeDegerler, 2), Bar(d.TepeBarlar, 3), Fiyat(d.TepeDegerler, 3),
                    Bar(d.DipBarlar, 1), Fiyat(d.DipDegerler, 1), Bar(d.DipBarlar, 2), Fiyat(d.DipDegerler, 2), Bar(d.DipBarlar, 3), Fiyat(d.DipDegerler, 3));
        }

        // '2' when yeni is above eski, '1' below, '3' within the share pay of eski.
        private static char Kiyas(float eski, float yeni, float pay = FiyatEsitlikPayi)
        {
            float tolerans = Math.Abs(eski) * pay;
            return yeni > eski + tolerans ? '2' : yeni < eski - tolerans ? '1' : '3';
        }

        /// <summary>
        /// Three-wave shape of the last two tops (t1→t0) and bottoms (d1→d0): triangle, channel
        /// (falling/rising, narrowing/widening/parallel) or double top/bottom, prefixed by bias.
        /// </summary>
        public static string GetPatternw3(float t0, float t1, float t2, float d0, float d1, float d2, string bias, FpivotVerileri d)
        {
            if (bias != "BOĞA" && bias != "AYI") return "";
            char tepe = Kiyas(t1, t0), dip = Kiyas(d1, d0);
            string ad;
            if (tepe == '3' && dip == '3') ad = "İKİLİ DİP İKİLİ TEPE";
            else if (dip == '3') ad = tepe == '1' ? "İKİLİ DİP DARALAN" : "İKİLİ DİP GENİŞLEYEN";
            else if (tepe == '3') ad = dip == '2' ? "İKİLİ TEPE DARALAN" : "İKİLİ TEPE GENİŞLEYEN";
            else if (tepe == '1' && dip == '2') ad = "SİMETRİK ÜÇGEN";
            else if (tepe == '2' && dip == '1') ad = "GENİŞLEYEN ÜÇGEN";
            else
            {
                char genislik = Kiyas(t1 - d1, t0 - d0, GenislikEsitlikPayi);
                ad = (tepe == '1' ? "DÜŞEN " : "YÜKSELEN ") + (genislik == '1' ? "DARALAN" : genislik == '2' ? "GENİŞLEYEN" : "PARALEL") + " KANAL";
            }
            return bias + " " + ad;
        }

        // How much of the leg p→q the move q→r takes back, in percent.
        private static float Oran(float p, float q, float r) => (q - r) / (q - p) * 100f;

        private static bool Yakin(float deger, params float[] merkezler) =>
            merkezler.Any(m => deger >= m * (1 - HarmonikPay / 100f) && deger <= m * (1 + HarmonikPay / 100f));

        /// <summary>
        /// Four-wave (X-A-B-C-D) harmonic name of the last five pivots: for BOĞA X=D3, A=T2,
        /// B=D2, C=T1, D=D1, for AYI the mirror. "99" when no shape fits.
        /// </summary>
        public static string GetPatternw4(float t0, float t1, float t2, float d0, float d1, float d2, string bias, FpivotVerileri d)
        {
            bool boga = bias == "BOĞA";
            if (!boga && bias != "AYI") return "99";
            float x = boga ? d2 : t2, a = boga ? t1 : d1, b = boga ? d1 : t1, c = boga ? t0 : d0, dd = boga ? d0 : t0;
            float rA = Oran(x, a, b), rB = Oran(a, b, c), rC = Oran(b, c, dd), rXD = Oran(x, a, dd), r0BC = Oran(x, c, dd);
            float[] bOranlari = { 38.2f, 61.8f, 78.6f, 88.6f };
            // C below A (BOĞA) means the swing after the pole did not make a new extreme.
            bool cGeride = boga ? c < a : c > a;
            string ad =
                Yakin(rA, 78.6f) && Yakin(rB, bOranlari) && Yakin(rC, 162, 200, 224, 262) && Yakin(rXD, 127, 141, 162) ? "BUTTERFLY"
                : Yakin(rA, 61.8f) && Yakin(rB, bOranlari) && Yakin(rC, 113, 127, 162) && Yakin(rXD, 78.6f) ? "GARTLEY"
                : Yakin(rA, 38.2f, 50) && Yakin(rB, bOranlari) && Yakin(rC, 162, 200, 224, 262) && Yakin(rXD, 88.6f, 113) ? "BAT"
                : Yakin(rA, 38.2f, 61.8f) && Yakin(rB, bOranlari) && Yakin(rC, 224, 262, 300, 362) && Yakin(rXD, 162) ? "CRAB"
                : Yakin(rA, 88.6f) && Yakin(rB, bOranlari) && Yakin(rC, 200, 224, 262, 300, 362) && Yakin(rXD, 162) ? "DEEPCRAB"
                : rA >= 13 && rA <= 78.6f && Yakin(rB, 113, 162) && Yakin(rC, 162, 200, 224) && Yakin(r0BC, 88.6f, 113) ? "SHARK"
                : Yakin(rA, 38.2f, 61.8f) && Yakin(rB, 127, 141) && Yakin(r0BC, 78.6f) ? "CYPHER"
                // D back at the level of B: double bottom (BOĞA) or double top (AYI).
                : Kiyas(b, dd) == '3' ? "M"
                // Shallow pull-back after the pole, then a narrowing (FLAMA) or a sloping (BAYRAK) rest.
                : rA < 50 && cGeride && (boga ? dd > b : dd < b) ? "FLAMA"
                : rA < 50 && cGeride ? "BAYRAK"
                : null;
            return ad == null ? "99" : bias + " " + ad;
        }

        /// <summary>
        /// Five-wave code of seven digits, '1' lower, '2' higher, '3' equal (newer against
        /// older): D1 against T3, D1-D2, T1-T2, D2-D3, T2-T3, T1-T3, D1-D3.
        /// </summary>
        public static string GetPatternw5No(float t0, float t1, float t2, float d0, float d1, float d2, string bias, FpivotVerileri d)
        {
            return new string(new[] { Kiyas(t2, d0), Kiyas(d1, d0), Kiyas(t1, t0), Kiyas(d2, d1), Kiyas(t2, t1), Kiyas(t2, t0), Kiyas(d2, d0) });
        }

        // Digits 2..7 of the BOĞA shapes; 'A' takes any digit. "ALTERNATİF" is the shape whose
        // T2 stands above T3.
        private static readonly (string Ad, string Kalip)[] BesDalgaKaliplari =
        {
            ("TOBO", "2111AA"), ("ALTERNATİF TOBO", "211212"),
            ("QM", "2211AA"), ("ALTERNATİF QM", "22122A"),
            ("WOLF", "1111AA"), ("ALTERNATİF WOLF", "1112AA")
        };

        /// <summary>
        /// Five-wave name (TOBO, QM, WOLF and their alternatives) read from the GetPatternw5No
        /// code; an AYI shape is the mirror of the BOĞA one. "" when none fits.
        /// </summary>
        public static string GetPatternw5(float t0, float t1, float t2, float d0, float d1, float d2, string bias, FpivotVerileri d)
        {
            if (bias != "BOĞA" && bias != "AYI") return "";
            string kod = GetPatternw5No(t0, t1, t2, d0, d1, d2, bias, d).Substring(1);
            foreach (var (ad, kalip) in BesDalgaKaliplari)
            {
                string aranan = bias == "BOĞA" ? kalip : Ayna(kalip);
                if (kod.Zip(aranan, (k, a) => a == 'A' || a == k).All(x => x)) return bias + " " + ad;
            }
            return "";
        }

        // Tops and bottoms trade places (digit pairs swap) and every direction turns over.
        private static string Ayna(string kalip)
        {
            char Ters(char c) => c == '1' ? '2' : c == '2' ? '1' : c;
            var k = kalip.ToCharArray();
            for (int i = 0; i + 1 < k.Length; i += 2)
            {
                char ilk = k[i];
                k[i] = Ters(k[i + 1]);
                k[i + 1] = Ters(ilk);
            }
            return new string(k);
        }

        /// <summary>
        /// Highest top and lowest bottom among the newest pivots of the chosen wave count
        /// ("2ZigZag" three pivots … "5ZigZag" six), counted back from the newest pivot, which is a
        /// bottom under BOĞA and a top under AYI. Pivots with bar -1 are skipped.
        /// </summary>
        public static (int, float, int, float) WaveSec(string pivotMode, string bias, int i0b, float i0, int i1b, float i1, int i2b, float i2, int d0b, float d0, int d1b, float d1, int d2b, float d2)
        {
            int dalga = pivotMode == "5ZigZag" ? 5 : pivotMode == "4ZigZag" ? 4 : pivotMode == "3ZigZag" ? 3 : 2;
            var tepeler = new[] { (i0b, i0), (i1b, i1), (i2b, i2) };
            var dipler = new[] { (d0b, d0), (d1b, d1), (d2b, d2) };
            int tepeBar = -1, dipBar = -1;
            float tepeFiyat = 0f, dipFiyat = 0f;
            for (int k = 0; k <= dalga; k++)
            {
                bool tepeMi = (k % 2 == 0) == (bias == "AYI");
                var (bar, fiyat) = tepeMi ? tepeler[k / 2] : dipler[k / 2];
                if (bar < 0) continue;
                if (tepeMi && (tepeBar < 0 || fiyat > tepeFiyat)) { tepeBar = bar; tepeFiyat = fiyat; }
                if (!tepeMi && (dipBar < 0 || fiyat < dipFiyat)) { dipBar = bar; dipFiyat = fiyat; }
            }
            return (tepeBar, tepeFiyat, dipBar, dipFiyat);
        }
    }
}
