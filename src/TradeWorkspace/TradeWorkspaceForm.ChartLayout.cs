/*
 * Builds and maintains the trade workspace's chart area, which holds one, two or three chart panes
 * inside nested SplitContainers, along with the toolbar labels for layout mode, replay playback
 * and chart layers. BuildChartLayout rebuilds the panes for _chartLayoutMode into _chartPanes, so
 * bar-count and period syncing can walk that list afterwards. Splitter distances are posted with
 * BeginInvoke so that they are computed from real sizes once layout has run. Programmatic changes
 * to pane inputs are made with _isInitializing or _isUpdatingChartPanePeriods set, so the pane
 * event handlers do not request a chart refresh for each change. Toolbar labels are found by
 * control name, which ties the names given in the Build*Button methods to the Update/Refresh
 * methods.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using ideal;
using Newtonsoft.Json;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm : Form
    {
        /// <summary>
        /// Rebuilds the chart area from scratch for the current _chartLayoutMode. The primary pane
        /// always reuses the form's _chartHost, while secondary panes are created new on every
        /// call. Each layout branch ends the same way: it syncs bar counts to _baseBarCount and
        /// reapplies the replay selection state, so that freshly built panes match the form's
        /// current settings.
        /// </summary>
        private void BuildChartLayout()
        {
            // The panel is searched for recursively by name. Without it there is nowhere to put
            // panes, so the method returns and _chartPanes keeps its previous contents.
            Panel chartPanel = Controls.Find("ChartPanel", true).FirstOrDefault() as Panel;
            if (chartPanel == null)
            {
                return;
            }

            // Layout stays suspended while the control tree is replaced. The finally block resumes
            // it on every path, including the early returns from the One and Two branches.
            chartPanel.SuspendLayout();
            try
            {
                chartPanel.Controls.Clear();
                chartPanel.BackColor = _theme == WorkspaceTheme.Dark
                    ? Color.FromArgb(9, 13, 19)
                    : Color.White;
                // The list is emptied together with the panel, so _chartPanes only ever holds the
                // panes currently on screen. The primary pane goes in first.
                _chartPanes.Clear();

                ChartPaneItem primaryPane = CreatePrimaryChartPane();
                _chartPanes.Add(primaryPane);
                if (_chartLayoutMode == ChartLayoutMode.One)
                {
                    // In single-pane mode the primary host fills the panel directly, and no
                    // SplitContainer is created.
                    chartPanel.Controls.Add(primaryPane.Host);
                    SyncChartPaneBarCounts(_baseBarCount);
                    SetReplaySelectionState(_replaySelectionArmed, _replayCutoffIndex);
                    return;
                }

                // Derived periods step down from the primary period. For example, a primary of
                // "60" gives {"30"} in Two mode and {"30", "15"} in Three mode.
                string[] derivedPeriods = ResolveDerivedChartPeriods(GetPrimaryChartPeriod(), _chartLayoutMode);
                ChartPaneItem secondaryPane = CreateSecondaryChartPane("2", derivedPeriods.Length > 0 ? derivedPeriods[0] : "60");
                _chartPanes.Add(secondaryPane);

                if (_chartLayoutMode == ChartLayoutMode.Two)
                {
                    // Vertical orientation puts the two panels side by side. The minimum sizes
                    // start at 1 and are raised to their real values in
                    // ApplyChartLayoutSplitDistances only once the container has been sized.
                    SplitContainer root = new SplitContainer
                    {
                        Name = "ChartLayoutSplitTwo",
                        Dock = DockStyle.Fill,
                        Orientation = Orientation.Vertical,
                        BorderStyle = BorderStyle.None,
                        IsSplitterFixed = false,
                        SplitterWidth = 6,
                        BackColor = chartPanel.BackColor,
                        Panel1MinSize = 1,
                        Panel2MinSize = 1
                    };
                    root.Panel1.Controls.Add(primaryPane.Host);
                    // Secondary panes are added through Root, so their period/bar header comes
                    // along. The primary pane adds only its Host, because it has no header of its
                    // own.
                    root.Panel2.Controls.Add(secondaryPane.Root);
                    chartPanel.Controls.Add(root);
                    SyncChartPaneBarCounts(_baseBarCount);
                    // BeginInvoke needs a created handle, so the splitter is only positioned when
                    // both handles exist. Deferring the call lets docking and ResumeLayout give
                    // the container its final width first.
                    if (IsHandleCreated && chartPanel.IsHandleCreated)
                    {
                        chartPanel.BeginInvoke((Action)(() =>
                        {
                            ApplyChartLayoutSplitDistances(root, null, null);
                        }));
                    }
                    SetReplaySelectionState(_replaySelectionArmed, _replayCutoffIndex);
                    return;
                }

                // The third pane takes the second derived period, falls back to the first, and
                // uses "5" only if there are none. With a primary of "G" the panes get "240" and
                // "120".
                ChartPaneItem tertiaryPane = CreateSecondaryChartPane(
                    "3",
                    derivedPeriods.Length > 1 ? derivedPeriods[1]
                    : derivedPeriods.Length > 0 ? derivedPeriods[0]
                    : "5");
                _chartPanes.Add(tertiaryPane);

                // The outer split puts the primary chart on the left. The right split is
                // horizontal, so the secondary pane sits above the tertiary one.
                SplitContainer outer = new SplitContainer
                {
                    Name = "ChartLayoutSplitThreeOuter",
                    Dock = DockStyle.Fill,
                    Orientation = Orientation.Vertical,
                    BorderStyle = BorderStyle.None,
                    IsSplitterFixed = false,
                    SplitterWidth = 6,
                    BackColor = chartPanel.BackColor,
                    Panel1MinSize = 1,
                    Panel2MinSize = 1
                };
                SplitContainer right = new SplitContainer
                {
                    Name = "ChartLayoutSplitThreeRight",
                    Dock = DockStyle.Fill,
                    Orientation = Orientation.Horizontal,
                    BorderStyle = BorderStyle.None,
                    IsSplitterFixed = false,
                    SplitterWidth = 6,
                    BackColor = chartPanel.BackColor,
                    Panel1MinSize = 1,
                    Panel2MinSize = 1
                };
                right.Panel1.Controls.Add(secondaryPane.Root);
                right.Panel2.Controls.Add(tertiaryPane.Root);
                outer.Panel1.Controls.Add(primaryPane.Host);
                outer.Panel2.Controls.Add(right);
                chartPanel.Controls.Add(outer);
                SyncChartPaneBarCounts(_baseBarCount);
                if (IsHandleCreated && chartPanel.IsHandleCreated)
                {
                    chartPanel.BeginInvoke((Action)(() =>
                    {
                        // Only the three-pane containers are passed. The null two-pane argument
                        // makes that block skip.
                        ApplyChartLayoutSplitDistances(null, right, outer);
                    }));
                }
                SetReplaySelectionState(_replaySelectionArmed, _replayCutoffIndex);
            }
            finally
            {
                chartPanel.ResumeLayout();
            }
        }

        /// <summary>
        /// Pushes one bar count into every pane's BarInput, clamped to each control's own range.
        /// For example, 60000 against a 0..50000 input becomes 50000, and -5 becomes 0.
        /// _isInitializing is set while values change, so the BarInput ValueChanged handlers do not
        /// each request a chart refresh. The previous flag value is restored rather than cleared,
        /// so a call made during initialization leaves the flag set.
        /// </summary>
        private void SyncChartPaneBarCounts(int barCount)
        {
            if (_chartPanes == null || _chartPanes.Count == 0)
            {
                return;
            }

            int normalized = Math.Max(0, barCount);
            bool previous = _isInitializing;
            _isInitializing = true;
            try
            {
                foreach (ChartPaneItem pane in _chartPanes)
                {
                    // Panes without a BarInput are skipped.
                    if (pane?.BarInput == null)
                    {
                        continue;
                    }

                    int min = (int)pane.BarInput.Minimum;
                    int max = (int)pane.BarInput.Maximum;
                    int clamped = Math.Max(min, Math.Min(max, normalized));
                    // The value is only assigned when it differs, so a pane already at the target
                    // value is left alone.
                    if ((int)pane.BarInput.Value != clamped)
                    {
                        pane.BarInput.Value = clamped;
                    }
                }
            }
            finally
            {
                _isInitializing = previous;
            }
        }

        /// <summary>
        /// Sets splitter positions for any non-null, undisposed container with a nonzero size, and
        /// raises its panel minimums at the same time. When called off the UI thread, the method
        /// re-posts itself with BeginInvoke and returns. It also does nothing on a disposed form or
        /// one without a handle.
        /// </summary>
        private void ApplyChartLayoutSplitDistances(
            SplitContainer twoPaneSplit,
            SplitContainer threePaneRightSplit,
            SplitContainer threePaneOuterSplit)
        {
            if (IsDisposed)
            {
                return;
            }

            if (!IsHandleCreated)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke((Action)(() => ApplyChartLayoutSplitDistances(
                    twoPaneSplit,
                    threePaneRightSplit,
                    threePaneOuterSplit)));
                return;
            }

            if (twoPaneSplit != null && !twoPaneSplit.IsDisposed && twoPaneSplit.Width > 0)
            {
                // Example: at width 1000 with a 6px splitter, maxOne = 1000 - 320 - 6 = 674 and
                // distance = max(320, min(500, 674)) = 500, which centres the splitter. At width
                // 600, maxOne is 274, which is below 320, so the distance is left unchanged.
                twoPaneSplit.Panel1MinSize = 320;
                twoPaneSplit.Panel2MinSize = 320;
                int minOne = Math.Max(320, twoPaneSplit.Panel1MinSize);
                int maxOne = twoPaneSplit.Width - twoPaneSplit.Panel2MinSize - twoPaneSplit.SplitterWidth;
                // The return ends the method. The three-pane arguments are null whenever this
                // block runs from BuildChartLayout, so nothing is skipped in practice.
                if (maxOne < minOne)
                {
                    return;
                }

                int distance = Math.Max(minOne, Math.Min(twoPaneSplit.Width / 2, maxOne));
                twoPaneSplit.SplitterDistance = distance;
            }

            if (threePaneRightSplit != null && !threePaneRightSplit.IsDisposed && threePaneRightSplit.Height > 0)
            {
                threePaneRightSplit.Panel1MinSize = 240;
                threePaneRightSplit.Panel2MinSize = 240;
                // Example: at height 700, maxTopRight = 700 - 240 - 6 = 454 and distance =
                // max(240, min(350, 454)) = 350, half the height.
                int minTopRight = Math.Max(240, threePaneRightSplit.Panel1MinSize);
                int maxTopRight = threePaneRightSplit.Height - threePaneRightSplit.Panel2MinSize - threePaneRightSplit.SplitterWidth;
                // A right split too short for both minimums keeps its distance; the outer split is
                // still set below.
                if (maxTopRight >= minTopRight)
                {
                    int distance = Math.Max(minTopRight, Math.Min(threePaneRightSplit.Height / 2, maxTopRight));
                    threePaneRightSplit.SplitterDistance = distance;
                }
            }

            if (threePaneOuterSplit != null && !threePaneOuterSplit.IsDisposed && threePaneOuterSplit.Width > 0)
            {
                threePaneOuterSplit.Panel1MinSize = 420;
                threePaneOuterSplit.Panel2MinSize = 420;
                // The outer split favours the primary chart with 54% of the width. At width 1600
                // this gives (int)(1600 * 0.54) = 864, under maxOuter = 1600 - 420 - 6 = 1174. At
                // width 800, maxOuter = 374, which is below 420, so the distance is left
                // unchanged.
                int minOuter = Math.Max(420, threePaneOuterSplit.Panel1MinSize);
                int maxOuter = threePaneOuterSplit.Width - threePaneOuterSplit.Panel2MinSize - threePaneOuterSplit.SplitterWidth;
                if (maxOuter < minOuter)
                {
                    return;
                }

                int distance = Math.Max(minOuter, Math.Min((int)(threePaneOuterSplit.Width * 0.54f), maxOuter));
                threePaneOuterSplit.SplitterDistance = distance;
            }
        }

        /// <summary>
        /// Wraps the form's existing _chartHost rather than creating a host. Its period comes from
        /// _cmbChartPeriyot, falling back to "G". Its bar count comes from _numBarCount, falling
        /// back to _baseBarCount.
        /// </summary>
        private ChartPaneItem CreatePrimaryChartPane()
        {
            ChartPaneItem pane = new ChartPaneItem();
            pane.Name = "Pane1";
            pane.IsPrimary = true;
            pane.Host = _chartHost;
            pane.GetPeriyot = () => _cmbChartPeriyot != null && _cmbChartPeriyot.SelectedItem != null
                ? _cmbChartPeriyot.SelectedItem.ToString()
                : "G";
            pane.GetBaseBarCount = () => _numBarCount != null ? (int)_numBarCount.Value : _baseBarCount;

            _chartHost.Dock = DockStyle.Fill;
            _chartHost.Margin = new Padding(0);
            _chartHost.ApplyTheme(_theme);
            // Only the primary host shows the ParaBirimi combo. Secondary hosts hide theirs and
            // receive the selection through HandleChartParaBirimiChanged.
            _chartHost.ShowParaBirimiCombo = true;
            // raiseChanged is false so that building the pane does not raise a currency change.
            _chartHost.SetSelectedParaBirimi(_chartParaBirimi, raiseChanged: false);
            // _chartHost survives every rebuild, so each handler is removed before it is added.
            // This keeps exactly one subscription per handler no matter how often BuildChartLayout
            // runs. Only the primary host reports hover changes.
            _chartHost.ReplayCutoffChanged -= HandleReplayCutoffChanged;
            _chartHost.ReplayCutoffChanged += HandleReplayCutoffChanged;
            _chartHost.HoverIndexChanged -= HandlePrimaryChartHoverChanged;
            _chartHost.HoverIndexChanged += HandlePrimaryChartHoverChanged;
            return pane;
        }

        /// <summary>
        /// Builds a pane with its own period combo and bar input in a 38px header row, above a new
        /// chart host that fills the rest of a two-row table. The name becomes part of the root
        /// control's name, for example "ChartPane_2".
        /// </summary>
        private ChartPaneItem CreateSecondaryChartPane(string name, string defaultPeriod)
        {
            ChartPaneItem pane = new ChartPaneItem();
            pane.Name = name;

            pane.PeriyotCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 62,
                Height = 24,
                FlatStyle = FlatStyle.Flat,
                BackColor = GetInputBackColor(),
                ForeColor = GetForeColorForTheme()
            };
            pane.PeriyotCombo.Items.AddRange(new object[] { "1", "2", "4", "5", "8", "15", "30", "60", "120", "240", "G", "H", "A" });
            // Selects the requested period, falling back to "G", then the first item, if it is not
            // in the list.
            SelectComboValue(pane.PeriyotCombo, defaultPeriod, "G");
            // Changes made while initializing or while SyncChartPanePeriodsFromPrimary is
            // assigning periods are ignored. Only user selections trigger RequestChartRefresh.
            pane.PeriyotCombo.SelectedIndexChanged += (s, e) =>
            {
                if (_isInitializing || _isUpdatingChartPanePeriods)
                {
                    return;
                }

                RequestChartRefresh(true);
            };

            // Minimum and Maximum come before Value in the initializer, so the starting value is
            // checked against 0..50000. The starting value copies the main bar count when
            // _numBarCount exists, otherwise 1000.
            pane.BarInput = new NumericUpDown
            {
                Minimum = 0,
                Maximum = 50000,
                Increment = 100,
                Value = _numBarCount != null ? _numBarCount.Value : 1000,
                Width = 72,
                Height = 24,
                BackColor = GetInputBackColor(),
                ForeColor = GetForeColorForTheme(),
                BorderStyle = BorderStyle.FixedSingle,
                TextAlign = HorizontalAlignment.Right
            };
            // Because this is skipped under _isInitializing, SyncChartPaneBarCounts can set values
            // without a refresh per pane.
            pane.BarInput.ValueChanged += (s, e) =>
            {
                if (_isInitializing)
                {
                    return;
                }

                RequestChartRefresh(true);
            };

            // The header's height of 38 matches the absolute 38px first row of the table below.
            FlowLayoutPanel header = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 38,
                BackColor = GetButtonBackColor(),
                Padding = new Padding(8, 6, 8, 4),
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight
            };
            header.Controls.Add(new Label
            {
                AutoSize = true,
                Text = "Periyot",
                ForeColor = GetMutedTextColor(),
                Margin = new Padding(0, 5, 4, 0)
            });
            header.Controls.Add(pane.PeriyotCombo);
            header.Controls.Add(new Label
            {
                AutoSize = true,
                Text = "Bar",
                ForeColor = GetMutedTextColor(),
                Margin = new Padding(8, 5, 4, 0)
            });
            header.Controls.Add(pane.BarInput);

            // Each secondary host is new, so a plain += is enough for ReplayCutoffChanged. Without
            // it, cutoff changes made in this pane would not reach HandleReplayCutoffChanged.
            pane.Host = new TradeWorkspaceChartHost
            {
                Dock = DockStyle.Fill
            };
            pane.Host.ApplyTheme(_theme);
            pane.Host.LowerPanelHeight = 88;
            pane.Host.ShowParaBirimiCombo = false;
            pane.Host.SetSelectedParaBirimi(_chartParaBirimi, raiseChanged: false);
            pane.Host.ReplayCutoffChanged += HandleReplayCutoffChanged;

            // Row 0 is the fixed-height header and row 1 takes 100% of the remaining height for
            // the chart.
            TableLayoutPanel root = new TableLayoutPanel
            {
                Name = "ChartPane_" + name,
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
                Margin = new Padding(0),
                Padding = new Padding(0, 1, 0, 0),
                BackColor = GetPanelColor()
            };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.Controls.Add(header, 0, 0);
            root.Controls.Add(pane.Host, 0, 1);

            pane.Root = root;
            // The lambdas capture this pane and read the combo and input live on each call. They
            // fall back to "G" and 1000 when the controls are missing.
            pane.GetPeriyot = () => pane.PeriyotCombo != null && pane.PeriyotCombo.SelectedItem != null
                ? pane.PeriyotCombo.SelectedItem.ToString()
                : "G";
            pane.GetBaseBarCount = () => pane.BarInput != null ? (int)pane.BarInput.Value : 1000;
            return pane;
        }

        /// <summary>
        /// Takes the newly selected ParaBirimi from the host that raised the event and pushes it to
        /// every pane. It then refreshes the workspace, and refreshes the indicator info only when
        /// the depth panel is in mode 1, expanded and not paused. Senders that are not chart hosts
        /// are ignored.
        /// </summary>
        private void HandleChartParaBirimiChanged(object sender, EventArgs e)
        {
            TradeWorkspaceChartHost host = sender as TradeWorkspaceChartHost;
            if (host == null)
            {
                return;
            }

            _chartParaBirimi = host.SelectedParaBirimi;
            if (_chartPanes != null)
            {
                foreach (ChartPaneItem pane in _chartPanes)
                {
                    // raiseChanged is false so that updating the other hosts cannot re-enter this
                    // handler.
                    pane?.Host?.SetSelectedParaBirimi(_chartParaBirimi, raiseChanged: false);
                }
            }
            RefreshWorkspace(true, false);
            if (_depthPanelMode == 1 && !_depthPanelCollapsed && !_indicatorInfoAutoRefreshPaused)
            {
                UpdateDepthIndicatorInfoAsync(false);
            }
        }

        /// <summary>
        /// Every path ends by refreshing the symbol panel when it is expanded in mode 2
        /// (commentary) or mode 3 (analysis). The depth indicator info is reloaded only when the
        /// depth panel is in mode 1 and expanded, auto-refresh is not paused, and the hover index
        /// differs from the last one handled.
        /// </summary>
        private void HandlePrimaryChartHoverChanged(object sender, EventArgs e)
        {
            if (_depthPanelMode != 1 || _depthPanelCollapsed)
            {
                if (_symbolPanelMode == 2 && !_symbolPanelCollapsed) UpdateSymbolPanelCommentary();
                else if (_symbolPanelMode == 3 && !_symbolPanelCollapsed) UpdateSymbolPanelAnalysis();
                return;
            }

            if (_indicatorInfoAutoRefreshPaused)
            {
                if (_symbolPanelMode == 2 && !_symbolPanelCollapsed) UpdateSymbolPanelCommentary();
                else if (_symbolPanelMode == 3 && !_symbolPanelCollapsed) UpdateSymbolPanelAnalysis();
                return;
            }

            int? currentHover = _chartHost?.HoverIndex;
            // A repeated index only updates the symbol panel. For example, two events both at
            // index 42 load the indicator info once. When no previous index is stored, this check
            // is skipped, so the first event always loads.
            if (_indicatorInfoLastHoverIndex.HasValue && _indicatorInfoLastHoverIndex == currentHover)
            {
                if (_symbolPanelMode == 2 && !_symbolPanelCollapsed) UpdateSymbolPanelCommentary();
                else if (_symbolPanelMode == 3 && !_symbolPanelCollapsed) UpdateSymbolPanelAnalysis();
                return;
            }

            // The index is recorded before the asynchronous update starts, so events that follow
            // at the same index are recognised as repeats.
            _indicatorInfoLastHoverIndex = currentHover;
            UpdateDepthIndicatorInfoAsync(false);
            if (_symbolPanelMode == 2 && !_symbolPanelCollapsed) UpdateSymbolPanelCommentary();
            else if (_symbolPanelMode == 3 && !_symbolPanelCollapsed) UpdateSymbolPanelAnalysis();
        }

        /// <summary>
        /// Prefers the chart's own period combo, then the general period combo, and finally "G".
        /// </summary>
        private string GetPrimaryChartPeriod()
        {
            if (_cmbChartPeriyot != null && _cmbChartPeriyot.SelectedItem != null)
            {
                return _cmbChartPeriyot.SelectedItem.ToString();
            }
            if (_cmbPeriyot != null && _cmbPeriyot.SelectedItem != null)
            {
                return _cmbPeriyot.SelectedItem.ToString();
            }
            return "G";
        }

        /// <summary>
        /// Matches items case-insensitively, trying in order: the value (or the fallback if the
        /// value is blank), then the fallback, then the first item. For example, "g" selects "G",
        /// and "7" with fallback "G" selects "G". An empty combo is left unchanged.
        /// </summary>
        private static void SelectComboValue(ComboBox combo, string value, string fallback)
        {
            if (combo == null)
            {
                return;
            }

            string selected = string.IsNullOrWhiteSpace(value) ? fallback : value;
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (string.Equals(combo.Items[i]?.ToString(), selected, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }

            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (string.Equals(combo.Items[i]?.ToString(), fallback, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }

            if (combo.Items.Count > 0)
            {
                combo.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Maps the primary period to the periods for the other panes: one entry in Two mode, and
        /// two in any other mode. Each entry is generally the next shorter period. "2" and "1" have
        /// nothing shorter to step down to, so they yield {"1", "4"} and {"2", "4"}. Values not
        /// listed, such as "H" or "A", get the fallback.
        /// </summary>
        private string[] ResolveDerivedChartPeriods(string primaryPeriod, ChartLayoutMode mode)
        {
            // Trimming and upper-casing let inputs such as " g " or null reach the switch as "G"
            // or an empty string.
            string normalized = (primaryPeriod ?? string.Empty).Trim().ToUpperInvariant();
            string[] fallback = mode == ChartLayoutMode.Two
                ? new[] { "60" }
                : new[] { "60", "5" };

            switch (normalized)
            {
                case "G":
                    if (mode == ChartLayoutMode.Two)
                    {
                        return new[] { "240" };
                    }
                    return new[] { "240", "120" };
                case "240":
                    if (mode == ChartLayoutMode.Two)
                    {
                        return new[] { "120" };
                    }
                    return new[] { "120", "60" };
                case "120":
                    if (mode == ChartLayoutMode.Two)
                    {
                        return new[] { "60" };
                    }
                    return new[] { "60", "30" };
                case "60":
                    if (mode == ChartLayoutMode.Two)
                    {
                        return new[] { "30" };
                    }
                    return new[] { "30", "15" };
                case "30":
                    if (mode == ChartLayoutMode.Two)
                    {
                        return new[] { "15" };
                    }
                    return new[] { "15", "8" };
                case "15":
                    if (mode == ChartLayoutMode.Two)
                    {
                        return new[] { "8" };
                    }
                    return new[] { "8", "4" };
                case "8":
                    if (mode == ChartLayoutMode.Two)
                    {
                        return new[] { "4" };
                    }
                    return new[] { "4", "2" };
                case "4":
                    if (mode == ChartLayoutMode.Two)
                    {
                        return new[] { "2" };
                    }
                    return new[] { "2", "1" };
                case "2":
                    if (mode == ChartLayoutMode.Two)
                    {
                        return new[] { "1" };
                    }
                    return new[] { "1", "4" };
                case "1":
                    if (mode == ChartLayoutMode.Two)
                    {
                        return new[] { "2" };
                    }
                    return new[] { "2", "4" };
                default:
                    return fallback;
            }
        }

        /// <summary>
        /// Reassigns the non-primary panes' periods from the primary in _chartPanes order. With a
        /// primary of "240" in Three mode, pane 2 gets "120" and pane 3 gets "60". If there are
        /// more secondary panes than derived periods, the last period is reused.
        /// </summary>
        private void SyncChartPanePeriodsFromPrimary()
        {
            if (_chartLayoutMode == ChartLayoutMode.One || _chartPanes == null || _chartPanes.Count <= 1)
            {
                return;
            }

            string[] derived = ResolveDerivedChartPeriods(GetPrimaryChartPeriod(), _chartLayoutMode);
            if (derived == null || derived.Length == 0)
            {
                return;
            }

            // The flag stops the period combos' SelectedIndexChanged handlers from requesting a
            // refresh for each pane. The finally block clears it even if a selection throws.
            _isUpdatingChartPanePeriods = true;
            try
            {
                int derivedIndex = 0;
                foreach (ChartPaneItem pane in _chartPanes)
                {
                    if (pane == null || pane.IsPrimary || pane.PeriyotCombo == null)
                    {
                        continue;
                    }

                    string selected = derivedIndex < derived.Length ? derived[derivedIndex] : derived[derived.Length - 1];
                    SelectComboValue(pane.PeriyotCombo, selected, "60");
                    derivedIndex++;
                }
            }
            finally
            {
                _isUpdatingChartPanePeriods = false;
            }
        }

        /// <summary>
        /// Shows the layout-mode labels only in fullscreen chart mode and highlights the label for
        /// the current mode. Labels that cannot be found are skipped.
        /// </summary>
        private void RefreshChartLayoutModeButtons()
        {
            if (IsDisposed)
            {
                return;
            }

            ChartLayoutMode[] modes = new[]
            {
                ChartLayoutMode.One,
                ChartLayoutMode.Two,
                ChartLayoutMode.Three
            };
            foreach (ChartLayoutMode mode in modes)
            {
                // The name is built from the enum's integer value and must match the name given to
                // the label when it was built.
                string key = "ChartLayoutMode" + ((int)mode) + "Button";
                Label label = Controls.Find(key, true).FirstOrDefault() as Label;
                if (label == null)
                {
                    continue;
                }

                label.Visible = _isChartFullscreen;
                bool selected = _chartLayoutMode == mode;
                label.BackColor = selected ? GetMarketTabUnderlineColor() : GetButtonBackColor();
                label.ForeColor = selected ? GetStrongTextColor() : GetMutedTextColor();
            }
        }

        /// <summary>
        /// Updates the replay controls. The Replay label switches its text and highlight. The speed
        /// combo, play and step labels are visible only in replay mode, and play and step are
        /// enabled only while bars remain after the cutoff. Any label not found by name is skipped.
        /// </summary>
        private void UpdatePlaybackButtons()
        {
            if (IsDisposed)
            {
                return;
            }

            Label replayLabel = Controls.Find("PlaybackButton_Replay", true).FirstOrDefault() as Label;
            ComboBox speedCombo = Controls.Find("PlaybackSpeedCombo", true).FirstOrDefault() as ComboBox;
            Label playLabel = Controls.Find("PlaybackActionButton_Play", true).FirstOrDefault() as Label;
            Label stepLabel = Controls.Find("PlaybackActionButton_Step", true).FirstOrDefault() as Label;
            if (replayLabel != null)
            {
                bool replaySelected = _chartPlaybackMode == ChartPlaybackMode.Replay;
                replayLabel.BackColor = replaySelected ? GetMarketTabUnderlineColor() : GetButtonBackColor();
                replayLabel.ForeColor = replaySelected ? GetStrongTextColor() : GetMutedTextColor();
                replayLabel.Text = replaySelected ? "Canliya Gec" : "Replay";
            }

            bool replayMode = _chartPlaybackMode == ChartPlaybackMode.Replay;
            bool replayAvailable = replayMode && GetReplayRemainingBarCount() > 0;
            if (speedCombo != null)
            {
                speedCombo.Visible = replayMode;
            }
            if (playLabel != null)
            {
                playLabel.Visible = replayMode;
                playLabel.Enabled = replayAvailable;
                // Play shows the pause glyph "||" only while replay is playing and bars remain.
                // Once bars run out, it reverts to the play glyph even if _replayIsPlaying is
                // still set.
                bool playToggleActive = replayMode && _replayIsPlaying && replayAvailable;
                playLabel.BackColor = replayAvailable
                    ? (playToggleActive ? GetMarketTabUnderlineColor() : GetButtonBackColor())
                    : GetButtonBackColor();
                playLabel.ForeColor = replayAvailable
                    ? (playToggleActive ? GetStrongTextColor() : GetMutedTextColor())
                    : GetMutedTextColor();
                playLabel.Text = playToggleActive ? "||" : "▷";
            }
            if (stepLabel != null)
            {
                stepLabel.Visible = replayMode;
                stepLabel.Enabled = replayAvailable;
                stepLabel.BackColor = replayAvailable ? GetButtonBackColor() : GetButtonBackColor();
                stepLabel.ForeColor = replayAvailable ? GetMutedTextColor() : GetMutedTextColor();
            }
        }

        /// <summary>
        /// Counts the bars after the replay cutoff. For example, maxIndex 999 with cutoff 900 gives
        /// 99. A cutoff of 1200 is clamped to 999 and gives 0, and no cutoff counts as maxIndex,
        /// which also gives 0. A negative maxIndex means there is no data, so the result is 0.
        /// </summary>
        private int GetReplayRemainingBarCount()
        {
            int maxIndex = GetReplayMaxIndex();
            if (maxIndex < 0)
            {
                return 0;
            }

            int cutoff = _replayCutoffIndex.HasValue
                ? Math.Max(0, Math.Min(maxIndex, _replayCutoffIndex.Value))
                : maxIndex;
            return Math.Max(0, maxIndex - cutoff);
        }

        /// <summary>
        /// The label's name is derived from its text, and a click switches the layout to the mode
        /// captured here.
        /// </summary>
        private Control BuildChartLayoutModeButton(string text, ChartLayoutMode mode)
        {
            Label label = new Label
            {
                Name = "ChartLayoutMode" + text + "Button",
                Text = text,
                Width = 24,
                Height = 24,
                Margin = new Padding(6, 2, 0, 0),
                BackColor = GetButtonBackColor(),
                ForeColor = GetMutedTextColor(),
                TextAlign = ContentAlignment.MiddleCenter,
                BorderStyle = BorderStyle.FixedSingle,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI Semibold", 8.8f, FontStyle.Bold)
            };
            label.Click += (s, e) => SetChartLayoutMode(mode);
            return label;
        }

        /// <summary>
        /// The button toggles: a click switches Live to Replay or Replay to Live, whatever the
        /// text. UpdatePlaybackButtons finds it as "PlaybackButton_Replay" when built with the text
        /// "Replay".
        /// </summary>
        private Control BuildPlaybackButton(string text, ChartPlaybackMode mode)
        {
            Label label = new Label
            {
                Name = "PlaybackButton_" + text,
                Text = text,
                AutoSize = true,
                Height = 24,
                Margin = new Padding(6, 2, 0, 0),
                Padding = new Padding(8, 3, 8, 3),
                BackColor = GetButtonBackColor(),
                ForeColor = GetMutedTextColor(),
                TextAlign = ContentAlignment.MiddleCenter,
                BorderStyle = BorderStyle.FixedSingle,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI Semibold", 8.2f, FontStyle.Bold)
            };
            label.Click += (s, e) => SetPlaybackMode(
                _chartPlaybackMode == ChartPlaybackMode.Replay
                    ? ChartPlaybackMode.Live
                    : ChartPlaybackMode.Replay);
            return label;
        }

        /// <summary>
        /// The name keeps the raw text, such as "PlaybackActionButton_Play", while the displayed
        /// text becomes a glyph. "Play" toggles playback and "Step" advances one bar. Any other
        /// text gets no click handler.
        /// </summary>
        private Control BuildPlaybackActionButton(string text)
        {
            Label label = new Label
            {
                Name = "PlaybackActionButton_" + text,
                Text = string.Equals(text, "Play", StringComparison.OrdinalIgnoreCase) ? "▷"
                    : string.Equals(text, "Step", StringComparison.OrdinalIgnoreCase) ? "▷|"
                    : text,
                AutoSize = true,
                Height = 24,
                Margin = new Padding(6, 2, 0, 0),
                Padding = new Padding(8, 3, 8, 3),
                BackColor = GetButtonBackColor(),
                ForeColor = GetMutedTextColor(),
                TextAlign = ContentAlignment.MiddleCenter,
                BorderStyle = BorderStyle.FixedSingle,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI Semibold", 8.2f, FontStyle.Bold)
            };

            if (string.Equals(text, "Play", StringComparison.OrdinalIgnoreCase))
            {
                label.Click += (s, e) => ToggleReplayPlayback();
            }
            else if (string.Equals(text, "Step", StringComparison.OrdinalIgnoreCase))
            {
                label.Click += (s, e) => AdvanceReplay(1);
            }

            return label;
        }

        /// <summary>
        /// The speed combo starts hidden and is shown in replay mode by UpdatePlaybackButtons. A
        /// user selection is stored in _replaySpeedPreset and applied immediately.
        /// </summary>
        private Control BuildPlaybackSpeedCombo()
        {
            ComboBox combo = new ComboBox
            {
                Name = "PlaybackSpeedCombo",
                Width = 64,
                Height = 24,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(6, 2, 0, 0),
                BackColor = GetInputBackColor(),
                ForeColor = GetForeColorForTheme(),
                FlatStyle = FlatStyle.Flat
            };
            combo.Items.AddRange(new object[] { "1x", "2x", "3x", "1s", "3s", "5s" });
            // The stored preset is selected before the handler is attached, so this initial
            // selection does not call ApplyReplaySpeedPreset.
            combo.SelectedItem = _replaySpeedPreset;
            combo.Visible = false;
            combo.SelectedIndexChanged += (s, e) =>
            {
                if (combo.SelectedItem == null)
                {
                    return;
                }

                _replaySpeedPreset = combo.SelectedItem.ToString();
                ApplyReplaySpeedPreset();
            };
            _toolTip.SetToolTip(combo, "Replay hiz");
            return combo;
        }

        /// <summary>
        /// Builds a fixed 220x30 chip with three columns: an eye label that toggles the layer, a
        /// gear label that opens its settings, and the layer name filling the rest. Control names
        /// use the key from GetLayerControlKey, while the click handlers pass the original
        /// layerName.
        /// </summary>
        private Control BuildLayerChip(string layerName)
        {
            string layerKey = GetLayerControlKey(layerName);
            TableLayoutPanel chip = new TableLayoutPanel
            {
                Name = "LayerChip_" + layerKey,
                AutoSize = false,
                Width = 220,
                Height = 30,
                ColumnCount = 3,
                RowCount = 1,
                Margin = new Padding(0, 0, 8, 0),
                Padding = new Padding(8, 4, 8, 4),
                BackColor = GetPanelColor(),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.AutoSize),
                    new ColumnStyle(SizeType.AutoSize),
                    new ColumnStyle(SizeType.Percent, 100f)
                }
            };
            Label eye = new Label
            {
                Name = "LayerEye_" + layerKey,
                AutoSize = true,
                Text = "◉",
                Margin = new Padding(0, 2, 8, 0),
                ForeColor = Color.FromArgb(228, 232, 236),
                Font = new Font("Segoe UI Symbol", 10.5f, FontStyle.Regular),
                Cursor = Cursors.Hand
            };
            eye.Click += (s, e) => ToggleLayer(layerName);
            chip.Controls.Add(eye, 0, 0);
            Label gear = new Label
            {
                Name = "LayerGear_" + layerKey,
                AutoSize = true,
                Text = "⚙",
                Margin = new Padding(0, 2, 0, 0),
                ForeColor = Color.FromArgb(148, 163, 184),
                Font = new Font("Segoe UI Symbol", 10f, FontStyle.Regular),
                Cursor = Cursors.Hand
            };
            gear.Click += (s, e) => ShowLayerSettings(layerName);
            chip.Controls.Add(gear, 1, 0);
            chip.Controls.Add(new Label
            {
                AutoSize = true,
                Text = layerName,
                Margin = new Padding(10, 3, 0, 0),
                ForeColor = Color.FromArgb(228, 232, 236),
                Font = new Font("Segoe UI Semibold", 10f, FontStyle.Regular)
            }, 2, 0);
            return chip;
        }
    }
}
