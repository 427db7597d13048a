/*
 * Reads up to 1000 bars for a symbol and period, either as is or as a ratio to a second symbol,
 * and turns the bar barOffset back from the newest into named SistemSonDeger rows for each
 * indicator family whose flag is set. HesaplaDegerler reads the bars through Oku and, only for
 * fiyat, a daily series for the day percentages, then hands both to Hesapla. Hesapla adds rows
 * family by family in a fixed order: fiyat, basic, trendyon, formasyon, ftrend, pivot1453. The
 * trendyon, formasyon, ftrend and pivot1453 blocks each sit in their own try/catch, so a failure
 * drops that family's remaining rows but keeps everything added before it. Iliski supplies the
 * crossing text for the formasyon rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ideal.Indikatorler;
using ideal.Models;

namespace ideal.Services
{
    /// <summary>
    /// Computes the last-bar values of the indicator systems for one symbol and period as a flat
    /// list of SistemSonDeger (SistemAdi / DegerAdi / Deger). The names are those of
    /// IndikatorAdServisi.TumAdlar, which the scans, filters, watch table and robots read.
    /// </summary>
    public static class IndikatorDataServis
    {
        // Formasyon ve Pivot1453 (360 EMA) için yeterli geçmiş.
        private const int BarSayisi = 1000;

        /// <summary>
        /// barOffset selects the bar: 0 is the newest, 1 the one before, and so on. When oranlitara
        /// is set and oransembol is not blank, every series is read as a ratio against oransembol.
        /// The bars are read even when no flag is set, and in that case the list comes back empty.
        /// </summary>
        public static List<SistemSonDeger> HesaplaDegerler(
            dynamic Sistem,
            string sembol,
            string periyot,
            GrafikServisi servis,
            int barOffset = 0,
            bool oranlitara = false,
            string oransembol = "FX'USDTRY",
            bool boolfiyat = false,
            bool booltrendyon = false,
            bool boolformasyon = false,
            bool boolftrend = false,
            bool boolpivot1453 = false,
            bool boolbasic = false)
        {
            // The main read always asks for BarSayisi bars, whichever families are requested.
            GrafikVerileri veriler = Oku(Sistem, servis, sembol, periyot, BarSayisi, oranlitara, oransembol);

            // Gün yüzdeleri günlük kapanışlardan; periyot G değilse 3 günlük bar ayrıca okunur.
            GrafikVerileri gunluk = null;
            // When periyot is "G", the main series is reused as the daily one, and Hesapla spots
            // this by reference to apply barOffset. Otherwise only 3 daily bars are read, which is
            // just enough for today's change and the previous day's change.
            if (boolfiyat)
                gunluk = periyot == "G" ? veriler : Oku(Sistem, servis, sembol, "G", 3, oranlitara, oransembol);

            // The daily series is null unless boolfiyat is set. Hesapla only reads it inside the
            // fiyat block.
            return Hesapla(Sistem, veriler, gunluk, sembol, periyot, barOffset,
                boolfiyat, booltrendyon, boolformasyon, boolftrend, boolpivot1453, boolbasic);
        }

        /// <summary>
        /// The host's own system ("Sistem Getir") by name, with its lines (Cizgiler).
        /// </summary>
        public static dynamic SistemGetir(dynamic Sistem, string sistemAdi, string sembol, string periyot)
        {
            // The call is bound at run time, so a host without a matching SistemGetir member
            // raises a binder exception here.
            return Sistem.SistemGetir(sistemAdi, sembol, periyot);
        }

        private static GrafikVerileri Oku(dynamic Sistem, GrafikServisi servis, string sembol, string periyot, int barSayisi, bool oranlitara, string oransembol)
        {
            // Passing the value as object binds the GrafikServisi call statically, so the result
            // is typed GrafikVerileri rather than dynamic.
            object sistem = Sistem;
            // The ratio overload is used only when oranlitara is set and oransembol is not blank.
            // Both reads pass tarama: true.
            return oranlitara && !string.IsNullOrWhiteSpace(oransembol)
                ? servis.GrafikVerileriniAl(sistem, sembol, oransembol, periyot, barSayisi, tarama: true)
                : servis.GrafikVerileriniAl(sistem, sembol, periyot, barSayisi, tarama: true);
        }

        /// <summary>
        /// Rows are appended in family order, and within a family in the order of the Ekle calls.
        /// Callers match rows by SistemAdi and DegerAdi.
        /// </summary>
        internal static List<SistemSonDeger> Hesapla(
            dynamic Sistem,
            GrafikVerileri veriler,
            GrafikVerileri gunluk,
            string sembol,
            string periyot,
            int barOffset,
            bool boolfiyat,
            bool booltrendyon,
            bool boolformasyon,
            bool boolftrend,
            bool boolpivot1453,
            bool boolbasic)
        {
            var sonuc = new List<SistemSonDeger>();
            // There are no rows when the close series is missing or there are no bars.
            if (veriler?.C == null || veriler.BarSayisi <= 0)
                return sonuc;

            // For example, with 1000 bars, barOffset 0 gives n = 999 and barOffset 5 gives n =
            // 994. A barOffset of 1000 or more makes n negative, and an empty list is returned.
            int n = veriler.BarSayisi - 1 - barOffset;
            if (n < 0)
                return sonuc;

            // Every row carries the same n, periyot and sembol, even the rows built from daily or
            // weekly data.
            void Ekle(string sistemAdi, string degerAdi, object deger)
            {
                sonuc.Add(new SistemSonDeger { SistemAdi = sistemAdi, DegerAdi = degerAdi, Deger = deger, BarIndex = n, Periyot = periyot, Sembol = sembol });
            }

            // Listenin sonundan barOffset geri; yoksa varsayılan.
            T Son<T>(IList<T> liste, T varsayilan = default(T))
            {
                // The index is counted from each list's own length, not from BarSayisi, so shorter
                // indicator lists are still aligned to their end. For example, Count 998 with
                // barOffset 2 gives index 995. A null list, or one too short, returns varsayilan:
                // "" where a default is passed, otherwise 0.
                int i = (liste?.Count ?? 0) - 1 - barOffset;
                return i >= 0 ? liste[i] : varsayilan;
            }

            // Bir bar önceki değere göre yüzde değişim.
            float Yuzde(IList<float> c, int i) => i >= 1 && c[i - 1] != 0f ? (c[i] - c[i - 1]) / c[i - 1] * 100f : 0f;

            // ---------------- fiyat ----------------
            if (boolfiyat)
            {
                // These rows index O, C, H, L and V directly at n, with no fallback.
                Ekle("fiyat", "Acilis", veriler.O[n]);
                Ekle("fiyat", "Kapanis", veriler.C[n]);
                Ekle("fiyat", "Yuksek", veriler.H[n]);
                Ekle("fiyat", "Dusuk", veriler.L[n]);
                Ekle("fiyat", "Hacim", veriler.V[n]);

                // A missing daily series becomes an empty list, which gives g = -1, so both day
                // rows are 0.
                var gc = gunluk?.C ?? new List<float>();
                // barOffset applies only when the daily series is the main series. A separately
                // read 3-bar series is always taken from its last bar. For example, period "60"
                // with barOffset 3 still gives g = 2.
                int g = gc.Count - 1 - (gunluk == veriler ? barOffset : 0);
                // For example, daily closes [100, 102, 99] give g = 2, so YuzdeGun = (99 - 102) /
                // 102 * 100 ≈ -2.94 and YuzdeGunOnceki = (102 - 100) / 100 * 100 = 2.
                Ekle("fiyat", "YuzdeGun", g >= 0 ? Yuzde(gc, g) : 0f);
                Ekle("fiyat", "YuzdeGunOnceki", g >= 1 ? Yuzde(gc, g - 1) : 0f);

                // Hafta / ay yüzdeleri platformun sembol verisinden (detay penceresindeki gibi).
                float buHafta = 0f, birHafta = 0f, buAy = 0f, birAy = 0f;
                // Each host value is read in its own try, so a failing or missing member leaves
                // only that value at 0. These four values do not depend on barOffset.
                try { buHafta = (float)Sistem.YuzdeBuHafta(sembol); } catch { }
                try { birHafta = (float)Sistem.YuzeyselVeriOku(sembol).NetDifWeek1; } catch { }
                try { buAy = (float)Sistem.YuzdeBuAy(sembol); } catch { }
                try { birAy = (float)Sistem.YuzdeBirAy(sembol); } catch { }
                Ekle("fiyat", "YuzdeBuHafta", buHafta);
                Ekle("fiyat", "YuzdeBirHafta", birHafta);
                Ekle("fiyat", "YuzdeBuAy", buAy);
                Ekle("fiyat", "YuzdeBirAy", birAy);
            }

            // ---------------- basic ----------------
            if (boolbasic)
                Ekle("basic", "idealRsi", FormasyonVeTrendler.Rsi(veriler.C, 14)[n]);

            // ---------------- trendyon ----------------
            if (booltrendyon)
            {
                // An exception stops the remaining trendyon rows. Rows already added stay in the
                // list.
                try
                {
                    // Each list of the result is read through Son, so barOffset counts back from
                    // that list's own end.
                    TrendYonVerileriDetay t = veriler.GetTrendYon(Sistem);
                    Ekle("trendyon", "Histogram", Son(t.hh));
                    Ekle("trendyon", "Cizgi", Son(t.cc));
                    Ekle("trendyon", "TrendYonNedir", Son(t.trendyonnedir, ""));
                    Ekle("trendyon", "YonKacBar", Son(t.sayac));
                    Ekle("trendyon", "Modeller", Son(t.modeller, ""));
                }
                catch { }
            }

            // ---------------- formasyon, ZigZag, trendçizgisi, RSI, fibonacci ----------------
            if (boolformasyon)
            {
                try
                {
                    // barOffset is passed into the formasyon calculation here and is also applied
                    // again by Son on the lists it returns.
                    FpivotVerileri f = veriler.GetFormasyon(Sistem, 6, true, barOffset);

                    Ekle("formasyon", "FormasyonTrendi", Son(f.FormasyonTrendi, ""));
                    Ekle("formasyon", "FormasyonOnayBarSayisi", Son(f.FormasyonOnayBarSayisi));
                    Ekle("formasyon", "FormasyonOnayaUzaklik%", Son(f.FormasyonOnayaUzaklik));

                    // Son bar fiyatının son tepe (T1) ve son dip (D1) ile ilişkisi.
                    if (f.TepeDegerler.Count > 0)
                    {
                        // The last element of TepeDegerler is used as T1. When there are no peaks,
                        // both T1 rows are left out.
                        float t1 = f.TepeDegerler[f.TepeDegerler.Count - 1];
                        // For the high, only upward crossings are checked, so a high dropping
                        // through T1 is reported as above, below or equal. The low row against D1
                        // checks only downward crossings.
                        Ekle("formasyon", "HighT1iliski", Iliski(veriler.H, n, t1, true, false));
                        Ekle("formasyon", "SonFiyatT1iliski", Iliski(veriler.C, n, t1, true, true));
                    }
                    if (f.DipDegerler.Count > 0)
                    {
                        float d1 = f.DipDegerler[f.DipDegerler.Count - 1];
                        Ekle("formasyon", "LowD1iliski", Iliski(veriler.L, n, d1, false, true));
                        Ekle("formasyon", "SonFiyatD1iliski", Iliski(veriler.C, n, d1, true, true));
                    }

                    // Only the last FormasyonBilgileri entry is used, and null ZigZag texts become
                    // "". All four rows are left out when the list is empty.
                    var z = f.FormasyonBilgileri.LastOrDefault();
                    if (z != null)
                    {
                        Ekle("formasyon", "Zigzag3", z.Zigzag3 ?? "");
                        Ekle("formasyon", "Zigzag4", z.Zigzag4 ?? "");
                        Ekle("formasyon", "Zigzag5", z.Zigzag5 ?? "");
                        Ekle("formasyon", "Zigzag5No", z.Zigzag5No ?? "");
                    }

                    // These rows come from the same formasyon result but are filed under SistemAdi
                    // "ZigZag".
                    Ekle("ZigZag", "DalgaOrtalamasi1", Son(f.HareketlilikOrtalamasi));
                    Ekle("ZigZag", "DalgaOrtKalanAlan2", Son(f.HareketlilikOrtalamasi2));
                    Ekle("ZigZag", "Hedef1Kalan%", Son(f.KalanHareketliAlan));
                    Ekle("ZigZag", "Hedef2Kalan%", Son(f.KalanHareketliAlan2));
                    Ekle("ZigZag", "Hedef1SonFiyatUzaklik%", Son(f.KalanHareketliAlan3));
                    Ekle("ZigZag", "Hedef2SonFiyatUzaklik%", Son(f.KalanHareketliAlan4));

                    // Each TrendBilgileri entry adds five rows named with its Kod as a prefix. The
                    // values are taken as stored, with no barOffset lookup.
                    foreach (var t in f.TrendBilgileri)
                    {
                        Ekle("trendçizgisi", t.Kod + "Egim", t.Egim);
                        Ekle("trendçizgisi", t.Kod + "UzaklikYuzde", t.UzaklikYuzde);
                        Ekle("trendçizgisi", t.Kod + "Konum", t.Konum);
                        Ekle("trendçizgisi", t.Kod + "OncekiBarKonum", t.OncekiBarKonum);
                        Ekle("trendçizgisi", t.Kod + "EgimAçısı", t.EgimAci);
                    }
                    // The squeeze rows are added only when the formasyon result computed them.
                    if (f.T2T1D2D1Sikisma.HasValue) Ekle("trendçizgisi", "T2T1D2D1Sıkısma%", f.T2T1D2D1Sikisma.Value);
                    if (f.T3T1D3D1Sikisma.HasValue) Ekle("trendçizgisi", "T3T1D3D1Sıkısma%", f.T3T1D3D1Sikisma.Value);

                    // Only the last RSI divergence entry is used.
                    var rsi = f.RsiBilgileri.LastOrDefault();
                    if (rsi != null)
                    {
                        Ekle("RSI", "RSIUyumsuzluk", rsi.RsiPuNu);
                        // This is the distance in bars from the divergence. For example,
                        // f.BarSayisi 1000 and RsiPuNuBarNo 990 give 10.
                        Ekle("RSI", "RSIUyumsuzlukBarNo", f.BarSayisi - rsi.RsiPuNuBarNo);
                    }

                    // Fibonacci oranları yalnız son bara yazılır.
                    var fibo = f.FibonacciBilgileri.LastOrDefault();
                    if (fibo != null)
                    {
                        // Sonf takes the last element of a fibo list, or 0 for a null or empty
                        // list. Unlike Son, it ignores barOffset.
                        float Sonf(List<float> l) => l != null && l.Count > 0 ? l[l.Count - 1] : 0f;
                        Ekle("fibonacci", "AyıD3T3(D2)Fibo-X", Sonf(fibo.D3T3D2Fibo));
                        Ekle("fibonacci", "AyıT3D2(T2)Fibo-A", Sonf(fibo.T3D2T2Fibo));
                        Ekle("fibonacci", "AyıD2T2(D1)Fibo-B", Sonf(fibo.D2T2D1Fibo));
                        Ekle("fibonacci", "AyıT2D1(T1)Fibo-C", Sonf(fibo.T2D1T1Fibo));
                        Ekle("fibonacci", "AyıD1T1(Endip)Fibo-D", Sonf(fibo.D1T1EndipFibo));
                        Ekle("fibonacci", "AyıD2T2(Endip)Fibo-XAD", Sonf(fibo.D2T2EndipFibo));
                        Ekle("fibonacci", "AyıD2T1(Endip)Fibo-XCD", Sonf(fibo.D2T1EndipFibo));
                        Ekle("fibonacci", "AyıT1EnDipSonFiyatFibo", Sonf(fibo.T1EndipSonFiyatFibo));
                        Ekle("fibonacci", "AyıT3D2(T1)Fibo-0XC", Sonf(fibo.T3D2T1Fibo));
                        Ekle("fibonacci", "AyıT3D1(T1)Fibo-0BC", Sonf(fibo.T3D1T1Fibo));
                        Ekle("fibonacci", "BoğaT3D3(T2)Fibo-X", Sonf(fibo.T3D3T2Fibo));
                        Ekle("fibonacci", "BoğaD3T2(D2)Fibo-A", Sonf(fibo.D3T2D2Fibo));
                        Ekle("fibonacci", "BoğaT2D2(T1)Fibo-B", Sonf(fibo.T2D2T1Fibo));
                        Ekle("fibonacci", "BoğaD2T1(D1)Fibo-C", Sonf(fibo.D2T1D1Fibo));
                        Ekle("fibonacci", "BoğaT1D1EnTepeFibo-D", Sonf(fibo.T1D1EnTepeFibo));
                        Ekle("fibonacci", "BoğaT2D2EnTepeFibo-XAD", Sonf(fibo.T2D2EnTepeFibo));
                        Ekle("fibonacci", "BoğaT2D1EnTepeFibo-XCD", Sonf(fibo.T2D1EnTepeFibo));
                        Ekle("fibonacci", "BoğaD1EnTepeSonFiyatFibo", Sonf(fibo.D1EnTepeSonFiyatFibo));
                        Ekle("fibonacci", "BoğaD3T2(D1)Fibo-0XC", Sonf(fibo.D3T2D1Fibo));
                        Ekle("fibonacci", "BoğaD3T1(D1)Fibo-0BC", Sonf(fibo.D3T1D1Fibo));
                        Ekle("fibonacci", "impulseABCDFibo", Sonf(fibo.impulseABCDFibo));
                    }
                }
                catch { }
            }

            // ---------------- ftrend ----------------
            if (boolftrend)
            {
                // As with trendyon, an exception stops the remaining ftrend rows and keeps those
                // already added.
                try
                {
                    // Text series default to "" and counters and distances to 0 through Son.
                    FtrendVerileri t = veriler.GetFtrend(Sistem);
                    Ekle("ftrend", "GriYon", Son(t.GriYon, ""));
                    Ekle("ftrend", "FusyaYon", Son(t.FusyaYon, ""));
                    Ekle("ftrend", "TurkuazYon", Son(t.TurkuazYon, ""));
                    Ekle("ftrend", "GriYonSayac", Son(t.GriSayac));
                    Ekle("ftrend", "FusyaYonSayac", Son(t.FusyaSayac));
                    Ekle("ftrend", "TurkuazYonSayac", Son(t.TurkuazSayac));
                    Ekle("ftrend", "TurkuazNoktaOzelAyiSayac", Son(t.TurkuazNoktaAyiSayac));
                    Ekle("ftrend", "TurkuazNoktaOzelBogaSayac", Son(t.TurkuazNoktaBogaSayac));
                    Ekle("ftrend", "GriNoktaFiyatDurum", Son(t.FiyatGriNoktaDurum, ""));
                    Ekle("ftrend", "FusyaNoktaFiyatDurum", Son(t.FiyatFusyaNoktaDurum, ""));
                    Ekle("ftrend", "TurkuazNoktaFiyatDurum", Son(t.FiyatTurkuazNoktaDurum, ""));
                    Ekle("ftrend", "GriCizgiFiyatDurum", Son(t.FiyatGriCizgiDurum, ""));
                    Ekle("ftrend", "FusyaCizgiFiyatDurum", Son(t.FiyatFusyaCizgiDurum, ""));
                    Ekle("ftrend", "TurkuazCizgiFiyatDurum", Son(t.FiyatTurkuazCizgiDurum, ""));
                    Ekle("ftrend", "GriCizgiEgim", Son(t.GriCizgiEgim, ""));
                    Ekle("ftrend", "FusyaCizgiEgim", Son(t.FusyaCizgiEgim, ""));
                    Ekle("ftrend", "TurkuazCizgiEgim", Son(t.TurkuazCizgiEgim, ""));
                    Ekle("ftrend", "GriCizgiEgimSayac", Son(t.GriCizgiEgimSayac));
                    Ekle("ftrend", "FusyaCizgiEgimSayac", Son(t.FusyaCizgiEgimSayac));
                    Ekle("ftrend", "TurkuazCizgiEgimSayac", Son(t.TurkuazCizgiEgimSayac));
                    Ekle("ftrend", "GriNoktaEgim", Son(t.GriNoktaEgim, ""));
                    Ekle("ftrend", "FusyaNoktaEgim", Son(t.FusyaNoktaEgim, ""));
                    Ekle("ftrend", "TurkuazNoktaEgim", Son(t.TurkuazNoktaEgim, ""));
                    Ekle("ftrend", "GriNoktaEgimSayac", Son(t.GriNoktaEgimSayac));
                    Ekle("ftrend", "FusyaNoktaEgimSayac", Son(t.FusyaNoktaEgimSayac));
                    Ekle("ftrend", "TurkuazNoktaEgimSayac", Son(t.TurkuazNoktaEgimSayac));
                    Ekle("ftrend", "GriNoktaFiyataUzaklik%", Son(t.FiyatGriNoktaYuzdeUzaklik));
                    Ekle("ftrend", "FusyaNoktaFiyataUzaklik%", Son(t.FiyatFusyaNoktaYuzdeUzaklik));
                    Ekle("ftrend", "TurkuazNoktaFiyataUzaklik%", Son(t.FiyatTurkuazNoktaYuzdeUzaklik));
                    Ekle("ftrend", "GriCizgiFiyataUzaklik%", Son(t.FiyatGriCizgiYuzdeUzaklik));
                    Ekle("ftrend", "FusyaCizgiFiyataUzaklik%", Son(t.FiyatFusyaCizgiYuzdeUzaklik));
                    Ekle("ftrend", "TurkuazCizgiFiyataUzaklik%", Son(t.FiyatTurkuazCizgiYuzdeUzaklik));
                }
                catch { }
            }

            // ---------------- pivot1453 ----------------
            if (boolpivot1453)
            {
                try
                {
                    // HesaplaSonBarBilgileri has to run after GetPivot1453, because it fills
                    // p.SonBarBilgileri, which is read next.
                    Pivot1453Verileri p = veriler.GetPivot1453(Sistem);
                    Pivot1453.HesaplaSonBarBilgileri(p, sembol, barOffset);
                    // Only the last entry is reported. With none, no pivot1453 rows are added.
                    var b = p.SonBarBilgileri.LastOrDefault();
                    if (b != null)
                    {
                        Ekle("pivot1453", "Yön", b.Durum);
                        Ekle("pivot1453", "YönSayac", b.KacBarOldu);
                        Ekle("pivot1453", "1.ANASeviyeyeUzaklik%", b.Seviye1Uzaklik);
                        Ekle("pivot1453", "HangiANASeviyede", b.HangiSeviye);
                        Ekle("pivot1453", "AnaSeviyeAltUzaklik%", b.AnaSeviyeAltUzaklik);
                        Ekle("pivot1453", "AnaSeviyeUstUzaklik%", b.AnaSeviyeUstUzaklik);
                        Ekle("pivot1453", "AraVeAnaSeviyeKıranlar", b.PivotBreak);
                        Ekle("pivot1453", "AraVeAnaSeviyeOncekiBarKıranlar", b.OncekiBarPivotBreak);
                        Ekle("pivot1453", "FiyatEMA60Uzaklik%", b.EMA60);
                        Ekle("pivot1453", "FiyatEMA360Uzaklik%", b.EMA360);
                        Ekle("pivot1453", "HangiARASeviyede", b.AraSeviyeler);
                        Ekle("pivot1453", "AraSeviyeAltUzaklik%", b.AraSeviyeAltUzaklik);
                        Ekle("pivot1453", "AraSeviyeUstUzaklik%", b.AraSeviyeUstUzaklik);
                        Ekle("pivot1453", "YönPrimiNeKadarYaptı", b.PivotPrim);
                    }
                }
                catch { }
            }

            // The list may be partly filled when a family failed part way.
            return sonuc;
        }

        /// <summary>
        /// Where the series stands against a level on bar n: a cross on this bar, then a cross on
        /// the previous bar, then above / below / equal (as the filter lists them).
        /// </summary>
        private static string Iliski(IList<float> seri, int n, float seviye, bool yukari, bool asagi)
        {
            // The checks run in order: a cross on this bar wins over a cross on the previous bar,
            // which wins over the plain position. When n is 0 or 1, the missing earlier values
            // fall back to the current or previous value, so no cross can be found on them.
            // Touching the level counts as not past it: with a level of 10, onceki 10 and son 11
            // give "Yukarı kırdı". With onceki2 9, onceki 11 and son 12, the result is "Önceki bar
            // yukarı kırdı".
            float son = seri[n];
            float onceki = n >= 1 ? seri[n - 1] : son;
            float onceki2 = n >= 2 ? seri[n - 2] : onceki;

            if (yukari && onceki <= seviye && son > seviye) return "Yukarı kırdı";
            if (asagi && onceki >= seviye && son < seviye) return "Aşağı kırdı";
            if (yukari && onceki2 <= seviye && onceki > seviye && son > seviye) return "Önceki bar yukarı kırdı";
            if (asagi && onceki2 >= seviye && onceki < seviye && son < seviye) return "Önceki bar aşağı kırdı";
            return son > seviye ? "Üstünde" : son < seviye ? "Altında" : "Eşit";
        }
    }
}
