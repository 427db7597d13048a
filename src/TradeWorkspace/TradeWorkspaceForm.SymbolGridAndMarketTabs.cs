/*
 * Drives the symbol grid and the market tab strip of the trade workspace: cell colouring, custom
 * sorting, scrolling, hover painting, tab sizing, symbol qualification and the
 * follow/favourite/auto-refresh toggles. Each grid row carries a WorkspaceSymbolRow in its Tag,
 * and every grid handler reads values from that object rather than from cell text. The sort
 * handlers record the chosen column and direction so ApplySavedSymbolGridSort can reapply them
 * later. Market keys are mapped to list queries, tab captions and widths, and bare symbols are
 * qualified as "MARKET'SYMBOL", with CRP_FUTURE folded into the CRP prefix. Double-clicking a row
 * activates it, which switches the market, the symbol box and the chart together.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ideal.Services;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm : Form
    {
        /// <summary>
        /// Colours four columns from the row's Tag object and leaves every other column at its
        /// default style. SelectionForeColor is set to the same colour so a selected cell keeps its
        /// colour.
        /// </summary>
        private void SymbolGrid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Header cells (-1 indices) and out-of-range indices are ignored, as are rows whose
            // Tag is not a WorkspaceSymbolRow.
            if (e.RowIndex < 0 || e.RowIndex >= _symbolGrid.Rows.Count || e.ColumnIndex < 0)
                return;

            var row = _symbolGrid.Rows[e.RowIndex].Tag as WorkspaceSymbolRow;
            if (row == null)
                return;

            var columnName = _symbolGrid.Columns[e.ColumnIndex].Name;

            if (string.Equals(columnName, "Favori", StringComparison.OrdinalIgnoreCase))
            {
                e.CellStyle.ForeColor = row.FavoriColor;
                e.CellStyle.SelectionForeColor = row.FavoriColor;
                e.CellStyle.Font = new Font("Segoe UI Symbol", 11.0f, FontStyle.Regular);
                return;
            }
            else if (string.Equals(columnName, "Takip", StringComparison.OrdinalIgnoreCase))
            {
                e.CellStyle.ForeColor = row.TakipColor;
                e.CellStyle.SelectionForeColor = row.TakipColor;
                e.CellStyle.Font = new Font("Segoe UI Symbol", 12.0f, FontStyle.Regular);
                return;
            }
            else if (string.Equals(columnName, "Yuzde", StringComparison.OrdinalIgnoreCase))
            {
                // Zero counts as a gain, so 0.0 is drawn green and only negative values are red.
                var color = row.Percent >= 0
                    ? Color.FromArgb(46, 204, 113)
                    : Color.FromArgb(255, 82, 111);
                e.CellStyle.ForeColor = color;
                e.CellStyle.SelectionForeColor = color;
                return;
            }
            else if (string.Equals(columnName, "TakipKar", StringComparison.OrdinalIgnoreCase))
            {
                var color = row.TakipKar >= 0
                    ? Color.FromArgb(46, 204, 113)
                    : Color.FromArgb(255, 82, 111);
                e.CellStyle.ForeColor = color;
                e.CellStyle.SelectionForeColor = color;
                return;
            }
        }

        /// <summary>
        /// Compares the typed values from each row's Tag instead of the displayed text, so numeric
        /// columns order by number and not alphabetically. Column names here are matched
        /// case-sensitively.
        /// </summary>
        private void SymbolGrid_SortCompare(object sender, DataGridViewSortCompareEventArgs e)
        {
            var row1 = _symbolGrid.Rows[e.RowIndex1].Tag as WorkspaceSymbolRow;
            var row2 = _symbolGrid.Rows[e.RowIndex2].Tag as WorkspaceSymbolRow;
            // If either row has no WorkspaceSymbolRow, Handled stays false and the grid falls back
            // to its own comparison; the same happens for any column not listed below.
            if (row1 == null || row2 == null)
                return;

            var columnName = e.Column.Name;
            if (string.Equals(columnName, "Favori", StringComparison.Ordinal))
            {
                // bool.CompareTo orders false before true, so an ascending sort puts
                // non-favourites first.
                e.SortResult = row1.IsSymbolFavorite.CompareTo(row2.IsSymbolFavorite);
                e.Handled = true;
                return;
            }
            else if (string.Equals(columnName, "Takip", StringComparison.Ordinal))
            {
                e.SortResult = row1.IsTracked.CompareTo(row2.IsTracked);
                e.Handled = true;
                return;
            }
            else if (string.Equals(columnName, "Son", StringComparison.Ordinal))
            {
                e.SortResult = row1.LastPrice.CompareTo(row2.LastPrice);
                e.Handled = true;
                return;
            }
            else if (string.Equals(columnName, "Yuzde", StringComparison.Ordinal))
            {
                e.SortResult = row1.Percent.CompareTo(row2.Percent);
                e.Handled = true;
                return;
            }
            else if (string.Equals(columnName, "TakipKar", StringComparison.Ordinal))
            {
                e.SortResult = row1.TakipKar.CompareTo(row2.TakipKar);
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Records the sort column and direction after every grid sort; a null SortedColumn stores
        /// a null name, which ApplySavedSymbolGridSort treats as "nothing to restore".
        /// </summary>
        private void SymbolGrid_Sorted(object sender, EventArgs e)
        {
            _symbolGridSortColumnName = _symbolGrid.SortedColumn != null ? _symbolGrid.SortedColumn.Name : null;
            _symbolGridSortOrder = _symbolGrid.SortOrder;
            UpdateSymbolGridScrollBar();
        }

        /// <summary>
        /// Re-applies the last recorded sort, for example after the rows have been rebuilt. It does
        /// nothing when no column was recorded, when the order is None, when the column no longer
        /// exists, or when there is at most one row.
        /// </summary>
        private void ApplySavedSymbolGridSort()
        {
            if (_symbolGrid == null || string.IsNullOrWhiteSpace(_symbolGridSortColumnName))
                return;

            if (_symbolGridSortOrder == SortOrder.None || !_symbolGrid.Columns.Contains(_symbolGridSortColumnName))
                return;

            if (_symbolGrid.Rows.Count <= 1)
                return;

            var column = _symbolGrid.Columns[_symbolGridSortColumnName];
            var direction = _symbolGridSortOrder == SortOrder.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            _symbolGrid.Sort(column, direction);
        }

        /// <summary>
        /// Only vertical scrolling matters here; in fullscreen browser mode it also refreshes the
        /// extended data for the rows that have just come into view, without waiting for that
        /// refresh.
        /// </summary>
        private void SymbolGrid_Scroll(object sender, ScrollEventArgs e)
        {
            if (e.ScrollOrientation == ScrollOrientation.VerticalScroll)
            {
                UpdateSymbolGridScrollBar();

                if (_isBrowserFullscreen)
                {
                    RefreshVisibleExtendedSymbolDataAsync();
                }
            }
        }

        /// <summary>
        /// Scrolls so the given row becomes the first displayed one, clamped to the range that
        /// still fills the view. Example: 20 rows and a capacity of 12 give a maximum first row of
        /// 8, so a request for 15 scrolls to 8 and a request for -3 scrolls to 0.
        /// </summary>
        private void ApplyGridScrollValue(int firstRowIndex)
        {
            if (_symbolGrid.Rows.Count == 0)
                return;

            var maxFirstRow = Math.Max(0, _symbolGrid.Rows.Count - GetVisibleGridRowCapacity());
            var target = Math.Max(0, Math.Min(firstRowIndex, maxFirstRow));
            // Any exception from setting FirstDisplayedScrollingRowIndex is swallowed, which
            // leaves the scroll position where it was.
            try
            {
                if (_symbolGrid.FirstDisplayedScrollingRowIndex != target)
                    _symbolGrid.FirstDisplayedScrollingRowIndex = target;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Scrolls the least amount needed to bring a row into view. Example: first displayed row
        /// 5, capacity 12, target 20; since 20 &gt;= 17 the grid scrolls to 20 - 12 + 1 = 9, making
        /// row 20 the last visible row.
        /// </summary>
        private void EnsureSymbolGridRowVisible(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= _symbolGrid.Rows.Count)
                return;

            var visibleCount = GetVisibleGridRowCapacity();
            var currentIndex = 0;
            try
            {
                // If reading the first displayed row throws, the code assumes the view starts at
                // row 0.
                currentIndex = _symbolGrid.Rows.Count == 0 ? 0 : _symbolGrid.FirstDisplayedScrollingRowIndex;
            }
            catch
            {
                currentIndex = 0;
            }
            if (rowIndex < currentIndex)
            {
                ApplyGridScrollValue(rowIndex);
                return;
            }

            if (rowIndex >= currentIndex + visibleCount)
            {
                ApplyGridScrollValue(Math.Max(0, rowIndex - visibleCount + 1));
            }
        }

        /// <summary>
        /// Tracks the single hovered row. An out-of-range index means "no row" (-1); the old row is
        /// repainted normally before the new one is highlighted, so at most one row shows the hover
        /// colour.
        /// </summary>
        private void SetHoveredSymbolRow(int rowIndex)
        {
            var normalized = rowIndex >= 0 && rowIndex < _symbolGrid.Rows.Count ? rowIndex : -1;
            if (_hoveredSymbolRowIndex == normalized)
                return;

            if (_hoveredSymbolRowIndex >= 0 && _hoveredSymbolRowIndex < _symbolGrid.Rows.Count)
                ApplySymbolRowVisual(_symbolGrid.Rows[_hoveredSymbolRowIndex], hovered: false);

            _hoveredSymbolRowIndex = normalized;

            if (_hoveredSymbolRowIndex >= 0 && _hoveredSymbolRowIndex < _symbolGrid.Rows.Count)
                ApplySymbolRowVisual(_symbolGrid.Rows[_hoveredSymbolRowIndex], hovered: true);

            // Selection is cleared after every hover change so the grid selection does not stay
            // marked.
            _symbolGrid.ClearSelection();
        }

        /// <summary>
        /// Selection colours are set to the same values as the normal colours, so selecting a row
        /// does not change how it looks; only the hover flag switches the background.
        /// </summary>
        private void ApplySymbolRowVisual(DataGridViewRow row, bool hovered)
        {
            if (row == null)
                return;

            var backColor = hovered ? GetSymbolGridHoverBackColor() : GetPanelColor();
            var foreColor = GetForeColorForTheme();
            row.DefaultCellStyle.BackColor = backColor;
            row.DefaultCellStyle.SelectionBackColor = backColor;
            row.DefaultCellStyle.ForeColor = foreColor;
            row.DefaultCellStyle.SelectionForeColor = foreColor;
        }

        /// <summary>
        /// Resets the separate grid scroll bar to hidden, disabled and zero range on every call;
        /// grid scrolling itself goes through FirstDisplayedScrollingRowIndex.
        /// </summary>
        private void UpdateSymbolGridScrollBar()
        {
            if (_symbolGridScrollBar == null)
                return;

            _symbolGridScrollBar.Visible = false;
            _symbolGridScrollBar.Enabled = false;
            _symbolGridScrollBar.Maximum = 0;
            _symbolGridScrollBar.LargeChange = 1;
            _symbolGridScrollBar.Value = 0;
        }

        /// <summary>
        /// Estimates how many whole rows fit below the header, using the row template height and a
        /// 2-pixel allowance. Example: client height 300, header 24, row height 22 gives (300 - 24
        /// - 2) / 22 = 12. The result is at least 1 even when the grid is too small.
        /// </summary>
        private int GetVisibleGridRowCapacity()
        {
            var rowHeight = Math.Max(1, _symbolGrid.RowTemplate.Height);
            var headerHeight = _symbolGrid.ColumnHeadersVisible ? _symbolGrid.ColumnHeadersHeight : 0;
            var contentHeight = Math.Max(0, _symbolGrid.ClientSize.Height - headerHeight - 2);
            return Math.Max(1, contentHeight / rowHeight);
        }

        /// <summary>
        /// Fixed tab widths per market key. The switch compares keys exactly, so a key in another
        /// letter case falls through to the 48-pixel default.
        /// </summary>
        private static int GetMarketTabWidth(string market)
        {
            var normalized = market ?? string.Empty;
            switch (normalized)
            {
                case "IMKBH":
                    return 50;
                case "IMKBX":
                    return 76;
                case "VIP":
                    return 76;
                case "TAKIP":
                case "STAR":
                    return 24;
                case "CRP":
                    return WorkspaceHeaderRowHeight;
                case "CRP_FUTURE":
                    return 104;
                case "FX":
                    return 40;
                default:
                    return 48;
            }
        }

        /// <summary>
        /// Width for a tab from its caption: known markets get the larger of a fixed minimum and
        /// the caption estimate, and STAR/TAKIP stay at 24 for their single-glyph captions.
        /// Example: "Endeksler" (9 characters) estimates to 14 + 63 = 77, so IMKBX gets 77 rather
        /// than 76; "Bist" estimates to 42, so IMKBH stays at 50.
        /// </summary>
        private static int GetMarketTabWidth(string market, string displayText)
        {
            if (string.Equals(market, "STAR", StringComparison.OrdinalIgnoreCase)
                || string.Equals(market, "TAKIP", StringComparison.OrdinalIgnoreCase))
                return 24;

            if (string.Equals(market, "IMKBH", StringComparison.OrdinalIgnoreCase))
                return Math.Max(50, EstimateMarketTabWidth(displayText, 50));

            if (string.Equals(market, "IMKBX", StringComparison.OrdinalIgnoreCase))
                return Math.Max(76, EstimateMarketTabWidth(displayText, 76));

            if (string.Equals(market, "VIP", StringComparison.OrdinalIgnoreCase))
                return Math.Max(76, EstimateMarketTabWidth(displayText, 76));

            if (string.Equals(market, "KIYM", StringComparison.OrdinalIgnoreCase))
                return Math.Max(60, EstimateMarketTabWidth(displayText, 60));

            if (string.Equals(market, "DFN", StringComparison.OrdinalIgnoreCase))
                return Math.Max(60, EstimateMarketTabWidth(displayText, 60));

            if (string.Equals(market, "FON", StringComparison.OrdinalIgnoreCase))
                return Math.Max(60, EstimateMarketTabWidth(displayText, 60));

            if (string.Equals(market, "CRP", StringComparison.OrdinalIgnoreCase))
                return Math.Max(WorkspaceHeaderRowHeight, EstimateMarketTabWidth(displayText, WorkspaceHeaderRowHeight));

            if (string.Equals(market, "CRP_FUTURE", StringComparison.OrdinalIgnoreCase))
                return Math.Max(104, EstimateMarketTabWidth(displayText, 104));

            // Any other market, FX included, uses the fixed width from the single-argument
            // overload.
            return GetMarketTabWidth(market);
        }

        /// <summary>
        /// Maps a market tab key to the symbol list query; the second argument passed to the
        /// service is "Spot", "Future" or empty depending on the key.
        /// </summary>
        private string[] GetAllHisseSembolleriForMarket(string market)
        {
            if (string.IsNullOrWhiteSpace(market))
                return GrafikServisi.GetAllHisseSembolleri(market ?? string.Empty, "");

            // CRP_FUTURE is not queried by its own key; it asks for the CRP list with "Future".
            if (string.Equals(market, "CRP_FUTURE", StringComparison.OrdinalIgnoreCase))
                return GrafikServisi.GetAllHisseSembolleri("CRP", "Future");

            if (string.Equals(market, "CRP", StringComparison.OrdinalIgnoreCase))
                return GrafikServisi.GetAllHisseSembolleri(market, "Spot");

            if (string.Equals(market, "KIYM", StringComparison.OrdinalIgnoreCase))
                return GrafikServisi.GetAllHisseSembolleri("KIYM", "");

            // DFN merges two lists, each entry prefixed with its source market and an apostrophe,
            // so the entries are already fully qualified. Duplicates are removed without regard to
            // case, and a null list from the service counts as empty.
            if (string.Equals(market, "DFN", StringComparison.OrdinalIgnoreCase))
            {
                var dfn = GrafikServisi.GetAllHisseSembolleri("DFN", "") ?? Array.Empty<string>();
                var fut = GrafikServisi.GetAllHisseSembolleri("FUTGCK", "") ?? Array.Empty<string>();
                return dfn.Select(x => "DFN'" + x)
                    .Concat(fut.Select(x => "FUTGCK'" + x))
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }

            return GrafikServisi.GetAllHisseSembolleri(market, "");
        }

        /// <summary>
        /// Qualifies a bare symbol as "MARKET'SYMBOL". Input that already contains an apostrophe is
        /// returned unchanged, and STAR/TAKIP have no market of their own, so they also return the
        /// raw text. Example: market "CRP_FUTURE", raw "ABC" gives "CRP'ABC".
        /// </summary>
        private static string BuildFullSymbolForMarket(string market, string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return string.Empty;

            if (raw.Contains("'"))
                return raw;

            var normalizedMarket = (market ?? string.Empty).Trim().ToUpperInvariant();
            if (normalizedMarket == "STAR" || normalizedMarket == "TAKIP")
                return raw;

            var baseMarket = ResolveBaseMarketKey(market);

            if (string.IsNullOrWhiteSpace(baseMarket))
                return raw;

            return baseMarket + "'" + raw;
        }

        /// <summary>
        /// Like BuildFullSymbolForMarket, except that for STAR and TAKIP it looks the symbol up in
        /// the real markets to find its prefix.
        /// </summary>
        private string ResolveFullSymbolForMarket(string market, string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return string.Empty;

            if (raw.Contains("'"))
                return raw;

            var normalizedMarket = (market ?? string.Empty).Trim().ToUpperInvariant();
            if (normalizedMarket == "STAR" || normalizedMarket == "TAKIP")
            {
                // Candidates are tried in order: the current market, the browser market, then a
                // fixed list; blanks are dropped and duplicates are removed without regard to
                // case. CRP_FUTURE is not among them, so a CRP match resolves through the spot
                // list.
                var marketCandidates = new[]
                {
                    _market,
                    _browserMarket,
                    "IMKBH",
                    "IMKBX",
                    "VIP",
                    "CRP",
                    "FX",
                    "KIYM",
                    "DFN",
                    "FON"
                }
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                foreach (var candidateMarket in marketCandidates)
                {
                    var list = GetAllHisseSembolleriForMarket(candidateMarket) ?? Array.Empty<string>();
                    // Compares only the part after the last apostrophe, so list entries match
                    // whether or not they are qualified. The first matching candidate wins.
                    var match = list.FirstOrDefault(x => string.Equals((x ?? string.Empty).Split('\'').Last(), raw, StringComparison.OrdinalIgnoreCase));
                    if (match != null)
                        return BuildFullSymbolForMarket(ExtractMarketFromFullSymbol(match, candidateMarket), raw);
                }

                // If no market lists the symbol, the bare text is returned.
                return raw;
            }

            return BuildFullSymbolForMarket(market, raw);
        }

        /// <summary>
        /// Returns the text before the first apostrophe. An apostrophe at position 0, no apostrophe
        /// at all, or blank input all return the fallback, with null turned into an empty string.
        /// </summary>
        private static string ExtractMarketFromFullSymbol(string fullSymbol, string fallbackMarket)
        {
            if (string.IsNullOrWhiteSpace(fullSymbol))
                return fallbackMarket ?? string.Empty;

            var idx = fullSymbol.IndexOf('\'');
            if (idx > 0)
                return fullSymbol.Substring(0, idx);

            return fallbackMarket ?? string.Empty;
        }

        /// <summary>
        /// Rough width of 7 pixels per character plus 14 for padding, never below the minimum.
        /// Example: "Kripto-Future" (13 characters) gives 14 + 91 = 105, one more than the 104
        /// minimum.
        /// </summary>
        private static int EstimateMarketTabWidth(string text, int minimumWidth)
        {
            if (string.IsNullOrWhiteSpace(text))
                return minimumWidth;

            return Math.Max(minimumWidth, 14 + (text.Length * 7));
        }

        private static string GetMarketTabDisplayText(string market)
        {
            return GetMarketTabDisplayText(market, false);
        }

        /// <summary>
        /// Favourite tabs show a glyph only: STAR gets a star and any other market a heart. Unknown
        /// keys are shown as passed in, untrimmed, and null shows as empty.
        /// </summary>
        private static string GetMarketTabDisplayText(string market, bool isFavorite)
        {
            if (isFavorite)
            {
                return string.Equals(market, "STAR", StringComparison.OrdinalIgnoreCase)
                    ? "★"
                    : "♥";
            }

            switch ((market ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "IMKBH":
                    return "Bist";
                case "IMKBX":
                    return "Endeksler";
                case "VIP":
                    return "Viop";
                case "KIYM":
                    return "Emtia";
                case "DFN":
                    return "Karma";
                case "FON":
                    return "FON";
                case "CRP":
                    return "Kripto-Spot";
                case "CRP_FUTURE":
                    return "Kripto-Future";
                case "FX":
                    return "FX";
                default:
                    return market ?? string.Empty;
            }
        }

        /// <summary>
        /// Only CRP_FUTURE is remapped, so futures symbols share the CRP prefix; every other key,
        /// null included, is returned as is.
        /// </summary>
        private static string ResolveBaseMarketKey(string market)
        {
            if (string.Equals(market, "CRP_FUTURE", StringComparison.OrdinalIgnoreCase))
                return "CRP";

            return market;
        }

        /// <summary>
        /// Scrolls the tab strip by moving the inner panel left inside its viewport; negative
        /// offsets are treated as 0.
        /// </summary>
        private void ApplyMarketTabScroll(int offset)
        {
            if (_marketTabPanel == null)
                return;

            _marketTabPanel.Location = new Point(-Math.Max(0, offset), 0);
        }

        /// <summary>
        /// Sizes the tab scroll bar to the overflow. Example: 600 px of tabs in a 400 px viewport
        /// gives a maximum offset of 200, and the bar is shown only when that is above 0. The
        /// current value is clamped into the new range and then applied, so shrinking the content
        /// cannot leave the strip shifted too far.
        /// </summary>
        private void UpdateMarketTabScrollBar()
        {
            if (_marketTabScrollBar == null || _marketTabViewport == null || _marketTabPanel == null)
                return;

            var contentWidth = CalculateMarketTabContentWidth();
            var viewportWidth = Math.Max(0, _marketTabViewport.ClientSize.Width);
            var maxOffset = Math.Max(0, contentWidth - viewportWidth);

            _marketTabScrollBar.Maximum = maxOffset;
            _marketTabScrollBar.LargeChange = Math.Max(1, viewportWidth);
            _marketTabScrollBar.Visible = maxOffset > 0;
            _marketTabScrollBar.Enabled = maxOffset > 0;
            _marketTabScrollBar.Value = Math.Max(0, Math.Min(_marketTabScrollBar.Value, maxOffset));
            ApplyMarketTabScroll(_marketTabScrollBar.Value);
        }

        /// <summary>
        /// Content width is the sum of each tab's width and its left and right margins, plus the
        /// panel's horizontal padding. Example: three 50 px tabs with 2 px margins each side and no
        /// padding give 162.
        /// </summary>
        private int CalculateMarketTabContentWidth()
        {
            if (_marketTabPanel == null || _marketTabPanel.Controls.Count == 0)
                return 0;

            var width = 0;
            foreach (Control control in _marketTabPanel.Controls)
            {
                width += control.Width + control.Margin.Left + control.Margin.Right;
            }

            width += _marketTabPanel.Padding.Left + _marketTabPanel.Padding.Right;
            return width;
        }

        /// <summary>
        /// Only double-clicks on real data rows whose Tag holds a WorkspaceSymbolRow activate a
        /// symbol; header clicks (-1) are ignored.
        /// </summary>
        private void SymbolGrid_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= _symbolGrid.Rows.Count)
                return;

            var row = _symbolGrid.Rows[e.RowIndex].Tag as WorkspaceSymbolRow;
            if (row != null) ActivateSymbolRow(row);
        }

        private void ActivateSymbolRow(WorkspaceSymbolRow row)
        {
            ActivateSymbolRow(row, forceAll: false);
        }

        /// <summary>
        /// Cancels any pending mode-2 performance refresh first, then switches to the row's market
        /// and points both the symbol box and the chart host at the full symbol before requesting
        /// the chart refresh, so the refresh works on the new symbol. forceAll is passed straight
        /// through to RequestChartRefresh.
        /// </summary>
        private void ActivateSymbolRow(WorkspaceSymbolRow row, bool forceAll)
        {
            CancelMode2PerformanceRefresh();

            SetActiveMarket(row.Market, false, false);
            _txtSymbol.Text = row.FullSymbol;
            _chartHost.SetCurrentSymbol(row.FullSymbol);
            _symbolGrid.ClearSelection();
            RequestChartRefresh(forceAll);
        }

        private void ToggleTakipDurumu(WorkspaceSymbolRow row)
        {
            // The period comes from the period combo box, or "G" when nothing is selected; the
            // currency is always "Orjinal".
            string periyot = _cmbPeriyot.SelectedItem != null ? _cmbPeriyot.SelectedItem.ToString() : "G";
            string paraBirimi = "Orjinal";
            
            // An existing entry is matched on symbol, period and currency, where a null currency
            // counts as "Orjinal". If none matches, the user is asked to pick a direction and an
            // entry is added; otherwise removal is offered.
            if (!TakipServisi.TakipEdilenler.Any(x => x.Sembol == row.FullSymbol && x.Periyot == periyot && (x.ParaBirimi ?? "Orjinal") == paraBirimi))
            {
                Form frm = new Form { Text = "Takip Yönü Seç", Size = new Size(260, 150), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog };
                using (frm)
                {
                    Label lbl = new Label { Text = row.DisplaySymbol + " (" + periyot + ") takip yönü:", AutoSize = true, Location = new Point(15, 15) };
                    Button btn1 = new Button { Text = "LONG", Width = 70, Location = new Point(15, 50) };
                    Button btn2 = new Button { Text = "SHORT", Width = 70, Location = new Point(95, 50) };
                    Button btn3 = new Button { Text = "Vazgeç", Width = 70, Location = new Point(175, 50) };
                    string secim = null;
                    // Setting DialogResult on a modal form closes it, so each button both records
                    // its choice and ends ShowDialog. Closing the window returns Cancel, and
                    // nothing is added.
                    btn1.Click += (ss, ee) => { secim = "LONG"; frm.DialogResult = DialogResult.OK; };
                    btn2.Click += (ss, ee) => { secim = "SHORT"; frm.DialogResult = DialogResult.OK; };
                    btn3.Click += (ss, ee) => { frm.DialogResult = DialogResult.Cancel; };
                    frm.Controls.Add(lbl); frm.Controls.Add(btn1); frm.Controls.Add(btn2); frm.Controls.Add(btn3);
                    
                    if (frm.ShowDialog(this) == DialogResult.OK && !string.IsNullOrEmpty(secim))
                    {
                        // The record stores the row's last price at the moment it is added,
                        // converted to decimal, together with the current local time.
                        TakipServisi.Ekle(new TakipKaydi { Sembol = row.FullSymbol, Periyot = periyot, Yonu = secim, SonFiyat = Convert.ToDecimal(row.LastPrice), Zaman = DateTime.Now, Market = "IMKBX'XU100", ParaBirimi = paraBirimi });
                    }
                }
                return;
            }

            // Removal happens only after the user confirms, and it uses the same symbol, period
            // and currency that the match check used.
            if (MessageBox.Show(row.DisplaySymbol + " (" + periyot + ") takipten çıkarılsın mı?", "Onay", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                TakipServisi.Kaldir(row.FullSymbol, periyot, paraBirimi);
            }
        }

        /// <summary>
        /// Rows that are null or have a blank full symbol are ignored; everything else is passed to
        /// the favourite service's Toggle.
        /// </summary>
        private void ToggleFavoriDurumu(WorkspaceSymbolRow row)
        {
            if (row == null || string.IsNullOrWhiteSpace(row.FullSymbol))
                return;

            SembolFavoriServisi.Toggle(row.FullSymbol);
        }

        /// <summary>
        /// Flips the refresh timer, then updates the button, the status text and the saved UI state
        /// so all three reflect the new timer state.
        /// </summary>
        private void ToggleAutoRefresh()
        {
            _refreshTimer.Enabled = !_refreshTimer.Enabled;
            UpdateAutoButtonAppearance();
            _lblStatus.Text = _refreshTimer.Enabled ? "Canli veri akişi aktif." : "Canli veri akişi kapali.";
            SaveWorkspaceUiState();
        }

        /// <summary>
        /// Reads the on state from the timer, treating a missing timer as off, and re-applies the
        /// theme colours before repainting.
        /// </summary>
        private void UpdateAutoButtonAppearance()
        {
            if (_btnAuto == null)
                return;

            var isOn = _refreshTimer != null && _refreshTimer.Enabled;
            _btnAuto.SetCheckedSilently(isOn);
            _btnAuto.CaptionColor = GetMutedTextColor();
            _btnAuto.StateTextColor = GetStrongTextColor();
            _btnAuto.BackColor = GetPanelColor();
            _btnAuto.ForeColor = GetForeColorForTheme();
            _btnAuto.Invalidate();
        }

        /// <summary>
        /// Forwards to the two-argument overload with fixed values false and true.
        /// </summary>
        private void RefreshWorkspace()
        {
            RefreshWorkspace(false, true);
        }
    }
}
