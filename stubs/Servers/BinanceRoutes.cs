// Local replacement for the exchange's public market-data API: the spot (api/v3) and futures
// (fapi/v1) endpoints the plug-in calls, computed from the bar files in <data>/binance/
// (SYMBOL_INTERVAL.csv) and the symbol list exchangeInfo.csv. Spot and futures share the bar files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;

namespace ideal.Servers
{
    public static class BinanceRoutes
    {
        private const string Spot = "spot";
        private const string Futures = "futures";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static void Register(ReplacementServer server)
        {
            string folder = Path.Combine(server.DataFolder, "binance");
            foreach (var (prefix, market, maxLimit) in new[] { ("/api/v3", Spot, 1000), ("/fapi/v1", Futures, 1500) })
            {
                server.Routes[prefix + "/exchangeInfo"] = r => ExchangeInfo(folder, market, r);
                server.Routes[prefix + "/ticker/24hr"] = r => Ticker24hr(folder, market, r);
                server.Routes[prefix + "/ticker/price"] = r => TickerPrice(folder, market, r);
                server.Routes[prefix + "/klines"] = r => Klines(folder, market, maxLimit, r);
                server.Routes[prefix + "/trades"] = r => Trades(folder, market, maxLimit, r);
            }
        }

        private sealed class SymbolInfo
        {
            public string Market;
            public string Symbol;
            public string BaseAsset;
            public string QuoteAsset;
            public string Status;
        }

        private sealed class Bar
        {
            public long OpenTime;
            public decimal Open, High, Low, Close, Volume;
        }

        private static ServerAnswer Error(int code, string msg)
        {
            return new ServerAnswer { Status = 400, Json = JsonConvert.SerializeObject(new { code, msg }) };
        }

        private static ServerAnswer InvalidSymbol()
        {
            return Error(-1121, "Invalid symbol.");
        }

        private static List<SymbolInfo> ReadSymbols(string folder, string market)
        {
            return File.ReadAllLines(Path.Combine(folder, "exchangeInfo.csv"))
                .Skip(1)
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .Select(l => l.Split(','))
                .Select(p => new SymbolInfo { Market = p[0].Trim(), Symbol = p[1].Trim(), BaseAsset = p[2].Trim(), QuoteAsset = p[3].Trim(), Status = p[4].Trim() })
                .Where(s => s.Market.Equals(market, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// The one symbol the request names (null when it names none), or an error for a symbol
        /// the market does not list.
        /// </summary>
        private static bool TryGetSymbols(string folder, string market, HttpListenerRequest r, out List<SymbolInfo> symbols, out ServerAnswer error)
        {
            symbols = ReadSymbols(folder, market);
            error = null;
            string symbol = r.QueryString["symbol"];
            if (symbol == null)
                return true;

            symbols = symbols.Where(s => s.Symbol.Equals(symbol.Trim(), StringComparison.Ordinal)).ToList();
            if (symbols.Count == 0)
            {
                error = InvalidSymbol();
                return false;
            }
            return true;
        }

        private static ServerAnswer ExchangeInfo(string folder, string market, HttpListenerRequest r)
        {
            if (!TryGetSymbols(folder, market, r, out var symbols, out var error))
                return error;

            // Binance's exchangeInfo also returns rate limits, exchange filters, and per-symbol
            // filters and order types. This answer gives only the timezone, the server time and
            // four fields per symbol.
            return ServerAnswer.Ok(JsonConvert.SerializeObject(new
            {
                timezone = "UTC",
                serverTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                symbols = symbols.Select(s => new { symbol = s.Symbol, status = s.Status, baseAsset = s.BaseAsset, quoteAsset = s.QuoteAsset })
            }));
        }

        private static ServerAnswer Ticker24hr(string folder, string market, HttpListenerRequest r)
        {
            if (!TryGetSymbols(folder, market, r, out var symbols, out var error))
                return error;

            var rows = new List<object>();
            foreach (var s in symbols)
            {
                var (interval, bars) = FinestBars(folder, s.Symbol, 86400000L);
                if (bars.Count == 0)
                    continue;

                // The rolling window is the last 24 hours up to the close of the last bar.
                long closeTime = bars[bars.Count - 1].OpenTime + interval - 1;
                long windowStart = closeTime + 1 - 86400000L;
                int first = bars.FindIndex(b => b.OpenTime >= windowStart);
                var window = bars.Skip(first).ToList();
                decimal open = window[0].Open;
                decimal last = window[window.Count - 1].Close;
                decimal volume = window.Sum(b => b.Volume);
                decimal quoteVolume = window.Sum(b => b.Volume * b.Close);
                // Binance's 24-hour ticker also returns fields such as the trade count and the
                // first and last trade ids, which these rows do not have.
                rows.Add(new
                {
                    symbol = s.Symbol,
                    priceChange = Num(last - open),
                    priceChangePercent = (open == 0m ? 0m : (last - open) / open * 100m).ToString("F3", Inv),
                    weightedAvgPrice = Num(volume == 0m ? 0m : quoteVolume / volume),
                    prevClosePrice = Num(first > 0 ? bars[first - 1].Close : open),
                    lastPrice = Num(last),
                    openPrice = Num(open),
                    highPrice = Num(window.Max(b => b.High)),
                    lowPrice = Num(window.Min(b => b.Low)),
                    volume = Num(volume),
                    quoteVolume = Num(quoteVolume),
                    openTime = window[0].OpenTime,
                    closeTime
                });
            }

            return ServerAnswer.Ok(r.QueryString["symbol"] != null ? JsonConvert.SerializeObject(rows.FirstOrDefault()) : JsonConvert.SerializeObject(rows));
        }

        private static ServerAnswer TickerPrice(string folder, string market, HttpListenerRequest r)
        {
            if (!TryGetSymbols(folder, market, r, out var symbols, out var error))
                return error;

            var rows = new List<object>();
            foreach (var s in symbols)
            {
                var bars = FinestBars(folder, s.Symbol, 0).Bars;
                if (bars.Count > 0)
                    rows.Add(new { symbol = s.Symbol, price = Num(bars[bars.Count - 1].Close) });
            }

            return ServerAnswer.Ok(r.QueryString["symbol"] != null ? JsonConvert.SerializeObject(rows.FirstOrDefault()) : JsonConvert.SerializeObject(rows));
        }

        private static ServerAnswer Klines(string folder, string market, int maxLimit, HttpListenerRequest r)
        {
            if (string.IsNullOrWhiteSpace(r.QueryString["symbol"]) || string.IsNullOrWhiteSpace(r.QueryString["interval"]))
                return Error(-1102, "Mandatory parameter 'symbol' or 'interval' was not sent, was empty/null, or malformed.");
            if (!TryGetSymbols(folder, market, r, out var symbols, out var error))
                return error;

            string interval = r.QueryString["interval"].Trim();
            long intervalMs = IntervalMs(interval);
            if (intervalMs <= 0)
                return Error(-1120, "Invalid interval.");

            int limit = ParseInt(r.QueryString["limit"], 500);
            limit = Math.Max(1, Math.Min(maxLimit, limit));
            long? startTime = ParseLong(r.QueryString["startTime"]);
            long? endTime = ParseLong(r.QueryString["endTime"]);

            var bars = BarsFor(folder, symbols[0].Symbol, interval)
                .Where(b => (!startTime.HasValue || b.OpenTime >= startTime.Value) && (!endTime.HasValue || b.OpenTime <= endTime.Value))
                .ToList();

            // With a start time the earliest bars from it are given, otherwise the latest ones.
            bars = startTime.HasValue ? bars.Take(limit).ToList() : bars.Skip(Math.Max(0, bars.Count - limit)).ToList();

            // Each kline: open time, open, high, low, close, volume, close time, quote volume.
            var rows = bars.Select(b => new object[]
            {
                b.OpenTime, Num(b.Open), Num(b.High), Num(b.Low), Num(b.Close), Num(b.Volume),
                NextOpen(b.OpenTime, interval, intervalMs) - 1, Num(b.Volume * b.Close)
            });
            // Binance klines have twelve fields, adding the trade count, the taker buy base and
            // quote volumes and an unused field. These rows stop after eight, and their quote
            // volume is volume times close rather than a sum over trades.
            return ServerAnswer.Ok(JsonConvert.SerializeObject(rows));
        }

        /// <summary>
        /// Recent trades: one per bar of the finest file, the latest ones, at the bar's close and
        /// volume, timed at the bar's close.
        /// </summary>
        private static ServerAnswer Trades(string folder, string market, int maxLimit, HttpListenerRequest r)
        {
            if (string.IsNullOrWhiteSpace(r.QueryString["symbol"]))
                return Error(-1102, "Mandatory parameter 'symbol' was not sent, was empty/null, or malformed.");
            if (!TryGetSymbols(folder, market, r, out var symbols, out var error))
                return error;

            int limit = Math.Max(1, Math.Min(maxLimit, ParseInt(r.QueryString["limit"], 500)));
            var (interval, bars) = FinestBars(folder, symbols[0].Symbol, 0);
            // Ids are bar open time divided by the interval, one per bar, not the ids of
            // individual trades that Binance returns.
            var rows = bars.Skip(Math.Max(0, bars.Count - limit)).Select(b => new
            {
                id = b.OpenTime / Math.Max(1L, interval),
                price = Num(b.Close),
                qty = Num(b.Volume),
                quoteQty = Num(b.Volume * b.Close),
                time = b.OpenTime + interval - 1,
                isBuyerMaker = b.Close < b.Open,
                isBestMatch = true
            });
            return ServerAnswer.Ok(JsonConvert.SerializeObject(rows));
        }

        /// <summary>
        /// The bars of a symbol for an interval: its own file, or else aggregated from the coarsest
        /// file whose interval divides it (e.g. 4h from 1h, 1w and 1M from 1d). None when no file fits.
        /// </summary>
        private static List<Bar> BarsFor(string folder, string symbol, string interval)
        {
            string own = Path.Combine(folder, symbol + "_" + interval + ".csv");
            if (File.Exists(own))
                return ReadBars(own);

            long target = IntervalMs(interval);
            var source = AvailableIntervals(folder, symbol)
                .Where(i => interval == "1M" ? IntervalMs(i) <= 86400000L && 86400000L % IntervalMs(i) == 0 : target % IntervalMs(i) == 0)
                .OrderByDescending(IntervalMs)
                .FirstOrDefault();
            if (source == null)
                return new List<Bar>();

            var result = new List<Bar>();
            foreach (var b in ReadBars(Path.Combine(folder, symbol + "_" + source + ".csv")))
            {
                long bucket = BucketStart(b.OpenTime, interval, target);
                var cur = result.Count > 0 ? result[result.Count - 1] : null;
                if (cur == null || cur.OpenTime != bucket)
                {
                    result.Add(new Bar { OpenTime = bucket, Open = b.Open, High = b.High, Low = b.Low, Close = b.Close, Volume = b.Volume });
                }
                else
                {
                    cur.High = Math.Max(cur.High, b.High);
                    cur.Low = Math.Min(cur.Low, b.Low);
                    cur.Close = b.Close;
                    cur.Volume += b.Volume;
                }
            }
            return result;
        }

        /// <summary>
        /// The bars of the finest file that spans at least spanMs, else of the coarsest file.
        /// </summary>
        private static (long Interval, List<Bar> Bars) FinestBars(string folder, string symbol, long spanMs)
        {
            (long, List<Bar>) found = (0, new List<Bar>());
            foreach (string interval in AvailableIntervals(folder, symbol).OrderBy(IntervalMs))
            {
                var bars = ReadBars(Path.Combine(folder, symbol + "_" + interval + ".csv"));
                found = (IntervalMs(interval), bars);
                if (bars.Count > 0 && bars[bars.Count - 1].OpenTime + IntervalMs(interval) - bars[0].OpenTime >= spanMs)
                    break;
            }
            return found;
        }

        private static IEnumerable<string> AvailableIntervals(string folder, string symbol)
        {
            return Directory.GetFiles(folder, symbol + "_*.csv")
                .Select(p => Path.GetFileNameWithoutExtension(p).Substring(symbol.Length + 1))
                .Where(i => IntervalMs(i) > 0);
        }

        private static List<Bar> ReadBars(string path)
        {
            return File.ReadAllLines(path)
                .Skip(1)
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .Select(l => l.Split(','))
                .Select(p => new Bar
                {
                    OpenTime = new DateTimeOffset(DateTime.ParseExact(p[0].Trim(), "yyyy-MM-dd HH:mm", Inv, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal)).ToUnixTimeMilliseconds(),
                    Open = decimal.Parse(p[1], Inv),
                    High = decimal.Parse(p[2], Inv),
                    Low = decimal.Parse(p[3], Inv),
                    Close = decimal.Parse(p[4], Inv),
                    Volume = decimal.Parse(p[5], Inv)
                })
                .OrderBy(b => b.OpenTime)
                .ToList();
        }

        /// <summary>
        /// Interval length in milliseconds ("1m", "4h", "1d", "1w"; "1M" counts as 31 days); 0 for
        /// an unknown interval.
        /// </summary>
        private static long IntervalMs(string interval)
        {
            if (string.IsNullOrEmpty(interval) || interval.Length < 2)
                return 0;
            if (!int.TryParse(interval.Substring(0, interval.Length - 1), NumberStyles.None, Inv, out int n) || n <= 0)
                return 0;
            // Binance accepts only a fixed set of intervals (1m, 3m, 5m, 15m, 30m, 1h, 2h, 4h, 6h,
            // 8h, 12h, 1d, 3d, 1w, 1M). This check takes any positive count before m, h, d or w,
            // so "7m" passes here. It refuses "1s", which Binance spot accepts.
            switch (interval[interval.Length - 1])
            {
                case 'm': return n * 60000L;
                case 'h': return n * 3600000L;
                case 'd': return n * 86400000L;
                case 'w': return n * 604800000L;
                case 'M': return n == 1 ? 31 * 86400000L : 0;
                default: return 0;
            }
        }

        /// <summary>
        /// Weeks start on Monday 00:00 UTC and months on the first day; other intervals count from
        /// the epoch.
        /// </summary>
        private static long BucketStart(long openTime, string interval, long intervalMs)
        {
            if (interval == "1M")
            {
                var t = DateTimeOffset.FromUnixTimeMilliseconds(openTime).UtcDateTime;
                return new DateTimeOffset(new DateTime(t.Year, t.Month, 1, 0, 0, 0, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
            }
            if (interval.EndsWith("w", StringComparison.Ordinal))
            {
                const long monday = 4 * 86400000L; // 1970-01-05 was a Monday
                return (openTime - monday) / intervalMs * intervalMs + monday;
            }
            return openTime / intervalMs * intervalMs;
        }

        private static long NextOpen(long openTime, string interval, long intervalMs)
        {
            if (interval == "1M")
                return new DateTimeOffset(DateTimeOffset.FromUnixTimeMilliseconds(openTime).UtcDateTime.AddMonths(1)).ToUnixTimeMilliseconds();
            return openTime + intervalMs;
        }

        private static string Num(decimal value)
        {
            return value.ToString("F8", Inv);
        }

        private static int ParseInt(string text, int fallback)
        {
            return int.TryParse(text, NumberStyles.Integer, Inv, out int value) ? value : fallback;
        }

        private static long? ParseLong(string text)
        {
            return long.TryParse(text, NumberStyles.Integer, Inv, out long value) ? value : (long?)null;
        }
    }
}
