/*
 * Tests of the main window and the views it hosts: the scan form, the watch-list table, the
 * pattern-of-the-day panel, the main form's title, markets tab and user check, the announcement
 * and link panels, and the buttons that complete data. AnaPencereFixture is created once for the
 * collection. It copies the data folder to a temporary folder, writes a settings file with an
 * empty user, points the data environment variable at the copy and collects message-loop
 * exceptions. Every test body runs through Arayuzde under a queue-based synchronization context,
 * and Bekle pumps Windows Forms messages and that queue until a condition holds. Views are then
 * inspected by walking their controls, and private fields and handlers are reached through
 * reflection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ideal.Domain;
using ideal.Models;
using ideal.Servers;
using ideal.Services;
using ideal.Views;
using ideal.Views.Dashboard;
using Newtonsoft.Json;
using Xunit;

namespace ideal.Tests
{
    /// <summary>
    /// The main window's tests run alone: they point the stand-in at a copy of its data folder
    /// whose settings name no user, so nothing asks the licensing address (an empty user is
    /// refused at once and the plug-in gets its placeholder bars), and they share the watch list
    /// and the WELROVIO folder.
    /// </summary>
    public sealed class AnaPencereFixture : IDisposable
    {
        /// <summary>
        /// Temporary copy of the data folder; the GUID in its name keeps it apart from other runs
        /// and from the folders other test classes copy.
        /// </summary>
        public string Klasor { get; }
        /// <summary>
        /// The variable's value before the fixture changed it, which may be null; Dispose puts it
        /// back.
        /// </summary>
        private readonly string _onceki;

        /// <summary>
        /// Exceptions of the message loop: without a handler Mono would close every window.
        /// </summary>
        public static readonly List<Exception> ArayuzHatalari = new List<Exception>();
        /// <summary>
        /// Every unhandled exception raised on the message loop is added here, and Bekle throws the
        /// collected list on its next pass.
        /// </summary>
        private static void HataYakala(object s, ThreadExceptionEventArgs e) => ArayuzHatalari.Add(e.Exception);

        public AnaPencereFixture()
        {
            string kaynak = HostData.Klasor;
            Klasor = Path.Combine(Path.GetTempPath(), "ideal_anapencere_" + Guid.NewGuid().ToString("N"));
            foreach (string dosya in Directory.GetFiles(kaynak, "*", SearchOption.AllDirectories))
            {
                // Turns a source path into the same relative path under the copy: with source /d,
                // the file /d/bars/x.csv becomes bars/x.csv under Klasor.
                string hedef = Path.Combine(Klasor, dosya.Substring(kaynak.Length).TrimStart(Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(hedef));
                File.Copy(dosya, hedef);
            }
            // Written before the environment variable points at the copy, so the first read of the
            // copy already sees an empty user.
            KullaniciYaz("");

            _onceki = Environment.GetEnvironmentVariable(HostData.OrtamDegiskeni);
            Environment.SetEnvironmentVariable(HostData.OrtamDegiskeni, Klasor);
            Application.ThreadException += HataYakala;
        }

        public void KullaniciYaz(string kullanici)
        {
            // Overwrites the whole settings file, putting the given name between the quotes as it
            // is and leaving an empty account list.
            File.WriteAllText(Path.Combine(Klasor, "settings.json"), "{\"MyUserName\":\"" + kullanici + "\",\"Accounts\":[]}");
        }

        public void Dispose()
        {
            // The data loop is stopped before the environment variable is restored and the folder
            // is deleted.
            VeriYonetimProvider.Stop();
            Application.ThreadException -= HataYakala;
            Environment.SetEnvironmentVariable(HostData.OrtamDegiskeni, _onceki);
            // Errors from deleting the folder are ignored, so Dispose always finishes.
            try { Directory.Delete(Klasor, true); } catch { }
        }
    }

    /// <summary>
    /// xUnit does not run this collection in parallel with any other collection, and it creates the
    /// fixture once before the first test of the collection and disposes it after the last.
    /// </summary>
    [CollectionDefinition("Ana pencere", DisableParallelization = true)]
    public class AnaPencereKoleksiyonu : ICollectionFixture<AnaPencereFixture>
    {
    }

    [Collection("Ana pencere")]
    public class MainWindowTests
    {
        private readonly AnaPencereFixture _fixture;

        /// <summary>
        /// The UI thread's context of the host: the windows' awaits continue on the test thread,
        /// run by Bekle. (Mono's WindowsFormsSynchronizationContext posts to the thread that first
        /// made one, which may be another test's, and each new control installs one unless
        /// AutoInstall is off.)
        /// </summary>
        private sealed class ArayuzBaglami : SynchronizationContext
        {
            /// <summary>
            /// Callbacks and their state in the order they were posted; a concurrent queue, so Post
            /// may be called from any thread while Calistir empties it on the test thread.
            /// </summary>
            private readonly ConcurrentQueue<KeyValuePair<SendOrPostCallback, object>> _kuyruk = new ConcurrentQueue<KeyValuePair<SendOrPostCallback, object>>();

            /// <summary>
            /// Posting only queues the callback; nothing runs until Bekle calls Calistir. Send is
            /// not overridden and keeps the base behaviour of running the callback at once on the
            /// calling thread.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) => _kuyruk.Enqueue(new KeyValuePair<SendOrPostCallback, object>(d, state));

            /// <summary>
            /// Returning the same instance means any copy taken by awaiting code posts into this
            /// one queue.
            /// </summary>
            public override SynchronizationContext CreateCopy() => this;

            public void Calistir()
            {
                // Keeps dequeuing until the queue is empty, so callbacks posted while earlier ones
                // run are executed in the same call. A callback's exception is not caught and
                // leaves Calistir, and so Bekle, as it is.
                while (_kuyruk.TryDequeue(out var kalem))
                    kalem.Key(kalem.Value);
            }
        }

        public MainWindowTests(AnaPencereFixture fixture)
        {
            _fixture = fixture;
        }

        // Runs the test body under a fresh UI context, restored before the runner goes on (it
        // would otherwise wait for the windows' pending async handlers).
        internal static void Arayuzde(Action govde)
        {
            var onceki = SynchronizationContext.Current;
            // The list is static and shared, so exceptions left over from an earlier test are
            // cleared before this one can fail on them.
            AnaPencereFixture.ArayuzHatalari.Clear();
            // Turned off before any control is created, so a new control does not replace the
            // context installed on the next line.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            SynchronizationContext.SetSynchronizationContext(new ArayuzBaglami());
            try { govde(); }
            finally
            {
                // Both are restored in finally, so the runner continues under its own context even
                // when the body throws.
                SynchronizationContext.SetSynchronizationContext(onceki);
                WindowsFormsSynchronizationContext.AutoInstall = true;
            }
        }

        // Runs the message loop and the posted continuations until the condition holds.
        internal static void Bekle(Func<bool> kosul, int ms = 20000)
        {
            // Each pass checks the condition, then UI exceptions, then the timeout, and only then
            // pumps. A condition that already holds returns without pumping, and the default limit
            // is 20 seconds.
            var sw = Stopwatch.StartNew();
            while (!kosul())
            {
                if (AnaPencereFixture.ArayuzHatalari.Count > 0)
                    throw new AggregateException(AnaPencereFixture.ArayuzHatalari);
                if (sw.ElapsedMilliseconds > ms)
                    throw new TimeoutException("Beklenen durum gelmedi.");
                // DoEvents handles window messages and timer ticks; Calistir then runs the await
                // continuations queued on the test's context.
                Application.DoEvents();
                (SynchronizationContext.Current as ArayuzBaglami)?.Calistir();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Like IndicatorSettingsTests.Tum: pre-order, with the root itself excluded.
        /// </summary>
        internal static IEnumerable<Control> Hepsi(Control c)
        {
            foreach (Control alt in c.Controls)
            {
                yield return alt;
                foreach (Control torun in Hepsi(alt))
                    yield return torun;
            }
        }

        private static T Alan<T>(object nesne, string ad)
        {
            // The field is looked up on the object's own runtime type only; if that type does not
            // declare it, GetField returns null and this line throws.
            return (T)nesne.GetType().GetField(ad, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(nesne);
        }

        private static List<SistemSonDeger> Degerler(params (string Sistem, string Ad, object Deger)[] d)
        {
            return d.Select(x => new SistemSonDeger { SistemAdi = x.Sistem, DegerAdi = x.Ad, Deger = x.Deger }).ToList();
        }

        // --- Süper Tarama --------------------------------------------------------------------

        private static Filtre FiltreYap(string ad, string kriter, string min, string max, params string[] semboller)
        {
            // Every filter checks period G only. Its condition maps one criterion key to a (min,
            // max) pair of strings, serialized with Json.NET. In these tests the key joins the
            // system and value names with an underscore, for example fiyat_Kapanis.
            return new Filtre
            {
                Ad = ad,
                SembollerJson = JsonConvert.SerializeObject(semboller),
                PeriyotlarJson = "[\"G\"]",
                Kosul = JsonConvert.SerializeObject(new Dictionary<string, (string, string)> { [kriter] = (min, max) })
            };
        }

        private static string[] Tara(List<Filtre> filtreler, bool kesisim, VeriYonetimServisi veri, string oranSembol = "")
        {
            // A non-empty ratio symbol also turns on the form's ratio flag.
            using (var form = new TaramaForm(filtreler, kesisim, oranSembol != "", oranSembol, veri))
            {
                form.Show();
                var durum = Hepsi(form).OfType<Label>().Single();
                // The form's only label is its status line; the scan has finished once that label
                // contains "tamamlandı".
                Bekle(() => durum.Text.Contains("tamamlandı"));
                var grid = form.Controls.OfType<DataGridView>().Single();
                // Each row becomes "filter symbol close currency". The rows are sorted ordinally,
                // so the order in which the scan fills the grid does not matter.
                return grid.Rows.Cast<DataGridViewRow>()
                    .Select(r => r.Cells["Filtre"].Value + " " + r.Cells["Sembol"].Value + " " + r.Cells["FIYAT_KAPANIS"].Value + " " + r.Cells["ParaBirimi"].Value)
                    .OrderBy(x => x, StringComparer.Ordinal)
                    .ToArray();
            }
        }

        [Fact]
        public void TaramaTumSonuclarVeOrtakSemboller()
        {
            Arayuzde(() =>
            {
                var veri = new VeriYonetimServisi(SistemCache.GetOrCreate());
                veri.Setir("IMKBH'AAA", "G", Degerler(("fiyat", "Kapanis", 15m), ("fiyat", "YuzdeGun", 3m)));
                veri.Setir("IMKBH'BBB", "G", Degerler(("fiyat", "Kapanis", 25m), ("fiyat", "YuzdeGun", 4m)));
                veri.Setir("IMKBH'CCC", "G", Degerler(("fiyat", "Kapanis", 12m), ("fiyat", "YuzdeGun", -2m)));
                var filtreler = new List<Filtre>
                {
                    FiltreYap("Fiyat", "fiyat_Kapanis", "10", "20", "IMKBH'AAA", "IMKBH'BBB", "IMKBH'CCC"),
                    FiltreYap("Prim", "fiyat_YuzdeGun", "0", "5", "IMKBH'AAA", "IMKBH'BBB", "IMKBH'CCC"),
                };

                // Fiyat passes closes between 10 and 20, so AAA at 15 and CCC at 12 pass but BBB
                // at 25 does not. Prim passes a day change between 0 and 5, so AAA at 3 and BBB at
                // 4 pass but CCC at -2 does not. Each row shows the close and the currency
                // "Orjinal".
                Assert.Equal(new[]
                {
                    "Fiyat IMKBH'AAA 15 Orjinal", "Fiyat IMKBH'CCC 12 Orjinal",
                    "Prim IMKBH'AAA 15 Orjinal", "Prim IMKBH'BBB 25 Orjinal",
                }, Tara(filtreler, false, veri));

                // Ortak: yalnız iki filtreyi de geçen sembol, her filtreden bir satırla.
                Assert.Equal(new[] { "Fiyat IMKBH'AAA 15 Orjinal", "Prim IMKBH'AAA 15 Orjinal" }, Tara(filtreler, true, veri));

                // A filter whose condition can't be read stops the scan, and the next refresh may start.
                var bozuk = new List<Filtre> { new Filtre { Ad = "Bozuk", Kosul = "null", SembollerJson = "[]", PeriyotlarJson = "[\"G\"]" } };
                using (var form = new TaramaForm(bozuk, false, false, "", veri))
                {
                    form.Show();
                    // The timeout of 5 seconds is only an upper limit. A NullReferenceException is
                    // expected to leave Bekle unwrapped, which happens when a queued continuation
                    // throws in Calistir; one caught by the ThreadException handler would arrive
                    // wrapped in an AggregateException.
                    Assert.IsType<NullReferenceException>(Record.Exception(() => Bekle(() => false, 5000)));
                    // The private refresh flag is false again after the failure, so a later
                    // refresh is not blocked.
                    Assert.False(Alan<bool>(form, "_isRefreshing"));
                }
            });
        }

        [Fact]
        public void DovizliTaramaOrijinalFiyatOnbelleginiOkumaz()
        {
            Arayuzde(() =>
            {
                // Önbellekte TL değerleri var; USD taraması kendi hesabını yapar (lisanssız:
                // yer tutucu barlar, kapanış ~1).
                var veri = new VeriYonetimServisi(SistemCache.GetOrCreate());
                veri.Setir("IMKBH'EREGL", "G", Degerler(("fiyat", "Kapanis", 45m)));
                var filtre = new List<Filtre> { FiltreYap("Ucuz", "fiyat_Kapanis", "0", "2", "IMKBH'EREGL") };

                // The cached close of 45 lies outside the range 0 to 2, so the scan in the
                // original currency finds nothing.
                Assert.Empty(Tara(filtre, false, veri));
                // The same filter with a USD ratio symbol gives one row, so this scan did not take
                // the cached close of 45.
                var satir = Assert.Single(Tara(filtre, false, veri, "FX'USDTRY"));
                Assert.StartsWith("Ucuz IMKBH'EREGL ", satir);
                Assert.EndsWith(" USD", satir);
            });
        }

        // --- Takip Listem --------------------------------------------------------------------

        [Fact]
        public void TakipListesiKayitlardanSatirKurar()
        {
            Arayuzde(() =>
            {
                // Record a has no currency set and is LONG with a note; record b is SHORT in USD
                // on period 60. Both are added before the table exists.
                var a = new TakipKaydi { Sembol = "IMKBH'TAKIPA", Periyot = "G", Yonu = "LONG", SonFiyat = 10m, Zaman = DateTime.Now, Not = "kırılım" };
                var b = new TakipKaydi { Sembol = "IMKBH'TAKIPB", Periyot = "60", ParaBirimi = "USD", Yonu = "SHORT", SonFiyat = 5m, Zaman = DateTime.Now };
                TakipServisi.Ekle(a);
                TakipServisi.Ekle(b);
                try
                {
                    using (var form = new Form { Width = 900, Height = 500 })
                    {
                        form.Controls.Add(new TakipTablosuControl());
                        form.Show();
                        var grid = Hepsi(form).OfType<DataGridView>().Single();
                        // Returns the row for a symbol, or null while the table has not yet shown
                        // it.
                        DataGridViewRow Satir(string sembol) => grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (string)r.Cells["Sembol"].Value == sembol);
                        // The table fills later than its creation, so the test waits until both
                        // rows are there.
                        Bekle(() => Satir("IMKBH'TAKIPA") != null && Satir("IMKBH'TAKIPB") != null);

                        var ra = Satir("IMKBH'TAKIPA");
                        // a's unset currency shows as "Orjinal" and its price 10m as "10".
                        Assert.Equal(new object[] { "G", "Orjinal", "kırılım", "LONG", "10" },
                            new[] { "Periyot", "ParaBirimi", "Not", "Yonu", "TakipFiyat" }.Select(k => ra.Cells[k].Value).ToArray());
                        // The Takip cell's text colour follows the direction: LimeGreen for LONG
                        // and Red for SHORT.
                        Assert.Equal(Color.LimeGreen, ra.Cells["Takip"].Style.ForeColor);
                        var rb = Satir("IMKBH'TAKIPB");
                        Assert.Equal("USD", rb.Cells["ParaBirimi"].Value);
                        Assert.Equal(Color.Red, rb.Cells["Takip"].Style.ForeColor);

                        // Pencere açıkken eklenen ve çıkarılan kayıt, listenin değişim olayıyla tabloya yansır.
                        TakipServisi.Ekle(new TakipKaydi { Sembol = "IMKBH'TAKIPC", Periyot = "G", Yonu = "LONG", SonFiyat = 1m, Zaman = DateTime.Now });
                        Bekle(() => Satir("IMKBH'TAKIPC") != null);
                        // A record is removed by symbol, period and currency; "Orjinal" matches a
                        // record whose currency was never set.
                        TakipServisi.Kaldir("IMKBH'TAKIPA", "G", "Orjinal");
                        Bekle(() => Satir("IMKBH'TAKIPA") == null);
                    }
                }
                finally
                {
                    // All three records are removed in finally, so an assertion failure does not
                    // leave them in the shared watch list.
                    TakipServisi.Kaldir("IMKBH'TAKIPA", "G", "Orjinal");
                    TakipServisi.Kaldir("IMKBH'TAKIPB", "60", "USD");
                    TakipServisi.Kaldir("IMKBH'TAKIPC", "G", "Orjinal");
                }
            });
        }

        // --- Modeller ------------------------------------------------------------------------

        [Fact]
        public void GununFormasyonuVeriServisindenDolar()
        {
            Arayuzde(() =>
            {
                var veri = new VeriYonetimServisi(SistemCache.GetOrCreate());
                (string, string, object)[] Formasyon(string trend, string z5, decimal kapanis, decimal yuzde) => new (string, string, object)[]
                {
                    ("formasyon", "FormasyonTrendi", trend), ("formasyon", "Zigzag5No", z5), ("formasyon", "FormasyonOnayBarSayisi", "1"),
                    ("fiyat", "Kapanis", kapanis), ("fiyat", "YuzdeGun", yuzde),
                };
                // TOBO appears in two bull symbols, THYAO at 1% and EREGL at 4%. The bear OBO and
                // the bull FLAMA appear once each, so FLAMA's 5% day does not put DDD into the
                // table.
                veri.Setir("IMKBH'THYAO", "G", Degerler(Formasyon("BOĞA", "TOBO", 10m, 1m)));
                veri.Setir("IMKBH'EREGL", "G", Degerler(Formasyon("BOĞA", "TOBO", 20m, 4m)));
                veri.Setir("IMKBH'ASELS", "G", Degerler(Formasyon("AYI", "OBO", 30m, 2m)));
                veri.Setir("IMKBH'DDD", "G", Degerler(Formasyon("BOĞA", "FLAMA", 40m, 5m)));

                using (var form = new Form { Width = 600, Height = 400 })
                {
                    var panel = new GununFormasyonuPanel(SistemCache.GetOrCreate());
                    form.Controls.Add(panel);
                    form.Show();
                    panel.Yukle(veri, new List<string> { "IMKBH'THYAO", "IMKBH'EREGL", "IMKBH'ASELS", "IMKBH'DDD" });

                    var grid = Hepsi(panel).OfType<DataGridView>().Single();
                    // The status label docked at the bottom reads "Toplam…" once loading has
                    // finished.
                    var alt = Hepsi(panel).OfType<Label>().Single(l => l.Dock == DockStyle.Bottom);
                    Bekle(() => alt.Text.StartsWith("Toplam"));

                    // İki boğada görülen TOBO günün formasyonu; satırlar gün yüzdesine göre.
                    Assert.Contains(Hepsi(panel).OfType<Label>(), l => l.Text == " (Zigzag5): TOBO ");
                    Assert.Equal(new[] { "IMKBH'EREGL 20.00", "IMKBH'THYAO 10.00" },
                        grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["Sembol"].Value + " " + ((string)r.Cells["SonFiyat"].Value).Replace(',', '.')).ToArray());

                    // Sembole tıklamak detay penceresini o sembolde açar.
                    typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(grid, new object[] { new DataGridViewCellEventArgs(grid.Columns["Sembol"].Index, 0) });
                    // Exactly one detail window must be open; Single throws if there are none or
                    // several.
                    var detay = Application.OpenForms.OfType<ideal.Forms.DetayForm>().Single();
                    try
                    {
                        Bekle(() => detay.Text.StartsWith("Sembol Detay Penceresi"));
                        Assert.StartsWith("Sembol Detay Penceresi - IMKBH'EREGL", detay.Text);
                    }
                    finally
                    {
                        detay.Close();
                    }
                    // Called before the host form is disposed by the using statement.
                    panel.NotifyClosing();
                }
            });
        }

        // --- Ana pencere: başlık, piyasalar, bekçi -------------------------------------------

        private static AnaForm AnaPencereAc(string portalAdresi)
        {
            // The setting is written before AnaForm is constructed; the window reads the portal
            // address from it.
            Properties.Settings.Default.PortalBaseUrl = portalAdresi;
            var form = new AnaForm();
            form.Show();
            // The window is handed over only once its title shows the unlicensed user that the
            // fixture's empty user name leads to.
            Bekle(() => form.Text == "WELROVIO — Lisansız Kullanıcı");
            return form;
        }

        private static string KapaliAdres()
        {
            // A loopback address on a port from FreePort, where this code starts no server.
            return "http://127.0.0.1:" + ReplacementServer.FreePort();
        }

        [Fact]
        public void AnaPencereBasligiPiyasalarDongusuVeKullaniciBekcisi()
        {
            Arayuzde(() =>
            {
                // Empties the user again in case an earlier test in the collection left another
                // name.
                _fixture.KullaniciYaz("");
                var form = AnaPencereAc(KapaliAdres());
                try
                {
                    var tabs = form.Controls.OfType<TabControl>().Single();
                    var piyasaSekmesi = tabs.TabPages.Cast<TabPage>().Single(t => t.Text == "Piyasalar");
                    var piyasalar = piyasaSekmesi.Controls.OfType<PiyasalarControl>().Single();

                    // Piyasalar sekmesi piyasa ekranını gösterir: stand-in'in IMKBH sembolleri listelenir.
                    tabs.SelectedTab = piyasaSekmesi;
                    Bekle(() => Hepsi(piyasalar).OfType<Label>().Any(l => l.Text.StartsWith("Son güncelleme")));
                    // The markets table is the grid with a TrendYonNedir column; its symbols are
                    // sorted before the comparison.
                    var piyasaTablosu = Hepsi(piyasalar).OfType<DataGridView>().First(g => g.Columns.Contains("TrendYonNedir"));
                    Assert.Equal(new[] { "ASELS", "EREGL", "THYAO" },
                        piyasaTablosu.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Sembol"].Value).OrderBy(x => x, StringComparer.Ordinal).ToArray());
                    Hepsi(piyasalar).OfType<CheckBox>().Single(c => c.Text == "Oto Güncelle(sn)").Checked = true;
                    // The private Windows Forms timer behind auto-update, read through reflection.
                    var zamanlayici = Alan<System.Windows.Forms.Timer>(piyasalar, "otoTimer");
                    Assert.True(zamanlayici.Enabled);

                    // Başka sekmede piyasa döngüsü durur, geri dönünce sürer.
                    tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(t => t.Text == "Süper Tarama");
                    // Leaving the markets tab stops the timer, and coming back starts it again.
                    Assert.False(zamanlayici.Enabled);
                    tabs.SelectedTab = piyasaSekmesi;
                    Assert.True(zamanlayici.Enabled);

                    // Kullanıcı değişince bekçi uyarıp pencereyi kapatır. Uyarı kutusu kapatılırken
                    // ayar da geri alınır; o arada veri döngüsü lisans sormasın diye durdurulur.
                    VeriYonetimProvider.Stop();
                    // A 50 ms timer that closes every warning window and empties the user name
                    // again before each close. It is started before the handler is invoked and
                    // stopped after the invoke returns, so every tick that closes a warning runs
                    // while the handler is still on the stack.
                    var kapatici = new System.Windows.Forms.Timer { Interval = 50 };
                    kapatici.Tick += (s, e) =>
                    {
                        foreach (var uyari in Application.OpenForms.Cast<Form>().Where(f => f.Text == "WELROVIO Güvenlik").ToList())
                        {
                            _fixture.KullaniciYaz("");
                            uyari.Close();
                        }
                    };
                    kapatici.Start();
                    // A different user name in the settings file is what the user check reacts to.
                    _fixture.KullaniciYaz("baska_kullanici");
                    // The private tick handler is called directly instead of waiting for its own
                    // timer.
                    typeof(AnaForm).GetMethod("UserWatchTimer_Tick", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(form, new object[] { null, EventArgs.Empty });
                    kapatici.Stop();

                    // The user check closing the window also leaves the markets timer stopped.
                    Bekle(() => form.IsDisposed || !form.Visible);
                    Assert.False(zamanlayici.Enabled);
                }
                finally
                {
                    _fixture.KullaniciYaz("");
                    if (!form.IsDisposed) form.Dispose();
                }
            });
        }

        // --- Duyurular ve Kullanıcı/Eğitim ---------------------------------------------------

        private static ReplacementServer PortalSunucusu()
        {
            string klasor = Path.Combine(Path.GetTempPath(), "ideal_portal_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(klasor);
            // Three announcements that are not in time order, so the tests can tell whether the
            // order comes from the server or from sorting.
            File.WriteAllText(Path.Combine(klasor, "duyurular.json"), JsonConvert.SerializeObject(new
            {
                items = new[]
                {
                    new { gonderi_zamani = "2026-01-05 09:30:00", mesaj = "orta", mesaj_tipi = "tarama" },
                    new { gonderi_zamani = "2026-01-12 18:45:10", mesaj = "yeni", mesaj_tipi = "güncelleme" },
                    new { gonderi_zamani = "2025-12-22 20:43:02", mesaj = "eski", mesaj_tipi = "eğitim" },
                }
            }));
            // The Versiyon row comes first on the server; the panel shows it apart from the other
            // links.
            File.WriteAllText(Path.Combine(klasor, "linkduyurular.json"), JsonConvert.SerializeObject(new
            {
                items = new[]
                {
                    new { sistem = "Versiyon", konu = "2099.0.0.1", link = "https://portal.example/indir" },
                    new { sistem = "TrendYon", konu = "Trend Yön", link = "https://portal.example/trendyon" },
                    new { sistem = "Genel", konu = "Kurulum", link = "https://portal.example/kurulum" },
                }
            }));
            var sunucu = new ReplacementServer(klasor);
            sunucu.Start();
            return sunucu;
        }

        [Fact]
        public void DuyurularVeLinklerPortaldanGelir()
        {
            Arayuzde(() =>
            {
                var sunucu = PortalSunucusu();
                try
                {
                    // Servisler: duyurular en yeniden, sınırla; linkler sunucunun sırasıyla.
                    var duyurular = new DuyuruServisi(sunucu.BaseAddress, 2).GetDuyurularAsync().GetAwaiter().GetResult();
                    Assert.Equal(new[] { "yeni", "orta" }, duyurular.Select(d => d.mesaj).ToArray());
                    // The timestamp string is parsed into GonderiZamani.
                    Assert.Equal(new DateTime(2026, 1, 12, 18, 45, 10), duyurular[0].GonderiZamani);
                    var linkler = new LinkDuyuruServisi(sunucu.BaseAddress).GetAllAsync().GetAwaiter().GetResult();
                    Assert.Equal(new[] { "Versiyon", "TrendYon", "Genel" }, linkler.Select(l => l.sistem).ToArray());

                    // Ana pencere, portal adresi ayarından okur.
                    var form = AnaPencereAc(sunucu.BaseAddress);
                    try
                    {
                        var duyuruPaneli = Hepsi(form).OfType<DuyuruPanelControl>().Single();
                        Bekle(() => Hepsi(duyuruPaneli).OfType<RichTextBox>().Count() == 3);
                        // The panel shows all three announcements, newest first, so it does not
                        // use the limit of 2.
                        Assert.Equal(new[] { "yeni", "orta", "eski" }, Hepsi(duyuruPaneli).OfType<RichTextBox>().Select(r => r.Text).ToArray());

                        var linkPaneli = Hepsi(form).OfType<EgitimlinksPanel>().Single();
                        Bekle(() => Hepsi(linkPaneli).OfType<LinkLabel>().Any(l => l.Text == "https://portal.example/trendyon"));
                        // Versiyon satırı listeye girmez: sürüm bilgisine ve güncelleme linkine gider.
                        Assert.Equal(new[] { "https://portal.example/kurulum", "https://portal.example/trendyon", "https://portal.example/indir" },
                            Hepsi(linkPaneli).OfType<LinkLabel>().Where(l => l.Text != "").Select(l => l.Text).ToArray());
                        var etiketler = Hepsi(linkPaneli).OfType<Label>().Select(l => l.Text).ToList();
                        Assert.Contains("Güncel Versiyon: 2099.0.0.1", etiketler);
                        // The version number appears only inside the "Güncel Versiyon" label, not
                        // as a label of its own.
                        Assert.DoesNotContain(etiketler, t => t == "2099.0.0.1");
                        Assert.Contains("Kullanılan Versiyon: " + VersiyonBilgisi.KullanilanVersiyon, etiketler);
                        Assert.Contains("Lisans: Lisansız Kullanıcı", etiketler);
                        // With an unlicensed user the demo request button is visible.
                        Assert.Contains(Hepsi(linkPaneli).OfType<Button>(), b => b.Text == "7 Gün Demo Talep Et" && b.Visible);
                    }
                    finally
                    {
                        form.Dispose();
                    }
                }
                finally
                {
                    sunucu.Stop();
                    // The server is stopped before its folder is deleted; errors from the deletion
                    // are ignored.
                    try { Directory.Delete(sunucu.DataFolder, true); } catch { }
                }
            });
        }

        [Fact]
        public void VeriTamamlamaHerSemboluHostaIndirtir()
        {
            Arayuzde(() =>
            {
                var form = AnaPencereAc(KapaliAdres());
                try
                {
                    var linkPaneli = Hepsi(form).OfType<EgitimlinksPanel>().Single();
                    // The first label starting with "Bitti."; null until a download run has
                    // finished.
                    Label Durum() => Hepsi(linkPaneli).OfType<Label>().FirstOrDefault(l => l.Text.StartsWith("Bitti."));

                    // Stand-in verisinde üç IMKBH hissesinin günlük barı var, dakikalığı yok.
                    Hepsi(linkPaneli).OfType<Button>().Single(b => b.Text == "G").PerformClick();
                    Bekle(() => Durum() != null);
                    // All three symbols have daily bars in the data folder, so each succeeds.
                    Assert.Equal("Bitti. Başarılı: 3  Hata: 0  |  Periyot: G", Durum().Text);

                    Hepsi(linkPaneli).OfType<Button>().Single(b => b.Text == "1").PerformClick();
                    // The label from the G run still starts with "Bitti.", so the wait needs the
                    // period suffix to know that this run has finished.
                    Bekle(() => Durum()?.Text.EndsWith("Periyot: 1") == true);
                    // No symbol has 1-minute bars, so all three fail.
                    Assert.Equal("Bitti. Başarılı: 0  Hata: 3  |  Periyot: 1", Durum().Text);
                }
                finally
                {
                    form.Dispose();
                }
            });
        }

        [Fact]
        public void PortalaUlasilamazsaYedekSatirlarGorunur()
        {
            Arayuzde(() =>
            {
                // With nothing listening at the address, the link service throws instead of
                // returning an empty list.
                Assert.ThrowsAny<Exception>(() => new LinkDuyuruServisi(KapaliAdres()).GetAllAsync().GetAwaiter().GetResult());

                var form = AnaPencereAc(KapaliAdres());
                try
                {
                    var duyuruPaneli = Hepsi(form).OfType<DuyuruPanelControl>().Single();
                    Bekle(() => Hepsi(duyuruPaneli).OfType<RichTextBox>().Any());
                    // With the portal out of reach, the announcement panel shows a single fallback
                    // entry together with a WARN label.
                    Assert.Equal("Duyurular alınamadı:", Hepsi(duyuruPaneli).OfType<RichTextBox>().Single().Text.Trim());
                    Assert.Contains(Hepsi(duyuruPaneli).OfType<Label>(), l => l.Text == "WARN");

                    var linkPaneli = Hepsi(form).OfType<EgitimlinksPanel>().Single();
                    Bekle(() => Hepsi(linkPaneli).OfType<Label>().Any(l => l.Text == "Eğitim Linkleri / Bağlantı Kurulamadı"));
                    // The link panel shows its connection-failure title and a line saying the
                    // version could not be read.
                    Assert.Contains(Hepsi(linkPaneli).OfType<Label>(), l => l.Text == "Güncel versiyon bilgisi alınamadı.");
                }
                finally
                {
                    form.Dispose();
                }
            });
        }
    }
}
