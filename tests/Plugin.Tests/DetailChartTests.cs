using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ideal.Formasyon;
using ideal.Forms;
using ideal.Helpers;
using ideal.Indikatorler;
using ideal.Models;
using Xunit;

// WinForms under Mono is not safe on several threads at once (libgdiplus font handling, the
// X11 event queues) and the settings object is not thread-safe: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ideal.Tests
{
    public class DetailChartTests
    {
        internal static SistemSonDeger D(string sistem, string ad, object deger)
        {
            return new SistemSonDeger { SistemAdi = sistem, DegerAdi = ad, Deger = deger };
        }

        // A bull inverse head and shoulders as the indicators report it: zigzag code A2111AA,
        // X ratio 60 (44..99) and A ratio 150 (101..362), plus the values the score reads.
        internal static List<SistemSonDeger> BogaTobo(object aOrani)
        {
            return new List<SistemSonDeger>
            {
                D("formasyon", "FormasyonTrendi", "BOĞA"),
                D("formasyon", "Zigzag5No", "3211112"),
                D("formasyon", "FormasyonOnayaUzaklik%", "-3"),
                D("fibonacci", "BoğaT3D3(T2)Fibo-X", 60f),
                D("fibonacci", "BoğaD3T2(D2)Fibo-A", aOrani),
                D("ftrend", "GriNoktaFiyataUzaklik%", -6f),
                D("ftrend", "GriNoktaFiyatDurum", "Yukarı Kırdı"),
                D("ftrend", "GriNoktaEgim", "Yatay"),
                D("ZigZag", "Hedef1Kalan%", 25f),
                D("trendyon", "TrendYonNedir", "BOĞA"),
                D("trendyon", "Cizgi", 10f)
            };
        }

        [Fact]
        public void KuralMotoru_BogaToboyuPuanlar()
        {
            FormasyonKuralSonuc sonuc = FormasyonKuralMotoru.Degerlendir(BogaTobo("150"));

            Assert.True(sonuc.Uygun);
            Assert.Equal(FormasyonTipi.TOBO, sonuc.Tip);
            Assert.Equal("TOBO", sonuc.FormasyonAdi);
            Assert.Equal("BOĞA", sonuc.Yonu);
            // Weighted items: RSI 5×1, confirmation 45×.85, gray point 15×.6, target 10×.85,
            // gray state 10×1, slope 2.5×.5, TrendYon 5×1, its line 5×1 = 82 of 97.5 → 84.
            Assert.Equal(84, sonuc.IcGucPuani);
        }

        [Fact]
        public void KuralMotoru_AralikDisiOranEslesmez()
        {
            // The A ratio just under the TOBO floor of 101, and no other rule's values present.
            Assert.Null(FormasyonKuralMotoru.Degerlendir(BogaTobo(100.5f)));
        }

        // A bear quasimodo (code A1122AA, B ratio 150) with a positive RSI divergence two bars
        // back, which counts against a bear formation.
        internal static List<SistemSonDeger> AyiQm()
        {
            return new List<SistemSonDeger>
            {
                D("formasyon", "FormasyonTrendi", "AYI"),
                D("formasyon", "Zigzag5No", "3112212"),
                D("formasyon", "FormasyonOnayaUzaklik%", 4f),
                D("fibonacci", "AyıD2T2(D1)Fibo-B", 150f),
                D("RSI", "RSIUyumsuzluk", "RSI-KPU"),
                D("RSI", "RSIUyumsuzlukBarNo", 2),
                D("ftrend", "GriNoktaFiyataUzaklik%", 12f),
                D("ftrend", "GriNoktaFiyatDurum", "Altında"),
                D("ftrend", "GriNoktaEgim", "Düşen"),
                D("ZigZag", "Hedef1Kalan%", -2f),
                D("trendyon", "TrendYonNedir", "AYI"),
                D("trendyon", "Cizgi", 90f)
            };
        }

        [Fact]
        public void KuralMotoru_AyiQmRsiUyumsuzluguPuaniDusurur()
        {
            FormasyonKuralSonuc sonuc = FormasyonKuralMotoru.Degerlendir(AyiQm());

            Assert.Equal(FormasyonTipi.Qm, sonuc.Tip);
            Assert.Equal("AYI", sonuc.Yonu);
            // 5×-.4 + 45×.85 + 15×.15 + 10×.6 + 10×.65 + 2.5×.15 + 5×1 + 5×1 = 61.375 of 97.5 → 63.
            Assert.Equal(63, sonuc.IcGucPuani);
        }

        private static ListViewItem Satir(string sembol, string fark)
        {
            var item = new ListViewItem(sembol);
            item.SubItems.Add(fark);
            return item;
        }

        [Fact]
        public void Kiyaslama_FarkSutunuSayisalSiralanir()
        {
            var satirlar = new[] { Satir("A", (9f).ToString("F2")), Satir("B", (12.5f).ToString("F2")), Satir("C", (-3f).ToString("F2")) };

            var artan = satirlar.ToList();
            artan.Sort((x, y) => new ListViewItemComparer(1, true).Compare(x, y));
            Assert.Equal(new[] { "C", "A", "B" }, artan.Select(s => s.Text));

            // A second click on the column turns the order round: the most lagging share first.
            var azalan = satirlar.ToList();
            azalan.Sort((x, y) => new ListViewItemComparer(1, false).Compare(x, y));
            Assert.Equal(new[] { "B", "A", "C" }, azalan.Select(s => s.Text));
        }
    }

    /// <summary>
    /// The detail window as the menu opens it, with the Binance addresses on the replacement
    /// server: its loading runs through the licence check (placeholder bars), the reachability
    /// check asks the spot address.
    /// </summary>
    [Collection("Binance")]
    public class DetailChartPencereTests
    {
        private static void Bekle(Func<bool> kosul)
        {
            var sure = Stopwatch.StartNew();
            while (!kosul() && sure.ElapsedMilliseconds < 15000)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(kosul());
        }

        // Closes in straight lines between the given points; high and low one unit around them.
        private static GrafikVerileri Cizgisel(params (int Bar, float Fiyat)[] noktalar)
        {
            var gv = new GrafikVerileri();
            for (int k = 1; k < noktalar.Length; k++)
                for (int i = k == 1 ? noktalar[0].Bar : noktalar[k - 1].Bar + 1; i <= noktalar[k].Bar; i++)
                {
                    float c = noktalar[k - 1].Fiyat + (noktalar[k].Fiyat - noktalar[k - 1].Fiyat) * (i - noktalar[k - 1].Bar) / (noktalar[k].Bar - noktalar[k - 1].Bar);
                    gv.O.Add(c);
                    gv.H.Add(c + 1f);
                    gv.L.Add(c - 1f);
                    gv.C.Add(c);
                    gv.V.Add(1000f);
                }
            gv.BarSayisi = gv.C.Count;
            return gv;
        }

        private static object Alan(object nesne, string ad)
        {
            return nesne.GetType().GetField(ad, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(nesne);
        }

        // The value label of the info row with the given key, anywhere in the info panel.
        private static string Deger(Control kok, string anahtar)
        {
            foreach (Control c in kok.Controls)
            {
                if (c is FlowLayoutPanel p && (p.Tag as string) == anahtar)
                    return p.Controls.OfType<Label>().Last().Text;
                string icte = Deger(c, anahtar);
                if (icte != null)
                    return icte;
            }
            return null;
        }

        [Fact]
        public void DetayFormu_YapilmisBarlardanBilgiPanelleriVeGrafik()
        {
            // 400 bars swinging between 100 and 140 with a last leg up, enough for the 360-bar
            // averages of Pivot1453 and the 115-bar ATR of Ftrend.
            var gv = Cizgisel((0, 100), (60, 140), (120, 105), (180, 150), (240, 110), (300, 160), (360, 120), (399, 170));
            var sistem = new cxSistem("IMKBH'EREGL", "G");
            FpivotVerileri fpivot = gv.GetFormasyon(sistem);
            FtrendVerileri ftrend = gv.GetFtrend(sistem);
            Pivot1453Verileri pivot = gv.GetPivot1453(sistem);
            TrendYonVerileriDetay trendYon = gv.GetTrendYon(sistem);

            using (var form = new DetayForm("IMKBH", "IMKBH'EREGL", "G"))
            {
                // The licence check guards the form's own data loading; the computing code that
                // fills the panels from given series is called directly.
                typeof(DetayForm).GetMethod("LoadSonBarBilgileri", BindingFlags.NonPublic | BindingFlags.Instance, null,
                        new[] { typeof(GrafikVerileri), typeof(FpivotVerileri), typeof(FtrendVerileri), typeof(Pivot1453Verileri), typeof(TrendYonVerileriDetay), typeof(string) }, null)
                    .Invoke(form, new object[] { gv, fpivot, ftrend, pivot, trendYon, "IMKBH'EREGL" });

                var bilgiler = (FlowLayoutPanel)Alan(form, "pnlBilgiler");
                Assert.Equal(170f.ToString("F2"), Deger(bilgiler, "Kapanis"));
                Assert.Equal(171f.ToString("F2"), Deger(bilgiler, "Yuksek"));
                Assert.Equal(fpivot.FormasyonTrendi.Last(), Deger(bilgiler, "FormasyonTrendi"));
                Assert.Contains("Değeri: " + ftrend.GriCizgi[399].ToString("F2"), Deger(bilgiler, "Gri Çizgi"));
                Assert.Equal(pivot.SonBarBilgileri.Last().Durum, Deger(bilgiler, "Durum"));
                Assert.Equal(trendYon.trendyonnedir[399], Deger(bilgiler, "Yönü"));
                Assert.Equal(trendYon.sayac[399].ToString(), Deger(bilgiler, "Yön BarSayisi"));
                Assert.Contains("→ Pivot1453 Bilgileri", bilgiler.Controls.OfType<FlowLayoutPanel>().Select(p => p.Controls[0].Text));

                // The chart starts at the third-last dip or top, whichever is earlier.
                int baslangic = Math.Min(fpivot.DipBarlar[fpivot.DipBarlar.Count - 3], fpivot.TepeBarlar[fpivot.TepeBarlar.Count - 3]);
                var grafik = (CandleChartControl)Alan(form, "_chart");
                var ohlc = (List<(float Open, float High, float Low, float Close)>)Alan(grafik, "_ohlcData");
                Assert.Equal(400 - baslangic, ohlc.Count);
                Assert.Equal(gv.C[baslangic], ohlc[0].Close);
                Assert.Contains(grafik.ZigzagEtiketler, e => e.Label == "D1-C" || e.Label == "T1-C");
                Assert.Equal(CandleChartControl.ChartViewMode.Formasyon, grafik.ActiveMode);

                // A bull formation's targets: lines from the last dip's low to the two mobility
                // averages above it.
                Assert.Equal("BOĞA", fpivot.FormasyonTrendi.Last());
                int sonDip = fpivot.DipBarlar.Last();
                float dipFiyat = gv.L[sonDip];
                Assert.All(grafik.TrendCizgiler, t => Assert.Equal((sonDip - baslangic, dipFiyat), (t.StartBar, t.StartPrice)));
                Assert.Equal(new[] { dipFiyat * (1f + fpivot.HareketlilikOrtalamasi.Last() / 100f), dipFiyat * (1f + fpivot.HareketlilikOrtalamasi2.Last() / 100f) },
                    grafik.TrendCizgiler.Select(t => t.EndPrice));
            }
        }

        [Fact]
        public void Kiyaslama_EndeksinSektorHisseleriniListeler()
        {
            using (var form = new KiyaslamaForm())
            {
                form.Show();
                var cmb = (ComboBox)Alan(form, "cmbEndeks");
                cmb.SelectedItem = "IMKBX'XMANA";
                ((Button)Alan(form, "btnHesapla")).PerformClick();

                // EREGL is the sample data's only share in the metal sector (S_00070).
                var liste = (ListView)Alan(form, "lstSonuc");
                ListViewItem satir = Assert.Single(liste.Items.Cast<ListViewItem>());
                Assert.Equal("EREGL", satir.Text);
                Assert.StartsWith("IMKBH'EREGL | Fark=", satir.SubItems[2].Text);
            }
        }

        private static void Olay(Control kontrol, string yontem)
        {
            kontrol.GetType().GetMethod(yontem, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(kontrol, new object[] { EventArgs.Empty });
        }

        [Fact]
        public void FormasyonHeatMap_KartlarSkorVeYoneGoreSuzulurKartDetayAcar()
        {
            // The panel reads the shared data service's values first; these are what the
            // indicators would have stored for the market's three shares on the daily period.
            var servis = new ideal.Services.VeriYonetimServisi(new cxSistem());
            servis.Setir("IMKBH'EREGL", "G", DetailChartTests.BogaTobo(150f));
            servis.Setir("IMKBH'THYAO", "G", DetailChartTests.AyiQm());
            servis.Setir("IMKBH'ASELS", "G", DetailChartTests.BogaTobo(100.5f));

            // The panel awaits its scan on the UI thread's context, as in the host's window.
            var oncekiBaglam = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                using (var form = new FormasyonHeatMapForm(new cxSistem(), servis, "IMKBH"))
                {
                    form.Show();
                    var panel = (FormasyonPanel)Alan(form, "_panel");
                    var durum = (Label)Alan(panel, "_lblDurum");
                    Bekle(() => durum.Text == "2 kart");

                    Func<List<string>> gorunen = () => ((List<FormasyonKartVeri>)Alan(panel, "_rowsModel")).Select(k => k.Sembol + " " + k.IcGucPuani).ToList();
                    Assert.Equal(new[] { "EREGL 84", "THYAO 63" }, gorunen());

                    ((Button)Alan(panel, "_btnYonAyi")).PerformClick();
                    Assert.Equal(new[] { "THYAO 63" }, gorunen());

                    ((Button)Alan(panel, "_btnYonHepsi")).PerformClick();
                    var minSkor = (TrackBar)Alan(panel, "_trkMinSkor");
                    minSkor.Value = 84;
                    Olay(minSkor, "OnScroll");
                    Assert.Equal(new[] { "EREGL 84" }, gorunen());

                    // In the heat map a tile opens the detail window on its symbol and period.
                    ((Button)Alan(panel, "_btnHeatMap")).PerformClick();
                    var tile = ((Control)Alan(panel, "_heatMap")).Controls.Cast<Control>().First(c => c.Visible);
                    Olay(tile, "OnClick");
                    var detay = Application.OpenForms.OfType<DetayForm>().Single();
                    try
                    {
                        Bekle(() => detay.Text.StartsWith("Sembol Detay Penceresi"));
                        Assert.Equal("Sembol Detay Penceresi - IMKBH'EREGL (EREĞLİ DEMİR ÇELİK) [G] | Formasyon", detay.Text);
                    }
                    finally
                    {
                        detay.Close();
                    }
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(oncekiBaglam);
            }
        }

        private static List<SistemSonDeger> PivotDegerleri(string kirilim, float oncekiGun)
        {
            return new List<SistemSonDeger>
            {
                DetailChartTests.D("pivot1453", "AraVeAnaSeviyeOncekiBarKıranlar", kirilim),
                DetailChartTests.D("pivot1453", "AraSeviyeAltUzaklik%", 2.5f.ToString()),
                DetailChartTests.D("pivot1453", "AraSeviyeUstUzaklik%", 4.25f.ToString()),
                DetailChartTests.D("fiyat", "YuzdeGun", 1.5f.ToString()),
                DetailChartTests.D("fiyat", "YuzdeGunOnceki", oncekiGun.ToString())
            };
        }

        [Fact]
        public void Pivot1453Paneli_AraSeviyeyiDunKiranlariListeler()
        {
            var servis = new ideal.Services.VeriYonetimServisi(new cxSistem());
            servis.Setir("IMKBH'EREGL", "G", PivotDegerleri("AraSeviye Yukarı Kırdı", 2.9f));
            // A move of more than 3% the day before, and a break downwards, are left out.
            servis.Setir("IMKBH'THYAO", "G", PivotDegerleri("AraSeviye Yukarı Kırdı", -3.5f));
            servis.Setir("IMKBH'ASELS", "G", PivotDegerleri("AraSeviye Aşağı Kırdı", 1f));

            using (var form = new Form())
            {
                var panel = new ideal.Views.Dashboard.Pivot1453Panel(new cxSistem());
                form.Controls.Add(panel);
                form.Show();
                panel.Yukle(servis, new List<string> { "IMKBH'EREGL", "IMKBH'THYAO", "IMKBH'ASELS" });

                var alt = (Label)Alan(panel, "_lblAlt");
                Bekle(() => alt.Text.Contains("Güncellendi"));
                var satir = Assert.Single(((DataGridView)Alan(panel, "_grid")).Rows.Cast<DataGridViewRow>());
                Assert.Equal(new[] { "IMKBH'EREGL", "G", 1.5f.ToString("0.00") + "%", 2.5f.ToString("0.00") + "%", 4.25f.ToString("0.00") + "%" },
                    new[] { 0, 1, 3, 4, 5 }.Select(i => satir.Cells[i].Value.ToString()));
            }
        }

        [Fact]
        public void DetayGrafik_AcilirYuklerVeSonrakiSembole_Gecer()
        {
            using (var form = new DetayForm("IMKBH", "IMKBH'EREGL", "G", "Orjinal"))
            {
                form.Show();

                var binance = (Button)Alan(form, "_btnSembolPozitif");
                Bekle(() => binance.Visible && form.Text.StartsWith("Sembol Detay Penceresi") && !(bool)Alan(form, "_isRefreshing"));
                Assert.Equal(Color.Green, binance.BackColor);
                Assert.Equal("Sembol Detay Penceresi - IMKBH'EREGL (EREĞLİ DEMİR ÇELİK) [G]", form.Text);

                ((Button)Alan(form, "btnNext")).PerformClick();
                Bekle(() => form.Text.Contains("IMKBH'THYAO"));
                Assert.Equal("Sembol Detay Penceresi - IMKBH'THYAO (TÜRK HAVA YOLLARI) [G]", form.Text);
            }
        }

        [Fact]
        public void DetayGrafik_MarketKutusuEmtiaSecinceIlkSembolunuAcar()
        {
            using (var form = new DetayForm("IMKBH", "IMKBH'EREGL", "G", "Orjinal"))
            {
                form.Show();
                Bekle(() => form.Text.Contains("IMKBH'EREGL") && !(bool)Alan(form, "_isRefreshing"));

                var market = (ComboBox)form.GetType().GetMethod("GetCmbMarket", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
                market.SelectedItem = "EMTİA";

                var baslik = (Label)Alan(form, "_lblSembolPeriyot");
                Bekle(() => baslik.Text.StartsWith("XAUUSD   " + 2900.82f.ToString() + "  (G)"));
                Assert.Equal("Sembol Detay Penceresi - KIYM'XAUUSD (ALTIN ONS / ABD DOLARI) [G]", form.Text);

                // The search box now suggests the new market's symbols.
                var oneriler = market.Parent.Controls.OfType<TextBox>().Single().AutoCompleteCustomSource.Cast<string>().ToList();
                Assert.Contains("XAUUSD", oneriler);
                Assert.DoesNotContain("EREGL", oneriler);
            }
        }
    }
}
