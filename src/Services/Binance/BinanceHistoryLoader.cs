using System;
using System.Collections.Generic;
using System.Threading;
using ideal.Models;

namespace ideal.Services.Binance
{
    /// <summary>
    /// Loads closed history from the exchange into the bar store, then writes the stored series to
    /// the disk cache. Three ways: refresh the newest bars, fill only what is missing, or load the
    /// full history that storage keeps.
    /// </summary>
    public sealed class BinanceHistoryLoader
    {
        /// <summary>
        /// Most klines one request returns.
        /// </summary>
        private const int PageLimit = 1000;

        private readonly BinanceBarStore _store;
        private readonly BinanceRestService _restService;
        private readonly BinanceDiskCacheService _diskCache;

        public BinanceHistoryLoader(BinanceBarStore store)
        {
            _store = store;
            _restService = new BinanceRestService();
            _diskCache = new BinanceDiskCacheService(null);
        }

        /// <summary>
        /// Fetches the newest barCount bars and merges them into the stored series; a fetched bar
        /// replaces the stored bar of the same time.
        /// </summary>
        public RefreshHistoryResult RefreshHistory(string sembol, string periyot, int barCount, CancellationToken cancellationToken = default)
        {
            return Run(sembol, periyot, cancellationToken, (interval, result) =>
            {
                var candles = FetchLatest(sembol, interval, barCount, cancellationToken);
                result.FetchedBars = candles.Count;
                _store.MergeHistory(sembol, periyot, ToGrafikVerileri(sembol, candles));
            });
        }

        /// <summary>
        /// Adds only bars the stored series lacks: those after its last bar up to now, and older
        /// ones before its first bar until it holds barCount. Stored bars are kept as they are. An
        /// empty series gets the newest barCount bars.
        /// </summary>
        public RefreshHistoryResult RefreshMissingHistory(string sembol, string periyot, int barCount, CancellationToken cancellationToken = default)
        {
            return Run(sembol, periyot, cancellationToken, (interval, result) =>
            {
                var stored = _store.GetSnapshot(sembol, periyot, 0);

                var candles = new List<BinanceCandle>();
                if (stored.T.Count == 0)
                {
                    candles = FetchLatest(sembol, interval, barCount, cancellationToken);
                }
                else
                {
                    // Newer side: page forward from the last stored bar until a short page says
                    // there is nothing newer.
                    long from = ToUnixMs(stored.T[stored.T.Count - 1]);
                    while (true)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var page = _restService.GetCandlesFromAsync(sembol, interval, from, PageLimit).GetAwaiter().GetResult();
                        candles.AddRange(page);
                        if (page.Count < PageLimit)
                            break;
                        from = ToUnixMs(page[page.Count - 1].Time) + 1;
                    }

                    // Older side: only while the series is shorter than barCount.
                    int eksik = barCount - stored.T.Count;
                    if (eksik > 0)
                        candles.InsertRange(0, FetchUntil(sembol, interval, ToUnixMs(stored.T[0]) - 1, eksik, cancellationToken));
                }

                result.FetchedBars = candles.Count;
                _store.MergeMissingHistory(sembol, periyot, ToGrafikVerileri(sembol, candles));
            });
        }

        /// <summary>
        /// Fetches the newest barCount bars and replaces the stored series with them.
        /// </summary>
        public RefreshHistoryResult RefreshFullHistory(string sembol, string periyot, int barCount, CancellationToken cancellationToken = default)
        {
            return Run(sembol, periyot, cancellationToken, (interval, result) =>
            {
                var candles = FetchLatest(sembol, interval, barCount, cancellationToken);
                result.FetchedBars = candles.Count;
                _store.ReplaceClosedHistory(sembol, periyot, ToGrafikVerileri(sembol, candles));
            });
        }

        /// <summary>
        /// Runs one refresh on the series (a series not yet in memory starts from its disk copy),
        /// then saves the stored series to disk. Any failure (unknown symbol or period, no answer,
        /// cancellation) ends up in Error; the store and disk are then left as the refresh had got
        /// them.
        /// </summary>
        private RefreshHistoryResult Run(string sembol, string periyot, CancellationToken cancellationToken, Action<string, RefreshHistoryResult> refresh)
        {
            var result = new RefreshHistoryResult
            {
                Sembol = sembol,
                Periyot = BinancePeriyotHelper.NormalizePeriyot(periyot)
            };

            int before = CountStored(sembol, periyot);
            try
            {
                string interval = BinanceRestService.MapPeriyotToBinanceInterval(periyot);
                EnsureDiskBaseLoaded(sembol, periyot);
                before = CountStored(sembol, periyot);
                refresh(interval, result);
                cancellationToken.ThrowIfCancellationRequested();

                var gv = _store.GetSnapshot(sembol, periyot, 0);
                if (gv.C.Count > 0)
                    _diskCache.SaveClosedBars(sembol, periyot, gv, 0);
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
            }

            result.BarSayisi = CountStored(sembol, periyot);
            result.AddedBars = Math.Max(0, result.BarSayisi - before);
            result.LastBarTime = _store.GetLastBarTime(sembol, periyot);
            return result;
        }

        private void EnsureDiskBaseLoaded(string sembol, string periyot)
        {
            if (_store.IsInitialized(sembol, periyot))
                return;

            var disk = _diskCache.Load(sembol, periyot);
            if (disk != null && disk.C.Count > 0)
                _store.SetHistory(sembol, periyot, disk);
        }

        private int CountStored(string sembol, string periyot)
        {
            return _store.GetSnapshot(sembol, periyot, 0).C.Count;
        }

        /// <summary>
        /// The newest count bars, oldest first: one page from now, then pages backwards.
        /// </summary>
        private List<BinanceCandle> FetchLatest(string sembol, string interval, int count, CancellationToken cancellationToken)
        {
            int first = Math.Max(1, Math.Min(PageLimit, count));
            var candles = _restService.GetCandlesAsync(sembol, interval, first).GetAwaiter().GetResult();
            if (candles.Count == first && count > first)
                candles.InsertRange(0, FetchUntil(sembol, interval, ToUnixMs(candles[0].Time) - 1, count - first, cancellationToken));
            return candles;
        }

        /// <summary>
        /// Up to count bars opening at or before endTime, oldest first, paging backwards until the
        /// exchange has no older bars.
        /// </summary>
        private List<BinanceCandle> FetchUntil(string sembol, string interval, long endTime, int count, CancellationToken cancellationToken)
        {
            var candles = new List<BinanceCandle>();
            while (candles.Count < count)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int limit = Math.Min(PageLimit, count - candles.Count);
                var page = _restService.GetCandlesUntilAsync(sembol, interval, endTime, limit).GetAwaiter().GetResult();
                candles.InsertRange(0, page);
                if (page.Count < limit)
                    break;
                endTime = ToUnixMs(page[0].Time) - 1;
            }
            return candles;
        }

        private static GrafikVerileri ToGrafikVerileri(string sembol, List<BinanceCandle> candles)
        {
            var gv = new GrafikVerileri { Sembol = sembol };
            foreach (var c in candles)
            {
                gv.T.Add(c.Time);
                gv.O.Add(c.Open);
                gv.H.Add(c.High);
                gv.L.Add(c.Low);
                gv.C.Add(c.Close);
                gv.V.Add(c.Volume);
            }
            gv.BarSayisi = gv.C.Count;
            return gv;
        }

        private static long ToUnixMs(DateTime time)
        {
            // Bar times are UTC throughout the Binance services.
            return new DateTimeOffset(DateTime.SpecifyKind(time, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
        }

        public sealed class RefreshHistoryResult
        {
            public string Sembol { get; set; }
            public string Periyot { get; set; }
            /// <summary>Bars the exchange returned.</summary>
            public int FetchedBars { get; set; }
            /// <summary>Bars the stored series gained.</summary>
            public int AddedBars { get; set; }
            /// <summary>Bars stored after the refresh.</summary>
            public int BarSayisi { get; set; }
            public DateTime? LastBarTime { get; set; }
            public string Error { get; set; }
            public bool Success => string.IsNullOrEmpty(Error);
        }
    }
}
