using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ideal.Indikatorler;
using ideal.Models;
using ideal.Services;
using Xunit;

namespace ideal.Tests
{
    public class IndicatorsTests
    {
        // Bars whose close runs in straight lines between the given (bar, price) points; the high
        // and the low stand yarimAralik above and below the close.
        private static GrafikVerileri Cizgisel(float yarimAralik, params (int Bar, float Fiyat)[] noktalar)
        {
            var c = new List<float>();
            for (int k = 1; k < noktalar.Length; k++)
                for (int i = k == 1 ? noktalar[0].Bar : noktalar[k - 1].Bar + 1; i <= noktalar[k].Bar; i++)
                    c.Add(noktalar[k - 1].Fiyat + (noktalar[k].Fiyat - noktalar[k - 1].Fiyat) * (i - noktalar[k - 1].Bar) / (noktalar[k].Bar - noktalar[k - 1].Bar));
            return Barlar(c, yarimAralik);
        }

        private static GrafikVerileri Barlar(IEnumerable<float> kapanislar, float yarimAralik)
        {
            var gv = new GrafikVerileri();
            foreach (float k in kapanislar)
            {
                gv.O.Add(k);
                gv.H.Add(k + yarimAralik);
                gv.L.Add(k - yarimAralik);
                gv.C.Add(k);
                gv.V.Add(1000);
            }
            gv.BarSayisi = gv.C.Count;
            return gv;
        }

        // Runs the action with the stand-in reading a copy of its data folder plus the given bar
        // files (bars/<name>.csv), so other tests reading the stand-in data meanwhile see the same.
        private static void VeriKlasoruyle(Dictionary<string, string> barDosyalari, Action eylem)
        {
            string kaynak = HostData.Klasor;
            string klasor = Path.Combine(Path.GetTempPath(), "ideal_veri_" + Guid.NewGuid().ToString("N"));
            foreach (string dosya in Directory.GetFiles(kaynak, "*", SearchOption.AllDirectories))
            {
                string hedef = Path.Combine(klasor, dosya.Substring(kaynak.Length).TrimStart(Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(hedef));
                File.Copy(dosya, hedef);
            }
            foreach (var kv in barDosyalari)
                File.WriteAllText(Path.Combine(klasor, "bars", kv.Key + ".csv"), "Date,Open,High,Low,Close,Vol\n" + kv.Value);

            string onceki = Environment.GetEnvironmentVariable(HostData.OrtamDegiskeni);
            Environment.SetEnvironmentVariable(HostData.OrtamDegiskeni, klasor);
            try { eylem(); }
            finally
            {
                Environment.SetEnvironmentVariable(HostData.OrtamDegiskeni, onceki);
                Directory.Delete(klasor, true);
            }
        }

        private static string Csv(params (string Tarih, float O, float H, float L, float C, float V)[] barlar)
        {
            var sb = new StringBuilder();
            foreach (var b in barlar)
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} 00:00,{1},{2},{3},{4},{5}", b.Tarih, b.O, b.H, b.L, b.C, b.V));
            return sb.ToString();
        }

        // A number field of a recorded drawing line ("... ad=deger ...").
        private static float Alan(string satir, string ad)
        {
            string deger = satir.Split(' ').First(p => p.StartsWith(ad + "=")).Substring(ad.Length + 1);
            return float.Parse(deger, CultureInfo.InvariantCulture);
        }

        [Fact]
        public void Pivot1453_KesisimVeSonBarDurumu()
        {
            // 270 bars at 100 and 90 at 90 leave Mov270 under Mov360 (seeded at 97.5); the jump to
            // 10000 on bar 360 takes Mov270 over Mov360 on that very bar.
            var gv = Barlar(Enumerable.Repeat(100f, 270).Concat(Enumerable.Repeat(90f, 90)).Concat(Enumerable.Repeat(10000f, 20)), 0f);

            Pivot1453Verileri d = Pivot1453.Hesapla(gv);

            Assert.Equal(100f, d.Mov270[269], 3);
            Assert.Equal(97.5f, d.Mov360[359], 3);
            Assert.True(d.Mov270[359] < d.Mov360[359]);
            Assert.Equal(new[] { 360 }, d.PozitifKrosBar);
            Assert.Equal(d.Mov360[360], d.PozitifKrosFiyat.Single());
            Assert.Empty(d.NegatifKrosBar);

            Pivot1453.HesaplaSonBarBilgileri(d, "TEST'PIVOT");
            PivotSonBarBilgi son = d.SonBarBilgileri.Single();
            Assert.Equal("BOĞA", son.Durum);
            Assert.Equal(19, son.KacBarOldu);
            // 10000 is about 66 times the crossing price, between the 45x and 100x levels.
            Assert.Equal("Boğa 9.ANA Turkuaz Seviye", son.HangiSeviye);
            Assert.Equal((d.PozitifKrosFiyat[0] - 10000f) / 10000f * 100f, son.Seviye1Uzaklik, 3);

            var sistem = new cxSistem("TEST'PIVOT", "G");
            Pivot1453.Ciz(sistem, gv);
            Assert.Equal(d.Mov360, sistem.Cizgiler[2].Deger);
            // The first bull zone's base line stands at the crossing price from 25 bars back.
            string taban = sistem.Cizimler.Single(c => c.Contains("CizgiCiz") && c.Contains(" bar1=355 ") && c.Contains(" bar2=380 ") && c.Contains("renk=Blue kalinlik=2"));
            Assert.Equal(d.PozitifKrosFiyat[0], Alan(taban, "fiyat1"), 3);

            // The same bars followed by a fall and a new rise, with their own crossovers: bar 379,
            // evaluated 220 bars back, still reads as above, without the later crossovers.
            var uzun = Barlar(gv.C.Concat(Enumerable.Repeat(1f, 200)).Concat(Enumerable.Repeat(100000f, 20)), 0f);
            Pivot1453Verileri du = Pivot1453.Hesapla(uzun);
            Assert.True(du.PozitifKrosBar.Last() > 379 && du.NegatifKrosBar.Last() > 379);
            Pivot1453.HesaplaSonBarBilgileri(du, "TEST'PIVOT", 220);
            PivotSonBarBilgi gecmis = du.SonBarBilgileri.Single();
            Assert.Equal(10000f, gecmis.Fiyat);
            Assert.Equal(19, gecmis.KacBarOldu);
            Assert.Equal("Boğa 9.ANA Turkuaz Seviye", gecmis.HangiSeviye);
            Assert.Equal(son.Seviye1Uzaklik, gecmis.Seviye1Uzaklik, 3);
        }

        [Fact]
        public void TrendYon_YukselenBarlardaBogaSonraAsiriAlis()
        {
            // Every bar higher than the one before: the weighted level is the top of its 10-bar
            // range (100) from bar 1, the two averages reach 100 on bars 5 and 9.
            var gv = Barlar(Enumerable.Range(0, 15).Select(i => 10f + i), 0.5f);
            var sistem = new cxSistem("TEST'TREND", "G");

            TrendYonVerileriDetay d = TrendYon.HesaplaDetay(sistem, gv);

            Assert.Equal("AYI AŞIRI SATIŞ", d.trendyonnedir[0]);
            Assert.Equal(100f, d.Buy[0]);
            Assert.Equal("Yeni BOĞA", d.trendyonnedir[1]);
            Assert.Equal("BOĞA", d.trendyonnedir[8]);
            Assert.Equal(8, d.sayac[8]);
            Assert.Equal("BOĞA AŞIRI ALIŞ", d.trendyonnedir[9]);
            Assert.Equal(6, d.sayac[14]);
            Assert.Equal(4, d.trendyonnedirnumber[14]);
            Assert.Equal(100f, d.Sell[14]);
            Assert.Equal(100f, d.hh[14]);

            TrendYon.Ciz(sistem, gv, false);
            Assert.Contains(sistem.Cizimler, c => c.Contains("YaziEkle") && c.Contains("bar=15") && c.Contains("yazi=\"6 Bardır BOĞA AŞIRI ALIŞ\""));
        }

        [Fact]
        public void Ftrend_YukselistenSertDususeYonDonusu()
        {
            // 200 bars rising by 0.5, then 60 bars falling by 2.
            var gv = Barlar(Enumerable.Range(0, 260).Select(i => i < 200 ? 100f + 0.5f * i : 199.5f - 2f * (i - 199)), 1f);
            var sistem = new cxSistem("TEST'FTREND", "G");

            FtrendVerileri f = Ftrend.Hesapla(sistem, gv);

            // The ATR needs 115 bars: no line before that.
            Assert.True(float.IsNaN(f.GriCizgi[100]));
            Assert.Equal("", f.GriYon[100]);
            // In the rise every line is its long band, the wider multipliers further below.
            Assert.Equal(new[] { "BOĞA", "BOĞA", "BOĞA" }, new[] { f.GriYon[199], f.FusyaYon[199], f.TurkuazYon[199] });
            Assert.Equal(f.LongBand1[199], f.GriCizgi[199]);
            Assert.True(f.GriCizgi[199] > f.FusyaCizgi[199] && f.FusyaCizgi[199] > f.TurkuazCizgi[199]);
            Assert.Equal("Üstünde", f.FiyatGriCizgiDurum[199]);

            // The line climbs every bar of the rise, so the point waits on its first level; the
            // first bar the line stands still moves the point up onto it: one step.
            int ilkYon = f.GriYon.IndexOf("BOĞA");
            Assert.Equal(f.GriCizgi[ilkYon], f.GriNokta[199]);
            Assert.Equal(0, f.GriNoktaBogaSayac[199]);
            int yatay = Enumerable.Range(ilkYon + 1, 259 - ilkYon).First(i => f.GriCizgi[i] == f.GriCizgi[i - 1]);
            Assert.Equal(f.GriCizgi[yatay], f.GriNokta[yatay]);
            Assert.Equal(1, f.GriNoktaBogaSayac[yatay]);
            Assert.Equal("Yükselen", f.GriNoktaEgim[yatay]);

            // The close breaks the gray line first; the line turns when the smoothed price follows,
            // the wider lines later still.
            int kirilis = f.FiyatGriCizgiDurum.IndexOf("Aşağı Kırdı");
            Assert.True(kirilis > 200);
            Assert.Equal("BOĞA", f.GriYon[kirilis]);
            Assert.Equal("ÖncekiBar Aşağı Kırdı", f.FiyatGriCizgiDurum[kirilis + 1]);
            int donus = f.GriYon.IndexOf("AYI");
            Assert.True(donus > kirilis && f.FusyaYon.IndexOf("AYI") > donus && f.TurkuazYon.IndexOf("AYI") > f.FusyaYon.IndexOf("AYI"));
            Assert.All(f.GriYon.Skip(donus), y => Assert.Equal("AYI", y));
            Assert.Equal(f.ShortBand1[donus], f.GriCizgi[donus]);
            Assert.Equal(259 - donus + 1, f.GriSayac[259]);
            Assert.Equal("Altında", f.FiyatGriCizgiNeresinde);
            Assert.Equal("Düşen", f.GriCizgiEgim[259]);

            Ftrend.Ciz(sistem, gv);
            Assert.Equal(f.GriCizgi, sistem.Cizgiler[0].Deger);
            Assert.Contains(sistem.Cizimler, c => c.Contains("YaziEkle") && c.Contains("yazi=\"Gri: AYI " + f.GriSayac[259] + " bar, fiyat Altında\""));
        }

        // Close path with tops at 10, 30, 50 and bottoms at 20, 40, 60: an inverse head and
        // shoulders (head at 40) under a falling neckline.
        private static GrafikVerileri Tobo()
        {
            return Cizgisel(0.5f, (0, 115), (10, 130), (20, 110), (30, 125), (40, 100), (50, 122), (60, 108), (70, 115));
        }

        [Fact]
        public void FormasyonVeTrendler_TepelerDiplerVeFormasyon()
        {
            var gv = Tobo();
            var sistem = new cxSistem("TEST'FORMASYON", "G");

            FpivotVerileri d = FormasyonVeTrendler.Hesapla(sistem, gv, 6, true);

            Assert.Equal(new[] { 10, 30, 50 }, d.TepeBarlar);
            Assert.Equal(new[] { 130.5f, 125.5f, 122.5f }, d.TepeDegerler);
            Assert.Equal(new[] { 20, 40, 60 }, d.DipBarlar);
            Assert.Equal(new[] { 109.5f, 99.5f, 107.5f }, d.DipDegerler);
            Assert.Equal("BOĞA", FormasyonVeTrendler.GetAyiBoga(d.TepeBarlar, d.DipBarlar));
            Assert.Equal("NÖTR", d.FormasyonTrendi[15]);
            Assert.Equal("AYI", d.FormasyonTrendi[55]);
            Assert.Equal("BOĞA", d.FormasyonTrendi[70]);
            // Confirmation 6 bars after the bottom at 60; the low 5 bars after it is 111.
            Assert.Equal(5, d.FormasyonOnayBarSayisi[70]);
            Assert.Equal((111f - 115f) / 115f * 100f, d.FormasyonOnayaUzaklik[70], 3);

            FormasyonBilgi bilgi = d.FormasyonBilgileri.Single();
            Assert.Equal("BOĞA SİMETRİK ÜÇGEN", bilgi.Zigzag3);
            Assert.Equal("99", bilgi.Zigzag4);
            Assert.Equal("1211111", bilgi.Zigzag5No);
            Assert.Equal("BOĞA TOBO", bilgi.Zigzag5);
            // Two waves back from the last bottom: the top at 50 and the lowest bottom, at 40.
            Assert.Equal((50, 122.5f, 40, 99.5f), FormasyonVeTrendler.WaveSec("2ZigZag", "BOĞA", 50, 122.5f, 30, 125.5f, 10, 130.5f, 60, 107.5f, 40, 99.5f, 20, 109.5f));

            FormasyonVeTrendler.Ciz(sistem, gv, 6, true);
            Assert.Contains(sistem.Cizimler, c => c.Contains("CizgiCiz") && c.Contains("bar1=10 fiyat1=130.5 bar2=20 fiyat2=109.5 renk=DodgerBlue"));
            Assert.Contains(sistem.Cizimler, c => c.Contains("YaziEkle") && c.Contains("bar=50 fiyat=122.5") && c.Contains("yazi=\"T1-B\""));
            Assert.Contains(sistem.Cizimler, c => c.Contains("yazi=\"111 Buy Stop\""));
        }

        [Fact]
        public void FormasyonVeTrendler_IleriBarKosuluVeSiralama()
        {
            // Without the forward-bar condition the still-rising last bar counts as a top.
            var d = FormasyonVeTrendler.Hesapla(new cxSistem(), Tobo(), 6, false);
            Assert.Equal(new[] { 10, 30, 50, 70 }, d.TepeBarlar);
            Assert.Equal("AYI", FormasyonVeTrendler.GetAyiBoga(d.TepeBarlar, d.DipBarlar));

            // Tops at 10 and 18 with no bottom between them: only the higher one stays.
            var iki = FormasyonVeTrendler.Hesapla(new cxSistem(), Cizgisel(0.5f, (0, 110), (10, 130), (14, 126), (18, 131), (30, 100), (40, 120)), 6, true);
            Assert.Equal(new[] { 18 }, iki.TepeBarlar);
            Assert.Equal(new[] { 30 }, iki.DipBarlar);
        }

        [Fact]
        public void Dedektor_SabitAralikliBarlardaTekYukselis()
        {
            // Every bar spans 99..101, so the ATR is 2 throughout. Only the zero that stands for
            // the first bar moves the 55-bar time-series average: over 0, 2, 2, … it ends at
            // 2, 2.33, 2.4, 2.4, 2.38 … and then sinks to 2, so Mom1 falls to bar 4 and climbs
            // after it: the first three rises in a row end on bar 7, and no fall follows.
            string csv = Csv(Enumerable.Range(0, 80).Select(i => (new DateTime(2024, 1, 1).AddDays(i).ToString("yyyy-MM-dd"), 100f, 101f, 99f, 100f, 1000f)).ToArray());
            VeriKlasoruyle(new Dictionary<string, string> { ["TEST_DEDEKTOR_G"] = csv }, () =>
            {
                var sistem = new cxSistem("TEST'DEDEKTOR", "G");
                var gv = Barlar(Enumerable.Repeat(100f, 80), 1f);

                DedektorVerileri d = Dedektor.Hesapla(sistem, gv);

                Assert.Equal(2f, d.Atr[40], 4);
                Assert.Equal(new[] { 7 }, d.YonABarlar);
                Assert.Empty(d.YonSBarlar);
                Assert.Equal(2f / 1.9998f * 100f - 99f, d.Mom1[70], 3);

                Dedektor.Ciz(sistem, gv);
                Assert.Contains(sistem.Cizimler, c => c.Contains("YaziEkle") && c.Contains("bar=7 ") && c.Contains("yazi=\"▲A1\""));
            });
        }

        [Fact]
        public void GrafikServisi_LisanssizYerTutucuBarlar()
        {
            // No host connection: the licence check refuses before any bar is read.
            GrafikVerileri gv = new GrafikServisi().GrafikVerileriniAl(null, "IMKBH'EREGL", "G", 5);

            Assert.Equal(5, gv.BarSayisi);
            Assert.Equal(new[] { 1.0005f, 1.001f, 1.0005f, 1.001f, 1.0005f }, gv.C);
            Assert.Empty(gv.T);
            Assert.Equal(2, new GrafikServisi().GrafikVerileriniAl(null, "IMKBH'EREGL", "IMKBX'XU100", "G", 0).BarSayisi);
        }

        [Fact]
        public void GrafikServisi_OranOrtakTarihlerdeBoler()
        {
            string a = Csv(("2024-03-01", 10, 12, 8, 10, 100), ("2024-03-04", 20, 22, 18, 20, 200), ("2024-03-05", 30, 33, 27, 30, 300), ("2024-03-06", 40, 44, 36, 40, 400), ("2024-03-07", 50, 55, 45, 50, 500));
            // B has no 03-01, a zero close on 03-05 and an extra 03-08.
            string b = Csv(("2024-03-04", 4, 4, 4, 4, 1), ("2024-03-05", 5, 5, 5, 0, 1), ("2024-03-06", 8, 8, 8, 8, 1), ("2024-03-07", 10, 11, 9, 10, 1), ("2024-03-08", 9, 9, 9, 9, 1));
            VeriKlasoruyle(new Dictionary<string, string> { ["TEST_A_G"] = a, ["TEST_B_G"] = b }, () =>
            {
                var servis = new GrafikServisi();

                GrafikVerileri oran = servis.OranVerileriniOku("TEST'A", "TEST'B", "G", 100, false);
                Assert.Equal(3, oran.BarSayisi);
                Assert.Equal(new[] { 5f, 5f, 5f }, oran.C);
                Assert.Equal(new[] { 5.5f, 5.5f, 5f }, oran.H);
                Assert.Equal(new[] { 200f, 400f, 500f }, oran.V);
                Assert.Empty(oran.T);

                // Scan mode reads only the last 2 bars of each: 03-06/03-07 against 03-07/03-08.
                GrafikVerileri tarama = servis.OranVerileriniOku("TEST'A", "TEST'B", "G", 2, true);
                Assert.Equal(new[] { 5f }, tarama.C);

                Assert.Equal(0, servis.OranVerileriniOku("TEST'A", "TEST'YOK", "G", 100, false).BarSayisi);
            });
        }
    }
}
