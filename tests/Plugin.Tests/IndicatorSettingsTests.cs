/*
 * Tests that the parameter forms of the TrendYon, Ftrend, formation and Pivot1453 indicators store
 * their check boxes in the user settings, that the indicators then draw by those settings, and
 * that the per-period TrendYon window shows, pages through and refreshes its lines. The
 * constructor records every setting with one of the four prefixes, and Dispose writes them back
 * and saves, so each test may change and save those keys. Each test saves a known start value,
 * changes a box on a form, disposes the form, and only then reads the file through Kayitli. Tum
 * walks the control tree so both test classes can find controls by their caption.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Windows.Forms;
using ideal.GrafikAyarlar;
using ideal.Helpers;
using ideal.Indikatorler;
using ideal.indikatorParametre;
using ideal.Models;
using ideal.Properties;
using ideal.Services;
using Xunit;

namespace ideal.Tests
{
    /// <summary>
    /// xUnit runs classes that share this collection name one after another, so no other test in
    /// the collection changes the same settings file while one of these runs.
    /// </summary>
    [Collection("Ayarlar")]
    public class IndicatorSettingsTests : IDisposable
    {
        /// <summary>
        /// Setting name to its value before the test; xUnit builds a new instance for each test, so
        /// this snapshot is taken again before every test.
        /// </summary>
        private readonly Dictionary<string, object> _onceki = new Dictionary<string, object>();

        public IndicatorSettingsTests()
        {
            // The indicator keys the tests change are put back afterwards.
            foreach (SettingsProperty p in Settings.Default.Properties)
            {
                // Only keys with these four prefixes are recorded and restored; any other setting
                // a test changes is left as the test leaves it.
                if (p.Name.StartsWith("TrendYon_") || p.Name.StartsWith("Ftrend_") || p.Name.StartsWith("Formasyon_") || p.Name.StartsWith("Pivot1453_"))
                    _onceki[p.Name] = Settings.Default[p.Name];
            }
        }

        /// <summary>
        /// Runs after each test even when an assertion failed, so the next test starts from the
        /// recorded values.
        /// </summary>
        public void Dispose()
        {
            foreach (var kv in _onceki)
                Settings.Default[kv.Key] = kv.Value;
            // Save is needed as well as the assignments, because the tests read what is on disk
            // rather than what is in memory.
            Settings.Default.Save();
        }

        // What Save wrote, read from the settings file by a new instance as the next start reads
        // it. (Settings.Default.Reload() would read the same, but it also drops the addresses that
        // other tests set in memory: they are application-scoped and never saved.)
        private static Settings Kayitli()
        {
            return new Settings();
        }

        /// <summary>
        /// Depth-first and pre-order: each control comes before its children, and the root itself
        /// is not yielded. The Label order that TrendYonPeriyotlarTests checks depends on this
        /// order.
        /// </summary>
        internal static IEnumerable<Control> Tum(Control kok)
        {
            foreach (Control c in kok.Controls)
            {
                yield return c;
                foreach (Control alt in Tum(c))
                    yield return alt;
            }
        }

        private static CheckBox Kutu(Form frm, string yazi)
        {
            // Single throws when no box or more than one box has exactly this caption, so a
            // renamed or duplicated caption fails the test here.
            return Tum(frm).OfType<CheckBox>().Single(c => c.Text == yazi);
        }

        /// <summary>
        /// Bar i opens and closes at 10+i, with the high half a point above and the low half a
        /// point below; for example, adet 3 gives closes 10, 11 and 12. BarSayisi is set to the
        /// same count.
        /// </summary>
        private static GrafikVerileri YukselenBarlar(int adet)
        {
            var gv = new GrafikVerileri();
            for (int i = 0; i < adet; i++)
            {
                gv.O.Add(10f + i);
                gv.H.Add(10.5f + i);
                gv.L.Add(9.5f + i);
                gv.C.Add(10f + i);
                gv.V.Add(1000);
            }
            gv.BarSayisi = adet;
            return gv;
        }

        [Fact]
        public void TrendYonIsaretKutusuKaydedilirVeIndikatorOkur()
        {
            // The box starts saved as false, so a true value read afterwards can only have come
            // from the form.
            Settings.Default.TrendYon_isaretAcKapa = false;
            Settings.Default.Save();

            // The form is disposed at the end of the using statement, before the file is read.
            using (var frm = new TrendYonParametreForm())
                Kutu(frm, "Yön işaretlerini Göster").Checked = true;
            var kayitli = Kayitli();
            Assert.True(kayitli.TrendYon_isaretAcKapa);

            // Rising bars stand in BOĞA for 8 bars on bar 8; the signs write that on the bar.
            var sistem = new cxSistem("TEST'TREND", "G");
            TrendYon.Ciz(sistem, YukselenBarlar(15), false);
            // The spaces around " bar=8 " keep bars such as 80 or 18 from matching.
            Assert.Contains(sistem.Cizimler, c => c.Contains("YaziEkle") && c.Contains(" bar=8 ") && c.Contains("yazi=\"BOĞA (8)\""));
        }

        [Fact]
        public void FtrendAyariAcikGrafiktekiIndikatoruYenidenEkler()
        {
            Settings.Default.Ftrend_TurkuazCizgiGoster = true;
            Settings.Default.Ftrend_GriCizgiGoster = true;
            Settings.Default.Ftrend_OverlayAcKapa = false;
            Settings.Default.Save();

            // The first chart holds ADX and the Ftrend indicator, and the second holds only ADX.
            // Only the first should get the indicator inserted again.
            var ftrend = new cxIndicator { LongName = "Welrovio_Ftrend" };
            var adx = new cxIndicator { LongName = "ADX" };
            var grafik1 = new formChart("IMKBH'EREGL", "G");
            var grafik2 = new formChart("IMKBH'THYAO", "60");
            grafik1.ChartControl.InsertIndicators(new List<cxIndicator> { adx, ftrend });
            grafik2.ChartControl.InsertIndicators(new List<cxIndicator> { new cxIndicator { LongName = "ADX" } });
            var eklenen1 = new List<cxIndicator>();
            var eklenen2 = new List<cxIndicator>();
            // The handlers are attached after the initial InsertIndicators calls, so those first
            // insertions are not recorded.
            grafik1.ChartControl.IndicatorInserted += (c, i) => eklenen1.Add(i);
            grafik2.ChartControl.IndicatorInserted += (c, i) => eklenen2.Add(i);
            try
            {
                grafik1.Show();
                grafik2.Show();
                using (var frm = new FtrendParametreForm())
                    Kutu(frm, "Turkuaz Çizgi Göster").Checked = false;
                var kayitli = Kayitli();

                Assert.False(kayitli.Ftrend_TurkuazCizgiGoster);
                var sistem = new cxSistem("TEST'TREND", "G");
                Ftrend.Ciz(sistem, YukselenBarlar(40));
                Assert.True(sistem.Cizgiler[0].ActiveBool);
                Assert.Equal("Turkuaz:", sistem.Cizgiler[2].Aciklama);
                Assert.False(sistem.Cizgiler[2].ActiveBool);
                var yeni = Assert.Single(eklenen1);
                Assert.Equal("Welrovio_Ftrend", yeni.LongName);
                // The inserted indicator is a new instance, not the one the chart held before.
                Assert.NotSame(ftrend, yeni);
                // The flattened indicator list across all frames still names the indicator only
                // once and keeps it after ADX.
                Assert.Equal(new[] { "ADX", "Welrovio_Ftrend" }, grafik1.ChartControl.Frames.SelectMany(f => f.Indicators).Select(i => i.LongName).ToArray());
                Assert.Empty(eklenen2);
            }
            finally
            {
                // Closing in finally keeps a failed assertion from leaving both chart windows
                // open.
                grafik1.Close();
                grafik2.Close();
            }
        }

        [Fact]
        public void MultiPeriyotKompozitUyumunuKapatir()
        {
            // The test starts from overlay off and ratio display on, so both saved values must be
            // flipped by the Multi Periyot box.
            Settings.Default.TrendYon_OverlayAcKapa = false;
            Settings.Default.TrendYon_OranliGosterAcKapa = true;
            Settings.Default.Save();

            using (var frm = new TrendYonParametreForm())
            {
                Kutu(frm, "Multi Periyot").Checked = true;
                // The disabled state is checked while the form is still open; the saved values are
                // checked after it is disposed.
                Assert.False(Kutu(frm, "Kompozit Uyumu Aç").Enabled);
            }
            var kayitli = Kayitli();

            Assert.True(kayitli.TrendYon_OverlayAcKapa);
            Assert.False(kayitli.TrendYon_OranliGosterAcKapa);
        }

        [Fact]
        public void FiboBilgiKapaninOranKutulariDaKapanir()
        {
            // All three are saved as on, so the false values read afterwards show that clearing
            // "Fibo Bilgi" also cleared both ratio boxes.
            Settings.Default.Formasyon_HarmonicFibosuAcKapa = true;
            Settings.Default.Formasyon_HarmonicFiboAAcKapa = true;
            Settings.Default.Formasyon_HarmonicFiboXDAcKapa = true;
            Settings.Default.Save();

            using (var frm = new FormasyonVeTrendParametreForm())
                Kutu(frm, "Fibo Bilgi").Checked = false;
            var kayitli = Kayitli();

            Assert.False(kayitli.Formasyon_HarmonicFibosuAcKapa);
            Assert.False(kayitli.Formasyon_HarmonicFiboAAcKapa);
            Assert.False(kayitli.Formasyon_HarmonicFiboXDAcKapa);
        }

        [Fact]
        public void Pivot1453OrtalamaKutusuKaydedilirVeIndikatorOkur()
        {
            // The box starts saved as false, so a true value read afterwards comes from the form.
            Settings.Default.Pivot1453_EmaAcKapa = false;
            Settings.Default.Save();

            using (var frm = new Pivot1453ParametreForm())
                Kutu(frm, "Ortalama Çizgilerini Göster").Checked = true;
            var kayitli = Kayitli();
            Assert.True(kayitli.Pivot1453_EmaAcKapa);

            var gv = YukselenBarlar(400);
            var sistem = new cxSistem("TEST'PIVOT", "G");
            Pivot1453.Ciz(sistem, gv);
            Assert.True(sistem.Cizgiler[2].ActiveBool);
            Assert.Equal(Pivot1453.Hesapla(gv).Mov360, sistem.Cizgiler[2].Deger);
        }
    }

    /// <summary>
    /// Drives the TrendYonPeriyotlar window over a data service filled for TEST'A and TEST'B,
    /// reading its lines as Label texts.
    /// </summary>
    public class TrendYonPeriyotlarTests
    {
        private static readonly string[] Periyotlar = { "1", "2", "4", "8", "15", "30", "60", "120", "240", "G", "H", "A" };

        // Bars moving adim a bar from 100.
        private static GrafikVerileri Barlar(int adet, float adim)
        {
            var gv = new GrafikVerileri();
            for (int i = 0; i < adet; i++)
            {
                // With adim 1 the closes run 100, 101, 102 and so on; with adim -1 they fall by
                // one each bar.
                float k = 100f + adim * i;
                gv.O.Add(k);
                gv.H.Add(k + 0.5f);
                gv.L.Add(k - 0.5f);
                gv.C.Add(k);
                gv.V.Add(1000);
            }
            gv.BarSayisi = adet;
            return gv;
        }

        // The data service as the background loop leaves it: every period of both symbols holds
        // the last-bar values computed from its bars. TEST'A rises everywhere except on 60 (only
        // 9 bars) and G (falling); TEST'B falls everywhere.
        private static VeriYonetimServisi Servis(cxSistem sistem)
        {
            var servis = new VeriYonetimServisi(sistem);
            foreach (string p in Periyotlar)
            {
                GrafikVerileri a = p == "G" ? Barlar(15, -1f) : p == "60" ? Barlar(9, 1f) : Barlar(15, 1f);
                servis.Setir("TEST'A", p, IndikatorDataServis.Hesapla(sistem, a, null, "TEST'A", p, 0, false, true, false, false, false, false));
                servis.Setir("TEST'B", p, IndikatorDataServis.Hesapla(sistem, Barlar(15, -1f), null, "TEST'B", p, 0, false, true, false, false, false, false));
            }
            return servis;
        }

        private static string[] Satirlar(Form frm)
        {
            // Label texts in Tum's order; the tests expect exactly one label for each of the
            // twelve periods.
            return IndicatorSettingsTests.Tum(frm).OfType<Label>().Select(l => l.Text).ToArray();
        }

        private static void Tikla(Form frm, string yazi)
        {
            // PerformClick raises the button's Click handler at once, so the window has updated by
            // the time the next line runs.
            IndicatorSettingsTests.Tum(frm).OfType<Button>().Single(b => b.Text == yazi).PerformClick();
        }

        [Fact]
        public void PeriyotBasinaTrendYonGosterilir()
        {
            var sistem = new cxSistem();
            using (var frm = new TrendYonPeriyotlar(Servis(sistem), new GrafikServisi(), "TEST", "TEST'A"))
            {
                frm.Show();
                string[] satirlar = Satirlar(frm);

                Assert.Equal(12, satirlar.Length);
                // 15 rising bars read as overbought for the last 6 bars, while the 9 rising bars
                // of period 60 stop at a plain 8-bar bull. Period codes are padded on the left to
                // three characters.
                Assert.Equal("  1 → BOĞA AŞIRI ALIŞ (6 bar)", satirlar[0]);
                Assert.Equal(" 60 → BOĞA (8 bar)", satirlar[6]);
                // TEST'A falls on G for all 15 bars.
                Assert.Equal("  G → AYI AŞIRI SATIŞ (15 bar)", satirlar[9]);
                Assert.Equal("  A → BOĞA AŞIRI ALIŞ (6 bar)", satirlar[11]);
            }
        }

        [Fact]
        public void SonrakiOncekiAramaVeGuncelle()
        {
            var sistem = new cxSistem();
            VeriYonetimServisi servis = Servis(sistem);
            using (var frm = new TrendYonPeriyotlar(servis, new GrafikServisi(), "TEST", "TEST'A"))
            {
                frm.Show();
                frm.SetSembolListesi(new List<string> { "TEST'A", "TEST'B" }, 0);

                // Paging stops at the end of the list.
                Tikla(frm, "Sonraki →");
                Tikla(frm, "Sonraki →");
                Assert.Equal("Trend Yön Detayı - TEST'B", frm.Text);
                Assert.Equal("  G → AYI AŞIRI SATIŞ (15 bar)", Satirlar(frm)[9]);

                Tikla(frm, "← Önceki");
                Assert.Equal("Trend Yön Detayı - TEST'A", frm.Text);
                Assert.Equal(" 60 → BOĞA (8 bar)", Satirlar(frm)[6]);

                // A typed code takes the window's market.
                IndicatorSettingsTests.Tum(frm).OfType<TextBox>().Single().Text = "b";
                Tikla(frm, "Getir");
                Assert.Equal("Trend Yön Detayı - TEST'B", frm.Text);

                // Güncelle reads the data service again.
                servis.Setir("TEST'B", "60", IndikatorDataServis.Hesapla(sistem, Barlar(9, 1f), null, "TEST'B", "60", 0, false, true, false, false, false, false));
                Tikla(frm, "⟳ Güncelle");
                Assert.Equal(" 60 → BOĞA (8 bar)", Satirlar(frm)[6]);
            }
        }
    }
}
