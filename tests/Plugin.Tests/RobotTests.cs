/*
 * Tests for the trading robot: how RobotEvaluator turns JSON filter conditions into a signal, how
 * BotManager saves, updates and deletes bots, how RobotWorker buys and sells in simulation, and
 * how the robot controls and forms show that state. The helper class at the top reaches private
 * fields and methods by reflection, polls for values written in the background, and clears the
 * WinForms synchronization context so async checks can be waited on from the test thread. The
 * classes that touch the saved bot file share one xUnit collection, so their tests run one after
 * another. Each of those tests creates a bot under a GUID-suffixed name, and after changing
 * BotManager's static writer state it calls Flush before Sil, so cleanup deletes the bot after any
 * pending write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ideal.Domain;
using ideal.Models;
using ideal.Robot;
using Newtonsoft.Json;
using Xunit;
using static ideal.Tests.RobotTestAraclari;

namespace ideal.Tests
{
    /// <summary>
    /// Shared by every test class in this file through the using static directive.
    /// </summary>
    internal static class RobotTestAraclari
    {
        /// <summary>
        /// Only fields declared on the object's own runtime type are found, because private fields
        /// of a base class are not returned by this lookup. An unknown name gives null here, and
        /// GetValue then throws.
        /// </summary>
        public static T Alan<T>(object nesne, string ad)
            => (T)nesne.GetType().GetField(ad, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(nesne);

        /// <summary>
        /// The invoked method's return value comes back as object, so callers of async methods cast
        /// it to Task or Task&lt;T&gt; themselves. An exception thrown inside the method arrives
        /// wrapped in a TargetInvocationException.
        /// </summary>
        public static object Cagir(object nesne, string ad, params object[] args)
            => nesne.GetType().GetMethod(ad, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(nesne, args);

        /// <summary>Polls until the value is there and done, for at most 20 seconds; returns the last value read.</summary>
        public static T Bekle<T>(Func<T> al, Func<T, bool> tamam) where T : class
        {
            // The deadline uses the local clock; the loop reads the value at least once even if it
            // is already late.
            var sure = DateTime.Now.AddSeconds(20);
            while (true)
            {
                var x = al();
                // A null value never counts as done, so the condition is only called on a real
                // object.
                if (x != null && tamam(x)) return x;
                // At the deadline the last value is returned even if it is unfinished or null, so
                // the caller's assertion reports the failure instead of this helper.
                if (DateTime.Now > sure) return x;
                // A 20 ms pause between reads gives roughly 1000 reads before the 20-second limit.
                Thread.Sleep(20);
            }
        }

        // Creating a control installs the WinForms context on the test thread, which has no
        // message loop here; the awaits inside the checks must not wait for it.
        public static T BaglamsizBekle<T>(Func<Task<T>> is_)
        {
            var onceki = SynchronizationContext.Current;
            // With no context, the awaits inside the task resume on the thread pool. A
            // continuation posted to the WinForms context would never run here, and GetResult
            // would block forever.
            SynchronizationContext.SetSynchronizationContext(null);
            // Exceptions from the task come out of GetResult unwrapped, and the finally block puts
            // the earlier context back either way.
            try { return is_().GetAwaiter().GetResult(); }
            finally { SynchronizationContext.SetSynchronizationContext(onceki); }
        }

        /// <summary>
        /// Each call loads the whole saved list again, so it sees the latest write. The name match
        /// ignores case, and the result is null while the bot is not on disk.
        /// </summary>
        public static TradeBot Kayitli(string ad)
            => BotManager.Yukle().FirstOrDefault(b => string.Equals(b.Ad, ad, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Each filter condition is a JSON object that maps "system_value" keys to an Item1/Item2 pair
    /// of strings, read here as bounds or lists.
    /// </summary>
    public class RobotEvaluatorTests
    {
        /// <summary>
        /// Filters get the placeholder names f0, f1 and so on, in the order the conditions are
        /// given.
        /// </summary>
        private static List<Filtre> Filtreler(params string[] kosullar)
            => kosullar.Select((k, i) => new Filtre { Ad = "f" + i, Kosul = k }).ToList();

        /// <summary>
        /// Every value is given the period "G", one row per system and value name.
        /// </summary>
        private static List<SistemSonDeger> Degerler(params (string sistem, string ad, object deger)[] x)
            => x.Select(d => new SistemSonDeger { SistemAdi = d.sistem, DegerAdi = d.ad, Deger = d.deger, Periyot = "G" }).ToList();

        [Fact]
        public void AraliktakiDegerSinyalVerir()
        {
            // The close must lie between 10 and 20.
            var filtre = Filtreler("{\"fiyat_Kapanis\":{\"Item1\":\"10\",\"Item2\":\"20\"}}");

            // The upper bound is inclusive: 20 signals and 20.01 does not.
            Assert.True(RobotEvaluator.UyarMiFiltreBazli(null, "IMKBH'EREGL", filtre, Degerler(("fiyat", "Kapanis", 20m)), true, false));
            Assert.False(RobotEvaluator.UyarMiFiltreBazli(null, "IMKBH'EREGL", filtre, Degerler(("fiyat", "Kapanis", 20.01m)), true, false));
        }

        [Fact]
        public void DegerYoksaSinyalYok()
        {
            // The empty Item2 leaves only a lower bound of 10.
            var filtre = Filtreler("{\"fiyat_Kapanis\":{\"Item1\":\"10\",\"Item2\":\"\"}}");

            // The only value is the open, so the close key finds nothing and the filter gives no
            // signal.
            Assert.False(RobotEvaluator.UyarMiFiltreBazli(null, "IMKBH'EREGL", filtre, Degerler(("fiyat", "Acilis", 12m)), true, false));
        }

        [Fact]
        public void KosullarFiltreIcindeVeYaDaVeyaIleBaglanir()
        {
            // The close of 15 meets the lower bound of 10, but the trend value "BOĞA" is not in
            // the list "AYI,AYI KARARSIZ".
            var filtre = Filtreler("{\"fiyat_Kapanis\":{\"Item1\":\"10\",\"Item2\":\"\"},\"trendyon_trendyonnedir\":{\"Item1\":\"AYI,AYI KARARSIZ\",\"Item2\":\"\"}}");
            var degerler = Degerler(("fiyat", "Kapanis", 15m), ("trendyon", "trendyonnedir", "BOĞA"));

            // With the fifth argument true, both conditions must hold, so the failed trend check
            // blocks the signal.
            Assert.False(RobotEvaluator.UyarMiFiltreBazli(null, "IMKBH'EREGL", filtre, degerler, true, false));
            // With it false, one met condition is enough.
            Assert.True(RobotEvaluator.UyarMiFiltreBazli(null, "IMKBH'EREGL", filtre, degerler, false, false));
        }

        [Fact]
        public void BozukKriterAtlanirDigerFiltreKararVerir()
        {
            // The first condition is not valid JSON and is passed over; the second, met by the
            // close of 15, decides the result.
            var filtreler = Filtreler("{bozuk", "{\"fiyat_Kapanis\":{\"Item1\":\"10\",\"Item2\":\"\"}}");
            var degerler = Degerler(("fiyat", "Kapanis", 15m));

            Assert.True(RobotEvaluator.UyarMiFiltreBazli(null, "IMKBH'EREGL", filtreler, degerler, true, false));
            // When the broken condition is the only one, no signal comes out.
            Assert.False(RobotEvaluator.UyarMiFiltreBazli(null, "IMKBH'EREGL", Filtreler("{bozuk"), degerler, true, false));
        }

        [Fact]
        public void BozukSistemGetirListesiSinyalVermez()
        {
            // Item1 is meant to hold a JSON list of systems, and here it cannot be read. The
            // matching SISTEMGETIR value of 5 must not be enough to give a signal.
            var filtre = Filtreler("{\"BASIC_SISTEMGETIR\":{\"Item1\":\"[{bozuk\",\"Item2\":\"\"}}");
            var degerler = Degerler(("SISTEMGETIR", "X_C0", 5m));

            Assert.False(RobotEvaluator.UyarMiFiltreBazli(null, "IMKBH'EREGL", filtre, degerler, true, false));
        }
    }

    /// <summary>
    /// Tests in the same xUnit collection run one at a time, so these tests never write the bot
    /// file at the same time.
    /// </summary>
    [Collection("WELROVIO klasoru")]
    public class RobotBotTests
    {
        [Fact]
        public void BotKaydedilirYuklenirGuncellenirSilinir()
        {
            // The GUID suffix keeps this bot apart from any other bot already in the saved list.
            var ad = "KayitBot_" + Guid.NewGuid().ToString("N");
            var bot = new TradeBot
            {
                Ad = ad,
                Periyot = "G,60",
                Semboller = new List<string> { "IMKBH'EREGL" },
                AlisFiltreler = new List<Filtre> { new Filtre { Ad = "al", Kosul = "{\"fiyat_Kapanis\":{\"Item1\":\"10\",\"Item2\":\"\"}}" } },
                AlisAndMode = false,
                SatisAndMode = true,
                LotMiktar = 5
            };
            // The open position, FIFO buy lots and trade record must all survive the round trip
            // through the file.
            bot.AktifPozisyonlar.Add("IMKBH'EREGL");
            bot.FifoAlislar["IMKBH'EREGL"] = new List<(decimal price, int lot, decimal initLot)> { (10.5m, 5, 0.021m) };
            bot.Islemler.Add(new BotIslemKaydi { Sembol = "IMKBH'EREGL", Yon = "AL", Fiyat = 10.5m, Miktar = 5 });

            // The save can land on disk later, so the load is polled until the bot shows up.
            BotManager.KaydetYeni(bot);
            var okunan = Bekle(() => Kayitli(ad), b => true);

            Assert.NotNull(okunan);
            Assert.Equal("G,60", okunan.Periyot);
            Assert.False(okunan.AlisAndMode);
            Assert.True(okunan.SatisAndMode);
            Assert.Equal(bot.AlisFiltreler[0].Kosul, okunan.AlisFiltreler.Single().Kosul);
            Assert.Contains("imkbh'eregl", okunan.AktifPozisyonlar);
            Assert.Equal((10.5m, 5, 0.021m), okunan.FifoAlislar["IMKBH'EREGL"].Single());
            // Tutar is never set on the record; 10.5 × 5 gives 52.5 once it is loaded back.
            Assert.Equal(52.5m, okunan.Islemler.Single().Tutar);

            // The update is found under the upper-cased name, and only LotMiktar is given a value.
            BotManager.Guncelle(ad, new TradeBot { Ad = ad.ToUpperInvariant(), LotMiktar = 7 });
            okunan = Bekle(() => Kayitli(ad), b => b.LotMiktar == 7);
            Assert.Equal(7, okunan.LotMiktar);
            // The update replaces the entry: exactly one bot with this name, ignoring case,
            // remains.
            Assert.Single(BotManager.Yukle(), b => string.Equals(b.Ad, ad, StringComparison.OrdinalIgnoreCase));

            // Deletion is visible at once, with no polling.
            BotManager.Sil(ad);
            Assert.Null(Kayitli(ad));

            // A file that can't be read is left as it is, not overwritten with the queued bot.
            var dosya = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WELROVIO", "robotlar.json");
            // The current file content is kept so it can be written back in the finally block.
            var yedek = File.ReadAllText(dosya);
            // Setting this static flag to true keeps BotManager's background writer from starting.
            // The test first waits up to 5 seconds for a running writer to finish, and fails if it
            // does not.
            var yaziciAktif = typeof(BotManager).GetField("_yaziciAktif", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.True(SpinWait.SpinUntil(() => !(bool)yaziciAktif.GetValue(null), 5000));
            yaziciAktif.SetValue(null, true);
            try
            {
                // A truncated JSON array. The queued save, the flush, and the delete of an unknown
                // name must all leave these bytes as they are.
                File.WriteAllText(dosya, "[{\"Ad\":");
                BotManager.KaydetYeni(bot);
                BotManager.Flush();
                BotManager.Sil("yok");
                Assert.Equal("[{\"Ad\":", File.ReadAllText(dosya));
            }
            finally
            {
                // The flag is cleared only after the file is restored. The flush can then write
                // the bot that was queued above, which is why Sil runs after it.
                File.WriteAllText(dosya, yedek);
                yaziciAktif.SetValue(null, false);
                BotManager.Flush();
                BotManager.Sil(ad);
            }
        }

        [Fact]
        public void DuzenlenenBotunSatiriGercekDurumunuGosterir()
        {
            // Start capital 10000, current capital 1533, two open positions and one sell with a
            // net result of 1351: each of these shows in its own grid column.
            var ad = "DuzenleBot_" + Guid.NewGuid().ToString("N");
            var bot = new TradeBot { Ad = ad, Periyot = "G", Semboller = new List<string> { "IMKBH'EREGL" }, BaslangicSermaye = 10000m, MevcutSermaye = 1533m, Durum = "Beklemede" };
            bot.AktifPozisyonlar.Add("IMKBH'EREGL");
            bot.AktifPozisyonlar.Add("IMKBH'THYAO");
            bot.Islemler.Add(new BotIslemKaydi { Sembol = "IMKBH'EREGL", Yon = "SAT", NetKarZarar = 1351m });
            BotManager.KaydetYeni(bot);
            // Flush puts the bot on disk before RobotControl builds its grid from the saved list.
            BotManager.Flush();

            // With the background writer held off, the form's own save is written by hand while the
            // dialog is open, as the writer does when it runs before the dialog returns.
            var yaziciAktif = typeof(BotManager).GetField("_yaziciAktif", BindingFlags.NonPublic | BindingFlags.Static);
            SpinWait.SpinUntil(() => !(bool)yaziciAktif.GetValue(null), 5000);
            yaziciAktif.SetValue(null, true);
            // The control fills gridBots with the saved bots when it is created; the row is found
            // there by name.
            var ctl = new RobotControl();
            // The timer only ticks while messages are pumped, which happens inside the dialog that
            // BotDuzenle opens. The timer stops on the first visible RobotKriterForm, runs its
            // private Kaydet, and flushes the save.
            var zamanlayici = new System.Windows.Forms.Timer { Interval = 50 };
            try
            {
                var grid = Alan<DataGridView>(ctl, "gridBots");
                grid.ClearSelection();
                grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Ad"].Value == ad).Selected = true;
                zamanlayici.Tick += (s, e) =>
                {
                    var frm = Application.OpenForms.OfType<RobotKriterForm>().FirstOrDefault(f => f.Visible);
                    if (frm == null) return;
                    zamanlayici.Stop();
                    Cagir(frm, "Kaydet");
                    BotManager.Flush();
                };
                zamanlayici.Start();

                Cagir(ctl, "BotDuzenle");

                var satir = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Ad"].Value == ad);
                // The budget cell shows start and current capital with no decimals, in the current
                // culture.
                Assert.Equal($"{10000m:N0} / {1533m:N0}", satir.Cells["ButceDurumu"].Value);
                Assert.Equal("2", satir.Cells["PozisyonSayisi"].Value);
                Assert.Equal("Beklemede", satir.Cells["Durum"].Value);
                // 1351 / 10000 × 100 = 13.51, so the profit is shown as a percent of the starting
                // capital.
                Assert.Equal($"{13.51m:N2}", satir.Cells["KarZarar"].Value);
            }
            finally
            {
                zamanlayici.Dispose();
                yaziciAktif.SetValue(null, false);
                BotManager.Flush();
                BotManager.Sil(ad);
                ctl.Dispose();
                // RobotControl.UI is static and is cleared so the next test's control does not
                // find this one.
                RobotControl.UI = null;
            }
        }

        [Fact]
        public void CalisanBotSimulasyondaAlipSatar()
        {
            // The bot's values come from a host system that the test registers: line 0 gives
            // the buy signal and line 1 the sell signal.
            var sistemAdi = "RobotTestSinyal_" + Guid.NewGuid().ToString("N");
            cxSistem.Dictionary[sistemAdi] = s =>
            {
                s.Cizgiler[0].Deger = new List<float> { 0f, 1f };
                s.Cizgiler[1].Deger = new List<float> { 0f, 1f };
            };
            // Item1 holds a JSON list that picks one line of the registered system. Its Min of "1"
            // is met by the last value 1, so both the buy filter and the sell filter pass.
            string Kosul(int cizgi) => JsonConvert.SerializeObject(new Dictionary<string, Dictionary<string, string>>
            {
                ["BASIC_SISTEMGETIR"] = new Dictionary<string, string>
                {
                    ["Item1"] = JsonConvert.SerializeObject(new[] { new { Sistem = sistemAdi, CizgiNo = cizgi, Min = "1" } }),
                    ["Item2"] = ""
                }
            });

            var ad = "SimBot_" + Guid.NewGuid().ToString("N");
            var bot = new TradeBot
            {
                Ad = ad,
                Periyot = "G",
                Semboller = new List<string> { "IMKBH'EREGL" },
                AlisFiltreler = new List<Filtre> { new Filtre { Ad = "al", Kosul = Kosul(0) } },
                SatisFiltreler = new List<Filtre> { new Filtre { Ad = "sat", Kosul = Kosul(1) } },
                AlisAndMode = true,
                SatisAndMode = true,
                LotMiktar = 10,
                EmirTipi = "Piyasadan Limite"
            };

            try
            {
                // First round: no position, so the buy filter is read and the bot buys at the ask.
                Calistir(bot, b => b.Islemler.Count >= 1);
                Assert.Equal(new[] { "IMKBH'EREGL" }, bot.AktifPozisyonlar.ToArray());
                var al = bot.Islemler.Single();
                Assert.Equal("AL", al.Yon);
                // 87.55 is the ask the bot bought at; the sell below uses the bid of 87.5.
                Assert.Equal(87.55m, al.Fiyat);
                // The bot has no real-mode setting, so the trade is recorded as a simulation.
                Assert.False(al.GercekModdaMi);

                // The saved copy carries the open position into the next start.
                Assert.Single(Bekle(() => Kayitli(ad), b => b.Islemler.Count == 1).Islemler);

                // Second round: the position is open, so the sell filter is read and the bot sells at the bid.
                Calistir(bot, b => b.Islemler.Count >= 2);
                var sat = bot.Islemler[1];
                Assert.Equal("SAT", sat.Yon);
                Assert.Equal(87.5m, sat.Fiyat);
                Assert.Equal(10, sat.Miktar);
                // (87.5 − 87.55) × 10 lots = −0.5.
                Assert.Equal(-0.5m, sat.BrutKarZarar);
                // The commission is 0.0004 of both legs: (875.5 + 875) × 0.0004 = 0.7002, so the
                // net result is −1.2002.
                Assert.Equal(-0.5m - (875.5m + 875m) * 0.0004m, sat.NetKarZarar);
                Assert.Empty(bot.AktifPozisyonlar);
                // The sell leaves no open position, and the capital moves by exactly the net
                // result.
                Assert.Equal(bot.BaslangicSermaye + sat.NetKarZarar, bot.MevcutSermaye);
            }
            finally
            {
                // The system is removed from the static dictionary so later tests do not see it.
                cxSistem.Dictionary.Remove(sistemAdi);
                BotManager.Flush();
                BotManager.Sil(ad);
            }
        }

        private static void Calistir(TradeBot bot, Func<TradeBot, bool> bitti)
        {
            using (var cts = new CancellationTokenSource())
            {
                // The worker runs on the thread pool while the test thread polls the same bot
                // object it changes.
                var is_ = Task.Run(() => RobotWorker.Calistir(bot, cts.Token));
                Bekle(() => bot, bitti);
                cts.Cancel();
                // The worker is given up to 20 seconds to end after cancellation; the result of
                // this wait is not checked.
                is_.Wait(TimeSpan.FromSeconds(20));
                // The entry is removed by name before the next round runs the same bot.
                RobotWorker.CanliBotlar.Remove(bot.Ad);
            }
            // If the condition never held, the message lists every logged state of this bot.
            Assert.True(bitti(bot), string.Join(" / ", ideal.Services.RobotLogServisi.TumLoglar().Where(l => l.BotAdi == bot.Ad).Select(l => l.Durum)));
        }
    }

    [Collection("WELROVIO klasoru")]
    public class RobotGercekModTests
    {
        [Fact]
        public void GercekModIzniReddedilir()
        {
            // The bot form asks the licence and the host's flag and falls back to simulation.
            using (var frm = new RobotKriterForm())
            {
                // Real mode is chosen first, so the test can see the permission check undo it.
                var rbGercek = Alan<RadioButton>(frm, "rbGercek");
                rbGercek.Checked = true;

                // The wrapper returns a value only so the generic helper can wait on a plain Task.
                BaglamsizBekle(async () => { await (Task)Cagir(frm, "ApplyBotPermissionAsync"); return true; });

                Assert.False(rbGercek.Enabled);
                Assert.False(rbGercek.Checked);
                Assert.True(Alan<RadioButton>(frm, "rbSim").Checked);
                // The reason for the refusal is kept in the button's Tag.
                Assert.EndsWith("gerçek emir kapalı.", (string)rbGercek.Tag);
            }

            // Starting a real-mode bot asks the same check, which refuses.
            var ctl = new RobotControl();
            try
            {
                // The private method returns the pair (allowed, message) inside a Task.
                var (allowed, errorMsg) = BaglamsizBekle(() => (Task<(bool, string)>)Cagir(ctl, "CheckRealTradePermissionAsync"));
                Assert.False(allowed);
                Assert.False(string.IsNullOrWhiteSpace(errorMsg));
            }
            finally
            {
                ctl.Dispose();
                RobotControl.UI = null;
            }
        }
    }

    public class EmirDurumFormTests
    {
        [Fact]
        public void HesaplarEmirlerVePozisyonlarGosterilir()
        {
            // A 3-lot buy on a demo account gives the form an order and a position to show.
            cxPortfolio.Request.ImkbSendOrder(new cxPortfolio.BuySellRecord
            {
                AccountName = "DEMO2", AccountNo = "200001", Symbol = "THYAO", Direction = "Alış",
                Amount = 3, OrderType = "Piyasadan Limite", LocalOrderKey = "emirdurum", Duration = "KIE"
            });

            using (var frm = new EmirDurumForm())
            {
                // With the handle made on the test thread, the form's calls run here in order.
                var _ = frm.Handle;
                // Accounts are listed in the box as "name;number".
                Cagir(frm, "HesaplariYukle");
                Assert.Contains("DEMO2;200001", Alan<ComboBox>(frm, "boxHesaplar").Items.Cast<string>());

                // It is called once with false and once with true. After both calls the log holds
                // the order header, the filled order row and a Lot= position row.
                Cagir(frm, "EmirleriYazdir", "DEMO2;200001", false);
                Cagir(frm, "EmirleriYazdir", "DEMO2;200001", true);

                var log = Alan<RichTextBox>(frm, "txtLog").Text;
                Assert.Contains("=== BEKLEYEN EMİRLER ===", log);
                Assert.Matches(@"THYAO\s+\| Alış\s+\|\s+3 lot @ .*\| Gerçekleşti", log);
                Assert.Matches(@"THYAO\s+\| Lot=\s+3 \|", log);
            }
        }
    }

    [Collection("WELROVIO klasoru")]
    public class RobotDetayFormTests
    {
        [Fact]
        public void IslemlerAlisSatisCiftiOlarakListelenir()
        {
            // Trades in time order: a buy at 10, a sell at 11, then a new buy at 12, each for 10
            // lots.
            var t = DateTime.Today.AddHours(10);
            var bot = new TradeBot { Ad = "DetayBot_" + Guid.NewGuid().ToString("N"), BaslangicSermaye = 1000m };
            bot.Islemler.Add(new BotIslemKaydi { Tarih = t, Sembol = "IMKBH'EREGL", Yon = "AL", Fiyat = 10m, Miktar = 10 });
            bot.Islemler.Add(new BotIslemKaydi { Tarih = t.AddMinutes(5), Sembol = "IMKBH'EREGL", Yon = "SAT", Fiyat = 11m, Miktar = 10, BrutKarZarar = 10m, Komisyon = 0.044m, NetKarZarar = 9.916m });
            bot.Islemler.Add(new BotIslemKaydi { Tarih = t.AddMinutes(9), Sembol = "IMKBH'EREGL", Yon = "AL", Fiyat = 12m, Miktar = 10 });

            using (var frm = new RobotDetayForm(bot))
            {
                var grid = Alan<DataGridView>(frm, "grid");
                // Three trades make two rows, since the sell shares a row with the buy before it.
                Assert.Equal(2, grid.Rows.Count);

                // The open buy comes first, without a sell; the earlier buy is paired with the sell after it.
                var acik = grid.Rows[0];
                Assert.Equal("12", acik.Cells["AlisFiyat"].Value);
                Assert.Equal("-", acik.Cells["SatisFiyat"].Value);

                var kapali = grid.Rows[1];
                Assert.Equal("10", kapali.Cells["AlisFiyat"].Value);
                Assert.Equal("11", kapali.Cells["SatisFiyat"].Value);
                Assert.Equal(9.916m.ToString("N4"), kapali.Cells["NetKZ"].Value);
                // 9.916 / (10 × 10) × 100 = 9.916, shown as 9.92 %. The percent is taken on the
                // buy amount, not on the starting capital of 1000.
                Assert.Equal(9.92m.ToString("N2") + " %", kapali.Cells["NetKZYuzde"].Value);
                Assert.Equal("Simülasyon", kapali.Cells["Mod"].Value);

                // A click on the symbol opens the detail chart on it, stepping through the table's symbols.
                frm.Show();
                Cagir(frm, "Grid_CellClick", grid, new DataGridViewCellEventArgs(grid.Columns["Sembol"].Index, 1));
                using (var detay = Assert.Single(frm.OwnedForms.OfType<ideal.Forms.DetayForm>()))
                {
                    // The two rows share one symbol, so the chart's symbol list holds it only
                    // once.
                    Assert.Equal(new[] { "IMKBH'EREGL" }, Alan<List<string>>(detay, "_semboller"));
                    var sure = DateTime.Now.AddSeconds(15);
                    // Messages are pumped for up to 15 seconds, until the title is set and no
                    // refresh is running.
                    while ((!detay.Text.StartsWith("Sembol Detay Penceresi") || Alan<bool>(detay, "_isRefreshing")) && DateTime.Now < sure)
                    {
                        Application.DoEvents();
                        Thread.Sleep(10);
                    }
                    Assert.StartsWith("Sembol Detay Penceresi - IMKBH'EREGL (", detay.Text);
                    Assert.EndsWith("[G] | Robot: " + bot.Ad, detay.Text);
                }
            }
        }
    }

    [Collection("WELROVIO klasoru")]
    public class RobotControlTests
    {
        [Fact]
        public void SeciliBotBaslatilipDurdurulur()
        {
            // Lot 1 and no real-mode setting: the row should start as a simulation that is ready.
            var ad = "GridBot_" + Guid.NewGuid().ToString("N");
            BotManager.KaydetYeni(new TradeBot { Ad = ad, Periyot = "G", Semboller = new List<string> { "IMKBH'EREGL" }, LotMiktar = 1 });
            Bekle(() => Kayitli(ad), b => true);

            var ctl = new RobotControl();
            try
            {
                var _ = ctl.Handle;
                var grid = Alan<DataGridView>(ctl, "gridBots");
                var satir = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Ad"].Value == ad);
                Assert.Equal("Simülasyon", satir.Cells["Mod"].Value);
                Assert.Equal("Hazır", satir.Cells["Durum"].Value);
                grid.ClearSelection();
                satir.Selected = true;

                // The start completes without waiting, because the bot's run goes into _botTasks.
                Assert.True(((Task)Cagir(ctl, "BaslatAsync")).IsCompleted);
                // The grid cell may be rewritten from the file while its save is still pending, so
                // the saved state is what is checked.
                Assert.Equal("Çalışıyor", Bekle(() => Kayitli(ad), b => b.Aktif && b.Durum == "Çalışıyor").Durum);
                Assert.True(Alan<Dictionary<string, Task>>(ctl, "_botTasks").ContainsKey(ad));

                var calisan = Alan<Dictionary<string, Task>>(ctl, "_botTasks")[ad];
                // Stopping removes the entry at once; the task itself finishes later, so it is
                // polled.
                Cagir(ctl, "StopSelectedBot");
                Assert.False(Alan<Dictionary<string, Task>>(ctl, "_botTasks").ContainsKey(ad));
                Assert.True(Bekle(() => calisan, t => t.IsCompleted).IsCompleted);
                Assert.Contains(ad + " → Bot durduruldu.", Alan<RichTextBox>(ctl, "txtLog").Text);

                // The saved copy goes back to inactive and "Hazır" after the stop.
                var kayitli = Bekle(() => Kayitli(ad), b => !b.Aktif && b.Durum == "Hazır");
                Assert.False(kayitli.Aktif);
                Assert.Equal("Hazır", kayitli.Durum);
            }
            finally
            {
                ctl.Dispose();
                RobotControl.UI = null;
                BotManager.Flush();
                BotManager.Sil(ad);
            }
        }

        [Fact]
        public void YeniBotKaydedilinceHemenGriddeGorunur()
        {
            var ad = "YeniBot_" + Guid.NewGuid().ToString("N");
            // Another write holds the file's lock when the bot is saved and for a moment after.
            var kilit = (SemaphoreSlim)typeof(BotManager).GetField("_yazmaKilidi", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            kilit.Wait();

            var ctl = new RobotControl();
            var zamanlayici = new System.Windows.Forms.Timer { Interval = 50 };
            zamanlayici.Tick += (s, e) =>
            {
                var frm = Application.OpenForms.OfType<RobotKriterForm>().FirstOrDefault();
                if (frm == null || !frm.Visible) return;
                zamanlayici.Stop();
                Alan<TextBox>(frm, "txtAd").Text = ad;
                // The click saves the bot, and the lock is freed 300 ms later from a thread-pool
                // continuation.
                Alan<Button>(frm, "btnKaydet").PerformClick();
                Task.Delay(300).ContinueWith(t => kilit.Release());
            };
            try
            {
                var _ = ctl.Handle;
                zamanlayici.Start();
                // The dialog's message loop drives the timer until the form has been filled and
                // saved.
                Cagir(ctl, "YeniBotEkle");

                // The row must be in the grid as soon as YeniBotEkle returns, even though the file
                // write was still waiting for the lock.
                Assert.Contains(ad, Alan<DataGridView>(ctl, "gridBots").Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Ad"].Value));
            }
            finally
            {
                zamanlayici.Dispose();
                ctl.Dispose();
                RobotControl.UI = null;
                BotManager.Flush();
                BotManager.Sil(ad);
            }
        }
    }
}
