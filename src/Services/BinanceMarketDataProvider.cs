/*
 * Serves candle series for Binance symbols from a store shared by all instances and fills it from
 * the disk cache before each read. It also manages which symbol/period pairs the live polling
 * service keeps current. A requested period is normalized and mapped to a source period, and
 * store, disk, refresh and subscription calls all work on that source period; derived periods are
 * built from its snapshot afterwards. Live configuration is held in three sets guarded by one
 * lock, while subscribe and unsubscribe calls run outside it. Ratio series divide one symbol's
 * bars by another's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ideal.Models;
using ideal.Services.Binance;

namespace ideal.Services
{
    public sealed class BinanceMarketDataProvider
    {
        private readonly BinanceRestService _restService = new BinanceRestService();

        /// <summary>
        /// Every static member here is shared by all provider instances, so caches and
        /// subscriptions outlive any one instance; only _restService belongs to an instance.
        /// </summary>
        private static readonly BinanceDiskCacheService _diskCache = new BinanceDiskCacheService(null);
        private static readonly BinanceBarStore _store = new BinanceBarStore();
        private static readonly BinanceHistoryLoader _historyLoader = new BinanceHistoryLoader(_store);
        private static readonly BinanceLivePollingService _pollingService = new BinanceLivePollingService(_store);
        private static readonly HashSet<string> _configuredSymbols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> _configuredRequestedPeriyots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> _activeMasterPeriyots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _configSync = new object();
        /// <summary>
        /// Runs once before the class is first used, so polling starts right away with 1000 as the
        /// poll interval and at most four parallel requests, even before any subscription exists.
        /// </summary>
        static BinanceMarketDataProvider()
        {
            _pollingService.PollIntervalMs = 1000;
            _pollingService.MaxParallelRequests = 4;
            _pollingService.Start();
        }
        /// <summary>
        /// Reads always go to the source period: the snapshot is taken with
        /// GetSourceBarCountForRequest bars of the source, then rebuilt by
        /// BinanceDerivedPeriodService when the period is derived. Any exception yields an empty
        /// series carrying only Sembol.
        /// </summary>
        public GrafikVerileri GetGrafikVerileri(string sembol, string periyot, int barCount)
        {
            try
            {
                string normalizedPeriyot = BinancePeriyotHelper.NormalizePeriyot(periyot);
                string sourcePeriyot = BinancePeriyotHelper.GetSourcePeriyot(normalizedPeriyot);
                int sourceBarCount = BinancePeriyotHelper.GetSourceBarCountForRequest(normalizedPeriyot, barCount);

                // Snapshot mutlaka disk → store sırasıyla hazırlanmalı
                EnsureDiskBaseLoaded(sembol, sourcePeriyot);
                // Taken after the disk step, so a store that was empty or shorter than the disk
                // copy already holds the disk bars.
                var gvSource = _store.GetSnapshot(sembol, sourcePeriyot, sourceBarCount);

                if (!BinancePeriyotHelper.IsDerivedPeriyot(normalizedPeriyot))
                {
                    return gvSource;
                }

                return BinanceDerivedPeriodService.Build(sembol, normalizedPeriyot, gvSource, barCount);
            }
            catch
            {
                return new GrafikVerileri { Sembol = sembol };
            }
        }

        /// <summary>
        /// Replaces the store history with the disk copy only when the disk has more closes. With
        /// 500 bars on disk and 200 in the store, the disk wins; with 600 in the store, nothing
        /// changes. An empty or missing disk entry is ignored.
        /// </summary>
        private static void EnsureDiskBaseLoaded(string sembol, string periyot)
        {
            var disk = _diskCache.Load(sembol, periyot);
            if (disk == null || disk.C == null || disk.C.Count == 0)
                return;

            // int.MaxValue asks for the whole series, so full lengths are compared; a missing
            // series counts as 0.
            int currentCount = _store.GetSnapshot(sembol, periyot, int.MaxValue)?.C?.Count ?? 0;

            // Store daha küçükse veya hiç yoksa diskten kur
            if (disk.C.Count > currentCount)
            {
                _store.SetHistory(sembol, periyot, disk);
            }
        }


        /// <summary>
        /// Both legs go through the single-symbol overload, so each gets disk loading and
        /// derived-period building before the division. On failure the empty result carries no
        /// Sembol.
        /// </summary>
        public GrafikVerileri GetGrafikVerileri(string sembol1, string sembol2, string periyot, int barCount)
        {
            try
            {
                var gv1 = GetGrafikVerileri(sembol1, periyot, barCount);
                var gv2 = GetGrafikVerileri(sembol2, periyot, barCount);
                return BuildRatioSeries(sembol1, sembol2, gv1, gv2, barCount);
            }
            catch
            {
                return new GrafikVerileri();
            }
        }

        /// <summary>
        /// Names are built as CRP' plus the symbol plus _BNC for spot or _FBNC for futures. The
        /// combined mode fetches both markets separately and merges them case-insensitively. Any
        /// failure returns an empty array.
        /// </summary>
        public string[] GetAllSymbols(string marketMode = "Spot")
        {
            try
            {
                string normalized = BinanceRestService.NormalizeMarketMode(marketMode);
                var list = _restService.GetUsdtSymbolsAsync(normalized).GetAwaiter().GetResult();
                if (normalized == "Spot + Future")
                {
                    var spot = _restService.GetUsdtSymbolsAsync("Spot").GetAwaiter().GetResult().Select(x => "CRP'" + x + "_BNC");
                    var future = _restService.GetUsdtSymbolsAsync("Future").GetAwaiter().GetResult().Select(x => "CRP'" + x + "_FBNC");
                    return spot.Concat(future).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                }

                // Every mode other than Future gets the spot suffix.
                string suffix = normalized == "Future" ? "_FBNC" : "_BNC";
                return list.Select(x => "CRP'" + x + suffix).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Gives the percent change of the last close against the one before: closes 100 then 103
        /// give 3. Fewer than two closes, or a zero previous close, give 0 instead of an error.
        /// </summary>
        public float GetYuzdePeriyot(string sembol, string periyot)
        {
            var gv = GetGrafikVerileri(sembol, periyot, 3);
            if (gv == null || gv.C == null || gv.C.Count < 2)
                return 0f;

            float currentClose = gv.C[gv.C.Count - 1];
            float prevClose = gv.C[gv.C.Count - 2];
            if (prevClose == 0f)
                return 0f;

            return (currentClose - prevClose) / prevClose * 100f;
        }

        // UI tarafında kullanıcı bir grafiğin varlığını bildiği anda aboneliği başlat.
        public static void Subscribe(string sembol, string periyot)
        {
            // Subscriptions are keyed by source period, so calls with different periods that map
            // to the same source address the same polling key.
            string sourcePeriyot = BinancePeriyotHelper.GetSourcePeriyot(periyot);
            _pollingService.Subscribe(sembol, sourcePeriyot);
        }

        // UI grafiği kapattığında aboneliği serbest bırak; aksi halde Binance'e istek birikir.
        public static void Unsubscribe(string sembol, string periyot)
        {
            string sourcePeriyot = BinancePeriyotHelper.GetSourcePeriyot(periyot);
            _pollingService.Unsubscribe(sembol, sourcePeriyot);
        }

        /// <summary>
        /// Blocks while the polling service drops every subscription and waits for it to go idle,
        /// passing 5000 as the wait limit.
        /// </summary>
        public static void UnsubscribeAll()
        {
            _pollingService.UnsubscribeAllAndWaitForIdle(5000);
        }

        /// <summary>
        /// Drops only the in-memory series for the source period. The disk file stays, so the next
        /// read reloads it through EnsureDiskBaseLoaded.
        /// </summary>
        public static void RemoveCache(string sembol, string periyot)
        {
            string sourcePeriyot = BinancePeriyotHelper.GetSourcePeriyot(periyot);
            _store.Remove(sembol, sourcePeriyot);
        }

        public static int RemoveCacheForSymbol(string sembol)
        {
            return _store.RemoveSymbol(sembol);
        }

        public static void ClearCache()
        {
            _store.Clear();
        }

        /// <summary>
        /// Deletes only the disk entry; the store copy stays until it is removed separately.
        /// </summary>
        public static void DeleteDiskCache(string sembol, string periyot)
        {
            string sourcePeriyot = BinancePeriyotHelper.GetSourcePeriyot(periyot);
            _diskCache.Delete(sembol, sourcePeriyot);
        }

        public static List<BinanceBarStore.SeriesInfo> GetStoreSeriesInfos()
        {
            return _store.GetSeriesInfos();
        }

        public static List<BinanceLivePollingService.SubscriptionInfo> GetLiveSubscriptions()
        {
            return _pollingService.GetSubscriptions();
        }

        public static List<BinanceDiskCacheService.CacheFileInfo> GetDiskEntries()
        {
            return _diskCache.ListEntries();
        }

        /// <summary>
        /// A null listener is ignored on both add and remove.
        /// </summary>
        public static void AddLiveProgressListener(Action<string> listener)
        {
            if (listener == null) return;
            _pollingService.LiveProgress += listener;
        }

        public static void RemoveLiveProgressListener(Action<string> listener)
        {
            if (listener == null) return;
            _pollingService.LiveProgress -= listener;
        }

        public static void ApplyLiveConfiguration(IEnumerable<string> semboller, IEnumerable<string> periyotlar)
        {
            ApplyLiveConfiguration(semboller, periyotlar, null);
        }

        /// <summary>
        /// Replaces the whole live setup. Symbols are trimmed, upper-cased and deduplicated, and
        /// the source periods that the normalized periods map to become the subscription keys. The
        /// three sets are rewritten under _configSync. Then every subscription is dropped and each
        /// symbol × source period pair is subscribed again outside the lock, reporting progress
        /// when a callback is given.
        /// </summary>
        public static void ApplyLiveConfiguration(IEnumerable<string> semboller, IEnumerable<string> periyotlar, Action<string> progress)
        {
            var normalizedSymbols = (semboller ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim().ToUpperInvariant())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var normalizedRequestedPeriyots = (periyotlar ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(BinancePeriyotHelper.NormalizePeriyot)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Several requested periods can map to one source period; deduplicating here keeps one
            // subscription per source for each symbol.
            var normalizedSourcePeriyots = normalizedRequestedPeriyots
                .Select(BinancePeriyotHelper.GetSourcePeriyot)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            lock (_configSync)
            {
                _configuredSymbols.Clear();
                _configuredRequestedPeriyots.Clear();
                _activeMasterPeriyots.Clear();

                foreach (var s in normalizedSymbols)
                    _configuredSymbols.Add(s);

                foreach (var p in normalizedRequestedPeriyots)
                    _configuredRequestedPeriyots.Add(p);

                foreach (var m in normalizedSourcePeriyots)
                    _activeMasterPeriyots.Add(m);
            }

            // Example: 3 symbols and 2 source periods give totalItems 6, reported as 1/6 through
            // 6/6.
            int totalItems = normalizedSymbols.Count * normalizedSourcePeriyots.Count;
            int processedItems = 0;

            // Bu metot güncel konfigürasyonu tam olarak uygular:
            // önce mevcut tüm abonelikler temizlenir, sonra verilen sembol/periyot kombinasyonları
            // tek tek aboneliğe alınır.
            _pollingService.UnsubscribeAllAndWaitForIdle(5000);

            progress?.Invoke("Canli abonelikler sifirlaniyor...");

            foreach (var sembol in normalizedSymbols)
            {
                foreach (var periyot in normalizedSourcePeriyots)
                {
                    processedItems++;
                    progress?.Invoke(string.Format("{0}/{1} canli izlemeye aliniyor ({2}/{3})", sembol, periyot, processedItems, totalItems));
                    _pollingService.Subscribe(sembol, periyot);
                }
            }

            progress?.Invoke(string.Format("Canli konfigurasyon tamamlandi. {0} sembol, {1} ana periyot, {2} is.", normalizedSymbols.Count, normalizedSourcePeriyots.Count, totalItems));
        }

        public static void AddLiveConfiguration(IEnumerable<string> semboller, IEnumerable<string> periyotlar)
        {
            AddLiveConfiguration(semboller, periyotlar, null);
        }

        /// <summary>
        /// Merges into the current setup without dropping anything. A pair is queued when its
        /// symbol is new to the configuration or polling is not yet subscribed to it. Queued pairs
        /// are subscribed after the lock is released.
        /// </summary>
        public static void AddLiveConfiguration(IEnumerable<string> semboller, IEnumerable<string> periyotlar, Action<string> progress)
        {
            var normalizedSymbols = (semboller ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim().ToUpperInvariant())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var normalizedRequestedPeriyots = (periyotlar ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(BinancePeriyotHelper.NormalizePeriyot)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var normalizedSourcePeriyots = normalizedRequestedPeriyots
                .Select(BinancePeriyotHelper.GetSourcePeriyot)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var additions = new List<(string Sembol, string Periyot)>();

            lock (_configSync)
            {
                foreach (var s in normalizedSymbols)
                {
                    bool symbolAlreadyConfigured = _configuredSymbols.Contains(s);
                    if (!symbolAlreadyConfigured)
                        _configuredSymbols.Add(s);

                    // Requested periods are recorded inside the symbol loop, so a call with no
                    // valid symbols records no periods and subscribes nothing.
                    foreach (var p in normalizedRequestedPeriyots)
                        _configuredRequestedPeriyots.Add(p);

                    foreach (var m in normalizedSourcePeriyots)
                    {
                        // For a symbol that was not configured before, the polling service is not
                        // consulted, so every source period is queued for it.
                        bool alreadySubscribed = symbolAlreadyConfigured && _pollingService.IsSubscribed(s, m);
                        _activeMasterPeriyots.Add(m);

                        if (!alreadySubscribed)
                            additions.Add((s, m));
                    }
                }
            }

            int totalItems = additions.Count;
            int processedItems = 0;

            foreach (var item in additions)
            {
                processedItems++;
                progress?.Invoke(string.Format("{0}/{1} canli listeye ekleniyor ({2}/{3})", item.Sembol, item.Periyot, processedItems, totalItems));
                _pollingService.Subscribe(item.Sembol, item.Periyot);
            }

            progress?.Invoke(string.Format("Canli listeye ekleme tamamlandi. {0} yeni is eklendi.", totalItems));
        }

        /// <summary>
        /// Each getter returns a sorted array copy taken under the lock, so callers never see a set
        /// while it is being rewritten.
        /// </summary>
        public static string[] GetConfiguredSymbols()
        {
            lock (_configSync)
            {
                return _configuredSymbols.OrderBy(x => x).ToArray();
            }
        }

        public static string[] GetConfiguredPeriyots()
        {
            lock (_configSync)
            {
                return _configuredRequestedPeriyots.OrderBy(x => x).ToArray();
            }
        }

        public static string[] GetActiveMasterPeriyots()
        {
            lock (_configSync)
            {
                return _activeMasterPeriyots.OrderBy(x => x).ToArray();
            }
        }

        /// <summary>
        /// All three refreshes pass the source period. RefreshNow and RefreshMissingNow ask
        /// GetWarmBarCount with 1000 as the second argument; RefreshFullNow uses
        /// GetFullRefreshBarCount.
        /// </summary>
        public static BinanceHistoryLoader.RefreshHistoryResult RefreshNow(string sembol, string periyot, CancellationToken cancellationToken = default)
        {
            string sourcePeriyot = BinancePeriyotHelper.GetSourcePeriyot(periyot);

            return _historyLoader.RefreshHistory(
                sembol,
                sourcePeriyot,
                BinancePeriyotHelper.GetWarmBarCount(sourcePeriyot, 1000),
                cancellationToken);
        }

        public static BinanceHistoryLoader.RefreshHistoryResult RefreshMissingNow(string sembol, string periyot, CancellationToken cancellationToken = default)
        {
            string sourcePeriyot = BinancePeriyotHelper.GetSourcePeriyot(periyot);

            return _historyLoader.RefreshMissingHistory(
                sembol,
                sourcePeriyot,
                BinancePeriyotHelper.GetWarmBarCount(sourcePeriyot, 1000),
                cancellationToken);
        }
        public static BinanceHistoryLoader.RefreshHistoryResult RefreshFullNow(string sembol, string periyot, CancellationToken cancellationToken = default)
        {
            string sourcePeriyot = BinancePeriyotHelper.GetSourcePeriyot(periyot);

            return _historyLoader.RefreshFullHistory(
                sembol,
                sourcePeriyot,
                BinancePeriyotHelper.GetFullRefreshBarCount(sourcePeriyot),
                cancellationToken);
        }

        /// <summary>
        /// Tries periods in the fixed order 1, 5, 60, G, H, A, and for each checks the store before
        /// the disk; the first positive last close wins. Zero or negative closes are skipped. If
        /// nothing qualifies, lastPrice is 0 and the method returns false. Disk data read here is
        /// not put into the store.
        /// </summary>
        public static bool TryGetLastPrice(string sembol, out float lastPrice)
        {
            string[] sourcePeriods = { "1", "5", "60", "G", "H", "A" };

            foreach (var periyot in sourcePeriods)
            {
                var snapshot = _store.GetSnapshot(sembol, periyot, 1);
                if (snapshot != null && snapshot.C != null && snapshot.C.Count > 0)
                {
                    lastPrice = snapshot.C[snapshot.C.Count - 1];
                    if (lastPrice > 0f)
                        return true;
                }

                var disk = _diskCache.Load(sembol, periyot);
                if (disk != null && disk.C != null && disk.C.Count > 0)
                {
                    lastPrice = disk.C[disk.C.Count - 1];
                    if (lastPrice > 0f)
                        return true;
                }
            }

            lastPrice = 0f;
            return false;
        }

        /// <summary>
        /// Divides each OHLC value of the first series by the second's and keeps the first series'
        /// volume; closes of 50 and 25 give 2. The result is named sembol1/sembol2, and a null
        /// input returns that named but empty series.
        /// </summary>
        private static GrafikVerileri BuildRatioSeries(string sembol1, string sembol2, GrafikVerileri gv1, GrafikVerileri gv2, int barCount)
        {
            var result = new GrafikVerileri
            {
                Sembol = (sembol1 ?? string.Empty) + "/" + (sembol2 ?? string.Empty)
            };

            if (gv1 == null || gv2 == null || gv1.C == null || gv2.C == null)
                return result;

            // Time matching is used only when both series have one timestamp per close; otherwise
            // bars are paired from the end.
            bool hasAlignedTime = gv1.T != null && gv1.T.Count == gv1.C.Count && gv2.T != null && gv2.T.Count == gv2.C.Count;
            if (hasAlignedTime)
            {
                var lookup = new Dictionary<DateTime, int>();
                // Only the first index of a repeated timestamp is kept, because Dictionary.Add
                // would throw on a duplicate key.
                for (int i = 0; i < gv2.T.Count; i++)
                {
                    if (!lookup.ContainsKey(gv2.T[i]))
                        lookup.Add(gv2.T[i], i);
                }

                // This branch keeps every matched bar without applying barCount, and drops bars of
                // the first series that have no matching time.
                for (int i = 0; i < gv1.T.Count; i++)
                {
                    if (!lookup.TryGetValue(gv1.T[i], out int j))
                        continue;

                    // Bars with a zero divisor in any of O, H, L or C are skipped, so the output
                    // can be shorter than the matched bars.
                    if (gv2.O[j] == 0f || gv2.H[j] == 0f || gv2.L[j] == 0f || gv2.C[j] == 0f)
                        continue;

                    result.T.Add(gv1.T[i]);
                    result.O.Add(gv1.O[i] / gv2.O[j]);
                    result.H.Add(gv1.H[i] / gv2.H[j]);
                    result.L.Add(gv1.L[i] / gv2.L[j]);
                    result.C.Add(gv1.C[i] / gv2.C[j]);
                    result.V.Add(gv1.V[i]);
                }
            }
            else
            {
                int minCount = Math.Min(gv1.C.Count, gv2.C.Count);
                // Tail pairing: with 10 and 8 bars and barCount 5, take is 5, starting at indexes
                // 5 and 3. A barCount of 0 or less takes all 8 common bars.
                int take = barCount > 0 ? Math.Min(barCount, minCount) : minCount;
                int startIndex1 = gv1.C.Count - take;
                int startIndex2 = gv2.C.Count - take;

                for (int i = 0; i < take; i++)
                {
                    int i1 = startIndex1 + i;
                    int i2 = startIndex2 + i;

                    if (gv2.O[i2] == 0f || gv2.H[i2] == 0f || gv2.L[i2] == 0f || gv2.C[i2] == 0f)
                        continue;

                    // A timestamp is added only when the first series has one for this bar, so T
                    // can be shorter than C here.
                    if (gv1.T != null && gv1.T.Count > i1)
                        result.T.Add(gv1.T[i1]);

                    result.O.Add(gv1.O[i1] / gv2.O[i2]);
                    result.H.Add(gv1.H[i1] / gv2.H[i2]);
                    result.L.Add(gv1.L[i1] / gv2.L[i2]);
                    result.C.Add(gv1.C[i1] / gv2.C[i2]);
                    result.V.Add(gv1.V[i1]);
                }
            }

            // BarSayisi counts only the closes actually produced, after skipped bars.
            result.BarSayisi = result.C.Count;
            return result;
        }
    }
}
