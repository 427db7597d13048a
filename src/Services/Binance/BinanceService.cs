/*
 * Maps chart period codes to a stored master period and builds candles for derived periods from
 * that master's bars. BinancePeriyotHelper normalizes codes, maps each derived code to its source
 * period and aggregation factor, and sizes how many source bars to store or fetch for a request.
 * BinanceDerivedPeriodService.Build takes a source series and either copies its tail, when the
 * target is not derived, or merges adjacent bars into time-aligned buckets and returns the newest
 * requested count. Build treats the series as already being in the period GetSourcePeriyot returns
 * and merges only neighbouring bars, so it relies on ascending time order.
 */
#region

    using ideal.Models;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;

    #endregion

namespace ideal.Services.Binance

{
    public static class BinancePeriyotHelper
    {
        /// <summary>
        /// Matched case-insensitively; codes in neither this set nor the derived table below still
        /// map to themselves as their own source.
        /// </summary>
        private static readonly HashSet<string> MasterPeriyots = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "1",
            "5",
            "60",
            "G",
            "H",
            "A"
        };

        public static bool IsMasterPeriyot(string periyot)
        {
            // Normalizing first lets padded or lower-case codes match, and a null code yields
            // false.
            return MasterPeriyots.Contains(NormalizePeriyot(periyot));
        }

        public static string NormalizePeriyot(string periyot)
        {
            // Every lookup in both classes goes through this, so "4g" and " 4G " both hit the
            // upper-case cases; null is treated as empty.
            return (periyot ?? string.Empty).Trim().ToUpperInvariant();
        }

        public static string GetSourcePeriyot(string periyot)
        {
            var normalized = NormalizePeriyot(periyot);
            // Groups each derived code under the master it is built from; masters and unrecognized
            // codes fall to default and map to themselves.
            switch (normalized)
            {
                case "2":
                case "3":
                case "4":
                case "6":
                case "8":
                    return "1";
                case "10":
                case "15":
                case "20":
                case "30":
                    return "5";
                case "120":
                case "180":
                case "240":
                    return "60";
                case "2G":
                case "4G":
                case "8G":
                case "16G":
                    return "G";
                default:
                    return normalized;
            }
        }

        public static bool IsDerivedPeriyot(string periyot)
        {
            var normalized = NormalizePeriyot(periyot);
            // True only for the codes listed in GetSourcePeriyot: "15" maps to "5" and is derived,
            // while "60" maps to itself and is not.
            return !string.Equals(GetSourcePeriyot(normalized), normalized, StringComparison.OrdinalIgnoreCase);
        }

        public static int GetAggregationFactor(string periyot)
        {
            // Counts source bars per target bar, relative to the source period: "15" is 3
            // five-minute bars and "240" is 4 hourly bars. Masters and unknown codes get 1.
            switch (NormalizePeriyot(periyot))
            {
                case "2":
                    return 2;
                case "3":
                    return 3;
                case "4":
                    return 4;
                case "6":
                    return 6;
                case "8":
                    return 8;
                case "10":
                    return 2;
                case "15":
                    return 3;
                case "20":
                    return 4;
                case "30":
                    return 6;
                case "120":
                    return 2;
                case "180":
                    return 3;
                case "240":
                    return 4;
                case "2G":
                    return 2;
                case "4G":
                    return 4;
                case "8G":
                    return 8;
                case "16G":
                    return 16;
                default:
                    return 1;
            }
        }

        public static int GetWarmBarCount(string periyot, int requestedBars)
        {
            // Both arguments are ignored.
            return 1000;
        }

        public static int GetStorageBarCount(string periyot)
        {
            // The cap depends only on the source period, so "2" and "8" share the 8000 cap of "1";
            // "H", "A" and unknown codes get 1000.
            switch (GetSourcePeriyot(periyot))
            {
                case "1":
                    return 8000;
                case "5":
                    return 6000;
                case "60":
                    return 4000;
                case "G":
                    return 4000;
                default:
                    return 1000;
            }
        }

        public static int GetFullRefreshBarCount(string periyot)
        {
            return GetStorageBarCount(periyot);
        }

        public static int GetSourceBarCountForRequest(string periyot, int requestedBars)
        {
            var normalized = NormalizePeriyot(periyot);
            var source = GetSourcePeriyot(normalized);
            var sourceCap = GetStorageBarCount(source);

            // Zero or a negative request means as many as storage holds for the source.
            if (requestedBars <= 0)
                requestedBars = sourceCap;

            var target = requestedBars;
            // Each derived bar needs factor source bars: "15" with 100 requested asks for 300
            // five-minute bars, under the 6000 cap, while "2" with 5000 gives 10000, clipped to
            // 8000 below.
            if (IsDerivedPeriyot(normalized))
                target = requestedBars * Math.Max(1, GetAggregationFactor(normalized));

            return Math.Min(sourceCap, Math.Max(target, 1));
        }
    }

    public static class BinanceDerivedPeriodService
    {
        public static GrafikVerileri Build(string sembol, string targetPeriyot, GrafikVerileri source, int barCount)
        {
            // Returned as-is on empty input, carrying only the symbol.
            var result = new GrafikVerileri
            {
                Sembol = sembol
            };

            if (source == null || source.T == null || source.T.Count == 0)
                return result;

            var normalized = BinancePeriyotHelper.NormalizePeriyot(targetPeriyot);
            var sourcePeriyot = BinancePeriyotHelper.GetSourcePeriyot(normalized);

            // Non-derived targets need no grouping, only the tail of the source.
            if (!BinancePeriyotHelper.IsDerivedPeriyot(normalized) ||
                string.Equals(sourcePeriyot, normalized, StringComparison.OrdinalIgnoreCase))
            {
                return CopyLastBars(sembol, source, barCount);
            }

            var buckets = Aggregate(source, sourcePeriyot, normalized);
            if (buckets.Count == 0)
                return result;

            // A barCount of zero or less keeps every bucket; otherwise the newest barCount, still
            // in chronological order. The first bucket can hold fewer bars if the source starts
            // mid-bucket, and the last can still be forming.
            var take = barCount > 0 ? Math.Min(barCount, buckets.Count) : buckets.Count;
            for (var i = buckets.Count - take; i < buckets.Count; i++)
            {
                var candle = buckets[i];
                result.T.Add(candle.Time);
                result.O.Add(candle.Open);
                result.H.Add(candle.High);
                result.L.Add(candle.Low);
                result.C.Add(candle.Close);
                result.V.Add(candle.Volume);
            }

            result.BarSayisi = result.C.Count;
            return result;
        }

        private static List<BinanceCandle> Aggregate(GrafikVerileri source, string sourcePeriyot, string targetPeriyot)
        {
            var buckets = new List<BinanceCandle>();
            var factor = BinancePeriyotHelper.GetAggregationFactor(targetPeriyot);
            // Build only calls here for derived targets, whose factor is at least 2; a factor of 1
            // yields no buckets.
            if (factor <= 1)
                return buckets;

            BinanceCandle current = null;
            var currentBucketTime = DateTime.MinValue;

            for (var i = 0; i < source.T.Count; i++)
            {
                var bucketTime = GetBucketStart(source.T[i], sourcePeriyot, targetPeriyot, factor);
                // Only adjacent bars are merged, so a bucket start that reappears after a
                // different one opens a second candle instead of joining the first.
                if (current == null || bucketTime != currentBucketTime)
                {
                    if (current != null)
                        buckets.Add(current);

                    currentBucketTime = bucketTime;
                    // The first bar of a bucket supplies its open, and the candle is stamped with
                    // the bucket start rather than that bar's own time.
                    current = new BinanceCandle
                    {
                        Time = bucketTime,
                        Open = source.O[i],
                        High = source.H[i],
                        Low = source.L[i],
                        Close = source.C[i],
                        Volume = source.V[i]
                    };
                }
                else
                {
                    // High and low keep the extremes, close follows the latest bar, and volume
                    // accumulates.
                    if (source.H[i] > current.High)
                        current.High = source.H[i];
                    if (source.L[i] < current.Low)
                        current.Low = source.L[i];
                    current.Close = source.C[i];
                    current.Volume += source.V[i];
                }
            }

            // Flush the final bucket, which the loop never closes.
            if (current != null)
                buckets.Add(current);

            return buckets;
        }

        private static DateTime GetBucketStart(DateTime time, string sourcePeriyot, string targetPeriyot, int factor)
        {
            // Other kinds are converted, so Unspecified values are treated as local time.
            var utc = time.Kind == DateTimeKind.Utc ? time : time.ToUniversalTime();
            switch (BinancePeriyotHelper.NormalizePeriyot(sourcePeriyot))
            {
                case "1":
                case "5":
                    var minuteTicks = TimeSpan.FromMinutes(ParseMinuteTarget(targetPeriyot)).Ticks;
                    // Floors to a multiple of the target width counted from DateTime tick zero:
                    // for "15", a bar at 10:37 lands in the 10:30 bucket.
                    return new DateTime((utc.Ticks / minuteTicks) * minuteTicks, DateTimeKind.Utc);
                case "60":
                    // Hourly targets are coded in minutes, so "240" gives a 4-hour width and a
                    // 13:00 bar floors to 12:00.
                    var hourTicks = TimeSpan.FromHours(ParseHourTarget(targetPeriyot)).Ticks;
                    return new DateTime((utc.Ticks / hourTicks) * hourTicks, DateTimeKind.Utc);
                case "G":
                    // Day buckets use the factor directly, so "4G" groups into 4-day blocks
                    // counted from tick zero, not from calendar weeks or months.
                    var dayTicks = TimeSpan.FromDays(factor).Ticks;
                    return new DateTime((utc.Ticks / dayTicks) * dayTicks, DateTimeKind.Utc);
                default:
                    // Other source periods keep the time unchanged, so each distinct timestamp
                    // forms its own bucket.
                    return utc;
            }
        }

        private static int ParseMinuteTarget(string periyot)
        {
            int minutes;
            // The fallback of 1 keeps the bucket width non-zero for non-numeric codes.
            return int.TryParse(BinancePeriyotHelper.NormalizePeriyot(periyot), out minutes) ? minutes : 1;
        }

        private static int ParseHourTarget(string periyot)
        {
            int hours;
            // Divides by 60 because the hourly codes are minute counts: "120" becomes 2 hours.
            return int.TryParse(BinancePeriyotHelper.NormalizePeriyot(periyot), out hours) ? hours / 60 : 1;
        }

        private static GrafikVerileri CopyLastBars(string sembol, GrafikVerileri source, int barCount)
        {
            var result = new GrafikVerileri
            {
                Sembol = sembol
            };

            // Emptiness is judged on the close series here, whereas Build checks the time series.
            if (source == null || source.C == null || source.C.Count == 0)
                return result;

            var total = source.C.Count;
            // Same rule as in Build: zero or less copies everything, otherwise only the newest
            // barCount bars.
            var take = barCount > 0 ? Math.Min(total, barCount) : total;
            for (var i = total - take; i < total; i++)
            {
                result.T.Add(source.T[i]);
                result.O.Add(source.O[i]);
                result.H.Add(source.H[i]);
                result.L.Add(source.L[i]);
                result.C.Add(source.C[i]);
                result.V.Add(source.V[i]);
            }

            result.BarSayisi = result.C.Count;
            return result;
        }
    }
}
