/*
 * Reads order-book depth and chart snapshots for the trade workspace and turns them into grid
 * rows, summary entries and header text. Depth data is found by reflection through a chain of
 * member names, with a direct fallback, and each side's levels become DepthLevelRow objects that
 * the grid paint handlers colour and draw bars from. The summary list and the _summaryItems
 * dictionary are kept in step so that a later update can rewrite values in place. Number
 * formatters, period-to-bar-count scaling, search placeholder handling and small holder types for
 * panes, layers, scans and saved UI state complete the shared helpers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

using Newtonsoft.Json;
using ideal.TradeWorkspace;
using ideal.Models;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm : Form
    {
        /// <summary>
        /// Returns false, with both lists empty, when the symbol is blank, no depth dictionary can
        /// be reached, the symbol is absent or maps to null, or neither side yields a usable level.
        /// </summary>
        private bool TryGetDepthSnapshot(string symbol, out List<DepthLevelRow> bids, out List<DepthLevelRow> asks)
        {
            bids = new List<DepthLevelRow>();
            asks = new List<DepthLevelRow>();

            System.Collections.IDictionary dictionary = null;
            if (!string.IsNullOrWhiteSpace(symbol))
            {
                // GetMemberValue returns null at any missing link, so a broken chain ends in a
                // null dictionary rather than an exception.
                dictionary = GetMemberValue(GetMemberValue((object)GetMemberValue(_sistem, "ideal"), "cxDepth"), "Dictionary") as System.Collections.IDictionary;
                if (dictionary == null)
                {
                    try
                    {
                        // Used only when the reflection chain gives no dictionary; any exception
                        // from this access is swallowed and treated as no depth data.
                        dictionary = cxDepth.Dictionary;
                    }
                    catch
                    {
                        dictionary = null;
                    }
                }
            }

            // A null or blank symbol never reaches Contains, because the dictionary stays null in
            // that case.
            if (dictionary == null || !dictionary.Contains(symbol))
                return false;

            object level2Obj = dictionary[symbol];
            if (level2Obj == null)
                return false;

            bids = ReadDepthSide(GetMemberValue(level2Obj, "Bids"), true);
            asks = ReadDepthSide(GetMemberValue(level2Obj, "Asks"), false);
            // Returns true if at least one side has a level, so a book with only bids or only asks
            // still counts.
            return bids.Count > 0 || asks.Count > 0;
        }

        /// <summary>
        /// Anything that is not enumerable gives an empty list; each item is read by member name,
        /// so any object exposing Price, Size and OrderCount works.
        /// </summary>
        private static List<DepthLevelRow> ReadDepthSide(object sideObj, bool isBid)
        {
            List<DepthLevelRow> list = new List<DepthLevelRow>();
            System.Collections.IEnumerable sideItems = sideObj as System.Collections.IEnumerable;
            if (sideItems == null)
                return list;

            foreach (object item in sideItems)
            {
                float price = ToSingle(GetMemberValue(item, "Price"));
                float size = ToSingle(GetMemberValue(item, "Size"));
                float orderCount = ToSingle(GetMemberValue(item, "OrderCount"));
                // A missing or non-positive order count falls back to the size, so a level with
                // Size 40 and no count is stored with OrderCount 40.
                if (orderCount <= 0f)
                    orderCount = size;

                // Levels with a non-positive price or size are dropped; unreadable values become 0
                // through ToSingle and are dropped here as well.
                if (price <= 0f || size <= 0f)
                    continue;

                list.Add(new DepthLevelRow
                {
                    Price = price,
                    Size = size,
                    OrderCount = orderCount,
                    IsBid = isBid
                });
            }

            return list;
        }

        /// <summary>
        /// Looks for a public property first and then a public field of that name; null source,
        /// blank name or no such member all give null.
        /// </summary>
        private static object GetMemberValue(object source, string memberName)
        {
            if (source == null || string.IsNullOrWhiteSpace(memberName))
                return null;

            Type type = source.GetType();
            PropertyInfo prop = type.GetProperty(memberName);
            if (prop != null)
                return prop.GetValue(source, null);

            FieldInfo field = type.GetField(memberName);
            if (field != null)
                return field.GetValue(source);

            return null;
        }

        /// <summary>
        /// Null and any value Convert.ToSingle cannot handle both become 0, which callers treat as
        /// missing.
        /// </summary>
        private static float ToSingle(object value)
        {
            if (value == null)
                return 0f;
            try
            {
                // The invariant culture makes a string such as "12.5" parse the same on every
                // machine locale.
                return Convert.ToSingle(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0f;
            }
        }

        private void DepthGrid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Negative indexes mean header cells, which keep their default style.
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;

            DataGridView grid = sender as DataGridView;
            if (grid == null)
                return;

            // Row data comes from the row's Tag; rows without a DepthLevelRow are left unstyled.
            DepthLevelRow row = grid.Rows[e.RowIndex].Tag as DepthLevelRow;
            if (row == null)
                return;

            Color sideColor = row.IsBid ? Color.FromArgb(255, 82, 111) : Color.FromArgb(46, 204, 113);
            // Only the Price column gets the side colour; the rest use the theme colour, also
            // while selected.
            if (grid.Columns[e.ColumnIndex].Name == "Price")
            {
                e.CellStyle.ForeColor = sideColor;
                e.CellStyle.SelectionForeColor = sideColor;
            }
            else
            {
                e.CellStyle.ForeColor = GetForeColorForTheme();
                e.CellStyle.SelectionForeColor = GetForeColorForTheme();
            }
        }

        private void DepthGrid_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;

            DataGridView grid = sender as DataGridView;
            // Only Size cells get custom painting; all other columns are drawn by the grid.
            if (grid == null || grid.Columns[e.ColumnIndex].Name != "Size")
                return;

            DepthLevelRow row = grid.Rows[e.RowIndex].Tag as DepthLevelRow;
            // A zero MaxOrderCount would make the ratio undefined, so such rows fall back to
            // default drawing.
            if (row == null || row.MaxOrderCount <= 0f)
                return;

            // Marking the event handled stops the grid's own drawing, so background, bar and text
            // must all be drawn here.
            e.Handled = true;
            e.PaintBackground(e.CellBounds, true);

            // The ratio is clamped to 0..1; OrderCount 30 of MaxOrderCount 120 in a 200 px cell
            // gives 0.25 and a 50 px bar.
            float ratio = Math.Max(0f, Math.Min(1f, row.OrderCount / row.MaxOrderCount));
            int width = Math.Max(0, (int)(e.CellBounds.Width * ratio));
            using (SolidBrush barBrush = new SolidBrush(row.IsBid
                ? Color.FromArgb(54, 102, 32, 50)
                : Color.FromArgb(54, 21, 128, 61)))
            {
                // The bar grows leftward from the right edge and is inset 2 px at top and bottom.
                Rectangle barRect = new Rectangle(e.CellBounds.Right - width, e.CellBounds.Top + 2, width, e.CellBounds.Height - 4);
                e.Graphics.FillRectangle(barBrush, barRect);
            }

            // Text is drawn after the bar so the value stays readable on top of it.
            TextRenderer.DrawText(
                e.Graphics,
                Convert.ToString(e.FormattedValue),
                grid.Font,
                e.CellBounds,
                GetForeColorForTheme(),
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        /// <summary>
        /// A full update clears the list and the key dictionary together; an incremental one keeps
        /// existing rows and only rewrites their values, and BeginUpdate/EndUpdate wrap the changes
        /// into one repaint.
        /// </summary>
        private void UpdateSummary(TradeWorkspaceSnapshot snapshot, WorkspaceIndicatorLayer layers, bool incremental)
        {
            _summaryList.BeginUpdate();
            if (!incremental)
            {
                _summaryList.Items.Clear();
                _summaryItems.Clear();
            }

            GrafikVerileri grafik = snapshot.Grafik;

            // Price rows are added only when the close series has values; volume shows "-" when it
            // is missing or empty.
            if (grafik != null && grafik.C != null && grafik.C.Count > 0)
            {
                AddOrUpdateSummary("Son Fiyat", FormatRawNumber(grafik.C.Last()));
                AddOrUpdateSummary("Bar Sayisi", grafik.BarSayisi.ToString());
                AddOrUpdateSummary("En Yuksek", FormatRawNumber(grafik.H.Last()));
                AddOrUpdateSummary("En Dusuk", FormatRawNumber(grafik.L.Last()));
                AddOrUpdateSummary("Hacim", grafik.V != null && grafik.V.Count > 0 ? FormatRawNumber(grafik.V.Last()) : "-");
            }

            // Each indicator block runs only when its flag is set in layers and the snapshot has
            // that indicator; otherwise its rows stay as they were in incremental mode.
            if ((layers & WorkspaceIndicatorLayer.Formasyon) == WorkspaceIndicatorLayer.Formasyon && snapshot.Formasyon != null)
            {
                string formasyonSon = snapshot.Formasyon.FormasyonTrendi != null && snapshot.Formasyon.FormasyonTrendi.Count > 0 ? snapshot.Formasyon.FormasyonTrendi.Last() : "-";
                AddOrUpdateSummary("Formasyon", formasyonSon);
            }

            if ((layers & WorkspaceIndicatorLayer.TrendYon) == WorkspaceIndicatorLayer.TrendYon && snapshot.TrendYon != null)
            {
                string yonSon = snapshot.TrendYon.trendyonnedir != null && snapshot.TrendYon.trendyonnedir.Count > 0 ? snapshot.TrendYon.trendyonnedir.Last() : "-";
                AddOrUpdateSummary("TrendYon", yonSon);
            }

            if ((layers & WorkspaceIndicatorLayer.Ftrend) == WorkspaceIndicatorLayer.Ftrend && snapshot.Ftrend != null)
            {
                AddOrUpdateSummary("Ftrend Gri", SafeLast(snapshot.Ftrend.GriCizgi));
                AddOrUpdateSummary("Ftrend Fusya", SafeLast(snapshot.Ftrend.FusyaCizgi));
                AddOrUpdateSummary("Ftrend Turkuaz", SafeLast(snapshot.Ftrend.TurkuazCizgi));
            }

            if ((layers & WorkspaceIndicatorLayer.Pivot1453) == WorkspaceIndicatorLayer.Pivot1453 && snapshot.Pivot1453 != null)
            {
                Indikatorler.PivotSonBarBilgi pivotSon = snapshot.Pivot1453.SonBarBilgileri != null && snapshot.Pivot1453.SonBarBilgileri.Count > 0 ? snapshot.Pivot1453.SonBarBilgileri.Last() : null;
                AddOrUpdateSummary("Pivot Durum", pivotSon != null ? pivotSon.Durum : "-");
                AddOrUpdateSummary("Pivot Seviye", pivotSon != null ? pivotSon.HangiSeviye : "-");
            }

            _summaryList.EndUpdate();
        }

        /// <summary>
        /// The dictionary is keyed by label, so a second call with the same key changes the second
        /// column instead of adding a duplicate row.
        /// </summary>
        private void AddOrUpdateSummary(string key, string value)
        {
            ListViewItem item;
            if (_summaryItems.TryGetValue(key, out item))
            {
                item.SubItems[1].Text = value;
                return;
            }

            item = new ListViewItem(new[] { key, value });
            _summaryItems[key] = item;
            _summaryList.Items.Add(item);
        }

        /// <summary>
        /// Returns true when context is unchanged, both bar counts are equal and non-zero, the bar
        /// before the last matches, and the last bar differs; a one-bar chart returns true at once
        /// without comparing.
        /// </summary>
        private static bool IsOnlyLastBarChanged(TradeWorkspaceSnapshot previous, TradeWorkspaceSnapshot current, bool sameContext)
        {
            if (!sameContext || previous == null || current == null)
                return false;

            GrafikVerileri prevGrafik = previous.Grafik;
            GrafikVerileri currGrafik = current.Grafik;
            if (prevGrafik == null || currGrafik == null)
                return false;

            if (prevGrafik.BarSayisi != currGrafik.BarSayisi)
                return false;

            if (prevGrafik.BarSayisi == 0 || currGrafik.BarSayisi == 0)
                return false;

            int lastIndex = currGrafik.BarSayisi - 1;
            if (lastIndex == 0)
                return true;

            // Only the single bar just before the last is compared, not every earlier bar.
            bool oldBarsSame = AreBarsEqual(prevGrafik, currGrafik, lastIndex - 1);
            bool lastBarChanged = !AreBarsEqual(prevGrafik, currGrafik, lastIndex);
            return oldBarsSame && lastBarChanged;
        }

        /// <summary>
        /// Compares open, high, low, close and volume at one index; the price lists are indexed
        /// directly, so the index must be valid for all four.
        /// </summary>
        private static bool AreBarsEqual(GrafikVerileri left, GrafikVerileri right, int index)
        {
            return left.O[index] == right.O[index] &&
                   left.H[index] == right.H[index] &&
                   left.L[index] == right.L[index] &&
                   left.C[index] == right.C[index] &&
                   GetVolumeAt(left, index) == GetVolumeAt(right, index);
        }

        /// <summary>
        /// Missing volume data or an index out of range reads as 0, so two charts both lacking
        /// volume compare equal.
        /// </summary>
        private static float GetVolumeAt(GrafikVerileri grafik, int index)
        {
            if (grafik.V == null || index < 0 || index >= grafik.V.Count)
                return 0f;

            return grafik.V[index];
        }

        /// <summary>
        /// ORs together the flags of visible layer items; with none visible the result is None.
        /// </summary>
        private WorkspaceIndicatorLayer GetSelectedLayers()
        {
            WorkspaceIndicatorLayer flags = WorkspaceIndicatorLayer.None;
            foreach (var item in _layers)
            {
                if (item.Visible)
                    flags |= item.Flag;
            }

            return flags;
        }

        private static string BuildHeaderText(string market, string symbol, string periyot)
        {
            // With "X", "Y", "Z" the result is "X  |  Y  |  Z", two spaces around each bar.
            return string.Format("{0}  |  {1}  |  {2}", market, symbol, periyot);
        }

        /// <summary>
        /// When the chart period already equals "G" (trimmed, any case) the current data is reused;
        /// otherwise 2 bars of "G" data are fetched, and on any exception the current data is
        /// returned instead.
        /// </summary>
        private GrafikVerileri GetHeaderGrafik(string symbol, string periyot, GrafikVerileri currentGrafik)
        {
            if (string.Equals((periyot ?? string.Empty).Trim(), "G", StringComparison.OrdinalIgnoreCase))
                return currentGrafik;

            try
            {
                return _grafikServisi.GrafikVerileriniAl(_sistem, symbol, "G", 2, tarama: true);
            }
            catch
            {
                return currentGrafik;
            }
        }

        /// <summary>
        /// Blank input gives "-"; otherwise text after the first apostrophe is kept, unless the
        /// apostrophe is the last character.
        /// </summary>
        private static string GetDisplayHeaderSymbol(string symbol)
        {
            string value = (symbol ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value))
                return "-";

            int pathIndex = value.IndexOf('\'');
            if (pathIndex >= 0 && pathIndex < value.Length - 1)
                value = value.Substring(pathIndex + 1);

            // "_FBNC" is removed before "_BNC", because the reverse order would leave "_F" behind;
            // "P'ABC_FBNC" becomes "ABC".
            value = value.Replace("_FBNC", string.Empty);
            value = value.Replace("_BNC", string.Empty);
            return value;
        }

        /// <summary>
        /// An empty query matches every symbol; otherwise a case-insensitive substring match on
        /// either the full symbol or its display form is enough.
        /// </summary>
        private static bool MatchesBrowserSearch(string fullSymbol, string query)
        {
            if (string.IsNullOrWhiteSpace(query))
                return true;

            string normalizedFullSymbol = (fullSymbol ?? string.Empty).Trim();
            string displaySymbol = GetDisplayHeaderSymbol(normalizedFullSymbol);
            return normalizedFullSymbol.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                ||
                displaySymbol.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Scales the base count by the period factor in long arithmetic to avoid overflow, then
        /// clamps to 1..50000; period "15" with base 500 gives 1500, and a negative base gives 1.
        /// </summary>
        private static int GetRequestedBarCount(string periyot, int baseBarCount)
        {
            int safeBase = Math.Max(0, baseBarCount);
            int factor = GetPeriyotBarFactor(periyot);
            long scaled = (long)safeBase * Math.Max(1, factor);
            return (int)Math.Max(1L, Math.Min(50000L, scaled));
        }

        private static int GetRequestedVisibleBarCount(int preferredVisibleCount)
        {
            // Never less than 30 visible bars.
            return Math.Max(30, preferredVisibleCount);
        }

        private static int GetRequestedFutureBarCount(int preferredFutureBars)
        {
            // Future bars are clamped to 0..150.
            return Math.Max(0, Math.Min(150, preferredFutureBars));
        }

        /// <summary>
        /// Matching is trimmed and upper-cased, so "h" finds the "H" case; any unlisted period uses
        /// factor 1.
        /// </summary>
        private static int GetPeriyotBarFactor(string periyot)
        {
            string p = (periyot ?? string.Empty).Trim().ToUpperInvariant();
            switch (p)
            {
                case "1":
                case "3":
                case "5":
                case "6":
                case "7":
                    return 1;
                case "15":
                    return 3;
                case "30":
                    return 6;
                case "60":
                    return 1;
                case "120":
                    return 2;
                case "240":
                    return 4;
                case "2":
                    return 2;
                case "4":
                    return 4;
                case "8":
                    return 8;
                case "H":
                    return 5;
                case "A":
                    return 22;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Null or empty series show "-"; otherwise the last value is formatted with
        /// FormatRawNumber.
        /// </summary>
        private static string SafeLast(List<float> values)
        {
            if (values == null || values.Count == 0)
                return "-";

            return FormatRawNumber(values.Last());
        }

        /// <summary>
        /// NaN and infinities show "-"; other values go through decimal and print up to 31
        /// fractional digits with trailing zeros dropped, using the current culture's separator.
        /// </summary>
        private static string FormatRawNumber(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
                return "-";

            if (value == 0f)
                return "0";

            return Convert.ToDecimal(value).ToString("0.###############################", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Zero returns the literal "0,00"; other values are rounded to two places with the current
        /// culture.
        /// </summary>
        private static string FormatTwoDecimals(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
                return "-";

            if (value == 0f)
                return "0,00";

            return Convert.ToDecimal(value).ToString("0.00", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Same rules as the float overload, applied to doubles.
        /// </summary>
        private static string FormatTwoDecimals(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return "-";

            if (value == 0d)
                return "0,00";

            return Convert.ToDecimal(value).ToString("0.00", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// An index outside the series, or a null series, gives "-" instead of throwing.
        /// </summary>
        private string FormatTwoDecimalsOrDash(List<float> series, int index)
        {
            if (series == null || index < 0 || index >= series.Count)
                return "-";

            return FormatTwoDecimals(series[index]);
        }

        private static string FormatMode3MatchValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value;
        }

        private static string FormatMode3MatchValue(double? value)
        {
            if (!value.HasValue)
                return "-";

            return value.Value.ToString("0.00", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Formats the double directly, without a decimal step, keeping up to 31 fractional digits;
        /// null, NaN and infinities give "-", and zero gives "0".
        /// </summary>
        private static string FormatMode3FullPrecisionValue(double? value)
        {
            if (!value.HasValue || double.IsNaN(value.Value) || double.IsInfinity(value.Value))
                return "-";

            double current = value.Value;
            if (current == 0d)
                return "0";

            return current.ToString("0.###############################", CultureInfo.CurrentCulture);
        }

        private static string FormatMode3MatchValue(int? value)
        {
            return value.HasValue ? value.Value.ToString(CultureInfo.CurrentCulture) : "-";
        }

        /// <summary>
        /// Without chart data this falls back to two decimals; with it, the value takes the
        /// precision of the prices at the given bar.
        /// </summary>
        private string FormatAdaptiveTrendValue(TradeWorkspaceSnapshot snapshot, float value, int index)
        {
            if (snapshot == null || snapshot.Grafik == null)
                return FormatTwoDecimals(value);

            int decimals = ResolveSnapshotPriceDecimals(snapshot, index);
            return FormatNumberWithDecimals(value, decimals);
        }

        /// <summary>
        /// The index is clamped into the bar range, the largest fractional digit count among O, H,
        /// L and C at that bar wins, 0 becomes 2, and the result is capped at 8; prices 12.5,
        /// 12.75, 12.4, 12.6 give 2.
        /// </summary>
        private int ResolveSnapshotPriceDecimals(TradeWorkspaceSnapshot snapshot, int index)
        {
            if (snapshot == null || snapshot.Grafik == null)
                return 2;

            int safeIndex = snapshot.Grafik.BarSayisi > 0
                ? Math.Max(0, Math.Min(index, snapshot.Grafik.BarSayisi - 1))
                : 0;

            int decimals = 0;
            if (snapshot.Grafik.O != null && snapshot.Grafik.O.Count > safeIndex)
                decimals = Math.Max(decimals, GetValueDecimals(snapshot.Grafik.O[safeIndex]));
            if (snapshot.Grafik.H != null && snapshot.Grafik.H.Count > safeIndex)
                decimals = Math.Max(decimals, GetValueDecimals(snapshot.Grafik.H[safeIndex]));
            if (snapshot.Grafik.L != null && snapshot.Grafik.L.Count > safeIndex)
                decimals = Math.Max(decimals, GetValueDecimals(snapshot.Grafik.L[safeIndex]));
            if (snapshot.Grafik.C != null && snapshot.Grafik.C.Count > safeIndex)
                decimals = Math.Max(decimals, GetValueDecimals(snapshot.Grafik.C[safeIndex]));

            if (decimals <= 0)
                return 2;

            return Math.Min(decimals, 8);
        }

        /// <summary>
        /// Counts the digits after whichever separator, comma or dot, the current culture printed;
        /// 0.125 gives 3, and a whole number gives 0.
        /// </summary>
        private static int GetValueDecimals(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
                return 0;

            decimal decimalValue = Convert.ToDecimal(value);
            string text = decimalValue.ToString("0.###############################", CultureInfo.CurrentCulture);
            int separatorIdx = text.IndexOfAny(new[] { ',', '.' });
            return separatorIdx < 0 ? 0 : (text.Length - separatorIdx - 1);
        }

        /// <summary>
        /// Decimals are clamped to 0..8 and the value is rounded to exactly that many places, so
        /// 1.5 with 3 gives "1.500" or "1,500" by culture.
        /// </summary>
        private static string FormatNumberWithDecimals(float value, int decimals)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
                return "-";

            if (decimals < 0)
                decimals = 0;
            if (decimals > 8)
                decimals = 8;

            if (decimals == 0)
                return Convert.ToDecimal(value).ToString("0", CultureInfo.CurrentCulture);

            return Convert.ToDecimal(value).ToString("0." + new string('0', decimals), CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// While the placeholder is shown its text is not a query, so an empty string is returned.
        /// </summary>
        private string GetActiveSearchQuery()
        {
            if (_searchPlaceholderActive)
                return string.Empty;

            return (_txtSearch.Text ?? string.Empty).Trim();
        }

        /// <summary>
        /// Does nothing if the box holds real text; the flag set here is what GetActiveSearchQuery
        /// and ClearSearchPlaceholder rely on.
        /// </summary>
        private void ApplySearchPlaceholder()
        {
            if (!string.IsNullOrWhiteSpace(_txtSearch.Text))
                return;

            _searchPlaceholderActive = true;
            _txtSearch.ForeColor = GetMutedTextColor();
            _txtSearch.Text = "⌕  Sembo Ara";
        }

        /// <summary>
        /// The null check on the field makes repeated calls register only one filter;
        /// RemoveSearchBoxDismissFilter resets the field so it can be installed again.
        /// </summary>
        private void InstallSearchBoxDismissFilter()
        {
            if (_searchBoxDismissFilter != null || _txtSearch == null)
                return;

            _searchBoxDismissFilter = new SearchBoxDismissFilter(this, _txtSearch);
            Application.AddMessageFilter(_searchBoxDismissFilter);
        }

        private void RemoveSearchBoxDismissFilter()
        {
            if (_searchBoxDismissFilter == null)
                return;

            Application.RemoveMessageFilter(_searchBoxDismissFilter);
            _searchBoxDismissFilter = null;
        }

        /// <summary>
        /// Only clears when the placeholder flag is set, so text the user typed is never wiped.
        /// </summary>
        private void ClearSearchPlaceholder()
        {
            if (!_searchPlaceholderActive)
                return;

            _searchPlaceholderActive = false;
            _txtSearch.Text = string.Empty;
            _txtSearch.ForeColor = GetForeColorForTheme();
        }

        /// <summary>
        /// Case-insensitive match against the two pinned market names.
        /// </summary>
        private static bool IsPinnedBrowserMarket(string market)
        {
            return string.Equals(market, "STAR", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(market, "TAKIP", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The first group of markers is checked before the second, so text containing markers from
        /// both returns "BOGA"; text with neither returns "NÖTR".
        /// </summary>
        private string ClassifyMarketBias(string text)
        {
            string normalized = NormalizeTurkishText(text);
            if (normalized.Contains("BOGA") || normalized.Contains("YUKARI KIRDI") || normalized.Contains("USTUNDE"))
                return "BOGA";

            if (normalized.Contains("AYI") || normalized.Contains("ASAGI KIRDI") || normalized.Contains("ALTINDA"))
                return "AYI";

            return "NÖTR";
        }

        /// <summary>
        /// Decimal keeps money values exact; the commission rate is a fraction, 0.0004 meaning 0.04
        /// percent.
        /// </summary>
        private const decimal Mode2InitialBalance = 100000m;
        private const decimal Mode2DefaultCommissionRate = 0.0004m;

        /// <summary>
        /// Period and base bar count are read through delegates, so each call sees the pane's
        /// current setting rather than a stored copy.
        /// </summary>
        private sealed class ChartPaneItem
        {
            public string Name { get; set; }
            public bool IsPrimary { get; set; }
            public TradeWorkspaceChartHost Host { get; set; }
            public Func<string> GetPeriyot { get; set; }
            public Func<int> GetBaseBarCount { get; set; }
            public TradeWorkspaceSnapshot LastSnapshot { get; set; }
            public string LastPeriyot { get; set; }
            public WorkspaceIndicatorLayer LastLayers { get; set; }
            public int LightRefreshCounter { get; set; }
            public Control Root { get; set; }
            public ComboBox PeriyotCombo { get; set; }
            public NumericUpDown BarInput { get; set; }
        }

        private sealed class Mode3SimilarityResult
        {
            public string Market { get; set; }
            public string FullSymbol { get; set; }
            public string DisplaySymbol { get; set; }
            public string Periyot { get; set; }
            public int Score { get; set; }
            public int SelectedCount { get; set; }
            public int MatchCount { get; set; }
            public string Detail { get; set; }
        }

        private sealed class Mode3TrendYonScanResult
        {
            public Mode3TrendYonSample Target { get; set; }
            public string SourceSymbol { get; set; }
            public string SourcePeriod { get; set; }
            public int SelectedBarIndex { get; set; }
            /// <summary>
            /// Results starts as an empty list, so callers can add or count without a null check
            /// unless it is reassigned.
            /// </summary>
            public List<Mode3SimilarityResult> Results { get; set; } = new List<Mode3SimilarityResult>();
            public string Error { get; set; }
        }

        /// <summary>
        /// Flag is the bit that GetSelectedLayers adds when Visible is true.
        /// </summary>
        private sealed class WorkspaceLayerItem
        {
            public string Name { get; set; }
            public WorkspaceIndicatorLayer Flag { get; set; }
            public bool Visible { get; set; }
        }

        private sealed class AnalysisTextLine
        {
            public string Key { get; set; }
            public string Text { get; set; }
            public Color Color { get; set; }
            public bool Bold { get; set; }
            public bool SpacedBefore { get; set; }
        }

        /// <summary>
        /// Money fields are decimal so balance and profit sums stay exact.
        /// </summary>
        internal sealed class Mode2PerformanceRow
        {
            public int BarNo { get; set; }
            public string Islem { get; set; }
            public decimal IslemFiyati { get; set; }
            public decimal Komisyon { get; set; }
            public decimal NetKarZarar { get; set; }
            public decimal NetKarZararPct { get; set; }
            public decimal Bakiye { get; set; }
        }

        private sealed partial class TradeWorkspaceUiState
        {
            /// <summary>
            /// Nullable members can hold "not set", which a plain bool or int could not tell apart
            /// from false or 0.
            /// </summary>
            public string Theme { get; set; }
            public bool? LiveDataEnabled { get; set; }
            public string Market { get; set; }
            public string BrowserMarket { get; set; }
            public string Symbol { get; set; }
            public string Periyot { get; set; }
            public string ChartPeriyot { get; set; }
            public int? BarCount { get; set; }
        }
    }
}
