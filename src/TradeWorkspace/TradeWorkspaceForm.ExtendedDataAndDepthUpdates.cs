/*
 * Fills the extended Zigzag5No column for the symbol browser rows on screen, defers chart and
 * browser refreshes while the other side is fullscreen, and fills the header price labels and the
 * depth panel. Extended values are computed on a background task only for rows missing from
 * _extendedRowCache. They are merged into the cache after the await and then written to the grid
 * by ApplyVisibleExtendedValues. Refresh requests made during fullscreen only set pending flags,
 * which FlushPendingRefreshes replays later. The indicator info path skips repeated inputs by
 * comparing a signature string, and a version counter drops stale background results.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ideal.Models;
using ideal.Services;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm : Form
    {
        /// <summary>
        /// Works only in browser fullscreen and only on the rows from the first displayed one up to
        /// the capacity limit. For example, first displayed row 40 and capacity 20 scan rows 40 to
        /// 61, at most 22 rows.
        /// </summary>
        private async Task RefreshVisibleExtendedSymbolDataAsync()
        {
            if (IsDisposed || !_isBrowserFullscreen || _symbolGrid == null || _symbolGrid.Rows.Count == 0) return;

            int first = 0;
            // If reading the scroll position fails, the scan starts from the top row.
            try { first = _symbolGrid.FirstDisplayedScrollingRowIndex; } catch { first = 0; }

            var visibleRows = new List<WorkspaceSymbolRow>();
            // Two extra rows cover partly shown rows at the edges, and Math.Max keeps at least one
            // row even when the reported capacity is zero or negative.
            int cap = Math.Max(1, GetVisibleGridRowCapacity() + 2);
            for (int i = first; i < _symbolGrid.Rows.Count && visibleRows.Count < cap; i++)
            {
                var row = _symbolGrid.Rows[i].Tag as WorkspaceSymbolRow;
                if (row != null) visibleRows.Add(row);
            }
            if (visibleRows.Count == 0) return;

            // Extended values are always keyed and computed for period "G", whatever period the
            // combo box shows.
            string periyot = "G";
            var missing = visibleRows
                .Where(x => !_extendedRowCache.ContainsKey(GetExtendedCacheKey(x.FullSymbol, periyot)))
                .ToList();

            // When every visible row is already cached, values are applied at once and no task is
            // started.
            if (missing.Count == 0)
            {
                ApplyVisibleExtendedValues(visibleRows, periyot);
                return;
            }

            // The background task only builds a local dictionary. The shared _extendedRowCache is
            // written after the await, so the task never touches it.
            var loaded = await Task.Run(() =>
            {
                var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var row in missing)
                {
                    string val = ComputeExtendedZigzag5No(row, periyot);
                    result[GetExtendedCacheKey(row.FullSymbol, periyot)] = val;
                }
                return result;
            });

            // The form may have closed while the task ran, so neither the cache nor the grid is
            // touched then.
            if (IsDisposed) return;

            foreach (var kv in loaded)
                _extendedRowCache[kv.Key] = kv.Value;

            // Applies to all visible rows, including those cached in earlier passes.
            ApplyVisibleExtendedValues(visibleRows, periyot);
        }

        /// <summary>
        /// For each row with a cache entry, copies the value into the row model and into the
        /// matching grid cell. Rows with no entry are left as they are. Each symbol causes a linear
        /// scan over all grid rows.
        /// </summary>
        private void ApplyVisibleExtendedValues(List<WorkspaceSymbolRow> rows, string periyot)
        {
            if (IsDisposed || _symbolGrid == null) return;
            // Grid cells belong to the UI thread, so a call from another thread is queued back
            // there with the same arguments.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => ApplyVisibleExtendedValues(rows, periyot)));
                return;
            }

            foreach (var rowData in rows)
            {
                string key = GetExtendedCacheKey(rowData.FullSymbol, periyot);
                string cached;
                if (!_extendedRowCache.TryGetValue(key, out cached)) continue;
                rowData.Zigzag5NoText = cached;

                // The scan stops at the first row whose tag matches case-insensitively, so a
                // symbol listed twice only has its first row updated.
                foreach (DataGridViewRow uiRow in _symbolGrid.Rows)
                {
                    var current = uiRow.Tag as WorkspaceSymbolRow;
                    if (current == null) continue;
                    if (!string.Equals(current.FullSymbol, rowData.FullSymbol, StringComparison.OrdinalIgnoreCase)) continue;
                    uiRow.Cells["Zigzag5No"].Value = cached;
                    break;
                }
            }
        }

        /// <summary>
        /// Runs the indicator service with formation output on and takes the value from system
        /// "formasyon" named "Zigzag5No", both matched case-insensitively. An exception, a missing
        /// entry, or a null or blank value returns "-". A failed symbol is therefore cached as "-"
        /// like any other result.
        /// </summary>
        private string ComputeExtendedZigzag5No(WorkspaceSymbolRow row, string periyot)
        {
            try
            {
                List<SistemSonDeger> values = IndikatorDataServis.HesaplaDegerler(_sistem, row.FullSymbol, periyot, _grafikServisi, boolformasyon: true);
                var zz = values.FirstOrDefault(x =>
                    string.Equals(x.SistemAdi, "formasyon", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.DegerAdi, "Zigzag5No", StringComparison.OrdinalIgnoreCase));
                if (zz != null && zz.Deger != null)
                {
                    string s = zz.Deger.ToString();
                    return string.IsNullOrWhiteSpace(s) ? "-" : s.Trim();
                }
            }
            catch
            {
            }
            return "-";
        }

        /// <summary>
        /// Example: symbol "ABC" with period "G" gives "ABC|G". A null part becomes an empty
        /// string.
        /// </summary>
        private static string GetExtendedCacheKey(string fullSymbol, string periyot)
        {
            return (fullSymbol ?? string.Empty) + "|" + (periyot ?? string.Empty);
        }

        /// <summary>
        /// While the browser is fullscreen the chart refresh is only flagged. forceAll is not
        /// remembered, because FlushPendingRefreshes forces the chart refresh anyway.
        /// </summary>
        private void RequestChartRefresh(bool forceAll)
        {
            if (_isBrowserFullscreen)
            {
                _chartRefreshPending = true;
                return;
            }

            RefreshVisiblePanels(false, forceAll);
        }

        /// <summary>
        /// The flag is cleared before refreshing, so a later flush does not repeat this refresh.
        /// The browser refresh is started without awaiting it.
        /// </summary>
        private void RequestBrowserRefresh()
        {
            if (_isChartFullscreen)
            {
                _browserRefreshPending = true;
                return;
            }

            _browserRefreshPending = false;
            RefreshSymbolBrowserAsync();
        }

        /// <summary>
        /// Either pending flag forces a full chart refresh. The browser is refreshed only when
        /// something was pending and the chart is not fullscreen. The flags are cleared first, so
        /// requests made during the refresh can set them again. Example: only the browser pending
        /// and no fullscreen forces the chart panels and refreshes the browser.
        /// </summary>
        private void FlushPendingRefreshes()
        {
            bool forceChart = _chartRefreshPending || _browserRefreshPending;

            _chartRefreshPending = false;
            _browserRefreshPending = false;

            RefreshVisiblePanels(false, forceChart);
            if (forceChart && !_isChartFullscreen)
                RefreshSymbolBrowserAsync();
        }

        /// <summary>
        /// If both fullscreen flags are set, browser fullscreen wins.
        /// </summary>
        private WorkspaceRefreshScope GetActiveRefreshScope()
        {
            if (_isBrowserFullscreen) return WorkspaceRefreshScope.BrowserOnly;
            if (_isChartFullscreen) return WorkspaceRefreshScope.ChartOnly;
            return WorkspaceRefreshScope.All;
        }

        /// <summary>
        /// Prices come from GetHeaderGrafik, which can return data other than the grafik passed in.
        /// Without close data, every value label resets to "-" and ApplyHeaderTheme is skipped.
        /// </summary>
        private void UpdateHeader(string symbol, string periyot, GrafikVerileri grafik)
        {
            _lblHeader.Text = GetDisplayHeaderSymbol(symbol);

            GrafikVerileri headerGrafik = GetHeaderGrafik(symbol, periyot, grafik);

            if (headerGrafik == null || headerGrafik.C == null || headerGrafik.C.Count == 0)
            {
                _lblHeaderLast.Text = "-";
                _lblHeaderPct.Text = "-";
                _lblHeaderOpenValue.Text = "-";
                _lblHeaderHighValue.Text = "-";
                _lblHeaderLowValue.Text = "-";
                _lblHeaderVolumeValue.Text = "-";
                return;
            }

            float last = headerGrafik.C.Last();
            // The change is the last close against the previous close, and a single bar gives
            // zero. Example: previous 50 and last 51 give +2.00%. A previous close of 0 yields 0
            // instead of dividing by zero, and zero counts as green.
            float prev = headerGrafik.C.Count > 1 ? headerGrafik.C[headerGrafik.C.Count - 2] : last;
            float pct = prev == 0f ? 0f : ((last - prev) / prev) * 100f;
            Color stateColor = pct >= 0f ? Color.FromArgb(46, 204, 113) : Color.FromArgb(255, 82, 111);

            _lblHeaderLast.Text = FormatRawNumber(last);
            _lblHeaderLast.ForeColor = stateColor;
            // The three format sections give "+2.00", "-1.50" and "0.00" for positive, negative
            // and zero values.
            _lblHeaderPct.Text = string.Format("{0:+0.00;-0.00;0.00}%", pct);
            _lblHeaderPct.ForeColor = stateColor;
            // Open, high, low and volume each use their own series' last element, and any missing
            // series shows "-".
            _lblHeaderOpenValue.Text = headerGrafik.O != null && headerGrafik.O.Count > 0 ? FormatRawNumber(headerGrafik.O.Last()) : "-";
            _lblHeaderHighValue.Text = headerGrafik.H != null && headerGrafik.H.Count > 0 ? FormatRawNumber(headerGrafik.H.Last()) : "-";
            _lblHeaderLowValue.Text = headerGrafik.L != null && headerGrafik.L.Count > 0 ? FormatRawNumber(headerGrafik.L.Last()) : "-";
            _lblHeaderVolumeValue.Text = headerGrafik.V != null && headerGrafik.V.Count > 0 ? FormatRawNumber(headerGrafik.V.Last()) : "-";

            ApplyHeaderTheme();
        }

        /// <summary>
        /// The order book is drawn only when the panel is expanded and in mode 3. Otherwise it is
        /// cleared.
        /// </summary>
        private void UpdateDepthPanel(string symbol, GrafikVerileri grafik)
        {
            if (_depthPanelCollapsed || _depthPanelMode != 3)
            {
                ClearDepthPanel();
                return;
            }

            // With no closes the last price is 0, and every price label below treats a
            // non-positive price as missing.
            float lastPrice = grafik != null && grafik.C != null && grafik.C.Count > 0 ? grafik.C.Last() : 0f;

            List<DepthLevelRow> bids;
            List<DepthLevelRow> asks;
            // Without a depth snapshot both grids are emptied, the totals show "-", and the last
            // price shows in muted color with a "no depth" subline.
            if (!TryGetDepthSnapshot(symbol, out bids, out asks))
            {
                _depthBidGrid.Rows.Clear();
                _depthAskGrid.Rows.Clear();
                _depthBidTotalLabel.Text = "Toplam Alış Lotu: -";
                _depthAskTotalLabel.Text = "Toplam Satış Lotu: -";
                _lblDepthLastPrice.Text = lastPrice > 0f ? FormatRawNumber(lastPrice) : "-";
                _lblDepthLastSubPrice.Text = lastPrice > 0f ? "DERINLIK YOK" : "-";
                _lblDepthLastPrice.ForeColor = GetMutedTextColor();
                _lblDepthLastSubPrice.ForeColor = GetMutedTextColor();
                return;
            }

            // Negative sizes are clamped to zero before summing, and a null list totals 0.
            // Example: sizes 100, -5 and 20 total 120.
            float bidTotal = bids != null ? bids.Sum(x => Math.Max(0f, x.Size)) : 0f;
            float askTotal = asks != null ? asks.Sum(x => Math.Max(0f, x.Size)) : 0f;

            _depthBidTotalLabel.Text = "Toplam Alış Lotu: " + FormatRawNumber(bidTotal);
            _depthAskTotalLabel.Text = "Toplam Satış Lotu: " + FormatRawNumber(askTotal);

            BindDepthGrid(_depthBidGrid, bids, true);
            BindDepthGrid(_depthAskGrid, asks, false);

            // The direction glyph is appended only to the main price label. The sub label shows
            // the plain number.
            string midGlyph = ResolveDepthMidDirectionGlyph(lastPrice, bids, asks);
            _lblDepthLastPrice.Text = lastPrice > 0f ? FormatRawNumber(lastPrice) + midGlyph : "-";
            _lblDepthLastSubPrice.Text = lastPrice > 0f ? FormatRawNumber(lastPrice) : "-";
            _lblDepthLastPrice.ForeColor = ResolveDepthMidColor(lastPrice, bids, asks);
            _lblDepthLastSubPrice.ForeColor = GetMutedTextColor();
        }

        /// <summary>
        /// Returns at once after scheduling a background preview. It runs only in mode 1 with the
        /// panel expanded, and while paused only when force is set.
        /// </summary>
        private void UpdateDepthIndicatorInfoAsync(bool force = false)
        {
            if (_depthPanelCollapsed || _depthPanelMode != 1 || _indicatorInfoList == null) return;
            if (_indicatorInfoAutoRefreshPaused && !force) return;
            if (_chartHost == null || _lastSnapshot == null || _lastSnapshot.Grafik == null) return;

            string symbol = _txtSymbol.Text.Trim();
            if (string.IsNullOrWhiteSpace(symbol)) return;

            string periyot = _cmbPeriyot.SelectedItem != null ? _cmbPeriyot.SelectedItem.ToString() : "G";
            int barCount = GetRequestedBarCount(periyot, _baseBarCount);
            int maxIndex = Math.Max(0, _lastSnapshot.Grafik.BarSayisi - 1);
            // The hover index is clamped to the bars, so with 120 bars a hover at 150 becomes 119.
            // The cutoff prefers hover, then the replay cutoff, then the last bar.
            int? hover = _chartHost.HoverIndex.HasValue ? (int?)Math.Max(0, Math.Min(_chartHost.HoverIndex.Value, maxIndex)) : null;
            int? replay = (_chartPlaybackMode == ChartPlaybackMode.Replay && _replayCutoffIndex.HasValue)
                ? (int?)Math.Max(0, Math.Min(_replayCutoffIndex.Value, maxIndex))
                : null;
            int? cutoff = hover ?? replay ?? maxIndex;
            WorkspaceIndicatorLayer layers = GetSelectedLayers();
            // Fingerprints the last bar rather than the cutoff bar, so a live update to the final
            // bar changes the signature even when the cutoff stays the same.
            string lastBarFingerprint = BuildLastBarFingerprint(_lastSnapshot?.Grafik, maxIndex);

            if (!cutoff.HasValue) return;

            // The signature joins every input of the preview. An identical signature skips the
            // request entirely.
            string signature = string.Join("|", new[]
            {
                symbol,
                periyot,
                _chartParaBirimi ?? string.Empty,
                barCount.ToString(),
                cutoff.Value.ToString(),
                lastBarFingerprint,
                layers.ToString(),
                _depthPanelMode.ToString()
            });

            if (string.Equals(_indicatorInfoLastSignature, signature, StringComparison.Ordinal)) return;
            _indicatorInfoLastSignature = signature;

            // The signature is stored before the preview succeeds, so a failed request is not
            // retried until the inputs change or the signature is reset. The version check in the
            // callback keeps an older, slower preview from overwriting a newer one.
            int version = ++_indicatorInfoRequestVersion;
            Task.Run(() =>
            {
                try
                {
                    var preview = _chartHost.BuildSnapshotPreview(_sistem, _grafikServisi, symbol, periyot, _chartParaBirimi, layers, barCount, cutoff, null);
                    if (IsDisposed || preview == null) return;

                    BeginInvoke(new Action(() =>
                    {
                        if (IsDisposed || version != _indicatorInfoRequestVersion) return;
                        ApplyDepthIndicatorInfo(preview, cutoff.Value, symbol, periyot);
                    }));
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Pausing bumps the version so any preview in flight is discarded when it arrives.
        /// Resuming clears the last signature and hover index so the next update is not skipped as
        /// a duplicate, then triggers one if the panel is open in indicator mode.
        /// </summary>
        private void PauseDepthIndicatorAutoRefresh(bool paused)
        {
            if (_indicatorInfoAutoRefreshPaused == paused) return;
            _indicatorInfoAutoRefreshPaused = paused;

            if (paused)
            {
                _indicatorInfoRequestVersion++;
            }
            else
            {
                _indicatorInfoLastSignature = null;
                _indicatorInfoLastHoverIndex = null;
            }

            if (!paused && !_depthPanelCollapsed && _depthPanelMode == 1)
                UpdateDepthIndicatorInfoAsync();
        }

        /// <summary>
        /// Produces "index|time|open|high|low|close|volume" for the clamped index. The time uses
        /// round-trip format and the numbers use invariant culture with up to 15 decimals, so the
        /// result does not depend on the user's culture. A missing series leaves an empty segment.
        /// </summary>
        private static string BuildLastBarFingerprint(GrafikVerileri grafik, int lastIndex)
        {
            if (grafik == null || grafik.BarSayisi <= 0) return string.Empty;
            int idx = Math.Max(0, Math.Min(lastIndex, grafik.BarSayisi - 1));

            string t = grafik.T != null && grafik.T.Count > idx ? grafik.T[idx].ToString("o", CultureInfo.InvariantCulture) : string.Empty;
            string o = grafik.O != null && grafik.O.Count > idx ? grafik.O[idx].ToString("0.###############", CultureInfo.InvariantCulture) : string.Empty;
            string h = grafik.H != null && grafik.H.Count > idx ? grafik.H[idx].ToString("0.###############", CultureInfo.InvariantCulture) : string.Empty;
            string l = grafik.L != null && grafik.L.Count > idx ? grafik.L[idx].ToString("0.###############", CultureInfo.InvariantCulture) : string.Empty;
            string c = grafik.C != null && grafik.C.Count > idx ? grafik.C[idx].ToString("0.###############", CultureInfo.InvariantCulture) : string.Empty;
            string v = grafik.V != null && grafik.V.Count > idx ? grafik.V[idx].ToString("0.###############", CultureInfo.InvariantCulture) : string.Empty;

            return string.Join("|", idx, t, o, h, l, c, v);
        }
    }
}
