/*
 * Integration tests of the Binance data path, run against the local replacement server instead of
 * the exchange. The fixture serves stubs/data on a free loopback port and points both Binance base
 * URLs at it. Each test then calls the provider, REST service, bar store, live polling service,
 * disk cache or management form, and checks bars, disk entries and IdealData export files against
 * what the data files hold. All test classes in the "Binance" collection share one fixture and run
 * one after another, so files one test writes under WELROVIO stay there for the next. The fixture
 * therefore deletes those folders once at start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ideal.Models;
using ideal.Servers;
using ideal.Services;
using ideal.Services.Binance;
using Xunit;

namespace ideal.Tests
{
    /// <summary>
    /// Starts the replacement server on a free loopback port over stubs/data, points the Binance
    /// settings at it and clears the Binance folders the earlier runs left under WELROVIO/.
    /// </summary>
    public sealed class BinanceSunucuFixture : IDisposable
    {
        public ReplacementServer Sunucu { get; }

        public BinanceSunucuFixture()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test output folder; if no ancestor has stubs/data/binance, dir
            // becomes null and the next check throws, so the fixture fails before any test runs.
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "data", "binance")))
                dir = dir.Parent;

            string welrovio = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WELROVIO");
            // Tests assert exact bar counts and that certain disk entries and exports do not
            // exist, so leftovers from an earlier run under these folders would change the
            // results.
            foreach (var klasor in new[] { "1", "5", "60", "G", "H", "A", "IdealData" })
            {
                if (Directory.Exists(Path.Combine(welrovio, klasor)))
                    Directory.Delete(Path.Combine(welrovio, klasor), true);
            }

            // No port is given, so the server picks a free loopback port rather than the default
            // 18080 that Main uses.
            Sunucu = new ReplacementServer(Path.Combine(dir.FullName, "stubs", "data"));
            Sunucu.Start();
            // Spot and futures share one address because the server tells the markets apart by
            // path prefix (/api/v3 or /fapi/v1). Both must be set before any test makes a request.
            Properties.Settings.Default.BinanceSpotBaseUrl = Sunucu.BaseAddress;
            Properties.Settings.Default.BinanceFuturesBaseUrl = Sunucu.BaseAddress;
        }

        public void Dispose()
        {
            BinanceMarketDataProvider.UnsubscribeAll();
            Sunucu.Stop();
        }
    }

    /// <summary>
    /// Every class marked [Collection("Binance")] gets this one fixture instance, built before its
    /// first test and disposed after its last.
    /// </summary>
    [CollectionDefinition("Binance")]
    public class BinanceKoleksiyonu : ICollectionFixture<BinanceSunucuFixture>
    {
    }

    [Collection("Binance")]
    public class BinanceTests
    {
        /// <summary>
        /// Open time of the last daily bar in the data files. The hourly data also runs through
        /// that day, so its last 4-hour bar opens 20 hours later.
        /// </summary>
        private static readonly DateTime SonGun = new DateTime(2024, 6, 30, 0, 0, 0, DateTimeKind.Utc);

        private static string IdealDataDosyasi(string periyot, string diskSembol)
        {
            // The file name is the symbol without its CRP' prefix, e.g. CRP'BTCUSDT_BNC is
            // exported as IdealData/G/BTCUSDT_BNC.csv.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WELROVIO", "IdealData", periyot, diskSembol + ".csv");
        }

        [Fact]
        public void SembolListeleriMarketeGoreGelir()
        {
            var provider = new BinanceMarketDataProvider();

            // Only USDT pairs that trade: ETHBTC and the LUNA pair (BREAK) are left out, and on
            // futures the settling BNB pair.
            Assert.Equal(new[] { "CRP'BNBUSDT_BNC", "CRP'BTCUSDT_BNC", "CRP'ETHUSDT_BNC", "CRP'SOLUSDT_BNC" }, provider.GetAllSymbols("Spot"));
            Assert.Equal(new[] { "CRP'BTCUSDT_FBNC", "CRP'ETHUSDT_FBNC", "CRP'SOLUSDT_FBNC" }, provider.GetAllSymbols("Future"));
            // "Hepsi" joins both lists: 4 spot plus 3 futures gives 7.
            Assert.Equal(7, provider.GetAllSymbols("Hepsi").Length);
        }

        [Fact]
        public void GecmisYenilemeDepoyuVeDiskiDoldurur()
        {
            const string sembol = "CRP'BTCUSDT_BNC";

            // The fixture cleared the disk, so this first refresh fetches the whole daily file
            // (300 bars) and stores it all.
            var sonuc = BinanceMarketDataProvider.RefreshNow(sembol, "G");

            Assert.True(sonuc.Success, sonuc.Error);
            Assert.Equal(300, sonuc.FetchedBars);
            Assert.Equal(300, sonuc.BarSayisi);

            // Asking for 50 bars yields the latest 50; the last opens on SonGun and carries that
            // day's open and close.
            GrafikVerileri gv = new BinanceMarketDataProvider().GetGrafikVerileri(sembol, "G", 50);
            Assert.Equal(50, gv.BarSayisi);
            Assert.Equal(SonGun, gv.T[gv.T.Count - 1]);
            Assert.Equal(45073.18f, gv.C[gv.C.Count - 1]);
            Assert.Equal(47160.67f, gv.O[gv.O.Count - 1]);

            var disk = BinanceMarketDataProvider.GetDiskEntries().Single(x => x.Sembol == sembol && x.Periyot == "G");
            Assert.Equal(300, disk.BarSayisi);
            Assert.Equal(SonGun, disk.LastBarTime);

            // The export mirrors the save: a header and one line per bar.
            Assert.Equal(301, File.ReadAllLines(IdealDataDosyasi("G", "BTCUSDT_BNC")).Length);
        }

        [Fact]
        public void TuretilmisPeriyotKaynakPeriyottanKurulur()
        {
            const string sembol = "CRP'BTCUSDT_BNC";

            // "240" is refreshed and stored as its source period "60", then built 4 hours a bar.
            var sonuc = BinanceMarketDataProvider.RefreshNow(sembol, "240");
            Assert.True(sonuc.Success, sonuc.Error);
            Assert.Equal("60", sonuc.Periyot);

            // The 4 latest hourly bars are 20:00 to 23:00 on SonGun, which together make up the
            // last 4-hour bar. Its open is the first hour's open, its high and low are the
            // extremes of the four, and its close is the fourth hour's close.
            var saatlik = new BinanceMarketDataProvider().GetGrafikVerileri(sembol, "60", 4);
            var dortSaatlik = new BinanceMarketDataProvider().GetGrafikVerileri(sembol, "240", 2);

            Assert.Equal(2, dortSaatlik.BarSayisi);
            Assert.Equal(SonGun.AddHours(20), dortSaatlik.T[1]);
            Assert.Equal(saatlik.O[0], dortSaatlik.O[1]);
            Assert.Equal(saatlik.H.Max(), dortSaatlik.H[1]);
            Assert.Equal(saatlik.L.Min(), dortSaatlik.L[1]);
            Assert.Equal(saatlik.C[3], dortSaatlik.C[1]);
        }

        [Fact]
        public async Task EksikGecmisYalnizEksikBarlariEkler()
        {
            const string sembol = "CRP'ETHUSDT_FBNC";
            // The futures file holds 240 hourly bars, and a limit of 1000 is under the futures
            // maximum of 1500, so one request returns all of them.
            var tum = await new BinanceRestService().GetCandlesAsync(sembol, "1h", 1000);
            Assert.Equal(240, tum.Count);

            // The store holds bars 100..199; its last bar, which the newer page fetches again,
            // carries a value of its own.
            var store = new BinanceBarStore();
            var eldeki = new GrafikVerileri { Sembol = sembol };
            for (int i = 100; i < 200; i++)
            {
                eldeki.T.Add(tum[i].Time);
                eldeki.O.Add(tum[i].Open);
                eldeki.H.Add(tum[i].High);
                eldeki.L.Add(tum[i].Low);
                eldeki.C.Add(i == 199 ? 1f : tum[i].Close);
                eldeki.V.Add(tum[i].Volume);
            }
            eldeki.BarSayisi = 100;
            // Stored under "60", the period key that RefreshMissingNow is asked for below.
            store.SetHistory(sembol, "60", eldeki);

            var sonuc = BinanceMarketDataProvider.RefreshMissingNow(sembol, "60");

            Assert.True(sonuc.Success, sonuc.Error);
            // 240 bars minus the 100 held gives 140 added: bars 0..99 before the held range and
            // 200..239 after it. The refetched bar 199 keeps its stored close of 1f, so a
            // missing-bars refresh does not overwrite bars already held.
            Assert.Equal(140, sonuc.AddedBars);
            var gv = store.GetSnapshot(sembol, "60", 0);
            Assert.Equal(tum.Select(x => x.Time), gv.T);
            Assert.Equal(1f, gv.C[199]);
            Assert.Equal(tum[239].Close, gv.C[239]);
            Assert.Equal(tum[0].Close, gv.C[0]);
        }

        [Fact]
        public async Task CanliYoklamaSonBariGunceller()
        {
            const string sembol = "CRP'SOLUSDT_BNC";
            var tum = await new BinanceRestService().GetCandlesAsync(sembol, "1d", 1000);

            // The store lacks the last two bars and holds a stale close for the one before them.
            var store = new BinanceBarStore();
            var eldeki = new GrafikVerileri { Sembol = sembol };
            for (int i = 0; i < tum.Count - 2; i++)
            {
                eldeki.T.Add(tum[i].Time);
                eldeki.O.Add(tum[i].Open);
                eldeki.H.Add(tum[i].High);
                eldeki.L.Add(tum[i].Low);
                eldeki.C.Add(i == tum.Count - 3 ? 1f : tum[i].Close);
                eldeki.V.Add(tum[i].Volume);
            }
            store.SetHistory(sembol, "G", eldeki);

            var mesajlar = new List<string>();
            var yoklayici = new BinanceLivePollingService(store);
            yoklayici.LiveProgress += mesajlar.Add;
            // Unlike RefreshMissingNow above, the live poll rewrites the stored last bar as well
            // as adding the two it lacks.
            yoklayici.RefreshNow(sembol, "G");

            var gv = store.GetSnapshot(sembol, "G", 0);
            Assert.Equal(tum.Count, gv.BarSayisi);
            Assert.Equal(SonGun, gv.T[gv.T.Count - 1]);
            Assert.Equal(tum[tum.Count - 1].Close, gv.C[gv.C.Count - 1]);
            // The stale close of 1f is replaced by the file's value.
            Assert.Equal(tum[tum.Count - 3].Close, gv.C[gv.C.Count - 3]);
            // The message counts 3 bars: the rewritten last stored bar plus the 2 missing ones.
            Assert.Contains(mesajlar, m => m.Contains(sembol + "/G canli veri guncellendi (3 bar"));
            // The poll also writes through to disk, whose entry ends up with the full bar count.
            Assert.Equal(tum.Count, BinanceMarketDataProvider.GetDiskEntries().Single(x => x.Sembol == sembol && x.Periyot == "G").BarSayisi);
        }

        [Fact]
        public void CanliKonfigurasyonKaynakPeriyotlaraAbonelikKurar()
        {
            var mesajlar = new List<string>();
            // The padded lowercase symbol is trimmed and uppercased, as the expected ETH entries
            // show.
            BinanceMarketDataProvider.ApplyLiveConfiguration(new[] { "CRP'BTCUSDT_BNC", " crp'ethusdt_bnc " }, new[] { "15", "30", "240" }, mesajlar.Add);
            BinanceMarketDataProvider.AddLiveConfiguration(new[] { "CRP'BTCUSDT_BNC" }, new[] { "G" }, mesajlar.Add);

            var abonelikler = BinanceMarketDataProvider.GetLiveSubscriptions().Select(x => x.Symbol + "|" + x.Periyot).ToList();
            // Unsubscribed before the asserts, so a failing assert cannot leave subscriptions
            // behind for later tests in the collection.
            BinanceMarketDataProvider.UnsubscribeAll();

            // Periods are subscribed by source period: 15 and 30 both map to 5, 240 maps to 60,
            // and G stays G. Duplicates collapse, so BTC has 5 and 60 once each, and the later G
            // call adds the single new job.
            Assert.Equal(new[] { "CRP'BTCUSDT_BNC|5", "CRP'BTCUSDT_BNC|60", "CRP'BTCUSDT_BNC|G", "CRP'ETHUSDT_BNC|5", "CRP'ETHUSDT_BNC|60" }, abonelikler);
            // The configured periods keep what was asked for rather than source periods, and come
            // back in ordinal string order, so "240" sorts before "30".
            Assert.Equal(new[] { "15", "240", "30", "G" }, BinanceMarketDataProvider.GetConfiguredPeriyots());
            Assert.Contains("Canli listeye ekleme tamamlandi. 1 yeni is eklendi.", mesajlar);
        }

        [Fact]
        public void BilinmeyenSembolHataVerirVeBirSeyYazmaz()
        {
            const string sembol = "CRP'NOPEUSDT_BNC";

            var sonuc = BinanceMarketDataProvider.RefreshFullNow(sembol, "G");

            Assert.False(sonuc.Success);
            // The server answers an unlisted symbol with HTTP 400 and code -1121, and the status
            // shows up in the error text.
            Assert.Contains("400", sonuc.Error);
            Assert.Equal(0, sonuc.BarSayisi);
            // A failed refresh leaves nothing behind: no stored bars, no disk entry and no export
            // file.
            Assert.Equal(0, new BinanceMarketDataProvider().GetGrafikVerileri(sembol, "G", 10).BarSayisi);
            Assert.DoesNotContain(BinanceMarketDataProvider.GetDiskEntries(), x => x.Sembol == sembol);
            Assert.False(File.Exists(IdealDataDosyasi("G", "NOPEUSDT_BNC")));
        }

        [Fact]
        public void DiskSilmeExportDosyasiniDaSiler()
        {
            const string sembol = "CRP'BNBUSDT_BNC";
            Assert.True(BinanceMarketDataProvider.RefreshNow(sembol, "G").Success);
            Assert.True(File.Exists(IdealDataDosyasi("G", "BNBUSDT_BNC")));

            // Deleting a disk cache entry also removes its IdealData export.
            BinanceMarketDataProvider.DeleteDiskCache(sembol, "G");

            Assert.DoesNotContain(BinanceMarketDataProvider.GetDiskEntries(), x => x.Sembol == sembol);
            Assert.False(File.Exists(IdealDataDosyasi("G", "BNBUSDT_BNC")));
        }

        [Fact]
        public void DiskeEskiBarEklenincePeriyotSirasiKorunur()
        {
            const string sembol = "CRP'SIRAUSDT_BNC";
            // A fresh temporary root keeps this test out of the shared WELROVIO disk cache.
            string kok = Path.Combine(Path.GetTempPath(), "ideal_disk_" + Guid.NewGuid().ToString("N"));
            var disk = new BinanceDiskCacheService(kok);
            // A one-bar series with every price equal to c and volume 1.
            GrafikVerileri Bar(DateTime t, float c) =>
                new GrafikVerileri { T = { t }, O = { c }, H = { c }, L = { c }, C = { c }, V = { 1f }, BarSayisi = 1 };
            try
            {
                disk.SaveClosedBars(sembol, "G", Bar(SonGun, 2f), 10);
                // The older bar is saved after the newer one.
                disk.SaveClosedBars(sembol, "G", Bar(SonGun.AddDays(-1), 1f), 10);

                // Load still returns the bars in time order.
                Assert.Equal(new[] { SonGun.AddDays(-1), SonGun }, disk.Load(sembol, "G").T);
            }
            finally
            {
                Directory.Delete(kok, true);
                // The export still goes to the shared IdealData folder under the output directory,
                // not to the temporary root, so it is deleted separately.
                File.Delete(IdealDataDosyasi("G", "SIRAUSDT_BNC"));
            }
        }

        [Fact]
        public void YonetimPenceresiSembolleriVeSerileriGosterir()
        {
            Assert.True(BinanceMarketDataProvider.RefreshNow("CRP'ETHUSDT_BNC", "G").Success);

            using (var form = new BinanceVeriYonetimForm())
            {
                form.Show();
                // The symbol list is the CheckedListBox that does not contain "G". It fills only
                // after Show, so the loop pumps window messages for up to 10 seconds until items
                // appear.
                var semboller = Kontroller(form).OfType<CheckedListBox>().First(x => !x.Items.Contains("G"));
                var bitis = DateTime.UtcNow.AddSeconds(10);
                while (semboller.Items.Count == 0 && DateTime.UtcNow < bitis)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(20);
                }

                Assert.Contains("CRP'BTCUSDT_BNC", semboller.Items.Cast<string>());
                var bellek = Kontroller(form).OfType<ListView>().First();
                // Columns are symbol, period and bar count; the 300 comes from the refresh at the
                // start of this test.
                Assert.Contains(bellek.Items.Cast<ListViewItem>(), x => x.SubItems[0].Text == "CRP'ETHUSDT_BNC" && x.SubItems[1].Text == "G" && x.SubItems[2].Text == "300");
                form.Close();
            }
        }

        /// <summary>
        /// Depth-first, each control before its children, so controls nested in panels or tabs are
        /// found too.
        /// </summary>
        private static IEnumerable<Control> Kontroller(Control kok)
        {
            foreach (Control c in kok.Controls)
            {
                yield return c;
                foreach (var alt in Kontroller(c))
                    yield return alt;
            }
        }
    }
}
