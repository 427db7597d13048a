/*
 * Builds, once per form, the panel for scanning a selected bar for similar bars, and keeps its
 * controls in fields that other members of this partial form read. The panel holds a top bar with
 * the scan button and the VE/VEYA radio pair, a status label, market and period dropdowns, a
 * button that opens a criteria popup, and a read-only results grid. The criteria popup is a
 * fixed-size sibling of the main layout, not a child of it. Every criterion checkbox comes from
 * one shared factory, so each toggle calls SaveWorkspaceUiState. Keyed criteria are also
 * registered into five case-insensitive dictionaries. All of these fields stay null until
 * BuildMode3SimilarityHost has run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm
    {
        /// <summary>
        /// Cached root panel of this view; it is null until the first build, and
        /// BuildMode3SimilarityHost returns it as it is on every later call.
        /// </summary>
        private Panel? _mode3SimilarityHost;
        /// <summary>
        /// Read-only results grid with four columns (ScanSymbol, ScanPeriod, ScanScore,
        /// ScanDetail), wired to the double-click and selection-changed handlers.
        /// </summary>
        private DataGridView? _mode3SimilarityResultsGrid;
        /// <summary>
        /// The five TrendYon checkboxes below are created unchecked during the build, before the
        /// TrendYon group content is built, so they are already set when
        /// BuildMode3TrendYonCriteriaContent runs.
        /// </summary>
        private CheckBox? _mode3TrendYonYonuCheckBox;
        private CheckBox? _mode3TrendYonSayacCheckBox;
        private CheckBox? _mode3TrendYonCizgiCheckBox;
        private CheckBox? _mode3TrendYonHistogramCheckBox;
        private CheckBox? _mode3TrendYonModelCheckBox;
        /// <summary>
        /// The value and distance tolerance inputs; both are built with the same argument, 3.
        /// </summary>
        private NumericUpDown? _mode3ValueToleranceUpDown;
        private NumericUpDown? _mode3DistanceToleranceUpDown;
        /// <summary>
        /// Lookups from criterion key to checkbox; keys compare ordinal and ignore case, so
        /// "formasyon_zigzag3" finds the "Formasyon_Zigzag3" entry, and registering an existing key
        /// replaces the earlier checkbox instead of throwing.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _mode3FormasyonCriterionCheckBoxes = new Dictionary<string, CheckBox>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled per trend block with keys of the form
        /// "Formasyon_Trend_&lt;code&gt;_&lt;suffix&gt;", for example "Formasyon_Trend_T2T1_Egim";
        /// four codes times four suffixes gives sixteen entries.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _mode3FormasyonTrendCriterionCheckBoxes = new Dictionary<string, CheckBox>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled through BuildMode3FormasyonFiboCriterionCheckBox with whatever keys the Fibonacci
        /// builder passes.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _mode3FormasyonFiboCriterionCheckBoxes = new Dictionary<string, CheckBox>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled only through BuildMode3FtrendCriterionCheckBox and
        /// BuildMode3PivotCriterionCheckBox, one dictionary each.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _mode3FtrendCriterionCheckBoxes = new Dictionary<string, CheckBox>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, CheckBox> _mode3PivotCriterionCheckBoxes = new Dictionary<string, CheckBox>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Eleven market checkboxes, all created checked, and ten period checkboxes, of which the
        /// first four ("1", "2", "4", "8") start unchecked.
        /// </summary>
        private CheckBox[]? _mode3MarketCheckBoxes;
        private CheckBox[]? _mode3PeriodCheckBoxes;
        /// <summary>
        /// The popup panel field points to the same instance as the local popupPanel in the
        /// builder, and it is assigned before the popup is first hidden.
        /// </summary>
        private Button? _mode3CriteriaPopupButton;
        private Panel? _mode3CriteriaPopupPanel;
        private Button? _mode3CriteriaPopupCloseButton;
        /// <summary>
        /// The VE/VEYA pair share one parent, so WinForms keeps exactly one of them checked;
        /// switching raises CheckedChanged on both, so UpdateMode3ScanModeUI runs twice per switch.
        /// </summary>
        private RadioButton? _mode3ScanModeAndRadioButton;
        private RadioButton? _mode3ScanModeOrRadioButton;
        private Button? _mode3SimilarityButton;
        private Label? _mode3SimilarityStatusLabel;
        /// <summary>
        /// Value 10; in this file it is used only as the right margin of the scan button and of the
        /// VE radio button.
        /// </summary>
        private const int Mode2PerformanceVisibleRowCount = 10;

        /// <summary>
        /// Builds the whole view on the first call and caches it, so repeated calls never create a
        /// second set of controls or register the dictionaries twice.
        /// </summary>
        private Control BuildMode3SimilarityHost()
        {
            // Returning early here keeps all the fields pointing at the controls already on
            // screen; a rebuild would replace them and orphan the old ones.
            if (_mode3SimilarityHost is not null)
            {
                return _mode3SimilarityHost;
            }

            // The host starts hidden and must be made visible elsewhere; it fills its parent.
            Panel host = new()
            {
                Name = "Mode3SimilarityHost",
                Dock = DockStyle.Fill,
                Visible = false,
                BackColor = GetButtonBackColor(),
                Margin = new Padding(0),
                Padding = new Padding(0)
            };

            // Two-column top bar: column 0 takes all remaining width and column 1 is a fixed 36
            // px, which is left empty here.
            TableLayoutPanel topBarLayout = new()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = GetButtonBackColor(),
                Margin = new Padding(0),
                Padding = new Padding(8, 4, 8, 4)
            };
            topBarLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // With Absolute 36 the second column keeps its width when the bar resizes, and the
            // percent column absorbs the rest.
            topBarLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 36F));

            // No wrapping, so the scan button and radio pair stay on one line even when the bar is
            // narrow.
            FlowLayoutPanel section1 = new()
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoScroll = false,
                BackColor = Color.Transparent,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };

            // Fixed 108x28 button; its 10 px right margin separates it from the radio pair.
            _mode3SimilarityButton = new Button
            {
                Text = "Seçilen Barı Tara",
                Width = 108,
                Height = 28,
                BackColor = GetButtonBackColor(),
                ForeColor = GetStrongTextColor(),
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                Margin = new Padding(0, 0, Mode2PerformanceVisibleRowCount, 0),
                TextAlign = ContentAlignment.MiddleCenter
            };
            _mode3SimilarityButton.FlatAppearance.BorderColor = GetMutedTextColor();
            _mode3SimilarityButton.FlatAppearance.BorderSize = 1;
            // Each click calls ToggleMode3SimilaritySelection.
            _mode3SimilarityButton.Click += (_, _) => ToggleMode3SimilaritySelection();

            // Auto-sized stack; the 2 px top padding plus the radios' 4 px top margin move them
            // down toward the button's vertical centre.
            FlowLayoutPanel scanModeStack = new()
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0),
                Padding = new Padding(0, 2, 0, 0),
                BackColor = Color.Transparent
            };

            // Checked is set in the initializer, before CheckedChanged is subscribed, so creating
            // the button does not call UpdateMode3ScanModeUI.
            _mode3ScanModeAndRadioButton = new RadioButton
            {
                AutoSize = true,
                Text = "VE",
                Checked = true,
                ForeColor = GetForeColorForTheme(),
                BackColor = GetButtonBackColor(),
                Margin = new Padding(0, 4, Mode2PerformanceVisibleRowCount, 0),
                Font = new Font("Segoe UI", 8.0f, FontStyle.Regular)
            };
            _mode3ScanModeAndRadioButton.CheckedChanged += (_, _) => UpdateMode3ScanModeUI();

            _mode3ScanModeOrRadioButton = new RadioButton
            {
                AutoSize = true,
                Text = "VEYA",
                ForeColor = GetForeColorForTheme(),
                BackColor = GetButtonBackColor(),
                Margin = new Padding(0, 4, 0, 0),
                Font = new Font("Segoe UI", 8.0f, FontStyle.Regular)
            };
            _mode3ScanModeOrRadioButton.CheckedChanged += (_, _) => UpdateMode3ScanModeUI();

            // Adding both radios to the same container is what makes them one mutually exclusive
            // group.
            scanModeStack.Controls.Add(_mode3ScanModeAndRadioButton);
            scanModeStack.Controls.Add(_mode3ScanModeOrRadioButton);

            section1.Controls.Add(_mode3SimilarityButton);
            section1.Controls.Add(scanModeStack);

            topBarLayout.Controls.Add(section1, 0, 0);

            // Two equal columns by two fixed rows: captions in the 18 px row 0, dropdown buttons
            // in the 34 px row 1, markets on the left and periods on the right.
            TableLayoutPanel controlsLayout = new()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                BackColor = GetPanelColor(),
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            controlsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            controlsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            controlsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 18F));
            controlsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));

            controlsLayout.Controls.Add(BuildMode3SelectionCaption("Marketler"), 0, 0);
            controlsLayout.Controls.Add(BuildMode3SelectionCaption("Periyotlar"), 1, 0);

            // The market and period arrays are assigned before the dropdown builders below are
            // called, so both fields are non-null when those builders run.
            _mode3MarketCheckBoxes = new[]
            {
                BuildMode3MarketCheckBox("STAR", true),
                BuildMode3MarketCheckBox("TAKIP", true),
                BuildMode3MarketCheckBox("IMKBH", true),
                BuildMode3MarketCheckBox("IMKBX", true),
                BuildMode3MarketCheckBox("VIP", true),
                BuildMode3MarketCheckBox("CRP", true),
                BuildMode3MarketCheckBox("CRP_FUTURE", true),
                BuildMode3MarketCheckBox("FX", true),
                BuildMode3MarketCheckBox("KIYM", true),
                BuildMode3MarketCheckBox("DFN", true),
                BuildMode3MarketCheckBox("FON", true)
            };

            // Period codes run from "1" to "240" plus "G"; only "15" and longer start checked.
            _mode3PeriodCheckBoxes = new[]
            {
                BuildMode3FilterCheckBox("1", false),
                BuildMode3FilterCheckBox("2", false),
                BuildMode3FilterCheckBox("4", false),
                BuildMode3FilterCheckBox("8", false),
                BuildMode3FilterCheckBox("15", true),
                BuildMode3FilterCheckBox("30", true),
                BuildMode3FilterCheckBox("60", true),
                BuildMode3FilterCheckBox("120", true),
                BuildMode3FilterCheckBox("240", true),
                BuildMode3FilterCheckBox("G", true)
            };

            // Dropdown buttons go into row 1 under their captions; the checkbox arrays themselves
            // are not added to the layout here.
            controlsLayout.Controls.Add(BuildMode3MarketDropdownButton(), 0, 1);
            controlsLayout.Controls.Add(BuildMode3PeriodDropdownButton(), 1, 1);

            // Read-only, full-row, single-selection grid with Fill column sizing: the Sembol
            // column keeps the default weight 100, so of the total weight 306, Tutanlar gets
            // 110/306 (about 36%) of the width and Seçilen/Tutan gets 36/306 (about 12%).
            _mode3SimilarityResultsGrid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AllowUserToResizeColumns = false,
                ReadOnly = true,
                MultiSelect = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BorderStyle = BorderStyle.None,
                ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single,
                EnableHeadersVisualStyles = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = GetButtonBackColor(),
                GridColor = GetButtonBackColor(),
                RowTemplate = { Height = 24 }
            };
            // Automatic sort mode lets a header click sort rows by that column's cell values.
            _mode3SimilarityResultsGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "ScanSymbol",
                HeaderText = "Sembol",
                SortMode = DataGridViewColumnSortMode.Automatic
            });
            _mode3SimilarityResultsGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "ScanPeriod",
                HeaderText = "Periyot",
                SortMode = DataGridViewColumnSortMode.Automatic,
                FillWeight = 60F
            });
            _mode3SimilarityResultsGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "ScanScore",
                HeaderText = "Seçilen/Tutan",
                SortMode = DataGridViewColumnSortMode.Automatic,
                FillWeight = 36F
            });
            _mode3SimilarityResultsGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "ScanDetail",
                HeaderText = "Tutanlar",
                SortMode = DataGridViewColumnSortMode.Automatic,
                FillWeight = 110F
            });

            // Handlers are attached once, since this code runs only on the first build.
            _mode3SimilarityResultsGrid.CellDoubleClick += Mode3SimilarityResultsGrid_CellDoubleClick;
            _mode3SimilarityResultsGrid.SelectionChanged += Mode3SimilarityResultsGrid_SelectionChanged;

            // Dock None with a fixed 400x600 size, so the popup does not stretch with the host and
            // is placed by its location.
            Panel popupPanel = new()
            {
                Dock = DockStyle.None,
                Size = new Size(400, 600),
                AutoScroll = false,
                BackColor = GetPanelColor(),
                Margin = new Padding(0, 8, 0, 0),
                Padding = new Padding(0),
                BorderStyle = BorderStyle.FixedSingle
            };

            // 28 px header strip holding the title label and the close button.
            Panel popupHeaderPanel = new()
            {
                Dock = DockStyle.Top,
                Height = 28,
                BackColor = GetButtonBackColor(),
                Margin = new Padding(0),
                Padding = new Padding(8, 4, 8, 4)
            };

            Label popupTitleLabel = new()
            {
                Dock = DockStyle.Fill,
                Text = "Kriterler",
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = GetMutedTextColor(),
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Margin = new Padding(0)
            };

            // The close button is docked right and added after the label; WinForms docks it first,
            // and the Fill label takes the width that remains.
            _mode3CriteriaPopupCloseButton = new Button
            {
                Dock = DockStyle.Right,
                Width = 26,
                Text = "X",
                BackColor = GetButtonBackColor(),
                ForeColor = GetMutedTextColor(),
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                Margin = new Padding(0),
                Font = new Font("Segoe UI", 8.0f, FontStyle.Bold)
            };
            _mode3CriteriaPopupCloseButton.FlatAppearance.BorderSize = 0;
            // Closing the popup calls HideMode3CriteriaPopup, the same call the builder makes at
            // the end.
            _mode3CriteriaPopupCloseButton.Click += (_, _) => HideMode3CriteriaPopup();

            popupHeaderPanel.Controls.Add(popupTitleLabel);
            popupHeaderPanel.Controls.Add(_mode3CriteriaPopupCloseButton);

            // The tolerance inputs are created before the spread panel below places them.
            _mode3ValueToleranceUpDown = BuildMode3ToleranceNumeric(3);
            _mode3DistanceToleranceUpDown = BuildMode3ToleranceNumeric(3);
            // The caption text of these five checkboxes is their only identity, because they are
            // kept in fields and not in a keyed dictionary.
            _mode3TrendYonCizgiCheckBox = BuildMode3TrendYonCheckBox("TrendYön_Çizgi Değeri", false);
            _mode3TrendYonHistogramCheckBox = BuildMode3TrendYonCheckBox("TrendYön_Histogram Değeri", false);
            _mode3TrendYonYonuCheckBox = BuildMode3TrendYonCheckBox("TrendYön_Yönü", false);
            _mode3TrendYonSayacCheckBox = BuildMode3TrendYonCheckBox("TrendYön_Yön BarSayisi", false);
            _mode3TrendYonModelCheckBox = BuildMode3TrendYonCheckBox("TrendYön_Model", false);

            // Four fixed columns of 106+72+118+72 = 368 px plus 16 px horizontal padding, 384 px
            // in all, which fits inside the 400 px popup.
            TableLayoutPanel spreadConfigPanel = new()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                BackColor = GetButtonBackColor(),
                Margin = new Padding(0),
                Padding = new Padding(8, 4, 8, 4)
            };
            spreadConfigPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 106F));
            spreadConfigPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72F));
            spreadConfigPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118F));
            spreadConfigPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72F));
            spreadConfigPanel.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = "Değer Tolerans %",
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = GetMutedTextColor(),
                BackColor = Color.Transparent,
                Margin = new Padding(0),
                Font = new Font("Segoe UI", 8.3f, FontStyle.Regular)
            }, 0, 0);
            spreadConfigPanel.Controls.Add(_mode3ValueToleranceUpDown, 1, 0);
            spreadConfigPanel.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = "Uzaklık Tolerans",
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = GetMutedTextColor(),
                BackColor = Color.Transparent,
                Margin = new Padding(4, 0, 0, 0),
                Font = new Font("Segoe UI", 8.3f, FontStyle.Regular)
            }, 2, 0);
            spreadConfigPanel.Controls.Add(_mode3DistanceToleranceUpDown, 3, 0);

            // Two fixed rows of 36 and 28 px, and the third row takes the remainder; in the 600 px
            // popup that leaves about 536 px for scrolling content.
            TableLayoutPanel popupLayout = new()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = GetPanelColor(),
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            popupLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F)); // Spread panel
            popupLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F)); // Popup header
            popupLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); // Main scroll content

            // AutoScroll on this panel, together with the top-docked, auto-sizing content below,
            // makes a scrollbar appear once the criteria grow taller than the remaining row.
            Panel popupScrollPanel = new()
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = GetButtonBackColor(),
                Margin = new Padding(0),
                Padding = new Padding(0)
            };

            // Docked top and auto-sized so its height follows the criteria cards; a Fill dock
            // would pin it to the panel's size and prevent scrolling.
            TableLayoutPanel popupMainLayout = new()
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = GetButtonBackColor(),
                Margin = new Padding(0),
                Padding = new Padding(8, 4, 8, 4)
            };
            popupMainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            popupMainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            popupMainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            popupMainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            popupMainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Each group card gets a content-builder delegate and false; the Formasyon builder
            // registers its checkboxes in the dictionaries as it runs.
            popupMainLayout.Controls.Add(BuildMode3CriteriaGroupCard("TrendYon", BuildMode3TrendYonCriteriaContent, false), 0, 0);
            popupMainLayout.Controls.Add(BuildMode3CriteriaGroupCard("Formasyon", BuildMode3FormasyonCriteriaContent, false), 0, 1);
            popupMainLayout.Controls.Add(BuildMode3CriteriaGroupCard("Ftrend", BuildMode3FtrendCriteriaContent, false), 0, 2);
            popupMainLayout.Controls.Add(BuildMode3CriteriaGroupCard("Pivot1453", BuildMode3Pivot1453CriteriaContent, false), 0, 3);

            // Only the auto-sizing layout goes inside the scroll panel, so scrolling moves all
            // four group cards together.
            popupScrollPanel.Controls.Add(popupMainLayout);

            // Row 0: Spread/toleransları (fixed height)
            popupLayout.Controls.Add(spreadConfigPanel, 0, 0);
            // Row 1: Popup header (fixed height)
            popupLayout.Controls.Add(popupHeaderPanel, 0, 1);
            // Row 2: Scroll content (takes remaining space)
            popupLayout.Controls.Add(popupScrollPanel, 0, 2);

            // The fixed-height rows sit above the scroll area, so they stay visible while the
            // criteria scroll.
            popupPanel.Controls.Add(popupLayout);

            // Fills row 2 of the center layout and holds the criteria popup button.
            Panel popupButtonPanel = new()
            {
                Dock = DockStyle.Fill,
                BackColor = GetButtonBackColor(),
                Margin = new Padding(0),
                Padding = new Padding(8, 4, 8, 4)
            };

            // Fixed 180x28 button that opens and closes the criteria popup.
            _mode3CriteriaPopupButton = new Button
            {
                Text = "Kriter Seç",
                Width = 180,
                Height = 28,
                BackColor = GetButtonBackColor(),
                ForeColor = GetStrongTextColor(),
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                Margin = new Padding(0),
                TextAlign = ContentAlignment.MiddleCenter
            };
            _mode3CriteriaPopupButton.FlatAppearance.BorderColor = GetMutedTextColor();
            _mode3CriteriaPopupButton.FlatAppearance.BorderSize = 1;
            // Each click calls ToggleMode3CriteriaPopup; the header's X button calls the hide path
            // directly.
            _mode3CriteriaPopupButton.Click += (_, _) => ToggleMode3CriteriaPopup();

            popupButtonPanel.Controls.Add(_mode3CriteriaPopupButton);

            // Outer layout: the 40 px top bar, then everything else.
            TableLayoutPanel resultAreaLayout = new()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = GetButtonBackColor(),
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            resultAreaLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            resultAreaLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            // Four rows: status 42 px, market/period controls 56 px, popup button 36 px, and the
            // grid takes what is left.
            TableLayoutPanel centerLayout = new()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                BackColor = GetButtonBackColor(),
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            centerLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            centerLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56F));
            centerLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            centerLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            // A fixed-size label with AutoEllipsis, so long status text is cut off with "..."
            // instead of growing the row.
            _mode3SimilarityStatusLabel = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                Margin = new Padding(0),
                Padding = new Padding(10, 6, 10, 6),
                BackColor = GetPanelColor(),
                ForeColor = GetMutedTextColor(),
                BorderStyle = BorderStyle.FixedSingle,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 8.2f, FontStyle.Regular),
                Text = string.Empty,
                AutoEllipsis = true
            };

            centerLayout.Controls.Add(_mode3SimilarityStatusLabel, 0, 0);
            centerLayout.Controls.Add(controlsLayout, 0, 1);
            centerLayout.Controls.Add(popupButtonPanel, 0, 2);
            centerLayout.Controls.Add(_mode3SimilarityResultsGrid, 0, 3);

            // Called explicitly because the VE radio was checked before its handler was attached,
            // so the scan-mode UI would otherwise not match the initial selection.
            UpdateMode3ScanModeUI();

            resultAreaLayout.Controls.Add(topBarLayout, 0, 0);
            resultAreaLayout.Controls.Add(centerLayout, 0, 1);

            // The popup panel is added to the host as a sibling of the main layout, not inside a
            // layout cell, so the table layouts do not constrain its fixed size.
            host.Controls.Add(resultAreaLayout);
            host.Controls.Add(popupPanel);

            // The field is assigned before HideMode3CriteriaPopup is called, so that call can
            // reach the popup through the field.
            _mode3CriteriaPopupPanel = popupPanel;
            HideMode3CriteriaPopup();

            // Caching the host last means the early return above only fires after a complete
            // build.
            _mode3SimilarityHost = host;
            return host;
        }

        /// <summary>
        /// Shared factory for every criterion checkbox in this view, so they all look the same and
        /// each toggle calls SaveWorkspaceUiState.
        /// </summary>
        private CheckBox BuildMode3TrendYonCheckBox(string text, bool isChecked)
        {
            CheckBox checkBox = new()
            {
                AutoSize = true,
                Text = text,
                Checked = isChecked,
                Margin = new Padding(0, 6, 12, 0),
                ForeColor = GetForeColorForTheme(),
                BackColor = GetButtonBackColor(),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular)
            };
            checkBox.CheckedChanged += (_, _) => SaveWorkspaceUiState();
            return checkBox;
        }

        private CheckBox BuildMode3FormasyonCriterionCheckBox(string key, string text, bool isChecked)
        {
            // Uses the shared factory, then registers the result under its key; a repeated key
            // replaces the earlier entry.
            CheckBox checkBox = BuildMode3TrendYonCheckBox(text, isChecked);
            _mode3FormasyonCriterionCheckBoxes[key] = checkBox;
            return checkBox;
        }

        private CheckBox BuildMode3FormasyonTrendCriterionCheckBox(string key, string text, bool isChecked)
        {
            // Same pattern as above, but stores into the trend-block dictionary.
            CheckBox checkBox = BuildMode3TrendYonCheckBox(text, isChecked);
            _mode3FormasyonTrendCriterionCheckBoxes[key] = checkBox;
            return checkBox;
        }

        private CheckBox BuildMode3FormasyonFiboCriterionCheckBox(string key, string text, bool isChecked)
        {
            // Same pattern as above, but stores into the Fibonacci dictionary.
            CheckBox checkBox = BuildMode3TrendYonCheckBox(text, isChecked);
            _mode3FormasyonFiboCriterionCheckBoxes[key] = checkBox;
            return checkBox;
        }

        private CheckBox BuildMode3FtrendCriterionCheckBox(string key, string text, bool isChecked)
        {
            // Same pattern as above, but stores into the Ftrend dictionary.
            CheckBox checkBox = BuildMode3TrendYonCheckBox(text, isChecked);
            _mode3FtrendCriterionCheckBoxes[key] = checkBox;
            return checkBox;
        }

        private CheckBox BuildMode3PivotCriterionCheckBox(string key, string text, bool isChecked)
        {
            // Same pattern as above, but stores into the Pivot dictionary.
            CheckBox checkBox = BuildMode3TrendYonCheckBox(text, isChecked);
            _mode3PivotCriterionCheckBoxes[key] = checkBox;
            return checkBox;
        }

        /// <summary>
        /// Fills one flow panel in display order: a Formasyon heading with fifteen checkboxes, a
        /// trend heading with four blocks of four, then a Fibonacci heading and its criteria.
        /// Because it writes to the keyed dictionaries, it must run only once per build.
        /// </summary>
        private void AddMode3FormasyonCriteria(FlowLayoutPanel panel)
        {
            panel.Controls.Add(new Label
            {
                AutoSize = true,
                Text = "Formasyon",
                ForeColor = GetMutedTextColor(),
                BackColor = Color.Transparent,
                Margin = new Padding(0, 8, 0, 0),
                Font = new Font("Segoe UI", 8.4f, FontStyle.Bold)
            });
            // The key is the dictionary lookup id and the second string is only the caption; for
            // example, "RSI Sayaç" is found under "Formasyon_RsiUyumsuzlukBarNo".
            panel.Controls.Add(BuildMode3FormasyonCriterionCheckBox("Formasyon_FormasyonTrendi", "FormasyonTrendi", false));
            panel.Controls.Add(BuildMode3FormasyonCriterionCheckBox("Formasyon_FormasyonOnayBarSayisi", "Formasyon Onay Bar Sayısı", false));
            panel.Controls.Add(BuildMode3FormasyonCriterionCheckBox("Formasyon_FormasyonOnayaUzaklik", "Formasyon Onaya Uzaklık", false));
            panel.Controls.Add(BuildMode3FormasyonCriterionCheckBox("Formasyon_HareketlilikOrtalamasi1", "Hareketlilik Ortalaması_1", false));
            panel.Controls.Add(BuildMode3FormasyonCriterionCheckBox("Formasyon_HareketlilikOrtalamasi2", "Hareketlilik Ortalaması_2", false));
            panel.Controls.Add(BuildMode3FormasyonCriterionCheckBox("Formasyon_Hedef1Kalan", "Hedef_1 Kalan", false));
            panel.Controls.Add(BuildMode3FormasyonCriterionCheckBox("Formasyon_Hedef2Kalan", "Hedef_2 Kalan", false));
            panel.Controls.Add(BuildMode3FormasyonCriterionCheckBox("Formasyon_Hedef1Uzaklik", "Hedef_1 Uzaklık", false));
            panel.Controls.Add(BuildMode3FormasyonCriterionCheckBox("Formasyon_Hedef2Uzaklik", "Hedef_2 Uzaklık", false));
            panel.Controls.Add(BuildMode3FormasyonCriterionCheckBox("Formasyon_Zigzag3", "3 ZigZag", false));
            panel.Controls.Add(BuildMode3FormasyonCriterionCheckBox("Formasyon_Zigzag4", "4 ZigZag", false));
            panel.Controls.Add(BuildMode3FormasyonCriterionCheckBox("Formasyon_Zigzag5", "5 ZigZag", false));
            panel.Controls.Add(BuildMode3FormasyonCriterionCheckBox("Formasyon_Zigzag5No", "5 ZigZagNo", false));
            panel.Controls.Add(BuildMode3FormasyonCriterionCheckBox("Formasyon_RsiUyumsuzluk", "RSI Uyumsuzluk", false));
            panel.Controls.Add(BuildMode3FormasyonCriterionCheckBox("Formasyon_RsiUyumsuzlukBarNo", "RSI Sayaç", false));
            panel.Controls.Add(new Label
            {
                AutoSize = true,
                Text = "Trend Blokları",
                ForeColor = GetMutedTextColor(),
                BackColor = Color.Transparent,
                Margin = new Padding(0, 8, 0, 0),
                Font = new Font("Segoe UI", 8.4f, FontStyle.Bold)
            });
            // Four blocks, two for tops (T) and two for dips (D), each adding four checkboxes,
            // sixteen in all.
            AddMode3FormasyonTrendBlockCriteria(panel, "T2T1", "Tepe Trend T2T1");
            AddMode3FormasyonTrendBlockCriteria(panel, "T3T1", "Tepe Trend T3T1");
            AddMode3FormasyonTrendBlockCriteria(panel, "D2D1", "Dip Trend D2D1");
            AddMode3FormasyonTrendBlockCriteria(panel, "D3D1", "Dip Trend D3D1");
            panel.Controls.Add(new Label
            {
                AutoSize = true,
                Text = "Fibonacci Oranları",
                ForeColor = GetMutedTextColor(),
                BackColor = Color.Transparent,
                Margin = new Padding(0, 8, 0, 0),
                Font = new Font("Segoe UI", 8.4f, FontStyle.Bold)
            });
            // Fibonacci criteria come last, after their heading.
            AddMode3FormasyonFibonacciCriteria(panel);
        }

        /// <summary>
        /// Adds a bold heading with an arrow suffix and four checkboxes whose keys combine the code
        /// with a suffix; for example, code "D3D1" yields keys ending in "_Egim", "_EgimAci",
        /// "_Konum" and "_Uzaklik", such as "Formasyon_Trend_D3D1_Uzaklik".
        /// </summary>
        private void AddMode3FormasyonTrendBlockCriteria(FlowLayoutPanel panel, string code, string title)
        {
            panel.Controls.Add(new Label
            {
                AutoSize = true,
                Text = title + " →",
                ForeColor = GetMutedTextColor(),
                BackColor = Color.Transparent,
                Margin = new Padding(0, 8, 0, 0),
                Font = new Font("Segoe UI", 8.3f, FontStyle.Bold)
            });
            // The captions are the same in every block, so only the key tells the blocks'
            // checkboxes apart.
            panel.Controls.Add(BuildMode3FormasyonTrendCriterionCheckBox("Formasyon_Trend_" + code + "_Egim", "Eğimi", false));
            panel.Controls.Add(BuildMode3FormasyonTrendCriterionCheckBox("Formasyon_Trend_" + code + "_EgimAci", "Eğim Açısı %", false));
            panel.Controls.Add(BuildMode3FormasyonTrendCriterionCheckBox("Formasyon_Trend_" + code + "_Konum", "Fiyat Nerde", false));
            panel.Controls.Add(BuildMode3FormasyonTrendCriterionCheckBox("Formasyon_Trend_" + code + "_Uzaklik", "Fiyatın Uzaklığı %", false));
        }
    }
}
