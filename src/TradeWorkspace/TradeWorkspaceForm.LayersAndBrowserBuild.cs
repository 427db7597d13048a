/*
 * Builds parts of the trade workspace form's UI: chart toolbar buttons, the symbol search box, the
 * market tab strip, the symbol grid, an order ticket panel and small cards. It also holds the
 * indicator layer list and starts a background chart data download. CreateDefaultLayers seeds the
 * layers. ToggleLayer flips one layer's visibility and restyles the toolbar through
 * RefreshLayerToolbarState, which finds each layer's controls by their "LayerChip_", "LayerEye_"
 * and "LayerGear_" names. For Pivot1453 it also swaps the bar count through
 * ApplyPivot1453BarCountState before asking for a chart refresh and saving UI state.
 * StartChartDataCompletion downloads four periods on a worker thread and passes the result back to
 * the UI thread with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using Newtonsoft.Json;
using ideal.GrafikAyarlar;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm : Form
    {
        /// <summary>
        /// Fullscreen toggle for the chart toolbar, drawn as a glyph in a fixed 28x28 bordered box;
        /// AutoSize is off so the size does not follow the text.
        /// </summary>
        private Label BuildFullscreenButton()
        {
            return new Label
            {
                Name = "ChartFullscreenButton",
                Text = "⛶",
                Width = 28,
                Height = 28,
                Dock = DockStyle.None,
                Margin = new Padding(4, 0, 0, 0),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Symbol", 11, FontStyle.Regular),
                TextAlign = ContentAlignment.MiddleCenter,
                BorderStyle = BorderStyle.FixedSingle,
                Cursor = Cursors.Hand,
                AutoSize = false
            };
        }

        /// <summary>
        /// Smaller 24x24 fullscreen toggle that takes its back and fore colours from the theme
        /// helpers at the moment it is created.
        /// </summary>
        private Label BuildMode3FullscreenButton()
        {
            return new Label
            {
                Name = "Mode3FullscreenButton",
                Text = "⛶",
                Width = 24,
                Height = 24,
                Margin = new Padding(0, 2, 4, 0),
                Font = new Font("Segoe UI Symbol", 9, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                BorderStyle = BorderStyle.FixedSingle,
                Cursor = Cursors.Hand,
                AutoSize = false,
                BackColor = GetButtonBackColor(),
                ForeColor = GetMutedTextColor()
            };
        }

        /// <summary>
        /// Label used as the data completion button. It registers its tooltip on the shared
        /// _toolTip, so that field must already exist when this is called.
        /// </summary>
        private Label BuildDataCompleteButton()
        {
            var label = new Label
            {
                Name = "ChartDataCompleteButton",
                Text = "Veri Tamamla",
                Width = 110,
                Height = 28,
                Dock = DockStyle.None,
                Margin = new Padding(4, 0, 4, 0),
                Padding = new Padding(8, 4, 8, 4),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                TextAlign = ContentAlignment.MiddleCenter,
                BorderStyle = BorderStyle.FixedSingle,
                Cursor = Cursors.Hand,
                AutoSize = false,
                BackColor = GetButtonBackColor(),
                ForeColor = GetMutedTextColor()
            };
            _toolTip.SetToolTip(label, "Açık sembolün 1 / 5 / 60 / G verisini tamamla");
            return label;
        }

        /// <summary>
        /// Starts one data completion run for the current chart symbol. It returns at once if a run
        /// is already going, if there is no _sistem, or if the form is disposed.
        /// </summary>
        private void StartChartDataCompletion()
        {
            if (_isChartDataCompleting || _sistem == null || IsDisposed)
                return;

            // An empty result means neither the chart nor the text box had a symbol, so only a
            // status message is shown.
            string symbol = ResolveChartDataSymbol();
            if (string.IsNullOrWhiteSpace(symbol))
            {
                if (_lblStatus != null)
                    _lblStatus.Text = "Veri Tamamlama: sembol boş.";
                return;
            }

            // The busy flag is set on the UI thread before the task starts, so a second click is
            // turned away by the guard above until the run resets it.
            _isChartDataCompleting = true;
            if (_btnChartDataComplete != null)
                _btnChartDataComplete.Enabled = false;
            if (_lblStatus != null)
            {
                _lblStatus.Text = "Veri Tamamlama başladı: " + symbol;
                // Refresh repaints the status at once, so the start message shows before any
                // download work begins.
                _lblStatus.Refresh();
            }

            // Each period text is passed as given to GrafikVerisiIndir, one call per entry, in
            // this order.
            string[] periods = new[] { "1", "5", "60", "G" };
            // Runs on the thread pool so the form stays responsive. It only counts results and
            // does not touch controls until it marshals back.
            System.Threading.Tasks.Task.Run(() =>
            {
                int ok = 0;
                int fail = 0;
                foreach (var periodText in periods)
                {
                    // Each period is tried on its own. Any exception, including a failed cast of
                    // _sistem, adds to fail and the loop goes on. For example, if only "60"
                    // throws, the status reports 3 successes and 1 error.
                    try
                    {
                        ((cxSistem)_sistem).GrafikVerisiIndir(symbol, periodText);
                        ok++;
                    }
                    catch
                    {
                        fail++;
                    }
                }

                // BeginInvoke needs a live window handle, so the UI update is only queued when the
                // form still has one.
                if (!IsDisposed && IsHandleCreated)
                {
                    try
                    {
                        // BeginInvoke queues the delegate and returns without waiting, so the
                        // worker thread finishes while the UI thread applies the result.
                        BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                if (_lblStatus != null)
                                {
                                    _lblStatus.Text = string.Format("Veri Tamamlama bitti: {0} | Başarılı: {1} Hata: {2}", symbol, ok, fail);
                                    _lblStatus.Refresh();
                                }

                                // Passes true, the same flag ToggleLayer passes as forceReload, so
                                // the chart is asked to reload after the download.
                                RequestChartRefresh(true);
                            }
                            finally
                            {
                                // Runs in finally so the button and busy flag are restored even if
                                // the status update or the refresh throws.
                                if (_btnChartDataComplete != null)
                                    _btnChartDataComplete.Enabled = true;
                                _isChartDataCompleting = false;
                            }
                        }));
                    }
                    catch
                    {
                        // BeginInvoke can throw if the handle goes away between the check and the
                        // call; the button and busy flag are then reset here instead.
                        if (_btnChartDataComplete != null)
                            _btnChartDataComplete.Enabled = true;
                        _isChartDataCompleting = false;
                    }
                }
                else
                {
                    // With no usable handle there is nothing to marshal to, so only the state is
                    // reset.
                    if (_btnChartDataComplete != null)
                        _btnChartDataComplete.Enabled = true;
                    _isChartDataCompleting = false;
                }
            });
        }

        /// <summary>
        /// Builds the symbol passed to the download. The chart host's symbol comes first and the
        /// text box is the fallback. The ?? only skips null, so an empty CurrentSymbol does not
        /// fall back. A symbol already holding an apostrophe is taken as market-qualified.
        /// Otherwise a non-blank _market is joined with an apostrophe: "ABC" with market "M" gives
        /// "M'ABC".
        /// </summary>
        private string ResolveChartDataSymbol()
        {
            string rawSymbol = (_chartHost != null ? _chartHost.CurrentSymbol : null) ?? (_txtSymbol != null ? _txtSymbol.Text : null);
            string symbol = (rawSymbol ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(symbol))
                return string.Empty;

            if (symbol.Contains("'"))
                return symbol;

            string market = (_market ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(market))
                return market + "'" + symbol;

            return symbol;
        }

        /// <summary>
        /// Four layers, with Formasyon and TrendYon visible at start. Their names are also used to
        /// match settings dialogs and to build control names.
        /// </summary>
        private static List<WorkspaceLayerItem> CreateDefaultLayers()
        {
            return new List<WorkspaceLayerItem>
            {
                new WorkspaceLayerItem { Name = "Formasyon", Flag = WorkspaceIndicatorLayer.Formasyon, Visible = true },
                new WorkspaceLayerItem { Name = "TrendYon", Flag = WorkspaceIndicatorLayer.TrendYon, Visible = true },
                new WorkspaceLayerItem { Name = "Ftrend", Flag = WorkspaceIndicatorLayer.Ftrend, Visible = false },
                new WorkspaceLayerItem { Name = "Pivot1453", Flag = WorkspaceIndicatorLayer.Pivot1453, Visible = false }
            };
        }

        /// <summary>
        /// Strips spaces so a layer name can be part of a control name: "Trend Yon" becomes
        /// "TrendYon", and null becomes an empty string.
        /// </summary>
        private static string GetLayerControlKey(string layerName)
        {
            return (layerName ?? string.Empty).Replace(" ", string.Empty);
        }

        /// <summary>
        /// Case-insensitive lookup; returns the first layer with that name, or null if none
        /// matches.
        /// </summary>
        private WorkspaceLayerItem FindLayer(string layerName)
        {
            return _layers.FirstOrDefault(x => string.Equals(x.Name, layerName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Flips one layer, then restyles the toolbar. The depth indicator info is updated only
        /// when the depth panel is in mode 1 and expanded. Pivot1453 adjusts the bar count, the
        /// chart is refreshed unless the form is initializing, and UI state is saved. An unknown
        /// name does nothing.
        /// </summary>
        private void ToggleLayer(string layerName)
        {
            WorkspaceLayerItem layer = FindLayer(layerName);
            if (layer == null)
                return;

            layer.Visible = !layer.Visible;
            RefreshLayerToolbarState();
            if (_depthPanelMode == 1 && !_depthPanelCollapsed)
                UpdateDepthIndicatorInfoAsync(false);
            bool forceReload = false;
            // Only Pivot1453 can force a reload, and only when its bar count change actually
            // altered the value.
            if (string.Equals(layerName, "Pivot1453", StringComparison.OrdinalIgnoreCase))
                forceReload = ApplyPivot1453BarCountState(layer.Visible);
            // During initialization the refresh is skipped, but the toggled state is still saved.
            if (!_isInitializing)
                RequestChartRefresh(forceReload);
            SaveWorkspaceUiState();
        }

        /// <summary>
        /// Showing Pivot1453 remembers the current bar count and targets 10000. Hiding it restores
        /// the remembered count and clears it. Example: Value 500 and Maximum 5000: on show, 500 is
        /// saved and the target is clamped to 5000. On hide, it goes back to 500. Returns true only
        /// when the control's value was changed.
        /// </summary>
        private bool ApplyPivot1453BarCountState(bool visible)
        {
            if (_numBarCount == null)
                return false;

            int targetBarCount;
            if (visible)
            {
                // Saves only when nothing is saved yet, so a second show does not overwrite the
                // first count with the raised one.
                if (!_savedPivot1453BarCount.HasValue)
                    _savedPivot1453BarCount = (int)_numBarCount.Value;
                targetBarCount = 10000;
            }
            else
            {
                // Hiding with nothing saved leaves the bar count as it is.
                if (!_savedPivot1453BarCount.HasValue)
                    return false;

                targetBarCount = _savedPivot1453BarCount.Value;
                _savedPivot1453BarCount = null;
            }

            // Clamped because NumericUpDown throws ArgumentOutOfRangeException when Value is set
            // outside Minimum..Maximum.
            targetBarCount = Math.Max((int)_numBarCount.Minimum, Math.Min((int)_numBarCount.Maximum, targetBarCount));
            // No change means no reload is needed, so the caller gets false.
            if ((int)_numBarCount.Value == targetBarCount)
                return false;

            _baseBarCount = targetBarCount;
            // Raises _isInitializing while the value and pane counts change, so code checking the
            // flag sees the change as programmatic. The previous value, not false, is restored, so
            // a call made during real initialization keeps the flag on.
            bool previousInit = _isInitializing;
            _isInitializing = true;
            try
            {
                _numBarCount.Value = targetBarCount;
                SyncChartPaneBarCounts(targetBarCount);
            }
            finally
            {
                _isInitializing = previousInit;
            }

            return true;
        }

        /// <summary>
        /// Opens the settings dialog for the named layer. Formasyon and Ftrend refresh the chart
        /// only when the dialog returns OK. Pivot1453 refreshes after the dialog whatever it
        /// returns. Any other name, TrendYon included, opens nothing.
        /// </summary>
        private void ShowLayerSettings(string layerName)
        {
            if (string.Equals(layerName, "Formasyon", StringComparison.OrdinalIgnoreCase))
            {
                // The dialog is modal and owned by this form, and the using block disposes it
                // after it closes.
                using (var dialog = new TradeWorkspaceFormasyonSettingsForm(_theme, TradeWorkspaceFormasyonSettingsStore.Current))
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        RequestChartRefresh(true);
                }
                return;
            }

            if (string.Equals(layerName, "Ftrend", StringComparison.OrdinalIgnoreCase))
            {
                using (var dialog = new TradeWorkspaceFtrendSettingsForm(_theme, TradeWorkspaceFtrendSettingsStore.Current))
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        RequestChartRefresh(true);
                }
                return;
            }

            if (string.Equals(layerName, "Pivot1453", StringComparison.OrdinalIgnoreCase))
            {
                var cfg = TradeWorkspacePivot1453SettingsStore.Current;
                using (var dialog = new TradeWorkspacePivot1453AyarlarForm(_theme))
                {
                    dialog.ShowDialog(this);
                    RequestChartRefresh(true);
                }
            }
        }

        /// <summary>
        /// Restyles the indicator toolbar to match _layers. The dropdown button is highlighted
        /// while its panel is visible. Each layer's chip, eye and gear are then found by name, and
        /// a layer is skipped if any of the three is missing or of another type. It finishes by
        /// updating the mode-3 selection dropdown.
        /// </summary>
        private void RefreshLayerToolbarState()
        {
            if (IsDisposed)
                return;

            if (_indicatorDropdownButton != null)
            {
                _indicatorDropdownButton.BackColor = _indicatorDropdownPanel != null && _indicatorDropdownPanel.Visible
                    ? (_theme == WorkspaceTheme.Dark ? Color.FromArgb(24, 31, 40) : Color.FromArgb(232, 238, 246))
                    : GetButtonBackColor();
                _indicatorDropdownButton.ForeColor = GetMutedTextColor();
            }

            foreach (WorkspaceLayerItem layer in _layers)
            {
                string key = GetLayerControlKey(layer.Name);
                // Passing true makes Find search all nested controls, so each layer costs three
                // full searches of the form's control tree.
                Control[] chips = Controls.Find("LayerChip_" + key, true);
                Control[] eyes = Controls.Find("LayerEye_" + key, true);
                Control[] gears = Controls.Find("LayerGear_" + key, true);
                var chip = chips.FirstOrDefault() as TableLayoutPanel;
                var eye = eyes.FirstOrDefault() as Label;
                var gear = gears.FirstOrDefault() as Label;
                if (chip == null || eye == null || gear == null)
                    continue;

                chip.BackColor = layer.Visible
                    ? (_theme == WorkspaceTheme.Dark ? Color.FromArgb(24, 31, 40) : Color.FromArgb(232, 238, 246))
                    : (_theme == WorkspaceTheme.Dark ? Color.FromArgb(18, 24, 31) : Color.FromArgb(243, 246, 250));

                // A visible layer gets a filled dot and strong colours; a hidden one gets a hollow
                // dot and muted colours.
                eye.Text = layer.Visible ? "◉" : "○";
                eye.ForeColor = layer.Visible ? (_theme == WorkspaceTheme.Dark ? Color.FromArgb(228, 232, 236) : Color.FromArgb(32, 41, 52)) : GetMutedTextColor();
                gear.ForeColor = layer.Visible ? GetStrongTextColor() : GetMutedTextColor();
                foreach (Control child in chip.Controls)
                {
                    var label = child as Label;
                    // Eye and gear are skipped by name since their colours were set above; every
                    // other label in the chip, such as the layer name, is recoloured.
                    if (label == null || label.Name == eye.Name || label.Name == gear.Name)
                        continue;
                    label.ForeColor = layer.Visible ? GetStrongTextColor() : GetMutedTextColor();
                }
            }

            RefreshMode3SelectionDropdownState();
        }

        /// <summary>
        /// A single 30px cell holding the symbol text box. Multiline is on, which lets the box use
        /// its 36px minimum height instead of the height set by its font. CharacterCasing.Upper
        /// turns typed letters into capitals.
        /// </summary>
        private Control BuildSearchBox()
        {
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 1,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = Color.Transparent,
                RowStyles = { new RowStyle(SizeType.Absolute, 30F) },
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100F) }
            };

            var input = new WorkspaceSearchTextBox
            {
                Name = "SymbolSearchText",
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                BackColor = Color.FromArgb(20, 27, 36),
                ForeColor = Color.FromArgb(108, 117, 128),
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 11.5F),
                Text = string.Empty,
                MinimumSize = new Size(0, 36),
                Multiline = true,
                CharacterCasing = CharacterCasing.Upper
            };

            root.Controls.Add(input, 0, 0);
            return root;
        }

        /// <summary>
        /// Two rows: the tab viewport fills the space and a 3px bottom row holds the custom
        /// horizontal scroll bar.
        /// </summary>
        private Control BuildMarketTabStrip()
        {
            var host = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 2, 0, 4),
                BackColor = Color.FromArgb(14, 18, 24),
                RowCount = 2,
                ColumnCount = 1,
                RowStyles =
                {
                    new RowStyle(SizeType.Percent, 100F),
                    new RowStyle(SizeType.Absolute, 3F)
                }
            };

            var viewport = new Panel
            {
                Name = "MarketTabViewport",
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                BackColor = Color.FromArgb(14, 18, 24)
            };

            // The flow panel auto-sizes without wrapping and sits at 0,0 in a plain panel instead
            // of being docked, so it can grow wider than the viewport.
            var flow = new FlowLayoutPanel
            {
                Name = "MarketTabPanel",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = Color.FromArgb(14, 18, 24),
                Location = new Point(0, 0)
            };
            viewport.Controls.Add(flow);

            host.Controls.Add(viewport, 0, 0);
            host.Controls.Add(new WorkspaceHorizontalScrollBar
            {
                Name = "MarketTabScrollBar",
                Dock = DockStyle.Fill,
                Margin = new Padding(8, 0, 8, 0),
                Height = 3
            }, 0, 1);
            return host;
        }

        /// <summary>
        /// The second column is 0px wide and its scroll bar starts hidden and disabled, so at build
        /// time the grid gets the full width.
        /// </summary>
        private Control BuildSymbolGridHost()
        {
            return new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = Color.FromArgb(14, 18, 24),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Percent, 100F),
                    new ColumnStyle(SizeType.Absolute, 0F)
                },
                Controls =
                {
                    { BuildSymbolGrid(), 0, 0 },
                    {
                        new WorkspaceScrollBar
                        {
                            // Each { control, column, row } entry in this Controls initializer
                            // calls the TableLayoutPanel collection's Add(control, column, row).
                            Name = "SymbolGridScrollBar",
                            Dock = DockStyle.Fill,
                            Margin = new Padding(2, 0, 0, 0),
                            Width = 0,
                            Visible = false,
                            Enabled = false
                        }, 1, 0
                    }
                }
            };
        }

        /// <summary>
        /// Read-only grid with one full-row selection and no row headers. Because the columns use
        /// Fill mode, their widths are set by FillWeight. The visible weights are 14+16+50+55+45+52
        /// = 232, so Sembol gets 50/232, about 21.6% of the width.
        /// </summary>
        private Control BuildSymbolGrid()
        {
            var grid = new WorkspaceSymbolGrid
            {
                Name = "SymbolGrid",
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                MultiSelect = false,
                ReadOnly = true,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = Color.FromArgb(20, 27, 36),
                BorderStyle = BorderStyle.None,
                ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single,
                EnableHeadersVisualStyles = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowTemplate = { Height = 24 },
                ScrollBars = ScrollBars.Vertical,
                StandardTab = true
            };

            var colFav = new DataGridViewTextBoxColumn
            {
                Name = "Favori",
                HeaderText = "",
                Width = 30,
                FillWeight = 14F,
                SortMode = DataGridViewColumnSortMode.Automatic
            };
            var colTakip = new DataGridViewTextBoxColumn
            {
                Name = "Takip",
                HeaderText = "",
                Width = 34,
                FillWeight = 16F,
                SortMode = DataGridViewColumnSortMode.Automatic
            };
            var colSembol = new DataGridViewTextBoxColumn
            {
                Name = "Sembol",
                HeaderText = "Sembol",
                Width = 50,
                FillWeight = 50F,
                SortMode = DataGridViewColumnSortMode.Automatic
            };
            var colSon = new DataGridViewTextBoxColumn
            {
                Name = "Son",
                HeaderText = "Son",
                FillWeight = 55F,
                SortMode = DataGridViewColumnSortMode.Automatic
            };
            var colPct = new DataGridViewTextBoxColumn
            {
                Name = "Yuzde",
                HeaderText = "% Gün",
                FillWeight = 45F,
                SortMode = DataGridViewColumnSortMode.Automatic
            };
            var colTakipKar = new DataGridViewTextBoxColumn
            {
                Name = "TakipKar",
                HeaderText = "Takip%",
                FillWeight = 52F,
                SortMode = DataGridViewColumnSortMode.Automatic
            };
            // Hidden columns such as Market and Zigzag5No take no share of the fill width, but
            // their cells can still hold values under these column names.
            var colMarket = new DataGridViewTextBoxColumn
            {
                Name = "Market",
                HeaderText = "Mkt",
                FillWeight = 42F,
                SortMode = DataGridViewColumnSortMode.Automatic,
                Visible = false
            };
            var colZigzag5 = new DataGridViewTextBoxColumn
            {
                Name = "Zigzag5No",
                HeaderText = "Zigzag5No",
                FillWeight = 58F,
                SortMode = DataGridViewColumnSortMode.Automatic,
                Visible = false
            };

            // AddRange fixes the column order, which is also the default left-to-right display
            // order.
            grid.Columns.AddRange(new DataGridViewColumn[] { colFav, colTakip, colSembol, colSon, colPct, colTakipKar, colMarket, colZigzag5 });
            return grid;
        }

        /// <summary>
        /// A 2x5 grid with every row at 20% height. The title spans both columns, rows 1 and 2 hold
        /// four input-like fields, and row index 3 gets no control, leaving a gap above the two
        /// buttons.
        /// </summary>
        private Control BuildOrderTicketPanel()
        {
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 5,
                Padding = new Padding(8),
                BackColor = Color.FromArgb(20, 27, 36)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            for (int i = 0; i < 5; i++)
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 20F));

            Label title = BuildSmallLabel("Analiz Ticket");
            root.Controls.Add(title, 0, 0);
            root.SetColumnSpan(title, 2);
            root.Controls.Add(BuildInputLike("Fiyat"), 0, 1);
            root.Controls.Add(BuildInputLike("Miktar"), 1, 1);
            root.Controls.Add(BuildInputLike("Risk"), 0, 2);
            root.Controls.Add(BuildInputLike("TP/SL"), 1, 2);
            root.Controls.Add(BuildActionButton("AL Senaryo", null, 120), 0, 4);
            root.Controls.Add(BuildActionButton("SAT Senaryo", null, 120), 1, 4);

            return root;
        }

        /// <summary>
        /// Card with a fixed 26px title docked at the top and the body text filling the rest,
        /// inside 12px padding.
        /// </summary>
        private Panel BuildMiniCard(string title, string body)
        {
            return new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(20, 27, 36),
                Padding = new Padding(12),
                Controls =
                {
                    new Label
                    {
                        Dock = DockStyle.Top,
                        Height = 26,
                        Text = title,
                        Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold),
                        ForeColor = Color.White
                    },
                    new Label
                    {
                        Dock = DockStyle.Fill,
                        Text = body,
                        ForeColor = Color.FromArgb(148, 163, 184)
                    }
                }
            };
        }

        /// <summary>
        /// Bold 26px header label docked to the top of whatever container it is added to.
        /// </summary>
        private Label BuildSectionLabel(string text)
        {
            return new Label
            {
                Dock = DockStyle.Top,
                Height = 26,
                Font = new Font("Segoe UI Semibold", 10.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(240, 244, 248),
                Text = text
            };
        }
    }
}
