/*
 * Holds the form's signal rules, the chart toolbar and indicator dropdown, and the replay
 * controls. The signal rules turn indicator values or their text into BOGA, AYI or NÖTR labels and
 * combine them into AL, SAT or FLAT. The builders create the depth grids, the price strip and the
 * toolbar, and register the dropdown button and panel in fields that the show, hide and position
 * methods share. Replay state lives in the playback mode, playing flag and cutoff fields, and is
 * pushed to the main chart host and every pane host. _isApplyingReplayCutoff is raised while the
 * form writes those values itself, so HandleReplayCutoffChanged ignores the host events that
 * result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm
    {
        /// <summary>
        /// Gives AL only when onay, griUzaklik and griDurum all equal BOGA, griEgim is YATAY,
        /// griEgimSayisi is at least 2 and trendCizgi is the AL state. For example BOGA/BOGA/BOGA,
        /// YATAY, 2 and "AL" give AL, while the same inputs with a count of 1 give FLAT. SAT
        /// mirrors this with AYI and the histogram SAT state. Every other mix, including mixed
        /// BOGA/AYI inputs, gives FLAT. All comparisons ignore case.
        /// </summary>
        private string BuildMode2BogaAyiSummary(string onay, string griDurum, string griUzaklik, string griEgim, int griEgimSayisi, string trendCizgi, string trendHistogram)
        {
            var bullish = string.Equals(onay, "BOGA", StringComparison.OrdinalIgnoreCase)
                          && string.Equals(griUzaklik, "BOGA", StringComparison.OrdinalIgnoreCase)
                          && string.Equals(griDurum, "BOGA", StringComparison.OrdinalIgnoreCase);
            var bearish = string.Equals(onay, "AYI", StringComparison.OrdinalIgnoreCase)
                          && string.Equals(griUzaklik, "AYI", StringComparison.OrdinalIgnoreCase)
                          && string.Equals(griDurum, "AYI", StringComparison.OrdinalIgnoreCase);

            // Takes the state strings made by ClassifyMode2TrendCizgi and
            // ClassifyMode2TrendHistogram, not raw numbers, so callers must classify first.
            var trendCizgiAlLike = IsMode2TrendCizgiLessThan99(trendCizgi);
            var trendHistogramSatLike = IsMode2TrendHistogramGreaterOrEqual1(trendHistogram);
            // Needs a count of at least 2, so 0 (the result for "-" or unreadable text) and 1 both
            // block AL and SAT.
            var griUcluVar = griEgimSayisi > 1;

            if (bullish && string.Equals(griEgim, "YATAY", StringComparison.OrdinalIgnoreCase) && griUcluVar && trendCizgiAlLike)
            {
                return "AL";
            }

            if (bearish && string.Equals(griEgim, "YATAY", StringComparison.OrdinalIgnoreCase) && griUcluVar && trendHistogramSatLike)
            {
                return "SAT";
            }

            return "FLAT";
        }

        /// <summary>
        /// Zero and negative values count as BOGA and positive values as AYI, so -0.3 gives BOGA
        /// and 2 gives AYI. The numeric value wins when present. The text is parsed only when the
        /// value is null, or when it is NaN, because NaN fails both comparisons. Text that does not
        /// parse gives NÖTR.
        /// </summary>
        private string ClassifyMode2Signed(double? value, string text)
        {
            if (value.HasValue)
            {
                if (value.Value <= 0.0)
                {
                    return "BOGA";
                }

                if (value.Value > 0.0)
                {
                    return "AYI";
                }
            }

            // Reached when there is no usable value. Text that parses to 0 gives BOGA, the same as
            // a numeric zero.
            if (TryParseIndicatorDecimal(text, out var parsed))
            {
                if (parsed <= 0m)
                {
                    return "BOGA";
                }

                if (parsed > 0m)
                {
                    return "AYI";
                }
            }

            return "NÖTR";
        }

        /// <summary>
        /// Matches phrases in the normalized text. The upward phrases are tested first, so text
        /// holding both an upward and a downward phrase is classed BOGA. Text with neither gives
        /// NÖTR.
        /// </summary>
        private string ClassifyMode2FiyatDurum(string text)
        {
            var normalized = NormalizeTurkishText(text);
            if (normalized.Contains("ONCEKIBAR YUKARI KIRDI") || normalized.Contains("YUKARI KIRDI") || normalized.Contains("USTUNDE"))
            {
                return "BOGA";
            }

            if (normalized.Contains("ONCEKIBAR ASAGI KIRDI") || normalized.Contains("ASAGI KIRDI") || normalized.Contains("ALTINDA"))
            {
                return "AYI";
            }

            return "NÖTR";
        }

        /// <summary>
        /// Any text whose normalized form contains YATAY gives YATAY, and everything else gives
        /// DİĞER. Only YATAY lets BuildMode2BogaAyiSummary return AL or SAT.
        /// </summary>
        private string ClassifyMode2GriEgim(string text)
        {
            var normalized = NormalizeTurkishText(text);
            return normalized.Contains("YATAY") ? "YATAY" : "DİĞER";
        }

        /// <summary>
        /// Null, blank or "-" give 0. Otherwise the text is parsed as an integer, first with the
        /// current culture and then with the invariant culture. A leading sign is accepted, so "-2"
        /// parses to -2, and any text that fails both parses gives 0.
        /// </summary>
        private int ResolveMode2GriEgimSayisi(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || string.Equals(text, "-", StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var currentCulture))
            {
                return currentCulture;
            }

            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var invariant))
            {
                return invariant;
            }

            return 0;
        }

        /// <summary>
        /// A value below 95 gives AL, so 94.9 gives AL and 95 gives DİĞER. A present value is never
        /// followed by a text parse: a NaN value fails the comparison and gives DİĞER. Unparsable
        /// text also gives DİĞER.
        /// </summary>
        private string ClassifyMode2TrendCizgi(double? value, string text)
        {
            if (value.HasValue)
            {
                return value.Value < 95.0 ? "AL" : "DİĞER";
            }

            if (TryParseIndicatorDecimal(text, out var parsed))
            {
                return parsed < 95m ? "AL" : "DİĞER";
            }

            return "DİĞER";
        }

        /// <summary>
        /// A value of 5 or more gives SAT, so 5 gives SAT and 4.99 gives DİĞER. As in
        /// ClassifyMode2TrendCizgi, a present value (NaN included) decides alone, and missing or
        /// unparsable input gives DİĞER.
        /// </summary>
        private string ClassifyMode2TrendHistogram(double? value, string text)
        {
            if (value.HasValue)
            {
                return value.Value >= 5.0 ? "SAT" : "DİĞER";
            }

            if (TryParseIndicatorDecimal(text, out var parsed))
            {
                return parsed >= 5m ? "SAT" : "DİĞER";
            }

            return "DİĞER";
        }

        /// <summary>
        /// Returns true only for the AL state string, ignoring case. It does not compare any
        /// number.
        /// </summary>
        private bool IsMode2TrendCizgiLessThan99(string state)
        {
            return string.Equals(state, "AL", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true only for the SAT state string, ignoring case.
        /// </summary>
        private bool IsMode2TrendHistogramGreaterOrEqual1(string state)
        {
            return string.Equals(state, "SAT", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the base signal from three inputs only: the formation confirmation value, the
        /// distance to the grey dot, and the price state. Slope, slope count and the trend inputs
        /// are not used here. AL is drawn in green, SAT in red, and FLAT in the muted text colour.
        /// A null sample, Formasyon or GriNokta gives FLAT before anything is classified.
        /// </summary>
        private string GetMode2BaseSignal(Mode3TrendYonSample sample, int index, out Color baseSignalColor)
        {
            // Uses the same sign rules as ClassifyMode2Signed: zero or below is BOGA, above zero
            // is AYI, NaN or null falls back to the text, and anything else is NÖTR.
            string ClassifySignedValue(double? value, string text)
            {
                if (value.HasValue)
                {
                    if (value.Value <= 0.0)
                    {
                        return "BOGA";
                    }
                    if (value.Value > 0.0)
                    {
                        return "AYI";
                    }
                }

                if (TryParseIndicatorDecimal(text, out var parsed))
                {
                    if (parsed <= 0m)
                    {
                        return "BOGA";
                    }
                    if (parsed > 0m)
                    {
                        return "AYI";
                    }
                }

                return "NÖTR";
            }

            // Sets the out colour before the early return, so the caller always gets a colour,
            // even for FLAT.
            baseSignalColor = GetMutedTextColor();
            if (sample?.Formasyon == null || sample.GriNokta == null)
            {
                return "FLAT";
            }

            // Prefers the value resolved from the snapshot at this index. The formation's distance
            // text is parsed only when that value is missing.
            var onay = ClassifySignedValue(ResolveMode2FormasyonOnayValue(sample.Snapshot, index), sample.Formasyon.FormasyonOnayaUzaklik);
            var griUzaklik = ClassifySignedValue(sample.GriNokta.DegereUzaklikValue, sample.GriNokta.DegereUzaklik);
            var fiyatDurum = NormalizeTurkishText(sample.GriNokta.FiyatDurum);
            string griFiyatDurum;
            // Uses the same phrase order as ClassifyMode2FiyatDurum, so upward phrases win when
            // both kinds appear.
            if (fiyatDurum.Contains("ONCEKIBAR YUKARI KIRDI") || fiyatDurum.Contains("YUKARI KIRDI") || fiyatDurum.Contains("USTUNDE"))
            {
                griFiyatDurum = "BOGA";
            }
            else if (fiyatDurum.Contains("ONCEKIBAR ASAGI KIRDI") || fiyatDurum.Contains("ASAGI KIRDI") || fiyatDurum.Contains("ALTINDA"))
            {
                griFiyatDurum = "AYI";
            }
            else
            {
                griFiyatDurum = "NÖTR";
            }

            var ayiOnayi = string.Equals(onay, "AYI", StringComparison.OrdinalIgnoreCase)
                && string.Equals(griUzaklik, "AYI", StringComparison.OrdinalIgnoreCase)
                && string.Equals(griFiyatDurum, "AYI", StringComparison.OrdinalIgnoreCase);
            var bogaAlimOnayi = string.Equals(onay, "BOGA", StringComparison.OrdinalIgnoreCase)
                && string.Equals(griUzaklik, "BOGA", StringComparison.OrdinalIgnoreCase)
                && string.Equals(griFiyatDurum, "BOGA", StringComparison.OrdinalIgnoreCase);

            // The two confirmations cannot both be true, because each needs all three labels to be
            // the same and the two need different labels, so the order of these checks does not
            // matter.
            if (bogaAlimOnayi)
            {
                baseSignalColor = Color.FromArgb(46, 204, 113);
                return "AL";
            }

            if (ayiOnayi)
            {
                baseSignalColor = Color.FromArgb(255, 82, 111);
                return "SAT";
            }

            baseSignalColor = GetMutedTextColor();
            return "FLAT";
        }

        /// <summary>
        /// Builds a read-only order-book grid with no headers and fixed row heights. isBid only
        /// sets the Tag to BID or ASK. The Price, Size and Total fill weights are 42, 28 and 30,
        /// which total 100, so each weight is also that column's percentage of the width.
        /// </summary>
        private Control BuildDepthGrid(string name, bool isBid)
        {
            return new DataGridView
            {
                Name = name,
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AllowUserToResizeColumns = false,
                AllowUserToOrderColumns = false,
                ReadOnly = true,
                MultiSelect = false,
                RowHeadersVisible = false,
                ColumnHeadersVisible = false,
                BorderStyle = BorderStyle.None,
                CellBorderStyle = DataGridViewCellBorderStyle.None,
                BackgroundColor = GetButtonBackColor(),
                GridColor = GetButtonBackColor(),
                ScrollBars = ScrollBars.Vertical,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowTemplate = { Height = 22 },
                Tag = isBid ? "BID" : "ASK",
                Columns =
                {
                    new DataGridViewTextBoxColumn { Name = "Price", FillWeight = 42, SortMode = DataGridViewColumnSortMode.NotSortable, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleLeft } },
                    new DataGridViewTextBoxColumn { Name = "Size", FillWeight = 28, SortMode = DataGridViewColumnSortMode.NotSortable, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } },
                    new DataGridViewTextBoxColumn { Name = "Total", FillWeight = 30, SortMode = DataGridViewColumnSortMode.NotSortable, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } }
                }
            };
        }

        /// <summary>
        /// Builds two labels that share one row: a large last-price label in 58 percent of the
        /// width and a smaller sub-price label in 42 percent. Both start with "-" and are given
        /// names so that other code can find them.
        /// </summary>
        private Control BuildDepthMidPanel()
        {
            return new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = GetButtonBackColor(),
                Padding = new Padding(8, 6, 8, 6),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Percent, 58f),
                    new ColumnStyle(SizeType.Percent, 42f)
                },
                RowStyles =
                {
                    new RowStyle(SizeType.Percent, 100f)
                },
                Controls =
                {
                    { new Label
                        {
                            Name = "DepthLastPriceLabel",
                            Dock = DockStyle.Fill,
                            TextAlign = ContentAlignment.MiddleLeft,
                            Font = new Font("Segoe UI Semibold", 18F, FontStyle.Bold),
                            Text = "-",
                            ForeColor = Color.FromArgb(46, 204, 113)
                        }, 0, 0 },
                    { new Label
                        {
                            Name = "DepthLastSubPriceLabel",
                            Dock = DockStyle.Fill,
                            TextAlign = ContentAlignment.MiddleLeft,
                            Font = new Font("Segoe UI", 10.5F, FontStyle.Regular),
                            Text = "-",
                            ForeColor = Color.FromArgb(148, 163, 184)
                        }, 1, 0 }
                }
            };
        }

        /// <summary>
        /// Lays out five cells: the period combo at 64 px and the bar-count box at 78 px, a
        /// flexible middle cell for the layer and playback controls, then 120 px and 40 px cells
        /// for the data and fullscreen buttons.
        /// </summary>
        private Control BuildChartToolbar()
        {
            var layout = new TableLayoutPanel
            {
                Name = "ChartToolbar",
                Dock = DockStyle.Fill,
                Padding = new Padding(10, 8, 10, 6),
                BackColor = Color.FromArgb(14, 18, 24)
            };
            // The dropdown panel is placed from the button's screen position, so a resize that
            // moves the button would leave an open panel behind. It is moved again only while it
            // is visible.
            layout.SizeChanged += (sender, e) =>
            {
                if (_indicatorDropdownPanel != null && _indicatorDropdownPanel.Visible)
                {
                    PositionIndicatorsDropdown();
                }
            };
            layout.ColumnCount = 5;
            layout.RowCount = 1;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 64));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40));

            var periyotCombo = new ComboBox
            {
                Name = "ChartPeriyotCombo",
                Dock = DockStyle.Fill,
                Width = 58,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(0, 2, 10, 0),
                BackColor = Color.FromArgb(20, 27, 36),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            // No item is selected here, so the combo starts empty until something else sets it.
            periyotCombo.Items.AddRange(new object[] { "1", "2", "4", "5", "8", "15", "30", "60", "120", "240", "G", "H", "A" });

            // The box accepts 0 to 50,000 bars in steps of 100 and starts at 1,000.
            var barCountInput = new NumericUpDown
            {
                Name = "BarCountInput",
                Dock = DockStyle.Fill,
                Width = 70,
                Minimum = 0,
                Maximum = 50000,
                Increment = 100,
                Value = 1000,
                Margin = new Padding(0, 2, 12, 0),
                BackColor = Color.FromArgb(20, 27, 36),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                TextAlign = HorizontalAlignment.Right
            };

            var layerToolbar = new FlowLayoutPanel
            {
                Name = "LayerToolbarPanel",
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoScroll = false,
                Margin = new Padding(0, 0, 0, 0),
                Padding = new Padding(0, 2, 0, 0),
                BackColor = Color.FromArgb(14, 18, 24)
            };
            // The order of these additions sets the order of the controls from left to right in
            // the flow panel.
            layerToolbar.Controls.Add(BuildIndicatorsDropdownButton());
            layerToolbar.Controls.Add(BuildChartLayoutModeButton("1", ChartLayoutMode.One));
            layerToolbar.Controls.Add(BuildChartLayoutModeButton("2", ChartLayoutMode.Two));
            layerToolbar.Controls.Add(BuildChartLayoutModeButton("3", ChartLayoutMode.Three));
            layerToolbar.Controls.Add(BuildPlaybackButton("Replay", ChartPlaybackMode.Replay));
            layerToolbar.Controls.Add(BuildPlaybackSpeedCombo());
            layerToolbar.Controls.Add(BuildPlaybackActionButton("Play"));
            layerToolbar.Controls.Add(BuildPlaybackActionButton("Step"));

            layout.Controls.Add(periyotCombo, 0, 0);
            layout.Controls.Add(barCountInput, 1, 0);
            layout.Controls.Add(layerToolbar, 2, 0);
            layout.Controls.Add(BuildDataCompleteButton(), 3, 0);
            layout.Controls.Add(BuildFullscreenButton(), 4, 0);
            _toolTip.SetToolTip(periyotCombo, "Periyot");
            _toolTip.SetToolTip(barCountInput, "Gosterilecek bar sayisi");
            return layout;
        }

        /// <summary>
        /// Keeps the label in _indicatorDropdownButton, because the show, hide and position methods
        /// all read it. Clicking the label toggles the panel.
        /// </summary>
        private Control BuildIndicatorsDropdownButton()
        {
            _indicatorDropdownButton = new Label
            {
                Name = "IndicatorsDropdownButton",
                AutoSize = false,
                Width = 114,
                Height = 28,
                Margin = new Padding(0, 0, 8, 0),
                Padding = new Padding(10, 4, 10, 4),
                Text = "Göstergeler ▾",
                TextAlign = ContentAlignment.MiddleLeft,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = GetButtonBackColor(),
                ForeColor = GetMutedTextColor(),
                Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Regular),
                Cursor = Cursors.Hand
            };
            _indicatorDropdownButton.Click += (s, e) => ToggleIndicatorsDropdown();
            _toolTip.SetToolTip(_indicatorDropdownButton, "Göstergeler");
            return _indicatorDropdownButton;
        }

        /// <summary>
        /// Builds the panel only once and returns the cached one after that. The panel starts
        /// hidden and without a parent, and ShowIndicatorsDropdown attaches it to the form when it
        /// is first shown.
        /// </summary>
        private Panel BuildIndicatorsDropdownPanel()
        {
            if (_indicatorDropdownPanel != null)
            {
                return _indicatorDropdownPanel;
            }

            _indicatorDropdownList = new FlowLayoutPanel
            {
                Name = "IndicatorsDropdownList",
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Margin = new Padding(0),
                Padding = new Padding(8, 8, 8, 8),
                BackColor = GetPanelColor()
            };

            // One chip is added for each of the four indicator layers. The list auto-sizes, so the
            // panel grows to fit them.
            _indicatorDropdownList.Controls.Add(BuildLayerChip("Formasyon"));
            _indicatorDropdownList.Controls.Add(BuildLayerChip("TrendYon"));
            _indicatorDropdownList.Controls.Add(BuildLayerChip("Ftrend"));
            _indicatorDropdownList.Controls.Add(BuildLayerChip("Pivot1453"));

            _indicatorDropdownPanel = new Panel
            {
                Name = "IndicatorsDropdownPanel",
                Visible = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(0),
                BackColor = GetPanelColor()
            };
            _indicatorDropdownPanel.Controls.Add(_indicatorDropdownList);
            return _indicatorDropdownPanel;
        }

        /// <summary>
        /// Creates the panel on first use, then flips its visibility through the show or hide
        /// method, so the message filter and button colours stay in step with it.
        /// </summary>
        private void ToggleIndicatorsDropdown()
        {
            if (_indicatorDropdownPanel == null)
            {
                BuildIndicatorsDropdownPanel();
            }

            if (_indicatorDropdownPanel.Visible)
            {
                HideIndicatorsDropdown();
                return;
            }

            ShowIndicatorsDropdown();
        }

        private void ShowIndicatorsDropdown()
        {
            if (_indicatorDropdownPanel == null)
            {
                BuildIndicatorsDropdownPanel();
            }

            if (_indicatorDropdownButton == null || _indicatorDropdownPanel == null)
            {
                return;
            }

            // Attaches the panel to the form itself rather than the toolbar, so it can float over
            // other controls. It is attached before positioning because the position maths
            // converts to the parent's coordinates.
            if (_indicatorDropdownPanel.Parent == null)
            {
                Controls.Add(_indicatorDropdownPanel);
            }

            _indicatorDropdownPanel.Visible = true;
            PositionIndicatorsDropdown();
            // Brought to the front after it is shown and placed, so it draws above the chart
            // controls that already sit on the form.
            _indicatorDropdownPanel.BringToFront();
            RefreshLayerToolbarState();
            // Installs the dismiss filter only while the panel is open. HideIndicatorsDropdown
            // removes it again.
            InstallIndicatorDropdownDismissFilter();
            _indicatorDropdownButton.BackColor = _theme == WorkspaceTheme.Dark
                ? Color.FromArgb(24, 31, 40)
                : Color.FromArgb(232, 238, 246);
        }

        /// <summary>
        /// Safe to call when nothing was built. It hides the panel, removes the filter and restores
        /// both button colours that Show changed.
        /// </summary>
        private void HideIndicatorsDropdown()
        {
            if (_indicatorDropdownPanel != null)
            {
                _indicatorDropdownPanel.Visible = false;
            }

            RemoveIndicatorDropdownDismissFilter();

            if (_indicatorDropdownButton != null)
            {
                _indicatorDropdownButton.BackColor = GetButtonBackColor();
                _indicatorDropdownButton.ForeColor = GetMutedTextColor();
            }
        }

        /// <summary>
        /// Puts the panel's top-left corner 2 px below the button's bottom-left corner. The point
        /// is converted from button coordinates to screen coordinates and then to the panel
        /// parent's coordinates. If the panel has no parent yet, the form is used instead.
        /// </summary>
        private void PositionIndicatorsDropdown()
        {
            if (_indicatorDropdownPanel == null || _indicatorDropdownButton == null)
            {
                return;
            }

            var screenPoint = _indicatorDropdownButton.PointToScreen(new Point(0, _indicatorDropdownButton.Height + 2));
            var parent = _indicatorDropdownPanel.Parent ?? this;
            _indicatorDropdownPanel.Location = parent.PointToClient(screenPoint);
        }

        /// <summary>
        /// Guarded so the filter is never registered twice. The field doubles as the "is installed"
        /// flag.
        /// </summary>
        private void InstallIndicatorDropdownDismissFilter()
        {
            if (_indicatorDropdownDismissFilter != null)
            {
                return;
            }

            _indicatorDropdownDismissFilter = new IndicatorDropdownDismissFilter(this);
            Application.AddMessageFilter(_indicatorDropdownDismissFilter);
        }

        /// <summary>
        /// Clears the field after removal so that a later Install registers a new filter.
        /// </summary>
        private void RemoveIndicatorDropdownDismissFilter()
        {
            if (_indicatorDropdownDismissFilter == null)
            {
                return;
            }

            Application.RemoveMessageFilter(_indicatorDropdownDismissFilter);
            _indicatorDropdownDismissFilter = null;
        }


        /// <summary>
        /// Looks up ChartPanel anywhere in the control tree and does nothing if it is missing. The
        /// panel is emptied before BuildChartLayout fills it again, and then the mode and playback
        /// buttons are synced to the current state.
        /// </summary>
        private void InitializeChartLayout()
        {
            var chartPanel = Controls.Find("ChartPanel", true).FirstOrDefault() as Panel;
            if (chartPanel == null)
            {
                return;
            }

            chartPanel.Controls.Clear();
            BuildChartLayout();
            RefreshChartLayoutModeButtons();
            UpdatePlaybackButtons();
        }

        /// <summary>
        /// Choosing the current mode again does nothing. During initialization the layout is
        /// rebuilt without a chart refresh, but the UI state is saved in both cases.
        /// </summary>
        private void SetChartLayoutMode(ChartLayoutMode mode)
        {
            if (_chartLayoutMode == mode)
            {
                return;
            }

            _chartLayoutMode = mode;
            BuildChartLayout();
            RefreshChartLayoutModeButtons();
            if (!_isInitializing)
            {
                RequestChartRefresh(true);
            }
            SaveWorkspaceUiState();
        }

        /// <summary>
        /// Every change of mode stops replay playback and its timer. Going to Live clears the
        /// cutoff, disarms selection, restarts the refresh timer and refreshes with the
        /// viewport-reset flag raised. Going to Replay stops the live refresh and arms selection
        /// with no cutoff.
        /// </summary>
        private void SetPlaybackMode(ChartPlaybackMode mode)
        {
            if (_chartPlaybackMode == mode)
            {
                return;
            }

            _chartPlaybackMode = mode;
            _replayIsPlaying = false;
            _replayTimer.Stop();
            if (_chartPlaybackMode == ChartPlaybackMode.Replay)
            {
                ApplyReplaySpeedPreset();
            }
            UpdatePlaybackButtons();

            if (_chartPlaybackMode == ChartPlaybackMode.Live)
            {
                // Raised so the host cutoff events caused by this reset are ignored by
                // HandleReplayCutoffChanged. The finally block lowers it even if a host throws.
                _isApplyingReplayCutoff = true;
                try
                {
                    SetReplaySelectionState(false, null);
                }
                finally
                {
                    _isApplyingReplayCutoff = false;
                }

                // The flag is set only for the duration of this refresh, and the finally block
                // clears it, so later refreshes do not reset the viewport.
                _resetViewportOnLiveTransition = true;
                try
                {
                    if (!_refreshTimer.Enabled)
                    {
                        _refreshTimer.Start();
                    }
                    _replayTimer.Stop();
                    RefreshVisiblePanels(false, true);
                }
                finally
                {
                    _resetViewportOnLiveTransition = false;
                }
            }
            else
            {
                if (_refreshTimer.Enabled)
                {
                    _refreshTimer.Stop();
                }

                _isApplyingReplayCutoff = true;
                try
                {
                    SetReplaySelectionState(true, null);
                }
                finally
                {
                    _isApplyingReplayCutoff = false;
                }

                _lblStatus.Text = $"{DateTime.Now:HH:mm:ss} | Replay | Mod:Replay";
            }

            SaveWorkspaceUiState();
        }

        /// <summary>
        /// Switching into Replay first resets _replayIsPlaying to false, so the toggle below turns
        /// it on. A first press of Play in Live mode therefore enters Replay and starts playing at
        /// once.
        /// </summary>
        private void ToggleReplayPlayback()
        {
            if (_chartPlaybackMode != ChartPlaybackMode.Replay)
            {
                SetPlaybackMode(ChartPlaybackMode.Replay);
            }

            _replayIsPlaying = !_replayIsPlaying;

            if (_replayIsPlaying)
            {
                _replayTimer.Start();
            }
            else
            {
                _replayTimer.Stop();
            }

            UpdatePlaybackButtons();
            UpdateReplayStatusText();
        }

        /// <summary>
        /// Maps the preset text, trimmed and lower-cased, to a timer interval. A null or unknown
        /// preset gives 700. "2x" gives 350 and "3x" gives 233, which is 700 divided by 2 and by 3.
        /// "1s", "3s" and "5s" give 1000, 3000 and 5000. A null timer makes this a no-op.
        /// </summary>
        private void ApplyReplaySpeedPreset()
        {
            if (_replayTimer == null)
            {
                return;
            }

            switch ((_replaySpeedPreset ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "2x":
                    _replayTimer.Interval = 350;
                    break;
                case "3x":
                    _replayTimer.Interval = 233;
                    break;
                case "1s":
                    _replayTimer.Interval = 1000;
                    break;
                case "3s":
                    _replayTimer.Interval = 3000;
                    break;
                case "5s":
                    _replayTimer.Interval = 5000;
                    break;
                default:
                    _replayTimer.Interval = 700;
                    break;
            }
        }

        /// <summary>
        /// Moves the cutoff by step and clamps it to the range 0 to maxIndex. With 500 bars,
        /// maxIndex is 499 and a null cutoff starts from 498, so a step of 1 reaches 499, which
        /// ends playback and returns to Live. A negative step stops at 0.
        /// </summary>
        private void AdvanceReplay(int step)
        {
            if (_chartPlaybackMode != ChartPlaybackMode.Replay)
            {
                SetPlaybackMode(ChartPlaybackMode.Replay);
            }

            var maxIndex = GetReplayMaxIndex();
            // Only the pane branch of GetReplayMaxIndex can return -1, which happens when no
            // snapshot has any bars. There is then nothing to move.
            if (maxIndex < 0)
            {
                return;
            }

            var current = _replayCutoffIndex ?? Math.Max(0, maxIndex - 1);
            var next = Math.Max(0, Math.Min(maxIndex, current + step));
            SetReplayCutoff(next);
            SyncReplayViewportToCutoff(next);

            if (next >= maxIndex)
            {
                _replayIsPlaying = false;
                _replayTimer.Stop();
                SetPlaybackMode(ChartPlaybackMode.Live);
            }
            else
            {
                UpdatePlaybackButtons();
                UpdateReplayStatusText();
            }
        }

        /// <summary>
        /// The form's own snapshot wins when it has chart data. Its index is the larger of the
        /// replay source bar count and the chart bar count, minus 1 and floored at 0. Otherwise the
        /// largest such index across the pane snapshots is used, or -1 if there are none.
        /// </summary>
        private int GetReplayMaxIndex()
        {
            if (_lastSnapshot?.Grafik != null)
            {
                return Math.Max(0, Math.Max(_lastSnapshot.ReplaySourceBarCount, _lastSnapshot.Grafik.BarSayisi) - 1);
            }

            var maxIndex = -1;
            if (_chartPanes != null)
            {
                foreach (var pane in _chartPanes)
                {
                    if (pane?.LastSnapshot?.Grafik != null)
                    {
                        maxIndex = Math.Max(maxIndex, Math.Max(pane.LastSnapshot.ReplaySourceBarCount, pane.LastSnapshot.Grafik.BarSayisi) - 1);
                    }
                }
            }

            return maxIndex;
        }

        /// <summary>
        /// Setting a cutoff disarms selection. The visible panels are redrawn only while in Replay.
        /// The depth indicator info is refreshed only in depth mode 1, with the panel expanded and
        /// auto-refresh not paused. The guard flag suppresses the host echo events.
        /// </summary>
        private void SetReplayCutoff(int? cutoffIndex)
        {
            _isApplyingReplayCutoff = true;
            try
            {
                SetReplaySelectionState(false, cutoffIndex);
                if (_chartPlaybackMode == ChartPlaybackMode.Replay)
                {
                    RefreshVisiblePanels(false, true);
                }

                if (_depthPanelMode == 1 && !_depthPanelCollapsed && !_indicatorInfoAutoRefreshPaused)
                {
                    UpdateDepthIndicatorInfoAsync(true);
                }
            }
            finally
            {
                _isApplyingReplayCutoff = false;
            }
        }

        /// <summary>
        /// Pushes a non-negative cutoff to the main host and to each pane host that has a host.
        /// Null entries are skipped, and a negative index changes nothing.
        /// </summary>
        private void SyncReplayViewportToCutoff(int cutoffIndex)
        {
            if (cutoffIndex < 0)
            {
                return;
            }

            if (_chartHost != null)
            {
                _chartHost.ReplayCutoffIndex = cutoffIndex;
            }

            if (_chartPanes != null)
            {
                foreach (var pane in _chartPanes)
                {
                    if (pane?.Host == null)
                    {
                        continue;
                    }

                    pane.Host.ReplayCutoffIndex = cutoffIndex;
                }
            }
        }

        /// <summary>
        /// Writes the status only in Replay, showing "-" when there is no cutoff yet.
        /// </summary>
        private void UpdateReplayStatusText()
        {
            if (_chartPlaybackMode != ChartPlaybackMode.Replay)
            {
                return;
            }

            _lblStatus.Text = $"{DateTime.Now:HH:mm:ss} | Replay | Bar:{_replayCutoffIndex?.ToString() ?? "-"} | {(_replayIsPlaying ? "Play" : "Pause")}";
        }

        /// <summary>
        /// Keeps the form fields, the main host and every pane host in agreement. Panes without a
        /// host are skipped.
        /// </summary>
        private void SetReplaySelectionState(bool armed, int? cutoffIndex)
        {
            _replaySelectionArmed = armed;
            _replayCutoffIndex = cutoffIndex;
            if (_chartHost != null)
            {
                _chartHost.ReplaySelectionArmed = armed;
                _chartHost.ReplayCutoffIndex = cutoffIndex;
            }

            if (_chartPanes != null)
            {
                foreach (var pane in _chartPanes)
                {
                    if (pane?.Host == null)
                    {
                        continue;
                    }

                    pane.Host.ReplaySelectionArmed = armed;
                    pane.Host.ReplayCutoffIndex = cutoffIndex;
                }
            }
        }

        /// <summary>
        /// Handles a cutoff chosen on a chart host. It applies that cutoff everywhere, switches to
        /// Replay and stops the live refresh. The mode is set directly rather than through
        /// SetPlaybackMode, so the speed preset is not reapplied and the UI state is not saved
        /// here.
        /// </summary>
        private void HandleReplayCutoffChanged(object sender, EventArgs e)
        {
            // Skips the events that the form itself caused while applying a cutoff, which would
            // otherwise feed the change back into SetReplayCutoff.
            if (_isApplyingReplayCutoff)
            {
                return;
            }

            if (!(sender is TradeWorkspaceChartHost host))
            {
                return;
            }

            var cutoffIndex = host.ReplayCutoffIndex;
            SetReplayCutoff(cutoffIndex);
            _chartPlaybackMode = ChartPlaybackMode.Replay;
            UpdatePlaybackButtons();
            if (_refreshTimer.Enabled)
            {
                _refreshTimer.Stop();
            }
            _replaySelectionArmed = false;
            _replayCutoffIndex = cutoffIndex;
            UpdateReplayStatusText();
        }
    }
}
