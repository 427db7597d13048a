/*
 * Checks whether a username holds a valid license by querying an HTTP endpoint, and turns the
 * answer into an (allowed, expires, bot, error) tuple. CheckFromServerAsync does the request and
 * the parsing. CheckLiveAsync passes straight through to it without reading or writing the cache.
 * CheckCachedAsync wraps it with a one-entry cache for a single username, guarded by one lock:
 * allowed answers, denials and errors are each kept for one minute. When the network is down, or
 * the server fails with a non-critical error, an earlier allowed result for the same user can be
 * returned for up to 30 minutes after the last allowed server answer.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

public static class DemoLisans
{
    private const string BaseUrl = "https://licensing.example";
    private const string ApiKey = "YOUR_API_KEY";

    /// <summary>
    /// One client is shared by every call in the class, so the default headers set in
    /// CreateHttpClient go out with each request.
    /// </summary>
    private static readonly HttpClient _http = CreateHttpClient();

    private static HttpClient CreateHttpClient()
    {
        // When this timeout is hit, HttpClient throws TaskCanceledException, which
        // CheckFromServerAsync reports as "timeout/canceled".
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        c.DefaultRequestHeaders.Accept.Clear();
        c.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // 🔐 Plugin içi API key sabit
        c.DefaultRequestHeaders.Add("welrovio-api-key", ApiKey);

        return c;
    }

    // ---------------------------------------------------------
    // 60 saniye cache
    // ---------------------------------------------------------
    private static readonly object _lock = new object();
    /// <summary>
    /// CheckCachedAsync serves the cached entry only while UtcNow is before this value; MinValue
    /// marks the entry as expired.
    /// </summary>
    private static DateTime _cacheUntilUtc = DateTime.MinValue;
    /// <summary>
    /// This is set only when the server answers with allowed true, and the 30-minute grace window
    /// is measured from it; ClearCache leaves it untouched.
    /// </summary>
    private static DateTime _lastGoodTrueUtc = DateTime.MinValue;

    /// <summary>
    /// The cache holds one user only, so a call for a different username misses and then overwrites
    /// every cached field.
    /// </summary>
    private static string _cachedUsername;
    private static bool _cachedAllowed;
    private static DateTime? _cachedExpires;
    private static string _cachedError;
    private static bool _cachedBot;

    private static readonly TimeSpan TrueTtl = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan FalseTtl = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Example: with the last allowed answer at minute 0, a failure at minute 25 still returns the
    /// cached result, while one at minute 31 does not.
    /// </summary>
    private static readonly TimeSpan TrueGraceOnError = TimeSpan.FromMinutes(30);

    /// <summary>
    /// After this, the next CheckCachedAsync call goes to the server. A grace check also fails,
    /// because the null username never equals a non-empty one.
    /// </summary>
    public static void ClearCache()
    {
        lock (_lock)
        {
            _cachedUsername = null;
            _cachedAllowed = false;
            _cachedExpires = null;
            _cachedError = null;
            _cacheUntilUtc = DateTime.MinValue;
            _cachedBot = false;
        }
    }

    // ---------------------------------------------------------
    // Canlı kontrol (bot dahil)
    // ---------------------------------------------------------
    public static Task<(bool allowed, DateTime? expires, bool bot, string error)> CheckLiveAsync(
        string username,
        CancellationToken ct = default)
    {
        // The cacheBust flag adds a timestamp to the query string, so each live call reaches the
        // server.
        return CheckFromServerAsync(username, ct, cacheBust: true);
    }

    // ---------------------------------------------------------
    // Cache'li check
    // ---------------------------------------------------------
    public static async Task<(bool allowed, DateTime? expires, bool bot, string error)> CheckCachedAsync(
        string username,
        bool networkAvailable,
        CancellationToken ct = default)
    {
        // Blank names are rejected before any cache access, so they are never cached.
        if (string.IsNullOrWhiteSpace(username))
            return (false, null, false, "username empty");

        // Network yoksa: grace 30 dk
        if (!networkAvailable)
        {
            lock (_lock)
            {
                // Grace needs the same user, a cached allowed result with a known expiry, and no
                // more than 30 minutes since the last allowed answer; whether _cacheUntilUtc has
                // passed is not checked.
                var canGrace =
                    _cachedUsername == username &&
                    _cachedAllowed &&
                    _cachedExpires.HasValue &&
                    (DateTime.UtcNow - _lastGoodTrueUtc) <= TrueGraceOnError;

                if (canGrace)
                    return (_cachedAllowed, _cachedExpires, _cachedBot, "no connection (grace)");
            }

            // Without grace, the entry is wiped, so no later call can return old data while the
            // network is down.
            ClearCache();
            return (false, null, false, "no connection");
        }

        // Cache hit
        lock (_lock)
        {
            // A hit returns the stored tuple including its error, so a cached failure is repeated
            // as is until FalseTtl ends.
            if (_cachedUsername == username && DateTime.UtcNow < _cacheUntilUtc)
                return (_cachedAllowed, _cachedExpires, _cachedBot, _cachedError);
        }

        // Cache expired -> server
        var r = await CheckFromServerAsync(username, ct, cacheBust: true).ConfigureAwait(false);

        // Hata olsa bile true grace
        if (r.expires == null || r.error != null)
        {
            // kritik hatalarda grace yok
            if (string.Equals(r.error, "user not found", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(r.error, "api key invalid or forbidden", StringComparison.OrdinalIgnoreCase))
            {
                // A 404 or 403 is cached as a denial for FalseTtl with no grace. These strings
                // must match the ones CheckFromServerAsync returns.
                lock (_lock)
                {
                    _cachedUsername = username;
                    _cachedAllowed = false;
                    _cachedExpires = null;
                    _cachedBot = false;
                    _cachedError = r.error;
                    _cacheUntilUtc = DateTime.UtcNow.Add(FalseTtl);
                }
                return r;
            }

            // Other failures (timeout, other HTTP status, bad JSON or date, any exception) fall
            // back to the earlier allowed result, with " (grace)" added to the error. The cache
            // expiry is not extended, so the next call tries the server again.
            lock (_lock)
            {
                var canGrace =
                    _cachedUsername == username &&
                    _cachedAllowed &&
                    _cachedExpires.HasValue &&
                    (DateTime.UtcNow - _lastGoodTrueUtc) <= TrueGraceOnError;

                if (canGrace)
                    return (_cachedAllowed, _cachedExpires, _cachedBot, (r.error ?? "error") + " (grace)");
            }

            // Without grace, the failure itself is cached as a denial for FalseTtl.
            lock (_lock)
            {
                _cachedUsername = username;
                _cachedAllowed = false;
                _cachedExpires = null;
                _cachedBot = false;
                _cachedError = r.error ?? "error";
                _cacheUntilUtc = DateTime.UtcNow.Add(FalseTtl);
            }

            return r;
        }

        // Reaching here means a date was parsed with no error. allowed can still be false: an
        // expiry of yesterday gives false, which is cached for FalseTtl.
        var ttl = r.allowed ? TrueTtl : FalseTtl;

        lock (_lock)
        {
            _cachedUsername = username;
            _cachedAllowed = r.allowed;
            _cachedExpires = r.expires;
            _cachedBot = r.bot;
            _cachedError = r.error;
            _cacheUntilUtc = DateTime.UtcNow.Add(ttl);

            // Only allowed answers move the grace anchor. A cached denial also sets _cachedAllowed
            // false, which blocks grace.
            if (r.allowed)
                _lastGoodTrueUtc = DateTime.UtcNow;  // ✅ grace buradan beslenir
        }


        return r;
    }

    // ---------------------------------------------------------
    // HTTP implementasyonu (bot dahil)
    // ---------------------------------------------------------
    public sealed class WelrovioUserDto
    {
        public string kullanici_ad { get; set; }
        /// <summary>
        /// Newtonsoft binds these properties to JSON keys by name. The expiry must be yyyy-MM-dd; a
        /// blank or missing value gives "invalid json".
        /// </summary>
        public string son_kullanma_tarihi { get; set; }   // "2026-01-10" veya "" veya null
        /// <summary>
        /// A missing bot key leaves the default false.
        /// </summary>
        public bool bot { get; set; }
    }

    private static async Task<(bool allowed, DateTime? expires, bool bot, string error)> CheckFromServerAsync(
        string username,
        CancellationToken ct,
        bool cacheBust)
    {
        if (string.IsNullOrWhiteSpace(username))
            return (false, null, false, "username empty");

        var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The username is escaped so that characters such as spaces or '&' cannot break the query,
        // and trimming the slash avoids a double slash in the path.
        var urlBase = BaseUrl.TrimEnd('/') + "/wp-json/welrovio/v1/user?kullanici_ad=" + Uri.EscapeDataString(username);
        // The timestamp makes each URL unique; together with the no-cache header below, this keeps
        // intermediaries from serving a stored response.
        var url = cacheBust ? urlBase + "&timestamp=" + ts : urlBase;

        try
        {
            using (var req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

                // ResponseHeadersRead lets the status be checked before the body is read, and the
                // using disposes the response on every return path.
                using (var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                {
                    // CheckCachedAsync compares this text and the 403 text below, ignoring case,
                    // to skip grace; changing either string changes that behaviour.
                    if (res.StatusCode == HttpStatusCode.NotFound)
                        return (false, null, false, "user not found");

                    if (res.StatusCode == HttpStatusCode.Forbidden)
                        return (false, null, false, "api key invalid or forbidden");

                    // Any other non-2xx status becomes an error such as "http 500".
                    if (!res.IsSuccessStatusCode)
                        return (false, null, false, "http " + (int)res.StatusCode);

                    var json = await res.Content.ReadAsStringAsync().ConfigureAwait(false);

                    WelrovioUserDto dto = JsonConvert.DeserializeObject<WelrovioUserDto>(json);

                    // A body of "null" or a blank expiry returns here. Malformed JSON instead
                    // throws and is reported below by exception type name, such as
                    // "JsonReaderException".
                    if (dto == null || string.IsNullOrWhiteSpace(dto.son_kullanma_tarihi))
                        return (false, null, false, "invalid json");


                    bool bot = dto?.bot ?? false;

                    if (dto == null || string.IsNullOrWhiteSpace(dto.son_kullanma_tarihi))
                        return (false, null, false, "invalid json");

                    // WP'nin dönüş formatı stabil: yyyy-MM-dd
                    DateTime expDate;
                    var raw = dto.son_kullanma_tarihi.Trim();

                    // Exact parsing with the invariant culture: a value with a time part, or in
                    // dd.MM.yyyy order, fails and returns "date parse failed".
                    if (!DateTime.TryParseExact(
                        raw,
                        "yyyy-MM-dd",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out expDate))
                    {
                        return (false, null, false, "date parse failed");
                    }

                    // Local today is compared with the expiry date, so the expiry day itself still
                    // counts as allowed.
                    bool allowed = DateTime.Today <= expDate.Date;
                    return (allowed, expDate.Date, bot, null);
                }
            }
        }
        catch (TaskCanceledException)
        {
            // This covers both the client timeout and cancellation through ct, and the caller
            // cannot tell them apart.
            return (false, null, false, "timeout/canceled");
        }
        catch (Exception ex)
        {
            // Any other exception, such as HttpRequestException, is reported by its type name
            // only; the message is dropped.
            return (false, null, false, ex.GetType().Name);
        }
    }
}
