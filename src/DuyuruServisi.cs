/*
 * Fetches announcement items from an HTTP endpoint and returns them newest first. The constructor
 * normalises the base URL and clamps the item limit. GetDuyurularAsync sends a timestamped
 * no-cache request through a static client shared by all instances. It throws on a non-success
 * status or on a body without items, then sorts by the parsed GonderiZamani. Nothing is cached
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

public class DuyuruServisi
{
    private readonly string _baseUrl;
    private readonly int _limit;

    /// <summary>
    /// Static, so every instance sends its requests through this one client.
    /// </summary>
    private static readonly HttpClient _http = CreateHttpClient();

    public DuyuruServisi(string baseUrl, int limit = 100)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new ArgumentException("baseUrl boş olamaz.");

        _baseUrl = baseUrl.Trim().TrimEnd('/');
        // The limit is clamped to 1..200: 0 or -5 becomes 1, and 500 becomes 200.
        _limit = Math.Max(1, Math.Min(200, limit));
    }

    private static HttpClient CreateHttpClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        c.DefaultRequestHeaders.Accept.Clear();
        c.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        c.DefaultRequestHeaders.UserAgent.ParseAdd("WELROVIO/1.0");
        return c;
    }

    public async Task<List<DuyuruItem>> GetDuyurularAsync(CancellationToken ct = default)
    {
        // Bazı sunucularda TLS 1.2 şartı olabiliyor
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

        // Cache'i tamamen bozmak için timestamp
        var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The limit is sent to the server, and the timestamp makes every request URL unique.
        var url = _baseUrl + "/wp-json/welrovio/v1/duyurular?limit=" + _limit + "&timestamp=" + ts;

        using (var req = new HttpRequestMessage(HttpMethod.Get, url))
        {
            req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

            using (var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                // The body is read before the status checks, so the 404, 403 and invalid-JSON
                // messages carry the server text; the generic failure message does not.
                string body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (res.StatusCode == HttpStatusCode.NotFound)
                    throw new Exception("404 endpoint not found\r\n" + body);

                if (res.StatusCode == HttpStatusCode.Forbidden)
                    throw new Exception("403 forbidden (permission/api key)\r\n" + body);

                if (!res.IsSuccessStatusCode)
                    throw new Exception("Duyuru - Bağlantı Kurulamadı.");

                var root = JsonConvert.DeserializeObject<DuyuruRoot>(body);

                // A body of "null" or a missing items key throws, while an empty items array
                // returns an empty list.
                if (root == null || root.items == null)
                    throw new Exception("invalid json: items missing\r\n" + body);

                // OrderByDescending is stable, so items with equal times keep server order. Times
                // that cannot be parsed become MinValue and sort last.
                return root.items
                           .OrderByDescending(x => x.GonderiZamani)
                           .ToList();
            }
        }
    }

    // -----------------------------
    // DTO'lar
    // -----------------------------

    public sealed class DuyuruRoot
    {
        public List<DuyuruItem> items { get; set; }
    }

    public sealed class DuyuruItem
    {
        public string gonderi_zamani { get; set; }   // "2025-12-22 20:43:02"
        public string mesaj { get; set; }
        public string mesaj_tipi { get; set; }

        [JsonIgnore]
        public DateTime GonderiZamani
        {
            get
            {
                DateTime dt;
                // The invariant culture is tried first and the current culture second; a null or
                // unparsable value falls through to MinValue.
                if (DateTime.TryParse(gonderi_zamani, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                    return dt;

                if (DateTime.TryParse(gonderi_zamani, out dt))
                    return dt;

                return DateTime.MinValue;
            }
        }
    }
}
