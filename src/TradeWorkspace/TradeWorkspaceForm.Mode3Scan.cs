/*
 * Runs a similarity scan for the chart's selected bar. It reads the current symbol, period and
 * selected criteria on the UI thread, then builds a target sample at the selected bar on a worker
 * thread. For each resolved symbol in each selected market and each selected period, it builds a
 * preview snapshot and scores that snapshot's last bar against the target. The best matches, at
 * most 500, go to PopulateMode3SimilarityResults. _mode3ScanRunning blocks a second concurrent
 * scan, while _mode3ScanVersion and _mode3SelectionSessionId let a finished scan discard results
 * that a newer scan or selection has made stale.
 */
using ideal.Models;
using ideal.Properties;
using ideal.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Policy;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm : Form
    {
        /// <summary>
        /// targetPreview may be null; in that case the worker builds the target snapshot itself
        /// from selectedBarIndex and the required indicator layers.
        /// </summary>
        private async Task RunMode3TrendYonScanAsync(int selectedBarIndex, int selectionSessionId, TradeWorkspaceSnapshot targetPreview)
        {
            // A second call while a scan is running returns at once and leaves the status label
            // untouched, so only one worker loop exists at a time.
            if (_mode3ScanRunning || IsDisposed || Disposing)
            {
                return;
            }

            // Without a loaded snapshot, chart data or chart host there is nothing to compare
            // against, so the label is cleared and no scan starts.
            if (_lastSnapshot == null || _lastSnapshot.Grafik == null || _chartHost == null)
            {
                if (_mode3SimilarityStatusLabel != null)
                {
                    _mode3SimilarityStatusLabel.Text = string.Empty;
                }

                return;
            }

            // The symbol prefers the chart host's current value and falls back to the last
            // snapshot. The period falls back to the period combo box, and then to "G" when
            // neither gives one.
            string sourceSymbol = !string.IsNullOrWhiteSpace(_chartHost.CurrentSymbol) ? _chartHost.CurrentSymbol : _lastSnapshot.Symbol;
            string sourcePeriod = !string.IsNullOrWhiteSpace(_chartHost.CurrentPeriod) ? _chartHost.CurrentPeriod : (_cmbPeriyot != null && _cmbPeriyot.SelectedItem != null ? _cmbPeriyot.SelectedItem.ToString() : "G");
            if (string.IsNullOrWhiteSpace(sourceSymbol))
            {
                if (_mode3SimilarityStatusLabel != null)
                {
                    _mode3SimilarityStatusLabel.Text = string.Empty;
                }

                return;
            }

            // All user choices are read here on the UI thread, so the worker uses one fixed set of
            // values for the whole scan even if the controls change meanwhile.
            string[] periods = GetMode3SelectedPeriods().ToArray();
            string[] markets = GetMode3SelectedMarkets().ToArray();
            WorkspaceIndicatorLayer requiredLayers = GetMode3RequiredIndicatorLayers();
            bool useCizgi = _mode3TrendYonCizgiCheckBox != null && _mode3TrendYonCizgiCheckBox.Checked;
            bool useHistogram = _mode3TrendYonHistogramCheckBox != null && _mode3TrendYonHistogramCheckBox.Checked;
            bool useYonu = _mode3TrendYonYonuCheckBox != null && _mode3TrendYonYonuCheckBox.Checked;
            bool useSayac = _mode3TrendYonSayacCheckBox != null && _mode3TrendYonSayacCheckBox.Checked;
            bool useModel = _mode3TrendYonModelCheckBox != null && _mode3TrendYonModelCheckBox.Checked;
            // A missing tolerance control counts as a zero percent tolerance.
            decimal valueTolerancePercent = _mode3ValueToleranceUpDown != null ? _mode3ValueToleranceUpDown.Value : 0m;
            decimal distanceTolerancePercent = _mode3DistanceToleranceUpDown != null ? _mode3DistanceToleranceUpDown.Value : 0m;
            bool requireAllCriteria = IsMode3ScanRequireAllCriteria();
            // The scan needs at least one criterion: one of the five TrendYon check boxes, or any
            // formasyon, ftrend or pivot criterion. With none selected, the label is cleared and
            // the method returns.
            if (!useCizgi && !useHistogram && !useYonu && !useSayac && !useModel && !HasAnyMode3FormasyonCriteriaSelected() && !HasAnyMode3FtrendCriteriaSelected() && !HasAnyMode3PivotCriteriaSelected())
            {
                if (_mode3SimilarityStatusLabel != null)
                {
                    _mode3SimilarityStatusLabel.Text = string.Empty;
                }

                return;
            }
            // An empty period or market selection would give zero scan units, so it is rejected
            // before any state changes.
            if (periods.Length == 0 || markets.Length == 0)
            {
                if (_mode3SimilarityStatusLabel != null)
                {
                    _mode3SimilarityStatusLabel.Text = string.Empty;
                }

                return;
            }

            string scanPreview;
            try
            {
                // The candidate list is shown in a modal dialog that blocks until dismissed,
                // before the running flag is set. Any exception while building or showing it is
                // swallowed, so the scan still proceeds.
                scanPreview = BuildMode3ScanCandidatesPreviewText(markets, periods, Mode2PerformanceVisibleRowCount);
                if (!string.IsNullOrWhiteSpace(scanPreview))
                {
                    MessageBox.Show(
                        this,
                        scanPreview,
                        "Taranacak Semboller",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }
            catch
            {
            }
            // The running flag and button state are set before the first await. Any earlier token
            // source is cancelled and disposed before a new one replaces it.
            _mode3ScanRunning = true;
            UpdateMode3SimilarityButtonState(true);
            CancelAndDisposeMode3ScanCancellation();
            _mode3ScanCancellation = new CancellationTokenSource();
            CancellationToken cancellationToken = _mode3ScanCancellation.Token;
            // Each scan takes a new version number. After the await, a result whose version is no
            // longer current is dropped.
            int version = ++_mode3ScanVersion;
            // Reports progress from either thread: from the worker it posts the text through
            // BeginInvoke, and on the UI thread it sets the text directly. Exceptions, such as a
            // label whose handle is gone, are ignored.
            Action<string> updateStatus = text =>
            {
                if (IsDisposed || Disposing || _mode3SimilarityStatusLabel == null)
                {
                    return;
                }

                try
                {
                    if (_mode3SimilarityStatusLabel.InvokeRequired)
                    {
                        _mode3SimilarityStatusLabel.BeginInvoke(new Action(delegate
                        {
                            _mode3SimilarityStatusLabel.Text = text;
                        }));
                    }
                    else
                    {
                        _mode3SimilarityStatusLabel.Text = text;
                    }
                }
                catch
                {
                }
            };

            try
            {
                // The worker returns failures as a result carrying an Error string instead of
                // throwing, so the UI-thread code below shows that text on the label.
                var scanResult = await Task.Run(delegate
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return new Mode3TrendYonScanResult { Error = "Tarama iptal edildi." };
                    }

                    // If the user started a new selection before the worker ran, the scan stops
                    // early with a message.
                    if (selectionSessionId != _mode3SelectionSessionId)
                    {
                        return new Mode3TrendYonScanResult { Error = "TrendYon: yeni tarama başlatıldı." };
                    }

                    string targetAnalysisError;
                    // Reuses the caller's preview when given. Otherwise it builds one, and the
                    // error text from that build is not used further.
                    TradeWorkspaceSnapshot targetSnapshot = targetPreview
                        ?? BuildMode3TrendYonTargetPreview(selectedBarIndex, requiredLayers, out targetAnalysisError);
                    if (targetSnapshot == null || targetSnapshot.TrendYon == null || targetSnapshot.TrendYon.hh == null)
                    {
                        return new Mode3TrendYonScanResult { Error = "TrendYon: aktif veri yok." };
                    }

                    // Clamps the requested bar into the TrendYon range. With 200 bars, an index of
                    // 250 becomes 199 and an index of -3 becomes 0.
                    int targetBarIndex = Math.Max(0, Math.Min(selectedBarIndex, targetSnapshot.TrendYon.hh.Count - 1));
                    // With an empty list the clamp still yields 0, so the Count check is what
                    // rejects a target with no bars.
                    if (targetSnapshot.TrendYon.hh.Count <= 0 || targetBarIndex < 0)
                    {
                        return new Mode3TrendYonScanResult { Error = "TrendYon: aktif veri yok." };
                    }

                    // The target sample is first built with the source symbol. When pivot criteria
                    // are selected but no Pivot1453 data came back, it is rebuilt with a null
                    // symbol.
                    Mode3TrendYonSample targetSample = BuildMode3TrendYonSample(targetSnapshot, targetBarIndex, sourceSymbol);
                    if (HasAnyMode3PivotCriteriaSelected() && targetSample != null && targetSample.Pivot1453 == null)
                    {
                        targetSample = BuildMode3TrendYonSample(targetSnapshot, targetBarIndex, null);
                    }
                    // When the target has pivot data, its debug text is posted to the status
                    // label, using the same thread marshalling as updateStatus.
                    if (HasAnyMode3PivotCriteriaSelected() && targetSample != null && targetSample.Pivot1453 != null)
                    {
                        string pivotDebug = BuildMode3Pivot1453DebugText(targetSample.Pivot1453);
                        if (!string.IsNullOrWhiteSpace(pivotDebug) && _mode3SimilarityStatusLabel != null)
                        {
                            try
                            {
                                if (_mode3SimilarityStatusLabel.InvokeRequired)
                                {
                                    _mode3SimilarityStatusLabel.BeginInvoke(new Action(delegate
                                    {
                                        _mode3SimilarityStatusLabel.Text = pivotDebug;
                                    }));
                                }
                                else
                                {
                                    _mode3SimilarityStatusLabel.Text = pivotDebug;
                                }
                            }
                            catch
                            {
                            }
                        }
                    }

                    // The first pass only sizes the progress denominator as symbols times periods.
                    // For example, markets with 50 and 30 symbols over 3 periods give 240 units.
                    List<Mode3SimilarityResult> results = new List<Mode3SimilarityResult>();
                    int totalScanCount = 0;
                    foreach (string market in markets)
                    {
                        string[] rawSymbols = GetMode3ScanRawSymbolsForMarket(market);
                        if (rawSymbols.Length == 0)
                        {
                            continue;
                        }

                        totalScanCount += rawSymbols.Length * Math.Max(1, periods.Length);
                    }

                    // A floor of 1 keeps the percent division below from dividing by zero when no
                    // market has symbols.
                    if (totalScanCount <= 0)
                    {
                        totalScanCount = 1;
                    }

                    int completedScanCount = 0;
                    int lastReportedPercent = -1;
                    // The second pass fetches each market's symbol list again. Cancellation is
                    // checked per market, per symbol and per period, so a cancel takes effect
                    // within one snapshot build.
                    foreach (string market in markets)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return new Mode3TrendYonScanResult { Error = "Tarama iptal edildi." };
                        }

                        string[] rawSymbols = GetMode3ScanRawSymbolsForMarket(market);
                        foreach (string rawSymbol in rawSymbols)
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                return new Mode3TrendYonScanResult { Error = "Tarama iptal edildi." };
                            }

                            // A symbol that resolves to blank is skipped without being counted as
                            // completed, so the reported percent can stay below 100 in that case.
                            string fullSymbol = ResolveFullSymbolForMarket(market, rawSymbol);
                            if (string.IsNullOrWhiteSpace(fullSymbol))
                            {
                                continue;
                            }

                            // For a symbol containing an apostrophe, the display name is the text
                            // after the first apostrophe and before the next one: "a'b'c" gives
                            // "b".
                            string displaySymbol = fullSymbol.Contains("'") ? fullSymbol.Split('\'')[1] : fullSymbol;
                            foreach (string scanPeriod in periods)
                            {
                                try
                                {
                                    if (cancellationToken.IsCancellationRequested)
                                    {
                                        return new Mode3TrendYonScanResult { Error = "Tarama iptal edildi." };
                                    }

                                    // Candidates use the target preview's bar count when it has
                                    // one, so both sides cover the same window. Otherwise the
                                    // count comes from the period and _baseBarCount.
                                    int scanBarCount = targetPreview != null
                                            && targetPreview.Grafik != null
                                            && targetPreview.Grafik.BarSayisi > 0
                                        ? targetPreview.Grafik.BarSayisi
                                        : GetRequestedBarCount(scanPeriod, _baseBarCount);

                                    // The snapshot is typed dynamic, so member access on it and on
                                    // the sample built from it is resolved at run time.
                                    dynamic scanSnapshot = _chartHost.BuildSnapshotPreview(
                                        _sistem,
                                        _grafikServisi,
                                        fullSymbol,
                                        scanPeriod,
                                        _chartParaBirimi,
                                        requiredLayers,
                                        scanBarCount,
                                        null,
                                        null);

                                    // A candidate with no TrendYon bars counts as completed but
                                    // yields no result.
                                    if (scanSnapshot == null || scanSnapshot.TrendYon == null || scanSnapshot.TrendYon.hh == null || scanSnapshot.TrendYon.hh.Count == 0)
                                    {
                                        completedScanCount++;
                                        continue;
                                    }

                                    // The candidate is always sampled at its last bar, while the
                                    // target uses the selected bar.
                                    int scanBarIndex = Math.Max(0, scanSnapshot.TrendYon.hh.Count - 1);
                                    dynamic scanSample = BuildMode3TrendYonSample(
                                        scanSnapshot,
                                        scanBarIndex,
                                        fullSymbol);

                                    int selectedCount;
                                    int score;
                                    string detail;

                                    // Scores the candidate against the target using the selected
                                    // criteria, the two tolerance percentages and the all-criteria
                                    // flag. It reports how many criteria were selected, the score
                                    // and a detail text.
                                    bool matches = TryScoreMode3TrendYonWithTolerance(
                                        targetSample,
                                        scanSample,
                                        useCizgi,
                                        useHistogram,
                                        useYonu,
                                        useSayac,
                                        useModel,
                                        valueTolerancePercent,
                                        distanceTolerancePercent,
                                        requireAllCriteria,
                                        out selectedCount,
                                        out score,
                                        out detail);

                                    // Non-matching candidates advance the count without a progress
                                    // report, so the percent label only refreshes when a match is
                                    // added.
                                    if (!matches)
                                    {
                                        completedScanCount++;
                                        continue;
                                    }

                                    // The score fills both Score and MatchCount, and MatchCount
                                    // drives the sort below.
                                    results.Add(new Mode3SimilarityResult
                                    {
                                        Market = market,
                                        FullSymbol = fullSymbol,
                                        DisplaySymbol = displaySymbol,
                                        Periyot = scanPeriod,
                                        Score = score,
                                        SelectedCount = selectedCount,
                                        MatchCount = score,
                                        Detail = detail
                                    });

                                    completedScanCount++;
                                    // Percent is rounded away from zero, so 121 of 240 gives 50.4,
                                    // which becomes 50. It is only reported when it changes, to
                                    // avoid posting the same text repeatedly.
                                    int percent = (int)Math.Round((completedScanCount * 100d) / totalScanCount, MidpointRounding.AwayFromZero);
                                    if (percent != lastReportedPercent)
                                    {
                                        lastReportedPercent = percent;
                                        updateStatus(string.Format(
                                            CultureInfo.CurrentCulture,
                                            "Tarama başladı: % {0} /100",
                                            Math.Max(0, Math.Min(100, percent))));
                                    }
                                }
                                catch
                                {
                                    // An exception in one symbol and period pair counts as
                                    // completed and the scan moves on, so one failing symbol does
                                    // not end the whole scan.
                                    completedScanCount++;
                                }
                            }
                        }
                    }

                    // Sorts by highest MatchCount, then by display symbol and period ignoring
                    // case, and keeps at most 500 rows.
                    results = results
                        .OrderByDescending(delegate(Mode3SimilarityResult x) { return x.MatchCount; })
                        .ThenBy(delegate(Mode3SimilarityResult x) { return x.DisplaySymbol; }, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(delegate(Mode3SimilarityResult x) { return x.Periyot; }, StringComparer.OrdinalIgnoreCase)
                        .Take(500)
                        .ToList();

                    return new Mode3TrendYonScanResult
                    {
                        Results = results,
                        Target = targetSample,
                        SourceSymbol = sourceSymbol,
                        SourcePeriod = sourcePeriod,
                        SelectedBarIndex = selectedBarIndex
                    };
                });

                // Execution is back on the UI thread here. A disposed form, or a newer scan that
                // bumped the version, discards this result.
                if (IsDisposed || version != _mode3ScanVersion)
                {
                    return;
                }

                // A selection that changed while the worker ran also makes this result stale.
                if (selectionSessionId != _mode3SelectionSessionId)
                {
                    return;
                }

                // A cancelled, superseded or no-data worker shows its message on the label and
                // populates nothing.
                if (!string.IsNullOrWhiteSpace(scanResult.Error))
                {
                    if (_mode3SimilarityStatusLabel != null)
                    {
                        _mode3SimilarityStatusLabel.Text = scanResult.Error;
                    }

                    return;
                }

                PopulateMode3SimilarityResults(
                    scanResult.Results,
                    scanResult.Target,
                    scanResult.SourceSymbol,
                    scanResult.SourcePeriod,
                    scanResult.SelectedBarIndex);

                // The final count is the number of kept rows, so it never exceeds 500.
                updateStatus(string.Format(
                    CultureInfo.CurrentCulture,
                    "Tarama tamamlandı: bulunan sembol sayısı ({0})",
                    scanResult.Results != null ? scanResult.Results.Count : 0));
            }
            catch (OperationCanceledException)
            {
                // A cancellation exception only sets the label; the finally block still resets the
                // scan state.
                if (_mode3SimilarityStatusLabel != null)
                {
                    _mode3SimilarityStatusLabel.Text = "Tarama iptal edildi.";
                }
            }
            finally
            {
                // Runs on every exit after the flag was set, including early returns and
                // exceptions, so the button re-enables and the token source is released.
                _mode3ScanRunning = false;
                UpdateMode3SimilarityButtonState(false);
                CancelAndDisposeMode3ScanCancellation();
            }
        }

    }
}
