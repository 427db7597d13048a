/*
 * Builds the trade workspace form's themed controls, recolors the whole form when the dark/light
 * theme changes, loads the symbol list for the current market and builds the market tab strip.
 * ApplyTheme is the central pass. It sets the form colors, walks the full control tree through
 * ApplyThemeToControl, then overrides named controls and sub-views the generic walk colors
 * wrongly, and finally clears render caches so cached panels redraw. Every color comes from the
 * Get*Color helpers, which read the shared _theme field, so _theme must hold the new value before
 * ApplyTheme runs. Market choice flows from a tab click through _browserMarket and SetActiveMarket
 * into ReloadSymbols and RefreshMarketTabs, and SaveWorkspaceUiState persists the result.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm : Form
    {
        /// <summary>
        /// Returns a read-only Label styled like a dark input box, with horizontal padding taken
        /// from Mode2PerformanceVisibleRowCount. Its background is fixed here. The Label branch of
        /// ApplyThemeToControl changes only its ForeColor, because it sets BackColor only for the
        /// two depth total labels.
        /// </summary>
        private static Control BuildInputLike(string text)
        {
            return new Label
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(4),
                Padding = new Padding(Mode2PerformanceVisibleRowCount, 8, Mode2PerformanceVisibleRowCount, 8),
                BackColor = Color.FromArgb(11, 15, 20),
                ForeColor = Color.FromArgb(148, 163, 184),
                Text = text
            };
        }

        /// <summary>
        /// Bold white caption that fills its cell. The next ApplyThemeToControl pass replaces the
        /// white with the theme foreground, or with the strong text color when the text is one of
        /// that method's three captions.
        /// </summary>
        private static Label BuildSmallLabel(string text)
        {
            return new Label
            {
                Dock = DockStyle.Fill,
                Text = text,
                Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold),
                ForeColor = Color.White
            };
        }

        /// <summary>
        /// Auto-sized badge panel holding one bold label in the given colors. If the chip is in the
        /// form's control tree, the Panel and Label branches of ApplyThemeToControl overwrite both
        /// colors on the next theme pass.
        /// </summary>
        private static Panel BuildHeaderChip(string text, Color back, Color fore)
        {
            return new Panel
            {
                AutoSize = true,
                BackColor = back,
                Margin = new Padding(0, Mode2PerformanceVisibleRowCount, 8, 0),
                Padding = new Padding(8, 4, 8, 4),
                Controls =
                {
                    new Label
                    {
                        AutoSize = true,
                        Text = text,
                        ForeColor = fore,
                        Font = new Font("Segoe UI", 8.5F, FontStyle.Bold)
                    }
                }
            };
        }

        /// <summary>
        /// Header metric block with a value label named valueName and a title label named valueName
        /// + "Title". ApplyHeaderTheme finds them by exactly these names, for example
        /// "HeaderOpenValueLabel" and "HeaderOpenValueLabelTitle". The Fill label is added first,
        /// so it sits at the front of the z-order and is docked last, taking the space below the
        /// 24-pixel top title.
        /// </summary>
        private static Panel BuildHeaderMetricPanel(string title, string valueName, string valueText, int width)
        {
            return new Panel
            {
                Width = width,
                Height = 56,
                Margin = new Padding(0, 4, 20, 0),
                Padding = new Padding(0),
                Controls =
                {
                    new Label
                    {
                        Name = valueName,
                        Dock = DockStyle.Fill,
                        Text = valueText,
                        Font = new Font("Segoe UI", 10.8F, FontStyle.Regular),
                        ForeColor = Color.White
                    },
                    new Label
                    {
                        Name = valueName + "Title",
                        Dock = DockStyle.Top,
                        Height = 24,
                        Text = title,
                        Font = new Font("Segoe UI Semibold", 8.8F, FontStyle.Bold),
                        ForeColor = Color.FromArgb(148, 163, 184)
                    }
                }
            };
        }

        /// <summary>
        /// Flat action button whose starting colors equal the dark-theme button and border colors.
        /// ApplyThemeToControl later replaces them with the current theme's values. A null handler
        /// leaves the button with no Click subscription.
        /// </summary>
        private Button BuildActionButton(string text, EventHandler handler, int width)
        {
            var button = new Button
            {
                Text = text,
                Width = width,
                Height = 32,
                Margin = new Padding(0, 8, 8, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(28, 37, 49),
                ForeColor = Color.FromArgb(238, 242, 247)
            };
            // FlatAppearance.BorderColor only takes effect because FlatStyle is Flat.
            button.FlatAppearance.BorderColor = Color.FromArgb(51, 65, 85);
            if (handler != null)
            {
                button.Click += handler;
            }
            return button;
        }

        /// <summary>
        /// Creates a header toggle colored from the current theme. The caption text alone picks
        /// between the theme-switch styling and the generic on/off styling.
        /// </summary>
        private WorkspaceToggleSwitchButton BuildHeaderToggleSwitch(string caption, bool checkedState, EventHandler handler)
        {
            var toggle = new WorkspaceToggleSwitchButton
            {
                Caption = caption,
                Checked = checkedState,
                Width = 180,
                Height = 36,
                Margin = new Padding(0, 4, 0, 0),
                Font = new Font("Segoe UI", 8.8F, FontStyle.Bold),
                ForeColor = GetForeColorForTheme(),
                BackColor = GetPanelColor(),
                CaptionColor = GetMutedTextColor(),
                StateTextColor = GetStrongTextColor()
            };

            // The match is exact apart from letter case. Any other caption, including a reworded
            // theme caption, falls to the green/red on/off branch.
            if (string.Equals(caption, "Açık/Koyu Tema", StringComparison.OrdinalIgnoreCase))
            {
                toggle.OnStateText = "Açık";
                toggle.OffStateText = "Koyu";
                // These track colors repeat the ones ApplyHeaderTheme sets on _themeToggle, so a
                // theme change keeps the toggle's look the same. Both places must change together.
                toggle.OnTrackColor = _theme == WorkspaceTheme.Dark
                    ? Color.FromArgb(70, 130, 255)
                    : Color.FromArgb(45, 115, 220);
                toggle.OffTrackColor = _theme == WorkspaceTheme.Dark
                    ? Color.FromArgb(88, 96, 112)
                    : Color.FromArgb(145, 155, 166);
            }
            else
            {
                toggle.OnStateText = "Açık";
                toggle.OffStateText = "Kapalı";
                toggle.OnTrackColor = Color.FromArgb(50, 205, 50);
                toggle.OffTrackColor = Color.FromArgb(185, 28, 28);
            }

            // Checked is assigned in the initializer before the handler is attached, so setting
            // the initial state does not invoke the handler.
            if (handler != null)
            {
                toggle.CheckedChanged += handler;
            }
            return toggle;
        }

        /// <summary>
        /// Applies the current _theme to the whole form. _lblStatus, _chartHost,
        /// _btnChartFullscreen, _txtSymbol and _marketTabPanel are used without null checks, so
        /// they must exist before this runs. The order matters: the generic walk runs first and the
        /// targeted assignments after it, because the walk would otherwise overwrite them.
        /// </summary>
        private void ApplyTheme()
        {
            BackColor = GetBackColorForTheme();
            ForeColor = GetForeColorForTheme();
            // Recursive pass over every child control; everything below corrects what this generic
            // pass sets.
            ApplyThemeToControl(this);
            ApplySymbolPanelState();
            // The generic walk gives Panels the page background, so the analysis host and its
            // first child are reset to the panel color here. Only Controls[0] is recolored.
            if (_symbolPanelAnalysisHost != null)
            {
                _symbolPanelAnalysisHost.BackColor = GetPanelColor();
                if (_symbolPanelAnalysisHost.Controls.Count > 0)
                {
                    _symbolPanelAnalysisHost.Controls[0].BackColor = GetPanelColor();
                }
            }
            if (_symbolPanelAnalysisTitleLabel != null)
            {
                _symbolPanelAnalysisTitleLabel.ForeColor = GetForeColorForTheme();
            }
            if (_symbolPanelAnalysisLinesPanel != null)
            {
                _symbolPanelAnalysisLinesPanel.BackColor = GetPanelColor();
                _symbolPanelAnalysisLinesPanel.ForeColor = GetForeColorForTheme();
            }
            // These helpers own their own coloring rules, for grid cells, list rows, tabs, chart
            // and buttons, and re-run after the generic pass has reset those controls.
            ReapplySymbolGridTheme();
            ReapplyIndicatorInfoTheme();
            RefreshMarketTabs();
            _chartHost.ApplyTheme(_theme);
            ApplyThemeToChartPanes();
            RefreshChartLayoutModeButtons();
            UpdatePlaybackButtons();
            UpdateAutoButtonAppearance();
            // The quick symbol popup is recolored only while it exists and is not disposed, and it
            // receives every color explicitly.
            if (_quickSymbolPopup != null && !_quickSymbolPopup.IsDisposed)
            {
                _quickSymbolPopup.ApplyTheme(_theme, GetPanelColor(), GetInputBackColor(), GetForeColorForTheme(), GetMutedTextColor());
            }
            ApplyHeaderTheme();
            _btnChartFullscreen.Text = _isChartFullscreen ? "🗗" : "⛶";
            _btnChartFullscreen.Text = _isChartFullscreen ? "🗗" : "⛶";
            // The generic Button branch sets foreground to the normal text color. These chart and
            // symbol-panel buttons are switched to the muted color instead.
            _btnChartFullscreen.BackColor = GetButtonBackColor();
            _btnChartFullscreen.ForeColor = GetMutedTextColor();
            _btnChartFullscreen.BorderStyle = BorderStyle.FixedSingle;
            if (_btnChartDataComplete != null)
            {
                _btnChartDataComplete.BackColor = GetButtonBackColor();
                _btnChartDataComplete.ForeColor = GetMutedTextColor();
                _btnChartDataComplete.BorderStyle = BorderStyle.FixedSingle;
            }
            if (_symbolPanelFullscreenToggleButton != null)
            {
                _symbolPanelFullscreenToggleButton.Text = _isBrowserFullscreen ? "🗗" : "⛶";
                _symbolPanelFullscreenToggleButton.BackColor = GetButtonBackColor();
                _symbolPanelFullscreenToggleButton.ForeColor = GetMutedTextColor();
                _symbolPanelFullscreenToggleButton.BorderStyle = BorderStyle.FixedSingle;
            }
            if (_symbolPanelCommentaryCalculateButton != null)
            {
                _symbolPanelCommentaryCalculateButton.BackColor = GetButtonBackColor();
                _symbolPanelCommentaryCalculateButton.ForeColor = GetMutedTextColor();
            }
            if (_symbolPanelCommentaryFullTableButton != null)
            {
                _symbolPanelCommentaryFullTableButton.BackColor = GetButtonBackColor();
                _symbolPanelCommentaryFullTableButton.ForeColor = GetMutedTextColor();
            }
            if (_symbolPanelCommentaryModelComboBox != null)
            {
                _symbolPanelCommentaryModelComboBox.BackColor = GetInputBackColor();
                _symbolPanelCommentaryModelComboBox.ForeColor = GetForeColorForTheme();
            }
            _lblStatus.ForeColor = GetMutedTextColor();
            if (_mode3SimilarityStatusLabel != null)
            {
                _mode3SimilarityStatusLabel.BackColor = GetPanelColor();
                _mode3SimilarityStatusLabel.ForeColor = GetMutedTextColor();
            }
            if (_indicatorDropdownPanel != null)
            {
                _indicatorDropdownPanel.BackColor = GetPanelColor();
                if (_indicatorDropdownList != null) _indicatorDropdownList.BackColor = GetPanelColor();
            }
            // While the indicator dropdown panel is visible, its button keeps whatever colors it
            // already has; only the closed state gets button and muted colors here.
            if (_indicatorDropdownButton != null)
            {
                if (_indicatorDropdownPanel == null || !_indicatorDropdownPanel.Visible)
                {
                    _indicatorDropdownButton.BackColor = GetButtonBackColor();
                    _indicatorDropdownButton.ForeColor = GetMutedTextColor();
                }
            }
            RefreshMode3SelectionDropdownState();
            RefreshMode3CriteriaPopupState();
            ApplyDepthPanelModeState();
            RefreshLayerToolbarState();
            UpdateMode3FullscreenButtonState();
            _symbolPanelToolbar?.Invalidate();
            _symbolPanelContentHost?.Invalidate();
            _symbolGrid?.Invalidate();
            // Clearing the last signature and hover index forces the next indicator-info update to
            // rebuild instead of treating the content as unchanged.
            _indicatorInfoLastSignature = null;
            _indicatorInfoLastHoverIndex = null;
            InvalidateMode3AnalysisRenderCache();
            // The indicator info list is refreshed immediately only in depth mode 1 with the panel
            // expanded; otherwise it rebuilds whenever it is next updated.
            if (_depthPanelMode == 1 && !_depthPanelCollapsed && _indicatorInfoList != null)
            {
                UpdateDepthIndicatorInfoAsync(true);
            }
            // The depth panel is redrawn from the last snapshot's Grafik for the trimmed symbol
            // text, so its colors follow the new theme without waiting for new data.
            if (_lastSnapshot != null)
            {
                UpdateDepthPanel(_txtSymbol.Text.Trim(), _lastSnapshot.Grafik);
            }
        }

        /// <summary>
        /// Clears the remembered snapshot, hover index and line list, so UpdateSymbolPanelAnalysis
        /// rebuilds instead of skipping as unchanged. It rebuilds immediately only when symbol
        /// panel mode is 3 and the panel is expanded; otherwise the cleared cache makes the next
        /// update rebuild. _symbolPanelAnalysisLastLines must be non-null.
        /// </summary>
        private void InvalidateMode3AnalysisRenderCache()
        {
            _symbolPanelAnalysisLastSnapshot = null;
            _symbolPanelAnalysisLastHoverIndex = null;
            _symbolPanelAnalysisLastLines.Clear();
            if (_symbolPanelMode == 3 && !_symbolPanelCollapsed)
            {
                UpdateSymbolPanelAnalysis();
            }
        }

        /// <summary>
        /// Recolors the indicator info list and each of its rows. Rows go through
        /// ApplyIndicatorInfoRowColors with their key, value and group header text.
        /// </summary>
        private void ReapplyIndicatorInfoTheme()
        {
            if (_indicatorInfoList == null) return;
            // BeginUpdate and EndUpdate sit in try/finally, so an exception while coloring a row
            // cannot leave the list with redrawing suspended.
            _indicatorInfoList.BeginUpdate();
            try
            {
                _indicatorInfoList.BackColor = GetPanelColor();
                _indicatorInfoList.ForeColor = GetForeColorForTheme();
                foreach (ListViewItem item in _indicatorInfoList.Items)
                {
                    // In a ListView, SubItems[0] is the item's own text. The item.Text fallback
                    // covers an empty collection, and the value is empty when a row has only one
                    // column.
                    var key = item.SubItems.Count > 0 ? item.SubItems[0].Text : item.Text;
                    var value = item.SubItems.Count > 1 ? item.SubItems[1].Text : string.Empty;
                    var group = item.Group != null ? item.Group.Header : string.Empty;
                    ApplyIndicatorInfoRowColors(item, key, value, group);
                }
            }
            finally
            {
                _indicatorInfoList.EndUpdate();
            }
            _indicatorInfoList.Invalidate();
        }

        /// <summary>
        /// Applies the theme to each chart pane. Null entries are skipped, and an empty or null
        /// pane list does nothing.
        /// </summary>
        private void ApplyThemeToChartPanes()
        {
            if (_chartPanes == null || _chartPanes.Count == 0)
            {
                return;
            }

            foreach (var paneItem in _chartPanes)
            {
                if (paneItem == null)
                {
                    continue;
                }
                // The primary pane gets only the host theme; its root and inputs are not recolored
                // here.
                if (paneItem.IsPrimary)
                {
                    paneItem.Host?.ApplyTheme(_theme);
                    continue;
                }
                // Secondary panes get the panel color on their root, the host theme, and input
                // colors on the period combo and bar input when present.
                if (paneItem.Root != null)
                {
                    paneItem.Root.BackColor = GetPanelColor();
                }
                paneItem.Host?.ApplyTheme(_theme);
                if (paneItem.PeriyotCombo != null)
                {
                    paneItem.PeriyotCombo.BackColor = GetInputBackColor();
                    paneItem.PeriyotCombo.ForeColor = GetForeColorForTheme();
                }
                if (paneItem.BarInput != null)
                {
                    paneItem.BarInput.BackColor = GetInputBackColor();
                    paneItem.BarInput.ForeColor = GetForeColorForTheme();
                }
            }
        }

        /// <summary>
        /// Syncs header controls with the theme. _themeToggle's checked state is derived from
        /// _theme, with checked meaning Light. _btnAuto's checked state mirrors whether
        /// _refreshTimer exists and is enabled.
        /// </summary>
        private void ApplyHeaderTheme()
        {
            if (_lblHeader != null)
            {
                _lblHeader.ForeColor = _theme == WorkspaceTheme.Dark ? Color.White : Color.Black;
            }
            if (_themeToggle != null)
            {
                _themeToggle.SetCheckedSilently(_theme == WorkspaceTheme.Light);
                _themeToggle.CaptionColor = GetMutedTextColor();
                _themeToggle.StateTextColor = GetStrongTextColor();
                _themeToggle.BackColor = GetPanelColor();
                _themeToggle.ForeColor = GetForeColorForTheme();
                _themeToggle.OnTrackColor = _theme == WorkspaceTheme.Dark ? Color.FromArgb(70, 130, 255) : Color.FromArgb(45, 115, 220);
                _themeToggle.OffTrackColor = _theme == WorkspaceTheme.Dark ? Color.FromArgb(88, 96, 112) : Color.FromArgb(145, 155, 166);
            }
            if (_btnAuto != null)
            {
                _btnAuto.SetCheckedSilently(_refreshTimer != null && _refreshTimer.Enabled);
                _btnAuto.CaptionColor = GetMutedTextColor();
                _btnAuto.StateTextColor = GetStrongTextColor();
                _btnAuto.BackColor = GetPanelColor();
                _btnAuto.ForeColor = GetForeColorForTheme();
            }

            // Five title labels get the muted color. Only four value labels are recolored below:
            // the Pct value label is not in that list.
            ApplyHeaderCaptionColor("HeaderPctValueLabelTitle");
            ApplyHeaderCaptionColor("HeaderOpenValueLabelTitle");
            ApplyHeaderCaptionColor("HeaderHighValueLabelTitle");
            ApplyHeaderCaptionColor("HeaderLowValueLabelTitle");
            ApplyHeaderCaptionColor("HeaderVolumeValueLabelTitle");
            ApplyHeaderMetricColors("HeaderOpenValueLabel");
            ApplyHeaderMetricColors("HeaderHighValueLabel");
            ApplyHeaderMetricColors("HeaderLowValueLabel");
            ApplyHeaderMetricColors("HeaderVolumeValueLabel");
        }

        /// <summary>
        /// Controls.Find with searchAllChildren true searches the whole tree by Name. A missing
        /// name, or a match that is not a Label, leaves nothing changed.
        /// </summary>
        private void ApplyHeaderCaptionColor(string labelName)
        {
            var label = this.Controls.Find(labelName, true).FirstOrDefault() as Label;
            if (label != null)
            {
                label.ForeColor = GetMutedTextColor();
            }
        }

        /// <summary>
        /// Value labels get pure white or black, not the softer theme foreground, so header numbers
        /// stand out.
        /// </summary>
        private void ApplyHeaderMetricColors(string valueLabelName)
        {
            var label = this.Controls.Find(valueLabelName, true).FirstOrDefault() as Label;
            if (label != null)
            {
                label.ForeColor = _theme == WorkspaceTheme.Dark ? Color.White : Color.Black;
            }
        }

        /// <summary>
        /// Re-derives per-cell colors for the symbol grid. Per-cell styles win over the grid
        /// defaults, so this must run after ApplyThemeToControl has reset those defaults.
        /// </summary>
        private void ReapplySymbolGridTheme()
        {
            if (_symbolGrid == null)
            {
                return;
            }

            foreach (DataGridViewRow row in _symbolGrid.Rows)
            {
                // Only rows tagged with a WorkspaceSymbolRow get text and colors refreshed. The
                // columns Favori, Takip, Yuzde and TakipKar must exist, because the string indexer
                // throws on an unknown column name.
                if (row.Tag is WorkspaceSymbolRow item)
                {
                    // ApplyFavoriState and ApplyTakipState recompute the row's text and color
                    // fields, which are then copied into the cells.
                    ApplyFavoriState(item);
                    ApplyTakipState(item);
                    row.Cells["Favori"].Value = item.FavoriText;
                    row.Cells["Takip"].Value = item.TakipText;

                    row.Cells["Favori"].Style.ForeColor = item.FavoriColor;
                    row.Cells["Takip"].Style.ForeColor = item.TakipColor;
                    // Selection fore color equals the normal fore color, so selecting a row does
                    // not change these cell colors.
                    row.Cells["Favori"].Style.SelectionForeColor = item.FavoriColor;
                    row.Cells["Takip"].Style.SelectionForeColor = item.TakipColor;
                    // Zero counts as non-negative: a Percent of 0 shows green and -0.01 shows red.
                    // TakipKar follows the same rule.
                    row.Cells["Yuzde"].Style.ForeColor = item.Percent >= 0 ? Color.FromArgb(46, 204, 113) : Color.FromArgb(255, 82, 111);
                    row.Cells["TakipKar"].Style.ForeColor = item.TakipKar >= 0 ? Color.FromArgb(46, 204, 113) : Color.FromArgb(255, 82, 111);
                    row.Cells["Yuzde"].Style.SelectionForeColor = row.Cells["Yuzde"].Style.ForeColor;
                    row.Cells["TakipKar"].Style.SelectionForeColor = row.Cells["TakipKar"].Style.ForeColor;
                }
                // Every row, tagged or not, gets its hover or normal visual, comparing its index
                // with _hoveredSymbolRowIndex.
                var isHovered = row.Index == _hoveredSymbolRowIndex;
                ApplySymbolRowVisual(row, isHovered);
            }

            _symbolGrid.Invalidate();
        }

        /// <summary>
        /// Recursive theme pass. The checks are separate ifs, not else-ifs, so later assignments
        /// win. For example, a TableLayoutPanel holding "MarketTabViewport" first gets the page
        /// background and then the panel color. A control's own colors are set before its children
        /// are visited, depth first.
        /// </summary>
        private void ApplyThemeToControl(Control control)
        {
            if (control is Form || control is TableLayoutPanel || control is SplitContainer || control is Panel || control is FlowLayoutPanel)
            {
                control.BackColor = GetBackColorForTheme();
            }
            if (control is TableLayoutPanel tlp && tlp.Controls.ContainsKey("MarketTabViewport"))
            {
                tlp.BackColor = GetPanelColor();
            }
            if (control.Name == "MarketTabViewport" || control.Name == "MarketTabPanel")
            {
                control.BackColor = GetPanelColor();
            }
            if (control.Name == "ChartPanel")
            {
                control.BackColor = _theme == WorkspaceTheme.Dark ? Color.FromArgb(9, 13, 19) : Color.White;
            }
            // Three named Mode2 labels get fixed colors in both themes. Any label whose text is
            // one of the three section captions is then forced to the strong color, whatever its
            // name.
            if (control is Label label)
            {
                if (label.Name == "Mode2WarningLabel")
                {
                    label.ForeColor = Color.FromArgb(220, 70, 70);
                }
                else if (label.Name == "Mode2WarningBodyLabel")
                {
                    label.ForeColor = Color.FromArgb(120, 130, 140);
                }
                else if (label.Name == "Mode2PositionTitleLabel")
                {
                    label.ForeColor = Color.FromArgb(160, 170, 180);
                }
                else
                {
                    label.ForeColor = GetForeColorForTheme();
                }
                if (label.Text == "Katmanlar" || label.Text == "Son Barlar" || label.Text == "Analiz Ticket")
                {
                    label.ForeColor = GetStrongTextColor();
                }
                if (label.Name == "DepthBidTotalLabel" || label.Name == "DepthAskTotalLabel")
                {
                    label.BackColor = GetPanelColor();
                }
            }
            if (control is TextBox textBox)
            {
                textBox.BackColor = GetInputBackColor();
                // The search box shows muted text while _searchPlaceholderActive is true, so the
                // placeholder stays grey after a theme switch.
                textBox.ForeColor = ReferenceEquals(textBox, _txtSearch) && _searchPlaceholderActive
                    ? GetMutedTextColor()
                    : GetForeColorForTheme();
                textBox.BorderStyle = BorderStyle.FixedSingle;
            }
            if (control is CheckBox checkBox)
            {
                checkBox.BackColor = Color.Transparent;
                checkBox.ForeColor = GetForeColorForTheme();
            }
            if (control is RadioButton radioButton)
            {
                radioButton.BackColor = Color.Transparent;
                radioButton.ForeColor = GetForeColorForTheme();
            }
            if (control is ComboBox comboBox)
            {
                comboBox.BackColor = GetInputBackColor();
                comboBox.ForeColor = GetForeColorForTheme();
            }
            if (control is NumericUpDown numericInput)
            {
                numericInput.BackColor = GetInputBackColor();
                numericInput.ForeColor = GetForeColorForTheme();
                numericInput.BorderStyle = BorderStyle.FixedSingle;
            }
            if (control is WorkspaceToggleSwitchButton toggle)
            {
                toggle.BackColor = GetPanelColor();
                toggle.ForeColor = GetForeColorForTheme();
                toggle.CaptionColor = GetMutedTextColor();
                toggle.StateTextColor = GetStrongTextColor();
                toggle.TrackBackgroundColor = GetButtonBackColor();
                toggle.TrackBorderColor = GetBorderColor();
            }
            if (control is Button button)
            {
                // The tab scroll arrows blend into the page background, including on hover and
                // press. When disabled, they use the muted color at alpha 90 through
                // Color.FromArgb(alpha, color).
                if (button.Name == "MarketTabsPrevButton" || button.Name == "MarketTabsNextButton")
                {
                    button.BackColor = GetBackColorForTheme();
                    button.ForeColor = button.Enabled ? GetStrongTextColor() : Color.FromArgb(90, GetMutedTextColor());
                    button.FlatAppearance.BorderColor = GetBackColorForTheme();
                    button.FlatAppearance.MouseDownBackColor = GetBackColorForTheme();
                    button.FlatAppearance.MouseOverBackColor = GetBackColorForTheme();
                }
                else
                {
                    button.BackColor = GetButtonBackColor();
                    button.ForeColor = GetForeColorForTheme();
                    button.FlatAppearance.BorderColor = GetBorderColor();
                }
            }
            if (control is CheckedListBox checkedListBox)
            {
                checkedListBox.BackColor = GetPanelColor();
                checkedListBox.ForeColor = GetForeColorForTheme();
            }
            if (control is ListView listView)
            {
                listView.BackColor = GetPanelColor();
                listView.ForeColor = GetForeColorForTheme();
            }
            if (control is DataGridView dataGridView)
            {
                // Selection back and fore equal the normal cell colors and the selection is
                // cleared, so grids show no selection highlight after this pass.
                dataGridView.BackgroundColor = GetPanelColor();
                dataGridView.GridColor = GetBorderColor();
                dataGridView.ColumnHeadersDefaultCellStyle.BackColor = GetButtonBackColor();
                dataGridView.ColumnHeadersDefaultCellStyle.ForeColor = GetStrongTextColor();
                dataGridView.DefaultCellStyle.BackColor = GetPanelColor();
                dataGridView.DefaultCellStyle.ForeColor = GetForeColorForTheme();
                dataGridView.DefaultCellStyle.SelectionBackColor = GetPanelColor();
                dataGridView.DefaultCellStyle.SelectionForeColor = GetForeColorForTheme();
                dataGridView.RowsDefaultCellStyle.BackColor = GetPanelColor();
                dataGridView.AlternatingRowsDefaultCellStyle.BackColor = GetPanelColor();
                dataGridView.ClearSelection();
            }
            if (control is WorkspaceScrollBar workspaceScrollBar)
            {
                // Both scroll bar types get theme-specific track, thumb and hover colors set
                // directly, not taken from the shared palette helpers.
                workspaceScrollBar.TrackColor = _theme == WorkspaceTheme.Dark ? Color.FromArgb(16, 22, 30) : Color.FromArgb(234, 238, 244);
                workspaceScrollBar.ThumbColor = _theme == WorkspaceTheme.Dark ? Color.FromArgb(86, 97, 112) : Color.FromArgb(163, 174, 189);
                workspaceScrollBar.ThumbHoverColor = _theme == WorkspaceTheme.Dark ? Color.FromArgb(117, 130, 148) : Color.FromArgb(120, 134, 152);
            }
            if (control is WorkspaceHorizontalScrollBar workspaceHorizontalScrollBar)
            {
                workspaceHorizontalScrollBar.TrackColor = _theme == WorkspaceTheme.Dark ? Color.FromArgb(19, 26, 34) : Color.FromArgb(224, 229, 236);
                workspaceHorizontalScrollBar.ThumbColor = _theme == WorkspaceTheme.Dark ? Color.FromArgb(97, 109, 126) : Color.FromArgb(156, 168, 184);
                workspaceHorizontalScrollBar.ThumbHoverColor = _theme == WorkspaceTheme.Dark ? Color.FromArgb(129, 143, 161) : Color.FromArgb(125, 138, 156);
            }
            foreach (Control child in control.Controls)
            {
                ApplyThemeToControl(child);
            }
        }

        /// <summary>
        /// Shared palette used across the form, each color picked by _theme. Panel and input
        /// backgrounds are the same in both themes, as are the active market tab text and underline
        /// colors.
        /// </summary>
        private Color GetBackColorForTheme() => _theme == WorkspaceTheme.Dark ? Color.FromArgb(11, 15, 20) : Color.FromArgb(245, 246, 248);
        private Color GetPanelColor() => _theme == WorkspaceTheme.Dark ? Color.FromArgb(20, 27, 36) : Color.White;
        private Color GetInputBackColor() => _theme == WorkspaceTheme.Dark ? Color.FromArgb(20, 27, 36) : Color.White;
        private Color GetButtonBackColor() => _theme == WorkspaceTheme.Dark ? Color.FromArgb(28, 37, 49) : Color.FromArgb(245, 247, 250);
        private Color GetBorderColor() => _theme == WorkspaceTheme.Dark ? Color.FromArgb(51, 65, 85) : Color.FromArgb(201, 206, 214);
        private Color GetForeColorForTheme() => _theme == WorkspaceTheme.Dark ? Color.FromArgb(220, 226, 233) : Color.FromArgb(46, 52, 64);
        private Color GetStrongTextColor() => _theme == WorkspaceTheme.Dark ? Color.FromArgb(240, 244, 248) : Color.FromArgb(32, 38, 48);
        private Color GetMutedTextColor() => _theme == WorkspaceTheme.Dark ? Color.FromArgb(148, 163, 184) : Color.FromArgb(108, 117, 128);
        private Color GetSymbolGridHoverBackColor() => _theme == WorkspaceTheme.Dark ? Color.FromArgb(34, 44, 56) : Color.FromArgb(232, 238, 246);
        private Color GetMarketTabActiveTextColor() => _theme == WorkspaceTheme.Dark ? Color.FromArgb(240, 200, 34) : Color.FromArgb(38, 128, 235);
        private Color GetMarketTabUnderlineColor() => _theme == WorkspaceTheme.Dark ? Color.FromArgb(240, 200, 34) : Color.FromArgb(38, 128, 235);

        /// <summary>
        /// Two-column details list with fixed dark colors, which the ListView branch of
        /// ApplyThemeToControl replaces. The collection initializer calls Columns.Add(header,
        /// width) for each pair.
        /// </summary>
        private static ListView BuildTwoColumnList(string name)
        {
            return new ListView
            {
                Name = name,
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                BackColor = Color.FromArgb(20, 27, 36),
                ForeColor = Color.FromArgb(228, 232, 236),
                BorderStyle = BorderStyle.None,
                Columns = { { "Alan", 140 }, { "Değer", 190 } }
            };
        }

        /// <summary>
        /// Rebuilds _symbols for the browser market, or for _market when the browser market is
        /// blank. A null lookup result becomes an empty list, and every entry is expanded to its
        /// full symbol with case-insensitive duplicates removed.
        /// </summary>
        private void ReloadSymbols()
        {
            var lookupMarket = string.IsNullOrWhiteSpace(_browserMarket) ? _market : _browserMarket;
            var allSymbols = GetAllHisseSembolleriForMarket(lookupMarket) ?? Array.Empty<string>();
            _symbols = allSymbols
                .Select(x => ResolveFullSymbolForMarket(lookupMarket, x))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var current = _txtSymbol.Text.Trim();
            // Example: symbols [A, B] with text "b" give index 1. Text that is not found, or an
            // empty list, gives index 0, so callers must check _symbols.Count before indexing.
            _symbolIndex = _symbols.FindIndex(x => x.Equals(current, StringComparison.OrdinalIgnoreCase));
            if (_symbolIndex < 0)
            {
                _symbolIndex = 0;
            }
            // Only a blank symbol box is filled with the first symbol. Non-blank text that is not
            // in the list is kept as typed.
            if (_symbols.Count > 0 && string.IsNullOrWhiteSpace(current))
            {
                _txtSymbol.Text = _symbols[0];
            }
        }

        /// <summary>
        /// Switches the active market. A blank market is ignored. The pending Mode2 performance
        /// refresh is cancelled before _market changes.
        /// </summary>
        private void SetActiveMarket(string market, bool syncBrowserMarket, bool requestBrowserRefresh)
        {
            if (string.IsNullOrWhiteSpace(market))
            {
                return;
            }

            CancelMode2PerformanceRefresh();
            _market = market;
            // The browser market follows only when asked, and only if the current browser market
            // is not pinned.
            if (syncBrowserMarket && !IsPinnedBrowserMarket(_browserMarket))
            {
                _browserMarket = market;
            }
            // The symbols reload and the tabs redraw for the new market; a browser refresh is
            // optional, and the UI state is always saved last.
            ReloadSymbols();
            RefreshMarketTabs();
            if (requestBrowserRefresh)
            {
                RequestBrowserRefresh();
            }
            SaveWorkspaceUiState();
        }

        /// <summary>
        /// Rebuilds the eleven market tabs from scratch, one button per key, each with the key
        /// stored in Tag for RefreshMarketTabs.
        /// </summary>
        private void BuildMarketTabs()
        {
            _marketTabPanel.Controls.Clear();
            var tabs = new[] { "STAR", "TAKIP", "IMKBH", "IMKBX", "VIP", "CRP", "CRP_FUTURE", "FX", "KIYM", "DFN", "FON" };
            for (var i = 0; i < tabs.Length; i++)
            {
                var market = tabs[i];
                var isStar = string.Equals(market, "STAR", StringComparison.OrdinalIgnoreCase);
                var isTakip = string.Equals(market, "TAKIP", StringComparison.OrdinalIgnoreCase);
                var isSpecialTab = isStar || isTakip;
                // The width is computed from the display text before STAR and TAKIP have their
                // text replaced by the ★ and ♥ glyphs.
                var displayText = GetMarketTabDisplayText(market, isSpecialTab);
                var button = new MarketTabButton
                {
                    Text = displayText,
                    Width = GetMarketTabWidth(market, displayText),
                    Height = 28,
                    Margin = new Padding(0, 0, 16, 0),
                    Tag = market,
                    Font = (isStar || isTakip)
                        ? new Font("Segoe UI Symbol", 11F, FontStyle.Regular)
                        : new Font("Segoe UI Semibold", 10.2F, FontStyle.Bold)
                };
                if (isStar) { button.Text = "★"; }
                else if (isTakip) { button.Text = "♥"; }
                // `market` is declared inside the loop, so each handler captures its own tab key.
                button.Click += delegate
                {
                    // _browserMarket always takes the clicked key, pinned or not. The active
                    // market changes only when the resolved base key is not pinned. Syncing and
                    // refreshing are turned off in that call because this handler requests the
                    // browser refresh itself right after.
                    _browserMarket = market;
                    var useBaseMarket = ResolveBaseMarketKey(market);
                    if (!IsPinnedBrowserMarket(useBaseMarket))
                    {
                        SetActiveMarket(useBaseMarket, false, false);
                    }
                    RefreshMarketTabs();
                    RequestBrowserRefresh();
                };
                _marketTabPanel.Controls.Add(button);
            }
            RefreshMarketTabs();
            UpdateMarketTabScrollBar();
        }

        /// <summary>
        /// Marks as active the tab whose Tag equals _browserMarket, ignoring case. After a STAR
        /// click, the STAR tab is active even though _market holds a base market. The tab
        /// background follows the viewport, or the page color when there is no viewport.
        /// </summary>
        private void RefreshMarketTabs()
        {
            foreach (Control control in _marketTabPanel.Controls)
            {
                if (!(control is MarketTabButton button))
                {
                    continue;
                }
                var isActive = string.Equals(Convert.ToString(button.Tag), _browserMarket, StringComparison.OrdinalIgnoreCase);
                button.Active = isActive;
                button.BackColor = _marketTabViewport != null ? _marketTabViewport.BackColor : GetBackColorForTheme();
                button.ForeColor = isActive ? GetMarketTabActiveTextColor() : GetMutedTextColor();
                button.InactiveTextColor = GetMutedTextColor();
                button.ActiveTextColor = GetMarketTabActiveTextColor();
                button.UnderlineColor = GetMarketTabUnderlineColor();
            }
            UpdateMarketTabScrollBar();
        }
    }
}
