/*
 * Fetches the full list of link items from an HTTP endpoint in one request. The constructor
 * normalises the base URL. GetAllAsync sends a timestamped no-cache request through a static
 * client shared by all instances. It throws with the status and body text on failure, and
 * otherwise returns the items list from the LinkDuyuruResponse wrapper, unsorted and unfiltered.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

public sealed class LinkDuyuruServisi
{
    private readonly string _baseUrl;

    private static readonly HttpClient _http = CreateHttpClient();

    public LinkDuyuruServisi(string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new ArgumentException("baseUrl boş olamaz.");

        _baseUrl = baseUrl.Trim().TrimEnd('/');
    }

    private static HttpClient CreateHttpClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        c.DefaultRequestHeaders.Accept.Clear();
        c.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        c.DefaultRequestHeaders.UserAgent.ParseAdd("WELROVIO/1.0");
        return c;
    }

    public async Task<List<LinkDuyuruItem>> GetAllAsync(CancellationToken ct = default)
    {
        // ServicePointManager is process-wide, so this setting applies to connections beyond this
        // class.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

        var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Unlike the announcements request, no limit is sent; the timestamp keeps each URL unique.
        var url = _baseUrl + "/wp-json/welrovio/v1/linkduyurular?timestamp=" + ts;

        using (var req = new HttpRequestMessage(HttpMethod.Get, url))
        {
            req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

            using (var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                string body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (res.StatusCode == HttpStatusCode.NotFound)
                    throw new Exception("404 endpoint not found\r\n" + body);

                // The message holds the numeric status, the reason phrase and the body, for
                // example "500 Internal Server Error" followed by the server text.
                if (!res.IsSuccessStatusCode)
                    throw new Exception(
                        "Linkler alınamadı\r\n" +
                        ((int)res.StatusCode) + " " + res.ReasonPhrase + "\r\n" +
                        body);

                var wrap = JsonConvert.DeserializeObject<LinkDuyuruResponse>(body);
                // A body of "null" or a missing items key throws, while an empty array is returned
                // as an empty list.
                if (wrap == null || wrap.items == null)
                    throw new Exception("invalid json: items missing\r\n" + body);

                return wrap.items;
            }
        }
    }
}

/// <summary>
/// Filled by property name from the JSON; keys that are absent leave the property null.
/// </summary>
public sealed class LinkDuyuruItem
{
    public string sistem { get; set; }
    public string konu { get; set; }
    public string link { get; set; }
}

public sealed class LinkDuyuruResponse
{
    public List<LinkDuyuruItem> items { get; set; }
}
