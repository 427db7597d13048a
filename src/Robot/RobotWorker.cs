/*
 * Runs trading bots in a repeating loop, either sending real broker orders or simulating fills
 * locally, and keeps each bot's positions, capital and trade records up to date. Calistir checks
 * every symbol of a bot about every 10 seconds, evaluates its buy or sell filters and calls
 * IslemYap to act. In real mode IslemYap adds an entry to the shared locked list _bekleyenEmirler
 * before sending. EmirListesiniIzle, a one-second background loop, matches those entries to broker
 * order numbers and applies fills to the bot found in CanliBotlar. EmirGerceklesmeSenkronizasyonu
 * adds any missing trade records from broker statements every 5 seconds, finding the bot through
 * the order numbers that EmirTakipServisi stores in a JSON file. The first call to Calistir starts
 * both background loops.
 */
using ideal.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ideal.Domain;
using ideal.Models;


namespace ideal.Robot
{
    /// <summary>
    /// Holds all of its state in static fields, so every running bot and both background loops
    /// share the same pending-order list, the live bot dictionary and the data services. Calistir
    /// runs on the caller's task, while the two watcher loops run on thread-pool tasks started with
    /// Task.Run.
    /// </summary>
    public static class RobotWorker
    {
        /// <summary>
        /// One real order from the moment IslemYap sends it until EmirListesiniIzle removes it
        /// after a final status or a timeout. Simulated orders never create one.
        /// BekleyenAyniEmirVar reads these entries to stop a second order in the same direction
        /// while one is still open.
        /// </summary>
        private class GonderilenEmir
        {
            public string BotAdi { get; set; }
            public string LocalKey { get; set; }
            public string Symbol { get; set; }
            public string Direction { get; set; }
            public double Price { get; set; }
            public double Amount { get; set; }
            /// <summary>
            /// Set when the order is sent, then reset when the broker order number is matched. The
            /// 2-second and 10-second waits in EmirListesiniIzle count from whichever of these two
            /// times is latest.
            /// </summary>
            public DateTime GonderimZamani { get; set; }
            /// <summary>
            /// Stays empty until EmirListesiniIzle finds the matching broker order. At the end of
            /// each watcher pass, entries that still have no number more than 10 seconds after
            /// sending are removed.
            /// </summary>
            public string OrderNo { get; set; }
            public string Durum { get; set; } // SENT, ORDER_MATCHED ...
            /// <summary>
            /// The last status the watcher has normalized (FILLED, CANCELLED, WAITED, FAILED or the
            /// raw broker text). It starts empty, and BekleyenAyniEmirVar treats an empty value as
            /// still pending, so a new entry blocks repeat orders right away.
            /// </summary>
            public string SonDurum { get; set; } = "";
            public string HesapAdi { get; set; } // hangi portföy
            /// <summary>
            /// Holds only the part of the bot's HesapNo before the first '-', trimmed.
            /// </summary>
            public string HesapNo { get; set; }  // portföyün AccountNo’su
            /// <summary>
            /// Snapshot of every order number in every portfolio's order list at send time.
            /// Matching skips these numbers, so an older broker order with the same symbol, side
            /// and account is not taken for this one.
            /// </summary>
            public HashSet<string> OncekiEmirNolar { get; set; } // gönderim anında listede olan emirler

        }


        /// <summary>
        /// A single chart/data service shared by the signal loop, the CRP price lookup in IslemYap
        /// and GetAnlikSatisFiyati.
        /// </summary>
        private static readonly GrafikServisi _grafikServisi = new GrafikServisi();

        /// <summary>
        /// Shared system object taken once from SistemCache. It supplies surface quotes (bid, ask,
        /// FI182), the clock string read by both time-window checks, and chart data.
        /// </summary>
        private static readonly cxSistem sistem = SistemCache.GetOrCreate();
        /// <summary>
        /// Running bots keyed by name with the default case-sensitive comparer. Calistir adds or
        /// replaces the entry on each start, and nothing in this class removes it. The fill watcher
        /// changes only bots found here and skips entries whose bot is absent, leaving those
        /// entries in the list.
        /// </summary>
        public static Dictionary<string, TradeBot> CanliBotlar = new Dictionary<string, TradeBot>();

        /// <summary>
        /// Every read and write of this list takes a lock on the list itself. The watcher loops
        /// take a copy with ToList under the lock and then work on the copy, so entries may be
        /// removed while a pass is still walking its snapshot.
        /// </summary>
        private static readonly List<GonderilenEmir> _bekleyenEmirler = new List<GonderilenEmir>();

        /// <summary>
        /// Set on the first Calistir call, so EmirListesiniIzle and EmirGerceklesmeSenkronizasyonu
        /// are started once per process rather than once per bot.
        /// </summary>
        private static bool _emirIzleyiciBasladi = false;

        /// <summary>
        /// While set, IslemYap uses LotMiktar as is, even in money mode.
        /// </summary>
        [ThreadStatic] private static bool _lotSabit;

        /// <summary>
        /// Commission rate charged on each side of a trade, as a fraction of the trade value.
        /// Example: a 10,000 purchase costs 10,000 × 0.0004 = 4 in commission, and the sale is
        /// charged the same way on its own value.
        /// </summary>
        private static readonly decimal KOMISYON = 0.0004m;

        /// <summary>
        /// Main loop for one bot. It runs until the token is cancelled and swallows errors inside a
        /// pass so that the next pass still runs. Each pass walks bot.Semboller. A symbol with an
        /// open position only considers SAT (first take-profit/stop-loss, then sell filters), and
        /// any other symbol only considers AL through the buy filters. Orders go through IslemYap.
        /// On every exit the finally block sets the UI status and logs the stop.
        /// </summary>
        public static async Task Calistir(TradeBot bot, CancellationToken token)
        {
            // ⭐ KRİTİK – HER ZAMAN çalışıyorsa CanliBotlar’a ekle
            CanliBotlar[bot.Ad] = bot;

            // Restores the saved capital, open positions and trade list of the bot with the same
            // name, ignoring case, so a restarted bot picks up where it left off. Positions are
            // rebuilt as a case-insensitive set, so later Contains checks on symbols ignore case.
            // KalanLotlar, FifoAlislar and GeciciSatislar are not copied here.
            var eskiData = BotManager.Yukle()
                               .FirstOrDefault(b => b.Ad.Equals(bot.Ad, StringComparison.OrdinalIgnoreCase));

            if (eskiData != null)
            {
                // Eski pozisyon ve geliri kopyala
                bot.MevcutSermaye = eskiData.MevcutSermaye;
                bot.AktifPozisyonlar = eskiData.AktifPozisyonlar != null
                        ? new HashSet<string>(eskiData.AktifPozisyonlar, StringComparer.OrdinalIgnoreCase)
                        : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                bot.Islemler = eskiData.Islemler != null
                        ? new List<BotIslemKaydi>(eskiData.Islemler)
                        : new List<BotIslemKaydi>();
            }

            bot.Aktif = true;
            // Counted only for the log message. Pending entries from an earlier run of the same
            // bot stay in the list and keep blocking repeat orders through BekleyenAyniEmirVar.
            List<GonderilenEmir> bekleyenBotEmirleri;
            lock (_bekleyenEmirler)
                bekleyenBotEmirleri = _bekleyenEmirler.Where(e => e.BotAdi == bot.Ad).ToList();
            if (bekleyenBotEmirleri.Count > 0)
            {
                RobotLogServisi.Ekle(new BotLogKaydi
                {
                    BotAdi = bot.Ad,
                    Durum = $"⚙️ {bekleyenBotEmirleri.Count} bekleyen emir bulundu, senkronizasyon başlatılıyor...",
                    Zaman = DateTime.Now
                });
            }
            // Starts the two endless background loops. Neither is tied to the token, so they keep
            // running after this bot stops.
            if (!_emirIzleyiciBasladi)
            {
                _emirIzleyiciBasladi = true;
                EmirListesiniIzle();
                EmirGerceklesmeSenkronizasyonu(); // <== Otomatik Fill senkronizasyonunu başlat
            }
            RobotLogServisi.Ekle(new BotLogKaydi { BotAdi = bot.Ad, Durum = $" botu başlatıldı ({(bot.GercekMod ? "Gerçek" : "Simülasyon")})", Zaman = DateTime.Now });
            try
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // In real mode a lost portfolio login pauses the whole bot. It checks
                        // again every 5 seconds and returns on cancellation. The
                        // OperationCanceledException thrown by Task.Delay is caught below and also
                        // ends in a return, and the finally block still runs.
                        if (bot.GercekMod && bot.Aktif && !cxPortfolio.CheckLogin(bot.HesapAdi))
                        {
                            RobotControl.UI?.ApplyStatus(bot, "Bağlantı Bekleniyor", false);

                            RobotLogServisi.Ekle(new BotLogKaydi
                            {
                                BotAdi = bot.Ad,
                                Durum = $"⚠️ {bot.HesapAdi} portföy bağlantısı kesildi. Bağlantı bekleniyor...",
                                Zaman = DateTime.Now
                            });

                            while (!cxPortfolio.CheckLogin(bot.HesapAdi))
                            {
                                if (token.IsCancellationRequested)
                                    return;

                                await Task.Delay(5000, token);
                            }

                            if (token.IsCancellationRequested)
                                return;

                            RobotControl.UI?.ApplyStatus(bot, "Çalışıyor", true);

                            RobotLogServisi.Ekle(new BotLogKaydi
                            {
                                BotAdi = bot.Ad,
                                Durum = $"✅ {bot.HesapAdi} bağlantısı yeniden kuruldu. Bot kaldığı yerden devam ediyor.",
                                Zaman = DateTime.Now
                            });
                        }

                        // Symbols are handled one after another within a pass. A symbol that sends
                        // an order or is skipped moves on to the next with continue, so each
                        // symbol gets at most one order decision per pass.
                        foreach (var sembol in bot.Semboller)
                        {
                            if (token.IsCancellationRequested) break;

                            // Outside the bot's own time window, nothing new is opened. If
                            // SureBitimindePozisyonKapat is set and the symbol has an open
                            // position with no pending SAT, it is sold without filters, using the
                            // normal lot logic. The symbol is skipped either way.
                            if (bot.SaatKisitAktif && !SaatAraligindaMi(bot.SaatBas, bot.SaatBit))
                            {
                                if (bot.SureBitimindePozisyonKapat &&
                                    bot.AktifPozisyonlar.Any(p => p.Equals(sembol, StringComparison.OrdinalIgnoreCase)) &&
                                    !BekleyenAyniEmirVar(bot, sembol, "SAT"))
                                {
                                    IslemYap(bot, sembol, "SAT", null);
                                }
                                continue;
                            }

                            // The mode comes only from AktifPozisyonlar: a listed symbol is a sell
                            // candidate, and any other symbol is a buy candidate. Because the
                            // direction is fixed here, a symbol with a pending order in that
                            // direction is skipped before any data is fetched.
                            bool satisModu = bot.AktifPozisyonlar.Any(p => p.Equals(sembol, StringComparison.OrdinalIgnoreCase));
                            string yon = satisModu ? "SAT" : "AL";

                            if (BekleyenAyniEmirVar(bot, sembol, yon)) continue;

                            // KAR / ZARAR OTOMATİK KAPAT
                            if (satisModu)   // önce açık olmalı
                            {
                                // Take-profit and stop-loss limits are used as absolute
                                // percentages and apply only when their flag is set and the value
                                // is non-zero. Example: limit 5, average buy 10.00, current bid
                                // 10.60 gives PnL 6%, which is at least 5, so the position is
                                // closed. A bid of 9.40 with a stop of 5 gives −6%, which is at
                                // most −5, so it is closed too. A PnL that cannot be computed
                                // comes back as 0 and closes nothing unless a limit is 0, which is
                                // excluded above.
                                var karY = Math.Abs(bot.KardaKapatYuzde);
                                var zarY = Math.Abs(bot.ZarardaKapatYuzde);

                                bool karAktif = bot.KardaIseKapat && karY > 0;
                                bool zarAktif = bot.ZarardaIseKapat && zarY > 0;

                                if ((karAktif || zarAktif) && !BekleyenAyniEmirVar(bot, sembol, "SAT"))
                                {
                                    // Yüzde PnL’i ölç
                                    decimal yuzdePnL = GetAcikPozisyonYuzdePnL(bot, sembol);

                                    bool getirdi = karAktif && yuzdePnL >= karY;
                                    bool vurdu = zarAktif && yuzdePnL <= -zarY;

                                    if (getirdi || vurdu)
                                    {
                                        // The lot count to sell comes from KalanLotlar, then the
                                        // last AL record, then the bot's LotMiktar. A positive
                                        // count goes straight to an unfiltered SAT and skips the
                                        // filters for this pass.
                                        var aciklot = GetAcikLot(bot, sembol);
                                        if (aciklot > 0)
                                        {
                                            RobotLogServisi.Ekle(new BotLogKaydi
                                            {
                                                BotAdi = bot.Ad,
                                                Sembol = sembol,
                                                Yon = "SAT",
                                                Durum = getirdi
                                                    ? $"✅ KÂRDA KAPAT: PnL%={yuzdePnL:N2} ≥ {karY:N2}"
                                                    : $"🛑 ZARARDA KAPAT: PnL%={yuzdePnL:N2} ≤ -{zarY:N2}",
                                                Zaman = DateTime.Now
                                            });

                                            // Puts the open lot count in LotMiktar for the
                                            // duration of the call and sets _lotSabit so that
                                            // money mode in IslemYap does not recompute the lot
                                            // from ParaMiktar. Both are restored right after.
                                            // IslemYap catches its own exceptions, so the restore
                                            // lines are reached unless something outside that
                                            // catch throws.
                                            var eski = bot.LotMiktar;
                                            bot.LotMiktar = aciklot;
                                            _lotSabit = true;
                                            IslemYap(bot, sembol, "SAT", null); // Filtresiz SAT
                                            _lotSabit = false;
                                            bot.LotMiktar = eski;
                                            continue;
                                        }
                                    }
                                }
                            }
                            // Buy and sell each have their own filter list and AND/OR flag. An
                            // empty or missing list means no signal, and the symbol is skipped for
                            // this direction.
                            var filters = satisModu ? bot.SatisFiltreler : bot.AlisFiltreler;
                            var andMode = satisModu ? bot.SatisAndMode : bot.AlisAndMode;

                            if (filters == null || filters.Count == 0) continue;

                            // 🔹 Bu sembole ait tüm periyotları birleştir (filtre bazlı destek de bu dict'te)
                            var globalPeriyotlar = new HashSet<string>();
                            if (!string.IsNullOrWhiteSpace(bot.Periyot))
                            {
                                foreach (var p in bot.Periyot.Split(',').Select(x => x.Trim()))
                                    if (!string.IsNullOrEmpty(p)) globalPeriyotlar.Add(p);
                            }

                            foreach (var f in filters)
                            {
                                if (!string.IsNullOrWhiteSpace(f.PeriyotlarJson))
                                {
                                    try
                                    {
                                        // A filter whose PeriyotlarJson is invalid or null JSON
                                        // adds nothing here, and the error is ignored.
                                        var fp = JsonConvert.DeserializeObject<List<string>>(f.PeriyotlarJson ?? "[]");
                                        if (fp == null) continue;
                                        foreach (var x in fp.Where(x => !string.IsNullOrWhiteSpace(x)))
                                            globalPeriyotlar.Add(x.Trim());
                                    }
                                    catch { }
                                }
                            }
                            if (globalPeriyotlar.Count == 0) continue;

                            // First pass over the filters. It collects every filter's live values
                            // into tumDegerler, which later supplies the AL price and the "no
                            // data, no order" check. A filter with no own periods falls back to
                            // the first entry of bot.Periyot, or "G" when Periyot is null.
                            var tumDegerler = new List<SistemSonDeger>();
                            foreach (var f in filters)
                            {
                                // Bu filtrenin periyotları
                                var fper = new List<string>();
                                try { fper = JsonConvert.DeserializeObject<List<string>>(f.PeriyotlarJson ?? "[]") ?? new List<string>(); }
                                catch { }

                                // Boşsa botun tekil periyoduna düş
                                if (fper.Count == 0)
                                {
                                    var tekPeriyot = (bot.Periyot ?? "G").Split(',').Select(x => x.Trim()).FirstOrDefault();
                                    if (!string.IsNullOrEmpty(tekPeriyot)) fper.Add(tekPeriyot);
                                }

                                // Filtrenin periyotları için değerleri topla
                                var filtreninDegerleri = new List<SistemSonDeger>();
                                foreach (var per in fper)
                                {
                                    // Fetches the live values of one filter for one period.
                                    // Results from all of the filter's periods are merged into one
                                    // list that keeps each value's Periyot.
                                    var dgs = BotDataServisi.CanliDegerleriGetir(sistem, sembol, per, _grafikServisi, f);
                                    if (dgs != null && dgs.Count > 0)
                                        filtreninDegerleri.AddRange(dgs);
                                }

                                // Eğer filtrenin bu periyotlarından hiç değer gelmediyse bu filtreyi atla
                                if (filtreninDegerleri.Count == 0) continue;

                                // Bu filtrenin verilerini toplu listeye (AND/OR için) ekle
                                tumDegerler.AddRange(filtreninDegerleri);

                                // Filtreyi sadece kendi periyotları altında değerlendir
                                var perGroups = filtreninDegerleri
                                    .Where(x => !string.IsNullOrWhiteSpace(x.Periyot))
                                    .GroupBy(x => x.Periyot.Trim())
                                    .ToList();

                                // Values are grouped by their trimmed period, and values with a
                                // blank period are left out of the groups. When no value has a
                                // period, the filter is evaluated once on all its values.
                                if (perGroups.Count == 0)
                                {
                                    RobotEvaluator.UyarMiFiltreBazli(bot, sembol, new List<Filtre> { f }, filtreninDegerleri, andMode: true, satisModu: satisModu);
                                    continue;
                                }

                                bool filtreAnyPeriyot = perGroups.Any(g =>
                                    RobotEvaluator.UyarMiFiltreBazli(bot, sembol, new List<Filtre> { f }, g.ToList(), andMode: true, satisModu: satisModu)
                                );
                            }

                            // Nothing came back for any filter, so no order is placed for this
                            // symbol in this pass.
                            if (tumDegerler.Count == 0) continue; // OBV/Fiyat/S/R2 gelmedi → emir yok

                            // Second pass, which decides the signal. AND mode starts true and
                            // stops at the first filter that fails. OR mode starts false and stops
                            // at the first filter that passes. Example: with AND and results
                            // [pass, fail], the signal is false after the second filter. With OR
                            // and [fail, pass], it is true. Values are fetched again here rather
                            // than reused from the first pass.
                            bool sinyal = andMode;
                            foreach (var f in filters)
                            {
                                var fper = new List<string>();
                                try { fper = JsonConvert.DeserializeObject<List<string>>(f.PeriyotlarJson ?? "[]") ?? new List<string>(); } catch { }
                                // Unlike the first pass, a filter without its own periods falls
                                // back to all of the bot's comma-separated periods, and there is
                                // no "G" default, so a bot with no Periyot leaves such a filter
                                // with no data and no signal.
                                if (fper.Count == 0 && !string.IsNullOrWhiteSpace(bot.Periyot))
                                    fper = bot.Periyot.Split(',').Select(x => x.Trim()).Where(x => x != "").ToList();

                                var fDegerleri = new List<SistemSonDeger>();
                                foreach (var per in fper)
                                {
                                    var dgs = BotDataServisi.CanliDegerleriGetir(sistem, sembol, per, _grafikServisi, f);
                                    if (dgs != null && dgs.Count > 0) fDegerleri.AddRange(dgs);
                                }

                                // A filter with no live data counts as not met. Within one filter
                                // the periods are OR-ed: the filter passes when any one period's
                                // group passes on its own. Each call uses andMode true with this
                                // single filter.
                                bool fSinyal = false;
                                if (fDegerleri.Count > 0)
                                {
                                    var perGroups = fDegerleri
                                        .Where(x => !string.IsNullOrWhiteSpace(x.Periyot))
                                        .GroupBy(x => x.Periyot.Trim())
                                        .ToList();

                                    if (perGroups.Count == 0)
                                        fSinyal = RobotEvaluator.UyarMiFiltreBazli(bot, sembol, new List<Filtre> { f }, fDegerleri, andMode: true, satisModu: satisModu);
                                    else
                                        fSinyal = perGroups.Any(g => RobotEvaluator.UyarMiFiltreBazli(bot, sembol, new List<Filtre> { f }, g.ToList(), andMode: true, satisModu: satisModu));
                                }

                                if (andMode) { if (!fSinyal) { sinyal = false; break; } }
                                else { if (fSinyal) { sinyal = true; break; } }
                            }

                            if (!sinyal) continue;

                            // Buy path. The price is the "Kapanis" value from the "fiyat" system,
                            // or 0 when that value is absent. The money check uses LotMiktar even
                            // in money mode. Example: price 25.50 and LotMiktar 100 need 2,550 of
                            // MevcutSermaye, and with less than that the symbol is skipped.
                            // IslemYap still prices the order itself from the ask.
                            if (yon == "AL")
                            {
                                // 🔹 Fiyatı burada çekelim (emir bazlı kontrol için)
                                decimal fiyat = Convert.ToDecimal(tumDegerler.FirstOrDefault(x =>
                                    x.SistemAdi == "fiyat" && x.DegerAdi == "Kapanis")?.Deger ?? 0);

                                decimal gerekli = fiyat * bot.LotMiktar;

                                // ❌ Sermaye yetersizse emir gönderme
                                if (bot.MevcutSermaye < gerekli)
                                    continue;

                                // ✅ Yalnızca yeterli para varsa emir gönder
                                IslemYap(bot, sembol, "AL", tumDegerler);
                            }
                            else
                            {
                                // SAT sinyali
                                if (bot.GeciciSatislar.ContainsKey(sembol) &&
                                 bot.GeciciSatislar[sembol].Count > 0 &&
                                 !BekleyenAyniEmirVar(bot, sembol, "SAT"))
                                {
                                    // After partial sales recorded in GeciciSatislar, the rest is
                                    // sold without filters. Example: AL records total 100 lots and
                                    // partial sales total 40, so 60 lots are sold through the same
                                    // lot swap used for take-profit. When the rest is 0 or less,
                                    // control falls through to the normal filtered SAT below.
                                    int toplamAl = bot.Islemler.Where(x => x.Sembol == sembol && x.Yon == "AL").Sum(x => x.Miktar);
                                    int toplamSatD = bot.GeciciSatislar[sembol].Sum(x => x.lot);
                                    int kalan = toplamAl - toplamSatD;

                                    if (kalan > 0)
                                    {
                                        RobotLogServisi.Ekle(new BotLogKaydi
                                        {
                                            BotAdi = bot.Ad,
                                            Sembol = sembol,
                                            Yon = "SAT",
                                            Durum = $"🔁 PARTIAL sonrası kalan {kalan} lot → FİLTRESİZ SAT",
                                            Zaman = DateTime.Now
                                        });

                                        var eski = bot.LotMiktar; bot.LotMiktar = kalan;
                                        _lotSabit = true;
                                        IslemYap(bot, sembol, "SAT", null);
                                        _lotSabit = false;
                                        bot.LotMiktar = eski;
                                        continue;
                                    }
                                }

                                // Normal filtered sell. Contains uses the set's comparer, which is
                                // case-insensitive when the positions were restored from saved
                                // data.
                                if (yon == "SAT" && bot.AktifPozisyonlar.Contains(sembol) && !BekleyenAyniEmirVar(bot, sembol, "SAT"))
                                    IslemYap(bot, sembol, "SAT", tumDegerler);
                            }

                        }
                    }
                    catch (OperationCanceledException) { return; }
                    catch (Exception hata)
                    {
                        // Any other error in a pass is logged with its message, and the loop
                        // continues after the usual wait. Cancellation is handled separately and
                        // ends the method.
                        RobotLogServisi.Ekle(new BotLogKaydi { BotAdi = bot.Ad, Durum = $"HATA: {hata.Message}", Zaman = DateTime.Now });
                    }

                    // Waits 10 seconds between passes. Cancelling during the wait returns at once,
                    // and the finally block still runs.
                    try { await Task.Delay(10000, token); }
                    catch (OperationCanceledException) { return; }
                }
            }
            finally
            {
                // Runs on every exit, including the returns inside the login wait. The bot shows
                // "Beklemede" when it still holds positions and "Hazır" otherwise, and the UI call
                // is skipped when no UI is set.
                var st = (bot.AktifPozisyonlar?.Count ?? 0) > 0 ? "Beklemede" : "Hazır";
                RobotControl.UI?.ApplyStatus(bot, st, false);
                RobotLogServisi.Ekle(new BotLogKaydi { BotAdi = bot.Ad, Durum = "Bot durduruldu.", Zaman = DateTime.Now });
            }

        }

        /// <summary>
        /// Parses a JSON map from a key to a (fiyat, tip) pair. A null or empty string, or any
        /// parse error, gives an empty dictionary instead of an exception.
        /// </summary>
        private static Dictionary<string, (string fiyat, string tip)> DeserializeKosul(string json)
        {
            try
            {
                if (string.IsNullOrEmpty(json)) return new Dictionary<string, (string, string)>();
                return JsonConvert.DeserializeObject<Dictionary<string, (string fiyat, string tip)>>(json);
            }
            catch
            {
                return new Dictionary<string, (string fiyat, string tip)>();
            }
        }

        /// <summary>
        /// Turns a buy or sell decision into an order. It reads a price (the last daily close for
        /// symbols containing "CRP'", otherwise the ask for AL and the bid for SAT), works out the
        /// lot count, and then either sends a real order with a pending entry or records a
        /// simulated fill on the bot at once. Every exception is caught and logged as an order
        /// error, so callers never see one.
        /// </summary>
        private static void IslemYap(TradeBot bot, string sembol, string yon, List<SistemSonDeger> degerler)
        {
            try
            {


                string kisa = SymbolUtil.Clean(sembol);
                var yuzeyselVeri = sistem.YuzeyselVeriOku(sembol);
                // When the surface-data field FI182 equals 1, only buys are refused with a log
                // entry. Sells go on as normal.
                bool brutOrPunis = yuzeyselVeri.FI182 == 1f;
                double bidPrice = yuzeyselVeri.BidPrice;
                double askPrice = yuzeyselVeri.AskPrice;



                // Brüt/cezalı → sadece AL'ı blokla
                if (yon == "AL" && brutOrPunis)
                {
                    RobotLogServisi.Ekle(new BotLogKaydi
                    {
                        BotAdi = bot.Ad,
                        Sembol = sembol,
                        Yon = yon,
                        Durum = $"🚫 {sembol} brüt/cezalı.",
                        Zaman = DateTime.Now
                    });
                    return; // AL durumunda blokla
                }

                decimal fiyat;
                int lot;
                // Symbols containing "CRP'" are priced from the last C value of the daily ("G")
                // chart request. When no chart data comes back, the order is dropped with a
                // warning.
                if (sembol.Contains("CRP'"))
                {
                    // 🔹 CRP → FR Close'dan gelen Kapanis değerini yakala
                    var grafik = _grafikServisi.GrafikVerileriniAl(sistem, sembol, "G", 2, false, true);
                    if (grafik?.C != null && grafik.C.Count > 0)
                        fiyat = Convert.ToDecimal(grafik.C.Last());
                    else
                    {
                        RobotLogServisi.Ekle(new BotLogKaydi
                        {
                            BotAdi = bot.Ad,
                            Sembol = sembol,
                            Yon = yon,
                            Durum = "⚠️ CRP fiyat verisi alınamadı.",
                            Zaman = DateTime.Now
                        });
                        return;
                    }
                }
                else
                {
                    // Normal semboller için BID/ASK fiyatı
                    fiyat = yon == "AL"
                        ? Math.Round((decimal)askPrice, 2)

                        : Math.Round((decimal)bidPrice, 2);
                }

                // Quotes are rounded to 2 decimals with the default banker's rounding, for example
                // an ask of 12.345 gives 12.34. A price of zero or below ends the call with no log
                // entry.
                if (fiyat <= 0) return;

                // Lot hesabı: Para Modu
                lot = bot.LotMiktar;
                if (bot.ParaModu && !_lotSabit)
                {
                    // In money mode, unless a fixed lot count is set for this call, the lot count
                    // is the amount divided by the price, cut down to a whole number. Example:
                    // 1000 / 12.34 gives 81. A result under 1 stops the order.
                    lot = (int)(bot.ParaMiktar / fiyat);
                    if (lot <= 0) return;
                }

                // Real orders are only sent between 10:00 and 17:59 by the system clock, and
                // outside that window the call returns without a log entry. An empty or unparsable
                // clock lets the order through. Simulation has no such limit.
                if (bot.GercekMod)
                {
                    if (!RealOrderSaatAraligindaMi("10:00", "17:59"))
                    {
                        // Saat aralığı dışındaysa gerçek emir gönderme, sadece atla
                        return;
                    }
                }


                if (bot.GercekMod)
                {


                    // A real AL is refused while the symbol is already in AktifPozisyonlar. The
                    // position itself is only added later, by the fill watcher, so
                    // BekleyenAyniEmirVar is what prevents repeat buys while the order is still
                    // open.
                    if (yon == "AL")
                    {
                        // ✅ Aynı sembolde zaten pozisyon varsa AL’ı engelle
                        if (bot.AktifPozisyonlar.Contains(sembol))
                        {
                            RobotLogServisi.Ekle(new BotLogKaydi
                            {
                                BotAdi = bot.Ad,
                                Sembol = sembol,
                                Yon = yon,
                                Durum = "⛔ Pozisyon açıkken tekrar AL engellendi.",
                                Zaman = DateTime.Now
                            });
                            return;
                        }
                    }


                    // 🔹 Portföy login kontrolü
                    if (!cxPortfolio.CheckLogin(bot.HesapAdi))
                    {
                        RobotLogServisi.Ekle(new BotLogKaydi
                        {
                            BotAdi = bot.Ad,
                            Sembol = sembol,
                            Yon = yon,
                            Durum = $"⚠️ {bot.HesapAdi} login yok.",
                            Zaman = DateTime.Now
                        });
                        return;
                    }

                    // The local key is the bot name, symbol and time to the millisecond, for
                    // example "B_SYM_101502123". It is sent with the order and logged.
                    string localKey = bot.Ad + "_" + sembol + "_" + DateTime.Now.ToString("HHmmssfff");
                    string accName = bot.HesapAdi;
                    string accNoRaw = bot.HesapNo ?? string.Empty;
                    string accNo = string.Empty;
                    string accNameFromNo = string.Empty;
                    // Splits HesapNo on '-'. For "123-ABC", accNo becomes "123" and accNameFromNo
                    // "ABC". A value without '-' gives only accNo. The pending entry stores accNo,
                    // while the order itself carries the full HesapNo.
                    var parts = accNoRaw.Split('-');
                    if (parts.Length >= 2)
                    {
                        accNo = parts[0].Trim();
                        accNameFromNo = parts[1].Trim();
                    }
                    else if (parts.Length == 1)
                    {
                        accNo = parts[0].Trim();
                    }
                    // Emir takip listesine kaydet
                    lock (_bekleyenEmirler)
                    {
                        _bekleyenEmirler.Add(new GonderilenEmir
                        {
                            BotAdi = bot.Ad,
                            LocalKey = localKey,
                            Symbol = sembol,
                            Direction = yon,
                            Price = 0,
                            Amount = lot,
                            GonderimZamani = DateTime.Now,
                            HesapAdi = bot.HesapAdi,
                            HesapNo = accNo,
                            Durum = "SENT",
                            OncekiEmirNolar = new HashSet<string>(cxPortfolio.PortfoyDictionary
                                .Where(x => x.Value.ImkbOrderList != null)
                                .SelectMany(x => x.Value.ImkbOrderList)
                                .Select(o => o.OrderNo)),
                        });
                        RobotLogServisi.Ekle(new BotLogKaydi { BotAdi = bot.Ad, Sembol = sembol, Yon = yon, Durum = $"[ORDER-ADD] {_bekleyenEmirler.Count} adet bekleyen var → Son eklenen {sembol}", Zaman = DateTime.Now });
                    }

                    // Sent with the cleaned symbol, a Turkish direction label and the bot's order
                    // type. AL maps to "Alış" and anything else to "Satış". Positions, capital and
                    // trade records are not changed here but when the watcher sees the fill.
                    cxPortfolio.Request.ImkbSendOrder(new cxPortfolio.BuySellRecord
                    {
                        AccountName = bot.HesapAdi,
                        AccountNo = bot.HesapNo,            // <-- Doğrudan HesapNo gönder
                        Symbol = kisa,
                        Direction = yon == "AL" ? "Alış" : "Satış",
                        Amount = lot,
                        OrderType = bot.EmirTipi,
                        LocalOrderKey = localKey,
                        Duration = "KIE"
                    });

                    // Saves the bot as it is after sending. No position or capital has changed at
                    // this point.
                    BotManager.KaydetYeni(bot);

                    RobotLogServisi.Ekle(new BotLogKaydi
                    {
                        BotAdi = bot.Ad,
                        Sembol = sembol,
                        Yon = yon,
                        Durum = $"🚀 Emir gönderildi (LocalKey: {localKey}) → {sembol} {fiyat:N2}",
                        Zaman = DateTime.Now
                    });
                }
                else
                {
                    // The simulation log entry is written before the open-position check below, so
                    // a refused AL also leaves this entry in the log.
                    string durumMesaji = yon == "AL" ? "aldı" : "sattı";
                    RobotLogServisi.Ekle(new BotLogKaydi
                    {
                        BotAdi = bot.Ad,
                        Sembol = sembol,
                        Yon = yon,
                        Durum = $"Simülasyon: {bot.Ad} {sembol} {fiyat:N2} fiyatından {durumMesaji}.",
                        Zaman = DateTime.Now
                    });
                    // Simülasyonda da kuralı öğret:
                    if (yon == "AL")
                    {

                        // ✅ Aynı sembolde zaten pozisyon varsa simülasyonda da engelle
                        if (bot.AktifPozisyonlar.Contains(sembol))
                        {
                            RobotLogServisi.Ekle(new BotLogKaydi
                            {
                                BotAdi = bot.Ad,
                                Sembol = sembol,
                                Yon = yon,
                                Durum = $"⛔ Simülasyon: {sembol} pozisyonu zaten açık, AL iptal.",
                                Zaman = DateTime.Now
                            });
                            return;
                        }
                        // A simulated buy fills at once: the symbol becomes an open position and a
                        // trade record is added, and capital drops by cost plus commission.
                        // Example: price 10 and 100 lots cost 1,000 plus 0.40 commission, so
                        // capital falls by 1,000.40. FifoAlislar and KalanLotlar are not touched
                        // in simulation.
                        bot.AktifPozisyonlar.Add(sembol);
                        var sim = new BotIslemKaydi
                        {
                            Tarih = DateTime.Now,
                            Sembol = sembol,
                            Yon = "AL",
                            Fiyat = fiyat,
                            Miktar = lot,
                            GercekModdaMi = false,
                            Komisyon = fiyat * lot * KOMISYON
                        };
                        bot.Islemler.Add(sim);
                        bot.MevcutSermaye -= (sim.Fiyat * sim.Miktar + sim.Komisyon);
                        BotManager.KaydetYeni(bot);
                        RobotControl.UI?.UpdateBotBasicCells(bot);
                    }
                    else if (yon == "SAT")
                    {
                        // A simulated sell closes the whole quantity of the last AL for this
                        // symbol, at the current bid. Example: bought 100 at 10 and sold at 11.
                        // The gross result is 100, the commissions are 0.40 + 0.44, so the net
                        // result is 99.16, and capital rises by 1,100 − 0.44 = 1,099.56. KarZarar
                        // gets the gross value.
                        var sonAl = bot.Islemler.LastOrDefault(x => x.Sembol == sembol && x.Yon == "AL");
                        if (sonAl == null) // Simülasyon için de satış öncesi AL kontrolü
                        {
                            RobotLogServisi.Ekle(new BotLogKaydi
                            {
                                BotAdi = bot.Ad,
                                Sembol = sembol,
                                Yon = yon,
                                Durum = $"⛔ Simülasyon: {sembol} için açık AL bulunamadı, SAT iptal.",
                                Zaman = DateTime.Now
                            });
                            return;
                        }
                        var sim = new BotIslemKaydi
                        {
                            Tarih = DateTime.Now,
                            Sembol = sembol,
                            Yon = "SAT",
                            Fiyat = fiyat,
                            Miktar = sonAl.Miktar,
                            GercekModdaMi = false,
                            Komisyon = fiyat * sonAl.Miktar * KOMISYON
                        };

                        var satisToplami = sim.Fiyat * sim.Miktar;
                        var alisToplami = sonAl.Fiyat * sonAl.Miktar;
                        var alisKomisyonu = alisToplami * KOMISYON;
                        var satisKomisyonu = satisToplami * KOMISYON;
                        sim.BrutKarZarar = satisToplami - alisToplami;
                        sim.NetKarZarar = (satisToplami - alisToplami) - (alisKomisyonu + satisKomisyonu);
                        // sim.KarZarar ama brüt 
                        sim.KarZarar = sim.BrutKarZarar;
                        bot.Islemler.Add(sim);
                        bot.MevcutSermaye += (satisToplami - satisKomisyonu);
                        bot.AktifPozisyonlar.Remove(sembol);
                        BotManager.KaydetYeni(bot);
                        RobotControl.UI?.UpdateBotBasicCells(bot);
                    }
                }
            }
            catch (Exception hata)
            {
                RobotLogServisi.Ekle(new BotLogKaydi { BotAdi = bot.Ad, Sembol = sembol, Yon = yon, Durum = "Emir hatası: " + hata.Message, Zaman = DateTime.Now });
            }
        }

        /// <summary>
        /// Endless background loop, run about once a second, that follows real orders. For each
        /// portfolio it walks a copy of the pending entries. It first gives each entry a broker
        /// order number, then reacts to status changes. A FILLED status updates the bot's
        /// positions, lots, FIFO buy pool, capital and trade records. CANCELLED or FAILED removes
        /// the entry, and a long-missing order is dropped. Every error is swallowed, so the loop
        /// keeps running.
        /// </summary>
        public static void EmirListesiniIzle()
        {
            Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        foreach (var p in cxPortfolio.PortfoyDictionary)
                        {
                            var orders = p.Value.ImkbOrderList;
                            if (orders == null || orders.Count == 0) continue;

                            List<GonderilenEmir> bekleyenKopya;
                            lock (_bekleyenEmirler)
                                bekleyenKopya = _bekleyenEmirler.ToList();

                            foreach (var emir in bekleyenKopya)
                            {
                                try
                                {
                                    // The bot's account name is cut at the first comma before it
                                    // is compared with the broker's AccountName. The symbol keeps
                                    // only the part after the first apostrophe, so "CRP'ABC"
                                    // becomes "ABC". Among the fitting broker orders the newest by
                                    // OrderDate wins.
                                    string botAccNamePrefix = emir.HesapAdi.Split(',')[0].Trim();
                                    string sade = emir.Symbol.Contains("'") ? emir.Symbol.Split('\'')[1] : emir.Symbol;

                                    // Aynı hesap, sembol ve yöndeki en son emri bul
                                    var gercek = orders
       .Where(o =>
           o.Symbol.Equals(sade, StringComparison.OrdinalIgnoreCase)
           && SymbolUtil.SameSide(o.BuySell, emir.Direction)    // ✅ hem “Alış/Satış” hem “AL/SAT” taraflarına uyar
           && o.AccountName == botAccNamePrefix
           && !emir.OncekiEmirNolar.Contains(o.OrderNo))
       .OrderByDescending(o => o.OrderDate)
       .FirstOrDefault();



                                    // 1) OrderNo eşleşmesi
                                    if (string.IsNullOrEmpty(emir.OrderNo))
                                    {
                                        // Before an OrderNo is known, the newest broker order with
                                        // the same symbol, side and account that was not listed
                                        // when this order was sent is taken as its match. An order
                                        // still unmatched after 10 seconds is dropped once every
                                        // portfolio has been looked at. GonderimZamani is then reset
                                        // so the waits below count from the match.
                                        if (gercek == null) continue;
                                        emir.OrderNo = gercek.OrderNo;
                                        emir.GonderimZamani = DateTime.Now;
                                        emir.Durum = "ORDER_MATCHED";

                                        // OrderNo eşleştikten sonra:
                                        string botAdiTemp = emir.BotAdi;
                                        if (CanliBotlar.TryGetValue(botAdiTemp, out var _))
                                        {
                                            // The order number is stored in EmirTakipServisi only
                                            // when the bot is running, which lets the statement
                                            // sync find the bot later. The entry itself is matched
                                            // either way.
                                            EmirTakipServisi.Kaydet(emir.OrderNo, botAdiTemp, emir.Symbol);
                                            RobotLogServisi.Ekle(new BotLogKaydi
                                            {
                                                BotAdi = botAdiTemp,
                                                Sembol = emir.Symbol,
                                                Yon = emir.Direction,
                                                Durum = $"🔹 OrderNo eşleşti: {emir.OrderNo}",
                                                Zaman = DateTime.Now
                                            });
                                        }

                                        continue;
                                    }



                                    // 2) Minimum bekleme süresi
                                    if ((DateTime.Now - emir.GonderimZamani).TotalSeconds < 2){continue;}

                                    // GERCEK NULL → timeout olasılığı
                                    if (gercek == null)
                                    {
                                        // Time since the match. Together with the 2-second minimum
                                        // above, this gives a new match time to show up in the
                                        // broker lists before it is treated as missing.
                                        var gecen = (DateTime.Now - emir.GonderimZamani).TotalSeconds;

                                        // A matched order that stays missing from every portfolio's
                                        // broker list for more than 10 seconds is dropped and treated as
                                        // cancelled. Under 10 seconds it is left alone.
                                        if (gecen > 10 && !cxPortfolio.PortfoyDictionary.Any(x =>
                                                x.Value.ImkbOrderList != null
                                                && x.Value.ImkbOrderList.Any(o => o.OrderNo == emir.OrderNo)))
                                        {
                                            lock (_bekleyenEmirler)
                                                _bekleyenEmirler.Remove(emir);

                                            RobotLogServisi.Ekle(new BotLogKaydi
                                            {
                                                BotAdi = emir.BotAdi,
                                                Sembol = emir.Symbol,
                                                Yon = emir.Direction,
                                                Durum = "⚠️ WAITED emir Ideal listeden silindi → CANCELLED kabul edildi",
                                                Zaman = DateTime.Now
                                            });
                                        }
                                        continue;
                                    }




                                    // Broker statuses are reduced by substring, checked in this
                                    // order: FILLED, CANCELLED, WAITING (stored as WAITED),
                                    // FAILED. Any other text is kept as it is. A status containing
                                    // both FILLED and CANCELLED therefore counts as FILLED.
                                    string oldDurum = gercek.ExecutionStatus ?? "";

                                    string tempDurum = oldDurum;

                                    if (tempDurum.Contains("FILLED")) tempDurum = "FILLED";
                                    else if (tempDurum.Contains("CANCELLED")) tempDurum = "CANCELLED";
                                    else if (tempDurum.Contains("WAITING")) tempDurum = "WAITED";
                                    else if (tempDurum.Contains("FAILED")) tempDurum = "FAILED";

                                    // Aynı durum → çık
                                    if (tempDurum == emir.SonDurum) continue;
                                    // SonDurum is updated before the bot lookup, so a status is
                                    // acted on once. If its bot is not running, that status is not
                                    // retried on later passes.
                                    emir.SonDurum = tempDurum;


                                    string botAdi = emir.BotAdi;
                                    if (!CanliBotlar.TryGetValue(botAdi, out var bot)) continue;

                                    switch (tempDurum)
                                    {
                                        // Applies a filled order to the running bot. All updates
                                        // are made in memory and then saved with
                                        // BotManager.KaydetYeni, and the pending entry is removed,
                                        // except when no filled amount was found or the bot
                                        // already had enough lots for a buy.
                                        case "FILLED":
                                            {
                                                try
                                                {
                                                    // 1) Normalize sembol
                                                    string original = emir.Symbol;
                                                    // The stored symbol is rebuilt as the bot symbol's
                                                    // prefix plus an apostrophe plus the broker's
                                                    // symbol. For example, "CRP'abc" with broker symbol
                                                    // "ABC" gives "CRP'ABC". A symbol with no apostrophe
                                                    // is kept as the bot had it.
                                                    string gerceksembol = gercek.Symbol;
                                                    string prefix = "";
                                                    if (original.Contains("'"))
                                                        prefix = original.Split('\'')[0];
                                                    string normalizedSymbol = string.IsNullOrEmpty(prefix)
                                                        ? original
                                                        : prefix + "'" + gerceksembol;

                                                    RobotLogServisi.Ekle(new BotLogKaydi
                                                    {
                                                        BotAdi = bot.Ad,
                                                        Sembol = normalizedSymbol,
                                                        Yon = emir.Direction,
                                                        Durum = $"[FILLED] Normalize={normalizedSymbol} Direction={emir.Direction}",
                                                        Zaman = DateTime.Now
                                                    });

                                                    // 2) Toplam gerçek miktar
                                                    int toplamGercek =
                                                        gercek.GAmount > 0
                                                            ? (int)gercek.GAmount
                                                            : (int)(gercek.Amount - gercek.Balance);

                                                    decimal fiyat = (decimal)gercek.Price;
                                                    // The filled amount is GAmount when positive,
                                                    // otherwise Amount minus Balance. Example: Amount
                                                    // 100 and Balance 30 give 70. The direction is AL
                                                    // only when the stored side matches "Alış", and
                                                    // anything else is handled as SAT.
                                                    string normDir = SymbolUtil.SameSide(emir.Direction, "Alış") ? "AL" : "SAT";

                                                    if (toplamGercek <= 0)
                                                    {
                                                        RobotLogServisi.Ekle(new BotLogKaydi
                                                        {
                                                            BotAdi = bot.Ad,
                                                            Sembol = normalizedSymbol,
                                                            Yon = normDir,
                                                            Durum = "[FILLED] toplamGercek=0 → çıkıldı.",
                                                            Zaman = DateTime.Now
                                                        });
                                                        break;
                                                    }

                                                    RobotLogServisi.Ekle(new BotLogKaydi
                                                    {
                                                        BotAdi = bot.Ad,
                                                        Sembol = normalizedSymbol,
                                                        Yon = normDir,
                                                        Durum = $"[FILLED] Yon={normDir} Fiyat={fiyat} ToplamGerceklesen={toplamGercek}",
                                                        Zaman = DateTime.Now
                                                    });

                                                    // -----------------------------------------
                                                    // AL
                                                    // -----------------------------------------
                                                    if (normDir == "AL")
                                                    {
                                                        // Only lots beyond what KalanLotlar already holds
                                                        // are booked as new. Example: 40 lots already held
                                                        // and the order reports 100 filled, so 60 new lots
                                                        // are booked and KalanLotlar becomes 100. When the
                                                        // result is zero or less, nothing is booked and the
                                                        // entry stays in the list.
                                                        int onceki = bot.KalanLotlar.ContainsKey(normalizedSymbol) ? bot.KalanLotlar[normalizedSymbol] : 0;
                                                        int yeni = toplamGercek - onceki;

                                                        RobotLogServisi.Ekle(new BotLogKaydi
                                                        {
                                                            BotAdi = bot.Ad,
                                                            Sembol = normalizedSymbol,
                                                            Yon = "AL",
                                                            Durum = $"[DEBUG-FILLED-AL] toplam={toplamGercek}, onceki={onceki}, yeni={yeni}",
                                                            Zaman = DateTime.Now
                                                        });

                                                        if (yeni <= 0)
                                                        {
                                                            RobotLogServisi.Ekle(new BotLogKaydi
                                                            {
                                                                BotAdi = bot.Ad,
                                                                Sembol = normalizedSymbol,
                                                                Yon = "AL",
                                                                Durum = "[DEBUG-FILLED-AL] yeni<=0 → AL işlemi oluşturulmadı",
                                                                Zaman = DateTime.Now
                                                            });
                                                            break;
                                                        }

                                                        if (!bot.AktifPozisyonlar.Contains(normalizedSymbol))
                                                        {
                                                            bot.AktifPozisyonlar.Add(normalizedSymbol);
                                                            RobotLogServisi.Ekle(new BotLogKaydi
                                                            {
                                                                BotAdi = bot.Ad,
                                                                Sembol = normalizedSymbol,
                                                                Yon = "AL",
                                                                Durum = "[AL] AktifPozisyonlar'a eklendi",
                                                                Zaman = DateTime.Now
                                                            });
                                                        }

                                                        bot.KalanLotlar[normalizedSymbol] = onceki + yeni;

                                                        
                                                        // Capital is reduced by the value of the new lots
                                                        // plus commission. Example: 60 lots at 12 cost 720
                                                        // plus 0.288 commission.
                                                        decimal toplam = fiyat * yeni;
                                                        decimal komisyon = toplam * KOMISYON; // zaten tanımlı 0.0004m
                                                        bot.MevcutSermaye -= (toplam + komisyon);                

                                                        bot.Islemler.Add(new BotIslemKaydi
                                                        {
                                                            Tarih = DateTime.Now,
                                                            Sembol = normalizedSymbol,
                                                            Yon = "AL",
                                                            Fiyat = fiyat,
                                                            Miktar = yeni,
                                                            Komisyon = komisyon,
                                                            BrutKarZarar = 0,
                                                            NetKarZarar = 0,
                                                            GercekModdaMi = true
                                                        });

                                                        RobotLogServisi.Ekle(new BotLogKaydi
                                                        {
                                                            BotAdi = bot.Ad,
                                                            Sembol = normalizedSymbol,
                                                            Yon = "AL",
                                                            Durum = $"[AL] Kayıt: Lot={yeni} Tutar={toplam:N2} Kom={komisyon:N4}",
                                                            Zaman = DateTime.Now
                                                        });

                                                        // Each buy adds a (price, lot, commission) lot to
                                                        // the FIFO pool, oldest first. Sells later use the
                                                        // pool for cost and the average buy price behind
                                                        // take-profit and stop-loss.
                                                        if (!bot.FifoAlislar.ContainsKey(normalizedSymbol))
                                                            bot.FifoAlislar[normalizedSymbol] = new List<(decimal fiyat, int lot, decimal komisyon)>();

                                                        bot.FifoAlislar[normalizedSymbol].Add((fiyat, yeni, komisyon));

                                                        RobotLogServisi.Ekle(new BotLogKaydi
                                                        {
                                                            BotAdi = bot.Ad,
                                                            Sembol = normalizedSymbol,
                                                            Yon = "AL",
                                                            Durum = $"[FIFO-AL] {yeni} lot @ {fiyat} FIFO havuzuna eklendi",
                                                            Zaman = DateTime.Now
                                                        });

                                                        BotManager.KaydetYeni(bot);

                                                        lock (_bekleyenEmirler)
                                                            _bekleyenEmirler.Remove(emir);

                                                        break;
                                                    }

                                                    // -----------------------------------------
                                                    // SAT
                                                    // -----------------------------------------
                                                    if (!bot.KalanLotlar.ContainsKey(normalizedSymbol))
                                                    {
                                                        // A sell for a symbol that has no KalanLotlar entry
                                                        // changes nothing on the bot, and the pending entry
                                                        // is dropped.
                                                        RobotLogServisi.Ekle(new BotLogKaydi
                                                        {
                                                            BotAdi = bot.Ad,
                                                            Sembol = normalizedSymbol,
                                                            Yon = "SAT",
                                                            Durum = "[SAT] Pozisyon yok → break",
                                                            Zaman = DateTime.Now
                                                        });

                                                        lock (_bekleyenEmirler)
                                                            _bekleyenEmirler.Remove(emir);

                                                        break;
                                                    }

                                                    // The whole reported filled amount counts as sold in
                                                    // this update. The sale value minus commission is
                                                    // added to capital before the code checks whether
                                                    // the sale is partial or full.
                                                    int mevcutLot = bot.KalanLotlar[normalizedSymbol];
                                                    int satilanLot = toplamGercek;

                                                    RobotLogServisi.Ekle(new BotLogKaydi
                                                    {
                                                        BotAdi = bot.Ad,
                                                        Sembol = normalizedSymbol,
                                                        Yon = "SAT",
                                                        Durum = $"[SAT] mevcutLot={mevcutLot}, yeniSatilan={satilanLot}",
                                                        Zaman = DateTime.Now
                                                    });

                                                    decimal satisToplam = fiyat * satilanLot;
                                                    decimal satisKomisyon = satisToplam * KOMISYON;
                                                    bot.MevcutSermaye += (satisToplam - satisKomisyon);


                                                    // === PARTIAL SAT ===
                                                    if (satilanLot < mevcutLot)
                                                    {
                                                        // 1) FIFO havuzundan satılan lotların alış maliyetini düş
                                                        int kalanSatilacak = satilanLot;
                                                        // Partial sale. The sold lots are taken from the
                                                        // oldest FIFO lots first, and each lot's commission
                                                        // is split in proportion to the lots used. Example:
                                                        // pool [(10, 30, 0.12), (12, 50, 0.24)] and 40 lots
                                                        // sold. Cost is 10×30 + 12×10 = 420 and buy
                                                        // commission is 0.12 + 0.048 = 0.168, leaving [(12,
                                                        // 40, 0.192)].
                                                        if (!bot.FifoAlislar.ContainsKey(normalizedSymbol))
                                                            bot.FifoAlislar[normalizedSymbol] = new List<(decimal fiyat, int lot, decimal komisyon)>();
                                                        var fifo = bot.FifoAlislar[normalizedSymbol];
                                                        decimal alisMaliyeti = 0m;
                                                        decimal alisKomisyonu = 0m;
                                                        while (kalanSatilacak > 0 && fifo.Count > 0)
                                                        {
                                                            var (alisFiyat, alisLot, alisKom) = fifo[0];
                                                            int kullanilan = Math.Min(alisLot, kalanSatilacak);
                                                            alisMaliyeti += alisFiyat * kullanilan;
                                                            alisKomisyonu += alisKom * ((decimal)kullanilan / alisLot);
                                                            if (kullanilan == alisLot)
                                                                fifo.RemoveAt(0);
                                                            else
                                                                fifo[0] = (alisFiyat, alisLot - kullanilan, alisKom * ((decimal)(alisLot - kullanilan) / alisLot));
                                                            kalanSatilacak -= kullanilan;
                                                        }

                                                        // 2) KalanLotlar ve satışın brüt/net KZ hesabı
                                                        int yeniKalan = mevcutLot - satilanLot;
                                                        // The position stays open with the remaining lots.
                                                        // The trade record's gross result is sale value
                                                        // minus FIFO cost, and its net result also takes off
                                                        // both commissions.
                                                        bot.KalanLotlar[normalizedSymbol] = yeniKalan;

                                                        RobotLogServisi.Ekle(new BotLogKaydi
                                                        {
                                                            BotAdi = bot.Ad,
                                                            Sembol = normalizedSymbol,
                                                            Yon = "SAT",
                                                            Durum = $"[PARTIAL-SAT] YeniKalan={yeniKalan}",
                                                            Zaman = DateTime.Now
                                                        });

                                                        bot.Islemler.Add(new BotIslemKaydi
                                                        {
                                                            Tarih = DateTime.Now,
                                                            Sembol = normalizedSymbol,
                                                            Yon = "SAT",
                                                            Fiyat = fiyat,
                                                            Miktar = satilanLot,
                                                            Komisyon = satisKomisyon,
                                                            BrutKarZarar = satisToplam - alisMaliyeti,
                                                            NetKarZarar = satisToplam - alisMaliyeti - (alisKomisyonu + satisKomisyon),
                                                            GercekModdaMi = true
                                                        });

                                                        BotManager.KaydetYeni(bot);
                                                        lock (_bekleyenEmirler)
                                                            _bekleyenEmirler.Remove(emir);

                                                        break;
                                                    }

                                                    // === FULL SAT ===
                                                    if (satilanLot == mevcutLot)
                                                    {
                                                        // Full sale. Cost is taken from the FIFO pool in the
                                                        // same way, and then the position, its KalanLotlar
                                                        // entry and the FIFO pool for the symbol are all
                                                        // cleared. If the pool holds fewer lots than were
                                                        // sold, only the lots present are counted as cost.
                                                        if (!bot.FifoAlislar.ContainsKey(normalizedSymbol))
                                                            bot.FifoAlislar[normalizedSymbol] = new List<(decimal fiyat, int lot, decimal komisyon)>();
                                                        var fifo = bot.FifoAlislar[normalizedSymbol];
                                                        int kalanSatilacak = satilanLot;
                                                        decimal alisMaliyeti = 0m;
                                                        decimal alisKomisyonu = 0m;
                                                        while (kalanSatilacak > 0 && fifo.Count > 0)
                                                        {
                                                            var (alisFiyat, alisLot, alisKom) = fifo[0];
                                                            int kullanilan = Math.Min(alisLot, kalanSatilacak);
                                                            alisMaliyeti += alisFiyat * kullanilan;
                                                            alisKomisyonu += alisKom * ((decimal)kullanilan / alisLot);
                                                            if (kullanilan == alisLot)
                                                                fifo.RemoveAt(0);
                                                            else
                                                                fifo[0] = (alisFiyat, alisLot - kullanilan, alisKom * ((decimal)(alisLot - kullanilan) / alisLot));
                                                            kalanSatilacak -= kullanilan;
                                                        }

                                                        // Example: sold 50 at 13 (650, commission 0.26)
                                                        // against FIFO cost 600 with buy commission 0.24.
                                                        // The gross result is 50 and the net result is
                                                        // 49.50.
                                                        decimal brutKZ = satisToplam - alisMaliyeti;
                                                        decimal netKZ = brutKZ - (satisKomisyon + alisKomisyonu);

                                                        bot.Islemler.Add(new BotIslemKaydi
                                                        {
                                                            Tarih = DateTime.Now,
                                                            Sembol = normalizedSymbol,
                                                            Yon = "SAT",
                                                            Fiyat = fiyat,
                                                            Miktar = satilanLot,
                                                            Komisyon = satisKomisyon,
                                                            BrutKarZarar = brutKZ,
                                                            NetKarZarar = netKZ,
                                                            GercekModdaMi = true
                                                        });

                                                        bot.AktifPozisyonlar.Remove(normalizedSymbol);
                                                        bot.KalanLotlar.Remove(normalizedSymbol);
                                                        bot.FifoAlislar[normalizedSymbol].Clear();

                                                        RobotLogServisi.Ekle(new BotLogKaydi
                                                        {
                                                            BotAdi = bot.Ad,
                                                            Sembol = normalizedSymbol,
                                                            Yon = "SAT",
                                                            Durum = $"[FIFO FULL-SAT] Brut={brutKZ:N2} Net={netKZ:N2}",
                                                            Zaman = DateTime.Now
                                                        });

                                                        BotManager.KaydetYeni(bot);

                                                        lock (_bekleyenEmirler)
                                                            _bekleyenEmirler.Remove(emir);

                                                        break;
                                                    }

                                                    // Reached when more lots were reported sold than
                                                    // KalanLotlar holds. Only a log line is written
                                                    // before the entry is removed.
                                                    RobotLogServisi.Ekle(new BotLogKaydi
                                                    {
                                                        BotAdi = bot.Ad,
                                                        Sembol = normalizedSymbol,
                                                        Yon = "SAT",
                                                        Durum = "[SAT] Beklenmeyen durum → break",
                                                        Zaman = DateTime.Now
                                                    });

                                                    lock (_bekleyenEmirler)
                                                        _bekleyenEmirler.Remove(emir);

                                                    break;
                                                }
                                                catch (Exception ex)
                                                {
                                                    // An error inside the FILLED branch is logged and
                                                    // the entry is kept. Because SonDurum is already
                                                    // FILLED, later passes skip it unless the broker
                                                    // status changes.
                                                    RobotLogServisi.Ekle(new BotLogKaydi
                                                    {
                                                        BotAdi = bot.Ad,
                                                        Sembol = "",
                                                        Yon = "",
                                                        Durum = "[FILLED-EXCEPTION] " + ex.Message,
                                                        Zaman = DateTime.Now
                                                    });
                                                    break;
                                                }
                                            }

                                        // A cancelled or failed order is removed from the list
                                        // with no change to the bot, so a new order in that
                                        // direction becomes possible.
                                        case "CANCELLED":
                                        case "FAILED":
                                            lock (_bekleyenEmirler)
                                                _bekleyenEmirler.Remove(emir);
                                            break;

                                        // A waiting order stays in the list with no log entry, and
                                        // it keeps blocking repeat orders.
                                        case "WAITED":
                                            // Sadece bekleniyor loguna yazma → log spam yapıyordu
                                            break;
                                    }
                                }
                                catch { }
                            }
                        }

                        // At the end of every pass, any entry that got no broker order number
                        // within 10 seconds of sending is dropped.
                        lock (_bekleyenEmirler)
                            _bekleyenEmirler.RemoveAll(e => string.IsNullOrEmpty(e.OrderNo) && (DateTime.Now - e.GonderimZamani).TotalSeconds > 10);
                    }
                    catch { }

                    // Waits one second between passes. The loop has no exit and no token.
                    await Task.Delay(1000);
                }
            });
        }


        // ================= EMİR GERÇEKLEŞME SENKRONIZASYONU =================
        public static void EmirGerceklesmeSenkronizasyonu()
        {

            // Endless background loop, run every 5 seconds, that copies broker trade statements
            // into the saved trade lists. Statements are read as dynamic objects. A statement is
            // used only when its symbol and order number were stored by EmirTakipServisi, and the
            // bot is loaded from saved data each time rather than taken from CanliBotlar.
            Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        foreach (var p in cxPortfolio.PortfoyDictionary)
                        {
                            var pf = p.Value;
                            IEnumerable<dynamic> statements = SafeGet(() => pf.ImkbStatementList);
                            if (statements == null) continue;

                            foreach (var s in statements)
                            {
                                string sembol = SafeGet(() => (string)s.Symbol) ?? "";
                                string orderNo = SafeGet(() => (string)s.OrderNo) ?? "";
                                string buySell = SafeGet(() => (string)s.BuySell) ?? "";
                                decimal fiyat = 0m;
                                // The price comes from TradePrice, or LastPrice when TradePrice
                                // cannot be converted. A statement with neither, or with a null
                                // Amount, is skipped. A missing TradeDate becomes
                                // DateTime.MinValue through SafeGet.
                                try { fiyat = Convert.ToDecimal(s.TradePrice); }
                                catch { try { fiyat = Convert.ToDecimal(s.LastPrice); } catch { continue; } }
                                if (s.Amount == null) continue;
                                int miktar = Convert.ToInt32(s.Amount);
                                DateTime tarih = SafeGet(() => (DateTime)s.TradeDate);

                                if (string.IsNullOrEmpty(sembol) || fiyat <= 0) continue;

                                // The lookup key is the statement's symbol exactly as reported
                                // plus the order number. It only hits when that matches the symbol
                                // text used when the order number was registered.
                                var botAdi = EmirTakipServisi.Bul(sembol, orderNo);
                                if (string.IsNullOrEmpty(botAdi)) continue;

                                var botlar = BotManager.Yukle();
                                var ilgiliBot = botlar.FirstOrDefault(b => b.Ad.Equals(botAdi, StringComparison.OrdinalIgnoreCase));
                                if (ilgiliBot == null) continue;

                                // A statement counts as already recorded when any trade has the
                                // same symbol (ignoring case), the same price and the same
                                // direction. Quantity and date are not compared, so a second fill
                                // at the same price is not added.
                                bool varMi = ilgiliBot.Islemler.Any(x => x.Sembol.Equals(sembol, StringComparison.OrdinalIgnoreCase) && x.Fiyat == fiyat && x.Yon == (buySell.StartsWith("A") ? "AL" : "SAT"));
                                if (!varMi)
                                {
                                    // A BuySell value starting with "A" is a buy, and everything
                                    // else is a sell.
                                    string yon = buySell.StartsWith("A") ? "AL" : "SAT";
                                    var yeni = new BotIslemKaydi
                                    {
                                        Tarih = tarih,
                                        Sembol = sembol,
                                        Yon = yon,
                                        Fiyat = fiyat,
                                        Miktar = miktar,
                                        GercekModdaMi = true,
                                        KarZarar = 0
                                    };


                                    if (yon == "SAT")
                                    {
                                        // A sell's result is (sell price − last buy price) × sell
                                        // quantity, written on both the new record and that buy.
                                        // Example: sold 50 at 11 after buying at 10, so both
                                        // records get 50. Capital is not changed here.
                                        var alis = ilgiliBot.Islemler.LastOrDefault(x => x.Sembol.Equals(sembol, StringComparison.OrdinalIgnoreCase) && x.Yon == "AL");
                                        if (alis != null)
                                        {
                                            decimal kz = (yeni.Fiyat - alis.Fiyat) * yeni.Miktar;
                                            yeni.KarZarar = kz;
                                            alis.KarZarar = kz;
                                        }
                                    }

                                    ilgiliBot.Islemler.Add(yeni);
                                    BotManager.KaydetYeni(ilgiliBot);
                                    RobotLogServisi.Ekle(new BotLogKaydi
                                    {
                                        BotAdi = ilgiliBot.Ad,
                                        Sembol = sembol,
                                        Yon = yon,
                                        Durum = $"🔄 Gerçekleşme senkronize edildi → {sembol} {yon} {fiyat:N2}",
                                        Zaman = DateTime.Now
                                    });
                                }
                            }
                        }
                    }
                    catch (Exception hata)
                    {
                        // Any error ends the current pass early. It is logged under the name
                        // "Sistem", and the loop tries again after 5 seconds.
                        RobotLogServisi.Ekle(new BotLogKaydi
                        {
                            BotAdi = "Sistem",
                            Durum = $"[SYNC ERROR] {hata.Message}",
                            Zaman = DateTime.Now
                        });
                    }
                    await Task.Delay(5000);
                }
            });
        }


        /// <summary>
        /// Runs the getter and returns default(T) on any exception: null for strings,
        /// DateTime.MinValue for dates. This lets a missing dynamic member count as empty instead
        /// of stopping the statement loop.
        /// </summary>
        private static T SafeGet<T>(Func<T> func)
        {
            try { return func(); } catch { return default(T); }
        }

        /// <summary>
        /// Tells whether this bot has an unfinished pending order for the same symbol and side.
        /// Symbols are compared case-insensitively after the apostrophe prefix is dropped. FILLED,
        /// CANCELLED and FAILED never block. Empty, SENT, ORDER_MATCHED, WAITED and QUEUED block.
        /// Any other status is logged and also blocks.
        /// </summary>
        private static bool BekleyenAyniEmirVar(TradeBot bot, string symbol, string yon)
        {
            lock (_bekleyenEmirler)
            {
                var botunBekleyenEmirleri = _bekleyenEmirler
                    .Where(e => e.BotAdi.Equals(bot.Ad, StringComparison.OrdinalIgnoreCase)).ToList();

                if (botunBekleyenEmirleri.Count == 0) return false;

                var cleanSym = symbol.Contains("'") ? symbol.Split('\'')[1] : symbol;

                foreach (var e in botunBekleyenEmirleri)
                {
                    var eSym = e.Symbol.Contains("'") ? e.Symbol.Split('\'')[1] : e.Symbol;

                    // 🔹 Sembol eşleşmiyorsa geç
                    if (!eSym.Equals(cleanSym, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // 🔹 Sadece aynı Buy/Sell yönündeki bekleyenler engeller
                    if (!SymbolUtil.SameSide(e.Direction, yon))
                        continue;

                    string st = e.SonDurum ?? "";

                    // 🔸 Bitmiş durumlarda blok yok
                    if (st == "FILLED" || st == "CANCELLED" || st == "FAILED")
                        continue;

                    // 🔸 Nötr durumlarda emir hâlâ bekliyor → blokla
                    if (st == "" || st == "SENT" || st == "ORDER_MATCHED" || st == "WAITED" || st == "QUEUED")
                        return true;

                    // 🔹 Bilinmeyen durum → logla ve blokla
                    RobotLogServisi.Ekle(new BotLogKaydi
                    {
                        BotAdi = bot.Ad,
                        Sembol = e.Symbol,
                        Yon = yon,
                        Durum = $"⛔ [DEBUG] Bilinmeyen durum ({st}) → Yeni emir BLOKLANDI.",
                        Zaman = DateTime.Now
                    });

                    return true;
                }

                return false;


            }
        }

        /// <summary>
        /// Checks the system clock against a window that may pass midnight. Example: 22:00–02:00
        /// with the clock at 01:00 is inside, because start &gt; end switches to an OR test. An
        /// empty or unparsable clock or bound counts as inside.
        /// </summary>
        private static bool SaatAraligindaMi(string basHHmm, string bitHHmm)
        {
            var trNow = sistem.Saat;
            if (string.IsNullOrWhiteSpace(trNow)) return true;
            if (!TimeSpan.TryParse(trNow, out var now)) return true;
            if (!TimeSpan.TryParse(basHHmm, out var start)) return true;
            if (!TimeSpan.TryParse(bitHHmm, out var end)) return true;

            if (start <= end) return now >= start && now <= end;
            else return now >= start || now <= end;
        }

        /// <summary>
        /// Same check without the midnight case: a window whose start is later than its end is
        /// never met. An empty or unparsable clock or bound lets the order through.
        /// </summary>
        private static bool RealOrderSaatAraligindaMi(string basHHmm, string bitHHmm)
        {
            var trNow = sistem.Saat; // cxSistem.Saat
            if (string.IsNullOrWhiteSpace(trNow)) return true;
            if (!TimeSpan.TryParse(trNow, out var now)) return true;
            if (!TimeSpan.TryParse(basHHmm, out var start)) return true;
            if (!TimeSpan.TryParse(bitHHmm, out var end)) return true;

            return now >= start && now <= end;
        }


        /// <summary>
        /// Current sell price used for PnL. "CRP'" symbols use the last daily close. Other symbols
        /// use the bid rounded to 2 decimals. Missing data or a non-positive bid returns 0, which
        /// makes the PnL 0.
        /// </summary>
        private static decimal GetAnlikSatisFiyati(string sembol)
        {
            // CRP'li semboller için kapanış (satış yaklaşımı)
            if (sembol.Contains("CRP'"))
            {
                var g = _grafikServisi.GrafikVerileriniAl(sistem, sembol, "G", 2, false, true);
                if (g?.C != null && g.C.Count > 0)
                    return Convert.ToDecimal(g.C[g.C.Count - 1]);
                return 0m;
            }

            // Diğer semboller için yüzeysel veri
            var y = sistem.YuzeyselVeriOku(sembol);
            if (y == null) return 0m;

            decimal bid = (decimal)y.BidPrice; // SATIŞ
            if (bid <= 0) return 0m;
            return Math.Round(bid, 2);
        }

        /// <summary>
        /// Open lot count for a symbol: the positive KalanLotlar value first, then the quantity of
        /// the last AL record, and finally the bot's LotMiktar. KalanLotlar is looked up by exact
        /// key, so a symbol that was rebuilt when its fill was recorded may only be found through
        /// the AL-record step.
        /// </summary>
        private static int GetAcikLot(TradeBot bot, string sembol)
        {
            // 1) FIFO + KalanLotlar varsa hızlı
            if (bot.KalanLotlar != null && bot.KalanLotlar.TryGetValue(sembol, out var kl) && kl > 0)
                return kl;

            // 2) Fallback: son AL'un miktarı
            var lastAl = bot.Islemler?.LastOrDefault(x => x.Sembol.Equals(sembol, StringComparison.OrdinalIgnoreCase) && x.Yon == "AL");
            return lastAl?.Miktar ?? bot.LotMiktar; // son çare: bot ayarı
        }

        /// <summary>
        /// Percentage result of an open position against the average buy price. Example: average 10
        /// and bid 9.50 give (9.50 − 10) / 10 × 100 = −5. When either price is missing, the result
        /// is 0.
        /// </summary>
        private static decimal GetAcikPozisyonYuzdePnL(TradeBot bot, string sembol)
        {
            // Ortalama AL fiyatı (FIFO’dan ağırlıklı ortalama)
            decimal avgAl = GetAvgOpenBuyPrice(bot, sembol);
            if (avgAl <= 0) return 0m;

            decimal cur = GetAnlikSatisFiyati(sembol);
            if (cur <= 0) return 0m;

            return (cur - avgAl) / avgAl * 100m;
        }

        /// <summary>
        /// Lot-weighted average of the FIFO pool, skipping lots of zero or fewer. Example: (10, 30)
        /// and (12, 50) give (300 + 600) / 80 = 11.25. With no usable pool, the price of the last
        /// AL record is used, or 0 when there is none.
        /// </summary>
        private static decimal GetAvgOpenBuyPrice(TradeBot bot, string sembol)
        {
            // FIFO: açık alım kayıtlarından ağırlıklı ortalama
            if (bot.FifoAlislar != null &&
                bot.FifoAlislar.TryGetValue(sembol, out var fifo) && fifo != null && fifo.Count > 0)
            {
                decimal toplamTutar = 0m;
                int toplamLot = 0;
                foreach (var f in fifo)
                {
                    var p = f.price;
                    var lot = f.lot;
                    if (lot <= 0) continue;
                    toplamTutar += p * lot;
                    toplamLot += lot;
                }
                if (toplamLot > 0) return toplamTutar / toplamLot;
            }

            // Fallback: son AL işlemi
            var lastAl = bot.Islemler?.FindLast(x => x.Sembol.Equals(sembol, StringComparison.OrdinalIgnoreCase) && x.Yon == "AL");
            return lastAl?.Fiyat ?? 0m;
        }

        /// <summary>
        /// Drops every pending entry of the named bot, with the name compared ignoring case.
        /// Afterwards BekleyenAyniEmirVar no longer blocks that bot, and the watcher no longer
        /// tracks its sent orders.
        /// </summary>
        public static void TemizleBekleyenEmirler(string botAdi)
        {
            lock (_bekleyenEmirler)
            {
                _bekleyenEmirler.RemoveAll(e => e.BotAdi.Equals(botAdi, StringComparison.OrdinalIgnoreCase));
            }
        }


        /// <summary>
        /// Keeps a map from "symbol|orderNo" to bot name in emir_kayit.json under the application
        /// base directory. The fill watcher writes to it and the statement sync reads from it, and
        /// the file keeps the map across restarts. The static constructor loads it before first
        /// use.
        /// </summary>
        public static class EmirTakipServisi
        {
            private static readonly string DosyaYolu =
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "emir_kayit.json");

            private static Dictionary<string, string> _emirKayitlari ;

            static EmirTakipServisi()
            {
                _emirKayitlari = new Dictionary<string, string>();
                Yükle();
            }

            public static void Kaydet(string orderNo, string botAdi, string sembol)
            {
                if (string.IsNullOrEmpty(orderNo)) return;

                var key = sembol + "|" + orderNo;
                // The first bot stored for a key keeps it, and later calls with the same key are
                // ignored without rewriting the file. Each new key rewrites the whole file.
                if (!_emirKayitlari.ContainsKey(key))
                {
                    _emirKayitlari[key] = botAdi;
                    KaydetDiske();
                }
            }

            /// <summary>
            /// Returns null when the map is empty or the key is absent. The key format must match
            /// Kaydet's, symbol text included.
            /// </summary>
            public static string Bul(string sembol, string orderNo)
            {
                if (_emirKayitlari == null || _emirKayitlari.Count == 0) return null;

                var key = sembol + "|" + orderNo;
                return _emirKayitlari.TryGetValue(key, out var bot) ? bot : null;
            }

            private static void KaydetDiske()
            {
                // The whole map is written as indented JSON. A write error is ignored, so the
                // entry exists only in memory until a later write succeeds.
                try { File.WriteAllText(DosyaYolu, JsonConvert.SerializeObject(_emirKayitlari, Formatting.Indented)); }
                catch { }
            }

            private static void Yükle()
            {
                try
                {
                    // A missing file leaves the empty map from the constructor. An unreadable
                    // file, invalid JSON or a null result also gives an empty map, so earlier
                    // mappings are then lost for the statement sync.
                    if (File.Exists(DosyaYolu))
                        _emirKayitlari = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(DosyaYolu))
                                         ?? new Dictionary<string, string>();
                }
                catch
                {
                    _emirKayitlari = new Dictionary<string, string>();
                }
            }
        }





    }
}
