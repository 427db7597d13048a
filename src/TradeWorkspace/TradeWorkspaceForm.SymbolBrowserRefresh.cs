/*
 * Refreshes the symbol browser grid in two background stages. The first stage gathers candidate
 * symbols from the favourites, from the followed list, or from per-market symbol lists, and sorts
 * them by base name. The second stage builds a row for each candidate and appends priced rows to
 * the grid in batches. A version counter is taken at the start and checked between and during the
 * stages, so that work stops once a newer refresh has begun or the form is disposed.
 * BeginSymbolBrowserLoading and EndSymbolBrowserLoading bracket the whole refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using ideal.Services;
using Newtonsoft.Json.Linq;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm : Form
    {
        private async Task RefreshSymbolBrowserAsync()
        {
            // Once mevcut yukleme iptal edilsin
            int version = ++_symbolBrowserVersion;

            string query = GetActiveSearchQuery();
            // Falls back to "G" when no period is selected.
            string activePeriyot = _cmbPeriyot.SelectedItem != null ? _cmbPeriyot.SelectedItem.ToString() : "G";
            bool includeExtendedData = false;
            // A non-empty query overrides the STAR and TAKIP modes and searches the fixed list of
            // eight markets instead.
            bool searchAllMarkets = !string.IsNullOrWhiteSpace(query);

            // Cache'i temizle
            _extendedRowCache.Clear();

            BeginSymbolBrowserLoading();

            var candidates = await Task.Run(() =>
            {
                var results = new List<(string FullSymbol, string Market, string BaseName)>();

                if (string.Equals(_browserMarket, "STAR", StringComparison.OrdinalIgnoreCase) && !searchAllMarkets)
                {
                    foreach (string baseName in SembolFavoriServisi.Favoriler.Where(x => MatchesBrowserSearch(x, query)))
                    {
                        string full = ResolveFullSymbolForMarket(_browserMarket, baseName);
                        string market = ExtractMarketFromFullSymbol(full, _browserMarket);
                        // When the full symbol contains an apostrophe, the base name is the text
                        // between the first and second apostrophes, so "A'B'C" gives "B".
                        // Otherwise the whole symbol is used.
                        string baseSafe = full.Contains("'") ? full.Split('\'')[1] : full;
                        results.Add((full, market, baseSafe));
                    }
                }
                else if (string.Equals(_browserMarket, "TAKIP", StringComparison.OrdinalIgnoreCase) && !searchAllMarkets)
                {
                    // Grouping by Sembol keeps only the first entry per symbol, so duplicate
                    // followed entries yield one row.
                    foreach (var k in TakipServisi.TakipEdilenler
                        .Where(x => MatchesBrowserSearch(x.Sembol, query))
                        .GroupBy(x => x.Sembol)
                        .Select(x => x.First()))
                    {
                        string full = ResolveFullSymbolForMarket(_browserMarket, k.Sembol);
                        string market = ExtractMarketFromFullSymbol(full, _browserMarket);
                        string baseSafe = full.Contains("'") ? full.Split('\'')[1] : full;
                        results.Add((full, market, baseSafe));
                    }
                }
                else
                {
                    var marketsToSearch = !searchAllMarkets
                        ? new[] { _browserMarket }
                        : new[] { "IMKBH", "IMKBX", "VIP", "CRP", "FX", "KIYM", "DFN", "FON" };
                    foreach (string market in marketsToSearch)
                    {
                        // A null symbol list counts as empty.
                        string[] symbols = GetAllHisseSembolleriForMarket(market) ?? Array.Empty<string>();
                        string baseMarket = ResolveBaseMarketKey(market);
                        foreach (string baseName in symbols)
                        {
                            string full = BuildFullSymbolForMarket(market, baseName);
                            string baseSafe = full.Contains("'") ? full.Split('\'')[1] : full;
                            if (!string.IsNullOrWhiteSpace(query))
                            {
                                // This is a case-insensitive substring match on the base name, so
                                // the query "ab" keeps "XABY".
                                if (baseSafe.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0)
                                    continue;
                            }
                            // Rows carry the resolved base market key rather than the market that
                            // was searched.
                            results.Add((full, baseMarket, baseSafe));
                        }
                    }
                }
                return results
                    .OrderBy(x => x.BaseName)
                    .ToList();
            });
            // A newer refresh or disposal during gathering stops here before the grid is touched.
            // EndSymbolBrowserLoading still receives this version.
            if (version != _symbolBrowserVersion || IsDisposed)
            {
                EndSymbolBrowserLoading(version);
                return;
            }

            _browserRows = new List<WorkspaceSymbolRow>();

            ClearSymbolGrid();

            await Task.Run(() =>
            {
                var pending = new List<WorkspaceSymbolRow>();
                foreach (var item in candidates)
                {
                    // Checked for each item, so a superseded refresh exits mid-loop and never
                    // flushes its remaining pending rows.
                    if (version != _symbolBrowserVersion || IsDisposed)
                        return;

                    WorkspaceSymbolRow row = BuildWorkspaceSymbolRow(item.FullSymbol, item.Market, item.BaseName, activePeriyot, includeExtendedData);
                    // Candidates without a price are dropped.
                    if (!row.HasPrice)
                        continue;
                    pending.Add(row);
                    // Each full batch of 25 is handed off tagged with this version, and a fresh
                    // list is started so the handed-over list is not changed afterwards.
                    if (pending.Count >= 25)
                    {
                        AppendSymbolGridBatch(version, pending);
                        pending = new List<WorkspaceSymbolRow>();
                    }
                }

                // Flushes the final partial batch of fewer than 25 rows.
                if (pending.Count > 0)
                    AppendSymbolGridBatch(version, pending);
            });

            // This line is also reached when the row loop returned early because the refresh was
            // superseded.
            EndSymbolBrowserLoading(version);
        }
    }
}
