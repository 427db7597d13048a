/*
 * Keeps an in-memory cache of computed indicator values per symbol and period, refreshed in the
 * background at period-specific intervals, while callers read or overwrite entries through Getir
 * and Setir. Baslat starts one loop on a thread-pool task under a run lock, and Durdur cancels it
 * and resets the cache, the symbol lists and the schedule. Each pass of the loop first refreshes
 * the symbol list, then recomputes every symbol for each period whose interval has elapsed. Cache
 * keys are symbols prefixed with the market and an apostrophe, and the cache dictionary doubles as
 * the lock shared by readers and the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ideal.Services
{
    /// <summary>
    /// Sistem verilerini arka planda merkezi olarak yonetir.
    /// Guncelleme araliklari:
    /// A/H: 5 dakika
    /// G: 1 dakika
    /// 240/120/60: 2 dakika
    /// Merkezi cache okumalari hizli cevap verir.
    /// UI tarafinda buradan veri cekmek isteyen ekranlar cache okusun.
    /// </summary>
    public class VeriYonetimServisi
    {
        /// <summary>
        /// Held as dynamic and passed unchanged to IndikatorDataServis.HesaplaDegerler for every
        /// computation.
        /// </summary>
        private readonly dynamic _sistem;
        private readonly GrafikServisi _grafikServisi;

        // sembol -> periyot -> veri
        private readonly Dictionary<string, Dictionary<string, List<ideal.Models.SistemSonDeger>>> _cache;
        /// <summary>
        /// Guarded by _runLock so that repeated Baslat calls never start a second loop.
        /// </summary>
        private bool _running;
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly object _runLock = new object();
        private readonly object _sembolLock = new object();
        private string _market = "IMKBH";
        /// <summary>
        /// Working list of symbols the loop computes; both arrays are replaced wholesale under
        /// _sembolLock, and readers copy them before iterating.
        /// </summary>
        private string[] _semboller = Array.Empty<string>();
        private string[] _cacheliSemboller = Array.Empty<string>();
        private DateTime _sonSembolYenileme = DateTime.MinValue;
        private readonly TimeSpan _sembolYenilemeAraligi = TimeSpan.FromMinutes(5);

        /// <summary>
        /// The 240/120/60 periods all use 120 seconds, i.e. two minutes; a period missing from this
        /// map falls back to two minutes in the loop.
        /// </summary>
        private readonly Dictionary<string, TimeSpan> _periyotAraliklari = new Dictionary<string, TimeSpan>
        {
            { "A", TimeSpan.FromMinutes(5) },
            { "H", TimeSpan.FromMinutes(5) },
            { "G", TimeSpan.FromMinutes(1) },
            { "240", TimeSpan.FromSeconds(120) },
            { "120", TimeSpan.FromSeconds(120) },
            { "60", TimeSpan.FromSeconds(120) },
        };

        private readonly string[] _periyotlar = new[] { "A", "H", "G", "240", "120", "60" };
        /// <summary>
        /// Starts at DateTime.MinValue so the first pass treats every period as due.
        /// </summary>
        private readonly Dictionary<string, DateTime> _sonCalismaZamani = new Dictionary<string, DateTime>();

        public VeriYonetimServisi(object sistem)
        {
            _sistem = sistem;
            _grafikServisi = new GrafikServisi();
            _cache = new Dictionary<string, Dictionary<string, List<ideal.Models.SistemSonDeger>>>();

            foreach (var periyot in _periyotlar)
            {
                _sonCalismaZamani[periyot] = DateTime.MinValue;
            }
        }

        /// <summary>
        /// A null or whitespace market falls back to "IMKBH"; the market is fixed for the lifetime
        /// of the started loop.
        /// </summary>
        public void Baslat(string market)
        {
            lock (_runLock)
            {
                if (_running)
                {
                    return;
                }

                _market = string.IsNullOrWhiteSpace(market) ? "IMKBH" : market;

                if (_cts != null)
                {
                    // The previous token source is cancelled and disposed before replacement, and
                    // any exception from Cancel is ignored.
                    try { _cts.Cancel(); } catch { }
                    _cts.Dispose();
                }

                _cts = new CancellationTokenSource();
                _running = true;
                // The returned task is discarded, so errors inside the loop never reach the
                // caller.
                _ = Task.Run(() => AnaDonguAsync(_cts.Token));
            }
        }

        public void Durdur()
        {
            lock (_runLock)
            {
                if (!_running)
                {
                    return;
                }

                // Durdur only cancels the token; disposal happens on the next Baslat.
                _running = false;
                try { _cts.Cancel(); } catch { }

                lock (_cache)
                {
                    _cache.Clear();
                }

                lock (_sembolLock)
                {
                    _semboller = Array.Empty<string>();
                    _cacheliSemboller = Array.Empty<string>();
                    _sonSembolYenileme = DateTime.MinValue;
                }

                // Resetting run times makes a later restart recompute every period immediately.
                foreach (var periyot in _periyotlar)
                {
                    _sonCalismaZamani[periyot] = DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Returns the cached list instance itself, not a copy, or null when the symbol or period
        /// is blank or absent; the kaynak parameter is not read.
        /// </summary>
        public List<ideal.Models.SistemSonDeger> Getir(string sembol, string periyot, string kaynak = null)
        {
            if (string.IsNullOrWhiteSpace(sembol) || string.IsNullOrWhiteSpace(periyot))
            {
                return null;
            }

            // An unprefixed symbol gets the current market, so "XYZ" with market IMKBH is looked
            // up as "IMKBH'XYZ".
            if (!sembol.Contains("'"))
            {
                sembol = NormalizeCacheSymbol(sembol);
            }

            lock (_cache)
            {
                if (!_cache.TryGetValue(sembol, out Dictionary<string, List<ideal.Models.SistemSonDeger>> frameMap) || frameMap == null)
                {
                    return null;
                }

                if (!frameMap.TryGetValue(periyot, out List<ideal.Models.SistemSonDeger> degerler) || degerler == null)
                {
                    return null;
                }

                return degerler;
            }
        }

        /// <summary>
        /// Silently ignores blank keys or a null list, and otherwise replaces whatever the
        /// background loop stored for that symbol and period.
        /// </summary>
        public void Setir(string sembol, string periyot, List<ideal.Models.SistemSonDeger> degerler)
        {
            if (string.IsNullOrWhiteSpace(sembol) || string.IsNullOrWhiteSpace(periyot) || degerler == null)
            {
                return;
            }

            if (!sembol.Contains("'"))
            {
                sembol = NormalizeCacheSymbol(sembol);
            }

            lock (_cache)
            {
                if (!_cache.TryGetValue(sembol, out Dictionary<string, List<ideal.Models.SistemSonDeger>> frameMap) || frameMap == null)
                {
                    frameMap = new Dictionary<string, List<ideal.Models.SistemSonDeger>>();
                    _cache[sembol] = frameMap;
                }

                frameMap[periyot] = degerler;
            }
        }

        /// <summary>
        /// Already-prefixed or blank symbols come back unchanged; otherwise the current market and
        /// an apostrophe are prepended.
        /// </summary>
        private string NormalizeCacheSymbol(string sembol)
        {
            if (string.IsNullOrWhiteSpace(sembol))
            {
                return sembol;
            }

            if (sembol.Contains("'"))
            {
                return sembol;
            }

            return _market + "'" + sembol;
        }

        /// <summary>
        /// Every exception inside a pass is swallowed so the loop survives, and it exits only when
        /// the token is cancelled.
        /// </summary>
        private async Task AnaDonguAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await SembolListesiniYenileAsync(token);

                    // One timestamp serves the whole pass, but the stored run time is taken after
                    // each update, so intervals count from when an update finishes; a G update
                    // ending at 10:00:40 is next due at 10:01:40.
                    DateTime suan = DateTime.Now;
                    foreach (string periyot in _periyotlar)
                    {
                        if (token.IsCancellationRequested)
                        {
                            break;
                        }

                        if (!_periyotAraliklari.TryGetValue(periyot, out TimeSpan interval))
                        {
                            interval = TimeSpan.FromMinutes(2);
                        }

                        if ((suan - _sonCalismaZamani[periyot]) < interval)
                        {
                            continue;
                        }

                        await PeriyotVerileriniGuncelleAsync(periyot, token);
                        _sonCalismaZamani[periyot] = DateTime.Now;
                    }
                }
                catch (TaskCanceledException)
                {
                }
                catch
                {
                }

                try
                {
                    // With a cancelled token the delay throws TaskCanceledException, which is
                    // caught, and the while condition then ends the loop.
                    await Task.Delay(750, token);
                }
                catch (TaskCanceledException)
                {
                }
            }
        }

        private async Task SembolListesiniYenileAsync(CancellationToken token)
        {
            lock (_sembolLock)
            {
                // Skips the fetch if the last refresh was within five minutes and a non-empty list
                // exists; an empty list forces a fetch on every pass.
                if ((DateTime.Now - _sonSembolYenileme) <= _sembolYenilemeAraligi && _cacheliSemboller.Length > 0)
                {
                    return;
                }
            }

            string[] semboller;
            try
            {
                // Blank entries are dropped, missing market prefixes added, and case-insensitive
                // duplicates removed.
                semboller = GrafikServisi.GetAllHisseSembolleri(_market, "")
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Contains("'") ? x : _market + "'" + x)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
            catch
            {
                // On failure the refresh timestamp is left unchanged, so the fetch is retried on
                // the next pass.
                return;
            }

            lock (_sembolLock)
            {
                string[] onceliListe = _semboller;
                // The first successful fetch is taken as the working list in its fetched order.
                if (onceliListe.Length == 0)
                {
                    _semboller = semboller;
                }
                else
                {
                    // Except compares case-sensitively, unlike the Distinct calls; with old [A,B]
                    // and fetched [B,C], C is added and A removed, giving [B,C] while existing
                    // order is preserved.
                    string[] yeniEklenenler = semboller.Except(onceliListe).ToArray();
                    string[] sistemdenKalkanlar = onceliListe.Except(semboller).ToArray();

                    if (yeniEklenenler.Length > 0)
                    {
                        _semboller = _semboller
                            .Concat(yeniEklenenler)
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToArray();
                    }

                    if (sistemdenKalkanlar.Length > 0)
                    {
                        _semboller = _semboller
                            .Except(sistemdenKalkanlar)
                            .ToArray();

                        // Tum cache'ten de sembolleri temizle.
                        lock (_cache)
                        {
                            foreach (string sembol in sistemdenKalkanlar)
                            {
                                _cache.Remove(sembol);
                            }
                        }
                    }
                }

                // Stored only to mark that a fetch has succeeded; the skip check above reads its
                // length.
                _cacheliSemboller = semboller;
                _sonSembolYenileme = DateTime.Now;
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// The symbol list is copied under the lock so computation runs without holding
        /// _sembolLock.
        /// </summary>
        private async Task PeriyotVerileriniGuncelleAsync(string periyot, CancellationToken token)
        {
            string[] calisacakSemboller;
            lock (_sembolLock)
            {
                calisacakSemboller = _semboller.ToArray();
            }

            if (calisacakSemboller.Length == 0)
            {
                return;
            }

            foreach (string sembol in calisacakSemboller)
            {
                if (token.IsCancellationRequested)
                {
                    break;
                }

                try
                {
                    // Computes all indicator groups for the latest bar (barOffset 0) in a single
                    // call.
                    var sonuclar = IndikatorDataServis.HesaplaDegerler(
                        _sistem,
                        sembol,
                        periyot,
                        _grafikServisi,
                        barOffset: 0,
                        boolfiyat: true,
                        booltrendyon: true,
                        boolformasyon: true,
                        boolftrend: true,
                        boolpivot1453: true,
                        boolbasic: true);

                    // A null or empty result leaves the previous cache entry for this period
                    // untouched.
                    if (sonuclar == null || sonuclar.Count == 0)
                    {
                        continue;
                    }

                    // The cache lock is held only for the write, so Getir callers wait no longer
                    // than a dictionary update.
                    lock (_cache)
                    {
                        if (!_cache.TryGetValue(sembol, out Dictionary<string, List<ideal.Models.SistemSonDeger>> frameMap) || frameMap == null)
                        {
                            frameMap = new Dictionary<string, List<ideal.Models.SistemSonDeger>>();
                            _cache[sembol] = frameMap;
                        }

                        frameMap[periyot] = sonuclar;
                    }
                }
                catch
                {
                    // Tek sembol bozulsa bile diğerleri devam etmeli.
                }

                // The 25 ms pause per symbol adds up: 500 symbols add at least 12.5 seconds to
                // each period's update.
                try
                {
                    // Daimi guncelleme olsa da CPU patlamasini onlemek icin biraz bekleme ekli.
                    await Task.Delay(25, token);
                }
                catch (TaskCanceledException)
                {
                    // Cancellation during the pause stops this period at once instead of
                    // continuing to the next symbol.
                    break;
                }
            }
        }
    }
}
