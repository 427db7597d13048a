/*
 * Refreshes the workspace chart for the entered symbol and period by loading a snapshot through
 * the chart host, then updates the header, depth panel, status line, symbol side panel and extra
 * chart panes. The _last* fields keep the previous symbol, period, layer and snapshot, so the next
 * call can detect a context change and hand the old snapshot back for reuse. Lightweight calls
 * skip the core fetch except on every fifth call or when the context or replay cutoff changes.
 */
using System;
using System.Windows.Forms;
using ideal;
using ideal.Services;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm : Form
    {
        private void RefreshWorkspace(bool lightweight, bool updateDetailPanels)
        {
            // Blocks re-entrant refreshes, for example a timer tick arriving while a load is still
            // running; the finally block always clears the flag.
            if (_isRefreshing)
                return;

            var symbol = _txtSymbol.Text.Trim();
            // With no period selected, "G" is used.
            var periyot = _cmbPeriyot.SelectedItem != null ? _cmbPeriyot.SelectedItem.ToString() : "G";
            if (string.IsNullOrWhiteSpace(symbol))
                return;

            _isRefreshing = true;
            try
            {
                var layer = GetSelectedLayers();
                var requestedBarCount = GetRequestedBarCount(periyot, _baseBarCount);
                var requestedVisibleCount = GetRequestedVisibleBarCount(_preferredVisibleCount);

                var forceViewportReset = _resetViewportOnLiveTransition || _resetViewportAfterNoData;
                // A pending viewport reset counts as a context change even when the symbol and
                // period (compared case-insensitively) are unchanged.
                var sameContext = !forceViewportReset &&
                                  string.Equals(_lastSymbol, symbol, StringComparison.OrdinalIgnoreCase) &&
                                  string.Equals(_lastPeriyot, periyot, StringComparison.OrdinalIgnoreCase);
                // A new context falls back to 20 future bars instead of the preferred count.
                var requestedFutureBars = sameContext
                    ? GetRequestedFutureBarCount(_preferredFutureBars)
                    : GetRequestedFutureBarCount(20);

                // The cutoff is passed only in replay mode, so live snapshots carry a null cutoff.
                var requestedReplayCutoffIndex = _chartPlaybackMode != ChartPlaybackMode.Replay
                    ? (int?)null
                    : _replayCutoffIndex;

                var hasSameReplayCutoff = sameContext
                    && _lastLayers == layer
                    && _lastSnapshot != null
                    && _lastSnapshot.ReplayCutoffIndex == requestedReplayCutoffIndex;

                // The counter restarts at 1, so lightweight calls at counts 1 to 4 reuse the core
                // data and the one at count 5 reloads it, then counts 10, 15 and so on.
                var fetchCore = !lightweight ||
                                 !hasSameReplayCutoff ||
                                 _lastSnapshot == null ||
                                 (_lightRefreshCounter % 5) == 0;

                var snapshot = _chartHost.LoadSnapshot(_sistem, _grafikServisi, symbol, periyot, _chartParaBirimi, layer, requestedBarCount, requestedVisibleCount, requestedFutureBars, sameContext, fetchCore, requestedReplayCutoffIndex, _lastSnapshot);

                bool onlyLastBarChanged = IsOnlyLastBarChanged(_lastSnapshot, snapshot, hasSameReplayCutoff);
                UpdateHeader(symbol, periyot, snapshot.Grafik);

                if (updateDetailPanels)
                    UpdateDepthPanel(symbol, snapshot.Grafik);

                bool hasChartData = snapshot.Grafik != null && snapshot.Grafik.BarSayisi > 0;
                if (!hasChartData)
                {
                    // Remembers the empty result so the next refresh resets the viewport.
                    _resetViewportAfterNoData = true;
                }
                _lblStatus.Text = string.Format(
                    "{0} | {1} bar | Katman: {2} | {3} | {4} | UI:{5} | Mod:{6}",
                    DateTime.Now.ToString("HH:mm:ss"),
                    snapshot.Grafik != null ? snapshot.Grafik.BarSayisi : 0,
                    layer == WorkspaceIndicatorLayer.Price ? "Fiyat" : layer.ToString(),
                    _refreshTimer.Enabled ? "Canli" : "Beklemede",
                    fetchCore ? "Tam" : "Hafif",
                    onlyLastBarChanged ? "Kismi" : "Tam",
                    updateDetailPanels ? "All" : "ChartOnly");
                _lastSymbol = symbol;
                _lastPeriyot = periyot;
                _lastLayers = layer;
                _lastSnapshot = snapshot;
                // Any full, context-changing or cutoff-changing call restarts the cycle at 1.
                _lightRefreshCounter = lightweight && hasSameReplayCutoff ? (_lightRefreshCounter + 1) : 1;

                if (_symbolPanelMode == 2 && !_symbolPanelCollapsed)
                    UpdateSymbolPanelCommentary();
                if (_symbolPanelMode == 3 && !_symbolPanelCollapsed)
                    UpdateSymbolPanelAnalysis();

                if (_chartLayoutMode != ChartLayoutMode.One)
                {
                    RefreshExtraChartPanes(lightweight, symbol, layer, forceViewportReset);
                }

                // The no-data flag is cleared only once a forced reset actually produced bars;
                // otherwise the next refresh tries again.
                if (forceViewportReset && hasChartData)
                    _resetViewportAfterNoData = false;
            }
            finally
            {
                _isRefreshing = false;
            }
        }
    }
}
