/*
 * These tests exercise plugin services against real files in the WELROVIO folder under the test
 * base directory. The follow-list and favourites services keep static lists, save them to JSON and
 * raise change events. The filter evaluator checks stored last-bar values against range, option or
 * JSON conditions. A coach tour adds step panels to a form and removes them. Indicator values are
 * computed from made-up bars, and a background loop serves them by symbol and period. The tests
 * compare the results with direct indicator calls or with values worked out by hand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ideal.CoachMark;
using ideal.Models;
using ideal.Services;
using Newtonsoft.Json;
using Xunit;

namespace ideal.Tests
{
    /// <summary>
    /// xUnit runs classes in the same named collection one after another, so tests here do not
    /// write the shared WELROVIO files at the same time as the favourites and workspace tests.
    /// </summary>
    [Collection("WELROVIO klasoru")]
    public class TakipServisiTests
    {
        /// <summary>
        /// This is the folder where TakipServisi's list and log files are read back from disk.
        /// </summary>
        private static string Dosya(string ad) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WELROVIO", ad);

        [Fact]
        public void EkleKaydederKaldirKapatirVeOlayVerir()
        {
            // The static event is counted through a local delegate, so exactly this test's add and
            // remove can be checked.
            int olay = 0;
            Action say = () => olay++;
            TakipServisi.TakipListesiDegisti += say;
            try
            {
                // The symbol is unique to this test so it cannot collide with real entries.
                // ParaBirimi is left unset, and SonFiyat 10 is the entry price for the profit
                // check below.
                var kayit = new TakipKaydi { Sembol = "IMKBH'TAKIPTEST", Periyot = "G", Yonu = "SHORT", SonFiyat = 10m, Zaman = DateTime.Now };
                TakipServisi.Ekle(kayit);

                Assert.Contains(kayit, TakipServisi.TakipEdilenler);
                // The file is read again from disk to prove Ekle saved the change and did not only
                // update memory.
                var dosyada = JsonConvert.DeserializeObject<List<TakipKaydi>>(File.ReadAllText(Dosya("takip_edilenler.json")));
                Assert.Contains(dosyada, x => x.Sembol == "IMKBH'TAKIPTEST" && x.Yonu == "SHORT");

                // Kaydın para birimi yok: "Orjinal" sayılır.
                TakipServisi.Kaldir("IMKBH'TAKIPTEST", "G", "Orjinal");

                Assert.DoesNotContain(TakipServisi.TakipEdilenler, x => x.Sembol == "IMKBH'TAKIPTEST");
                // There is one event from Ekle and one from Kaldir.
                Assert.Equal(2, olay);
                dosyada = JsonConvert.DeserializeObject<List<TakipKaydi>>(File.ReadAllText(Dosya("takip_edilenler.json")));
                Assert.DoesNotContain(dosyada, x => x.Sembol == "IMKBH'TAKIPTEST");

                // The log may keep entries for this symbol from earlier runs, so Reverse, Take(2),
                // Reverse keeps only the last two in their original order.
                var log = JsonConvert.DeserializeObject<List<TakipIslemLog>>(File.ReadAllText(Dosya("takip_log.json")))
                    .Where(x => x.Kayit?.Sembol == "IMKBH'TAKIPTEST").Reverse().Take(2).Reverse().ToList();
                Assert.Equal(new[] { "EKLENDI", "KAPATILDI" }, log.Select(x => x.IslemTipi).ToArray());
                // For example, an exit at 9 gives -(9 - 10) / 10 * 100 = 10, a 10 % profit on a
                // short entered at 10.
                var kapanis = log[1];
                Assert.NotNull(kapanis.CikisZamani);
                Assert.NotNull(kapanis.CikisFiyat);
                // SHORT: fiyat düştükçe kâr.
                Assert.Equal(-(kapanis.CikisFiyat.Value - 10m) / 10m * 100m, kapanis.KarZararYuzde);
            }
            finally
            {
                // Removing the handler in finally stops the static event from holding the lambda
                // and counting changes made later.
                TakipServisi.TakipListesiDegisti -= say;
            }
        }

        [Fact]
        public void KaldirBaskaParaBirimindekiKaydaDokunmaz()
        {
            // The record has currency USD and period "60", so Kaldir calls must match both the
            // period and the currency.
            TakipServisi.Ekle(new TakipKaydi { Sembol = "IMKBH'PARATEST", Periyot = "60", ParaBirimi = "USD", Yonu = "LONG", Zaman = DateTime.Now });

            // A remove for "Orjinal" does not match a USD record, so the record must remain.
            TakipServisi.Kaldir("IMKBH'PARATEST", "60", "Orjinal");
            Assert.Contains(TakipServisi.TakipEdilenler, x => x.Sembol == "IMKBH'PARATEST");

            TakipServisi.Kaldir("IMKBH'PARATEST", "60", "USD");
            Assert.DoesNotContain(TakipServisi.TakipEdilenler, x => x.Sembol == "IMKBH'PARATEST");
        }
    }

    [Collection("WELROVIO klasoru")]
    public class SembolFavoriServisiTests
    {
        [Fact]
        public void ToggleEklerCikarirKaydederVeOlayVerir()
        {
            int olay = 0;
            Action say = () => olay++;
            SembolFavoriServisi.FavoriListesiDegisti += say;
            try
            {
                // The first Toggle adds the symbol because it is absent. Contains then finds it
                // under different casing.
                SembolFavoriServisi.Toggle("IMKBH'FAVTEST");
                Assert.True(SembolFavoriServisi.Contains("imkbh'favtest"));
                string dosya = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WELROVIO", "sembol_favoriler.json");
                // The file keeps the casing given to Toggle.
                Assert.Contains("IMKBH'FAVTEST", JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(dosya)));

                // Farklı harf büyüklüğüyle ikinci Toggle aynı favoriyi kaldırır.
                SembolFavoriServisi.Toggle("imkbh'favtest");
                Assert.False(SembolFavoriServisi.Contains("IMKBH'FAVTEST"));
                // The check ignores case, so no copy in any casing may remain in the list.
                Assert.DoesNotContain(SembolFavoriServisi.Favoriler, x => x.Equals("IMKBH'FAVTEST", StringComparison.OrdinalIgnoreCase));
                // Each Toggle raises the event once.
                Assert.Equal(2, olay);
            }
            finally
            {
                SembolFavoriServisi.FavoriListesiDegisti -= say;
            }
        }
    }

    public class FiltreEvaluatorTests
    {
        /// <summary>
        /// Deger is an object, so tests can pass floats, decimals, strings or null as stored
        /// values.
        /// </summary>
        private static List<SistemSonDeger> Degerler(params (string sistem, string ad, object deger)[] d) =>
            d.Select(x => new SistemSonDeger { SistemAdi = x.sistem, DegerAdi = x.ad, Deger = x.deger }).ToList();

        /// <summary>
        /// Keys take the form "system_value", each with a lower and an upper bound string. A
        /// repeated key would make ToDictionary throw.
        /// </summary>
        private static Dictionary<string, (string degerAlt, string degerUst)> Kosul(params (string anahtar, string alt, string ust)[] k) =>
            k.ToDictionary(x => x.anahtar, x => (x.alt, x.ust));

        [Fact]
        public void BosFiltreHerSembolugecirir()
        {
            var d = Degerler(("fiyat", "Kapanis", 5f));
            // Both a null and an empty condition set let the symbol pass.
            Assert.True(FiltreEvaluator.UyarMiHazir(null, d));
            Assert.True(FiltreEvaluator.UyarMiHazir(Kosul(), d));
        }

        [Fact]
        public void SayisalAralikSinirlarDahil()
        {
            var d = Degerler(("fiyat", "Kapanis", 5f));
            // Bounds are inclusive and an empty bound is open. For 5: [5,10] and [,5] pass, while
            // [6,] and [1,4] fail.
            Assert.True(FiltreEvaluator.UyarMiHazir(Kosul(("fiyat_Kapanis", "5", "10")), d));
            Assert.True(FiltreEvaluator.UyarMiHazir(Kosul(("fiyat_Kapanis", "", "5")), d));
            Assert.False(FiltreEvaluator.UyarMiHazir(Kosul(("fiyat_Kapanis", "6", "")), d));
            Assert.False(FiltreEvaluator.UyarMiHazir(Kosul(("fiyat_Kapanis", "1", "4")), d));
        }

        [Fact]
        public void SinirlarKulturunBinlikAyiraciylaBuyumez()
        {
            // The stored value is a decimal, not a float, so the evaluator has to convert it.
            var d = Degerler(("fiyat", "Kapanis", 2m));
            // Thread culture persists past this test, so the old culture is restored in finally.
            var onceki = System.Threading.Thread.CurrentThread.CurrentCulture;
            try
            {
                // Under en-US the comma is the group separator, yet "1,5" is 1.5, not 15.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                Assert.True(FiltreEvaluator.UyarMiHazir(Kosul(("fiyat_Kapanis", "1,5", "2,5")), d));
                // A grouped tr-TR bound still reads as 1234.56.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("tr-TR");
                // A lower bound of 1234.56 lies above the value 2, so the condition fails.
                Assert.False(FiltreEvaluator.UyarMiHazir(Kosul(("fiyat_Kapanis", "1.234,56", "")), d));
            }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = onceki; }
        }

        [Fact]
        public void DegerYoksaVeMetinSecenekEslesmezseGecmez()
        {
            var d = Degerler(("trendyon", "TrendYonNedir", "AYI KARARSIZ"));
            // There is no stored pivot1453 Yön value, so the condition fails even though an option
            // was given.
            Assert.False(FiltreEvaluator.UyarMiHazir(Kosul(("pivot1453_Yön", "BOĞA", "")), d));
            // Options are separated by commas and compared without regard to case, and "ayi
            // kararsiz" matches "AYI KARARSIZ".
            Assert.True(FiltreEvaluator.UyarMiHazir(Kosul(("trendyon_TrendYonNedir", "BOGA, ayi kararsiz", "")), d));
            // An option that is only the start of the stored text does not match.
            Assert.False(FiltreEvaluator.UyarMiHazir(Kosul(("trendyon_TrendYonNedir", "AYI", "")), d));
        }

        [Fact]
        public void Zigzag5NoHemIcerirHemEsitOlmali()
        {
            // A value without a system name ahead of the match is passed over.
            var d = Degerler((null, "Zigzag5No", "0"), ("formasyon", "Zigzag5No", "1212112"));
            // The second option is equal to the stored value of the formasyon system.
            Assert.True(FiltreEvaluator.UyarMiHazir(Kosul(("formasyon_Zigzag5No", "2222222, 1212112", "")), d));
            // "121" değerin içinde geçer ama değere eşit değildir.
            Assert.False(FiltreEvaluator.UyarMiHazir(Kosul(("formasyon_Zigzag5No", "121", "")), d));
        }

        [Fact]
        public void SistemGetirAraligiVeBozukFiltre()
        {
            // The row with Sistem "ABC" and CizgiNo 1 is checked against the stored value named
            // ABC_C1.
            var d = Degerler(("SISTEMGETIR", "ABC_C1", 12.5m));
            string json = "[{\"Sistem\":\"ABC\",\"CizgiNo\":1,\"Min\":\"10\",\"Max\":\"13\"}]";
            // 12.5 lies within 10..13, but once Max becomes 12 it falls outside.
            Assert.True(FiltreEvaluator.UyarMiHazir(Kosul(("basic_SistemGetir", json, "")), d));
            Assert.False(FiltreEvaluator.UyarMiHazir(Kosul(("basic_SistemGetir", json.Replace("\"13\"", "\"12\""), "")), d));
            // Olmayan çizgi ve bozuk JSON geçmez.
            Assert.False(FiltreEvaluator.UyarMiHazir(Kosul(("basic_SistemGetir", json.Replace("\"CizgiNo\":1", "\"CizgiNo\":2"), "")), d));
            // Malformed JSON returns false without raising an exception.
            Assert.False(FiltreEvaluator.UyarMiHazir(Kosul(("basic_SistemGetir", "[{bozuk", "")), d));
            // Boş saklanan değer hata vermeden geçmez.
            Assert.False(FiltreEvaluator.UyarMiHazir(Kosul(("basic_SistemGetir", json, "")), Degerler(("SISTEMGETIR", "ABC_C1", null))));
        }
    }

    public class CoachTourTests
    {
        [Fact]
        public void TurAdimlariGezerVeBitinceKalkar()
        {
            // The form is shown so its controls are created and placed before the tour measures
            // its targets.
            using (var form = new Form { Width = 600, Height = 400 })
            {
                var b1 = new Button { Text = "bir", Location = new System.Drawing.Point(20, 20) };
                var b2 = new Button { Text = "iki", Location = new System.Drawing.Point(200, 200) };
                form.Controls.AddRange(new Control[] { b1, b2 });
                form.Show();

                bool girildi = false;
                // The second step resolves its target lazily and sets a flag through OnEnter when
                // it becomes active.
                var tur = new CoachTour(form, new List<CoachTourStep>
                {
                    new CoachTourStep { Target = b1, Title = "Birinci", Body = "ilk adım" },
                    new CoachTourStep { DynamicTarget = () => b2, Title = "İkinci", Body = "son adım", OnEnter = () => girildi = true }
                });

                tur.Start();
                // Start adds tour controls on top of the form's two buttons.
                Assert.True(form.Controls.Count > 2);
                var etiketler = form.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Label>()).ToList();
                Assert.Contains(etiketler, l => l.Text == "Birinci");

                // This helper finds a tour navigation button by its text inside the tour panels.
                // First throws if the button is absent.
                Button Buton(string metin) => form.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Button>()).First(b => b.Text == metin);
                Buton("İleri ▶").PerformClick();
                Assert.True(girildi);
                Assert.Contains(form.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Label>()), l => l.Text == "İkinci");

                Buton("Bitir").PerformClick();
                // Finishing removes every tour control, leaving only the two original buttons.
                Assert.Equal(2, form.Controls.Count);

                // Bitmiş tur yeniden başlatılabilir.
                tur.Start();
                Assert.Contains(form.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Label>()), l => l.Text == "Birinci");
                // Closing a restarted tour also removes its controls.
                Buton("Kapat").PerformClick();
                Assert.Equal(2, form.Controls.Count);
            }
        }
    }
}

namespace ideal.Tests
{
    using ideal.Indikatorler;

    /// <summary>
    /// Indicator values from IndikatorDataServis are compared with direct calls to each indicator
    /// over the same bars.
    /// </summary>
    public class IndikatorDataServisTests
    {
        // Yükselen bir trend üstünde dalgalanan yapılmış barlar.
        private static GrafikVerileri Barlar(int adet, Func<int, float> kapanis)
        {
            // Each bar gets open, high and low a little around the close, consecutive daily dates
            // and a rising volume.
            var gv = new GrafikVerileri { BarSayisi = adet };
            for (int i = 0; i < adet; i++)
            {
                float c = kapanis(i);
                gv.T.Add(new DateTime(2024, 1, 1).AddDays(i));
                gv.O.Add(c * 0.995f);
                gv.H.Add(c * 1.01f);
                gv.L.Add(c * 0.99f);
                gv.C.Add(c);
                gv.V.Add(1000 + i);
            }
            return gv;
        }

        /// <summary>
        /// Single throws if a value is missing or repeated, so each lookup also checks that the
        /// value appears only once.
        /// </summary>
        private static object Bul(List<SistemSonDeger> d, string sistem, string ad) =>
            d.Single(x => x.SistemAdi == sistem && x.DegerAdi == ad).Deger;

        [Fact]
        public void HesaplaDegerlerYapilmisBarlardanSonBarDegerleriniVerir()
        {
            // 400 bars rise 0.1 per bar, with a sine wave of amplitude 8 and a period of about 57
            // bars on top.
            var gv = Barlar(400, i => 100f + i * 0.1f + 8f * (float)Math.Sin(i / 9.0));
            var sistem = new cxSistem();

            // All six system flags are true and the offset is 0, so the values come from the last
            // bar, index 399.
            var d = IndikatorDataServis.Hesapla(sistem, gv, gv, "IMKBH'TEST", "G", 0, true, true, true, true, true, true);

            Assert.Equal(gv.C[399], Convert.ToSingle(Bul(d, "fiyat", "Kapanis")));
            // The daily change is (C[399] - C[398]) / C[398] * 100, compared to 3 decimal places.
            Assert.Equal((gv.C[399] - gv.C[398]) / gv.C[398] * 100f, Convert.ToSingle(Bul(d, "fiyat", "YuzdeGun")), 3);
            Assert.Equal((gv.C[398] - gv.C[397]) / gv.C[397] * 100f, Convert.ToSingle(Bul(d, "fiyat", "YuzdeGunOnceki")), 3);

            var trendYon = TrendYon.HesaplaDetay(sistem, gv);
            Assert.Equal(trendYon.trendyonnedir.Last(), Bul(d, "trendyon", "TrendYonNedir"));
            Assert.Equal(trendYon.sayac.Last(), Bul(d, "trendyon", "YonKacBar"));

            var pivot = Pivot1453.Hesapla(gv);
            Pivot1453.HesaplaSonBarBilgileri(pivot, "IMKBH'TEST");
            Assert.Equal(pivot.SonBarBilgileri.Last().Durum, Bul(d, "pivot1453", "Yön"));

            var ftrend = Ftrend.Hesapla(sistem, gv);
            Assert.Equal(ftrend.GriYon.Last(), Bul(d, "ftrend", "GriYon"));

            var formasyon = gv.GetFormasyon(sistem);
            Assert.Equal(formasyon.FormasyonTrendi.Last(), Bul(d, "formasyon", "FormasyonTrendi"));

            // Her değer, seçim listelerinin (kolonlar, filtreler) okuduğu adla çıkar.
            var adlar = IndikatorAdServisi.TumAdlar;
            // Every produced name has to appear in IndikatorAdServisi.TumAdlar.
            Assert.All(d, x => Assert.Contains(x.SistemAdi + "_" + x.DegerAdi, adlar));
            // With 400 bars and offset 0, every value belongs to bar 399.
            Assert.All(d, x => Assert.Equal(399, x.BarIndex));
        }

        [Fact]
        public void SecilmeyenSistemHesaplanmazVeBarOffsetGeriGider()
        {
            var gv = Barlar(60, i => 10f + i);

            // Only the first and last flags are set, and the offset is 1.
            var d = IndikatorDataServis.Hesapla(new cxSistem(), gv, gv, "IMKBH'TEST", "60", 1, true, false, false, false, false, true);

            // Only the basic and fiyat systems appear in the output.
            Assert.Equal(new[] { "basic", "fiyat" }, d.Select(x => x.SistemAdi).Distinct().OrderBy(x => x).ToArray());
            // An offset of 1 on 60 bars reads bar 58, one before the last.
            Assert.Equal(gv.C[58], Convert.ToSingle(Bul(d, "fiyat", "Kapanis")));
            // Hep yükselen kapanışlarda RSI 100'dür.
            Assert.Equal(100f, Convert.ToSingle(Bul(d, "basic", "idealRsi")));
        }
    }

    public class VeriYonetimServisiTests
    {
        [Fact]
        public void ArkaPlanDongusuHesapladiginiGetirIleVerir()
        {
            var sistem = new cxSistem();
            // Baslat starts the background loop for the IMKBH market.
            var servis = new VeriYonetimServisi(sistem);
            servis.Baslat("IMKBH");
            try
            {
                List<SistemSonDeger> d = null;
                // The loop runs on its own, so the test polls every 50 ms for up to 60 seconds
                // until Getir returns values.
                var bitis = DateTime.Now.AddSeconds(60);
                while (d == null && DateTime.Now < bitis)
                {
                    System.Threading.Thread.Sleep(50);
                    d = servis.Getir("EREGL", "A");
                }

                Assert.NotNull(d);
                // Pazarsız sembol o anki pazarın anahtarıyla okunur.
                Assert.Same(d, servis.Getir("IMKBH'EREGL", "A"));

                // A fresh GrafikServisi computes the same symbol directly. The lists are compared
                // as ordered "system_value=value" strings.
                var dogrudan = IndikatorDataServis.HesaplaDegerler(sistem, "IMKBH'EREGL", "A", new GrafikServisi(),
                    boolfiyat: true, booltrendyon: true, boolformasyon: true, boolftrend: true, boolpivot1453: true, boolbasic: true);
                Assert.Equal(dogrudan.Select(x => x.SistemAdi + "_" + x.DegerAdi + "=" + x.Deger), d.Select(x => x.SistemAdi + "_" + x.DegerAdi + "=" + x.Deger));
            }
            finally
            {
                // Durdur runs in finally so the loop does not outlive the test.
                servis.Durdur();
            }

            // After Durdur, Getir returns null for the symbol.
            Assert.Null(servis.Getir("EREGL", "A"));
        }
    }
}
