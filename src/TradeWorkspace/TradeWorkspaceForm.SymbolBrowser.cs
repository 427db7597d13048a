/*
 * Runs the symbol browser of the trade workspace: it fills a grid from `_browserRows`, keeps each
 * row's favourite, tracking and zigzag data current, and moves the active symbol on clicks, mouse
 * wheel and keys. A load calls `BeginSymbolBrowserLoading` first, which suspends layout and fixes
 * column widths. It then appends batches from any thread and calls `EndSymbolBrowserLoading` last.
 * Batches and the end call carry a version number, so work from a load that has since been
 * replaced is dropped. The file also toggles chart and browser fullscreen, which Escape undoes.
 * Typing a symbol character anywhere outside a text input opens a quick-search popup listing
 * symbols from all markets.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ideal.Services;
using ideal.Models;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm : Form
    {
        /// <summary>
        /// Computes indicator values for the row's full symbol and period with formation output
        /// enabled, and picks the "formasyon"/"Zigzag5No" entry. If no such entry exists or its
        /// value is null, the row keeps its current text. Any exception during the calculation
        /// makes the cell show "-".
        /// </summary>
        private void PopulateExtendedSymbolRowData(WorkspaceSymbolRow row, string periyot)
        {
            try
            {
                List<SistemSonDeger> hesaplanan = IndikatorDataServis.HesaplaDegerler(_sistem, row.FullSymbol, periyot, _grafikServisi, boolformasyon: true);
                // Both names are matched case-insensitively, and the first matching entry wins.
                var zigzag = hesaplanan.FirstOrDefault(x =>
                    string.Equals(x.SistemAdi, "formasyon", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.DegerAdi, "Zigzag5No", StringComparison.OrdinalIgnoreCase));

                if (zigzag?.Deger != null)
                {
                    var text = zigzag.Deger.ToString();
                    // A value that prints as blank shows as "-", and anything else is shown
                    // trimmed.
                    row.Zigzag5NoText = string.IsNullOrWhiteSpace(text) ? "-" : text.Trim();
                }
            }
            catch
            {
                row.Zigzag5NoText = "-";
            }
        }

        /// <summary>
        /// Rebuilds every grid row from `_browserRows`. The hover index is reset because the old
        /// index no longer points at the same row once rows are cleared. The saved sort is applied
        /// only after all rows are in, so it orders the whole list.
        /// </summary>
        private void PopulateSymbolGrid()
        {
            _symbolGrid.Rows.Clear();
            _hoveredSymbolRowIndex = -1;
            foreach (var row in _browserRows)
                AddSymbolGridRow(row);
            ApplySavedSymbolGridSort();
            _symbolGrid.ClearSelection();
            UpdateSymbolGridScrollBar();
        }

        /// <summary>
        /// Empties the grid but not `_browserRows`. Off the UI thread it uses the blocking
        /// `Invoke`, so the caller continues only after the grid is clear.
        /// </summary>
        private void ClearSymbolGrid()
        {
            if (IsDisposed || _symbolGrid == null)
                return;

            if (InvokeRequired)
            {
                Invoke(new Action(ClearSymbolGrid));
                return;
            }

            _symbolGrid.Rows.Clear();
            _hoveredSymbolRowIndex = -1;
            UpdateSymbolGridScrollBar();
        }

        /// <summary>
        /// Queues a batch onto the UI thread. Each row goes into both `_browserRows` and the grid,
        /// so the two stay in step and in the same order. Empty or null batches are ignored.
        /// </summary>
        private void AppendSymbolGridBatch(int version, List<WorkspaceSymbolRow> rows)
        {
            if (rows == null || rows.Count == 0 || IsDisposed)
                return;

            BeginInvoke(new Action(() =>
            {
                // A batch queued by an older load is dropped here if a newer load has since
                // changed `_symbolBrowserVersion`, so its rows never mix into the new list.
                if (IsDisposed || version != _symbolBrowserVersion)
                    return;

                foreach (var row in rows)
                {
                    _browserRows.Add(row);
                    AddSymbolGridRow(row);
                }

                _symbolGrid.ClearSelection();
                UpdateSymbolGridScrollBar();
                // While a load is still running, the extended data is refreshed once by
                // `EndSymbolBrowserLoading` rather than after every batch.
                if (_isBrowserFullscreen && !_isSymbolBrowserLoading)
                    RefreshVisibleExtendedSymbolDataAsync();
            }));
        }

        /// <summary>
        /// Market codes are compared after trimming and upper-casing, so " crp " gives 150. A null
        /// or unknown market falls to the default of 70.
        /// </summary>
        private int ResolveSymbolWidthByMarket()
        {
            switch ((_market ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "CRP": return 150;
                case "VIP": return 70;
                case "FX": return 95;
                case "IMKBX": return 70;
                case "IMKBH": return 65;
                case "KIYM": return 70;
                case "DFN": return 70;
                case "FON": return 70;
                default: return 70;
            }
        }

        /// <summary>
        /// Marks a load as running, remembers the current auto-size mode and turns auto-sizing off
        /// with layout suspended. This way, appending batches does not resize columns after every
        /// row. Off the UI thread it is posted asynchronously, so it runs before batches posted
        /// later from the same thread.
        /// </summary>
        private void BeginSymbolBrowserLoading()
        {
            if (IsDisposed || _symbolGrid == null)
                return;

            if (InvokeRequired)
            {
                BeginInvoke(new Action(BeginSymbolBrowserLoading));
                return;
            }

            _isSymbolBrowserLoading = true;
            _savedSymbolGridAutoSizeMode = _symbolGrid.AutoSizeColumnsMode;
            _symbolGrid.SuspendLayout();
            _symbolGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _symbolGrid.Columns["Favori"].Width = 28;
            _symbolGrid.Columns["Takip"].Width = 28;
            // In browser fullscreen the symbol column is always 150 wide, whatever the market.
            _symbolGrid.Columns["Sembol"].Width = _isBrowserFullscreen ? 150 : ResolveSymbolWidthByMarket();
            _symbolGrid.Columns["Son"].Width = _isBrowserFullscreen ? 78 : 70;
            _symbolGrid.Columns["Yuzde"].Width = 60;
            _symbolGrid.Columns["TakipKar"].Width = 60;
            // The market and zigzag columns may be absent, so they are sized only when present.
            if (_symbolGrid.Columns.Contains("Market"))
                _symbolGrid.Columns["Market"].Width = 70;
            if (_symbolGrid.Columns.Contains("Zigzag5No"))
                _symbolGrid.Columns["Zigzag5No"].Width = 86;
        }

        /// <summary>
        /// Finishes a load only when `version` is still current. A stale call returns without
        /// touching the flags or layout, which belong to the newer load.
        /// </summary>
        private void EndSymbolBrowserLoading(int version)
        {
            if (IsDisposed || _symbolGrid == null)
                return;

            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => EndSymbolBrowserLoading(version)));
                return;
            }

            if (version != _symbolBrowserVersion)
                return;

            _isSymbolBrowserLoading = false;
            _symbolGrid.ResumeLayout();
            // In fullscreen the fixed widths set at load start are kept, and otherwise the
            // auto-size mode saved by `BeginSymbolBrowserLoading` is restored.
            _symbolGrid.AutoSizeColumnsMode = _isBrowserFullscreen
                ? DataGridViewAutoSizeColumnsMode.None
                : _savedSymbolGridAutoSizeMode;
            // The sort is applied once, after all batches have arrived.
            ApplySavedSymbolGridSort();
            UpdateSymbolGridScrollBar();
            if (_isBrowserFullscreen)
                RefreshVisibleExtendedSymbolDataAsync();
        }

        /// <summary>
        /// Adds one grid row for a model row and stores the model in `Tag`, which click, wheel and
        /// popup code read back. Zero percent and zero tracking profit count as non-negative and
        /// get the green colour.
        /// </summary>
        private void AddSymbolGridRow(WorkspaceSymbolRow row)
        {
            // The value order must match the grid's column order: favourite, track, symbol, last,
            // percent, tracking profit, market, zigzag.
            var gridIndex = _symbolGrid.Rows.Add(row.FavoriText, row.TakipText, row.DisplaySymbol, row.LastPriceText, row.PercentText, row.TakipKarText, row.Market, row.Zigzag5NoText);
            var uiRow = _symbolGrid.Rows[gridIndex];
            uiRow.Tag = row;
            uiRow.Cells["Favori"].Style.ForeColor = row.FavoriColor;
            uiRow.Cells["Favori"].Style.Font = new Font("Segoe UI Symbol", 11F, FontStyle.Regular);
            uiRow.Cells["Takip"].Style.ForeColor = row.TakipColor;
            uiRow.Cells["Takip"].Style.Font = new Font("Segoe UI Symbol", 12F, FontStyle.Regular);
            uiRow.Cells["Yuzde"].Style.ForeColor = row.Percent >= 0 ? Color.FromArgb(46, 204, 113) : Color.FromArgb(255, 82, 111);
            uiRow.Cells["TakipKar"].Style.ForeColor = row.TakipKar >= 0 ? Color.FromArgb(46, 204, 113) : Color.FromArgb(255, 82, 111);
            ApplySymbolRowVisual(uiRow, false);
        }

        /// <summary>
        /// Reacts to a change in the tracked list. Without a window handle `BeginInvoke` cannot
        /// post, so the change is ignored.
        /// </summary>
        private void HandleTakipListesiDegisti()
        {
            if (!IsHandleCreated)
                return;

            BeginInvoke(new Action(() =>
            {
                // On the TAKIP market the tracked set decides which rows exist, so the whole list
                // is reloaded instead of patched.
                if (string.Equals(_browserMarket, "TAKIP", StringComparison.OrdinalIgnoreCase))
                {
                    RequestBrowserRefresh();
                    return;
                }

                foreach (var row in _browserRows)
                    ApplyTakipState(row);

                PopulateSymbolGrid();
            }));
        }

        /// <summary>
        /// Favourites counterpart of `HandleTakipListesiDegisti`. On the STAR market the favourite
        /// set decides which rows exist, so the list is reloaded.
        /// </summary>
        private void HandleFavoriListesiDegisti()
        {
            if (!IsHandleCreated)
                return;

            BeginInvoke(new Action(() =>
            {
                if (string.Equals(_browserMarket, "STAR", StringComparison.OrdinalIgnoreCase))
                {
                    RequestBrowserRefresh();
                    return;
                }

                foreach (var row in _browserRows)
                    ApplyFavoriState(row);

                PopulateSymbolGrid();
            }));
        }

        /// <summary>
        /// Flips chart fullscreen. It hides the header, shrinks the first layout row from 92 to 0,
        /// and collapses the main split's first panel and the centre split's second panel, then
        /// saves the UI state.
        /// </summary>
        private void ToggleChartFullscreen()
        {
            _isChartFullscreen = !_isChartFullscreen;

            if (_headerPanel != null)
                _headerPanel.Visible = !_isChartFullscreen;

            if (_rootLayout != null && _rootLayout.RowStyles.Count > 0)
            {
                _rootLayout.RowStyles[0].SizeType = SizeType.Absolute;
                _rootLayout.RowStyles[0].Height = _isChartFullscreen ? 0F : 92F;
            }

            if (_workspaceSplitMain != null)
                _workspaceSplitMain.Panel1Collapsed = _isChartFullscreen;
            if (_workspaceCenterRight != null)
                _workspaceCenterRight.Panel2Collapsed = _isChartFullscreen;

            if (_btnChartFullscreen != null)
            {
                _btnChartFullscreen.Text = _isChartFullscreen ? "🗗" : "⛶";
                _btnChartFullscreen.BackColor = GetButtonBackColor();
                _btnChartFullscreen.ForeColor = GetMutedTextColor();
            }

            RefreshChartLayoutModeButtons();
            ApplySymbolPanelState();
            // In fullscreen only the panels still visible are refreshed. Leaving fullscreen
            // flushes refreshes deferred while panels were hidden.
            if (_isChartFullscreen)
                RefreshVisiblePanels(false, false);
            else
                FlushPendingRefreshes();
            SaveWorkspaceUiState();
        }

        /// <summary>
        /// Flips browser fullscreen, leaving chart fullscreen first so only one mode is active. The
        /// browser is reloaded because column widths and extended data depend on the fullscreen
        /// flag.
        /// </summary>
        private void ToggleBrowserFullscreen()
        {
            if (_isChartFullscreen)
                ToggleChartFullscreen();

            _isBrowserFullscreen = !_isBrowserFullscreen;

            if (_workspaceSplitMain != null)
                _workspaceSplitMain.Panel1Collapsed = _isBrowserFullscreen;
            if (_workspaceCenterRight != null)
                _workspaceCenterRight.Panel1Collapsed = _isBrowserFullscreen;

            if (_symbolPanelFullscreenToggleButton != null)
            {
                _symbolPanelFullscreenToggleButton.Text = _isBrowserFullscreen ? "🗗" : "⛶";
                _symbolPanelFullscreenToggleButton.BackColor = GetButtonBackColor();
                _symbolPanelFullscreenToggleButton.ForeColor = GetMutedTextColor();
            }

            RequestBrowserRefresh();
            ApplySymbolPanelState();
            SaveWorkspaceUiState();
        }

        /// <summary>
        /// Escape closes one thing per press, in this order: the quick popup, then chart
        /// fullscreen, then browser fullscreen. Returning true consumes the key.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (_quickSymbolPopup != null
                && _quickSymbolPopup.Visible
                && keyData == Keys.Escape)
            {
                CloseQuickSymbolPopup();
                return true;
            }

            if (keyData == Keys.Escape && _isChartFullscreen)
            {
                ToggleChartFullscreen();
                return true;
            }

            if (keyData == Keys.Escape && _isBrowserFullscreen)
            {
                ToggleBrowserFullscreen();
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// A character typed while the form handles keys opens or extends the quick-symbol popup,
        /// and is then marked handled.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (TryOpenQuickSymbolPopupFromKey(e.KeyChar))
            {
                e.Handled = true;
                return;
            }

            base.OnKeyPress(e);
        }

        /// <summary>
        /// Decides whether a typed character goes to the quick popup. Control characters,
        /// characters typed while the search box or another text or numeric input has focus, and
        /// characters other than letters, digits, '.', '_' and '-' are refused. The first accepted
        /// key opens the popup with that character as the query. Later keys are appended, so typing
        /// "A" then "K" gives "AK".
        /// </summary>
        private bool TryOpenQuickSymbolPopupFromKey(char keyChar)
        {
            if (char.IsControl(keyChar))
                return false;

            if (_txtSearch != null)
            {
                // `ContainsFocus` also covers focus on a child of the search control.
                if (_txtSearch.Focused || _txtSearch.ContainsFocus)
                    return false;
            }

            if (IsTextInputFocused())
                return false;

            if (!char.IsLetterOrDigit(keyChar) && keyChar != '.' && keyChar != '_' && keyChar != '-')
                return false;

            if (_quickSymbolPopup == null || _quickSymbolPopup.IsDisposed)
                BuildQuickSymbolPopup();

            if (_quickSymbolPopup == null)
                return false;

            if (!_quickSymbolPopup.Visible)
                ShowQuickSymbolPopup(keyChar.ToString());
            else
                _quickSymbolPopup.AppendQuery(keyChar.ToString());

            return true;
        }

        private bool IsTextInputFocused()
        {
            var active = GetFocusedControl(this);
            if (active == null)
                return false;

            // Any `TextBoxBase` (text box or rich text box) or `NumericUpDown` counts as a text
            // input.
            return active is TextBoxBase || active is NumericUpDown;
        }

        /// <summary>
        /// Depth-first search of the control tree that returns the first control reporting
        /// `Focused`, or null when none does.
        /// </summary>
        private static Control GetFocusedControl(Control parent)
        {
            if (parent == null)
                return null;

            if (parent.Focused)
                return parent;

            foreach (Control child in parent.Controls)
            {
                var result = GetFocusedControl(child);
                if (result != null)
                    return result;
            }

            return null;
        }

        /// <summary>
        /// Creates the popup once with the current theme colours and wires its events. Activating
        /// an item closes the popup before switching symbol. Closing the form clears the field, so
        /// the next key builds a fresh popup.
        /// </summary>
        private void BuildQuickSymbolPopup()
        {
            if (_quickSymbolPopup != null && !_quickSymbolPopup.IsDisposed)
                return;

            _quickSymbolPopup = new QuickSymbolPopupForm(
                _theme,
                GetBackColorForTheme(),
                GetPanelColor(),
                GetInputBackColor(),
                GetForeColorForTheme(),
                GetMutedTextColor());

            _quickSymbolPopup.QueryChanged += (s, e) => UpdateQuickSymbolPopupList();
            _quickSymbolPopup.ItemActivated += (s, row) =>
            {
                if (row == null)
                    return;

                CloseQuickSymbolPopup();
                ActivateSymbolRow(row, false);
            };
            _quickSymbolPopup.DismissRequested += (s, e) => CloseQuickSymbolPopup();
            _quickSymbolPopup.FormClosed += (s, e) => _quickSymbolPopup = null;
        }

        /// <summary>
        /// Sets the query and fills the list before showing, so the popup appears already filtered.
        /// It is placed after `Show` and then given keyboard focus.
        /// </summary>
        private void ShowQuickSymbolPopup(string initialQuery)
        {
            if (_quickSymbolPopup == null || _quickSymbolPopup.IsDisposed)
                BuildQuickSymbolPopup();

            if (_quickSymbolPopup == null)
                return;

            _quickSymbolPopup.SetQuery(initialQuery ?? string.Empty);
            UpdateQuickSymbolPopupList();

            // A popup that is already visible and owned is not shown again. In every other case it
            // is shown owned by this form.
            if (_quickSymbolPopup.Owner == null)
                _quickSymbolPopup.Show(this);
            else if (!_quickSymbolPopup.Visible)
                _quickSymbolPopup.Show(this);

            PositionQuickSymbolPopup();
            _quickSymbolPopup.BringToFront();
            _quickSymbolPopup.FocusQueryBox();
        }

        /// <summary>
        /// Aims the popup at point (12, 116) of the form's client area and clamps it inside the
        /// screen's working area with an 8-pixel margin. Example: on a working area 1920 wide with
        /// a popup 400 wide and a desired X of 1700, X becomes min(1700, 1920 − 400 − 8) = 1512.
        /// </summary>
        private void PositionQuickSymbolPopup()
        {
            if (_quickSymbolPopup == null || _quickSymbolPopup.IsDisposed)
                return;

            var desiredScreenPoint = this.PointToScreen(new Point(12, 116));
            var bounds = Screen.FromControl(this).WorkingArea;

            var x = Math.Max(bounds.Left + 8, Math.Min(desiredScreenPoint.X, bounds.Right - _quickSymbolPopup.Width - 8));
            var y = Math.Max(bounds.Top + 8, Math.Min(desiredScreenPoint.Y, bounds.Bottom - _quickSymbolPopup.Height - 8));

            _quickSymbolPopup.Location = new Point(x, y);
        }

        /// <summary>
        /// Hides rather than closes, so the same popup instance is reused. Any exception from
        /// hiding is ignored.
        /// </summary>
        private void CloseQuickSymbolPopup()
        {
            if (_quickSymbolPopup == null)
                return;

            try
            {
                _quickSymbolPopup.Hide();
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Collects symbols from all markets in a fixed order. Duplicates are removed
        /// case-insensitively by full symbol, so the first market listing a symbol supplies its
        /// market. If no market yields any symbol, it falls back to the browser rows and then to
        /// the rows tagged in the grid.
        /// </summary>
        private List<WorkspaceSymbolRow> GetQuickSymbolPopupSource()
        {
            var result = new List<WorkspaceSymbolRow>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var markets = new[] { "STAR", "TAKIP", "IMKBH", "IMKBX", "VIP", "CRP", "FX", "KIYM", "DFN", "FON" };

            foreach (var market in markets)
            {
                var symbols = GetAllHisseSembolleriForMarket(market) ?? Array.Empty<string>();
                foreach (var symbol in symbols)
                {
                    var fullSymbol = ResolveFullSymbolForMarket(market, symbol);
                    if (string.IsNullOrWhiteSpace(fullSymbol))
                        continue;

                    if (!seen.Add(fullSymbol))
                        continue;

                    // For a symbol containing an apostrophe, the display text is the part after
                    // the first apostrophe up to any second one. For example, "M'ABC" displays as
                    // "ABC".
                    var display = fullSymbol.Contains("'")
                        ? fullSymbol.Split('\'')[1]
                        : fullSymbol;

                    result.Add(new WorkspaceSymbolRow
                    {
                        FullSymbol = fullSymbol,
                        Market = market,
                        DisplaySymbol = display
                    });
                }
            }

            if (result.Count > 0)
                return result;

            if (_browserRows != null && _browserRows.Count > 0)
                return _browserRows.Where(x => x != null).ToList();

            if (_symbolGrid != null && _symbolGrid.Rows.Count > 0)
            {
                foreach (DataGridViewRow gridRow in _symbolGrid.Rows)
                {
                    if (gridRow.Tag is WorkspaceSymbolRow sr)
                        result.Add(sr);
                }
            }

            return result;
        }

        /// <summary>
        /// Filters and ranks popup rows for the current query, rebuilding the source list on every
        /// call. Query and symbols pass through `NormalizeTurkishText` and match as
        /// case-insensitive substrings of either the display or the full symbol. An empty query
        /// matches everything.
        /// </summary>
        private void UpdateQuickSymbolPopupList()
        {
            if (_quickSymbolPopup == null || _quickSymbolPopup.IsDisposed)
                return;

            var query = _quickSymbolPopup.QueryText;
            var normalizedQuery = NormalizeTurkishText(query);

            var ranked = GetQuickSymbolPopupSource()
                .Where(row =>
                {
                    if (string.IsNullOrWhiteSpace(normalizedQuery))
                        return true;

                    if (!string.IsNullOrWhiteSpace(row.DisplaySymbol)
                        && NormalizeTurkishText(row.DisplaySymbol).IndexOf(normalizedQuery, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }

                    if (!string.IsNullOrWhiteSpace(row.FullSymbol)
                        && NormalizeTurkishText(row.FullSymbol).IndexOf(normalizedQuery, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }

                    return false;
                })
                .OrderByDescending(row => !string.IsNullOrWhiteSpace(row.DisplaySymbol)
                    && NormalizeTurkishText(row.DisplaySymbol).StartsWith(normalizedQuery ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                .ThenBy(row => row.DisplaySymbol)
                .Take(60)
                .ToList();

            _quickSymbolPopup.BindRows(ranked);
        }

        /// <summary>
        /// Sets the row's tracking icon, colour and profit from the tracking record for the same
        /// symbol and the selected period (default "G"). A record with a null currency counts as
        /// "Orjinal". Without a matching record the row shows an empty heart and "-".
        /// </summary>
        private void ApplyTakipState(WorkspaceSymbolRow row)
        {
            var periyot = _cmbPeriyot != null && _cmbPeriyot.SelectedItem != null
                ? _cmbPeriyot.SelectedItem.ToString()
                : "G";

            var kayit = TakipServisi.TakipEdilenler.FirstOrDefault(x =>
                x.Sembol == row.FullSymbol &&
                x.Periyot == periyot &&
                (x.ParaBirimi ?? "Orjinal") == "Orjinal");

            if (kayit == null)
            {
                row.TakipText = "♡";
                row.TakipColor = GetMutedTextColor();
                row.IsTracked = false;
                row.TakipKar = 0f;
                row.TakipKarText = "-";
                return;
            }

            row.TakipText = "♥";
            // SHORT records show a red heart, and any other direction a green one.
            row.TakipColor = string.Equals(kayit.Yonu, "SHORT", StringComparison.OrdinalIgnoreCase) ? Color.Red : Color.LimeGreen;
            row.IsTracked = true;

            var takipFiyat = kayit.SonFiyat;
            if (takipFiyat > 0m)
            {
                // Profit is the percentage move from the record's price to the last price,
                // sign-flipped for SHORT. For example, 100 → 110 gives +10%, and −10% for SHORT. A
                // record price of zero or less shows "-".
                var kar = ((decimal)row.LastPrice - takipFiyat) / takipFiyat * 100m;
                if (string.Equals(kayit.Yonu, "SHORT", StringComparison.OrdinalIgnoreCase))
                    kar = -kar;

                row.TakipKar = (float)kar;
                // The format gives an explicit sign and up to two decimals, so 10 prints "+10%"
                // and −2.5 prints "-2.5%".
                row.TakipKarText = ((float)kar).ToString("+0.##;-0.##;0.##") + "%";
            }
            else
            {
                row.TakipKar = 0f;
                row.TakipKarText = "-";
            }
        }

        private void ApplyFavoriState(WorkspaceSymbolRow row)
        {
            var isSymbolFavorite = SembolFavoriServisi.Contains(row.FullSymbol);
            row.IsSymbolFavorite = isSymbolFavorite;
            row.FavoriText = isSymbolFavorite ? "★" : "☆";
            // Favourites use the market tab underline colour, and other symbols the muted text
            // colour.
            row.FavoriColor = isSymbolFavorite ? GetMarketTabUnderlineColor() : GetMutedTextColor();
        }

        /// <summary>
        /// Steps through `_symbols` with wrap-around for single steps. With 5 symbols, +1 from
        /// index 4 goes to 0, and −1 from 0 goes to 4.
        /// </summary>
        private void NavigateSymbol(int delta)
        {
            if (_symbols == null || _symbols.Count == 0) return;

            _symbolIndex += delta;
            if (_symbolIndex < 0) _symbolIndex = _symbols.Count - 1;
            if (_symbolIndex >= _symbols.Count) _symbolIndex = 0;

            _txtSymbol.Text = _symbols[_symbolIndex];
            RequestChartRefresh(true);
        }

        private void SymbolGrid_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // A header click has row index −1 and is ignored, as are rows without a model in
            // `Tag`.
            if (e.RowIndex < 0 || e.RowIndex >= _symbolGrid.Rows.Count) return;
            var row = _symbolGrid.Rows[e.RowIndex].Tag as WorkspaceSymbolRow;
            if (row == null) return;

            if (_symbolGrid.Columns[e.ColumnIndex].Name == "Favori")
            {
                ToggleFavoriDurumu(row);
                return;
            }

            if (_symbolGrid.Columns[e.ColumnIndex].Name == "Takip")
            {
                ToggleTakipDurumu(row);
                return;
            }

            // A click on any column other than the favourite or track icons switches the active
            // symbol to that row.
            ActivateSymbolRow(row, false);
        }

        private void SymbolGrid_CellMouseEnter(object sender, DataGridViewCellEventArgs e)
        {
            SetHoveredSymbolRow(e.RowIndex);
        }

        private void SymbolGrid_CellMouseLeave(object sender, DataGridViewCellEventArgs e)
        {
            // Clears the hover only when the row being left is the hovered one.
            if (e.RowIndex >= 0 && e.RowIndex == _hoveredSymbolRowIndex)
                SetHoveredSymbolRow(-1);
        }

        private void SymbolGrid_MouseLeave(object sender, EventArgs e)
        {
            SetHoveredSymbolRow(-1);
        }

        /// <summary>
        /// Each wheel notch moves one grid row whatever its size: up is −1 and down is +1. The move
        /// starts from the active symbol's row in displayed (sorted) order. If that row is not
        /// shown, it starts from the hovered row, else row 0. The index is clamped without
        /// wrapping, so at either end nothing happens.
        /// </summary>
        private void SymbolGrid_MouseWheel(object sender, MouseEventArgs e)
        {
            if (_symbolGrid.Rows.Count == 0)
                return;

            var delta = e.Delta > 0 ? -1 : e.Delta < 0 ? 1 : 0;
            if (delta == 0)
                return;

            var baseIndex = -1;
            var activeSymbol = (_txtSymbol.Text ?? string.Empty).Trim();
            for (var i = 0; i < _symbolGrid.Rows.Count; i++)
            {
                var row = _symbolGrid.Rows[i].Tag as WorkspaceSymbolRow;
                if (row != null && string.Equals(row.FullSymbol, activeSymbol, StringComparison.OrdinalIgnoreCase))
                {
                    baseIndex = i;
                    break;
                }
            }

            if (baseIndex < 0)
                baseIndex = _hoveredSymbolRowIndex >= 0 ? _hoveredSymbolRowIndex : 0;

            var nextIndex = Math.Max(0, Math.Min(_symbolGrid.Rows.Count - 1, baseIndex + delta));
            if (nextIndex == baseIndex)
                return;

            var nextRow = _symbolGrid.Rows[nextIndex].Tag as WorkspaceSymbolRow;
            if (nextRow == null)
                return;

            // The target row is scrolled into view and hovered before it is activated, so the
            // highlight follows the wheel.
            EnsureSymbolGridRowVisible(nextIndex);
            SetHoveredSymbolRow(nextIndex);
            ActivateSymbolRow(nextRow, false);
        }

        /// <summary>
        /// Wheel movement over `_browserRows` in load order, which may differ from the grid's
        /// sorted order. `delta` is applied as given and clamped at both ends. An active symbol not
        /// in the list counts as index 0.
        /// </summary>
        private void HandleActiveSymbolWheelDelta(int delta)
        {
            if (_browserRows == null || _browserRows.Count == 0)
                return;

            if (delta == 0)
                return;

            var baseIndex = -1;
            var activeSymbol = (_txtSymbol.Text ?? string.Empty).Trim();
            for (var i = 0; i < _browserRows.Count; i++)
            {
                var row = _browserRows[i];
                if (row != null && string.Equals(row.FullSymbol, activeSymbol, StringComparison.OrdinalIgnoreCase))
                {
                    baseIndex = i;
                    break;
                }
            }

            if (baseIndex < 0)
                baseIndex = 0;

            var nextIndex = Math.Max(0, Math.Min(_browserRows.Count - 1, baseIndex + delta));
            if (nextIndex == baseIndex)
                return;

            var nextRow = _browserRows[nextIndex];
            if (nextRow == null)
                return;

            ActivateSymbolRow(nextRow, false);
        }
    }
}
