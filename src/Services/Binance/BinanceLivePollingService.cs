/*
 * Keeps a set of symbol/period subscriptions and, on a background loop, repeatedly fetches the
 * newest few candles for each from the REST service, upserts them into the shared bar store, and
 * saves the store's snapshot to the disk cache when a new bar appears or the tail data changes.
 * Start launches RunAsync. Each cycle refreshes a top-volume "hot" symbol set at most every 15
 * minutes, then picks per-symbol groups of subscriptions and polls them with bounded parallelism
 * before sleeping. Hot symbols are polled every cycle and the rest only every third cycle.
 * Subscription calls may come from any thread while the loop runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ideal.Models;

namespace ideal.Services.Binance
{
    public sealed class BinanceLivePollingService : IDisposable
    {
        private readonly BinanceRestService _restService;
        private readonly BinanceBarStore _store;
        private readonly BinanceDiskCacheService _diskCache;

        /// <summary>
        /// Keys come from BuildKey, so they are trimmed and upper-cased "SYMBOL|PERIOD";
        /// subscribing the same pair again just replaces the entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, SubscriptionItem> _subscriptions =
            new ConcurrentDictionary<string, SubscriptionItem>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds the signature last written to disk per subscription key; a missing entry makes the
        /// next merge save unconditionally.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _lastPersistedSignatures =
            new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private readonly object _runLock = new object();
        /// <summary>
        /// Guards _hotSymbols and its refresh time, which RefreshHotSymbolsIfNeededAsync replaces
        /// while SelectSubscriptionsForCycle copies the set.
        /// </summary>
        private readonly object _prioritySync = new object();

        private CancellationTokenSource _cts;
        private Task _runner;
        private bool _running;
        /// <summary>
        /// Written by caller threads and read by pool threads in ReportLiveProgress; once set,
        /// progress events stay off until the next Subscribe.
        /// </summary>
        private volatile bool _suppressLiveProgress;
        /// <summary>
        /// Number of PollOneAsync calls in flight, including RefreshNow calls;
        /// UnsubscribeAllAndWaitForIdle waits for it to reach zero.
        /// </summary>
        private int _activePollCount;

        /// <summary>
        /// Advanced once per cycle; only cycle numbers divisible by 3 include non-hot symbols.
        /// </summary>
        private int _cycleNo = 0;
        private HashSet<string> _hotSymbols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// MinValue makes the first cycle always fetch the hot set.
        /// </summary>
        private DateTime _hotSymbolsRefreshedAtUtc = DateTime.MinValue;

        public int PollIntervalMs { get; set; } = 1000;
        /// <summary>
        /// Limits how many symbol groups poll at once, not single requests, since each group polls
        /// its periods one after another; it is read when a cycle starts and must be at least 1 for
        /// a cycle to proceed.
        /// </summary>
        public int MaxParallelRequests { get; set; } = 4;

        /// <summary>
        /// Raised from pool threads after each completed poll.
        /// </summary>
        public event Action<string> LiveProgress;

        public BinanceLivePollingService(BinanceBarStore store)
        {
            _store = store;
            _restService = new BinanceRestService();
            _diskCache = new BinanceDiskCacheService(null);
        }

        public void Subscribe(string sembol, string periyot)
        {
            if (string.IsNullOrWhiteSpace(sembol) || string.IsNullOrWhiteSpace(periyot))
                return;

            // Re-enables progress reports that UnsubscribeAll turned off.
            _suppressLiveProgress = false;

            string key = BuildKey(sembol, periyot);
            _subscriptions[key] = new SubscriptionItem
            {
                Symbol = sembol,
                Periyot = periyot
            };
        }

        public void Unsubscribe(string sembol, string periyot)
        {
            if (string.IsNullOrWhiteSpace(sembol) || string.IsNullOrWhiteSpace(periyot))
                return;

            string key = BuildKey(sembol, periyot);
            _subscriptions.TryRemove(key, out _);
            // Dropping the signature means a later resubscribe saves on its first merge.
            _lastPersistedSignatures.TryRemove(key, out _);
        }

        public bool IsSubscribed(string sembol, string periyot)
        {
            if (string.IsNullOrWhiteSpace(sembol) || string.IsNullOrWhiteSpace(periyot))
                return false;

            string key = BuildKey(sembol, periyot);
            return _subscriptions.ContainsKey(key);
        }

        public void UnsubscribeAll()
        {
            _suppressLiveProgress = true;
            _subscriptions.Clear();
            _lastPersistedSignatures.Clear();
        }

        public void UnsubscribeAllAndWaitForIdle(int timeoutMs = 5000)
        {
            _suppressLiveProgress = true;
            _subscriptions.Clear();
            _lastPersistedSignatures.Clear();

            // Polls already in flight still finish their merge and save; this only waits up to
            // timeoutMs and then returns regardless. The unchecked subtraction keeps the elapsed
            // time correct when TickCount wraps past int.MaxValue.
            int started = Environment.TickCount;
            while (Volatile.Read(ref _activePollCount) > 0)
            {
                int waited = unchecked(Environment.TickCount - started);
                if (waited > timeoutMs)
                    break;

                Thread.Sleep(25);
            }
        }

        public List<SubscriptionInfo> GetSubscriptions()
        {
            // Returns copies, sorted by plain string comparison of the period text rather than
            // SortPeriyot's order.
            return _subscriptions.Values
                .Select(x => new SubscriptionInfo
                {
                    Symbol = x.Symbol,
                    Periyot = x.Periyot
                })
                .OrderBy(x => x.Symbol)
                .ThenBy(x => x.Periyot)
                .ToList();
        }

        public sealed class SubscriptionInfo
        {
            public string Symbol { get; set; }
            public string Periyot { get; set; }
        }

        public void Start()
        {
            lock (_runLock)
            {
                // Calling Start while the loop runs does nothing.
                if (_running)
                    return;

                _cts = new CancellationTokenSource();
                _runner = Task.Run(() => RunAsync(_cts.Token));
                _running = true;
            }
        }

        public void Stop()
        {
            lock (_runLock)
            {
                if (!_running)
                    return;

                // Cancellation is cooperative, so this waits at most one second for the loop to
                // notice, ignores any errors, then clears the state so a later Start creates a
                // fresh loop.
                try { _cts.Cancel(); } catch { }
                try { _runner?.Wait(1000); } catch { }
                try { _cts.Dispose(); } catch { }

                _cts = null;
                _runner = null;
                _running = false;
            }
        }

        private async Task RunAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // Any failure in a cycle, including a cancelled semaphore wait, is swallowed so
                // the loop keeps going; the loop ends only through the token.
                try
                {
                    await RefreshHotSymbolsIfNeededAsync(token).ConfigureAwait(false);
                    var cycle = SelectSubscriptionsForCycle();
                    if (cycle.Count > 0)
                        await PollAllAsync(cycle, token).ConfigureAwait(false);
                }
                catch
                {
                }

                try
                {
                    // The pause follows the whole cycle, so the real period is cycle time plus
                    // PollIntervalMs.
                    await Task.Delay(PollIntervalMs, token).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
        }

        private async Task RefreshHotSymbolsIfNeededAsync(CancellationToken token)
        {
            // Skips when the set is under 15 minutes old and non-empty; an empty or failed fetch
            // leaves things so the next cycle tries again.
            if ((DateTime.UtcNow - _hotSymbolsRefreshedAtUtc).TotalMinutes < 15 && _hotSymbols.Count > 0)
                return;

            try
            {
                // The token is not passed to the fetch, so it is checked afterwards to avoid
                // replacing the set after cancellation.
                var symbols = await _restService.GetTopQuoteVolumeSymbolsAsync(100, "Spot + Future").ConfigureAwait(false);
                if (token.IsCancellationRequested)
                    return;

                lock (_prioritySync)
                {
                    // A new set is swapped in rather than mutated, so readers copying under the
                    // lock see a whole set.
                    _hotSymbols = new HashSet<string>(
                        symbols.Select(BinanceRestService.NormalizeSymbol),
                        StringComparer.OrdinalIgnoreCase);
                    _hotSymbolsRefreshedAtUtc = DateTime.UtcNow;
                }
            }
            catch
            {
            }
        }

        private List<List<SubscriptionItem>> SelectSubscriptionsForCycle()
        {
            // Cycles 1 and 2 poll hot symbols only and cycle 3 polls all, so non-hot symbols first
            // update about three intervals after Start.
            int cycle = Interlocked.Increment(ref _cycleNo);
            bool includeNormal = (cycle % 3) == 0;
            HashSet<string> hotSymbols;
            lock (_prioritySync)
                hotSymbols = new HashSet<string>(_hotSymbols, StringComparer.OrdinalIgnoreCase);

            // Example: with BTCUSDT hot and subscriptions BTCUSDT/60, BTCUSDT/1 and ETHUSDT/G,
            // cycle 4 yields [[BTCUSDT/1, BTCUSDT/60]] and cycle 6 yields [[BTCUSDT/1,
            // BTCUSDT/60], [ETHUSDT/G]].
            return _subscriptions.Values
                .GroupBy(x => x.Symbol, StringComparer.OrdinalIgnoreCase)
                .Select(g => new
                {
                    Symbol = g.Key,
                    IsHot = hotSymbols.Contains(BinanceRestService.NormalizeSymbol(g.Key)),
                    Items = g.OrderBy(x => SortPeriyot(x.Periyot)).ToList()
                })
                .Where(x => includeNormal || x.IsHot)
                .OrderByDescending(x => x.IsHot)
                .ThenBy(x => x.Symbol, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.Items)
                .ToList();
        }

        private async Task PollAllAsync(ICollection<List<SubscriptionItem>> subscriptions, CancellationToken token)
        {
            using (var semaphore = new SemaphoreSlim(MaxParallelRequests))
            {
                var tasks = new List<Task>();

                foreach (var symbolGroup in subscriptions)
                {
                    if (token.IsCancellationRequested)
                        break;

                    // Taking a slot before starting each group task caps running groups at
                    // MaxParallelRequests; the slot is released in the task's finally.
                    await semaphore.WaitAsync(token).ConfigureAwait(false);

                    var task = Task.Run(async () =>
                    {
                        // An error on one period ends the rest of that symbol's periods for this
                        // cycle but leaves other groups running.
                        try
                        {
                            foreach (var item in symbolGroup)
                            {
                                if (token.IsCancellationRequested)
                                    break;

                                await PollOneAsync(item.Symbol, item.Periyot, token).ConfigureAwait(false);
                            }
                        }
                        catch
                        {
                        }
                        finally
                        {
                            semaphore.Release();
                        }
                    }, token);

                    tasks.Add(task);
                }

                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
        }

        private async Task PollOneAsync(string sembol, string periyot, CancellationToken token)
        {
            // Counted before the fetch and uncounted in finally, so failed polls do not leave the
            // count raised.
            Interlocked.Increment(ref _activePollCount);
            try
            {
                string intervalCode = BinanceRestService.MapPeriyotToBinanceInterval(periyot);
                // Only the three most recent candles are requested; earlier bars are left as the
                // store has them.
                var candles = await _restService.GetCandlesAsync(sembol, intervalCode, 3).ConfigureAwait(false);

                MergeCandles(sembol, periyot, candles, token);

                ReportLiveProgress(string.Format("{0}/{1} canli veri guncellendi ({2} bar kontrol edildi)",
                    sembol,
                    periyot,
                    candles != null ? candles.Count : 0));
            }
            finally
            {
                Interlocked.Decrement(ref _activePollCount);
            }
        }

        private void MergeCandles(string sembol, string periyot, List<BinanceCandle> candles, CancellationToken token)
        {
            if (candles == null || candles.Count == 0)
                return;

            // Comparing the last bar time before and after the upserts detects a newly opened bar.
            DateTime? before = _store.GetLastBarTime(sembol, periyot);

            for (int i = 0; i < candles.Count; i++)
            {
                if (token.IsCancellationRequested)
                    return;

                var c = candles[i];

                // The final flag is true for every candle but the last; with three candles,
                // indices 0 and 1 pass true and index 2 passes false.
                _store.UpsertLastBar(
                    sembol,
                    periyot,
                    c.Time,
                    c.Open,
                    c.High,
                    c.Low,
                    c.Close,
                    c.Volume,
                    i < candles.Count - 1);
            }

            DateTime? after = _store.GetLastBarTime(sembol, periyot);
            bool newOrClosedBarChanged = after.HasValue && (!before.HasValue || after.Value > before.Value);
            // The same snapshot is both the source of the signature and what gets saved.
            var gv = _store.GetSnapshot(sembol, periyot, 1001);
            if (gv == null || gv.C == null || gv.C.Count == 0)
                return;

            string key = BuildKey(sembol, periyot);
            string signature = BuildPersistSignature(gv);
            // A key with no stored signature counts as changed, so the first merge per
            // subscription always saves.
            bool signatureChanged =
                !_lastPersistedSignatures.TryGetValue(key, out var oldSignature) ||
                !string.Equals(oldSignature, signature, StringComparison.Ordinal);

            if (newOrClosedBarChanged || signatureChanged)
            {
                _diskCache.SaveClosedBars(sembol, periyot, gv, 0);
                _lastPersistedSignatures[key] = signature;
            }
        }

        /// <summary>
        /// Covers the last three bars as UTC ticks plus round-trip "R" text of open, high, low,
        /// close and volume, so any change in those bars alters the string. Example: n = 2 gives
        /// start 0 and two parts; n = 1001 gives start 998.
        /// </summary>
        private static string BuildPersistSignature(GrafikVerileri gv)
        {
            int n = (gv != null && gv.C != null) ? gv.C.Count : 0;
            if (n <= 0)
                return string.Empty;

            int start = Math.Max(0, n - 3);
            var parts = new List<string>(n - start);
            for (int i = start; i < n; i++)
            {
                parts.Add(
                    gv.T[i].ToUniversalTime().Ticks + "|" +
                    gv.O[i].ToString("R") + "|" +
                    gv.H[i].ToString("R") + "|" +
                    gv.L[i].ToString("R") + "|" +
                    gv.C[i].ToString("R") + "|" +
                    gv.V[i].ToString("R"));
            }

            return string.Join(";", parts);
        }

        /// <summary>
        /// Trimming and upper-casing make " btcusdt " and "BTCUSDT" map to one key; null parts
        /// become empty.
        /// </summary>
        private static string BuildKey(string sembol, string periyot)
        {
            return (sembol ?? string.Empty).Trim().ToUpperInvariant() + "|" +
                   (periyot ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Orders a symbol's periods for polling; unrecognised codes sort last via int.MaxValue.
        /// </summary>
        private static int SortPeriyot(string periyot)
        {
            switch ((periyot ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "1": return 1;
                case "5": return 5;
                case "60": return 60;
                case "G": return 10000;
                case "H": return 20000;
                case "A": return 30000;
                default: return int.MaxValue;
            }
        }

        private void ReportLiveProgress(string text)
        {
            if (_suppressLiveProgress)
                return;

            // Handler exceptions are swallowed so a failing subscriber cannot end a poll.
            try
            {
                LiveProgress?.Invoke(text);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Blocks the caller until one poll finishes; it needs no subscription or running loop,
        /// cannot be cancelled, and lets fetch or merge errors reach the caller.
        /// </summary>
        public void RefreshNow(string sembol, string periyot)
        {
            PollOneAsync(sembol, periyot, CancellationToken.None).GetAwaiter().GetResult();
        }

        private sealed class SubscriptionItem
        {
            public string Symbol { get; set; }
            public string Periyot { get; set; }
        }

        /// <summary>
        /// Disposing only stops the loop; subscriptions remain.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }
}
