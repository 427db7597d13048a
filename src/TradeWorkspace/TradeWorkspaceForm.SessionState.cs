/*
 * Saves and restores the workspace's UI settings, and builds the header and the split layout of
 * the form. BuildWorkspaceUiState reads the current controls into a TradeWorkspaceUiState.
 * SaveWorkspaceUiState hands that state to TradeWorkspaceUiStateStore, but not while the form is
 * initializing or restoring. ApplyMode3SelectionState pushes a saved state back into the mode-3
 * checkboxes, scan-mode radios and tolerance up-downs. Saving and restoring must agree on the same
 * criterion keys and checkbox Tag/Text values, or restored selections silently drop. BuildHeader,
 * BuildWorkspace and BuildLeftPanel build the controls, and ApplyInitialSplitterLayout sizes the
 * two splitters afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm
    {
        private void ApplyMode3SelectionState(TradeWorkspaceUiState state)
        {
            // A null state leaves every control untouched. A non-null state with empty lists or
            // criteria still clears the related checkboxes, because the helpers below uncheck
            // first.
            if (state == null)
                return;

            ApplyCheckBoxSelectionState(_mode3MarketCheckBoxes, state.Mode3Markets);
            ApplyCheckBoxSelectionState(_mode3PeriodCheckBoxes, state.Mode3Periods);
            ApplyMode3CriteriaState(state.Mode3Criteria);

            // Only one flag is stored for the scan mode: the AND radio takes it and the OR radio
            // takes its inverse. If the flag is null, both radios keep their current state.
            if (_mode3ScanModeAndRadioButton != null && state.Mode3ScanModeAnd.HasValue)
                _mode3ScanModeAndRadioButton.Checked = state.Mode3ScanModeAnd.Value;

            if (_mode3ScanModeOrRadioButton != null && state.Mode3ScanModeAnd.HasValue)
                _mode3ScanModeOrRadioButton.Checked = !state.Mode3ScanModeAnd.Value;

            // The saved tolerance is clamped to the up-down's range, because NumericUpDown.Value
            // throws on a value outside Minimum..Maximum. For example, with a range of 0..10, a
            // saved 12.5 becomes 10.
            if (state.Mode3ValueTolerance.HasValue && _mode3ValueToleranceUpDown != null)
                _mode3ValueToleranceUpDown.Value = Math.Max(
                    _mode3ValueToleranceUpDown.Minimum,
                    Math.Min(_mode3ValueToleranceUpDown.Maximum, state.Mode3ValueTolerance.Value));

            if (state.Mode3DistanceTolerance.HasValue && _mode3DistanceToleranceUpDown != null)
                _mode3DistanceToleranceUpDown.Value = Math.Max(
                    _mode3DistanceToleranceUpDown.Minimum,
                    Math.Min(_mode3DistanceToleranceUpDown.Maximum, state.Mode3DistanceTolerance.Value));

            // Runs last, so the dropdown summary reflects the checkbox states set above.
            RefreshMode3SelectionDropdownState();
        }

        /// <summary>
        /// Unchecks every box, then checks only those whose Tag (or Text when Tag is null) matches
        /// a saved value. Saved values the form has no box for are ignored.
        /// </summary>
        private void ApplyCheckBoxSelectionState(CheckBox[] checkBoxes, List<string> selectedValues)
        {
            if (checkBoxes == null || checkBoxes.Length == 0)
                return;

            foreach (var checkBox in checkBoxes)
            {
                if (checkBox != null)
                    checkBox.Checked = false;
            }

            if (selectedValues == null || selectedValues.Count == 0)
                return;

            // Blank entries are dropped and the rest trimmed, and matching ignores case. A saved "
            // bist " therefore checks a box tagged "BIST". BuildWorkspaceUiState trims the same
            // Tag ?? Text value when saving, so the two sides round-trip.
            var selectedSet = new HashSet<string>(
                selectedValues.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()),
                StringComparer.OrdinalIgnoreCase);

            foreach (var checkBox in checkBoxes)
            {
                if (checkBox == null)
                    continue;

                var value = Convert.ToString(checkBox.Tag ?? checkBox.Text);
                if (string.IsNullOrWhiteSpace(value))
                    continue;

                checkBox.Checked = selectedSet.Contains(value.Trim());
            }
        }

        /// <summary>
        /// Picks the first item whose string form equals the text, ignoring case. If nothing
        /// matches and nothing is selected yet, it falls back to the first item. An existing
        /// selection is kept when the text is blank or unmatched.
        /// </summary>
        private static void SelectComboItemByText(ComboBox comboBox, string text)
        {
            if (comboBox == null || comboBox.Items.Count == 0)
                return;

            if (!string.IsNullOrWhiteSpace(text))
            {
                foreach (var item in comboBox.Items)
                {
                    if (string.Equals(Convert.ToString(item), text, StringComparison.OrdinalIgnoreCase))
                    {
                        comboBox.SelectedItem = item;
                        return;
                    }
                }
            }

            if (comboBox.SelectedItem == null)
                comboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Every criterion box is cleared before any saved value is applied. A criterion missing
        /// from the saved dictionary therefore ends up unchecked rather than keeping its previous
        /// state.
        /// </summary>
        private void ApplyMode3CriteriaState(Dictionary<string, bool> values)
        {
            SetAllCheckBoxes(_mode3FormasyonCriterionCheckBoxes, false);
            SetAllCheckBoxes(_mode3FormasyonTrendCriterionCheckBoxes, false);
            SetAllCheckBoxes(_mode3FormasyonFiboCriterionCheckBoxes, false);
            SetAllCheckBoxes(_mode3FtrendCriterionCheckBoxes, false);
            SetAllCheckBoxes(_mode3PivotCriterionCheckBoxes, false);
            SetAllTrendYonCheckBoxes(false);

            if (values == null || values.Count == 0)
                return;

            // All groups receive the same combined dictionary. Each group picks out only the keys
            // it owns, so entries for other groups are skipped.
            ApplyCheckBoxDictionaryState(_mode3FormasyonCriterionCheckBoxes, values);
            ApplyCheckBoxDictionaryState(_mode3FormasyonTrendCriterionCheckBoxes, values);
            ApplyCheckBoxDictionaryState(_mode3FormasyonFiboCriterionCheckBoxes, values);
            ApplyCheckBoxDictionaryState(_mode3FtrendCriterionCheckBoxes, values);
            ApplyCheckBoxDictionaryState(_mode3PivotCriterionCheckBoxes, values);
            // The trend-direction boxes are separate fields rather than a keyed dictionary, so
            // they are matched against fixed key strings.
            ApplyMode3TrendYonExtraCriteria(values);
        }

        private static void SetAllCheckBoxes(Dictionary<string, CheckBox> checkBoxes, bool value)
        {
            if (checkBoxes == null || checkBoxes.Count == 0)
                return;

            foreach (var checkBox in checkBoxes.Values)
            {
                if (checkBox != null)
                    checkBox.Checked = value;
            }
        }

        /// <summary>
        /// Covers the five trend-direction fields. Each one is null-checked, so a box that was
        /// never created is skipped.
        /// </summary>
        private void SetAllTrendYonCheckBoxes(bool value)
        {
            if (_mode3TrendYonCizgiCheckBox != null)
                _mode3TrendYonCizgiCheckBox.Checked = value;

            if (_mode3TrendYonHistogramCheckBox != null)
                _mode3TrendYonHistogramCheckBox.Checked = value;

            if (_mode3TrendYonYonuCheckBox != null)
                _mode3TrendYonYonuCheckBox.Checked = value;

            if (_mode3TrendYonSayacCheckBox != null)
                _mode3TrendYonSayacCheckBox.Checked = value;

            if (_mode3TrendYonModelCheckBox != null)
                _mode3TrendYonModelCheckBox.Checked = value;
        }

        /// <summary>
        /// These key strings must stay identical to those in GetMode3TrendYonCheckboxPairs. Saving
        /// writes these keys, and restoring looks them up by exact text through the dictionary's
        /// comparer.
        /// </summary>
        private void ApplyMode3TrendYonExtraCriteria(Dictionary<string, bool> values)
        {
            ApplyNamedCheckBoxState(_mode3TrendYonCizgiCheckBox, "TrendYön_Çizgi Değeri", values);
            ApplyNamedCheckBoxState(_mode3TrendYonHistogramCheckBox, "TrendYön_Histogram Değeri", values);
            ApplyNamedCheckBoxState(_mode3TrendYonYonuCheckBox, "TrendYön_Yönü", values);
            ApplyNamedCheckBoxState(_mode3TrendYonSayacCheckBox, "TrendYön_Yön BarSayisi", values);
            ApplyNamedCheckBoxState(_mode3TrendYonModelCheckBox, "TrendYön_Model", values);
        }

        /// <summary>
        /// Lookup uses the checkboxes dictionary's own key comparer. A saved key with different
        /// spelling or case is therefore ignored, unless that dictionary was built
        /// case-insensitive.
        /// </summary>
        private static void ApplyCheckBoxDictionaryState(Dictionary<string, CheckBox> checkBoxes, Dictionary<string, bool> values)
        {
            if (checkBoxes == null || checkBoxes.Count == 0)
                return;

            foreach (var checkBox in checkBoxes.Values)
            {
                if (checkBox != null)
                    checkBox.Checked = false;
            }

            if (values == null || values.Count == 0)
                return;

            foreach (var pair in values)
            {
                // Saved entries can uncheck a box as well as check it, since the stored bool is
                // copied as is.
                if (checkBoxes.TryGetValue(pair.Key, out var checkBox) && checkBox != null)
                    checkBox.Checked = pair.Value;
            }
        }

        /// <summary>
        /// When the key is absent the box is left as it is. In ApplyMode3CriteriaState it has
        /// already been cleared to false by that point.
        /// </summary>
        private void ApplyNamedCheckBoxState(CheckBox checkBox, string key, Dictionary<string, bool> values)
        {
            if (checkBox == null || values == null || string.IsNullOrWhiteSpace(key))
                return;

            if (values.TryGetValue(key, out var value))
                checkBox.Checked = value;
        }

        /// <summary>
        /// Captures the current UI into a fresh state object. Missing controls become empty strings
        /// or nulls, and a null nullable setting tells ApplyMode3SelectionState to skip that
        /// control on restore.
        /// </summary>
        private TradeWorkspaceUiState BuildWorkspaceUiState()
        {
            // The theme is stored as the text "Light" or "Dark". Live data counts as enabled only
            // while the refresh timer exists and is running. BarCount casts the up-down's decimal
            // to int, which drops any fraction, so 120.7 would be saved as 120.
            var state = new TradeWorkspaceUiState
            {
                Theme = _theme == WorkspaceTheme.Light ? "Light" : "Dark",
                LiveDataEnabled = _refreshTimer != null && _refreshTimer.Enabled,
                Market = _market,
                BrowserMarket = _browserMarket,
                Symbol = _txtSymbol?.Text ?? string.Empty,
                Periyot = _cmbPeriyot?.SelectedItem?.ToString() ?? string.Empty,
                ChartPeriyot = _cmbChartPeriyot?.SelectedItem?.ToString() ?? string.Empty,
                BarCount = _numBarCount == null ? (int?)null : (int)_numBarCount.Value,
                SymbolPanelMode = _symbolPanelMode,
                DepthPanelMode = _depthPanelMode,
                ChartLayoutMode = (int)_chartLayoutMode,
                PlaybackMode = _chartPlaybackMode == ChartPlaybackMode.Replay ? "Replay" : "Live",
                ReplayPlaying = _replayIsPlaying,
                Mode3ScanModeAnd = _mode3ScanModeAndRadioButton?.Checked,
                Mode3ValueTolerance = _mode3ValueToleranceUpDown?.Value,
                Mode3DistanceTolerance = _mode3DistanceToleranceUpDown?.Value
            };

            // Layers with blank names are skipped. If two layers share a name, the later layer's
            // visibility overwrites the earlier one in the dictionary.
            foreach (var layer in _layers ?? Enumerable.Empty<WorkspaceLayerItem>())
            {
                if (layer != null && !string.IsNullOrWhiteSpace(layer.Name))
                    state.LayerVisibility[layer.Name] = layer.Visible;
            }

            // Only checked boxes are recorded, so restoring treats every unlisted market as
            // unchecked.
            foreach (var checkBox in _mode3MarketCheckBoxes ?? Array.Empty<CheckBox>())
            {
                if (checkBox != null && checkBox.Checked)
                {
                    var value = Convert.ToString(checkBox.Tag ?? checkBox.Text);
                    if (!string.IsNullOrWhiteSpace(value))
                        state.Mode3Markets.Add(value.Trim());
                }
            }

            foreach (var checkBox in _mode3PeriodCheckBoxes ?? Array.Empty<CheckBox>())
            {
                if (checkBox != null && checkBox.Checked)
                {
                    var value = Convert.ToString(checkBox.Tag ?? checkBox.Text);
                    if (!string.IsNullOrWhiteSpace(value))
                        state.Mode3Periods.Add(value.Trim());
                }
            }

            // Written through the indexer in enumeration order. If two groups share a key, the
            // later group's value is the one saved, and on restore both boxes receive that value.
            foreach (var pair in GetMode3CriteriaCheckboxPairs())
                state.Mode3Criteria[pair.Key] = pair.Value.Checked;

            return state;
        }

        /// <summary>
        /// Lazy iterator: the trend-direction pairs come first, then each criterion dictionary in a
        /// fixed order. That order decides which value wins when keys collide.
        /// </summary>
        private IEnumerable<KeyValuePair<string, CheckBox>> GetMode3CriteriaCheckboxPairs()
        {
            foreach (var pair in GetMode3TrendYonCheckboxPairs())
                yield return pair;

            foreach (var pair in _mode3FormasyonCriterionCheckBoxes)
                yield return pair;

            foreach (var pair in _mode3FormasyonTrendCriterionCheckBoxes)
                yield return pair;

            foreach (var pair in _mode3FormasyonFiboCriterionCheckBoxes)
                yield return pair;

            foreach (var pair in _mode3FtrendCriterionCheckBoxes)
                yield return pair;

            foreach (var pair in _mode3PivotCriterionCheckBoxes)
                yield return pair;
        }

        /// <summary>
        /// Null fields yield nothing, so criteria for boxes that were never built are left out of
        /// the saved state.
        /// </summary>
        private IEnumerable<KeyValuePair<string, CheckBox>> GetMode3TrendYonCheckboxPairs()
        {
            if (_mode3TrendYonCizgiCheckBox != null)
                yield return new KeyValuePair<string, CheckBox>("TrendYön_Çizgi Değeri", _mode3TrendYonCizgiCheckBox);

            if (_mode3TrendYonHistogramCheckBox != null)
                yield return new KeyValuePair<string, CheckBox>("TrendYön_Histogram Değeri", _mode3TrendYonHistogramCheckBox);

            if (_mode3TrendYonYonuCheckBox != null)
                yield return new KeyValuePair<string, CheckBox>("TrendYön_Yönü", _mode3TrendYonYonuCheckBox);

            if (_mode3TrendYonSayacCheckBox != null)
                yield return new KeyValuePair<string, CheckBox>("TrendYön_Yön BarSayisi", _mode3TrendYonSayacCheckBox);

            if (_mode3TrendYonModelCheckBox != null)
                yield return new KeyValuePair<string, CheckBox>("TrendYön_Model", _mode3TrendYonModelCheckBox);
        }

        /// <summary>
        /// Skipped during initialization and restore. Otherwise, control events fired while values
        /// are being applied would save a half-restored state over the stored one.
        /// </summary>
        private void SaveWorkspaceUiState()
        {
            if (_isInitializing || _isRestoringWorkspaceState)
                return;

            // Any exception from building or storing the state is caught and dropped, so a failed
            // save never stops the UI.
            try
            {
                TradeWorkspaceUiStateStore.Save(BuildWorkspaceUiState());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets the splitter distances once, for panels that are not collapsed.
        /// </summary>
        private void ApplyInitialSplitterLayout()
        {
            if (_workspaceSplitMain != null && !_workspaceSplitMain.Panel1Collapsed)
            {
                // maxPanel1 is never below 300, so the clamped distance always resolves to 300
                // pixels.
                var desiredPanel1Width = 300;
                var maxPanel1 = Math.Max(
                    desiredPanel1Width,
                    _workspaceSplitMain.Width - 200);

                _workspaceSplitMain.SplitterDistance = Math.Max(
                    desiredPanel1Width,
                    Math.Min(desiredPanel1Width, maxPanel1));
            }

            if (_workspaceCenterRight != null && !_workspaceCenterRight.Panel1Collapsed)
            {
                // The result is the smaller of the two bounds, with a floor of 400. At a width of
                // 1000, max is 650 and preferred is 820, giving 650. At a width of 600, max is 400
                // and preferred is 420, giving 400.
                var maxDistance = Math.Max(
                    400,
                    _workspaceCenterRight.Width - 350);
                var preferredDistance = Math.Max(
                    400,
                    _workspaceCenterRight.Width - 180);

                _workspaceCenterRight.SplitterDistance = Math.Min(
                    maxDistance,
                    preferredDistance);
            }
        }


        /// <summary>
        /// Builds a two-column header. Column 0 stretches and holds the quote row. Column 1
        /// auto-sizes and holds the symbol box, the period combo and the toggles.
        /// </summary>
        private Control BuildHeader(string symbol, string periyot)
        {
            var header = new TableLayoutPanel
            {
                Name = "HeaderPanel",
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                Padding = new Padding(14, 8, 14, 8),
                BackColor = Color.FromArgb(15, 20, 28)
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            var quoteRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                Padding = new Padding(0, 2, 0, 0)
            };
            quoteRow.Controls.Add(new Label
            {
                Name = "HeaderLabel",
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 29F, FontStyle.Bold),
                ForeColor = Color.FromArgb(240, 244, 248),
                Margin = new Padding(0, 0, 22, 0),
                Text = GetDisplayHeaderSymbol(symbol)
            });
            // The last-price label and the metric values start as "-" until quote data fills them.
            quoteRow.Controls.Add(new Label
            {
                Name = "HeaderLastLabel",
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 29F, FontStyle.Bold),
                ForeColor = Color.FromArgb(255, 82, 111),
                Margin = new Padding(0, 0, 26, 0),
                Text = "-"
            });
            quoteRow.Controls.Add(
                BuildHeaderMetricPanel("GÜN %", "HeaderPctValueLabel", "-", 68));
            quoteRow.Controls.Add(
                BuildHeaderMetricPanel("AÇILIŞ", "HeaderOpenValueLabel", "-", 104));
            quoteRow.Controls.Add(
                BuildHeaderMetricPanel("YÜKSEK", "HeaderHighValueLabel", "-", 104));
            quoteRow.Controls.Add(
                BuildHeaderMetricPanel("DÜŞÜK", "HeaderLowValueLabel", "-", 104));
            quoteRow.Controls.Add(
                BuildHeaderMetricPanel("HACİM", "HeaderVolumeValueLabel", "-", 104));
            header.Controls.Add(quoteRow, 0, 0);

            var symbolGroup = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            var symbolText = new TextBox
            {
                Name = "SymbolText",
                Width = 180,
                Margin = new Padding(0, 8, 8, 0),
                BackColor = Color.FromArgb(20, 27, 36),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Text = symbol ?? string.Empty
            };
            symbolGroup.Controls.Add(symbolText);

            var periyotCombo = new ComboBox
            {
                Name = "PeriyotCombo",
                Width = 74,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(0, 8, 8, 0),
                BackColor = Color.FromArgb(20, 27, 36),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            // Fixed period choices. DropDownList allows picking only one of these, with no free
            // typing.
            periyotCombo.Items.AddRange(new object[] { "1", "2", "4", "5", "8", "15", "30", "60", "120", "240", "G", "H", "A" });
            symbolGroup.Controls.Add(periyotCombo);

            var toggleRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };


            // Both toggle handlers return early while the form is initializing. Setting their
            // starting values during build or restore then does not switch the theme or the
            // refresh timer.
            _themeToggle = BuildHeaderToggleSwitch(
                "Açık/Koyu Tema",
                false,
                (s, e) =>
                {
                    if (_isInitializing)
                        return;

                    // A checked switch means the light theme. Any other sender or state falls back
                    // to dark.
                    _theme = (s as WorkspaceToggleSwitchButton)?.Checked == true
                        ? WorkspaceTheme.Light
                        : WorkspaceTheme.Dark;

                    ApplyTheme();
                });

            _themeToggle.Name = "ThemeToggle";

            toggleRow.Controls.Add(_themeToggle);

            _btnAuto = BuildHeaderToggleSwitch(
                "Canlı Veri",
                true,
                (s, e) =>
                {
                    if (_isInitializing)
                        return;

                    ToggleAutoRefresh();
                });
            _btnAuto.Name = "AutoButton";
            toggleRow.Controls.Add(_btnAuto);

            symbolGroup.Controls.Add(toggleRow);
            header.Controls.Add(symbolGroup, 1, 0);

            return header;
        }

        /// <summary>
        /// Nests two splitters into three panes. The left panel sits in the outer Panel1, and the
        /// outer Panel2 holds an inner split of the center and right panels.
        /// ApplyInitialSplitterLayout sets the distances later.
        /// </summary>
        private Control BuildWorkspace()
        {
            var splitMain = new SplitContainer
            {
                Name = "WorkspaceSplitMain",
                Dock = DockStyle.Fill,
                BackColor = BackColor,
                BorderStyle = BorderStyle.FixedSingle,
                Panel1 =
                {
                    Controls = { BuildLeftPanel() }
                }
            };

            var centerRight = new SplitContainer
            {
                Name = "WorkspaceCenterRight",
                Dock = DockStyle.Fill,
                BackColor = BackColor,
                BorderStyle = BorderStyle.FixedSingle
            };
            centerRight.Panel1.Controls.Add(BuildCenterPanel());
            centerRight.Panel2.Controls.Add(BuildRightPanel());

            splitMain.Panel2.Controls.Add(centerRight);
            return splitMain;
        }

        private Control BuildLeftPanel()
        {
            // Three rows: a fixed 30-pixel toolbar, a content row that takes the remaining height,
            // and a 1-pixel row holding the indicator list.
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 3,
                ColumnCount = 1,
                BackColor = GetButtonBackColor(),
                Padding = new Padding(Mode2PerformanceVisibleRowCount)
            };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 1));
            // The panel is stored before its children are built, so builder code called below can
            // use it.
            _depthPanelRoot = panel;
            panel.Controls.Add(BuildDepthPanelToolbar(), 0, 0);
            // Modes 3 and 2 share the content row: both hosts fill one panel, so the shown one
            // takes the whole row.
            var contentHost = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };
            contentHost.Controls.Add(BuildDepthContentHost());
            contentHost.Controls.Add(BuildMode3SimilarityHost());
            panel.Controls.Add(contentHost, 0, 1);


            // The indicator list starts hidden. Auto-refresh is paused while the pointer is over
            // it, the wheel scrolls it or it has focus, and it resumes on leave or focus loss, so
            // rows do not change while being read.
            _indicatorInfoList = BuildTwoColumnList("IndicatorInfoList");
            _indicatorInfoList.Visible = false;
            _indicatorInfoList.Dock = DockStyle.Fill;
            _indicatorInfoList.MouseEnter += (_, __) => PauseDepthIndicatorAutoRefresh(true);
            _indicatorInfoList.MouseWheel += (_, __) => PauseDepthIndicatorAutoRefresh(true);
            _indicatorInfoList.GotFocus += (_, __) => PauseDepthIndicatorAutoRefresh(true);
            _indicatorInfoList.MouseLeave += (_, __) => PauseDepthIndicatorAutoRefresh(false);
            _indicatorInfoList.LostFocus += (_, __) => PauseDepthIndicatorAutoRefresh(false);
            panel.Controls.Add(_indicatorInfoList, 0, 2);
            // Runs after every child exists, so the mode state can show or hide the toolbar, the
            // content hosts and the indicator list together.
            ApplyDepthPanelModeState();
            return panel;
        }
    }
}
