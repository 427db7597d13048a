/*
 * Nested enums give the form's partial class named options for chart layout, live or replay
 * playback, refresh scope, and a trade model choice.
 */
using System.Windows.Forms;


namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm : Form

    {
        private enum ChartLayoutMode
        {
            One = 1,
            Two = 2,
            Three = 3
        }

        private enum ChartPlaybackMode
        {
            Live = 0,
            Replay = 1
        }

        private enum WorkspaceRefreshScope
        {
            All = 0,
            ChartOnly = 1,
            BrowserOnly = 2
        }

        /// <summary>
        /// The only non-private enum here, so other code in the assembly can use it.
        /// </summary>
        internal enum Mode2PerformanceTradeModel
        {
            LongShortFlat = 0,
            LongFlat = 1,
            ShortFlat = 2
        }
    }
}
