/*
 * Builds the right-hand symbol panel of the trade workspace and switches it between three content
 * modes and a collapsed state. BuildRightPanel places a toolbar above a content host that stacks
 * three filled children: the search, market tab and symbol grid view for mode 1; the trend
 * commentary and performance ledger for mode 2; and the analysis lines for mode 3. The toolbar's
 * mode buttons call SetSymbolPanelMode. That method records _symbolPanelMode, recolors the
 * buttons, resets or cancels per-mode state, refreshes the active view and saves the UI state.
 * ToggleSymbolPanelCollapsed shrinks or restores the _workspaceCenterRight split container,
 * keeping the previous splitter position in saved fields so it can be restored later.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm
    {
        /// <summary>
        /// Builds the whole right panel and returns its root; the toolbar and all three mode hosts
        /// are stored in fields for later mode switching.
        /// </summary>
        private Control BuildRightPanel()
        {
            // Two rows: a fixed 34-pixel row holding the toolbar and a percent row that gives all
            // remaining height to the content host, with 10 pixels of padding on every side.
            TableLayoutPanel rightHost = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
                BackColor = ColorTranslator.FromHtml("#0E1218"),
                Padding = new Padding(10),
                RowStyles =
                {
                    new RowStyle(SizeType.Absolute, 34f),
                    new RowStyle(SizeType.Percent, 100f)
                },
                Controls =
                {
                    { BuildSymbolPanelToolbar(), 0, 0 }
                }
            };

            // Shared parent for the three mode views; each child is docked Fill, so they overlap
            // in the same area and the shown mode depends on which child is visible.
            _symbolPanelContentHost = new Panel()
            {
                Dock = DockStyle.Fill,
                BackColor = ColorTranslator.FromHtml("#0E1218"),
                Margin = new Padding(0),
                Padding = new Padding(0)
            };

            // Mode 1 layout: a search row, a market tab row, then the symbol grid taking the rest
            // of the height.
            _symbolPanelMode1ContentHost = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                RowCount = 3,
                ColumnCount = 1,
                BackColor = ColorTranslator.FromHtml("#0E1218"),
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            // Two fixed 36-pixel rows for the search box and the tab strip; the third,
            // percent-sized row lets the grid grow with the panel.
            _symbolPanelMode1ContentHost.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            _symbolPanelMode1ContentHost.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            _symbolPanelMode1ContentHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // Each control gets an explicit row, so placement does not depend on the order of
            // these Add calls.
            _symbolPanelMode1ContentHost.Controls.Add(BuildSearchBox(), 0, 0);
            _symbolPanelMode1ContentHost.Controls.Add(BuildMarketTabStrip(), 0, 1);
            _symbolPanelMode1ContentHost.Controls.Add(BuildSymbolGridHost(), 0, 2);
            _symbolPanelContentHost.Controls.Add(_symbolPanelMode1ContentHost);

            // BuildSymbolPanelCommentaryHost returns the existing field when it is already set, so
            // a repeated build reuses the same commentary host instead of creating a second one.
            _symbolPanelCommentaryHost = BuildSymbolPanelCommentaryHost();
            _symbolPanelContentHost.Controls.Add(_symbolPanelCommentaryHost);

            // Same reuse rule as the commentary host: an existing analysis host is returned as is.
            _symbolPanelAnalysisHost = BuildSymbolPanelAnalysisHost();
            _symbolPanelContentHost.Controls.Add(_symbolPanelAnalysisHost);

            rightHost.Controls.Add(_symbolPanelContentHost, 0, 1);
            // The toolbar, and the SetSymbolPanelMode(1) call inside it, were built in the
            // rightHost initializer before any content host existed, so the state is applied again
            // here once all three hosts are attached.
            ApplySymbolPanelState();
            return rightHost;
        }

        /// <summary>
        /// Creates the toolbar only once; later calls return the cached _symbolPanelToolbar and do
        /// not reset the mode again.
        /// </summary>
        private Control BuildSymbolPanelToolbar()
        {
            if (_symbolPanelToolbar != null)
            {
                return _symbolPanelToolbar;
            }

            // Column 0 takes all the width left after column 1's fixed 60 pixels, which holds the
            // collapse toggle.
            TableLayoutPanel toolbar = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = ColorTranslator.FromHtml("#0E1218"),
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60f));

            // Non-wrapping left-to-right strip, so the buttons stay on one line and appear in the
            // order they are added.
            FlowLayoutPanel modeHost = new FlowLayoutPanel()
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = false,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = Color.Transparent
            };

            // The mode buttons must exist before SetSymbolPanelMode(1) runs at the end of this
            // method, because that call colors only buttons that are non-null.
            _symbolPanelMode1Button = BuildSymbolPanelModeButton("1", 1);
            _symbolPanelMode2Button = BuildSymbolPanelModeButton("2", 2);
            _symbolPanelMode3Button = BuildSymbolPanelModeButton("3", 3);
            _symbolPanelFullscreenToggleButton = BuildSymbolPanelFullscreenToggleButton();
            _symbolPanelToggleButton = BuildSymbolPanelToggleButton();

            // The fullscreen toggle is added first, so it sits left of the 1, 2 and 3 mode
            // buttons.
            modeHost.Controls.Add(_symbolPanelFullscreenToggleButton);
            modeHost.Controls.Add(_symbolPanelMode1Button);
            modeHost.Controls.Add(_symbolPanelMode2Button);
            modeHost.Controls.Add(_symbolPanelMode3Button);

            // Added first, the toggle wins the shared cell (0,0) when the panel is collapsed.
            toolbar.Controls.Add(_symbolPanelToggleButton, 1, 0);
            toolbar.Controls.Add(modeHost, 0, 0);

            // The field is set before SetSymbolPanelMode runs, so any later call of this method
            // sees the cached toolbar.
            _symbolPanelToolbar = toolbar;
            // Selects mode 1 as the starting mode; SetSymbolPanelMode also calls
            // SaveWorkspaceUiState, so building the toolbar saves that mode.
            SetSymbolPanelMode(1);
            return toolbar;
        }

        /// <summary>
        /// Makes a 24x24 label that acts as a mode button; the lambda captures mode, so a click on
        /// the "2" label always calls SetSymbolPanelMode(2), and Tag stores the same number.
        /// </summary>
        private Label BuildSymbolPanelModeButton(string text, int mode)
        {
            Label button = new Label()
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
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Tag = mode
            };
            button.Click += delegate
            {
                SetSymbolPanelMode(mode);
            };
            // Mode 1 gets a plain tooltip; the other modes get the same base text with the mode
            // number appended, for example "Sembol paneli modu 3".
            _toolTip.SetToolTip(button, mode == 1 ? "Sembol paneli" : "Sembol paneli modu " + mode);
            return button;
        }

        /// <summary>
        /// Builds the fullscreen label with the same 24x24 size and styling as the mode buttons; a
        /// click only forwards to ToggleBrowserFullscreen.
        /// </summary>
        private Label BuildSymbolPanelFullscreenToggleButton()
        {
            Label button = new Label()
            {
                AutoSize = false,
                Width = 24,
                Height = 24,
                Margin = new Padding(0, 2, 4, 0),
                Text = "⛶",
                TextAlign = ContentAlignment.MiddleCenter,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = GetPanelColor(),
                ForeColor = GetMutedTextColor(),
                Font = new Font("Segoe UI Symbol", 9f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            button.Click += delegate
            {
                ToggleBrowserFullscreen();
            };
            _toolTip.SetToolTip(button, "Sağ panel tam ekran / küçült");
            return button;
        }

        /// <summary>
        /// The collapse toggle is 42 pixels wide with a 3-pixel left margin, which fits in the
        /// toolbar's fixed 60-pixel column; a click forwards to ToggleSymbolPanelCollapsed.
        /// </summary>
        private Label BuildSymbolPanelToggleButton()
        {
            Label button = new Label()
            {
                AutoSize = false,
                Width = 42,
                Height = 24,
                Margin = new Padding(3, 3, 0, 0),
                Text = "◁◁",
                TextAlign = ContentAlignment.MiddleCenter,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = GetPanelColor(),
                ForeColor = GetMutedTextColor(),
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            button.Click += delegate
            {
                ToggleSymbolPanelCollapsed();
            };
            _toolTip.SetToolTip(button, "Sembol paneli küçült / aç");
            return button;
        }

        /// <summary>
        /// Builds the mode 2 view once and returns the existing host on later calls; it starts
        /// hidden, like the analysis host.
        /// </summary>
        private Panel BuildSymbolPanelCommentaryHost()
        {
            if (_symbolPanelCommentaryHost != null)
            {
                return _symbolPanelCommentaryHost;
            }

            Panel host = new Panel()
            {
                Dock = DockStyle.Fill,
                Visible = false,
                BackColor = GetPanelColor(),
                Margin = new Padding(0),
                Padding = new Padding(12)
            };

            // Six rows from the top: the title (30), warning heading (24), multi-line warning body
            // (96), position heading (28), result (34), and the ledger section taking the rest.
            TableLayoutPanel layout = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 6,
                BackColor = GetPanelColor(),
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 96f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            // Kept in a field so the trend title can be rewritten later; "Trend: -" is only the
            // text shown before any update.
            _symbolPanelCommentaryTitleLabel = new Label()
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                Text = "Trend: -",
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = GetForeColorForTheme(),
                BackColor = Color.Transparent,
                Margin = new Padding(0)
            };

            // These three labels are local and named but not kept in fields, so code elsewhere can
            // reach them only by searching for their Name.
            Label warningLabel = new Label()
            {
                Name = "Mode2WarningLabel",
                Dock = DockStyle.Fill,
                AutoSize = false,
                Text = "! Dikkat :",
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = ColorTranslator.FromHtml("#DC4646"),
                BackColor = Color.Transparent,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };

            // The body text has explicit line breaks and is top-aligned, so the fixed 96-pixel row
            // must be tall enough for all four lines at this font size.
            Label warningBodyLabel = new Label()
            {
                Name = "Mode2WarningBodyLabel",
                Dock = DockStyle.Fill,
                AutoSize = false,
                Text = "Trend Pozisyon sistemi GriNokta ve buy/sell stop \r\nçizgisine göre uyarlıdır ikisi üstünde ise yukarı\r\naltında ise aşağı trendi ifade eder\r\nkar al pozisyonuna göre hareket etmez",
                TextAlign = ContentAlignment.TopLeft,
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                ForeColor = ColorTranslator.FromHtml("#78828C"),
                BackColor = Color.Transparent,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };

            Label positionTitleLabel = new Label()
            {
                Name = "Mode2PositionTitleLabel",
                Dock = DockStyle.Fill,
                AutoSize = false,
                Text = "POZİSYON NEDİR",
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = ColorTranslator.FromHtml("#A0AAB4"),
                BackColor = Color.Transparent,
                Margin = new Padding(0)
            };

            // Starts empty and is kept in a field so the position result can be written into the
            // 34-pixel result row.
            _symbolPanelCommentaryResultLabel = new Label()
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                Text = "",
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                ForeColor = GetMutedTextColor(),
                BackColor = Color.Transparent,
                Margin = new Padding(0)
            };

            // Inner ledger layout: the status line (22), the commission and model inputs (28), the
            // action buttons (34), and the performance grid filling the rest.
            TableLayoutPanel tableLayout = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                BackColor = Color.Transparent,
                Margin = new Padding(0)
            };
            tableLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22f));
            tableLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            tableLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            tableLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            // Kept in a field so the status text can replace the initial placeholder during
            // calculation.
            _symbolPanelCommentaryStatusLabel = new Label()
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                Text = "Durum: Hazırlanıyor...",
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = GetMutedTextColor(),
                BackColor = Color.Transparent,
                Margin = new Padding(0)
            };

            FlowLayoutPanel topActions = new FlowLayoutPanel()
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = Color.Transparent,
                Margin = new Padding(0)
            };

            Label commissionLabel = new Label()
            {
                Dock = DockStyle.Left,
                AutoSize = true,
                Text = "Komisyon:",
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = ColorTranslator.FromHtml("#A0AAB4"),
                BackColor = Color.Transparent,
                Margin = new Padding(0, 0, 6, 0)
            };

            Label modelLabel = new Label()
            {
                Dock = DockStyle.Left,
                AutoSize = true,
                Text = "Model:",
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = ColorTranslator.FromHtml("#A0AAB4"),
                BackColor = Color.Transparent,
                Margin = new Padding(10, 0, 6, 0)
            };

            // Fixed-width drop-down list, so the user can pick only one of the three listed models
            // and cannot type free text.
            _symbolPanelCommentaryModelComboBox = new ComboBox()
            {
                Dock = DockStyle.Left,
                Width = 132,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = GetInputBackColor(),
                ForeColor = GetForeColorForTheme(),
                FlatStyle = FlatStyle.Flat
            };
            _symbolPanelCommentaryModelComboBox.Items.AddRange(new object[]
            {
                "Long/Short/Flat",
                "Long/Flat",
                "Short/Flat"
            });
            // The second item, "Long/Flat", is selected before the SelectedIndexChanged handler is
            // attached, so this initial choice does not run the handler.
            _symbolPanelCommentaryModelComboBox.SelectedIndex = 1;
            // Acts only while mode 2 is active. It reads the new model into
            // _symbolPanelCommentaryPerformanceModel, cancels any pending refresh and then resets
            // the ledger. Unlike the commission handler, it does not check _symbolPanelCollapsed,
            // but it redraws only when _lastSnapshot and its Grafik are both non-null.
            _symbolPanelCommentaryModelComboBox.SelectedIndexChanged += delegate(object sender, EventArgs e)
            {
                if (_symbolPanelMode != 2)
                {
                    return;
                }
                _symbolPanelCommentaryPerformanceModel = GetSelectedMode2PerformanceTradeModel();
                CancelMode2PerformanceRefresh();
                ResetMode2PerformanceLedger(true);
                if (_lastSnapshot != null && _lastSnapshot.Grafik != null)
                {
                    UpdateSymbolPanelCommentary();
                }
            };

            // Commission rate from 0 to 1 with four decimals; each arrow step is 0.001, so one
            // step up from the default 0.0004 gives 0.0014. NumericUpDown keeps the value within
            // Minimum and Maximum.
            _symbolPanelCommentaryCommissionUpDown = new NumericUpDown()
            {
                Dock = DockStyle.Left,
                Width = 80,
                DecimalPlaces = 4,
                Increment = 0.001M,
                Minimum = 0.0000M,
                Maximum = 1.0000M,
                Value = 0.0004M,
                TextAlign = HorizontalAlignment.Right,
                BackColor = GetInputBackColor(),
                ForeColor = GetForeColorForTheme(),
                BorderStyle = BorderStyle.FixedSingle
            };
            // Attached after Value is set in the initializer, so the default does not trigger an
            // update; later changes redraw the commentary only in mode 2 while the panel is
            // expanded.
            _symbolPanelCommentaryCommissionUpDown.ValueChanged += delegate(object sender, EventArgs e)
            {
                if (_symbolPanelMode != 2 || _symbolPanelCollapsed)
                {
                    return;
                }
                UpdateSymbolPanelCommentary();
            };

            // Fixed 72x32 button placed in the 34-pixel actions row; a click starts the mode 2
            // performance calculation.
            _symbolPanelCommentaryCalculateButton = new Button()
            {
                Dock = DockStyle.None,
                AutoSize = false,
                Width = 72,
                Height = 32,
                Text = "Hesapla",
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                BackColor = GetButtonBackColor(),
                ForeColor = GetMutedTextColor(),
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(10, 0, 0, 0),
                Padding = new Padding(0)
            };
            _symbolPanelCommentaryCalculateButton.FlatAppearance.BorderColor = GetBorderColor();
            _symbolPanelCommentaryCalculateButton.FlatAppearance.BorderSize = 1;
            _symbolPanelCommentaryCalculateButton.Click += delegate
            {
                StartMode2PerformanceCalculation();
            };

            // Same size and style as the calculate button; a click opens the full performance
            // table.
            _symbolPanelCommentaryFullTableButton = new Button()
            {
                Dock = DockStyle.None,
                AutoSize = false,
                Width = 72,
                Height = 32,
                Text = "Tümü",
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                BackColor = GetButtonBackColor(),
                ForeColor = GetMutedTextColor(),
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(10, 0, 0, 0),
                Padding = new Padding(0)
            };
            _symbolPanelCommentaryFullTableButton.FlatAppearance.BorderColor = GetBorderColor();
            _symbolPanelCommentaryFullTableButton.FlatAppearance.BorderSize = 1;
            _symbolPanelCommentaryFullTableButton.Click += delegate
            {
                ShowMode2PerformanceFullTable();
            };

            // Flow order gives the commission label and its input first, then the model label and
            // the combo box; the model label's 10-pixel left margin separates the two pairs.
            topActions.Controls.Add(commissionLabel);
            topActions.Controls.Add(_symbolPanelCommentaryCommissionUpDown);
            topActions.Controls.Add(modelLabel);
            topActions.Controls.Add(_symbolPanelCommentaryModelComboBox);

            // Holds the calculate and full-table buttons on one line; each has a 10-pixel left
            // margin.
            FlowLayoutPanel actionButtons = new FlowLayoutPanel()
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = Color.Transparent,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            actionButtons.Controls.Add(_symbolPanelCommentaryCalculateButton);
            actionButtons.Controls.Add(_symbolPanelCommentaryFullTableButton);

            // Read-only ledger grid with no new-row line, no row headers and single full-row
            // selection, and columns that stretch to fill the width.
            _symbolPanelCommentaryPerformanceGrid = new DataGridView()
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BorderStyle = BorderStyle.None,
                BackgroundColor = GetPanelColor(),
                GridColor = GetBorderColor(),
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                Margin = new Padding(0)
            };
            // The first argument of each column is its Name, which code can use to address cells,
            // such as Cells["Net"]; the second is the header text shown to the user.
            _symbolPanelCommentaryPerformanceGrid.Columns.Add("BarNo", "Bar No");
            _symbolPanelCommentaryPerformanceGrid.Columns.Add("Islem", "İşlem");
            _symbolPanelCommentaryPerformanceGrid.Columns.Add("Fiyat", "İşlem Fiyatı");
            _symbolPanelCommentaryPerformanceGrid.Columns.Add("Komisyon", "Komisyon");
            _symbolPanelCommentaryPerformanceGrid.Columns.Add("Net", "Net Kar/Zarar");
            _symbolPanelCommentaryPerformanceGrid.Columns.Add("NetPct", "Net Kar/Zarar %");
            _symbolPanelCommentaryPerformanceGrid.Columns.Add("Bakiye", "Bakiye");
            _symbolPanelCommentaryPerformanceGrid.ColumnHeadersDefaultCellStyle.BackColor = GetPanelColor();
            _symbolPanelCommentaryPerformanceGrid.ColumnHeadersDefaultCellStyle.ForeColor = GetForeColorForTheme();
            _symbolPanelCommentaryPerformanceGrid.DefaultCellStyle.BackColor = GetPanelColor();
            _symbolPanelCommentaryPerformanceGrid.DefaultCellStyle.ForeColor = GetForeColorForTheme();
            // Selection colors match the normal cell colors, so a selected row looks the same as
            // every other row.
            _symbolPanelCommentaryPerformanceGrid.DefaultCellStyle.SelectionBackColor = GetPanelColor();
            _symbolPanelCommentaryPerformanceGrid.DefaultCellStyle.SelectionForeColor = GetForeColorForTheme();
            _symbolPanelCommentaryPerformanceGrid.EnableHeadersVisualStyles = false;

            // Rows are given explicitly, so adding from bottom to top still places the status
            // label at the top and the grid at the bottom.
            tableLayout.Controls.Add(_symbolPanelCommentaryPerformanceGrid, 0, 3);
            tableLayout.Controls.Add(actionButtons, 0, 2);
            tableLayout.Controls.Add(topActions, 0, 1);
            tableLayout.Controls.Add(_symbolPanelCommentaryStatusLabel, 0, 0);

            // The title, warnings, position heading and result fill the fixed rows in order, and
            // the ledger section fills the percent row.
            layout.Controls.Add(_symbolPanelCommentaryTitleLabel, 0, 0);
            layout.Controls.Add(warningLabel, 0, 1);
            layout.Controls.Add(warningBodyLabel, 0, 2);
            layout.Controls.Add(positionTitleLabel, 0, 3);
            layout.Controls.Add(_symbolPanelCommentaryResultLabel, 0, 4);
            layout.Controls.Add(tableLayout, 0, 5);
            host.Controls.Add(layout);
            return host;
        }

        /// <summary>
        /// Builds the mode 3 view once and returns the existing host on later calls; it is a
        /// 30-pixel title above a panel of lines.
        /// </summary>
        private Panel BuildSymbolPanelAnalysisHost()
        {
            if (_symbolPanelAnalysisHost != null)
            {
                return _symbolPanelAnalysisHost;
            }

            Panel host = new Panel()
            {
                Dock = DockStyle.Fill,
                Visible = false,
                BackColor = GetPanelColor(),
                Margin = new Padding(0),
                Padding = new Padding(12)
            };

            TableLayoutPanel layout = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = GetPanelColor(),
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            // Kept in a field so the analysis title can replace "Analiz: -" when analysis content
            // is shown.
            _symbolPanelAnalysisTitleLabel = new Label()
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                Text = "Analiz: -",
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = GetForeColorForTheme(),
                BackColor = Color.Transparent,
                Margin = new Padding(0)
            };

            // Top-down, non-wrapping and scrollable, so each added line control sits below the
            // previous one and a long list scrolls instead of being cut off.
            _symbolPanelAnalysisLinesPanel = new FlowLayoutPanel()
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = GetPanelColor(),
                ForeColor = GetForeColorForTheme(),
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                Margin = new Padding(0)
            };

            layout.Controls.Add(_symbolPanelAnalysisTitleLabel, 0, 0);
            layout.Controls.Add(_symbolPanelAnalysisLinesPanel, 0, 1);
            host.Controls.Add(layout);
            return host;
        }

        /// <summary>
        /// Builds a fixed 110x28 centered label with muted bold 12-point text and a 10-pixel right
        /// margin; each call returns a new label.
        /// </summary>
        private Label BuildCommentaryCategoryLabel(string text)
        {
            return new Label()
            {
                AutoSize = false,
                Width = 110,
                Height = 28,
                Margin = new Padding(0, 0, 10, 0),
                Text = text,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent,
                ForeColor = GetMutedTextColor(),
                Font = new Font("Segoe UI", 12f, FontStyle.Bold)
            };
        }

        /// <summary>
        /// Clamps the mode to 1–3 first, so SetSymbolPanelMode(0) selects mode 1 and
        /// SetSymbolPanelMode(5) selects mode 3.
        /// </summary>
        private void SetSymbolPanelMode(int mode)
        {
            mode = Math.Max(1, Math.Min(3, mode));
            // The previous mode is kept so the code can tell entering a mode from leaving it.
            int oldMode = _symbolPanelMode;
            _symbolPanelMode = mode;

            // The active mode's button gets the market tab underline color and the others get the
            // panel color; each button is null-checked because this can run before the toolbar
            // exists.
            if (_symbolPanelMode1Button != null)
            {
                _symbolPanelMode1Button.BackColor = mode == 1 ? GetMarketTabUnderlineColor() : GetPanelColor();
            }
            if (_symbolPanelMode2Button != null)
            {
                _symbolPanelMode2Button.BackColor = mode == 2 ? GetMarketTabUnderlineColor() : GetPanelColor();
            }
            if (_symbolPanelMode3Button != null)
            {
                _symbolPanelMode3Button.BackColor = mode == 3 ? GetMarketTabUnderlineColor() : GetPanelColor();
            }

            // Entering mode 2, or selecting it again, clears the last displayed index; leaving
            // mode 2 for another mode cancels its performance refresh.
            if (_symbolPanelMode == 2)
            {
                _symbolPanelCommentaryLastDisplayIndex = null;
            }
            else if (oldMode == 2)
            {
                CancelMode2PerformanceRefresh();
            }

            // Entering mode 3 clears the cached hover index and snapshot; leaving mode 3 clears
            // the analysis content through ClearSymbolPanelAnalysis.
            if (_symbolPanelMode == 3)
            {
                _symbolPanelAnalysisLastHoverIndex = null;
                _symbolPanelAnalysisLastSnapshot = null;
            }
            else if (oldMode == 3)
            {
                ClearSymbolPanelAnalysis();
            }

            // The state is applied before the content update below, and the commentary or analysis
            // is refreshed only while the panel is not collapsed.
            ApplySymbolPanelState();
            if (_symbolPanelMode == 2 && !_symbolPanelCollapsed)
            {
                UpdateSymbolPanelCommentary();
            }
            if (_symbolPanelMode == 3 && !_symbolPanelCollapsed)
            {
                UpdateSymbolPanelAnalysis();
            }
            // Runs on every call, including when the same mode is selected again.
            SaveWorkspaceUiState();
        }

        /// <summary>
        /// Flips the collapsed flag and resizes _workspaceCenterRight only when it exists; the
        /// panel state is applied and saved either way.
        /// </summary>
        private void ToggleSymbolPanelCollapsed()
        {
            _symbolPanelCollapsed = !_symbolPanelCollapsed;
            if (_workspaceCenterRight != null)
            {
                if (_symbolPanelCollapsed)
                {
                    // A negative value marks "nothing saved", so the position from before
                    // collapsing is kept even if collapse runs again before a restore.
                    if (_savedSymbolPanelSplitterDistance < 0)
                    {
                        _savedSymbolPanelSplitterDistance = _workspaceCenterRight.SplitterDistance;
                    }
                    // This field is not reset to -1 on restore, so the Panel2MinSize from the
                    // first collapse is the one kept for every later restore.
                    if (_savedSymbolPanelPanel2MinSize < 0)
                    {
                        _savedSymbolPanelPanel2MinSize = _workspaceCenterRight.Panel2MinSize;
                    }

                    // Lowers Panel2MinSize to the toolbar height plus 16, with a floor of 64; a
                    // 34-pixel toolbar gives 50, so 64 is used. Lowering it first lets the
                    // splitter move far enough right.
                    _workspaceCenterRight.Panel2MinSize = Math.Max(64, (_symbolPanelToolbar != null ? _symbolPanelToolbar.Height : 34) + 16);
                    // The rightmost splitter position that still leaves Panel2MinSize for the
                    // right panel, but never less than Panel1MinSize.
                    int maxDistanceForCollapse = Math.Max(
                        _workspaceCenterRight.Panel1MinSize,
                        _workspaceCenterRight.Width - _workspaceCenterRight.Panel2MinSize - _workspaceCenterRight.SplitterWidth);
                    // For example, Width 1200, Panel2MinSize 64 and SplitterWidth 4 give 1132, so
                    // only the toolbar-sized strip stays visible on the right.
                    int collapsedSplitterDistance = Math.Max(
                        _workspaceCenterRight.Panel1MinSize,
                        Math.Min(maxDistanceForCollapse, _workspaceCenterRight.Width - _workspaceCenterRight.Panel2MinSize - _workspaceCenterRight.SplitterWidth));
                    // The distance is applied only when it is positive.
                    if (collapsedSplitterDistance > 0)
                    {
                        _workspaceCenterRight.SplitterDistance = collapsedSplitterDistance;
                    }
                }
                else if (_savedSymbolPanelSplitterDistance > 0)
                {
                    // The saved minimum size is restored before the limit is computed, so the
                    // restored splitter distance respects it.
                    if (_savedSymbolPanelPanel2MinSize > 0)
                    {
                        _workspaceCenterRight.Panel2MinSize = _savedSymbolPanelPanel2MinSize;
                    }
                    // The rightmost splitter position allowed with the restored minimum, but never
                    // less than Panel1MinSize.
                    int maxDistanceForRestore = Math.Max(
                        _workspaceCenterRight.Panel1MinSize,
                        _workspaceCenterRight.Width - _workspaceCenterRight.Panel2MinSize - _workspaceCenterRight.SplitterWidth);
                    // Clamps the saved position into range; for example, saved 800 with Width
                    // 1000, Panel2MinSize 300 and SplitterWidth 4 gives a limit of 696, so 696 is
                    // used.
                    int restoredSplitterDistance = Math.Max(
                        _workspaceCenterRight.Panel1MinSize,
                        Math.Min(_savedSymbolPanelSplitterDistance, maxDistanceForRestore));
                    _workspaceCenterRight.SplitterDistance = restoredSplitterDistance;
                    // Marks the distance as not saved, so the next collapse captures the current
                    // position again.
                    _savedSymbolPanelSplitterDistance = -1;
                }
            }
            ApplySymbolPanelState();
            SaveWorkspaceUiState();
        }
    }
}
