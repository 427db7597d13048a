/*
 * Builds the trade workspace window, restores its saved UI state and starts its refresh cycle. The
 * constructor first takes the stored state, or a default one if none is stored. It then builds the
 * control tree and finds the key controls by name. Next it attaches handlers that return early
 * while `_isInitializing` is set, and applies the saved state. It clears the initialization flags
 * last, so any refresh or save that follows sees the restored values. FormClosed stops the timers,
 * saves the state and unsubscribes from the static service events that were subscribed here.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ideal.Services;
using Newtonsoft.Json;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm : Form
    {
        readonly GrafikServisi _grafikServisi = new GrafikServisi();
        /// <summary>
        /// All three saved layout values start at -1, and the symbol panel starts in mode 1.
        /// ApplyWorkspaceUiState can later clamp the symbol panel mode into 1..3.
        /// </summary>
        private int _savedWorkspaceSplitMainPanel2Distance = -1, _symbolPanelMode = 1, _savedSymbolPanelSplitterDistance = -1, _savedSymbolPanelPanel2MinSize = -1;
        /// <summary>
        /// Ledger defaults: a commission rate of 0.0004 (0.04% per trade), a starting balance of
        /// 100000, the LongFlat trade model, position "FLAT", and -1 for both the last processed
        /// index and the entry bar number.
        /// </summary>
        private readonly List<Mode2PerformanceRow> _symbolPanelCommentaryPerformanceLedgerRows = new List<Mode2PerformanceRow>(); private int _symbolPanelCommentaryPerformanceLedgerLastProcessedIndex = -1; private decimal _symbolPanelCommentaryPerformanceLedgerCommissionRate = 0.0004m, _symbolPanelCommentaryPerformanceLedgerBalance = 100000m; private Mode2PerformanceTradeModel _symbolPanelCommentaryPerformanceModel = Mode2PerformanceTradeModel.LongFlat; private int _symbolPanelCommentaryPerformanceLedgerEntryBarNo = -1; private string _symbolPanelCommentaryPerformanceLedgerPosition = "FLAT";
        private readonly Dictionary<int, string> _symbolPanelCommentaryResultCache = new Dictionary<int, string>(); private readonly List<AnalysisTextLine> _symbolPanelAnalysisLastLines = new List<AnalysisTextLine>();
        List<string> _symbols = new List<string>();
        List<WorkspaceSymbolRow> _browserRows = new List<WorkspaceSymbolRow>();
        string _lastSymbol = string.Empty;
        string _lastPeriyot = string.Empty;
        DataGridViewAutoSizeColumnsMode _savedSymbolGridAutoSizeMode = DataGridViewAutoSizeColumnsMode.Fill;
        string _quickSymbolQuery = string.Empty;
        /// <summary>
        /// Read and cleared by the Shown handler, so the deferred indicator-info update is queued
        /// on the first Shown only.
        /// </summary>
        bool _initialMode1InfoPending = true;
        ChartLayoutMode _chartLayoutMode = ChartLayoutMode.One;
        int _depthPanelMode = 1;
        int _savedDepthPanelSplitterDistance = -1;
        string _replaySpeedPreset = "1x";

        int _savedBottomHeight = 180;
        int _baseBarCount = 1000;
        int _preferredVisibleCount = 150;
        int _preferredFutureBars = 20;
        private string _chartParaBirimi = "Orjinal";
        private int _hoveredSymbolRowIndex = -1;
        /// <summary>
        /// Both caches compare keys case-insensitively, so "abc" and "ABC" share one entry.
        /// </summary>
        private readonly Dictionary<string, string> _extendedRowCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ListViewItem> _summaryItems = new Dictionary<string, ListViewItem>(StringComparer.OrdinalIgnoreCase);

        public TradeWorkspaceForm(object sistem, string market, string symbol, string periyot)
        {
            _sistem = sistem;
            _layers = CreateDefaultLayers();
            _chartPanes = new List<ChartPaneItem>();
            _toolTip = new ToolTip();
            // A null stored state is replaced with a default instance, so every later read of
            // savedState is non-null.
            TradeWorkspaceUiState savedState = TradeWorkspaceUiStateStore.Current ?? new TradeWorkspaceUiState();
            _workspaceUiStateSnapshot = savedState;
            // A non-blank market argument wins here, and a blank one falls back to the saved
            // market and then to "IMKBH". ApplyWorkspaceUiState later replaces this value with
            // state.Market whenever that is non-blank.
            _market = ResolveInitialMarket(string.IsNullOrWhiteSpace(market) ? savedState.Market : market, "IMKBH");
            _browserMarket = ResolveInitialMarket(savedState.BrowserMarket, "STAR");
            _theme = WorkspaceTheme.Dark;
            _isInitializing = true;
            _isRestoringWorkspaceState = true;
            Text = "Trade Workspace";
            Width = 1600;
            Height = 940;
            MinimumSize = new Size(1280, 760);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(11, 15, 20);
            ForeColor = Color.FromArgb(220, 226, 233);
            KeyPreview = true;

            TableLayoutPanel root = new TableLayoutPanel
            {
                Name = "RootLayout",
                Dock = DockStyle.Fill,
                RowCount = 5,
                ColumnCount = 1,
                BackColor = BackColor
            };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            Controls.Add(root);

            // The header and workspace must be added before the Find lookups below, because those
            // lookups search this tree.
            root.Controls.Add(BuildHeader(symbol, periyot), 0, 0);
            root.Controls.Add(BuildWorkspace(), 0, 1);

            _lblStatus = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(Mode2PerformanceVisibleRowCount, 0, Mode2PerformanceVisibleRowCount, 0),
                ForeColor = Color.FromArgb(148, 163, 184),
                Text = "Hazır."
            };
            root.Controls.Add(_lblStatus, 0, 2);
            _chartHost = new TradeWorkspaceChartHost { Dock = DockStyle.Fill };
            _chartHost.ShowParaBirimiCombo = true;
            _chartHost.SetSelectedParaBirimi(_chartParaBirimi, false);
            _chartHost.ParaBirimiChanged += HandleChartParaBirimiChanged;
            _chartHost.SimilaritySelectionChanged += HandleMode3SimilaritySelectionChanged;
            // Find with searchAllChildren true walks the whole tree. First throws
            // InvalidOperationException if no control has the name, and the cast throws if the
            // control has another type. The names used here must therefore match those set where
            // the header and workspace are built.
            _summaryList = (ListView)root.Controls.Find("SummaryList", true).First();
            _symbolGrid = (DataGridView)root.Controls.Find("SymbolGrid", true).First();
            _depthBidGrid = (DataGridView)root.Controls.Find("DepthBidGrid", true).First();
            _depthAskGrid = (DataGridView)root.Controls.Find("DepthAskGrid", true).First();
            _depthBidTotalLabel = (Label)root.Controls.Find("DepthBidTotalLabel", true).First();
            _depthAskTotalLabel = (Label)root.Controls.Find("DepthAskTotalLabel", true).First();
            _cmbPeriyot = (ComboBox)root.Controls.Find("PeriyotCombo", true).First();
            _cmbChartPeriyot = (ComboBox)root.Controls.Find("ChartPeriyotCombo", true).First();
            _numBarCount = (NumericUpDown)root.Controls.Find("BarCountInput", true).First();
            _txtSearch = (TextBox)root.Controls.Find("SymbolSearchText", true).First();
            _txtSymbol = (TextBox)root.Controls.Find("SymbolText", true).First();
            _lblHeader = (Label)root.Controls.Find("HeaderLabel", true).First();
            _lblHeaderLast = (Label)root.Controls.Find("HeaderLastLabel", true).First();
            _lblHeaderPct = (Label)root.Controls.Find("HeaderPctValueLabel", true).First();
            _lblHeaderOpenValue = (Label)root.Controls.Find("HeaderOpenValueLabel", true).First();
            _lblHeaderHighValue = (Label)root.Controls.Find("HeaderHighValueLabel", true).First();
            _lblHeaderLowValue = (Label)root.Controls.Find("HeaderLowValueLabel", true).First();
            _lblHeaderVolumeValue = (Label)root.Controls.Find("HeaderVolumeValueLabel", true).First();
            _lblDepthLastPrice = (Label)root.Controls.Find("DepthLastPriceLabel", true).First();
            _lblDepthLastSubPrice = (Label)root.Controls.Find("DepthLastSubPriceLabel", true).First();
            _btnChartFullscreen = (Label)root.Controls.Find("ChartFullscreenButton", true).First();
            _btnChartDataComplete = (Label)root.Controls.Find("ChartDataCompleteButton", true).First();
            _marketTabPanel = (FlowLayoutPanel)root.Controls.Find("MarketTabPanel", true).First();
            _marketTabViewport = (Panel)root.Controls.Find("MarketTabViewport", true).First();
            _marketTabScrollBar = (WorkspaceHorizontalScrollBar)root.Controls.Find("MarketTabScrollBar", true).First();
            _symbolGridScrollBar = (WorkspaceScrollBar)root.Controls.Find("SymbolGridScrollBar", true).First();
            _rootLayout = root;
            _headerPanel = root.Controls.Find("HeaderPanel", true).First();
            _workspaceSplitMain = (SplitContainer)root.Controls.Find("WorkspaceSplitMain", true).First();
            _workspaceCenterRight = (SplitContainer)root.Controls.Find("WorkspaceCenterRight", true).First();
            _centerPanel = (TableLayoutPanel)root.Controls.Find("CenterPanel", true).First();
            _chartToolbar = root.Controls.Find("ChartToolbar", true).First();

            if (_txtSymbol != null)
            {
                // Returns early during initialization so that ApplyWorkspaceUiState can set the
                // symbol text without starting work.
                _txtSymbol.TextChanged += (s, e) =>
                {
                    if (_isInitializing)
                    {
                        return;
                    }
                    // In symbol panel mode 2 a symbol change cancels the pending performance
                    // refresh. This happens before the depth panel check, so it also runs when
                    // that panel is collapsed or in another mode.
                    if (_symbolPanelMode == 2)
                    {
                        CancelMode2PerformanceRefresh();
                    }
                    if (_depthPanelCollapsed || _depthPanelMode != 1)
                    {
                        return;
                    }
                    // The stored signature and hover index are cleared before each forced update
                    // (argument true). The same three steps follow period changes and the first
                    // Shown.
                    _indicatorInfoLastSignature = null;
                    _indicatorInfoLastHoverIndex = null;
                    UpdateDepthIndicatorInfoAsync(true);
                };
            }
            // The checked state maps to Light, and unchecked maps to Dark. The theme is applied
            // and then saved.
            _themeToggle.CheckedChanged += (s, e) => { if (_isInitializing) return; _theme = _themeToggle.Checked ? WorkspaceTheme.Light : WorkspaceTheme.Dark; ApplyTheme(); SaveWorkspaceUiState(); };
            // The two period combos mirror each other. Each one copies its selection to the other
            // only when the texts differ, ignoring case. Setting the chart combo fires its
            // handler, which then finds the texts equal and stops, so the exchange ends after one
            // round.
            _cmbPeriyot.SelectedIndexChanged += (s, e) =>
            {
                if (_isInitializing)
                {
                    return;
                }
                CancelMode2PerformanceRefresh();
                if (_cmbChartPeriyot.SelectedItem == null || !string.Equals(_cmbChartPeriyot.SelectedItem.ToString(), (_cmbPeriyot.SelectedItem == null ? string.Empty : _cmbPeriyot.SelectedItem.ToString()), StringComparison.OrdinalIgnoreCase))
                {
                    _cmbChartPeriyot.SelectedItem = _cmbPeriyot.SelectedItem;
                }
                SyncChartPanePeriodsFromPrimary();
                RequestChartRefresh(true);
                // Only the primary period handler refreshes the symbol browser; the chart period
                // handler does not.
                RequestBrowserRefresh();
                if (_depthPanelMode == 1 && !_depthPanelCollapsed)
                {
                    _indicatorInfoLastSignature = null;
                    _indicatorInfoLastHoverIndex = null;
                    UpdateDepthIndicatorInfoAsync(true);
                }
                SaveWorkspaceUiState();
            };
            _cmbChartPeriyot.SelectedIndexChanged += (s, e) =>
            {
                if (_isInitializing)
                {
                    return;
                }
                // A cleared chart period selection is ignored, so a null item is never copied into
                // the primary combo.
                if (_cmbChartPeriyot.SelectedItem == null)
                {
                    return;
                }
                CancelMode2PerformanceRefresh();
                if (_cmbPeriyot.SelectedItem == null || !string.Equals(_cmbPeriyot.SelectedItem.ToString(), _cmbChartPeriyot.SelectedItem.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    _cmbPeriyot.SelectedItem = _cmbChartPeriyot.SelectedItem;
                }
                SyncChartPanePeriodsFromPrimary();
                RequestChartRefresh(true);
                if (_depthPanelMode == 1 && !_depthPanelCollapsed)
                {
                    _indicatorInfoLastSignature = null;
                    _indicatorInfoLastHoverIndex = null;
                    UpdateDepthIndicatorInfoAsync(true);
                }
                SaveWorkspaceUiState();
            };
            _txtSearch.TextChanged += (s, e) =>
            {
                RequestBrowserRefresh();
            };
            _txtSearch.GotFocus += (s, e) => ClearSearchPlaceholder();
            _txtSearch.LostFocus += (s, e) => ApplySearchPlaceholder();
            InstallSearchBoxDismissFilter();
            // The bar count field follows the control before the initialization check. Values set
            // during restore therefore still reach _baseBarCount, but they neither refresh the
            // chart nor save.
            _numBarCount.ValueChanged += (s, e) => { _baseBarCount = (int)_numBarCount.Value; if (_isInitializing) return; RequestChartRefresh(true); SaveWorkspaceUiState(); };

            _symbolGrid.CellContentClick += SymbolGrid_CellContentClick;
            _symbolGrid.CellDoubleClick += SymbolGrid_CellDoubleClick;
            _symbolGrid.CellMouseEnter += SymbolGrid_CellMouseEnter;
            _symbolGrid.CellMouseLeave += SymbolGrid_CellMouseLeave;
            _symbolGrid.CellFormatting += SymbolGrid_CellFormatting;
            _symbolGrid.MouseLeave += SymbolGrid_MouseLeave;
            _symbolGrid.MouseWheel += SymbolGrid_MouseWheel;
            _symbolGrid.SortCompare += SymbolGrid_SortCompare;
            _symbolGrid.Scroll += SymbolGrid_Scroll;
            // The custom scroll bar is resized after grid resizes, row additions and row removals,
            // so its range follows the grid contents.
            _symbolGrid.Resize += (s, e) => UpdateSymbolGridScrollBar();
            _symbolGrid.RowsAdded += (s, e) => UpdateSymbolGridScrollBar();
            _symbolGrid.RowsRemoved += (s, e) => UpdateSymbolGridScrollBar();
            _symbolGrid.Sorted += SymbolGrid_Sorted;
            _depthBidGrid.CellPainting += DepthGrid_CellPainting;
            _depthAskGrid.CellPainting += DepthGrid_CellPainting;
            _depthBidGrid.CellFormatting += DepthGrid_CellFormatting;
            _depthAskGrid.CellFormatting += DepthGrid_CellFormatting;
            _symbolGridScrollBar.ValueChanged += (s, e) => ApplyGridScrollValue(_symbolGridScrollBar.Value);
            _marketTabViewport.Resize += (s, e) => UpdateMarketTabScrollBar();
            _marketTabScrollBar.ValueChanged += (s, e) => ApplyMarketTabScroll(_marketTabScrollBar.Value);
            _btnChartFullscreen.Click += (s, e) => ToggleChartFullscreen();
            _btnChartDataComplete.Click += (s, e) => StartChartDataCompletion();
            // The visible bar count has a floor of 30. Future bars are clamped to 0..150, so a
            // value of 200 is stored as 150 and -5 as 0.
            _chartHost.VisibleCountChanged += (s, e) => { _preferredVisibleCount = Math.Max(30, _chartHost.VisibleCount); };
            _chartHost.FutureBarsChanged += (s, e) => { _preferredFutureBars = Math.Max(0, Math.Min(150, _chartHost.FutureBars)); };
            // These are static events, and their delegates keep the form reachable. FormClosed
            // removes all three subscriptions.
            TakipServisi.TakipListesiDegisti += HandleTakipListesiDegisti;
            SembolFavoriServisi.FavoriListesiDegisti += HandleFavoriListesiDegisti;
            TradeWorkspaceFtrendSettingsStore.SettingsChanged += HandleFtrendSettingsChanged;
            // The live timer ticks every 1000 ms and refreshes the visible panels. The replay
            // timer ticks every 700 ms and advances the replay by one step.
            _refreshTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            _refreshTimer.Tick += (s, e) => RefreshVisiblePanels(true, false);
            _replayTimer = new System.Windows.Forms.Timer { Interval = 700 };
            _replayTimer.Tick += (s, e) => AdvanceReplay(1);
            // The state is saved first, while the controls still hold their current values. The
            // timers, filters, cancellations and popup are released after that.
            FormClosed += (s, e) =>
            {
                SaveWorkspaceUiState();
                _refreshTimer.Stop();
                _refreshTimer.Dispose();
                _replayTimer.Stop();
                _replayTimer.Dispose();
                RemoveSearchBoxDismissFilter();
                CancelMode2PerformanceRefresh();
                CancelAndDisposeMode3ScanCancellation();
                // The popup's own FormClosed handler clears the field, so it is taken first.
                var quickSymbolPopup = _quickSymbolPopup;
                if (quickSymbolPopup != null)
                {
                    quickSymbolPopup.Close();
                    quickSymbolPopup.Dispose();
                    _quickSymbolPopup = null;
                }
                TakipServisi.TakipListesiDegisti -= HandleTakipListesiDegisti;
                SembolFavoriServisi.FavoriListesiDegisti -= HandleFavoriListesiDegisti;
                TradeWorkspaceFtrendSettingsStore.SettingsChanged -= HandleFtrendSettingsChanged;
            };

            // Splitter layout is applied on every Shown. The indicator-info update runs only on
            // the first Shown and is posted with BeginInvoke, so it runs after this handler
            // returns. The posted action checks again whether the form is disposed, the panel
            // state and the pause flag before it updates.
            Shown += (s, e) =>
            {
                ApplyInitialSplitterLayout();
                if (!_initialMode1InfoPending)
                {
                    return;
                }

                _initialMode1InfoPending = false;
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed || _depthPanelCollapsed || _depthPanelMode != 1 || _indicatorInfoAutoRefreshPaused)
                    {
                        return;
                    }
                    _indicatorInfoLastSignature = null;
                    _indicatorInfoLastHoverIndex = null;
                    UpdateDepthIndicatorInfoAsync(true);
                }));
            };

            // The saved state is applied while _isInitializing and _isRestoringWorkspaceState are
            // both still true. This runs after both timers exist, because it sets and reads
            // _refreshTimer.Enabled.
            ApplyWorkspaceUiState(savedState, symbol, periyot);
            _txtSymbol.Visible = false;
            _cmbPeriyot.Visible = false;
            ReloadSymbols();
            BuildMarketTabs();
            InitializeChartLayout();
            ApplyDepthPanelModeState();
            ApplySymbolPanelState();
            // The flags are cleared only after symbols, tabs, chart layout and panel states are
            // set up. Calls from here on, such as ApplyTheme and the refreshes, run with normal
            // handler behavior.
            _isInitializing = false;
            _isRestoringWorkspaceState = false;
            ApplyTheme();
            RefreshLayerToolbarState();
            ApplySearchPlaceholder();
            // Replay mode always stops the live timer. Otherwise the timer keeps the Enabled value
            // restored from LiveDataEnabled: it is restarted if enabled and stopped if not.
            if (_chartPlaybackMode == ChartPlaybackMode.Replay)
            {
                _refreshTimer.Stop();
            }
            else if (_refreshTimer.Enabled)
            {
                _refreshTimer.Start();
            }
            else
            {
                _refreshTimer.Stop();
            }
            UpdateAutoButtonAppearance();
            RequestBrowserRefresh();
            // Runs one refresh with arguments (false, true), while each timer tick uses (true,
            // false).
            RefreshVisiblePanels(false, true);
        }

        /// <summary>
        /// Returns the fallback for null, empty or whitespace input, and the trimmed candidate
        /// otherwise, so " STAR " becomes "STAR".
        /// </summary>
        private static string ResolveInitialMarket(string candidate, string fallback)
        {
            return string.IsNullOrWhiteSpace(candidate) ? fallback : candidate.Trim();
        }

        /// <summary>
        /// Copies a stored UI state into the fields and controls. Unset or blank values keep the
        /// current values or use the given fallbacks, and numeric modes are clamped into range. A
        /// saved symbol or period wins over the fallback arguments. The chart period falls back to
        /// the resolved primary period, and each mode value is clamped to 1..3, so a saved 0
        /// becomes 1 and a saved 7 becomes 3. Any theme text other than "Light" (ignoring case)
        /// gives Dark, and any playback text other than "Replay" gives Live. Controls are updated
        /// last, after the fields they mirror.
        /// </summary>
        private void ApplyWorkspaceUiState(TradeWorkspaceUiState state, string fallbackSymbol, string fallbackPeriyot)
        {
            state = state ?? new TradeWorkspaceUiState();
            _workspaceUiStateSnapshot = state;
            _market = ResolveInitialMarket(state.Market, _market);
            _browserMarket = ResolveInitialMarket(state.BrowserMarket, _browserMarket);
            string symbol = string.IsNullOrWhiteSpace(state.Symbol) ? fallbackSymbol : state.Symbol;
            string periyot = string.IsNullOrWhiteSpace(state.Periyot) ? fallbackPeriyot : state.Periyot;
            string chartPeriyot = string.IsNullOrWhiteSpace(state.ChartPeriyot) ? periyot : state.ChartPeriyot;
            if (!string.IsNullOrWhiteSpace(state.Theme))
            {
                _theme = state.Theme.Equals("Light", StringComparison.OrdinalIgnoreCase)
                    ? WorkspaceTheme.Light
                    : WorkspaceTheme.Dark;
            }
            if (state.BarCount.HasValue)
            {
                // The saved bar count is clamped to the input's own Minimum..Maximum range. If
                // those were 100 and 10000, a saved 50000 would become 10000.
                _baseBarCount = Math.Max((int)_numBarCount.Minimum, Math.Min((int)_numBarCount.Maximum, state.BarCount.Value));
            }
            if (state.SymbolPanelMode.HasValue)
            {
                _symbolPanelMode = Math.Max(1, Math.Min(3, state.SymbolPanelMode.Value));
            }
            if (state.DepthPanelMode.HasValue)
            {
                _depthPanelMode = Math.Max(1, Math.Min(3, state.DepthPanelMode.Value));
            }
            if (state.ChartLayoutMode.HasValue)
            {
                // The number is clamped before the cast, so only 1, 2 or 3 is ever converted to
                // ChartLayoutMode.
                _chartLayoutMode = (ChartLayoutMode)Math.Max(1, Math.Min(3, state.ChartLayoutMode.Value));
            }
            if (!string.IsNullOrWhiteSpace(state.PlaybackMode))
            {
                _chartPlaybackMode = state.PlaybackMode.Equals("Replay", StringComparison.OrdinalIgnoreCase)
                    ? ChartPlaybackMode.Replay
                    : ChartPlaybackMode.Live;
            }
            if (state.ReplayPlaying.HasValue)
            {
                _replayIsPlaying = state.ReplayPlaying.Value;
            }
            if (state.LiveDataEnabled.HasValue)
            {
                // Setting Enabled to true starts the timer. The Auto button and the constructor's
                // final timer step both read this value back.
                _refreshTimer.Enabled = state.LiveDataEnabled.Value;
            }
            _txtSymbol.Text = symbol;
            _chartHost.SetCurrentSymbol(symbol);
            SelectComboItemByText(_cmbPeriyot, periyot);
            SelectComboItemByText(_cmbChartPeriyot, chartPeriyot);
            // The value is clamped again as a decimal, because NumericUpDown.Value throws
            // ArgumentOutOfRangeException outside Minimum..Maximum.
            _numBarCount.Value = Math.Max(_numBarCount.Minimum, Math.Min(_numBarCount.Maximum, _baseBarCount));
            // Each toggle is set to match the restored theme and timer state.
            _themeToggle.SetCheckedSilently(_theme == WorkspaceTheme.Light);
            _btnAuto.SetCheckedSilently(_refreshTimer.Enabled);
            ApplyWorkspaceLayerVisibility(state.LayerVisibility);
            ApplyMode3SelectionState(state);
        }

        /// <summary>
        /// Changes only layers whose name appears in the map, and leaves every other layer at its
        /// default visibility. Names in the map that match no layer are ignored, and a null or
        /// empty map, or null layers, changes nothing.
        /// </summary>
        private void ApplyWorkspaceLayerVisibility(Dictionary<string, bool> layerVisibility)
        {
            if (layerVisibility == null || layerVisibility.Count == 0 || _layers == null)
            {
                return;
            }
            foreach (WorkspaceLayerItem layer in _layers)
            {
                bool visible;
                if (layerVisibility.TryGetValue(layer.Name, out visible))
                {
                    layer.Visible = visible;
                }
            }
        }
    }
}
