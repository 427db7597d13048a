/*
 * Refreshes the workspace's visible panels. RefreshVisiblePanels chooses a scope (all, chart only
 * or browser only), clears the matching pending flags, then calls RefreshWorkspace and one of the
 * two async symbol-grid refreshes. RefreshExtraChartPanes reloads each non-primary chart pane. It
 * compares the pane's last snapshot with the current symbol, period, layers and replay cutoff to
 * decide whether a light refresh and viewport preservation are allowed. Each pane keeps its own
 * snapshot and light-refresh counter between calls, and a pane that returns zero bars sets a
 * form-level flag for a later viewport reset.
 */
using System;
using System.Windows.Forms;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm : Form
    {
        private void RefreshExtraChartPanes(
            Boolean lightweight,
            String symbol,
            WorkspaceIndicatorLayer layers,
            Boolean shouldResetViewport)
        {
            // Returns when there are fewer than two panes, so a lone pane is not reloaded here
            // even if it is not marked primary.
            if (_chartPanes == null || _chartPanes.Count <= 1)
            {
                return;
            }

            foreach (ChartPaneItem pane in _chartPanes)
            {
                if (pane == null || pane.IsPrimary || pane.Host == null)
                {
                    continue;
                }

                // Panes without a period or bar-count provider fall back to "G" and the form's
                // base bar count.
                String periyot = pane.GetPeriyot != null ? pane.GetPeriyot() : "G";
                Int32 baseBarCount = pane.GetBaseBarCount != null ? pane.GetBaseBarCount() : _baseBarCount;
                Int32 requestedBarCount = GetRequestedBarCount(periyot, baseBarCount);
                Int32 requestedVisibleCount = GetRequestedVisibleBarCount(_preferredVisibleCount);
                // True only when the pane last loaded the same symbol and period
                // (case-insensitive), the same layers and the same replay cutoff. Outside Replay
                // mode the cutoff is compared with null, so a pane last loaded during replay fails
                // this test.
                Boolean sameLayerAndCutoff =
                    pane.LastSnapshot != null &&
                    String.Equals(pane.LastSnapshot.Symbol, symbol, StringComparison.OrdinalIgnoreCase) &&
                    String.Equals(pane.LastSnapshot.Periyot, periyot, StringComparison.OrdinalIgnoreCase) &&
                    pane.LastSnapshot.Layers == layers &&
                    pane.LastSnapshot.ReplayCutoffIndex == (_chartPlaybackMode == ChartPlaybackMode.Replay ? _replayCutoffIndex : (Int32?)null);
                // A light refresh becomes a full one for this pane whenever its inputs changed,
                // for example after a symbol switch.
                Boolean paneLightweight = lightweight && sameLayerAndCutoff;
                // Visuals update on every full refresh, on first load, and on each light refresh
                // whose counter is a multiple of 5. Since the counter is reset to 1 below, the
                // fourth consecutive light refresh (counter 5) redraws.
                Boolean updateVisuals = !paneLightweight || pane.LastSnapshot == null || (pane.LightRefreshCounter % 5 == 0);
                // The viewport is kept only when no reset was requested and the pane's inputs are
                // unchanged.
                Boolean panePreserveViewport = !shouldResetViewport && sameLayerAndCutoff;
                Int32? paneReplayCutoffIndex = _chartPlaybackMode == ChartPlaybackMode.Replay
                    ? _replayCutoffIndex
                    : null;
                // Unless the pane viewport is preserved, a fixed 20 future bars is requested
                // instead of the preferred count.
                Int32 requestedFutureCount = panePreserveViewport
                    ? GetRequestedFutureBarCount(_preferredFutureBars)
                    : GetRequestedFutureBarCount(20);
                // The previous snapshot is passed in and replaced by the result, so a null result
                // makes the next call behave as a first load.
                pane.LastSnapshot = pane.Host.LoadSnapshot(
                    _sistem,
                    _grafikServisi,
                    symbol,
                    periyot,
                    _chartParaBirimi,
                    layers,
                    requestedBarCount,
                    requestedVisibleCount,
                    requestedFutureCount,
                    panePreserveViewport,
                    updateVisuals,
                    paneReplayCutoffIndex,
                    pane.LastSnapshot);
                pane.LastPeriyot = periyot;
                pane.LastLayers = layers;
                // This is the same condition as paneLightweight: chained light refreshes count up,
                // and anything else restarts the counter at 1.
                pane.LightRefreshCounter = lightweight && sameLayerAndCutoff ? pane.LightRefreshCounter + 1 : 1;

                if (pane.LastSnapshot != null &&
                    pane.LastSnapshot.Grafik != null &&
                    pane.LastSnapshot.Grafik.BarSayisi == 0)
                {
                    // The flag is only set here, not cleared, so a later pane with data does not
                    // undo a flag raised by an empty pane.
                    _resetViewportAfterNoData = true;
                }
            }
        }

        private void RefreshVisiblePanels(Boolean lightweight, Boolean forceAll = false)
        {
            // Replay mode suppresses routine refreshes, and only forceAll gets through.
            if (_chartPlaybackMode == ChartPlaybackMode.Replay && !forceAll)
            {
                return;
            }

            WorkspaceRefreshScope scope = forceAll
                ? WorkspaceRefreshScope.All
                : GetActiveRefreshScope();

            if (scope == WorkspaceRefreshScope.ChartOnly)
            {
                // The browser pending flag is left as is, so a queued browser refresh survives a
                // chart-only pass.
                _chartRefreshPending = false;
                RefreshWorkspace(lightweight, false);
                return;
            }

            if (scope == WorkspaceRefreshScope.BrowserOnly)
            {
                _browserRefreshPending = false;
                // A light pass refreshes only the compact grid, and other passes reload the full
                // symbol browser.
                if (lightweight && !forceAll)
                {
                    RefreshCompactSymbolGridAsync();
                }
                else
                {
                    RefreshSymbolBrowserAsync();
                }

                _lblStatus.Text = String.Format(
                    "{0} | Browser | {1} | Mod:BrowserOnly",
                    DateTime.Now.ToString("HH:mm:ss"),
                    _refreshTimer.Enabled ? "Canli" : "Beklemede");
                return;
            }

            // The browser flag must be read before the next lines clear it.
            Boolean needBrowser = forceAll || _browserRefreshPending;
            _chartRefreshPending = false;
            _browserRefreshPending = false;
            RefreshWorkspace(lightweight, true);

            // At most one grid refresh follows. A light pass with nothing pending uses the compact
            // grid, a pending browser or forceAll reloads the full browser, and a full pass with
            // nothing pending uses the compact grid.
            if (lightweight && !needBrowser)
            {
                RefreshCompactSymbolGridAsync();
                return;
            }

            if (needBrowser)
            {
                RefreshSymbolBrowserAsync();
                return;
            }

            if (!lightweight)
            {
                RefreshCompactSymbolGridAsync();
            }
        }
    }
}
