/*
 * Calls the plug-in's entry methods on User3 and checks what they leave behind: drawings recorded
 * on a cxSistem, symbol dictionary entries, message box texts, a chart label with a context menu,
 * and the windows that menu opens. The window tests run inside MainWindowTests.Arayuzde and open a
 * formChart through GrafikAc. They reach the label's menu by reading its click handler through
 * reflection in Menu, and pick items by '>'-separated text paths in Oge. Their finally blocks
 * dispose the chart and opened windows and stop the data service. KutulariKapatarak lets calls
 * that show modal dialogs return by closing the matching forms from a timer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ideal.Formasyon;
using ideal.Forms;
using ideal.GrafikAyarlar;
using ideal.Helpers;
using ideal.indikatorParametre;
using ideal.Robot;
using ideal.TradeWorkspace;
using ideal.Views;
using Xunit;

namespace ideal.Tests
{
    /// <summary>
    /// The host's entries into the plug-in, called on User3 as the host calls them, on the
    /// stand-in's data with no user (so the licence check refuses at once and the chart entries
    /// draw the placeholder bars, as for any unlicensed user).
    /// </summary>
    [Collection("Ana pencere")]
    public class StartTests
    {
        /// <summary>
        /// Taking the fixture makes xUnit create it for the "Ana pencere" collection before these
        /// tests run; the body keeps no reference to it.
        /// </summary>
        public StartTests(AnaPencereFixture fixture)
        {
        }

        /// <summary>Runs the call and closes each message box or modal window it opens, returning their texts.</summary>
        private static List<string> KutulariKapatarak(Action cagri, Func<Form, bool> kutuMu)
        {
            var yazilar = new List<string>();
            // A WinForms Timer ticks through the UI message loop, so it keeps firing every 50 ms
            // while a modal dialog's own loop runs inside cagri.
            var kapatici = new Timer { Interval = 50 };
            kapatici.Tick += (s, e) =>
            {
                // The matches are copied with ToList first, because closing a form removes it from
                // Application.OpenForms while the loop would still be enumerating it.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(kutuMu).ToList())
                {
                    // Mono's message box draws its text from a field of its own.
                    yazilar.Add(f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(f) as string ?? f.Text);
                    // Closing the modal form ends its message loop, so the call that opened it can
                    // continue and cagri can return.
                    f.Close();
                }
            };
            kapatici.Start();
            // The finally block stops and disposes the timer even if cagri throws, so it cannot
            // keep closing forms in later tests.
            try { cagri(); }
            finally { kapatici.Stop(); kapatici.Dispose(); }
            // Texts come in the order the forms were closed; an empty list means no matching form
            // was seen while cagri ran.
            return yazilar;
        }

        /// <summary>
        /// Matches on the type name only, so any form type whose name contains "MessageBox" counts
        /// as a box.
        /// </summary>
        private static bool MesajKutusu(Form f) => f.GetType().Name.Contains("MessageBox");

        private static formChart GrafikAc(User3 user3)
        {
            var grafik = new formChart("IMKBH'EREGL", "G");
            grafik.Show();
            // Called after Show; the label this adds is later found in grafik.Controls by
            // Etiketler.
            user3.ChartTopButtonsEkle(new cxSistem("IMKBH'EREGL", "G"));
            return grafik;
        }

        /// <summary>Stops the data service and disposes the chart and the windows of the given type.</summary>
        private static void Topla(formChart grafik, Type pencere)
        {
            VeriYonetimProvider.Stop();
            // The comparison is on the exact type, so subclasses of pencere are left open; ToList
            // copies the matches before disposing changes OpenForms.
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.GetType() == pencere).ToList())
                f.Dispose();
            grafik.Dispose();
        }

        /// <summary>
        /// A label with a null Tag gives null here and is excluded, so only labels tagged with
        /// exactly this text are returned.
        /// </summary>
        private static List<Label> Etiketler(formChart grafik) =>
            grafik.Controls.OfType<Label>().Where(l => l.Tag?.ToString() == "WELROVIO_Welrovio_App").ToList();

        /// <summary>The label's menu, as its click handler holds it.</summary>
        private static ContextMenuStrip Menu(Label etiket)
        {
            // The static key for the Click event is looked up under two field names; if neither
            // exists, the second GetValue call throws NullReferenceException.
            object anahtar = typeof(Control).GetField("EventClick", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null)
                ?? typeof(Control).GetField("ClickEvent", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            // Component.Events is not public, so the handler list is read through reflection and
            // indexed by that key.
            var olaylar = (EventHandlerList)typeof(Component).GetProperty("Events", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(etiket);
            // Target is the object the handler lambda was built on; the next line needs it to have
            // exactly one public ContextMenuStrip field, or Single throws.
            object kapanis = olaylar[anahtar].Target;
            return (ContextMenuStrip)kapanis.GetType().GetFields().Single(f => f.FieldType == typeof(ContextMenuStrip)).GetValue(kapanis);
        }

        private static ToolStripItem Oge(ContextMenuStrip menu, string yol)
        {
            // For "TrendYon>Ayar" the parts are "TrendYon" and "Ayar": the top-level item is found
            // first, then "Ayar" among its drop-down items; a third part would be ignored.
            string[] parca = yol.Split('>');
            // Single throws when no item, or more than one, has that text, so menu text changes
            // fail here.
            ToolStripItem oge = menu.Items.Cast<ToolStripItem>().Single(i => i.Text == parca[0]);
            if (parca.Length > 1)
                oge = ((ToolStripMenuItem)oge).DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == parca[1]);
            return oge;
        }

        [Theory]
        [InlineData("trendyonciz")]
        [InlineData("trendyonciztekperiyot")]
        [InlineData("ftrendciz")]
        [InlineData("pivot1453ciz")]
        public void GrafikGirisiCubuklardanCizer(string giris)
        {
            var sistem = new cxSistem("IMKBH'EREGL", "G");

            // GetMethod returns null for an unknown name, and exceptions thrown by the entry reach
            // the test wrapped in TargetInvocationException.
            typeof(User3).GetMethod(giris).Invoke(new User3(), new object[] { sistem });

            // Passes when at least one recorded drawing starts with "CIZIM", whatever the other
            // entries hold.
            Assert.Contains(sistem.Cizimler, c => c.StartsWith("CIZIM"));
        }

        [Fact]
        public void FormasyonGirisiYerTutucuCubuklardaTepeDipBulmazVeCizmez()
        {
            // Unlicensed, the entry gets the placeholder bars, whose flat highs and lows hold no
            // top or bottom, so nothing is drawn.
            var sistem = new cxSistem("IMKBH'EREGL", "G");

            new User3().formasyonvetrendlerciz(sistem);

            Assert.Empty(sistem.Cizimler);
        }

        [Fact]
        public void SemboltaniTestSembolleriniTanimlar()
        {
            new User3().semboltani(new cxSistem("IMKBH'EREGL", "G"));

            // cxBasic.Dictionary is reached through the type, so the entry semboltani adds can be
            // read after the call returns.
            Assert.Equal("future TESTY3", cxBasic.Dictionary["CRP'TESTY3_FBNC"].Description);
        }

        [Fact]
        public void DerinlikOkuKademeleriYaDaMesajiGosterir()
        {
            MainWindowTests.Arayuzde(() =>
            {
                var user3 = new User3();
                // Assert.Single below requires exactly one box per call: the known symbol shows
                // its depth levels, the unknown one a not-found message.
                var kademeler = KutulariKapatarak(() => user3.DerinlikOku("IMKBH'EREGL"), MesajKutusu);
                var bilinmeyen = KutulariKapatarak(() => user3.DerinlikOku("IMKBH'YOK"), MesajKutusu);

                Assert.Contains("Bid 1 | Fiyat:", Assert.Single(kademeler));
                Assert.Contains("Derinlik bulunamadı: IMKBH'YOK", Assert.Single(bilinmeyen));
            });
        }

        [Fact]
        public void EtiketBirKezEklenirMenuIndikatorEklerKapatKaldirir()
        {
            MainWindowTests.Arayuzde(() =>
            {
                var user3 = new User3();
                var grafik = GrafikAc(user3);
                try
                {
                    // GrafikAc already added the label once; this second call must not add
                    // another, which Assert.Single checks.
                    user3.ChartTopButtonsEkle(new cxSistem("IMKBH'EREGL", "G"));
                    var menu = Menu(Assert.Single(Etiketler(grafik)));

                    Oge(menu, "Pivot1453>Ekle").PerformClick();
                    Oge(menu, "TrendYon>Multi Periyotlu Ekle").PerformClick();
                    // Indicators are gathered across all frames in order and compared by LongName,
                    // so both presence and click order are checked.
                    Assert.Equal(new[] { "Welrovio_Pivot1453", "Welrovio_TrendYon" },
                        grafik.ChartControl.Frames.SelectMany(f => f.Indicators).Select(i => i.LongName).ToArray());

                    Oge(menu, "❌ Kapat").PerformClick();
                    Assert.Empty(Etiketler(grafik));
                }
                finally
                {
                    grafik.Dispose();
                }
            });
        }

        [Theory]
        [InlineData("🤖 Robot (testSürüm)", typeof(RobotCenterForm), false)]
        [InlineData("🔍 Süper Tarama", typeof(SuperTaramaForm), true)]
        [InlineData("🗂 Binance Veri Yönetimi", typeof(BinanceVeriYonetimForm), false)]
        [InlineData("⚡ Trade Workspace", typeof(TradeWorkspaceForm), false)]
        [InlineData("📌 Takip Listem", typeof(TakipForm), true)]
        [InlineData("🧩 Formasyon HeatMap", typeof(FormasyonHeatMapForm), true)]
        [InlineData("☰ Ana Menu", typeof(AnaForm), true)]
        public void MenuPenceresiAcilirIkinciTiklamaAyniPencereyiOneGetirir(string oge, Type pencere, bool veriServisiyle)
        {
            MainWindowTests.Arayuzde(() =>
            {
                var user3 = new User3();
                var grafik = GrafikAc(user3);
                try
                {
                    var menu = Menu(Etiketler(grafik).Single());
                    Oge(menu, oge).PerformClick();
                    // !IsDisposed keeps windows closed by earlier tests, but still listed, out of
                    // the count; exactly one live window of the type is required.
                    var acilan = Application.OpenForms.Cast<Form>().Single(f => f.GetType() == pencere && !f.IsDisposed);
                    // The data service instance is captured while the window is open, to compare
                    // it with the one returned after closing.
                    var veri = VeriYonetimProvider.GetOrCreate(null, "IMKBH");

                    Oge(menu, oge).PerformClick();
                    // The second click must bring back the same instance instead of creating a
                    // second window.
                    Assert.Same(acilan, Application.OpenForms.Cast<Form>().Single(f => f.GetType() == pencere && !f.IsDisposed));

                    // The data service stops once the last window that uses it has closed.
                    acilan.Close();
                    // Only for windows that use the data service, GetOrCreate after closing must
                    // return a new instance, which shows the old one was stopped.
                    if (veriServisiyle)
                        Assert.NotSame(veri, VeriYonetimProvider.GetOrCreate(null, "IMKBH"));
                }
                finally
                {
                    Topla(grafik, pencere);
                }
            });
        }

        [Theory]
        [InlineData("TrendYon>Ayar", typeof(TrendYonParametreForm))]
        [InlineData("Pivot1453>Ayar", typeof(Pivot1453ParametreForm))]
        [InlineData("Ftrend>Ayar", typeof(FtrendParametreForm))]
        [InlineData("FormasyonVeTrend>Ayar", typeof(FormasyonVeTrendParametreForm))]
        [InlineData("TrendYon>Detay (Periyotlar)", typeof(TrendYonPeriyotlar))]
        [InlineData("📊 Detay Grafik", typeof(DetayForm))]
        public void MenuAyarVeDetayPencereleriniAcar(string oge, Type pencere)
        {
            MainWindowTests.Arayuzde(() =>
            {
                var user3 = new User3();
                var grafik = GrafikAc(user3);
                try
                {
                    // The click may open the window modally, in which case it is closed here and
                    // its text is returned, or modelessly.
                    var acilanlar = KutulariKapatarak(() => Oge(Menu(Etiketler(grafik).Single()), oge).PerformClick(), f => f.GetType() == pencere);
                    // If no modal window was closed, exactly one live window of the type must
                    // still be open.
                    if (acilanlar.Count == 0)
                        Assert.Single(Application.OpenForms.Cast<Form>(), f => f.GetType() == pencere && !f.IsDisposed);
                }
                finally
                {
                    Topla(grafik, pencere);
                }
            });
        }

        [Theory]
        [InlineData("WELROVIOAPP")]
        [InlineData("WELROVIOAPPesk")]
        [InlineData("IdealHost.OpenForm")]
        public void GirisAnaPencereyiAcar(string giris)
        {
            MainWindowTests.Arayuzde(() =>
            {
                var sistem = new cxSistem("IMKBH'EREGL", "G");
                try
                {
                    // IdealHost.OpenForm is called directly; the other two names are entry methods
                    // on User3 invoked through reflection.
                    if (giris == "IdealHost.OpenForm")
                        IdealHost.OpenForm(sistem);
                    else
                        typeof(User3).GetMethod(giris).Invoke(new User3(), new object[] { sistem });

                    var ana = Assert.Single(Application.OpenForms.OfType<AnaForm>(), f => !f.IsDisposed);
                    // Bekle is given a condition rather than a single check, so the test waits for
                    // the title to show the unlicensed text.
                    MainWindowTests.Bekle(() => ana.Text.Contains("Lisansız"));
                }
                finally
                {
                    VeriYonetimProvider.Stop();
                    foreach (var f in Application.OpenForms.OfType<AnaForm>().ToList())
                        f.Dispose();
                    // Giris.Reference is reset through the type so the reference set by the entry
                    // does not carry into later tests.
                    Giris.Reference = null;
                }
            });
        }
    }
}
