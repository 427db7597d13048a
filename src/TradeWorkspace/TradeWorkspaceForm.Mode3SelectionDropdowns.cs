/*
 * Builds the Mode 3 filter controls: lists of criterion check boxes for the Formasyon Fibonacci,
 * Ftrend, Pivot1453 and TrendYon groups, plus two multi-select dropdowns for markets and periods
 * and a criteria popup. The dropdown buttons, panels and dismiss filters live in form fields and
 * are created lazily, once, then reused. Showing a dropdown follows a fixed order: build the panel
 * if needed, attach it to the form, position it under its button, bring it to the front, register
 * an application message filter, then refresh. Hiding unregisters that filter.
 * RefreshMode3SelectionDropdownState recomputes each button's summary text and reapplies theme
 * colors after every check change, show and hide.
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
        /// Adds 21 unchecked pattern check boxes in a fixed display order. Each storage key is the
        /// label with its dashes removed and a "Formasyon_Fibo_" prefix, though a few keys differ
        /// slightly from their labels. Key strings must stay unchanged for any saved selection to
        /// keep matching its box.
        /// </summary>
        private void AddMode3FormasyonFibonacciCriteria(FlowLayoutPanel panel)
        {
            panel.Controls.Add(BuildMode3FormasyonFiboCriterionCheckBox("Formasyon_Fibo_D3T3D2X", "D3-T3-D2-X", false));
            panel.Controls.Add(BuildMode3FormasyonFiboCriterionCheckBox("Formasyon_Fibo_T3D2T2A", "T3-D2-T2-A", false));
            panel.Controls.Add(BuildMode3FormasyonFiboCriterionCheckBox("Formasyon_Fibo_D2T2D1B", "D2-T2-D1-B", false));
            panel.Controls.Add(BuildMode3FormasyonFiboCriterionCheckBox("Formasyon_Fibo_T2D1T1C", "T2-D1-T1-C", false));
            panel.Controls.Add(BuildMode3FormasyonFiboCriterionCheckBox("Formasyon_Fibo_D1T1ENDipD", "D1-T1-ENDip-D", false));
            panel.Controls.Add(BuildMode3FormasyonFiboCriterionCheckBox("Formasyon_Fibo_T3D2T10XC", "T3-D2-T1-0XC", false));
            panel.Controls.Add(BuildMode3FormasyonFiboCriterionCheckBox("Formasyon_Fibo_T3D1T10BC", "T3-D1-T1-0BC", false));
            panel.Controls.Add(BuildMode3FormasyonFiboCriterionCheckBox("Formasyon_Fibo_D2T2ENDipXAD", "D2-T2-ENDip-XAD", false));
            panel.Controls.Add(BuildMode3FormasyonFiboCriterionCheckBox("Formasyon_Fibo_D2T1ENDipXCD", "D2-T1-ENDip-XCD", false));
            panel.Controls.Add(BuildMode3FormasyonFiboCriterionCheckBox("Formasyon_Fibo_T3D3T2X", "T3-D3-T2-X", false));
            panel.Controls.Add(BuildMode3FormasyonFiboCriterionCheckBox("Formasyon_Fibo_D3T2D2A", "D3-T2-D2-A", false));
            panel.Controls.Add(BuildMode3FormasyonFiboCriterionCheckBox("Formasyon_Fibo_D3T2D1B", "D3-T2-D1-B", false));
            panel.Controls.Add(BuildMode3FormasyonFiboCriterionCheckBox("Formasyon_Fibo_D3T1D1C", "D3-T1-D1-C", false));
            panel.Controls.Add(BuildMode3FormasyonFiboCriterionCheckBox("Formasyon_Fibo_T2D2T1B", "T2-D2-T1-B", false));
            panel.Controls.Add(BuildMode3FormasyonFiboCriterionCheckBox("Formasyon_Fibo_D2T1D1C", "D2-T1-D1-C", false));
            panel.Controls.Add(BuildMode3FormasyonFiboCriterionCheckBox("Formasyon_Fibo_T1D1EnTepeD", "T1-D1-EnTepe-D", false));
            panel.Controls.Add(BuildMode3FormasyonFiboCriterionCheckBox("Formasyon_Fibo_T2D2EnTepeXAD", "T2-D2-EnTepe-XAD", false));
            panel.Controls.Add(BuildMode3FormasyonFiboCriterionCheckBox("Formasyon_Fibo_T2D1EnTepeXCD", "T2-D1-EnTepe-XCD", false));
            panel.Controls.Add(BuildMode3FormasyonFiboCriterionCheckBox("Formasyon_Fibo_T1EnDipSonFiyatFibo", "T1EnDipSonFiyatFibo", false));
            panel.Controls.Add(BuildMode3FormasyonFiboCriterionCheckBox("Formasyon_Fibo_D1EnTepeSonFiyatFibo", "D1EnTepeSonFiyatFibo", false));
            panel.Controls.Add(BuildMode3FormasyonFiboCriterionCheckBox("Formasyon_Fibo_ImpulseABCD", "impulseABCD", false));
        }

        /// <summary>
        /// Adds one bold header label followed by four check boxes for a single Ftrend series, so
        /// each call adds five controls. Keys are keyPrefix plus an ASCII suffix, while labels
        /// carry non-ASCII letters written as escapes; key and label can therefore differ in
        /// spelling. For example, keyPrefix "Ftrend_GriNokta" produces keys
        /// "Ftrend_GriNokta_FiyatDurumu", "_DegereUzaklik", "_Egim" and "_EgimSayisi". Every box
        /// starts with the same defaultChecked value.
        /// </summary>
        private void AddMode3FtrendSeriesCriteria(FlowLayoutPanel panel, string keyPrefix, string labelPrefix, bool defaultChecked)
        {
            // The top margin of 8 separates this series header from the previous series when
            // several calls append to the same panel.
            panel.Controls.Add(new Label
            {
                AutoSize = true,
                Text = labelPrefix,
                ForeColor = GetMutedTextColor(),
                BackColor = Color.Transparent,
                Margin = new Padding(0, 8, 0, 0),
                Font = new Font("Segoe UI", 8.4f, FontStyle.Bold)
            });
            panel.Controls.Add(BuildMode3FtrendCriterionCheckBox(keyPrefix + "_FiyatDurumu", labelPrefix + "_FiyatDurumu", defaultChecked));
            panel.Controls.Add(BuildMode3FtrendCriterionCheckBox(keyPrefix + "_DegereUzaklik", labelPrefix + "_De" + "\u011Fere" + "Uzakl" + "\u0131k%", defaultChecked));
            panel.Controls.Add(BuildMode3FtrendCriterionCheckBox(keyPrefix + "_Egim", labelPrefix + "_E" + "\u011Fimi", defaultChecked));
            panel.Controls.Add(BuildMode3FtrendCriterionCheckBox(keyPrefix + "_EgimSayisi", labelPrefix + "_E" + "\u011Fim" + "Say" + "\u0131s" + "\u0131", defaultChecked));
        }

        /// <summary>
        /// Adds a "Pivot1453" header and 13 unchecked check boxes, each with a "Pivot_" key and a
        /// separate display label. The keys, not the labels, identify the criteria, so labels can
        /// change without affecting the keys.
        /// </summary>
        private void AddMode3Pivot1453Criteria(FlowLayoutPanel panel)
        {
            panel.Controls.Add(new Label
            {
                AutoSize = true,
                Text = "Pivot1453",
                ForeColor = GetMutedTextColor(),
                BackColor = Color.Transparent,
                Margin = new Padding(0, 6, 0, 2),
                Font = new Font("Segoe UI", 8.4f, FontStyle.Bold)
            });
            panel.Controls.Add(BuildMode3PivotCriterionCheckBox("Pivot_Durum", "Durum", false));
            panel.Controls.Add(BuildMode3PivotCriterionCheckBox("Pivot_KacBarOldu", "Ka\u00E7 Bar Oldu", false));
            panel.Controls.Add(BuildMode3PivotCriterionCheckBox("Pivot_Seviye1Uzaklik", "Seviye1 Uzakl\u0131k %", false));
            panel.Controls.Add(BuildMode3PivotCriterionCheckBox("Pivot_HangiSeviye", "Hangi Seviye", false));
            panel.Controls.Add(BuildMode3PivotCriterionCheckBox("Pivot_AnaSeviyeAltUzaklik", "Ana Seviye Alt Uzakl\u0131k %", false));
            panel.Controls.Add(BuildMode3PivotCriterionCheckBox("Pivot_AnaSeviyeUstUzaklik", "Ana Seviye \u00DCst Uzakl\u0131k %", false));
            panel.Controls.Add(BuildMode3PivotCriterionCheckBox("Pivot_Break", "Pivot K\u0131r\u0131l\u0131m", false));
            panel.Controls.Add(BuildMode3PivotCriterionCheckBox("Pivot_EMA60", "EMA60 %", false));
            panel.Controls.Add(BuildMode3PivotCriterionCheckBox("Pivot_EMA360", "EMA360 %", false));
            panel.Controls.Add(BuildMode3PivotCriterionCheckBox("Pivot_AraSeviye", "Ara Seviye", false));
            panel.Controls.Add(BuildMode3PivotCriterionCheckBox("Pivot_AraSeviyeAltUzaklik", "Ara Seviye Alt Uzakl\u0131k %", false));
            panel.Controls.Add(BuildMode3PivotCriterionCheckBox("Pivot_AraSeviyeUstUzaklik", "Ara Seviye \u00DCst Uzakl\u0131k %", false));
            panel.Controls.Add(BuildMode3PivotCriterionCheckBox("Pivot_Prim", "Pivot Prim %", false));
        }

        /// <summary>
        /// Puts the five existing TrendYon check box fields into a new vertical panel. Adding a
        /// control to a WinForms collection detaches it from any previous parent, so calling this
        /// again moves the same check boxes out of the earlier panel rather than copying them.
        /// </summary>
        private FlowLayoutPanel BuildMode3TrendYonCriteriaContent()
        {
            return new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = GetPanelColor(),
                Margin = new Padding(0),
                Padding = new Padding(8, 4, 8, 4),
                Controls =
                {
                    _mode3TrendYonCizgiCheckBox,
                    _mode3TrendYonHistogramCheckBox,
                    _mode3TrendYonYonuCheckBox,
                    _mode3TrendYonSayacCheckBox,
                    _mode3TrendYonModelCheckBox
                }
            };
        }


        /// <summary>
        /// Uses the same vertical, auto-sizing, non-wrapping layout as the other criteria panels.
        /// The Formasyon rows come from AddMode3FormasyonCriteria.
        /// </summary>
        private FlowLayoutPanel BuildMode3FormasyonCriteriaContent()
        {
            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = GetPanelColor(),
                Margin = new Padding(0),
                Padding = new Padding(8, 4, 8, 4)
            };

            AddMode3FormasyonCriteria(panel);
            return panel;
        }

        /// <summary>
        /// Appends six series sections, each a header plus four boxes, giving 30 controls in all.
        /// Every series starts unchecked.
        /// </summary>
        private FlowLayoutPanel BuildMode3FtrendCriteriaContent()
        {
            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = GetPanelColor(),
                Margin = new Padding(0),
                Padding = new Padding(8, 4, 8, 4)
            };

            // Each key prefix is ASCII, while its label prefix uses escaped non-ASCII letters. The
            // two arguments must stay paired, because keys are built from the first and labels
            // from the second.
            AddMode3FtrendSeriesCriteria(panel, "Ftrend_GriCizgi", "Ftrend_Gri" + "\u00C7" + "izgi", false);
            AddMode3FtrendSeriesCriteria(panel, "Ftrend_GriNokta", "Ftrend_GriNokta", false);
            AddMode3FtrendSeriesCriteria(panel, "Ftrend_FusyaCizgi", "Ftrend_Fu" + "\u015F" + "ya" + "\u00C7" + "izgi", false);
            AddMode3FtrendSeriesCriteria(panel, "Ftrend_FusyaNokta", "Ftrend_Fu" + "\u015F" + "yaNokta", false);
            AddMode3FtrendSeriesCriteria(panel, "Ftrend_TurkuazCizgi", "Ftrend_Turkuaz" + "\u00C7" + "izgi", false);
            AddMode3FtrendSeriesCriteria(panel, "Ftrend_TurkuazNokta", "Ftrend_TurkuazNokta", false);
            return panel;
        }

        /// <summary>
        /// Unlike the other content panels, this one uses the button background color rather than
        /// the panel color.
        /// </summary>
        private FlowLayoutPanel BuildMode3Pivot1453CriteriaContent()
        {
            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = GetButtonBackColor(),
                Margin = new Padding(0),
                Padding = new Padding(8, 4, 8, 4)
            };

            AddMode3Pivot1453Criteria(panel);
            return panel;
        }

        /// <summary>
        /// Every toggle of a box built here saves the workspace UI state at once, so no separate
        /// save step is needed after a user change.
        /// </summary>
        private CheckBox BuildMode3FilterCheckBox(string text, bool isChecked)
        {
            var checkBox = new CheckBox
            {
                AutoSize = true,
                Text = text,
                Checked = isChecked,
                Margin = new Padding(0, 4, 10, 0),
                ForeColor = GetForeColorForTheme(),
                BackColor = GetPanelColor(),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular)
            };
            // The handler is a lambda that is never detached. It stays attached for as long as the
            // check box lives.
            checkBox.CheckedChanged += (s, e) => SaveWorkspaceUiState();
            return checkBox;
        }

        /// <summary>
        /// Tag keeps the raw market code because Text may be only a symbol. For example, "STAR" is
        /// shown as a star glyph, so the code cannot be recovered from the label.
        /// </summary>
        private CheckBox BuildMode3MarketCheckBox(string market, bool isChecked)
        {
            var checkBox = BuildMode3FilterCheckBox(GetMode3CriteriaMarketDisplayText(market), isChecked);
            checkBox.Tag = market;
            return checkBox;
        }

        /// <summary>
        /// The comparison ignores case, so "star" and "Star" both map to the star glyph. A null
        /// market matches neither special case and is passed on to GetMarketTabDisplayText.
        /// </summary>
        private static string GetMode3CriteriaMarketDisplayText(string market)
        {
            if (string.Equals(market, "STAR", StringComparison.OrdinalIgnoreCase))
            {
                return "\u2605";
            }

            if (string.Equals(market, "TAKIP", StringComparison.OrdinalIgnoreCase))
            {
                return "\u2665";
            }

            return GetMarketTabDisplayText(market);
        }

        private Label BuildMode3SelectionCaption(string text)
        {
            return new Label
            {
                Dock = DockStyle.Fill,
                Text = text,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = GetMutedTextColor(),
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 8.2f, FontStyle.Bold),
                Margin = new Padding(0),
                Padding = new Padding(8, 0, 0, 0)
            };
        }

        /// <summary>
        /// Produces the text shown on a dropdown button. A null or empty array yields defaultText.
        /// No checked boxes with non-blank text yields "Yok". Every array slot counted as selected
        /// yields defaultText. Otherwise the selected labels are joined with ", ". The "all" test
        /// compares against the full array length, including null slots and blank-text boxes, so
        /// those slots keep the result from ever being defaultText.
        /// </summary>
        private string BuildMode3SelectionSummary(CheckBox[] checkBoxes, string defaultText)
        {
            if (checkBoxes == null || checkBoxes.Length == 0)
            {
                return defaultText;
            }

            // Nulls and unchecked boxes are filtered out first. Labels that are blank after
            // trimming are then dropped, so they never add empty items to the joined text.
            var selectedLabels = checkBoxes
                .Where(x => x != null && x.Checked)
                .Select(x => Convert.ToString(x.Text)?.Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToArray();

            if (selectedLabels.Length == 0)
            {
                return "Yok";
            }

            if (selectedLabels.Length == checkBoxes.Length)
            {
                return defaultText;
            }

            var summary = string.Join(", ", selectedLabels);
            // Strings longer than 22 characters are cut at 22 characters. The cut text then loses
            // any trailing commas, spaces and periods and gets an ellipsis. For example, "AB, CD,
            // EF, GHI, JKL, MN" has 24 characters. The first 22 are "AB, CD, EF, GHI, JKL, ",
            // which trim to "AB, CD, EF, GHI, JKL", giving "AB, CD, EF, GHI, JKL…".
            if (summary.Length > 22)
            {
                summary = summary.Substring(0, 22).TrimEnd(',', ' ', '.').Trim() + "…";
            }

            return summary;
        }

        /// <summary>
        /// Returns a Label styled as a button, with a hand cursor, a border and an ellipsis when
        /// the text does not fit. summaryProvider runs only once, here, to set the first text.
        /// Later text changes come from RefreshMode3SelectionDropdownState, not from the provider.
        /// </summary>
        private Control BuildMode3SelectionDropdownButton(string name, string defaultText, Func<string> summaryProvider, Action onClick)
        {
            var button = new Label
            {
                Name = name,
                Dock = DockStyle.Fill,
                AutoSize = false,
                Height = 28,
                Margin = new Padding(0),
                Padding = new Padding(8, 4, 8, 4),
                BackColor = GetButtonBackColor(),
                ForeColor = GetMutedTextColor(),
                BorderStyle = BorderStyle.FixedSingle,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI Semibold", 8.9f, FontStyle.Regular),
                Cursor = Cursors.Hand,
                AutoEllipsis = true
            };

            button.Text = summaryProvider != null ? summaryProvider() : defaultText;

            // A null onClick makes the click do nothing instead of throwing.
            button.Click += (s, e) => onClick?.Invoke();
            return button;
        }

        /// <summary>
        /// Builds a hidden, fixed-size 220x168 popup with one scrolling list as its only child.
        /// RefreshMode3SelectionDropdownState relies on that list being Controls[0]. The given
        /// check boxes are moved into the list and restyled, and each gets checkedChangedHandler
        /// attached. A null array gives an empty list, and null entries are skipped.
        /// </summary>
        private Panel BuildMode3SelectionDropdownPanel(string name, CheckBox[] checkBoxes, EventHandler checkedChangedHandler)
        {
            var panel = new Panel
            {
                Name = name,
                Visible = false,
                Size = new Size(220, 168),
                AutoSize = false,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = GetPanelColor(),
                Padding = new Padding(0)
            };

            var itemsPanel = new FlowLayoutPanel
            {
                Name = name + "_List",
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Margin = new Padding(0),
                Padding = new Padding(8, 8, 8, 8),
                BackColor = GetPanelColor()
            };

            // Adding each box to itemsPanel detaches it from any previous parent. The handler is
            // added on every call, so building twice from the same array would attach it twice;
            // the cached builders below call this only once.
            foreach (var checkBox in checkBoxes ?? new CheckBox[0])
            {
                if (checkBox == null)
                {
                    continue;
                }

                checkBox.Margin = new Padding(0, 4, 8, 0);
                checkBox.ForeColor = GetForeColorForTheme();
                checkBox.BackColor = GetPanelColor();
                checkBox.CheckedChanged += checkedChangedHandler;
                itemsPanel.Controls.Add(checkBox);
            }

            panel.Controls.Add(itemsPanel);
            return panel;
        }

        /// <summary>
        /// Creates the market button on first call and then returns the cached instance. Both
        /// ToggleMode3MarketDropdown and the dismiss filter reach the button only through
        /// _mode3MarketDropdownButton.
        /// </summary>
        private Control BuildMode3MarketDropdownButton()
        {
            if (_mode3MarketDropdownButton != null)
            {
                return _mode3MarketDropdownButton;
            }

            // The builder's result is cast with as Label; it always returns a Label, so the field
            // is set on this path.
            _mode3MarketDropdownButton = BuildMode3SelectionDropdownButton(
                "Mode3MarketDropdownButton",
                "Hepsi",
                () => BuildMode3SelectionSummary(_mode3MarketCheckBoxes, "Hepsi"),
                ToggleMode3MarketDropdown) as Label;
            _toolTip.SetToolTip(_mode3MarketDropdownButton, "Marketler");
            return _mode3MarketDropdownButton;
        }

        /// <summary>
        /// Mirrors the market button for periods: the button is cached, shows "Hepsi" when every
        /// period is selected, and its click toggles the period dropdown.
        /// </summary>
        private Control BuildMode3PeriodDropdownButton()
        {
            if (_mode3PeriodDropdownButton != null)
            {
                return _mode3PeriodDropdownButton;
            }

            _mode3PeriodDropdownButton = BuildMode3SelectionDropdownButton(
                "Mode3PeriodDropdownButton",
                "Hepsi",
                () => BuildMode3SelectionSummary(_mode3PeriodCheckBoxes, "Hepsi"),
                ToggleMode3PeriodDropdown) as Label;
            _toolTip.SetToolTip(_mode3PeriodDropdownButton, "Periyotlar");
            return _mode3PeriodDropdownButton;
        }

        /// <summary>
        /// Creates the market popup once, with the shared check-change handler, and caches it.
        /// Later calls return the same panel without attaching the handler again.
        /// </summary>
        private Panel BuildMode3MarketDropdownPanel()
        {
            if (_mode3MarketDropdownPanel != null)
            {
                return _mode3MarketDropdownPanel;
            }

            _mode3MarketDropdownPanel = BuildMode3SelectionDropdownPanel(
                "Mode3MarketDropdownPanel",
                _mode3MarketCheckBoxes,
                Mode3SelectionDropdownCheckChanged);
            return _mode3MarketDropdownPanel;
        }

        /// <summary>
        /// Creates the period popup once and caches it, in the same way as the market popup.
        /// </summary>
        private Panel BuildMode3PeriodDropdownPanel()
        {
            if (_mode3PeriodDropdownPanel != null)
            {
                return _mode3PeriodDropdownPanel;
            }

            _mode3PeriodDropdownPanel = BuildMode3SelectionDropdownPanel(
                "Mode3PeriodDropdownPanel",
                _mode3PeriodCheckBoxes,
                Mode3SelectionDropdownCheckChanged);
            return _mode3PeriodDropdownPanel;
        }

        /// <summary>
        /// Refreshes before saving, so the button summary already shows the new selection when the
        /// state is stored.
        /// </summary>
        private void Mode3SelectionDropdownCheckChanged(object sender, EventArgs e)
        {
            RefreshMode3SelectionDropdownState();
            SaveWorkspaceUiState();
        }

        /// <summary>
        /// The panel is built lazily on first toggle. The button is not built here; if
        /// _mode3MarketDropdownButton is still null, ShowMode3SelectionDropdown returns without
        /// showing anything.
        /// </summary>
        private void ToggleMode3MarketDropdown()
        {
            if (_mode3MarketDropdownPanel == null)
            {
                BuildMode3MarketDropdownPanel();
            }

            if (_mode3MarketDropdownPanel.Visible)
            {
                HideMode3MarketDropdown();
                return;
            }

            ShowMode3MarketDropdown();
        }

        /// <summary>
        /// Works the same way as the market toggle, using the period panel, button and show/hide
        /// pair.
        /// </summary>
        private void ToggleMode3PeriodDropdown()
        {
            if (_mode3PeriodDropdownPanel == null)
            {
                BuildMode3PeriodDropdownPanel();
            }

            if (_mode3PeriodDropdownPanel.Visible)
            {
                HideMode3PeriodDropdown();
                return;
            }

            ShowMode3PeriodDropdown();
        }

        /// <summary>
        /// Closes the period dropdown before opening this one. The same button is passed both as
        /// the anchor for positioning and as the owner for the dismiss filter.
        /// </summary>
        private void ShowMode3MarketDropdown()
        {
            if (_mode3MarketDropdownPanel == null)
            {
                BuildMode3MarketDropdownPanel();
            }

            HideMode3PeriodDropdown();
            ShowMode3SelectionDropdown(_mode3MarketDropdownPanel, _mode3MarketDropdownButton, _mode3MarketDropdownButton);
        }

        /// <summary>
        /// Closes the market dropdown before opening the period one. Opening either dropdown closes
        /// the other, so the two never stay open together through these calls.
        /// </summary>
        private void ShowMode3PeriodDropdown()
        {
            if (_mode3PeriodDropdownPanel == null)
            {
                BuildMode3PeriodDropdownPanel();
            }

            HideMode3MarketDropdown();
            ShowMode3SelectionDropdown(_mode3PeriodDropdownPanel, _mode3PeriodDropdownButton, _mode3PeriodDropdownButton);
        }

        /// <summary>
        /// On first show the panel has no parent, so it is added directly to the form and can float
        /// above other controls. Visibility and parent must be set before
        /// PositionMode3SelectionDropdown, because positioning converts coordinates into the
        /// parent's client space. The dismiss filter is installed after the panel becomes visible,
        /// and the final refresh switches the button to its highlighted color.
        /// </summary>
        private void ShowMode3SelectionDropdown(Panel panel, Control button, Control ownerButton)
        {
            if (panel == null || button == null)
            {
                return;
            }

            if (panel.Parent == null)
            {
                Controls.Add(panel);
            }

            panel.Visible = true;
            PositionMode3SelectionDropdown(button, panel);
            panel.BringToFront();
            InstallMode3SelectionDropdownDismissFilter(panel, ownerButton);
            RefreshMode3SelectionDropdownState();
        }

        /// <summary>
        /// Safe to call when the panel was never built or is already hidden. The filter removal and
        /// the refresh both tolerate null.
        /// </summary>
        private void HideMode3MarketDropdown()
        {
            if (_mode3MarketDropdownPanel != null)
            {
                _mode3MarketDropdownPanel.Visible = false;
            }

            // Passing the field by ref lets the remover clear it. The next show then registers a
            // fresh filter instead of finding a stale one.
            RemoveMode3SelectionDropdownDismissFilter(ref _mode3MarketDropdownDismissFilter);
            RefreshMode3SelectionDropdownState();
        }

        private void HideMode3PeriodDropdown()
        {
            if (_mode3PeriodDropdownPanel != null)
            {
                _mode3PeriodDropdownPanel.Visible = false;
            }

            RemoveMode3SelectionDropdownDismissFilter(ref _mode3PeriodDropdownDismissFilter);
            RefreshMode3SelectionDropdownState();
        }

        /// <summary>
        /// Places the panel's top-left corner 2 pixels below the button's bottom-left corner,
        /// converted into the parent's client coordinates.
        /// </summary>
        private void PositionMode3SelectionDropdown(Control button, Panel panel)
        {
            if (button == null || panel == null)
            {
                return;
            }

            var buttonScreenPoint = button.PointToScreen(new Point(0, button.Height + 2));
            var parent = panel.Parent ?? this;
            var clientPoint = parent.PointToClient(buttonScreenPoint);
            var screenBounds = Screen.FromControl(button).WorkingArea;
            // Despite its name, this is the panel's bottom-right corner in screen coordinates. It
            // is checked against the working area of the screen that holds the button.
            var panelRight = parent.PointToScreen(new Point(clientPoint.X + panel.Width, clientPoint.Y + panel.Height));
            // Overflow is pulled back in with an extra 8-pixel margin. For example, with a
            // working-area right edge of 1920 and a panel right edge at 1950, X drops by 30 + 8 =
            // 38, so the right edge lands at 1912. The bottom edge is handled the same way.
            if (panelRight.X > screenBounds.Right)
            {
                clientPoint.X -= panelRight.X - screenBounds.Right + 8;
            }

            if (panelRight.Y > screenBounds.Bottom)
            {
                clientPoint.Y -= panelRight.Y - screenBounds.Bottom + 8;
            }

            // These clamps run last, so the left and top edges are kept at least 8 pixels inside
            // the working area. If the panel is wider or taller than the area, this wins over the
            // right and bottom adjustment.
            clientPoint.X = Math.Max(screenBounds.Left + 8 - parent.PointToScreen(Point.Empty).X, clientPoint.X);
            clientPoint.Y = Math.Max(screenBounds.Top + 8 - parent.PointToScreen(Point.Empty).Y, clientPoint.Y);
            panel.Location = clientPoint;
        }

        /// <summary>
        /// Registers at most one message filter per popup, and the non-null field check prevents
        /// double registration. The filter reads the panel and button through lambdas over the
        /// fields rather than through the arguments; the button argument is only null-checked.
        /// </summary>
        private void InstallMode3SelectionDropdownDismissFilter(Panel panel, Control button)
        {
            if (panel == null || button == null)
            {
                return;
            }

            // Panels are matched by reference against the cached fields. A panel matching none of
            // the three fields gets no filter.
            if (ReferenceEquals(panel, _mode3MarketDropdownPanel))
            {
                if (_mode3MarketDropdownDismissFilter == null)
                {
                    _mode3MarketDropdownDismissFilter = new Mode3MultiSelectDropdownDismissFilter(
                        this,
                        () => _mode3MarketDropdownPanel,
                        () => _mode3MarketDropdownButton,
                        HideMode3MarketDropdown);
                    Application.AddMessageFilter(_mode3MarketDropdownDismissFilter);
                }

                return;
            }

            if (ReferenceEquals(panel, _mode3PeriodDropdownPanel))
            {
                if (_mode3PeriodDropdownDismissFilter == null)
                {
                    _mode3PeriodDropdownDismissFilter = new Mode3MultiSelectDropdownDismissFilter(
                        this,
                        () => _mode3PeriodDropdownPanel,
                        () => _mode3PeriodDropdownButton,
                        HideMode3PeriodDropdown);
                    Application.AddMessageFilter(_mode3PeriodDropdownDismissFilter);
                }

                return;
            }

            // The criteria popup filter closes through HideMode3CriteriaPopup, which must clear
            // _mode3CriteriaPopupDismissFilter for the next show to register it again.
            if (ReferenceEquals(panel, _mode3CriteriaPopupPanel)
                && _mode3CriteriaPopupDismissFilter == null)
            {
                _mode3CriteriaPopupDismissFilter = new Mode3MultiSelectDropdownDismissFilter(
                    this,
                    () => _mode3CriteriaPopupPanel,
                    () => _mode3CriteriaPopupButton,
                    HideMode3CriteriaPopup);
                Application.AddMessageFilter(_mode3CriteriaPopupDismissFilter);
            }
        }

        /// <summary>
        /// Unregisters the filter and clears the caller's field through ref. A null field makes
        /// this a no-op, so repeated hides are harmless.
        /// </summary>
        private void RemoveMode3SelectionDropdownDismissFilter(ref Mode3MultiSelectDropdownDismissFilter filter)
        {
            if (filter == null)
            {
                return;
            }

            Application.RemoveMessageFilter(filter);
            filter = null;
        }

        /// <summary>
        /// Recomputes both summaries and reapplies theme colors to the buttons, the popups, their
        /// first child lists and the check boxes. Runs after every check change, show and hide, so
        /// it also applies a theme switch to controls that already exist.
        /// </summary>
        private void RefreshMode3SelectionDropdownState()
        {
            if (_mode3MarketDropdownButton != null)
            {
                _mode3MarketDropdownButton.Text = BuildMode3SelectionSummary(_mode3MarketCheckBoxes, "Hepsi");
                // An open dropdown's button gets a highlight color that depends on the theme,
                // Night or otherwise. A closed one reverts to the normal button background.
                _mode3MarketDropdownButton.BackColor = _mode3MarketDropdownPanel != null && _mode3MarketDropdownPanel.Visible
                    ? (_theme == WorkspaceTheme.Night ? Color.FromArgb(24, 31, 40) : Color.FromArgb(232, 238, 246))
                    : GetButtonBackColor();
                _mode3MarketDropdownButton.ForeColor = GetMutedTextColor();
            }

            if (_mode3PeriodDropdownButton != null)
            {
                _mode3PeriodDropdownButton.Text = BuildMode3SelectionSummary(_mode3PeriodCheckBoxes, "Hepsi");
                _mode3PeriodDropdownButton.BackColor = _mode3PeriodDropdownPanel != null && _mode3PeriodDropdownPanel.Visible
                    ? (_theme == WorkspaceTheme.Night ? Color.FromArgb(24, 31, 40) : Color.FromArgb(232, 238, 246))
                    : GetButtonBackColor();
                _mode3PeriodDropdownButton.ForeColor = GetMutedTextColor();
            }

            if (_mode3MarketDropdownPanel != null)
            {
                _mode3MarketDropdownPanel.BackColor = GetPanelColor();
                // Controls[0] is the scrolling item list created in
                // BuildMode3SelectionDropdownPanel. The count check covers a panel that has no
                // child.
                if (_mode3MarketDropdownPanel.Controls.Count > 0)
                {
                    _mode3MarketDropdownPanel.Controls[0].BackColor = GetPanelColor();
                }
            }

            if (_mode3MarketCheckBoxes != null)
            {
                foreach (var checkBox in _mode3MarketCheckBoxes)
                {
                    if (checkBox == null)
                    {
                        continue;
                    }

                    checkBox.ForeColor = GetForeColorForTheme();
                    checkBox.BackColor = GetPanelColor();
                }
            }

            if (_mode3PeriodDropdownPanel != null)
            {
                _mode3PeriodDropdownPanel.BackColor = GetPanelColor();
                if (_mode3PeriodDropdownPanel.Controls.Count > 0)
                {
                    _mode3PeriodDropdownPanel.Controls[0].BackColor = GetPanelColor();
                }
            }

            if (_mode3PeriodCheckBoxes != null)
            {
                foreach (var checkBox in _mode3PeriodCheckBoxes)
                {
                    if (checkBox == null)
                    {
                        continue;
                    }

                    checkBox.ForeColor = GetForeColorForTheme();
                    checkBox.BackColor = GetPanelColor();
                }
            }
        }

        /// <summary>
        /// Applies the same open-highlight rule to the criteria popup button. The close button
        /// keeps a fixed foreground color that does not depend on the theme.
        /// </summary>
        private void RefreshMode3CriteriaPopupState()
        {
            if (_mode3CriteriaPopupButton != null)
            {
                _mode3CriteriaPopupButton.BackColor = _mode3CriteriaPopupPanel != null && _mode3CriteriaPopupPanel.Visible
                    ? (_theme == WorkspaceTheme.Night ? Color.FromArgb(24, 31, 40) : Color.FromArgb(232, 238, 246))
                    : GetButtonBackColor();
                _mode3CriteriaPopupButton.ForeColor = GetMutedTextColor();
            }

            if (_mode3CriteriaPopupPanel != null)
            {
                _mode3CriteriaPopupPanel.BackColor = GetPanelColor();
                if (_mode3CriteriaPopupPanel.Controls.Count > 0)
                {
                    _mode3CriteriaPopupPanel.Controls[0].BackColor = GetPanelColor();
                }
            }

            if (_mode3CriteriaPopupCloseButton != null)
            {
                _mode3CriteriaPopupCloseButton.BackColor = GetButtonBackColor();
                _mode3CriteriaPopupCloseButton.ForeColor = Color.FromArgb(255, 82, 111);
            }
        }

        /// <summary>
        /// Unlike the market and period dropdowns, the criteria popup is never built lazily here.
        /// If _mode3CriteriaPopupPanel is null, toggling does nothing.
        /// </summary>
        private void ToggleMode3CriteriaPopup()
        {
            if (_mode3CriteriaPopupPanel == null)
            {
                return;
            }

            if (_mode3CriteriaPopupPanel.Visible)
            {
                HideMode3CriteriaPopup();
                return;
            }

            ShowMode3CriteriaPopup();
        }

        /// <summary>
        /// Closes both dropdowns first. The popup is then reparented to the form when it sits
        /// elsewhere: it is removed from the old parent and added to the form, so it can overlay
        /// everything. Becoming visible and moving to the front come before centering. The filter
        /// and the refresh come last.
        /// </summary>
        private void ShowMode3CriteriaPopup()
        {
            if (_mode3CriteriaPopupPanel == null)
            {
                return;
            }

            HideMode3MarketDropdown();
            HideMode3PeriodDropdown();
            if (!ReferenceEquals(_mode3CriteriaPopupPanel.Parent, this))
            {
                _mode3CriteriaPopupPanel.Parent?.Controls.Remove(_mode3CriteriaPopupPanel);
                Controls.Add(_mode3CriteriaPopupPanel);
            }

            _mode3CriteriaPopupPanel.Visible = true;
            _mode3CriteriaPopupPanel.BringToFront();
            PositionMode3CriteriaPopupCenter(_mode3CriteriaPopupPanel);
            InstallMode3SelectionDropdownDismissFilter(_mode3CriteriaPopupPanel, _mode3CriteriaPopupButton);
            RefreshMode3CriteriaPopupState();
        }
    }
}
