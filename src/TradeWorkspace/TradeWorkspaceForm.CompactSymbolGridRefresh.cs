/*
 * Refreshes the last price, daily change and follow-profit columns for the symbol-grid rows now on
 * screen. It gathers the row tags from the first displayed row onward, fetches chart data for each
 * symbol on a worker thread and builds a dictionary keyed by symbol. After the await, it writes
 * each result into the matching WorkspaceSymbolRow objects and their cells, repaints the grid and,
 * in browser fullscreen, starts the extended-data refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ideal.Services;
using Newtonsoft.Json.Linq;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm : Form
    {
        private async System.Threading.Tasks.Task RefreshCompactSymbolGridAsync()
        {
            if (IsDisposed || _symbolGrid == null || _symbolGrid.Rows.Count == 0) return;

            var visibleRows = new List<WorkspaceSymbolRow>();
            int firstDisplayed = 0;
            // Reading the scroll index can throw, so 0 is used instead; the next line also turns
            // -1, meaning no displayed row, into 0.
            try { firstDisplayed = _symbolGrid.FirstDisplayedScrollingRowIndex; } catch { firstDisplayed = 0; }
            if (firstDisplayed < 0) firstDisplayed = 0;
            // Two rows beyond the visible capacity are sampled, and Math.Max keeps at least one
            // even if the capacity is zero or negative.
            int capacity = Math.Max(1, GetVisibleGridRowCapacity() + 2);
            for (int i = firstDisplayed; i < _symbolGrid.Rows.Count && visibleRows.Count < capacity; i++)
            {
                if (_symbolGrid.Rows[i].Tag is WorkspaceSymbolRow row) visibleRows.Add(row);
            }
            if (visibleRows.Count == 0) return;

            var results = await System.Threading.Tasks.Task.Run(() =>
            {
                // Keys ignore case, so the lookup by FullSymbol after the await matches whatever
                // casing the row holds.
                var dict = new Dictionary<string, (float last, float percent, string lastText, string percentText, float takipKar, string takipKarText)>(StringComparer.OrdinalIgnoreCase);
                foreach (var row in visibleRows)
                {
                    try
                    {
                        dynamic data = _grafikServisi.GrafikVerileriniAl(_sistem, row.FullSymbol, "G", 2, tarama: true);
                        if (data == null || data.C == null || data.C.Count == 0) continue;
                        int lastIndex = (int)(data.C.Count - 1);

                        float last = (float)data.C[lastIndex];
                        // With a single bar the previous close equals the last, giving 0%.
                        float prev = (float)(data.C.Count > 1 ? data.C[lastIndex - 1] : last);
                        // Example: prev 50 and last 52 give (2 / 50) * 100 = 4; a zero prev gives
                        // 0 rather than dividing by zero.
                        float percent = prev == 0 ? 0f : ((last - prev) / prev) * 100f;
                        float takipKar = 0f;
                        string takipKarText = "-";
                        // Only the follow entry for the daily "G" period in the original currency
                        // counts, and a null currency is treated as "Orjinal".
                        var takip = TakipServisi.TakipEdilenler.FirstOrDefault(x => x.Sembol == row.FullSymbol && x.Periyot == "G" && (x.ParaBirimi ?? "Orjinal") == "Orjinal");
                        if (takip != null && takip.SonFiyat > 0m)
                        {
                            // Example: SonFiyat 100 and last 95 give -5%, which a SHORT entry
                            // flips to +5%.
                            decimal takipKarYuzdesi = (((decimal)last - takip.SonFiyat) / takip.SonFiyat) * 100m;
                            if (string.Equals(takip.Yonu, "SHORT", StringComparison.OrdinalIgnoreCase)) takipKarYuzdesi = -takipKarYuzdesi;
                            takipKar = (float)takipKarYuzdesi;
                            takipKarText = takipKar.ToString("+0.##;-0.##;0.##") + "%";
                        }
                        dict[row.FullSymbol] = (last, percent, FormatRawNumber(last), percent.ToString("+0.##;-0.##;0.##") + "%", takipKar, takipKarText);
                    }
                    catch { }
                }
                return dict;
            });

            // The form may have closed while the worker ran.
            if (IsDisposed || results.Count == 0) return;
            // Every grid row is scanned, so each row whose symbol has a result is updated, not
            // only the sampled range.
            foreach (DataGridViewRow gridRow in _symbolGrid.Rows)
            {
                if (!(gridRow.Tag is WorkspaceSymbolRow row)) continue;
                if (!results.TryGetValue(row.FullSymbol, out var result)) continue;
                row.LastPrice = result.last;
                row.Percent = result.percent;
                row.LastPriceText = result.lastText;
                row.PercentText = result.percentText;
                row.TakipKar = result.takipKar;
                row.TakipKarText = result.takipKarText;
                ApplyTakipState(row);
                gridRow.Cells["Son"].Value = row.LastPriceText;
                gridRow.Cells["Yuzde"].Value = row.PercentText;
                gridRow.Cells["TakipKar"].Value = row.TakipKarText;
            }
            _symbolGrid.Invalidate();
            // The extended refresh is started without awaiting it.
            if (_isBrowserFullscreen) RefreshVisibleExtendedSymbolDataAsync();
        }
    }
}
