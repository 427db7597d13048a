/*
 * Wraps the Binance spot and futures REST endpoints to fetch candles, USDT symbol lists, top
 * symbols by 24-hour quote volume, last price and daily change percent. A symbol ending in "_FBNC"
 * is sent to the futures base address and any other symbol to spot, and NormalizeSymbol strips the
 * local prefixes and suffixes before a symbol goes into a query string. Responses are read with
 * regular expressions instead of a JSON parser. USDT symbol lists are cached per instance with no
 * expiry, and top-volume lists are cached for 15 minutes. Every instance sends its requests
 * through one shared HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ideal.Models;

namespace ideal.Services
{
public class BinanceRestService
{
  /// <summary>
  /// One client is shared by every instance and every request, so connections are reused rather
  /// than opened per call.
  /// </summary>
  private static readonly HttpClient Http = new HttpClient();
  /// <summary>
  /// Filled on the first fetch that returns symbols and never expired. An empty result fails the
  /// Count &gt; 0 check, so it is fetched again on the next call.
  /// </summary>
  private List<string> _cachedSpotUsdtSymbols;
  private List<string> _cachedFuturesUsdtSymbols;
  /// <summary>
  /// Holds at most Math.Max(limit, 100) symbols from the last fetch, ordered by quote volume from
  /// highest to lowest.
  /// </summary>
  private List<string> _cachedSpotTopQuoteVolumeSymbols;
  private List<string> _cachedFuturesTopQuoteVolumeSymbols;
  /// <summary>
  /// Starts as default(DateTime), so the first call sees a huge age and skips the cache. Spot and
  /// futures share this one timestamp, so refreshing only spot also restarts the 15 minutes for the
  /// futures list.
  /// </summary>
  private DateTime _cachedTopQuoteVolumeAtUtc;

  /// <summary>
  /// These match the values NormalizeMarketMode returns, and the methods compare against the same
  /// literal strings.
  /// </summary>
  public const string MarketModeSpot = "Spot";
  public const string MarketModeFutures = "Future";
  public const string MarketModeAll = "Spot + Future";

  // The base addresses come from the settings, so a run or a test can point them at another server.
  private static string SpotBaseUrl => (Properties.Settings.Default.BinanceSpotBaseUrl ?? string.Empty).TrimEnd('/');
  private static string FuturesBaseUrl => (Properties.Settings.Default.BinanceFuturesBaseUrl ?? string.Empty).TrimEnd('/');

  public async Task<List<BinanceCandle>> GetCandlesAsync(string symbol, string interval, int limit = 500)
  {
    // The raw symbol goes to GetKlineEndpoint so the "_FBNC" suffix can still choose futures; only
    // the normalized form goes into the query. For example, "BIN'BTCUSDT_FBNC" calls the futures
    // klines endpoint with symbol=BTCUSDT.
    string url = string.Format(CultureInfo.InvariantCulture, "{0}?symbol={1}&interval={2}&limit={3}", GetKlineEndpoint(symbol), NormalizeSymbol(symbol).ToUpperInvariant(), interval, limit);
    return ParseKlines(await Http.GetStringAsync(url).ConfigureAwait(continueOnCapturedContext: false));
  }

  public async Task<List<BinanceCandle>> GetCandlesFromAsync(string symbol, string interval, long startTime, int limit = 1000)
  {
    // startTime is passed through unchanged, so it must already be in the unit the klines endpoint
    // expects, which is Unix milliseconds.
    string url = string.Format(CultureInfo.InvariantCulture, "{0}?symbol={1}&interval={2}&startTime={3}&limit={4}", GetKlineEndpoint(symbol), NormalizeSymbol(symbol).ToUpperInvariant(), interval, startTime, limit);
    return ParseKlines(await Http.GetStringAsync(url).ConfigureAwait(continueOnCapturedContext: false));
  }

  public async Task<List<BinanceCandle>> GetCandlesUntilAsync(string symbol, string interval, long endTime, int limit = 1000)
  {
    string url = string.Format(CultureInfo.InvariantCulture, "{0}?symbol={1}&interval={2}&endTime={3}&limit={4}", GetKlineEndpoint(symbol), NormalizeSymbol(symbol).ToUpperInvariant(), interval, endTime, limit);
    return ParseKlines(await Http.GetStringAsync(url).ConfigureAwait(continueOnCapturedContext: false));
  }

  public async Task<List<string>> GetUsdtSymbolsAsync(string marketMode = "Spot")
  {
    string mode = NormalizeMarketMode(marketMode);
    if (mode == "Spot + Future")
    {
      // Combined mode calls itself once per market, so each market fills its own cache. The union
      // is then de-duplicated ignoring case and sorted again.
      List<string> spot = await GetUsdtSymbolsAsync("Spot").ConfigureAwait(continueOnCapturedContext: false);
      List<string> futures = await GetUsdtSymbolsAsync("Future").ConfigureAwait(continueOnCapturedContext: false);
      return spot.Concat(futures).Distinct(StringComparer.OrdinalIgnoreCase)
              .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
              .ToList();
    }
    bool futuresMode = mode == "Future";
    List<string> cached = (futuresMode ? _cachedFuturesUsdtSymbols : _cachedSpotUsdtSymbols);
    if (cached != null && cached.Count > 0)
    {
      // Returns a copy, so a caller that edits the list cannot change the cache.
      return new List<string>(cached);
    }
    List<string> values = ParseUsdtSymbols(await Http.GetStringAsync(futuresMode ? FuturesBaseUrl + "/fapi/v1/exchangeInfo" : SpotBaseUrl + "/api/v3/exchangeInfo").ConfigureAwait(continueOnCapturedContext: false)).Distinct(StringComparer.OrdinalIgnoreCase)
                            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                            .ToList();
    if (futuresMode)
    {
      _cachedFuturesUsdtSymbols = values;
    }
    else
    {
      _cachedSpotUsdtSymbols = values;
    }
    return new List<string>(values);
  }

  public async Task<List<string>> GetTopQuoteVolumeSymbolsAsync(int limit = 100, string marketMode = "Spot + Future")
  {
    string mode = NormalizeMarketMode(marketMode);
    // Example: after a fetch at 10:00, a call at 10:14 is served from the cache, while a call at
    // 10:16 goes to the network.
    if ((DateTime.UtcNow - _cachedTopQuoteVolumeAtUtc).TotalMinutes < 15.0)
    {
      if (mode == "Spot" && _cachedSpotTopQuoteVolumeSymbols != null && _cachedSpotTopQuoteVolumeSymbols.Count > 0)
        return _cachedSpotTopQuoteVolumeSymbols.Take(limit).ToList();
      if (mode == "Future" && _cachedFuturesTopQuoteVolumeSymbols != null && _cachedFuturesTopQuoteVolumeSymbols.Count > 0)
        return _cachedFuturesTopQuoteVolumeSymbols.Take(limit).ToList();
      // Unlike the single-market checks, combined mode only needs both lists to be non-null, even
      // if they are empty. Spot symbols come first, so with limit 100 and 100 cached spot symbols,
      // no futures symbol is returned.
      if (mode == "Spot + Future" && _cachedSpotTopQuoteVolumeSymbols != null && _cachedFuturesTopQuoteVolumeSymbols != null)
      {
        return _cachedSpotTopQuoteVolumeSymbols.Concat(_cachedFuturesTopQuoteVolumeSymbols).Distinct(StringComparer.OrdinalIgnoreCase).Take(limit).ToList();
      }
    }

    if (mode == "Spot + Future" || mode == "Spot")
    {
      string spotJson = await Http.GetStringAsync(SpotBaseUrl + "/api/v3/ticker/24hr").ConfigureAwait(continueOnCapturedContext: false);
      // Keeping at least 100 lets later calls with a smaller limit be served from the cache.
      // Within the 15-minute window, though, a larger limit gets no more than was stored: 100
      // cached symbols answer a request for 200 with 100.
      _cachedSpotTopQuoteVolumeSymbols = ParseTopQuoteVolumeSymbols(spotJson).Take(Math.Max(limit, 100)).ToList();
    }
    if (mode == "Spot + Future" || mode == "Future")
    {
      string futJson = await Http.GetStringAsync(FuturesBaseUrl + "/fapi/v1/ticker/24hr").ConfigureAwait(continueOnCapturedContext: false);
      _cachedFuturesTopQuoteVolumeSymbols = ParseTopQuoteVolumeSymbols(futJson).Take(Math.Max(limit, 100)).ToList();
    }

    // The timestamp is set only after the fetches succeed. If a request throws, the old timestamp
    // and lists stay as they were.
    _cachedTopQuoteVolumeAtUtc = DateTime.UtcNow;

    if (mode == "Future")
        return (_cachedFuturesTopQuoteVolumeSymbols ?? new List<string>()).Take(limit).ToList();
    if (mode == "Spot + Future")
    {
      return ((_cachedSpotTopQuoteVolumeSymbols ?? new List<string>()).Concat(_cachedFuturesTopQuoteVolumeSymbols ?? new List<string>()).Distinct(StringComparer.OrdinalIgnoreCase)
        .Take(limit).ToList());
    }

    return (_cachedSpotTopQuoteVolumeSymbols ?? new List<string>()).Take(limit).ToList();
  }

  public static string NormalizeSymbol(string sembol)
  {
    if (string.IsNullOrWhiteSpace(sembol))
    {
      return string.Empty;
    }
    string value = sembol.Trim().ToUpperInvariant();
    // Only one prefix is removed, tried in this order. For example, "crp'btcusdt_bnc" is trimmed
    // and uppercased, becomes "BTCUSDT_BNC" after the prefix, and "BTCUSDT" after the suffix.
    if (value.StartsWith("CRP'"))
    {
      value = value.Substring(4);
    }
    else if (value.StartsWith("BIN'"))
    {
      value = value.Substring(4);
    }
    else if (value.StartsWith("BINANCE'"))
    {
      value = value.Substring(8);
    }
    if (value.EndsWith("_FBNC", StringComparison.OrdinalIgnoreCase))
    {
      value = value.Substring(0, value.Length - 5);
    }
    else if (value.EndsWith("_BNC", StringComparison.OrdinalIgnoreCase))
    {
      value = value.Substring(0, value.Length - 4);
    }
    return value;
  }

  public static bool IsFuturesSymbol(string sembol)
  {
    // Only the suffix decides the market, and any prefix is ignored. A null input yields false.
    return (sembol ?? string.Empty).Trim().ToUpperInvariant().EndsWith("_FBNC", StringComparison.OrdinalIgnoreCase);
  }

  public async Task<float> GetSonFiyatAsync(string sembol)
  {
    string symbol = NormalizeSymbol(sembol);
    string url = string.Format(CultureInfo.InvariantCulture, "{0}?symbol={1}", IsFuturesSymbol(sembol) ? FuturesBaseUrl + "/fapi/v1/ticker/price" : SpotBaseUrl + "/api/v3/ticker/price", symbol);
    // Pulls the quoted price string from the response, and returns 0 when the field is absent. A
    // value that is present but not a number makes float.Parse throw.
    Match match = Regex.Match(await Http.GetStringAsync(url).ConfigureAwait(continueOnCapturedContext: false), "\"price\"\\s*:\\s*\"([^\"]+)\"", RegexOptions.CultureInvariant);
    if (!match.Success || match.Groups.Count < 2)
    {
      return 0f;
    }
    return float.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
  }

  public async Task<float> GetYuzdeGunAsync(string sembol)
  {
    string symbol = NormalizeSymbol(sembol);
    string url = string.Format(CultureInfo.InvariantCulture, "{0}?symbol={1}", IsFuturesSymbol(sembol) ? FuturesBaseUrl + "/fapi/v1/ticker/24hr" : SpotBaseUrl + "/api/v3/ticker/24hr", symbol);
    // Works the same way as GetSonFiyatAsync, but on the 24-hour ticker's priceChangePercent
    // field, with 0 when that field is absent.
    Match match = Regex.Match(await Http.GetStringAsync(url).ConfigureAwait(continueOnCapturedContext: false), "\"priceChangePercent\"\\s*:\\s*\"([^\"]+)\"", RegexOptions.CultureInvariant);
    if (!match.Success || match.Groups.Count < 2)
    {
      return 0f;
    }
    return float.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
  }

  public static string GetSembolGoster(string sembol)
  {
    if (string.IsNullOrWhiteSpace(sembol))
    {
      return string.Empty;
    }
    string value = sembol.Trim().ToUpperInvariant();
    if (value.Contains("'"))
    {
      // Keeps only the text after the last apostrophe, and any suffix stays. For example,
      // "BIN'BTCUSDT_BNC" becomes "BTCUSDT_BNC".
      value = (value.Split('\'').LastOrDefault() ?? value);
    }
    return value;
  }

  public static string NormalizeMarketMode(string marketMode)
  {
    string value = (marketMode ?? string.Empty).Trim();
    if (value.Equals("Future", StringComparison.OrdinalIgnoreCase))
    {
      return "Future";
    }
    // "Hepsi" is also accepted as the combined mode. Every other input, including null or empty,
    // falls back to Spot.
    if (value.Equals("Spot + Future", StringComparison.OrdinalIgnoreCase) || value.Equals("Hepsi", StringComparison.OrdinalIgnoreCase))
    {
      return "Spot + Future";
    }
    return "Spot";
  }

  private static string GetKlineEndpoint(string sembol)
  {
    if (!IsFuturesSymbol(sembol))
    {
      return SpotBaseUrl + "/api/v3/klines";
    }
    return FuturesBaseUrl + "/fapi/v1/klines";
  }

  public static string MapPeriyotToBinanceInterval(string periyot)
  {
    // Minute counts map to minute or hour intervals, for example "60" to "1h", while the letters
    // G, H and A map to day, week and month. An unknown code throws instead of returning a
    // default.
    switch ((periyot ?? string.Empty).Trim().ToUpperInvariant())
    {
      case "1": return "1m";
      case "2": return "2m";
      case "3": return "3m";
      case "4": return "4m";
      case "5": return "5m";
      case "8": return "8m";
      case "15": return "15m";
      case "30": return "30m";
      case "60": return "1h";
      case "120": return "2h";
      case "240": return "4h";
      case "G": return "1d";
      case "H": return "1w";
      case "A": return "1M";
      default: throw new NotSupportedException("Desteklenmeyen Binance periyodu: " + periyot);
    }
  }

  private static List<BinanceCandle> ParseKlines(string json)
  {
    List<BinanceCandle> result = new List<BinanceCandle>();
    if (string.IsNullOrWhiteSpace(json))
    {
      return result;
    }
    // Each match takes the first six elements of one kline array: the integer open time and five
    // quoted numbers. Any later fields in the array are ignored. Blank input returns an empty
    // list.
    foreach (Match match in Regex.Matches(json, "\\[\\s*(\\d+)\\s*,\\s*\"([^\"]+)\"\\s*,\\s*\"([^\"]+)\"\\s*,\\s*\"([^\"]+)\"\\s*,\\s*\"([^\"]+)\"\\s*,\\s*\"([^\"]+)\"", RegexOptions.CultureInvariant))
    {
      if (match.Success && match.Groups.Count >= 7)
      {
        // The open time is read as Unix milliseconds and converted to a UTC DateTime.
        result.Add(new BinanceCandle
        {
          Time = DateTimeOffset.FromUnixTimeMilliseconds(ParseLong(match.Groups[1].Value)).UtcDateTime,
          Open = ParseFloat(match.Groups[2].Value),
          High = ParseFloat(match.Groups[3].Value),
          Low = ParseFloat(match.Groups[4].Value),
          Close = ParseFloat(match.Groups[5].Value),
          Volume = ParseFloat(match.Groups[6].Value)
        });
      }
    }
    return result;
  }

  private static List<string> ParseUsdtSymbols(string json)
  {
    List<string> result = new List<string>();
    if (string.IsNullOrWhiteSpace(json))
    {
      return result;
    }
    // The lazy gap pairs each symbol with the nearest "status" after it. This assumes each entry
    // lists its status after its symbol and before the next symbol.
    foreach (Match match in Regex.Matches(json, "\"symbol\"\\s*:\\s*\"([^\"]+)\"[\\s\\S]*?\"status\"\\s*:\\s*\"([^\"]+)\"", RegexOptions.CultureInvariant))
    {
      if (match.Success && match.Groups.Count >= 3)
      {
        string symbol = match.Groups[1].Value.Trim().ToUpperInvariant();
        string status = match.Groups[2].Value.Trim().ToUpperInvariant();
        // Only symbols ending in USDT with status TRADING are kept.
        if (symbol.EndsWith("USDT", StringComparison.OrdinalIgnoreCase) && string.Equals(status, "TRADING", StringComparison.OrdinalIgnoreCase))
        {
          result.Add(symbol);
        }
      }
    }
    return result.Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();
  }

  private static List<string> ParseTopQuoteVolumeSymbols(string json)
  {
    List<(string Symbol, decimal QuoteVolume)> rows = new List<(string, decimal)>();
    if (string.IsNullOrWhiteSpace(json))
    {
      return new List<string>();
    }
    // Uses the same symbol-then-nearest-field pairing, here with quoteVolume. Rows whose volume
    // will not parse as a decimal are dropped instead of throwing.
    foreach (Match match in Regex.Matches(json, "\"symbol\"\\s*:\\s*\"([^\"]+)\"[\\s\\S]*?\"quoteVolume\"\\s*:\\s*\"([^\"]+)\"", RegexOptions.CultureInvariant))
    {
      if (match.Success && match.Groups.Count >= 3)
      {
        string symbol = match.Groups[1].Value.Trim().ToUpperInvariant();
        decimal quoteVolume;
        if (symbol.EndsWith("USDT", StringComparison.OrdinalIgnoreCase) && decimal.TryParse(match.Groups[2].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out quoteVolume))
        {
          rows.Add((symbol, quoteVolume));
        }
      }
    }
    // Sorting comes before Distinct, so a duplicated symbol keeps its first, highest-volume
    // position.
    return (from x in rows
            orderby x.QuoteVolume descending
            select x.Symbol).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
  }

  private static long ParseLong(string value)
  {
    // Throws on malformed text, and the exception propagates out of ParseKlines and the candle
    // methods.
    return long.Parse(value, CultureInfo.InvariantCulture);
  }

  private static float ParseFloat(string value)
  {
    return float.Parse(value, CultureInfo.InvariantCulture);
  }

  public static string MapBinanceIntervalToPeriyot(string interval)
  {
    // "1M" (month) is checked case-sensitively before lowercasing, because lowercasing would turn
    // it into "1m" (minute).
    if ((interval ?? "").Trim() == "1M")
    {
      return "A";
    }
    switch ((interval ?? "").Trim().ToLowerInvariant())
    {
      case "1m": return "1";
      case "2m": return "2";
      case "3m": return "3";
      case "4m": return "4";
      case "5m": return "5";
      case "8m": return "8";
      case "15m": return "15";
      case "30m": return "30";
      case "1h": return "60";
      case "2h": return "120";
      case "4h": return "240";
      case "1d": return "G";
      case "1w": return "H";
      // Unlike MapPeriyotToBinanceInterval, an unknown interval returns null here instead of
      // throwing.
      default: return null;
    }
  }
}
}
