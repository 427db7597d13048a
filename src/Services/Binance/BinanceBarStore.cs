/*
 * Keeps an in-memory store of OHLCV bar series, one per symbol and period, held in a static
 * dictionary so that every instance of the class shares the same data. Each series keeps its own
 * lock, and every write method takes that lock before it replaces or edits the series. Full
 * histories come in through SetHistory, MergeHistory, MergeMissingHistory or ReplaceClosedHistory,
 * and live bars come in through UpsertLastBar. Readers get copies back from GetSnapshot and
 * GetSeriesInfos. Apart from SetHistory, the write paths cap each series at
 * BinancePeriyotHelper.GetStorageBarCount for its period.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using ideal.Models;

namespace ideal.Services.Binance
{
    public sealed class BinanceBarStore
    {
        /// <summary>
        /// The keys are built by BuildKey, so they are already upper-case. The ignore-case comparer
        /// also matches keys that come from other code paths.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SeriesState> _store = new ConcurrentDictionary<string, SeriesState>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Trims and upper-cases both parts and joins them with a pipe, so " btcusdt " with "1m"
        /// becomes "BTCUSDT|1M". A null part becomes an empty string, so it never throws.
        /// </summary>
        private static string BuildKey(string sembol, string periyot)
        {
            return (sembol ?? string.Empty).Trim().ToUpperInvariant() + "|" + (periyot ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// True only when the series exists, is flagged initialized and has at least one close
        /// value. This check runs without taking the series lock.
        /// </summary>
        public bool IsInitialized(string sembol, string periyot)
        {
            string key = BuildKey(sembol, periyot);
            SeriesState st;
            return _store.TryGetValue(key, out st)
                   && st != null
                   && st.Initialized
                   && st.Data != null
                   && st.Data.C != null
                   && st.Data.C.Count > 0;
        }

        /// <summary>
        /// Returns null for series that don't exist or were never initialized, even though the
        /// timestamp is set on every write.
        /// </summary>
        public DateTime? GetLastUpdateUtc(string sembol, string periyot)
        {
            string key = BuildKey(sembol, periyot);
            SeriesState st;
            if (_store.TryGetValue(key, out st) && st != null && st.Initialized)
            {
                return st.LastUpdateUtc;
            }
            return null;
        }

        /// <summary>
        /// Reads the open time of the newest bar under the series lock. Returns null if the series
        /// is missing or has no bars.
        /// </summary>
        public DateTime? GetLastBarTime(string sembol, string periyot)
        {
            string key = BuildKey(sembol, periyot);
            SeriesState st;
            if (!_store.TryGetValue(key, out st) || st == null)
                return null;

            lock (st.Sync)
            {
                if (st.Data == null || st.Data.T == null || st.Data.T.Count == 0)
                    return null;
                return st.Data.T[st.Data.T.Count - 1];
            }
        }

        /// <summary>
        /// Stores the given object by reference, with no sorting, deduplication or trimming to the
        /// storage limit. A null history leaves an empty placeholder that is marked not
        /// initialized.
        /// </summary>
        public void SetHistory(string sembol, string periyot, GrafikVerileri gv)
        {
            string key = BuildKey(sembol, periyot);
            SeriesState st = _store.GetOrAdd(key, _ => new SeriesState());

            lock (st.Sync)
            {
                st.Data = gv ?? new GrafikVerileri { Sembol = sembol };
                st.LastUpdateUtc = DateTime.UtcNow;
                st.Initialized = gv != null && gv.C != null && gv.C.Count > 0;
            }
        }

        /// <summary>
        /// Unions the stored bars with the incoming ones by open time, then keeps only the newest
        /// storage-limit bars, in ascending time order.
        /// </summary>
        public void MergeHistory(string sembol, string periyot, GrafikVerileri history)
        {
            if (history == null || history.C == null || history.C.Count == 0)
                return;

            string key = BuildKey(sembol, periyot);
            SeriesState st = _store.GetOrAdd(key, _ => new SeriesState());

            lock (st.Sync)
            {
                if (st.Data == null)
                    st.Data = new GrafikVerileri { Sembol = sembol };

                EnsureLists(st.Data);

                var byTime = new SortedDictionary<DateTime, OhlcvBar>();
                AddBarsToMap(byTime, st.Data);
                // Incoming bars are added second, so they overwrite stored bars that share a
                // timestamp. For example, stored 10:00 C=5 merged with incoming 10:00 C=6 ends up
                // with C=6.
                AddBarsToMap(byTime, history);

                int maxBars = BinancePeriyotHelper.GetStorageBarCount(periyot);
                st.Data = BuildGrafikVerileriFromMap(sembol, byTime, maxBars);
                st.LastUpdateUtc = DateTime.UtcNow;
                st.Initialized = st.Data.BarSayisi > 0;
            }
        }

        /// <summary>
        /// Unlike MergeHistory, stored bars win here: only timestamps that aren't already present
        /// get appended. Returns how many bars were appended, before any trimming.
        /// </summary>
        public int MergeMissingHistory(string sembol, string periyot, GrafikVerileri history)
        {
            if (history == null || history.C == null || history.C.Count == 0)
                return 0;

            string key = BuildKey(sembol, periyot);
            SeriesState st = _store.GetOrAdd(key, _ => new SeriesState());

            lock (st.Sync)
            {
                if (st.Data == null)
                    st.Data = new GrafikVerileri { Sembol = sembol };

                EnsureLists(st.Data);

                var existing = new HashSet<DateTime>(st.Data.T ?? new List<DateTime>());
                int addedCount = 0;

                // Loops up to history.BarSayisi and reads every list at each index, so all six
                // lists must have at least that many entries.
                for (int i = 0; i < history.BarSayisi; i++)
                {
                    DateTime barTime = history.T[i];
                    if (existing.Contains(barTime))
                        continue;

                    st.Data.T.Add(barTime);
                    st.Data.O.Add(history.O[i]);
                    st.Data.H.Add(history.H[i]);
                    st.Data.L.Add(history.L[i]);
                    st.Data.C.Add(history.C[i]);
                    st.Data.V.Add(history.V[i]);
                    // Adding the new time to the set means a timestamp repeated inside the
                    // incoming history is appended only once.
                    existing.Add(barTime);
                    addedCount++;
                }

                // Appended bars can be older than the stored ones, so the series is rebuilt
                // through a sorted map. That puts it back in time order and applies the storage
                // limit.
                if (addedCount > 0)
                {
                    var byTime = new SortedDictionary<DateTime, OhlcvBar>();
                    AddBarsToMap(byTime, st.Data);

                    int maxBars = BinancePeriyotHelper.GetStorageBarCount(periyot);
                    st.Data = BuildGrafikVerileriFromMap(sembol, byTime, maxBars);
                    st.LastUpdateUtc = DateTime.UtcNow;
                    st.Initialized = st.Data.BarSayisi > 0;
                }

                return addedCount;
            }
        }

        /// <summary>
        /// Throws away the stored series and keeps only the newest storage-limit bars of the
        /// incoming history. The return value is the incoming history's BarSayisi, not the number
        /// of bars kept.
        /// </summary>
        public int ReplaceClosedHistory(string sembol, string periyot, GrafikVerileri history)
        {
            if (history == null || history.C == null || history.C.Count == 0)
                return 0;

            string key = BuildKey(sembol, periyot);
            SeriesState st = _store.GetOrAdd(key, _ => new SeriesState());

            lock (st.Sync)
            {
                int maxBars = BinancePeriyotHelper.GetStorageBarCount(periyot);
                GrafikVerileri replaced = SliceLastBars(history, sembol, maxBars);
                st.Data = replaced;
                st.Data.Sembol = sembol;
                st.Data.BarSayisi = st.Data.C.Count;
                st.LastUpdateUtc = DateTime.UtcNow;
                st.Initialized = st.Data.BarSayisi > 0;
                return history.BarSayisi;
            }
        }

        /// <summary>
        /// Always returns a new object, never the stored one, so callers can read it without
        /// holding the lock. A series that doesn't exist gives an empty result with only the symbol
        /// set.
        /// </summary>
        public GrafikVerileri GetSnapshot(string sembol, string periyot, int barCount)
        {
            string key = BuildKey(sembol, periyot);
            SeriesState st;
            if (!_store.TryGetValue(key, out st) || st == null)
            {
                return new GrafikVerileri { Sembol = sembol };
            }

            lock (st.Sync)
            {
                return SliceLastBars(st.Data, sembol, barCount);
            }
        }

        /// <summary>
        /// Applies a live bar update. An update for the newest or second-newest open time
        /// overwrites that bar. A newer time appends a bar, and an older time is dropped.
        /// </summary>
        public void UpsertLastBar(
            string sembol,
            string periyot,
            DateTime time,
            float open,
            float high,
            float low,
            float close,
            float volume,
            bool isClosed)
        {
            string key = BuildKey(sembol, periyot);
            SeriesState st = _store.GetOrAdd(key, _ => new SeriesState());

            lock (st.Sync)
            {
                if (st.Data == null)
                    st.Data = new GrafikVerileri { Sembol = sembol };

                EnsureLists(st.Data);

                int lastIdx = st.Data.T.Count - 1;
                int matchIdx = -1;

                // Checking the second-newest bar covers a final update for the previous bar that
                // arrives after the next bar has opened. For example, with T=[10:00, 10:01], an
                // update stamped 10:00 rewrites index 0.
                if (lastIdx >= 0 && st.Data.T[lastIdx] == time)
                {
                    matchIdx = lastIdx;
                }
                else if (lastIdx >= 1 && st.Data.T[lastIdx - 1] == time)
                {
                    matchIdx = lastIdx - 1;
                }

                if (matchIdx >= 0)
                {
                    st.Data.O[matchIdx] = open;
                    st.Data.H[matchIdx] = high;
                    st.Data.L[matchIdx] = low;
                    st.Data.C[matchIdx] = close;
                    st.Data.V[matchIdx] = volume;
                }
                else
                {
                    // Keep history append-only with strictly increasing open-time.
                    // Out-of-order frames are ignored so chart bars never shift/reorder.
                    if (lastIdx >= 0 && time < st.Data.T[lastIdx])
                        return;

                    st.Data.T.Add(time);
                    st.Data.O.Add(open);
                    st.Data.H.Add(high);
                    st.Data.L.Add(low);
                    st.Data.C.Add(close);
                    st.Data.V.Add(volume);
                }

                // Appending can push the series one bar past the limit, so the oldest bars are
                // removed from the front.
                int maxBars = BinancePeriyotHelper.GetStorageBarCount(periyot);
                TrimToLastBars(st.Data, maxBars);
                st.Data.Sembol = sembol;
                st.Data.BarSayisi = st.Data.C.Count;
                st.LastUpdateUtc = DateTime.UtcNow;
                st.Initialized = st.Data.BarSayisi > 0;
            }
        }

        public void Remove(string sembol, string periyot)
        {
            string key = BuildKey(sembol, periyot);
            SeriesState removed;
            _store.TryRemove(key, out removed);
        }

        /// <summary>
        /// The pipe is added to the prefix so that removing "BTC" doesn't also remove the
        /// "BTCUSDT|..." series. Returns the number of series removed across all periods.
        /// </summary>
        public int RemoveSymbol(string sembol)
        {
            if (string.IsNullOrWhiteSpace(sembol)) return 0;
            string prefix = (sembol ?? string.Empty).Trim().ToUpperInvariant() + "|";
            int removed = 0;
            // ConcurrentDictionary.Keys returns a snapshot, so removing entries inside this loop
            // doesn't break the enumeration.
            foreach (string storeKey in _store.Keys)
            {
                if (storeKey.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    SeriesState tmp;
                    if (_store.TryRemove(storeKey, out tmp))
                        removed++;
                }
            }
            return removed;
        }
        public void Clear()
        {
            _store.Clear();
        }

        /// <summary>
        /// Builds one summary per series by splitting its key back into symbol and period. Each
        /// series is read under its own lock, so the summaries are consistent per series but not
        /// across series.
        /// </summary>
        public List<SeriesInfo> GetSeriesInfos()
        {
            var infos = new List<SeriesInfo>();
            foreach (KeyValuePair<string, SeriesState> kv in _store)
            {
                if (kv.Value == null)
                    continue;

                string[] parts = kv.Key.Split('|');
                string sembol = parts.Length > 0 ? parts[0] : string.Empty;
                string periyot = parts.Length > 1 ? parts[1] : string.Empty;

                lock (kv.Value.Sync)
                {
                    GrafikVerileri gv = kv.Value.Data;
                    int barCount = gv != null && gv.C != null ? gv.C.Count : 0;
                    DateTime? lastBarTime = null;
                    if (gv != null && gv.T != null && gv.T.Count > 0)
                    {
                        lastBarTime = gv.T[gv.T.Count - 1];
                    }

                    infos.Add(new SeriesInfo
                    {
                        Sembol = sembol,
                        Periyot = periyot,
                        BarSayisi = barCount,
                        LastBarTime = lastBarTime,
                        LastUpdateUtc = kv.Value.LastUpdateUtc == default(DateTime) ? (DateTime?)null : kv.Value.LastUpdateUtc,
                        Initialized = kv.Value.Initialized
                    });
                }
            }

            return infos;
        }

        /// <summary>
        /// Replaces only null lists and leaves existing data alone, so the Add and indexer calls
        /// after it can't hit a null list.
        /// </summary>
        private static void EnsureLists(GrafikVerileri gv)
        {
            if (gv.T == null) gv.T = new List<DateTime>();
            if (gv.O == null) gv.O = new List<float>();
            if (gv.H == null) gv.H = new List<float>();
            if (gv.L == null) gv.L = new List<float>();
            if (gv.C == null) gv.C = new List<float>();
            if (gv.V == null) gv.V = new List<float>();
        }

        /// <summary>
        /// Uses the shortest of the six lists as the bar count, so an index missing from any list
        /// is skipped. A missing O, H, L or V list gives zero bars. Later bars with the same time
        /// overwrite earlier ones in the map.
        /// </summary>
        private static void AddBarsToMap(SortedDictionary<DateTime, OhlcvBar> map, GrafikVerileri gv)
        {
            if (gv == null || gv.T == null || gv.C == null)
                return;

            int n = Math.Min(gv.T.Count, Math.Min(gv.O == null ? 0 : gv.O.Count,
                Math.Min(gv.H == null ? 0 : gv.H.Count,
                    Math.Min(gv.L == null ? 0 : gv.L.Count,
                        Math.Min(gv.C.Count, gv.V == null ? 0 : gv.V.Count)))));

            for (int i = 0; i < n; i++)
            {
                map[gv.T[i]] = new OhlcvBar
                {
                    Time = gv.T[i],
                    Open = gv.O[i],
                    High = gv.H[i],
                    Low = gv.L[i],
                    Close = gv.C[i],
                    Volume = gv.V[i]
                };
            }
        }

        /// <summary>
        /// The map iterates in ascending time order, so skipping the first Count minus maxBars
        /// entries keeps the newest ones. For example, 1200 bars with maxBars 1000 gives skip 200.
        /// </summary>
        private static GrafikVerileri BuildGrafikVerileriFromMap(string sembol, SortedDictionary<DateTime, OhlcvBar> map, int maxBars)
        {
            var gv = new GrafikVerileri { Sembol = sembol };
            if (map == null || map.Count == 0)
                return gv;

            int skip = Math.Max(0, map.Count - maxBars);
            int idx = 0;
            foreach (KeyValuePair<DateTime, OhlcvBar> kv in map)
            {
                if (idx++ < skip)
                    continue;

                gv.T.Add(kv.Value.Time);
                gv.O.Add(kv.Value.Open);
                gv.H.Add(kv.Value.High);
                gv.L.Add(kv.Value.Low);
                gv.C.Add(kv.Value.Close);
                gv.V.Add(kv.Value.Volume);
            }

            gv.BarSayisi = gv.C.Count;
            return gv;
        }

        /// <summary>
        /// A requestedBars of zero or less means every bar. For example, total 500 with 200
        /// requested gives start 300, which copies indices 300 to 499.
        /// </summary>
        private static GrafikVerileri SliceLastBars(GrafikVerileri source, string sembol, int requestedBars)
        {
            var gv = new GrafikVerileri { Sembol = sembol };
            if (source == null || source.C == null || source.C.Count == 0)
                return gv;

            int total = source.C.Count;
            int count = requestedBars > 0 ? Math.Min(requestedBars, total) : total;
            int start = total - count;

            // Times are copied only when T covers every close value. Otherwise the result keeps an
            // empty T list, while its OHLCV lists are still filled.
            if (source.T != null && source.T.Count >= total)
            {
                for (int i = start; i < total; i++)
                    gv.T.Add(source.T[i]);
            }

            for (int i = start; i < total; i++)
            {
                gv.O.Add(source.O[i]);
                gv.H.Add(source.H[i]);
                gv.L.Add(source.L[i]);
                gv.C.Add(source.C[i]);
                gv.V.Add(source.V[i]);
            }

            gv.BarSayisi = gv.C.Count;
            return gv;
        }

        /// <summary>
        /// A maxBars of zero or less turns trimming off. Otherwise index 0 is removed from every
        /// non-empty list until the close count fits, so the lists stay aligned.
        /// </summary>
        private static void TrimToLastBars(GrafikVerileri data, int maxBars)
        {
            if (data == null || maxBars <= 0 || data.C == null)
                return;

            while (data.C.Count > maxBars)
            {
                if (data.T != null && data.T.Count > 0) data.T.RemoveAt(0);
                if (data.O != null && data.O.Count > 0) data.O.RemoveAt(0);
                if (data.H != null && data.H.Count > 0) data.H.RemoveAt(0);
                if (data.L != null && data.L.Count > 0) data.L.RemoveAt(0);
                if (data.C != null && data.C.Count > 0) data.C.RemoveAt(0);
                if (data.V != null && data.V.Count > 0) data.V.RemoveAt(0);
            }
        }

        /// <summary>
        /// A read-only summary handed out by GetSeriesInfos. It is built fresh on each call and
        /// doesn't share anything with the stored series.
        /// </summary>
        public sealed class SeriesInfo
        {
            public string Sembol { get; set; }
            public string Periyot { get; set; }
            public int BarSayisi { get; set; }
            public DateTime? LastBarTime { get; set; }
            public DateTime? LastUpdateUtc { get; set; }
            public bool Initialized { get; set; }
        }

        /// <summary>
        /// One per key. Sync guards Data, LastUpdateUtc and Initialized. Data is replaced as a
        /// whole or edited in place, but only while Sync is held.
        /// </summary>
        private sealed class SeriesState
        {
            public readonly object Sync = new object();
            public GrafikVerileri Data = new GrafikVerileri();
            public DateTime LastUpdateUtc;
            public bool Initialized;
        }

        /// <summary>
        /// The bar record used only while merging, so that sorting by time keeps the six values of
        /// a bar together.
        /// </summary>
        private sealed class OhlcvBar
        {
            public DateTime Time { get; set; }
            public float Open { get; set; }
            public float High { get; set; }
            public float Low { get; set; }
            public float Close { get; set; }
            public float Volume { get; set; }
        }
    }
}
