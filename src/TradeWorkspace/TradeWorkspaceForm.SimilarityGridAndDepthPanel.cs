/*
 * Provides the workspace form's similarity-scan scoring, its results grid, and the collapsible
 * side panel that switches between three modes: selected-bar info, similarity scan and order-book
 * depth. The scorer compares a target sample with a candidate field by field, then through the
 * formation, five trend-series and pivot sub-scorers. It builds a comma-joined detail string of
 * the matches. Results fill the grid, and each row's Tag holds its result object, so selecting or
 * double-clicking a row reopens that symbol and period on the chart. Mode and collapse changes all
 * go through ApplyDepthPanelModeState, which derives every pane's visibility, the toolbar layout
 * and the row sizing from the two fields _depthPanelMode and _depthPanelCollapsed, then saves the
 * UI state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm : Form
    {
        /// <summary>
        /// Returns true when the candidate matches the target on enough of the selected criteria.
        /// Each enabled flag adds one to selectedCount and, when it matches, one to score plus a
        /// detail entry. When requireAllCriteria is true, any selected criterion that misses
        /// returns false at once. Otherwise misses are only left out of the score. Example in OR
        /// mode with line and histogram on: the line matches and the histogram doesn't, so the
        /// local part gives selectedCount 2 and score 1. On a false return, selectedCount and score
        /// may hold partial totals, and detail stays empty.
        /// </summary>
        internal bool TryScoreMode3TrendYonWithTolerance(
            Mode3TrendYonSample target,
            Mode3TrendYonSample candidate,
            bool useCizgi,
            bool useHistogram,
            bool useYonu,
            bool useSayac,
            bool useModel,
            decimal valueTolerancePercent,
            decimal distanceTolerancePercent,
            bool requireAllCriteria,
            out int selectedCount,
            out int score,
            out string detail)
        {
            // Out values are set first so that every early return leaves them defined.
            selectedCount = 0;
            score = 0;
            detail = string.Empty;

            if (target == null || candidate == null)
                return false;

            var detailParts = new List<string>();

            if (useCizgi)
            {
                selectedCount++;
                // The comparison uses the numeric CizgiValue, while the detail text shows the
                // candidate's Cizgi field.
                if (IsWithinTolerance(target.CizgiValue, candidate.CizgiValue, valueTolerancePercent))
                {
                    score++;
                    detailParts.Add("TrendYön_Çizgi Değeri: " + FormatMode3MatchValue(candidate.Cizgi));
                }
                else if (requireAllCriteria)
                {
                    return false;
                }
            }

            if (useHistogram)
            {
                selectedCount++;
                if (IsWithinTolerance(target.HistogramValue, candidate.HistogramValue, valueTolerancePercent))
                {
                    score++;
                    detailParts.Add("TrendYön_Histogram Değeri: " + FormatMode3MatchValue(candidate.Histogram));
                }
                else if (requireAllCriteria)
                {
                    return false;
                }
            }

            if (useYonu)
            {
                selectedCount++;
                // Direction text is put through NormalizeTurkishText on both sides and then
                // compared ignoring case, so spelling variants that normalize alike count as a
                // match.
                if (string.Equals(NormalizeTurkishText(target.Yonu), NormalizeTurkishText(candidate.Yonu), StringComparison.OrdinalIgnoreCase))
                {
                    score++;
                    detailParts.Add("TrendYön_Yönü: " + FormatMode3MatchValue(candidate.Yonu));
                }
                else if (requireAllCriteria)
                {
                    return false;
                }
            }

            if (useSayac)
            {
                selectedCount++;
                // A blank target counter never matches, even against a blank candidate. Without
                // this check, two empty counters would score a point.
                if (!string.IsNullOrWhiteSpace(target.Sayac) && string.Equals(target.Sayac, candidate.Sayac, StringComparison.OrdinalIgnoreCase))
                {
                    score++;
                    detailParts.Add("TrendYön_Yön BarSayisi: " + FormatMode3MatchValue(candidate.Sayac));
                }
                else if (requireAllCriteria)
                {
                    return false;
                }
            }

            if (useModel)
            {
                selectedCount++;
                if (string.Equals(NormalizeTurkishText(target.Model), NormalizeTurkishText(candidate.Model), StringComparison.OrdinalIgnoreCase))
                {
                    score++;
                    detailParts.Add("TrendYön_Model: " + FormatMode3MatchValue(candidate.Model));
                }
                else if (requireAllCriteria)
                {
                    return false;
                }
            }

            int formasyonSelectedCount;
            int formasyonScore;
            List<string> formasyonParts;

            // Each sub-scorer reports its own selected count, score and detail parts, which are
            // added to the running totals. A false result from any of them rejects the candidate
            // in both AND and OR mode.
            if (!TryScoreMode3Formasyon(
                target,
                candidate,
                valueTolerancePercent,
                distanceTolerancePercent,
                requireAllCriteria,
                out formasyonSelectedCount,
                out formasyonScore,
                out formasyonParts))
            {
                return false;
            }

            selectedCount += formasyonSelectedCount;
            score += formasyonScore;
            detailParts.AddRange(formasyonParts);

            int grayLineSelectedCount;
            int grayLineScore;
            List<string> grayLineParts;

            // The same series scorer runs for each of six colour series: gray, fuchsia and
            // turquoise, each as a line and as a dot. The first argument is the label prefix for
            // its detail entries.
            if (!TryScoreMode3FtrendSeries(
                "Ftrend_GriCizgi",
                target.GriCizgi,
                candidate.GriCizgi,
                valueTolerancePercent,
                distanceTolerancePercent,
                requireAllCriteria,
                out grayLineSelectedCount,
                out grayLineScore,
                out grayLineParts))
            {
                return false;
            }

            selectedCount += grayLineSelectedCount;
            score += grayLineScore;
            detailParts.AddRange(grayLineParts);

            int grayDotSelectedCount;
            int grayDotScore;
            List<string> grayDotParts;

            if (!TryScoreMode3FtrendSeries(
                "Ftrend_GriNokta",
                target.GriNokta,
                candidate.GriNokta,
                valueTolerancePercent,
                distanceTolerancePercent,
                requireAllCriteria,
                out grayDotSelectedCount,
                out grayDotScore,
                out grayDotParts))
            {
                return false;
            }

            selectedCount += grayDotSelectedCount;
            score += grayDotScore;
            detailParts.AddRange(grayDotParts);

            int fuchsiaLineSelectedCount;
            int fuchsiaLineScore;
            List<string> fuchsiaLineParts;

            if (!TryScoreMode3FtrendSeries(
                "Ftrend_FusyaCizgi",
                target.FusyaCizgi,
                candidate.FusyaCizgi,
                valueTolerancePercent,
                distanceTolerancePercent,
                requireAllCriteria,
                out fuchsiaLineSelectedCount,
                out fuchsiaLineScore,
                out fuchsiaLineParts))
            {
                return false;
            }

            selectedCount += fuchsiaLineSelectedCount;
            score += fuchsiaLineScore;
            detailParts.AddRange(fuchsiaLineParts);

            int fuchsiaDotSelectedCount;
            int fuchsiaDotScore;
            List<string> fuchsiaDotParts;

            if (!TryScoreMode3FtrendSeries(
                "Ftrend_FusyaNokta",
                target.FusyaNokta,
                candidate.FusyaNokta,
                valueTolerancePercent,
                distanceTolerancePercent,
                requireAllCriteria,
                out fuchsiaDotSelectedCount,
                out fuchsiaDotScore,
                out fuchsiaDotParts))
            {
                return false;
            }

            selectedCount += fuchsiaDotSelectedCount;
            score += fuchsiaDotScore;
            detailParts.AddRange(fuchsiaDotParts);

            int turquoiseLineSelectedCount;
            int turquoiseLineScore;
            List<string> turquoiseLineParts;

            if (!TryScoreMode3FtrendSeries(
                "Ftrend_TurkuazCizgi",
                target.TurkuazCizgi,
                candidate.TurkuazCizgi,
                valueTolerancePercent,
                distanceTolerancePercent,
                requireAllCriteria,
                out turquoiseLineSelectedCount,
                out turquoiseLineScore,
                out turquoiseLineParts))
            {
                return false;
            }

            selectedCount += turquoiseLineSelectedCount;
            score += turquoiseLineScore;
            detailParts.AddRange(turquoiseLineParts);

            int turquoiseDotSelectedCount;
            int turquoiseDotScore;
            List<string> turquoiseDotParts;

            if (!TryScoreMode3FtrendSeries(
                "Ftrend_TurkuazNokta",
                target.TurkuazNokta,
                candidate.TurkuazNokta,
                valueTolerancePercent,
                distanceTolerancePercent,
                requireAllCriteria,
                out turquoiseDotSelectedCount,
                out turquoiseDotScore,
                out turquoiseDotParts))
            {
                return false;
            }

            selectedCount += turquoiseDotSelectedCount;
            score += turquoiseDotScore;
            detailParts.AddRange(turquoiseDotParts);

            int pivot1453SelectedCount;
            int pivot1453Score;
            List<string> pivot1453Parts;

            // The pivot scorer takes only the value tolerance, not the distance tolerance.
            if (!TryScoreMode3Pivot1453(
                target.Pivot1453,
                candidate.Pivot1453,
                valueTolerancePercent,
                requireAllCriteria,
                out pivot1453SelectedCount,
                out pivot1453Score,
                out pivot1453Parts))
            {
                return false;
            }

            selectedCount += pivot1453SelectedCount;
            score += pivot1453Score;
            detailParts.AddRange(pivot1453Parts);

            // Even in OR mode at least one criterion must be selected and at least one must match.
            // With nothing selected, or with every selected criterion missing, the candidate is
            // rejected.
            if (selectedCount <= 0 || score <= 0)
                return false;

            // Detail entries appear in scoring order: the direct fields first, then formation, the
            // six series, then pivot.
            detail = string.Join(", ", detailParts);
            return true;
        }

        /// <summary>
        /// AND mode is the default. When the AND radio button has not been created, every criterion
        /// is required.
        /// </summary>
        private bool IsMode3ScanRequireAllCriteria()
        {
            return _mode3ScanModeAndRadioButton == null || _mode3ScanModeAndRadioButton.Checked;
        }

        /// <summary>
        /// Syncs the grid and status label after the AND/OR radio buttons change.
        /// </summary>
        private void UpdateMode3ScanModeUI()
        {
            // The score column is shown only in OR mode. In AND mode every accepted row has
            // matched all of its selected criteria.
            if (_mode3SimilarityResultsGrid != null && _mode3SimilarityResultsGrid.Columns.Contains("ScanScore"))
            {
                _mode3SimilarityResultsGrid.Columns["ScanScore"].Visible = _mode3ScanModeOrRadioButton != null && _mode3ScanModeOrRadioButton.Checked;
            }

            if (_mode3SimilarityStatusLabel != null)
            {
                _mode3SimilarityStatusLabel.Text = string.Empty;
            }

            // Skipped during initialization and workspace restore, so that toggles made while
            // settings are loaded are not written back as user changes.
            if (!_isInitializing && !_isRestoringWorkspaceState)
            {
                SaveWorkspaceUiState();
            }
        }

        /// <summary>
        /// Replaces the grid contents with the given results. A null list is treated as empty, so
        /// the grid is cleared.
        /// </summary>
        private void PopulateMode3SimilarityResults(List<Mode3SimilarityResult> results, Mode3TrendYonSample target, string sourceSymbol, string sourcePeriod, int selectedBarIndex)
        {
            if (_mode3SimilarityResultsGrid == null)
                return;

            // While this flag is set, the selection-changed handler ignores events. Adding and
            // clearing rows would otherwise fire it and open a result on its own. The finally
            // block clears the flag even if filling the grid throws.
            _mode3ResultsPopulating = true;
            try
            {
                _mode3SimilarityResultsGrid.SuspendLayout();
                _mode3SimilarityResultsGrid.Rows.Clear();

                foreach (var result in results ?? new List<Mode3SimilarityResult>())
                {
                    // Shown as selected/matched. For example, SelectedCount 5 and MatchCount 3
                    // give "5/3". A zero selected count always shows "0/0".
                    var histogramText = result.SelectedCount > 0 ? $"{result.SelectedCount}/{result.MatchCount}" : "0/0";
                    var rowIndex = _mode3SimilarityResultsGrid.Rows.Add(
                        result.DisplaySymbol,
                        result.Periyot,
                        histogramText,
                        result.Detail);
                    // The row's Tag keeps the full result object, which both row handlers read
                    // back to open it.
                    _mode3SimilarityResultsGrid.Rows[rowIndex].Tag = result;
                }

                // No row is left selected, so the first click on any row raises SelectionChanged
                // and opens that result.
                _mode3SimilarityResultsGrid.ClearSelection();

                if (_mode3SimilarityStatusLabel != null)
                {
                    _mode3SimilarityStatusLabel.Text = string.Format(
                        CultureInfo.CurrentCulture,
                        "TrendYon sonuç: {0} / {1} | bar {2}",
                        sourceSymbol ?? string.Empty,
                        sourcePeriod ?? string.Empty,
                        selectedBarIndex);
                }
            }
            finally
            {
                // ResumeLayout pairs with the SuspendLayout above and runs even if adding rows
                // failed.
                _mode3SimilarityResultsGrid.ResumeLayout();
                _mode3ResultsPopulating = false;
            }
        }

        private void Mode3SimilarityResultsGrid_SelectionChanged(object sender, EventArgs e)
        {
            // Only the first selected row is used. Nothing happens while the grid is being
            // repopulated or when the selection is empty.
            if (_mode3ResultsPopulating || _mode3SimilarityResultsGrid == null || _mode3SimilarityResultsGrid.SelectedRows.Count == 0)
                return;

            var selectedRow = _mode3SimilarityResultsGrid.SelectedRows[0];
            var result = selectedRow.Tag as Mode3SimilarityResult;
            if (result == null)
                return;

            OpenMode3SimilarityResult(result);
        }

        private void Mode3SimilarityResultsGrid_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (_mode3ResultsPopulating || _mode3SimilarityResultsGrid == null)
                return;
            // Clicks on the column header arrive with RowIndex -1 and are ignored by this range
            // check.
            if (e.RowIndex < 0 || e.RowIndex >= _mode3SimilarityResultsGrid.Rows.Count)
                return;

            var result = _mode3SimilarityResultsGrid.Rows[e.RowIndex].Tag as Mode3SimilarityResult;
            if (result == null)
                return;

            OpenMode3SimilarityResult(result);
        }

        /// <summary>
        /// Loads a result's market, symbol and period into the form and chart, resets all
        /// similarity-selection state, then forces a chart refresh. A result with no full symbol is
        /// ignored.
        /// </summary>
        private void OpenMode3SimilarityResult(Mode3SimilarityResult result)
        {
            if (result == null || string.IsNullOrWhiteSpace(result.FullSymbol))
                return;

            if (_mode3SimilarityStatusLabel != null)
            {
                _mode3SimilarityStatusLabel.Text = string.Empty;
            }

            // The market is switched before the symbol and period are set, so they apply under the
            // result's market.
            SetActiveMarket(result.Market, false, false);
            _txtSymbol.Text = result.FullSymbol;
            _chartHost.SetCurrentSymbol(result.FullSymbol);
            _chartHost.SetCurrentPeriod(result.Periyot);
            SelectComboValue(_cmbPeriyot, result.Periyot, "G");

            // The session id and scan version change, and the bar index, armed and running flags
            // are cleared. Selection then starts fresh for the opened symbol instead of carrying
            // over the previous scan.
            _mode3SelectionSessionId++;
            _mode3SelectionBarIndex = null;
            _mode3SelectionArmed = false;
            _mode3ScanRunning = false;
            _mode3ScanVersion++;
            _chartHost.ResetSimilaritySelection();

            // The viewport-reset flag stays true only for this one refresh. The finally block
            // clears it even if the refresh throws, so later refreshes keep the user's viewport.
            _resetViewportOnLiveTransition = true;
            try
            {
                RequestChartRefresh(true);
            }
            finally
            {
                _resetViewportOnLiveTransition = false;
            }
        }

        /// <summary>
        /// Can be raised off the UI thread. It re-posts itself to the UI thread, then refreshes the
        /// indicator info list if that list is showing.
        /// </summary>
        private void HandleFtrendSettingsChanged(object sender, EventArgs e)
        {
            if (IsDisposed || Disposing)
                return;

            // Calls from another thread are queued with BeginInvoke and return immediately. When
            // BeginInvoke throws, for example because the window handle is gone, the exception is
            // swallowed and the update is dropped.
            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke((Action)(() => HandleFtrendSettingsChanged(sender, e)));
                }
                catch
                {
                }
                return;
            }

            // Both last-seen markers are reset, so the next indicator-info update starts without a
            // prior signature or hover index.
            _indicatorInfoLastSignature = null;
            _indicatorInfoLastHoverIndex = null;

            // An immediate update runs only when mode 1 is active and the panel is expanded.
            // Otherwise the reset markers take effect the next time that view is shown.
            if (_depthPanelMode == 1 && !_depthPanelCollapsed && _indicatorInfoList != null)
            {
                UpdateDepthIndicatorInfoAsync(true);
            }
        }

        /// <summary>
        /// Builds a two-column toolbar. The left column stretches and holds the fullscreen and mode
        /// buttons. The right column is 60 px wide and holds the collapse toggle.
        /// ApplyDepthPanelModeState later swaps the column sizes and moves the toggle when the
        /// panel collapses.
        /// </summary>
        private Control BuildDepthPanelToolbar()
        {
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = GetButtonBackColor(),
                Margin = new Padding(0),
                Padding = new Padding(0)
            };

            // The toolbar and the mode bar are stored in fields because ApplyDepthPanelModeState
            // reaches their column styles and visibility later.
            _depthPanelToolbar = root;

            // The column style order matters: ApplyDepthPanelModeState rewrites ColumnStyles[0]
            // and [1] by index.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            var leftPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 1,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = Color.Transparent
            };
            leftPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            leftPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            var leftRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = false,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = Color.Transparent
            };

            _depthPanelModeBar = leftRow;
            _depthPanelFullscreenButton = BuildMode3FullscreenButton();
            // The fullscreen toggle is wired here. Its glyph is set in ApplyDepthPanelModeState
            // from _isMode3Fullscreen.
            _depthPanelFullscreenButton.Click += delegate { ToggleMode3Fullscreen(); };
            _toolTip.SetToolTip(_depthPanelFullscreenButton, "Sol panel tam ekran / küçült");
            _depthPanelMode1Button = BuildDepthPanelModeButton("1", 1);
            _depthPanelMode2Button = BuildDepthPanelModeButton("2", 2);
            _depthPanelMode3Button = BuildDepthPanelModeButton("3", 3);

            _depthPanelToggleButton = BuildDepthPanelToggleButton();

            leftPanel.Controls.Add(leftRow, 0, 0);
            leftRow.Controls.Add(_depthPanelFullscreenButton);
            leftRow.Controls.Add(_depthPanelMode1Button);
            leftRow.Controls.Add(_depthPanelMode2Button);
            leftRow.Controls.Add(_depthPanelMode3Button);
            // Added first, the toggle wins the shared cell (0,0) when the panel is collapsed.
            root.Controls.Add(_depthPanelToggleButton, 1, 0);
            root.Controls.Add(leftPanel, 0, 0);
            return root;
        }

        /// <summary>
        /// Built once. Later calls return the same cached host, so its grids and labels are never
        /// created twice.
        /// </summary>
        private Control BuildDepthContentHost()
        {
            if (_depthContentHost != null)
                return _depthContentHost;

            var host = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = GetButtonBackColor(),
                Margin = new Padding(0),
                Padding = new Padding(0)
            };

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 6,
                ColumnCount = 1,
                BackColor = GetButtonBackColor(),
                Padding = new Padding(0)
            };
            // The six rows, top to bottom, are: 22 px bid total label, bid grid, 74 px middle
            // panel, ask grid, 22 px ask total label, and a 1 px row. The two grids split the
            // remaining height 50/50.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 74F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 1F));

            root.Controls.Add(BuildDepthTotalLabel("DepthBidTotalLabel", "Toplam Alış Lotu"), 0, 0);
            root.Controls.Add(BuildDepthGrid("DepthBidGrid", true), 0, 1);
            root.Controls.Add(BuildDepthMidPanel(), 0, 2);
            root.Controls.Add(BuildDepthGrid("DepthAskGrid", false), 0, 3);
            root.Controls.Add(BuildDepthTotalLabel("DepthAskTotalLabel", "Toplam Satış Lotu"), 0, 4);
            // The summary list is created but hidden, and it sits in the last 1 px row.
            var hiddenSummary = BuildTwoColumnList("SummaryList");
            hiddenSummary.Visible = false;
            hiddenSummary.Height = 1;
            hiddenSummary.Dock = DockStyle.Fill;
            root.Controls.Add(hiddenSummary, 0, 5);
            host.Controls.Add(root);
            _depthContentHost = host;
            return host;
        }

        /// <summary>
        /// Builds a 24×24 label that acts as a mode button. The mode is kept in Tag and captured by
        /// the click handler, which calls SetDepthPanelMode with it.
        /// </summary>
        private Label BuildDepthPanelModeButton(string text, int mode)
        {
            var button = new Label
            {
                AutoSize = false,
                Width = 24,
                Height = 24,
                Margin = new Padding(0, 2, 4, 0),
                Text = text,
                TextAlign = ContentAlignment.MiddleCenter,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = GetPanelColor(),
                ForeColor = GetMutedTextColor(),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Tag = mode
            };
            button.Click += delegate { SetDepthPanelMode(mode); };
            // Tooltips name modes 1, 2 and 3: selected-bar info, similarity scan and depth. Any
            // other value gets a generic "mode N" tooltip.
            if (mode == 1)
            {
                _toolTip.SetToolTip(button, "Seçili bar bilgileri");
            }
            else if (mode == 2)
            {
                _toolTip.SetToolTip(button, "Benzerlik tarama paneli");
            }
            else if (mode == 3)
            {
                _toolTip.SetToolTip(button, "Derinlik paneli");
            }
            else
            {
                _toolTip.SetToolTip(button, "Panel modu " + mode);
            }
            return button;
        }

        /// <summary>
        /// The collapse/expand toggle. Its starting text is the collapsed-state arrow, and
        /// ApplyDepthPanelModeState corrects it to match the real state.
        /// </summary>
        private Label BuildDepthPanelToggleButton()
        {
            var button = new Label
            {
                AutoSize = false,
                Width = 42,
                Height = 24,
                Margin = new Padding(3, 3, 0, 0),
                Text = "▷▷",
                TextAlign = ContentAlignment.MiddleCenter,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = GetPanelColor(),
                ForeColor = GetMutedTextColor(),
                Font = new Font("Segoe UI", 7.5F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            button.Click += delegate { ToggleDepthPanelCollapsed(); };
            _toolTip.SetToolTip(button, "Paneli küçült / aç");
            return button;
        }

        /// <summary>
        /// Switches the side panel to a mode, expanding it if it is collapsed. The new mode is
        /// shown, its content is loaded and the choice is saved.
        /// </summary>
        private void SetDepthPanelMode(int mode)
        {
            // The mode is clamped to 1..3, so 0 becomes 1 and 7 becomes 3.
            mode = Math.Max(1, Math.Min(3, mode));
            // Choosing the active mode again does nothing, including leaving a collapsed panel
            // collapsed.
            if (_depthPanelMode == mode)
                return;

            _depthPanelMode = mode;
            _indicatorInfoLastSignature = null;
            _indicatorInfoLastHoverIndex = null;

            // When collapsed, the expand path applies the mode state, restores the splitter and
            // saves. When already expanded, only the state is reapplied.
            if (_depthPanelCollapsed)
            {
                ToggleDepthPanelCollapsed(false);
            }
            else
            {
                ApplyDepthPanelModeState();
            }

            // When mode 1 is chosen while collapsed, the expand call has already started one
            // indicator update, so this line starts a second one.
            if (_depthPanelMode == 1 && !_depthPanelCollapsed)
            {
                UpdateDepthIndicatorInfoAsync(false);
            }
            else if (_depthPanelMode == 3 && !_depthPanelCollapsed && _lastSnapshot != null)
            {
                // The order book is otherwise filled only by the next refresh, which never comes
                // while live data is off.
                UpdateDepthPanel(_txtSymbol.Text.Trim(), _lastSnapshot.Grafik);
            }

            // Saves the new mode.
            SaveWorkspaceUiState();
        }

        /// <summary>
        /// Flips the collapsed state. Used by the toggle button's click handler.
        /// </summary>
        private void ToggleDepthPanelCollapsed()
        {
            ToggleDepthPanelCollapsed(!_depthPanelCollapsed);
        }

        /// <summary>
        /// Sets the collapsed state, re-lays out the panel, and moves the main splitter to a narrow
        /// strip or back to its earlier position. Nothing happens if the state is unchanged.
        /// </summary>
        private void ToggleDepthPanelCollapsed(bool collapse)
        {
            if (_depthPanelCollapsed == collapse)
                return;

            _depthPanelCollapsed = collapse;
            _indicatorInfoLastSignature = null;
            _indicatorInfoLastHoverIndex = null;
            ApplyDepthPanelModeState();

            if (_workspaceSplitMain != null)
            {
                if (_depthPanelCollapsed)
                {
                    // Only the first collapse records the splitter. While a value is saved (not
                    // negative), another collapse won't overwrite the expanded width.
                    if (_savedDepthPanelSplitterDistance < 0)
                    {
                        _savedDepthPanelSplitterDistance = _workspaceSplitMain.SplitterDistance;
                    }

                    // The collapsed width is the toggle's width plus 10. With the 42 px toggle
                    // that gives 52, or 66 when the toggle is missing.
                    int targetDistance = (_depthPanelToggleButton != null ? _depthPanelToggleButton.Width : 56) + 10;
                    // The result is clamped between Panel1MinSize and the width minus
                    // Panel2MinSize minus 10. For example, a width of 1000, Panel2MinSize 300 and
                    // Panel1MinSize 25 give a max of 690, so 52 is used as is.
                    int maxAllowed = Math.Max(_workspaceSplitMain.Panel1MinSize, _workspaceSplitMain.Width - _workspaceSplitMain.Panel2MinSize - 10);
                    _workspaceSplitMain.SplitterDistance = Math.Max(_workspaceSplitMain.Panel1MinSize, Math.Min(targetDistance, maxAllowed));
                }
                else if (_savedDepthPanelSplitterDistance > 0)
                {
                    // The saved width is restored under the same clamp, so a window that has
                    // shrunk since the collapse cannot push the splitter past panel 2's minimum.
                    int maxAllowed = Math.Max(_workspaceSplitMain.Panel1MinSize, _workspaceSplitMain.Width - _workspaceSplitMain.Panel2MinSize - 10);
                    _workspaceSplitMain.SplitterDistance = Math.Max(_workspaceSplitMain.Panel1MinSize, Math.Min(_savedDepthPanelSplitterDistance, maxAllowed));
                    // -1 marks that no width is saved, which lets the next collapse record a fresh
                    // one.
                    _savedDepthPanelSplitterDistance = -1;
                }
            }

            // Expanding into mode 1 refreshes the indicator info, since it was hidden while
            // collapsed.
            if (!_depthPanelCollapsed && _depthPanelMode == 1)
            {
                UpdateDepthIndicatorInfoAsync(false);
            }

            SaveWorkspaceUiState();
        }

        /// <summary>
        /// Derives all panel visuals from _depthPanelMode and _depthPanelCollapsed alone, so it can
        /// be called again at any time. It expects the toolbar to have two column styles and, when
        /// _depthPanelRoot is set, at least three row styles, since both are indexed directly.
        /// </summary>
        private void ApplyDepthPanelModeState()
        {
            // At most one content pane is visible, and none is visible while collapsed.
            bool showDepthContent = !_depthPanelCollapsed && _depthPanelMode == 3;
            bool showIndicatorList = !_depthPanelCollapsed && _depthPanelMode == 1;
            bool showSimilarityPanel = !_depthPanelCollapsed && _depthPanelMode == 2;

            if (_depthContentHost != null)
            {
                _depthContentHost.Visible = showDepthContent;
            }

            if (_indicatorInfoList != null)
            {
                _indicatorInfoList.Visible = showIndicatorList;
            }

            if (_mode3SimilarityHost != null)
            {
                _mode3SimilarityHost.Visible = showSimilarityPanel;
            }

            if (_depthPanelModeBar != null)
            {
                _depthPanelModeBar.Visible = !_depthPanelCollapsed;
            }

            // When collapsed, the left column shrinks to the toggle's width plus 8 (50 px for the
            // 42 px toggle) and the toggle moves into it. When expanded, the left column stretches
            // and the toggle returns to the fixed 60 px right column.
            if (_depthPanelToolbar != null)
            {
                if (_depthPanelCollapsed)
                {
                    _depthPanelToolbar.ColumnStyles[0].SizeType = SizeType.Absolute;
                    _depthPanelToolbar.ColumnStyles[0].Width = (_depthPanelToggleButton != null ? _depthPanelToggleButton.Width : 56) + 8;
                    _depthPanelToolbar.ColumnStyles[1].SizeType = SizeType.Percent;
                    _depthPanelToolbar.ColumnStyles[1].Width = 100F;
                    if (_depthPanelToggleButton != null)
                    {
                        _depthPanelToolbar.SetCellPosition(_depthPanelToggleButton, new TableLayoutPanelCellPosition(0, 0));
                    }
                }
                else
                {
                    _depthPanelToolbar.ColumnStyles[0].SizeType = SizeType.Percent;
                    _depthPanelToolbar.ColumnStyles[0].Width = 100F;
                    _depthPanelToolbar.ColumnStyles[1].SizeType = SizeType.Absolute;
                    _depthPanelToolbar.ColumnStyles[1].Width = 60F;
                    if (_depthPanelToggleButton != null)
                    {
                        _depthPanelToolbar.SetCellPosition(_depthPanelToggleButton, new TableLayoutPanelCellPosition(1, 0));
                    }
                }
            }

            // The active mode's button gets the underline colour. All mode buttons are hidden and
            // disabled while collapsed.
            if (_depthPanelMode1Button != null)
            {
                _depthPanelMode1Button.BackColor = _depthPanelMode == 1 ? GetMarketTabUnderlineColor() : GetPanelColor();
                _depthPanelMode1Button.Visible = !_depthPanelCollapsed;
                _depthPanelMode1Button.Enabled = !_depthPanelCollapsed;
            }

            if (_depthPanelMode2Button != null)
            {
                _depthPanelMode2Button.BackColor = _depthPanelMode == 2 ? GetMarketTabUnderlineColor() : GetPanelColor();
                _depthPanelMode2Button.Visible = !_depthPanelCollapsed;
                _depthPanelMode2Button.Enabled = !_depthPanelCollapsed;
            }

            if (_depthPanelMode3Button != null)
            {
                _depthPanelMode3Button.BackColor = _depthPanelMode == 3 ? GetMarketTabUnderlineColor() : GetPanelColor();
                _depthPanelMode3Button.Visible = !_depthPanelCollapsed;
                _depthPanelMode3Button.Enabled = !_depthPanelCollapsed;
            }

            if (_depthPanelFullscreenButton != null)
            {
                _depthPanelFullscreenButton.Text = _isMode3Fullscreen ? "🗗" : "⛶";
                _depthPanelFullscreenButton.BackColor = GetPanelColor();
                _depthPanelFullscreenButton.ForeColor = GetMutedTextColor();
                _depthPanelFullscreenButton.Visible = !_depthPanelCollapsed;
                _depthPanelFullscreenButton.Enabled = !_depthPanelCollapsed;
            }

            if (_depthPanelToggleButton != null)
            {
                // The arrow shows the action a click will take: ▷▷ expands a collapsed panel and
                // ◁◁ collapses an open one. The toggle stays visible and enabled in both states.
                _depthPanelToggleButton.Text = _depthPanelCollapsed ? "▷▷" : "◁◁";
                _depthPanelToggleButton.BackColor = GetPanelColor();
                _depthPanelToggleButton.ForeColor = GetMutedTextColor();
                _depthPanelToggleButton.Visible = true;
                _depthPanelToggleButton.Enabled = true;
            }

            if (_depthPanelRoot != null)
            {
                _depthPanelRoot.Padding = _depthPanelCollapsed ? new Padding(0) : new Padding(Mode2PerformanceVisibleRowCount);
            }

            // The depth grids and price labels are enabled only while the depth pane is showing.
            if (_depthBidGrid != null)
            {
                _depthBidGrid.Enabled = showDepthContent;
            }
            if (_depthAskGrid != null)
            {
                _depthAskGrid.Enabled = showDepthContent;
            }
            if (_depthBidTotalLabel != null)
            {
                _depthBidTotalLabel.Enabled = showDepthContent;
            }
            if (_depthAskTotalLabel != null)
            {
                _depthAskTotalLabel.Enabled = showDepthContent;
            }
            if (_lblDepthLastPrice != null)
            {
                _lblDepthLastPrice.Enabled = showDepthContent;
            }
            if (_lblDepthLastSubPrice != null)
            {
                _lblDepthLastSubPrice.Enabled = showDepthContent;
            }

            // Rows 1 and 2 of the panel root share the height. Modes 2 and 3 give all of it to row
            // 1. Mode 1 gives it to row 2. Collapsed, or any other mode, shrinks both rows to 1
            // px.
            if (_depthPanelRoot != null)
            {
                if (_depthPanelCollapsed)
                {
                    _depthPanelRoot.RowStyles[1].SizeType = SizeType.Absolute;
                    _depthPanelRoot.RowStyles[1].Height = 1F;
                    _depthPanelRoot.RowStyles[2].SizeType = SizeType.Absolute;
                    _depthPanelRoot.RowStyles[2].Height = 1F;
                }
                else if (_depthPanelMode == 3)
                {
                    _depthPanelRoot.RowStyles[1].SizeType = SizeType.Percent;
                    _depthPanelRoot.RowStyles[1].Height = 100F;
                    _depthPanelRoot.RowStyles[2].SizeType = SizeType.Absolute;
                    _depthPanelRoot.RowStyles[2].Height = 1F;
                }
                else if (_depthPanelMode == 1)
                {
                    _depthPanelRoot.RowStyles[1].SizeType = SizeType.Absolute;
                    _depthPanelRoot.RowStyles[1].Height = 1F;
                    _depthPanelRoot.RowStyles[2].SizeType = SizeType.Percent;
                    _depthPanelRoot.RowStyles[2].Height = 100F;
                }
                else if (_depthPanelMode == 2)
                {
                    _depthPanelRoot.RowStyles[1].SizeType = SizeType.Percent;
                    _depthPanelRoot.RowStyles[1].Height = 100F;
                    _depthPanelRoot.RowStyles[2].SizeType = SizeType.Absolute;
                    _depthPanelRoot.RowStyles[2].Height = 1F;
                }
                else
                {
                    _depthPanelRoot.RowStyles[1].SizeType = SizeType.Absolute;
                    _depthPanelRoot.RowStyles[1].Height = 1F;
                    _depthPanelRoot.RowStyles[2].SizeType = SizeType.Absolute;
                    _depthPanelRoot.RowStyles[2].Height = 1F;
                }
            }
        }

        /// <summary>
        /// A bold, full-width label used as the bid and ask total headers. Its Name lets the two
        /// labels be told apart.
        /// </summary>
        private Control BuildDepthTotalLabel(string name, string text)
        {
            return new Label
            {
                Name = name,
                Dock = DockStyle.Fill,
                Text = text,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                BackColor = GetButtonBackColor(),
                ForeColor = GetForeColorForTheme()
            };
        }

        /// <summary>
        /// Builds the centre area: a 48 px chart toolbar above a dark chart panel that fills the
        /// remaining height.
        /// </summary>
        private Control BuildCenterPanel()
        {
            // The Controls initializer uses the (control, column, row) Add overload, placing the
            // toolbar in row 0 and the chart panel in row 1.
            return new TableLayoutPanel
            {
                Name = "CenterPanel",
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
                BackColor = this.BackColor,
                RowStyles =
                {
                    new RowStyle(SizeType.Absolute, 48F),
                    new RowStyle(SizeType.Percent, 100F)
                },
                Controls =
                {
                    { BuildChartToolbar(), 0, 0 },
                    { new Panel
                        {
                            // The chart panel is found later by its name.
                            Name = "ChartPanel",
                            Dock = DockStyle.Fill,
                            BackColor = Color.FromArgb(9, 13, 19),
                            Padding = new Padding(Mode2PerformanceVisibleRowCount)
                        }, 0, 1 }
                }
            };
        }
    }
}
