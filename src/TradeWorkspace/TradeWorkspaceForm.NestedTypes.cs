/*
 * Nested helper types for the trade workspace form. TradeWorkspaceUiStateStore lazily loads a
 * JSON-backed UI state object, fills in defaults for missing selections, and writes it back on
 * Save. Several sample and row classes are plain property bags that carry values from the rest of
 * the form into grids and popups. Three IMessageFilter classes watch application-wide mouse-down
 * messages: two close a dropdown panel and one drops focus from a search box when the click lands
 * elsewhere. The remaining types are custom controls: a keyboard-driven symbol popup, a tab button
 * with an underline, a text box that turns wheel motion into step events, and a round gradient
 * button.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using ideal.Indikatorler;
using Newtonsoft.Json;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm : Form
    {
        private sealed partial class TradeWorkspaceUiState
        {
            /// <summary>
            /// The nullable members stay null on a fresh state and whenever the JSON file lacks
            /// them, so readers can tell "never saved" apart from a stored value.
            /// </summary>
            public int? SymbolPanelMode { get; set; }
            public int? DepthPanelMode { get; set; }
            public int? ChartLayoutMode { get; set; }
            public string PlaybackMode { get; set; }
            public bool? ReplayPlaying { get; set; }
            public bool? Mode3ScanModeAnd { get; set; }
            public decimal? Mode3ValueTolerance { get; set; }
            public decimal? Mode3DistanceTolerance { get; set; }
            /// <summary>
            /// Keys compare case-insensitively, so "Grid" and "grid" address the same entry;
            /// NormalizeLoadedState recreates the dictionary with the same comparer when it is
            /// null.
            /// </summary>
            public Dictionary<string, bool> LayerVisibility { get; set; } = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            public List<string> Mode3Markets { get; set; } = new List<string>();
            public List<string> Mode3Periods { get; set; } = new List<string>();
            public Dictionary<string, bool> Mode3Criteria { get; set; } = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Process-wide holder for the single UI state instance. Load and Save both go through
        /// FilePath, and Save replaces the cached instance that Current returns.
        /// </summary>
        private static class TradeWorkspaceUiStateStore
        {
            /// <summary>
            /// These arrays are copied into a loaded state whenever its market or period list is
            /// null or empty, so an empty selection is never kept across a reload.
            /// </summary>
            private static readonly string[] DefaultMode3Markets = { "STAR", "TAKIP", "IMKBH", "IMKBX", "VIP", "CRP", "CRP_FUTURE", "FX", "KIYM", "DFN", "FON" };
            private static readonly string[] DefaultMode3Periods = { "1", "2", "4", "8", "15", "30", "60", "120", "240", "G" };
            /// <summary>
            /// Null until the first read of Current or the first Save.
            /// </summary>
            private static TradeWorkspaceUiState _current;

            public static TradeWorkspaceUiState Current
            {
                get
                {
                    // The first access reads the file; later accesses return the same object, so
                    // changes made to it are visible everywhere even before Save.
                    if (_current == null)
                        _current = Load();
                    return _current;
                }
            }

            public static string FilePath
            {
                // Resolved under the application's base directory rather than the user profile, so
                // every user of one install shares the file.
                get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WELROVIO", "tradeworkspace_ui_state.json"); }
            }

            /// <summary>
            /// Always returns a non-null, normalized state. A missing file, a file holding JSON
            /// null, or any exception while creating the folder, reading or parsing all fall
            /// through to a default state.
            /// </summary>
            public static TradeWorkspaceUiState Load()
            {
                try
                {
                    var filePath = FilePath;
                    var directory = Path.GetDirectoryName(filePath);
                    // The folder is created even on a read, so a later Save finds it in place.
                    if (!Directory.Exists(directory))
                        Directory.CreateDirectory(directory);

                    if (File.Exists(filePath))
                    {
                        var state = JsonConvert.DeserializeObject<TradeWorkspaceUiState>(File.ReadAllText(filePath));
                        if (state != null)
                            return NormalizeLoadedState(state);
                    }
                }
                catch
                {
                }

                // Default path: an empty state passed through normalization, so its market and
                // period lists hold the default arrays.
                return NormalizeLoadedState(new TradeWorkspaceUiState());
            }

            /// <summary>
            /// Replaces null or empty market and period lists with copies of the defaults, and null
            /// dictionaries with empty case-insensitive ones; other members are left as loaded.
            /// </summary>
            private static TradeWorkspaceUiState NormalizeLoadedState(TradeWorkspaceUiState state)
            {
                state = state ?? new TradeWorkspaceUiState();
                if (state.Mode3Markets == null || state.Mode3Markets.Count == 0)
                    state.Mode3Markets = DefaultMode3Markets.ToList();
                if (state.Mode3Periods == null || state.Mode3Periods.Count == 0)
                    state.Mode3Periods = DefaultMode3Periods.ToList();
                if (state.Mode3Criteria == null)
                    state.Mode3Criteria = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                if (state.LayerVisibility == null)
                    state.LayerVisibility = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                return state;
            }

            /// <summary>
            /// Caches the given state (or an empty one when null) and writes it as indented JSON.
            /// Unlike Load, no exception is caught here, so an I/O failure reaches the caller.
            /// </summary>
            public static void Save(TradeWorkspaceUiState settings)
            {
                // The cache is updated before the write, so if writing fails Current still returns
                // the new object.
                _current = settings ?? new TradeWorkspaceUiState();
                var filePath = FilePath;
                var directory = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(directory))
                    Directory.CreateDirectory(directory);
                File.WriteAllText(filePath, JsonConvert.SerializeObject(_current, Formatting.Indented));
            }
        }

        /// <summary>
        /// Property bag grouping one set of readings together with the nested sample objects and
        /// the snapshot they came from. Most text members are paired with a nullable numeric member
        /// named with a Value suffix.
        /// </summary>
        internal sealed class Mode3TrendYonSample
        {
            public string Cizgi { get; set; }
            public double? CizgiValue { get; set; }
            public string Histogram { get; set; }
            public double? HistogramValue { get; set; }
            public string Yonu { get; set; }
            public string Sayac { get; set; }
            public string Model { get; set; }
            public Mode3FtrendSeriesSample GriCizgi { get; set; }
            public Mode3FtrendSeriesSample GriNokta { get; set; }
            public Mode3FtrendSeriesSample FusyaCizgi { get; set; }
            public Mode3FtrendSeriesSample FusyaNokta { get; set; }
            public Mode3FtrendSeriesSample TurkuazCizgi { get; set; }
            public Mode3FtrendSeriesSample TurkuazNokta { get; set; }
            public Mode3FormasyonSample Formasyon { get; set; }
            public Mode3Pivot1453Sample Pivot1453 { get; set; }
            public TradeWorkspaceSnapshot Snapshot { get; set; }
        }

        /// <summary>
        /// Property bag; each text member with a matching Value member keeps the formatted text and
        /// its number side by side, the number being null when absent.
        /// </summary>
        internal sealed class Mode3Pivot1453Sample
        {
            public string Durum { get; set; }
            public int? KacBarOldu { get; set; }
            public string Seviye1Uzaklik { get; set; }
            public double? Seviye1UzaklikValue { get; set; }
            public string HangiSeviye { get; set; }
            public string AnaSeviyeAltUzaklik { get; set; }
            public double? AnaSeviyeAltUzaklikValue { get; set; }
            public string AnaSeviyeUstUzaklik { get; set; }
            public double? AnaSeviyeUstUzaklikValue { get; set; }
            public string PivotBreak { get; set; }
            public string EMA60 { get; set; }
            public double? EMA60Value { get; set; }
            public string EMA360 { get; set; }
            public double? EMA360Value { get; set; }
            public string AraSeviyeler { get; set; }
            public string AraSeviyeAltUzaklik { get; set; }
            public double? AraSeviyeAltUzaklikValue { get; set; }
            public string AraSeviyeUstUzaklik { get; set; }
            public double? AraSeviyeUstUzaklikValue { get; set; }
            public string PivotPrim { get; set; }
            public double? PivotPrimValue { get; set; }
        }

        /// <summary>
        /// Property bag of the formasyon readings. TrendBlocksByCode is created without a comparer
        /// here, so its key lookups are case-sensitive unless the code that fills it supplies one.
        /// </summary>
        internal sealed class Mode3FormasyonSample
        {
            public int Index { get; set; }
            public string FormasyonTrendi { get; set; }
            public string FormasyonOnayBarSayisi { get; set; }
            public string FormasyonOnayaUzaklik { get; set; }
            public double? FormasyonOnayaUzaklikValue { get; set; }
            public string HareketlilikOrtalamasi1 { get; set; }
            public double? HareketlilikOrtalamasi1Value { get; set; }
            public string HareketlilikOrtalamasi2 { get; set; }
            public double? HareketlilikOrtalamasi2Value { get; set; }
            public string Hedef1Kalan { get; set; }
            public double? Hedef1KalanValue { get; set; }
            public string Hedef2Kalan { get; set; }
            public double? Hedef2KalanValue { get; set; }
            public string Hedef1Uzaklik { get; set; }
            public double? Hedef1UzaklikValue { get; set; }
            public string Hedef2Uzaklik { get; set; }
            public double? Hedef2UzaklikValue { get; set; }
            public string Zigzag3 { get; set; }
            public string Zigzag4 { get; set; }
            public string Zigzag5 { get; set; }
            public string Zigzag5No { get; set; }
            public string RsiUyumsuzluk { get; set; }
            public string RsiUyumsuzlukBarNo { get; set; }
            public int? RsiUyumsuzlukBarNoValue { get; set; }
            public Dictionary<string, Mode3TrendBlockSample> TrendBlocksByCode { get; set; }
            public FibonacciBilgi Fibonacci { get; set; }
        }

        /// <summary>
        /// One entry of TrendBlocksByCode; Kod repeats the dictionary key it is stored under.
        /// </summary>
        internal sealed class Mode3TrendBlockSample
        {
            public string Kod { get; set; }
            public string Egim { get; set; }
            public double? EgimAciValue { get; set; }
            public string EgimAci { get; set; }
            public string Konum { get; set; }
            public string Uzaklik { get; set; }
            public double? UzaklikValue { get; set; }
        }

        /// <summary>
        /// Property bag used six times in Mode3TrendYonSample, once per line or dot series.
        /// </summary>
        internal sealed class Mode3FtrendSeriesSample
        {
            public string Deger { get; set; }
            public double? DegerValue { get; set; }
            public string FiyatDurum { get; set; }
            public string DegereUzaklik { get; set; }
            public double? DegereUzaklikValue { get; set; }
            public string Egim { get; set; }
            public string EgimSayisi { get; set; }
        }

        /// <summary>
        /// Hides the indicators dropdown when a mouse button goes down outside both the dropdown
        /// panel and its toggle button.
        /// </summary>
        private sealed class IndicatorDropdownDismissFilter : IMessageFilter
        {
            private readonly TradeWorkspaceForm _owner;

            public IndicatorDropdownDismissFilter(TradeWorkspaceForm owner)
            {
                _owner = owner;
            }

            public bool PreFilterMessage(ref Message m)
            {
                const int WM_LBUTTONDOWN = 0x0201;
                const int WM_RBUTTONDOWN = 0x0204;
                const int WM_MBUTTONDOWN = 0x0207;
                const int WM_NCLBUTTONDOWN = 0x00A1;

                // Only left, right and middle button-down in the client area and left button-down
                // in the non-client area (title bar, border) are considered; every other message
                // passes straight through.
                if (m.Msg != WM_LBUTTONDOWN && m.Msg != WM_RBUTTONDOWN && m.Msg != WM_MBUTTONDOWN && m.Msg != WM_NCLBUTTONDOWN)
                    return false;

                if (_owner == null || _owner.IsDisposed)
                    return false;

                // Nothing to close while the panel is missing or hidden.
                if (_owner._indicatorDropdownPanel == null || !_owner._indicatorDropdownPanel.Visible)
                    return false;

                var screenPoint = Control.MousePosition;
                // The panel's Bounds are in its parent's coordinates, so the screen position is
                // converted into the parent's client space before the test.
                if (_owner._indicatorDropdownPanel.Bounds.Contains(_owner._indicatorDropdownPanel.Parent.PointToClient(screenPoint)))
                    return false;

                // Clicks on the toggle button are left to the button itself, so its own handler
                // decides whether to open or close instead of this filter closing the panel first.
                if (_owner._indicatorDropdownButton != null)
                {
                    // A button without a parent is treated as sitting directly on the form.
                    var buttonParent = _owner._indicatorDropdownButton.Parent ?? _owner;
                    if (_owner._indicatorDropdownButton.Bounds.Contains(buttonParent.PointToClient(screenPoint)))
                        return false;
                }

                // Hiding is queued with BeginInvoke so it runs after the click has been delivered;
                // the filter always returns false, so the click still reaches its target.
                _owner.BeginInvoke((Action)(() => _owner.HideIndicatorsDropdown()));
                return false;
            }
        }

        /// <summary>
        /// Same outside-click rule as IndicatorDropdownDismissFilter, but the panel, button and
        /// hide action are supplied as delegates so one class can serve any multi-select dropdown.
        /// </summary>
        private sealed class Mode3MultiSelectDropdownDismissFilter : IMessageFilter
        {
            private readonly TradeWorkspaceForm _owner;
            /// <summary>
            /// The getters run on every message, so the filter follows a panel or button that is
            /// replaced after the filter is installed.
            /// </summary>
            private readonly Func<Panel> _panelGetter;
            private readonly Func<Control> _buttonGetter;
            private readonly Action _hideAction;

            public Mode3MultiSelectDropdownDismissFilter(TradeWorkspaceForm owner, Func<Panel> panelGetter, Func<Control> buttonGetter, Action hideAction)
            {
                _owner = owner;
                _panelGetter = panelGetter;
                _buttonGetter = buttonGetter;
                _hideAction = hideAction;
            }

            public bool PreFilterMessage(ref Message m)
            {
                const int WM_LBUTTONDOWN = 0x0201;
                const int WM_RBUTTONDOWN = 0x0204;
                const int WM_MBUTTONDOWN = 0x0207;
                const int WM_NCLBUTTONDOWN = 0x00A1;

                if (m.Msg != WM_LBUTTONDOWN && m.Msg != WM_RBUTTONDOWN && m.Msg != WM_MBUTTONDOWN && m.Msg != WM_NCLBUTTONDOWN)
                    return false;

                if (_owner == null || _owner.IsDisposed)
                    return false;

                // A null getter behaves like a missing panel and leaves the message alone.
                var dropdownPanel = _panelGetter?.Invoke();
                if (dropdownPanel == null || !dropdownPanel.Visible)
                    return false;

                var screenPoint = Control.MousePosition;
                // Without a parent the inside-panel test is skipped, so any click outside the
                // button hides the panel.
                if (dropdownPanel.Parent != null)
                {
                    if (dropdownPanel.Bounds.Contains(dropdownPanel.Parent.PointToClient(screenPoint)))
                        return false;
                }

                var button = _buttonGetter?.Invoke();
                if (button != null)
                {
                    var buttonParent = button.Parent ?? _owner;
                    if (button.Bounds.Contains(buttonParent.PointToClient(screenPoint)))
                        return false;
                }

                // Queued like the indicator filter; a null hide action turns the queued call into
                // a no-op.
                _owner.BeginInvoke((Action)(() => _hideAction?.Invoke()));
                return false;
            }
        }
        /// <summary>
        /// Borderless-in-taskbar topmost popup with a query box above a result list. It only raises
        /// events: the owner reacts to QueryChanged by calling BindRows, to ItemActivated by using
        /// the row, and to DismissRequested by closing or hiding it.
        /// </summary>
        private sealed class QuickSymbolPopupForm : Form
        {
            private readonly TextBox _queryBox;
            private readonly ListBox _listBox;
            private readonly Color _inputBack;
            private readonly Color _fore;
            private readonly Color _muted;
            /// <summary>
            /// Raised on every text change of the query box, including changes made by SetQuery and
            /// AppendQuery.
            /// </summary>
            public event EventHandler QueryChanged;
            public event QuickSymbolRowActivatedHandler ItemActivated;
            /// <summary>
            /// Raised on Escape and whenever the popup loses activation, so it can fire more than
            /// once for one close.
            /// </summary>
            public event EventHandler DismissRequested;

            public string QueryText
            {
                get { return _queryBox.Text ?? string.Empty; }
            }

            /// <summary>
            /// Rows last passed to BindRows; never null after BindRows.
            /// </summary>
            private List<WorkspaceSymbolRow> _rows = new List<WorkspaceSymbolRow>();

            /// <summary>
            /// The colors are applied once here; ApplyTheme repeats the same assignments for a
            /// later theme change.
            /// </summary>
            public QuickSymbolPopupForm(WorkspaceTheme theme, Color darkBack, Color panelBack, Color inputBack, Color fore, Color muted)
            {
                _inputBack = inputBack;
                _fore = fore;
                _muted = muted;
                FormBorderStyle = FormBorderStyle.FixedSingle;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                TopMost = true;
                KeyPreview = true;
                Size = new Size(280, 340);
                BackColor = panelBack;

                // CharacterCasing.Upper uppercases typed text, while SetQuery and AppendQuery
                // uppercase with Turkish culture, so "i" set from code becomes "İ" rather than
                // "I".
                _queryBox = new TextBox
                {
                    Dock = DockStyle.Top,
                    Height = 28,
                    BorderStyle = BorderStyle.FixedSingle,
                    BackColor = inputBack,
                    ForeColor = fore,
                    Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                    CharacterCasing = CharacterCasing.Upper
                };
                _queryBox.TextChanged += (s, e) =>
                {
                    if (QueryChanged != null) QueryChanged(this, EventArgs.Empty);
                };
                // The same key handler is attached to the box and the list, so arrow keys move the
                // list selection while the caret stays in the query box.
                _queryBox.KeyDown += PopupKeyDown;

                _listBox = new ListBox
                {
                    Dock = DockStyle.Fill,
                    BorderStyle = BorderStyle.None,
                    BackColor = panelBack,
                    ForeColor = fore,
                    Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                    IntegralHeight = false
                };
                _listBox.DoubleClick += (s, e) => ActivateSelectedRow();
                _listBox.KeyDown += PopupKeyDown;
                // Selecting on mouse down makes the following DoubleClick activate the row under
                // the pointer; IndexFromPoint returns -1 below the last item, which clears the
                // selection.
                _listBox.MouseDown += (s, e) =>
                {
                    if (e.Button == MouseButtons.Left)
                        _listBox.SelectedIndex = _listBox.IndexFromPoint(e.Location);
                };

                // The Fill list is added before the Top box so docking gives the box its strip
                // first and the list takes the remaining space.
                Controls.Add(_listBox);
                Controls.Add(_queryBox);

                Deactivate += (s, e) =>
                {
                    if (DismissRequested != null) DismissRequested(this, EventArgs.Empty);
                };
            }

            public void ApplyTheme(WorkspaceTheme theme, Color panelBack, Color inputBack, Color fore, Color muted)
            {
                BackColor = panelBack;
                _queryBox.BackColor = inputBack;
                _queryBox.ForeColor = fore;
                _listBox.BackColor = panelBack;
                _listBox.ForeColor = fore;
            }

            public void SetQuery(string query)
            {
                // Setting Text raises QueryChanged; the caret is then moved to the end so further
                // typing appends.
                _queryBox.Text = (query ?? string.Empty).ToUpper(new CultureInfo("tr-TR"));
                _queryBox.SelectionStart = _queryBox.Text.Length;
                _queryBox.SelectionLength = 0;
            }

            /// <summary>
            /// Empty or null text is ignored and raises no event; otherwise the uppercased text is
            /// appended and the caret placed at the end.
            /// </summary>
            public void AppendQuery(string text)
            {
                if (string.IsNullOrEmpty(text))
                    return;

                _queryBox.Text = (_queryBox.Text ?? string.Empty) + text.ToUpper(new CultureInfo("tr-TR"));
                _queryBox.SelectionStart = _queryBox.Text.Length;
                _queryBox.SelectionLength = 0;
            }

            /// <summary>
            /// Rebuilds the list inside BeginUpdate/EndUpdate so it redraws once. Null entries are
            /// skipped, each item shows "symbol   last   percent" with "-" for missing text, and
            /// the first item is selected so Enter works immediately.
            /// </summary>
            public void BindRows(List<WorkspaceSymbolRow> rows)
            {
                _rows = rows ?? new List<WorkspaceSymbolRow>();
                _listBox.BeginUpdate();
                try
                {
                    _listBox.Items.Clear();
                    foreach (var row in _rows)
                    {
                        if (row == null)
                            continue;

                        var pct = row.PercentText ?? "-";
                        var lst = row.LastPriceText ?? "-";
                        _listBox.Items.Add(new QuickSymbolPopupItem
                        {
                            Row = row,
                            Text = string.Format("{0}   {1}   {2}", row.DisplaySymbol, lst, pct)
                        });
                    }

                    if (_listBox.Items.Count > 0)
                        _listBox.SelectedIndex = 0;
                }
                finally
                {
                    _listBox.EndUpdate();
                }
            }

            public void FocusQueryBox()
            {
                _queryBox.Focus();
            }

            /// <summary>
            /// Escape asks for dismissal, Enter activates the selected row, Down and Up move the
            /// selection one step; handled keys are marked so the focused control does not process
            /// them too.
            /// </summary>
            private void PopupKeyDown(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape)
                {
                    if (DismissRequested != null) DismissRequested(this, EventArgs.Empty);
                    e.Handled = true;
                    return;
                }

                if (e.KeyCode == Keys.Enter)
                {
                    ActivateSelectedRow();
                    e.Handled = true;
                    return;
                }

                // With no selection (index -1), Down selects the first item; at the last item it
                // stays put. Up at -1 or 0 leaves the selection unchanged.
                if (e.KeyCode == Keys.Down && _listBox.Items.Count > 0)
                {
                    if (_listBox.SelectedIndex < _listBox.Items.Count - 1)
                        _listBox.SelectedIndex++;
                    e.Handled = true;
                    return;
                }

                if (e.KeyCode == Keys.Up && _listBox.Items.Count > 0)
                {
                    if (_listBox.SelectedIndex > 0)
                        _listBox.SelectedIndex--;
                    e.Handled = true;
                }
            }

            /// <summary>
            /// Does nothing when nothing is selected, so Enter on an empty list raises no event.
            /// </summary>
            private void ActivateSelectedRow()
            {
                var item = _listBox.SelectedItem as QuickSymbolPopupItem;
                if (item == null || item.Row == null)
                    return;

                if (ItemActivated != null)
                    ItemActivated(this, item.Row);
            }

            /// <summary>
            /// Delivers the bound row object itself, not the display text.
            /// </summary>
            public delegate void QuickSymbolRowActivatedHandler(object sender, WorkspaceSymbolRow row);

            /// <summary>
            /// List entry wrapping a row; ToString supplies the text the ListBox displays.
            /// </summary>
            private sealed class QuickSymbolPopupItem
            {
                public WorkspaceSymbolRow Row { get; set; }
                public string Text { get; set; }
                public override string ToString()
                {
                    return Text ?? string.Empty;
                }
            }
        }

        /// <summary>
        /// Takes focus away from the search box when a mouse button goes down on any other control
        /// of the application.
        /// </summary>
        private sealed class SearchBoxDismissFilter : IMessageFilter
        {
            private readonly TradeWorkspaceForm _owner;
            private readonly Control _searchBox;

            public SearchBoxDismissFilter(TradeWorkspaceForm owner, Control searchBox)
            {
                _owner = owner;
                _searchBox = searchBox;
            }

            public bool PreFilterMessage(ref Message m)
            {
                const int WM_LBUTTONDOWN = 0x0201;
                const int WM_RBUTTONDOWN = 0x0204;
                const int WM_MBUTTONDOWN = 0x0207;

                if (m.Msg != WM_LBUTTONDOWN && m.Msg != WM_RBUTTONDOWN && m.Msg != WM_MBUTTONDOWN)
                    return false;

                // Identifies the clicked control from the target window handle; windows that are
                // not WinForms controls yield null and are ignored.
                var clickedControl = Control.FromHandle(m.HWnd);
                if (clickedControl == null)
                    return false;

                if (_searchBox == null)
                    return false;

                // Clicks on the box or on any control nested inside it keep the focus.
                if (ReferenceEquals(clickedControl, _searchBox) || IsChildOf(clickedControl, _searchBox))
                    return false;

                // BeginInvoke needs a live window handle, so the queue step is skipped while the
                // form has none or is being disposed.
                if (_owner == null || _owner.IsDisposed || _owner.Disposing || !_owner.IsHandleCreated)
                    return false;

                _owner.BeginInvoke((Action)(() =>
                {
                    // Checked again because the form can be disposed between queuing and running.
                    if (_owner.IsDisposed || _owner.Disposing)
                        return;

                    // Focus is moved only if the search box still has it; clearing ActiveControl
                    // and focusing the box's parent releases it without giving focus to another
                    // input.
                    if (ReferenceEquals(_owner.ActiveControl, _searchBox) || _searchBox.ContainsFocus)
                    {
                        _owner.ActiveControl = null;
                        _searchBox.Parent?.Focus();
                    }
                }));
                return false;
            }

            /// <summary>
            /// Walks up the Parent chain starting with the control itself, so a control counts as
            /// its own child.
            /// </summary>
            private static bool IsChildOf(Control control, Control parent)
            {
                for (var current = control; current != null; current = current.Parent)
                {
                    if (ReferenceEquals(current, parent))
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Property bag for one symbol entry; the Text members hold preformatted display values
        /// next to their raw numbers and colors.
        /// </summary>
        private sealed class WorkspaceSymbolRow
        {
            public string FullSymbol { get; set; }
            public string Market { get; set; }
            public string DisplaySymbol { get; set; }
            public bool HasPrice { get; set; }
            public float LastPrice { get; set; }
            public float Percent { get; set; }
            public string LastPriceText { get; set; }
            public string PercentText { get; set; }
            public float TakipKar { get; set; }
            public string TakipKarText { get; set; }
            public string TakipText { get; set; }
            public Color TakipColor { get; set; }
            public bool IsSymbolFavorite { get; set; }
            public bool IsTracked { get; set; }
            public string FavoriText { get; set; }
            public Color FavoriColor { get; set; }
            public string Zigzag5NoText { get; set; }
        }

        /// <summary>
        /// Property bag for one order-book level; IsBid tells which side it belongs to.
        /// </summary>
        private sealed class DepthLevelRow
        {
            public float Price { get; set; }
            public float Size { get; set; }
            public float OrderCount { get; set; }
            public float MaxOrderCount { get; set; }
            public bool IsBid { get; set; }
        }

        /// <summary>
        /// Flat tab header that draws its own text and a 3-pixel underline when active; hovering
        /// uses the active text color without the underline.
        /// </summary>
        private sealed class MarketTabButton : Control
        {
            private bool _hovered;
            private bool _active;

            public MarketTabButton()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Cursor = Cursors.Hand;
                Font = new Font("Segoe UI Semibold", 10.2f, FontStyle.Bold);
                Size = new Size(48, 28);
                BackColor = Color.FromArgb(14, 18, 24);
                ActiveTextColor = Color.White;
                InactiveTextColor = Color.FromArgb(148, 163, 184);
                UnderlineColor = Color.FromArgb(240, 200, 34);
            }

            public bool Active
            {
                get { return _active; }
                set
                {
                    // Repainting happens only on an actual change.
                    if (_active == value)
                        return;
                    _active = value;
                    Invalidate();
                }
            }

            public Color ActiveTextColor { get; set; }
            public Color InactiveTextColor { get; set; }
            public Color UnderlineColor { get; set; }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                e.Graphics.Clear(BackColor);
                var textColor = Active ? ActiveTextColor : (_hovered ? ActiveTextColor : InactiveTextColor);
                // Text is centered in the area above the bottom 4 pixels, which keeps it clear of
                // the underline strip.
                TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(0, 0, Width, Height - 4), textColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

                if (Active)
                {
                    using (var underline = new SolidBrush(UnderlineColor))
                        e.Graphics.FillRectangle(underline, 0, Height - 3, Width, 3);
                }
            }

            protected override void OnMouseEnter(EventArgs e)
            {
                base.OnMouseEnter(e);
                _hovered = true;
                Invalidate();
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                base.OnMouseLeave(e);
                _hovered = false;
                Invalidate();
            }
        }

        /// <summary>
        /// Text box that swallows mouse-wheel input and reports it as SymbolWheelStep events of -1
        /// or +1 instead of scrolling.
        /// </summary>
        private sealed class WorkspaceSymbolWheelTextBox : TextBox
        {
            private const int WM_MOUSEWHEEL = 0x020A;
            public event EventHandler<int> SymbolWheelStep;

            protected override void WndProc(ref Message m)
            {
                if (m.Msg == WM_MOUSEWHEEL)
                {
                    // The signed wheel delta sits in the high word of WParam; for example, a high
                    // word of 0x0078 gives +120 and 0xFF88 gives -120.
                    var delta = unchecked((short)((((long)(IntPtr)m.WParam) >> 16) & 0xFFFF));
                    // Rolling away from the user (positive delta) gives -1 and toward the user
                    // gives +1; a zero delta raises nothing.
                    var step = delta > 0 ? -1 : (delta < 0 ? 1 : 0);
                    if (step != 0 && SymbolWheelStep != null)
                        SymbolWheelStep(this, step);
                    // Returning without calling base keeps the native control from handling the
                    // wheel message.
                    return;
                }

                base.WndProc(ref m);
            }

            /// <summary>
            /// Left empty so MouseWheel handlers on this box never run.
            /// </summary>
            protected override void OnMouseWheel(MouseEventArgs e)
            {
            }
        }

        private sealed partial class WorkspaceRoundStatusButton : Button
        {
            /// <summary>
            /// Flat button with no border and no tab stop, painted entirely by OnPaint.
            /// </summary>
            public WorkspaceRoundStatusButton()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                FlatStyle = FlatStyle.Flat;
                FlatAppearance.BorderSize = 0;
                TabStop = false;
            }

            /// <summary>
            /// Clips the button to its ellipse, so the corners are neither painted nor clickable;
            /// the region is rebuilt on each resize.
            /// </summary>
            protected override void OnResize(EventArgs e)
            {
                base.OnResize(e);
                using (var path = new GraphicsPath())
                {
                    path.AddEllipse(0, 0, Width - 1, Height - 1);
                    Region = new Region(path);
                }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The background takes the parent's color, falling back to the system control
                // color when there is no parent.
                e.Graphics.Clear(Parent != null ? Parent.BackColor : SystemColors.Control);

                var rect = new Rectangle(1, 1, Width - 3, Height - 3);
                // Shadow ellipse offset one pixel right and two down from the face, with alpha 70
                // so the background shows through.
                using (var shadow = new SolidBrush(Color.FromArgb(70, 0, 0, 0)))
                    e.Graphics.FillEllipse(shadow, new Rectangle(2, 3, Width - 4, Height - 4));

                // Disabled buttons use a fixed gray so the gradient no longer reflects BackColor.
                var baseColor = Enabled ? BackColor : Color.FromArgb(90, 90, 90);
                var highlight = BlendWithWhite(baseColor, 0.42f);
                var lowlight = BlendWithBlack(baseColor, 0.24f);
                using (var fillBrush = new LinearGradientBrush(rect, highlight, lowlight, LinearGradientMode.Vertical))
                    e.Graphics.FillEllipse(fillBrush, rect);

                // Gloss covers roughly the top half, inset 4 pixels at the sides; for a 30-pixel
                // tall button the face is 27 high, so the gloss height is max(6, 13 - 2) = 11.
                var gloss = new Rectangle(rect.X + 4, rect.Y + 3, rect.Width - 8, Math.Max(6, rect.Height / 2 - 2));
                using (var gloss1 = new LinearGradientBrush(gloss, Color.FromArgb(170, 255, 255, 255), Color.FromArgb(25, 255, 255, 255), LinearGradientMode.Vertical))
                    e.Graphics.FillEllipse(gloss1, gloss);

                using (var border = new Pen(BlendWithBlack(baseColor, 0.38f), 1.4f))
                    e.Graphics.DrawEllipse(border, rect);

                TextRenderer.DrawText(
                    e.Graphics,
                    Text,
                    Font,
                    rect,
                    ForeColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }

            /// <summary>
            /// Moves each channel toward 255 by the clamped fraction and keeps alpha; for example,
            /// R=100 with 0.42 gives 100 + (int)(155 × 0.42) = 165.
            /// </summary>
            private static Color BlendWithWhite(Color color, float amount)
            {
                amount = Math.Max(0f, Math.Min(1f, amount));
                return Color.FromArgb(
                    color.A,
                    color.R + (int)((255 - color.R) * amount),
                    color.G + (int)((255 - color.G) * amount),
                    color.B + (int)((255 - color.B) * amount));
            }

            /// <summary>
            /// Moves each channel toward 0 by the given fraction, clamped to 0–1, and keeps alpha
            /// unchanged. For example, R=100 with 0.24 gives 100 - (int)(100 × 0.24) = 76.
            /// </summary>
            private static Color BlendWithBlack(Color color, float amount)
            {
                amount = Math.Max(0f, Math.Min(1f, amount));
                return Color.FromArgb(
                    color.A,
                    color.R - (int)(color.R * amount),
                    color.G - (int)(color.G * amount),
                    color.B - (int)(color.B * amount));
            }
        }
    }
}
