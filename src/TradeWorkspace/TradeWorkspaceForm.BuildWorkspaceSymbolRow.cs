/*
 * Builds one display row for a workspace symbol: it starts from placeholder text, tries to fill
 * last price and change from the latest two chart closes, optionally adds extended data for the
 * given period, then applies favorite and follow state.
 */
using System.Drawing;
using System.Windows.Forms;
using ideal.Services;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm : Form
    {
        private WorkspaceSymbolRow BuildWorkspaceSymbolRow(
            string fullSymbol,
            string market,
            string displaySymbol,
            string periyot,
            bool includeExtendedData)
        {
            // These placeholders stay visible whenever no price can be read, and HasPrice then
            // stays false.
            var row = new WorkspaceSymbolRow
            {
                FullSymbol = fullSymbol,
                Market = market,
                DisplaySymbol = displaySymbol,
                LastPriceText = "-",
                PercentText = "-",
                TakipKarText = "-",
                FavoriText = "☆",
                FavoriColor = Color.Gray,
                Zigzag5NoText = "-"
            };

            // Any exception while fetching or reading chart data is swallowed, so the row keeps
            // its placeholders.
            try
            {
                dynamic lastFour = _grafikServisi.GrafikVerileriniAl(_sistem, fullSymbol, "G", 2, tarama: true);
                if (lastFour != null && lastFour.C != null && lastFour.C.Count > 0)
                {
                    int lastIndex = lastFour.C.Count - 1;
                    float lastPrice = lastFour.C[lastIndex];
                    // With only one close, the previous price equals the last, so the change comes
                    // out as 0.
                    float prevPrice = lastFour.C.Count > 1 ? lastFour.C[lastIndex - 1] : lastPrice;
                    // A zero previous close yields 0 instead of dividing by zero; closes 100 then
                    // 105 give 5, shown as "+5%".
                    float changePercent = prevPrice == 0 ? 0 : ((lastPrice - prevPrice) / prevPrice) * 100f;

                    row.HasPrice = true;
                    row.LastPrice = lastPrice;
                    row.Percent = changePercent;
                    row.LastPriceText = FormatRawNumber(lastPrice);
                    row.PercentText = changePercent.ToString("+0.##;-0.##;0.##") + "%";
                }
            }
            catch
            {
                // ignore
            }

            if (includeExtendedData)
            {
                PopulateExtendedSymbolRowData(row, periyot);
            }

            // Favorite and follow states are applied on every path, whether or not a price was
            // found.
            ApplyFavoriState(row);
            ApplyTakipState(row);
            return row;
        }
    }
}
