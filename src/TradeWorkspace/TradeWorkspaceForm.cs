/*
 * Declares the state of a sealed Windows Forms window and holds fields only: grids, lists, labels,
 * combo boxes, toggle buttons and layout panels, plus two timers, cancellation sources, integer
 * counters and boolean flags. Controls kept in readonly fields are fixed once the constructor
 * finishes, while the others can be replaced later. No field has an initializer, so each flag
 * starts false, each number starts at zero, each nullable value starts empty and each reference
 * starts null until code assigns it.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm : Form
    {
        /// <summary>
        /// Typed as object, so using any of its members needs a cast or a type check; being
        /// readonly, it can only be set by the constructor.
        /// </summary>
        private readonly object _sistem;
        private readonly TradeWorkspaceChartHost _chartHost;
        private readonly ListView _summaryList;
        private readonly DataGridView _symbolGrid;
        private readonly DataGridView _depthBidGrid;
        private readonly DataGridView _depthAskGrid;
        private readonly Label _depthBidTotalLabel;
        private readonly Label _depthAskTotalLabel;
        private readonly ComboBox _cmbPeriyot;
        private readonly ComboBox _cmbChartPeriyot;
        /// <summary>
        /// Unlike most controls around it, this is not readonly, so it can be created or swapped
        /// after construction and may still be null before that.
        /// </summary>
        private WorkspaceToggleSwitchButton _themeToggle;
        private readonly NumericUpDown _numBarCount;
        private readonly TextBox _txtSearch;
        private readonly TextBox _txtSymbol;
        private readonly Label _lblHeader;
        private readonly Label _lblHeaderLast;
        private readonly Label _lblHeaderPct;
        private readonly Label _lblHeaderOpenValue;
        private readonly Label _lblHeaderHighValue;
        private readonly Label _lblHeaderLowValue;
        private readonly Label _lblHeaderVolumeValue;
        private readonly Label _lblStatus;
        private readonly Label _lblDepthLastPrice;
        private readonly Label _lblDepthLastSubPrice;
        private Label _depthPanelMode1Button;
        private Label _depthPanelMode2Button;
        private Label _depthPanelMode3Button;
        private Label _depthPanelFullscreenButton;
        private Label _depthPanelToggleButton;
        private TableLayoutPanel _depthPanelToolbar;
        private TableLayoutPanel _depthPanelRoot;
        private FlowLayoutPanel _depthPanelModeBar;
        private Panel _depthContentHost;
        private Label _mode3MarketDropdownButton;
        private Panel _mode3MarketDropdownPanel;
        private FlowLayoutPanel _mode3MarketDropdownList;
        private Label _mode3PeriodDropdownButton;
        private Panel _mode3PeriodDropdownPanel;
        private FlowLayoutPanel _mode3PeriodDropdownList;
        /// <summary>
        /// These three filters share one type but are separate fields, so each one can be set or
        /// cleared without touching the other two.
        /// </summary>
        private Mode3MultiSelectDropdownDismissFilter _mode3MarketDropdownDismissFilter;
        private Mode3MultiSelectDropdownDismissFilter _mode3PeriodDropdownDismissFilter;
        private Mode3MultiSelectDropdownDismissFilter _mode3CriteriaPopupDismissFilter;
        private bool _mode3CriteriaPopupDragging;
        /// <summary>
        /// This pairs with the flag above; a Point is a value type, so it starts at (0, 0) rather
        /// than null.
        /// </summary>
        private Point _mode3CriteriaPopupDragOffset;
        private Label _mode3SimilarityFullscreenButton;
        /// <summary>
        /// Not readonly, so a new source can be stored here later; each CancellationTokenSource is
        /// IDisposable.
        /// </summary>
        private CancellationTokenSource _mode3ScanCancellation;
        private ListView _indicatorInfoList;
        private int _indicatorInfoRequestVersion;
        private bool _indicatorInfoAutoRefreshPaused;
        private string _indicatorInfoLastSignature;
        /// <summary>
        /// A nullable int, so null is a separate state from index 0.
        /// </summary>
        private int? _indicatorInfoLastHoverIndex;
        private Color? _indicatorInfoCurrentFormasyonColor;
        private bool _mode3SelectionArmed;
        private int? _mode3SelectionBarIndex;
        private int _mode3SelectionSessionId;
        private int _mode3ScanVersion;
        private bool _mode3ScanRunning;
        private bool _mode3ResultsPopulating;
        private bool _isMode3Fullscreen;
        /// <summary>
        /// Fully qualified because System.Threading is also imported and declares its own Timer,
        /// which would make the bare name ambiguous.
        /// </summary>
        private readonly System.Windows.Forms.Timer _refreshTimer;
        private readonly System.Windows.Forms.Timer _replayTimer;
        private WorkspaceToggleSwitchButton _btnAuto;
        private readonly Label _btnChartFullscreen;
        private readonly Label _btnChartDataComplete;
        private readonly ToolTip _toolTip;
        private readonly FlowLayoutPanel _marketTabPanel;
        private readonly Panel _marketTabViewport;
        private readonly WorkspaceHorizontalScrollBar _marketTabScrollBar;
        private readonly WorkspaceScrollBar _symbolGridScrollBar;
        private QuickSymbolPopupForm _quickSymbolPopup;
        private Label _symbolPanelMode1Button;
        private Label _symbolPanelMode2Button;
        private Label _symbolPanelMode3Button;
        private Label _symbolPanelFullscreenToggleButton;
        private Label _symbolPanelToggleButton;
        private TableLayoutPanel _symbolPanelToolbar;
        private Panel _symbolPanelContentHost;
        private TableLayoutPanel _symbolPanelMode1ContentHost;
        private Panel _symbolPanelCommentaryHost;
        private Panel _symbolPanelAnalysisHost;
        private Label _symbolPanelCommentaryTitleLabel;
        private Label _symbolPanelCommentaryResultLabel;
        private Label _symbolPanelCommentaryStatusLabel;
        private DataGridView _symbolPanelCommentaryPerformanceGrid;
        private NumericUpDown _symbolPanelCommentaryCommissionUpDown;
        private ComboBox _symbolPanelCommentaryModelComboBox;
        private Button _symbolPanelCommentaryCalculateButton;
        private FlowLayoutPanel _symbolPanelAnalysisLinesPanel;
        private Label _symbolPanelAnalysisTitleLabel;
        private bool _symbolPanelCollapsed;
        /// <summary>
        /// Null here differs from index 0, so a test must use HasValue rather than compare with
        /// zero.
        /// </summary>
        private int? _symbolPanelCommentaryLastDisplayIndex;
        private TradeWorkspaceSnapshot _symbolPanelCommentaryLastSnapshot;
        /// <summary>
        /// Stays null until assigned, so a rate of 0 is a real value and not the same as "not yet
        /// set".
        /// </summary>
        private decimal? _symbolPanelCommentaryLastCommissionRate;
        private string _symbolPanelCommentaryLastSignature;
        private string _symbolPanelCommentaryPerformanceLedgerSignature;
        private int _symbolPanelCommentaryPerformanceLedgerLastBarCount;
        /// <summary>
        /// Price and unit amounts use decimal, so base-10 values such as 0.1 are stored exactly
        /// instead of being rounded as binary doubles would be.
        /// </summary>
        private decimal _symbolPanelCommentaryPerformanceLedgerEntryPrice;
        private decimal _symbolPanelCommentaryPerformanceLedgerEntryUnits;
        private int _symbolPanelCommentaryRequestVersion;
        private Button _symbolPanelCommentaryFullTableButton;
        private Form _symbolPanelCommentaryFullTableForm;
        /// <summary>
        /// Like the other cancellation source, it is replaceable, and the int counter below it
        /// starts at 0.
        /// </summary>
        private CancellationTokenSource _mode2PerformanceRefreshCts;
        private int _mode2PerformanceRefreshVersion;
        private string _symbolPanelCommentaryPerformanceLedgerRequestedSignature;
        private string _symbolPanelCommentaryPerformanceContextSignature;
        private int? _symbolPanelAnalysisLastHoverIndex;
        private TradeWorkspaceSnapshot _symbolPanelAnalysisLastSnapshot;
        private DataGridView _symbolPanelCommentaryFullTableGrid;
        private readonly TableLayoutPanel _rootLayout;
        private readonly Control _headerPanel;
        /// <summary>
        /// Being const, the value is fixed at compile time and copied into every use, so it is the
        /// same for every instance and cannot be set at run time.
        /// </summary>
        private const int WorkspaceHeaderRowHeight = 92;
        private readonly SplitContainer _workspaceSplitMain;
        private readonly SplitContainer _workspaceCenterRight;
        private readonly TableLayoutPanel _centerPanel;
        private readonly Control _chartToolbar;
        private Panel _indicatorDropdownPanel;
        private Label _indicatorDropdownButton;
        private FlowLayoutPanel _indicatorDropdownList;
        private IndicatorDropdownDismissFilter _indicatorDropdownDismissFilter;
        /// <summary>
        /// Readonly only fixes the list reference; items can still be added or removed, and the
        /// list is null until the constructor creates it.
        /// </summary>
        private readonly List<WorkspaceLayerItem> _layers;
        private readonly List<ChartPaneItem> _chartPanes;
        /// <summary>
        /// An int that starts at 0, which is a usable index, unlike the nullable index fields here,
        /// which start empty.
        /// </summary>
        private int _symbolIndex;
        /// <summary>
        /// Both strings start null, not empty, so a check for a missing value must handle null.
        /// </summary>
        private string _market;
        private string _browserMarket;
        private bool _isInitializing;
        private bool _isRefreshing;
        private WorkspaceTheme _theme;
        private WorkspaceIndicatorLayer _lastLayers;
        private TradeWorkspaceSnapshot _lastSnapshot;
        private int _lightRefreshCounter;
        private int _symbolBrowserVersion;
        private bool _isSymbolBrowserLoading;
        private bool _isRestoringWorkspaceState;
        private bool _searchPlaceholderActive;
        private SearchBoxDismissFilter _searchBoxDismissFilter;
        private bool _isChartFullscreen;
        private bool _isBrowserFullscreen;
        private TradeWorkspaceUiState _workspaceUiStateSnapshot;
        private bool _isChartDataCompleting;
        private bool _resetViewportAfterNoData;
        private bool _chartRefreshPending;
        private bool _browserRefreshPending;
        private ChartPlaybackMode _chartPlaybackMode;
        private bool _depthPanelCollapsed;
        private bool _replaySelectionArmed;
        /// <summary>
        /// Null means no cutoff index has been stored; any int, including 0, is a stored value.
        /// </summary>
        private int? _replayCutoffIndex;
        private bool _replayIsPlaying;
        private bool _isApplyingReplayCutoff;
        private bool _resetViewportOnLiveTransition;
        private bool _isUpdatingChartPanePeriods;
        /// <summary>
        /// Nullable, so null marks "nothing saved" while 0 remains a valid saved count.
        /// </summary>
        private int? _savedPivot1453BarCount;
        private string _symbolGridSortColumnName;
        /// <summary>
        /// SortOrder.None is the enum's zero value, so without an assignment this field reads as
        /// None, and the column name above stays null.
        /// </summary>
        private SortOrder _symbolGridSortOrder;
    }
}
