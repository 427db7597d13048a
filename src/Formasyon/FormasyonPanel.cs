/*
 * Scans a market for chart formations and shows the results either as a filterable grid of cards
 * or as a weighted heat map; clicking a card or tile opens a detail form. A refresh takes the
 * symbol list and the selected periods and runs KartlariHazirla on a worker task. For each symbol
 * and period it fetches indicator values, from VeriYonetimServisi when allowed or computed
 * directly, evaluates them with FormasyonKuralMotoru and builds cards with FormasyonKartFactory.
 * The sorted result is stored in the shared FormasyonPanelState. Score, direction, formation-type
 * and view changes only re-run ApplyFilters and push the rows through ApplyRowsToUi, while period,
 * market and currency changes fetch again. Only one load runs at a time; a cancellation token and
 * a pending flag let market or currency changes restart it, and the nested list and heat-map views
 * reuse pooled child controls instead of creating one per row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ideal.Forms;
using ideal.Models;
using ideal.Services;


namespace ideal.Formasyon
{
    /// <summary>
    /// All child controls are created by BuildUi from the constructor. The only public entry points
    /// are YukleAsync and the MarketChanged event; everything else is driven by the control's own
    /// buttons, timer and combo boxes.
    /// </summary>
    public sealed class FormasyonPanel : UserControl
    {
        /// <summary>
        /// Passed as dynamic to VeriYonetimProvider.GetOrCreate and
        /// IndikatorDataServis.HesaplaDegerler; the panel itself never reads its members.
        /// </summary>
        private readonly object _sistem;
        /// <summary>
        /// A single instance handed to every HesaplaDegerler call this panel makes.
        /// </summary>
        private readonly GrafikServisi _grafikServisi;
        /// <summary>
        /// Current market code. Bare symbols are prefixed with it and an apostrophe, e.g. market
        /// IMKBH and symbol ABC give IMKBH'ABC.
        /// </summary>
        private string _market;
        /// <summary>
        /// Value cache used by SembolVerisiniHazirla; it is replaced with the provider's instance
        /// for the new market whenever the market combo changes.
        /// </summary>
        private VeriYonetimServisi _veriServisi;

        private readonly ToolTip _toolTip = new ToolTip();
        /// <summary>
        /// Holds the unfiltered, sorted card list plus every filter setting (periods, direction,
        /// formation types, minimum score, view mode); all filter handlers read and write it.
        /// </summary>
        private readonly FormasyonPanelState _state = new FormasyonPanelState();

        /// <summary>
        /// Fixed period order. GetSeciliPeriyotlar returns selections in this order, and an empty
        /// selection means all six.
        /// </summary>
        private static readonly string[] TumPeriyotlar = new[] { "60", "120", "240", "G", "H", "A" };
        /// <summary>
        /// Items of the market combo. A market passed to the constructor that is not in this list
        /// still becomes _market, but the combo then shows IMKBH.
        /// </summary>
        private static readonly string[] TumMarketler = new[]
        {
    "IMKBH", "FX", "VIP", "CRP", "BIN", "KIYM", "DFN", "IMKBX"
};
        /// <summary>
        /// Currency choices; GetOranAyari maps every entry except Orjinal to a ratio symbol.
        /// </summary>
        private static readonly string[] TumParaBirimleri = new[]
{
            "Orjinal", "USD", "EUR", "ALTIN", "GÜMÜŞ", "ENDEKS"
        };


        private CheckBox _chkOtoGuncelle;
        private NumericUpDown _numOtoGuncelleSn;
        /// <summary>
        /// Created after BuildUi in the constructor. Its interval is set in seconds from
        /// _numOtoGuncelleSn, and it runs only while the checkbox is ticked.
        /// </summary>
        private System.Windows.Forms.Timer _otoGuncelleTimer;

        /// <summary>
        /// True from the start of RefreshAsync until its finally block. RefreshAsync returns at
        /// once while it is set, so button, period and timer refreshes requested during a load are
        /// dropped rather than queued.
        /// </summary>
        private bool _refreshInProgress;
        /// <summary>
        /// Set by YenidenYukleAsync when a market or currency change arrives mid-load.
        /// RefreshAsync's finally block consumes it and starts one more refresh with the
        /// then-current state.
        /// </summary>
        private bool _yenidenYuklemeBekliyor;

        /// <summary>
        /// Currency choice. GetOranAyari reads it on the worker task during KartlariHazirla, and
        /// GetParaBirimiText reads it for the detail form.
        /// </summary>
        private string _seciliParaBirimi = "Orjinal";
        private ComboBox _cmbParaBirimi;
        private Label _lblBaslik;
        private ComboBox _cmbMarket;
        private Label _lblParaBirimi;

        private TableLayoutPanel _root;
        private FlowLayoutPanel _toolbar;
        private TableLayoutPanel _filterArea;
        private FlowLayoutPanel _ustFiltreBar;
        private FlowLayoutPanel _formasyonBar;
        private FlowLayoutPanel _harmonikBar;
        private Panel _listHost;

        private Button _btnYenile;
        private Label _lblDurum;

        private Label _lblMinSkor;
        private TrackBar _trkMinSkor;
        private Label _lblMinSkorDeger;

        private Button _btnListe;
        private Button _btnHeatMap;

        private Button _btnPeriyotTumu;
        private Button _btnPeriyot60;
        private Button _btnPeriyot120;
        private Button _btnPeriyot240;
        private Button _btnPeriyotG;
        private Button _btnPeriyotH;
        private Button _btnPeriyotA;

        private Button _btnYonHepsi;
        private Button _btnYonBoga;
        private Button _btnYonAyi;

        private Button _btnFormasyonTumu;
        private Button _btnFormasyonTobo;
        private Button _btnFormasyonAlternatifTobo;
        private Button _btnFormasyonQm;
        private Button _btnFormasyonFlama;
        private Button _btnFormasyonSimetrikUcgen;
        private Button _btnFormasyonFincanKulp;
        private Button _btnFormasyonKama;
        private Button _btnFormasyonIkiliTepeDip;
        private Button _btnFormasyonGartley;
        private Button _btnFormasyonButterfly;
        private Button _btnFormasyonBat;
        private Button _btnFormasyonCrab;
        private Button _btnFormasyonDeepCrab;
        private Button _btnFormasyonShark;
        private Button _btnFormasyonCypher;
        private Button _btnFormasyonAbCd;

        /// <summary>
        /// Both views show the same _rowsModel; only one is visible at a time, chosen by
        /// _state.GorunumModu.
        /// </summary>
        private VirtualStackPanel _vlist;
        private HeatMapPanel _heatMap;

        /// <summary>
        /// Set first thing in Dispose. The timer tick, the refresh methods and the pending-refresh
        /// replay all check it, so no new work starts on a closing control.
        /// </summary>
        private volatile bool _isClosing;
        /// <summary>
        /// Token source of the latest load. It is cancelled by YenidenYukleAsync, by the next
        /// RefreshAsync and by Dispose.
        /// </summary>
        private CancellationTokenSource _refreshCts;

        /// <summary>
        /// Currently displayed, filtered rows. The list adapter's bind callback indexes into this
        /// field and OpenDetayForm builds its symbol list from it. It is replaced, not mutated, in
        /// ApplyRowsToUi together with the SetAdapter call, so the count the list holds matches the
        /// list it reads.
        /// </summary>
        private List<FormasyonKartVeri> _rowsModel = new List<FormasyonKartVeri>();
        /// <summary>
        /// Symbol list of the last load. When it is empty, RefreshByCurrentStateAsync asks
        /// GrafikServisi for the whole market instead.
        /// </summary>
        private List<string> _lastSembolList = new List<string>();
        /// <summary>
        /// Raised with the new market code after the market combo has switched _market and the data
        /// service, and before the reload starts.
        /// </summary>
        public event Action<string> MarketChanged;

        /// <summary>
        /// An empty or whitespace market falls back to IMKBH. BuildUi runs before the timer exists;
        /// UpdateOtoGuncelleTimer tolerates a null timer.
        /// </summary>
        public FormasyonPanel(object sistem, VeriYonetimServisi veriServisi, string market = "IMKBH")
        {
            _sistem = sistem;
            _veriServisi = veriServisi;
            _market = string.IsNullOrWhiteSpace(market) ? "IMKBH" : market;
            _grafikServisi = new GrafikServisi();

            Dock = DockStyle.Fill;
            BackColor = FormasyonTema.ArkaPlan;
            // Double buffering with all painting in WM_PAINT reduces flicker while cards and tiles
            // are rebound.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
            UpdateStyles();

            // Short delays make heat-map tile tooltips appear quickly. This ToolTip instance is
            // shared with every tile through HeatMapPanel.
            _toolTip.InitialDelay = 150;
            _toolTip.ReshowDelay = 80;
            _toolTip.AutoPopDelay = 12000;
            _toolTip.ShowAlways = true;

            BuildUi();
            _otoGuncelleTimer = new System.Windows.Forms.Timer();
            // The tick skips when a refresh is running, the control is closing or auto-update is
            // off. A skipped tick is not queued; the next tick simply tries again.
            _otoGuncelleTimer.Tick += async (s, e) =>
            {
                if (_refreshInProgress) return;
                if (_isClosing) return;
                if (_chkOtoGuncelle == null || !_chkOtoGuncelle.Checked) return;

                await RefreshByCurrentStateAsync();
            };
        }
        /// <summary>
        /// Returns whether prices are converted into a ratio and against which symbol. The choice
        /// is upper-cased before matching, so e.g. usd gives (true, FX'USDTRY). Orjinal, null and
        /// any unknown text give false, and HesaplaDegerler then receives oranlitara false together
        /// with FX'USDTRY.
        /// </summary>
        private (bool degisim, string sembol) GetOranAyari()
        {
            string secilen = (_seciliParaBirimi ?? "Orjinal").ToUpperInvariant();

            switch (secilen)
            {
                case "USD": return (true, "FX'USDTRY");
                case "EUR": return (true, "FX'EURTRY");
                case "ALTIN": return (true, "KIYM'GLD");
                case "GÜMÜŞ": return (true, "KIYM'SLV");
                case "ENDEKS": return (true, "IMKBX'XU100");
                default: return (false, "FX'USDTRY");
            }
        }
        /// <summary>
        /// Currency label for the detail form; null or whitespace becomes Orjinal.
        /// </summary>
        private string GetParaBirimiText()
        {
            return string.IsNullOrWhiteSpace(_seciliParaBirimi)
                ? "Orjinal"
                : _seciliParaBirimi;
        }

        /// <summary>
        /// Three rows: a 52 px toolbar, a 132 px filter area holding three 34 px button rows, and
        /// the list host taking the rest. The three builders must run before the Controls.Add
        /// calls, because they assign the fields added here.
        /// </summary>
        private void BuildUi()
        {
            _root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = FormasyonTema.ArkaPlan
            };
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));   // toolbar
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 132));  // filtre alanı (3 satır)
            _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            BuildToolbar();
            BuildFilterArea();
            BuildListArea();

            _root.Controls.Add(_toolbar, 0, 0);
            _root.Controls.Add(_filterArea, 0, 1);
            _root.Controls.Add(_listHost, 0, 2);
            Controls.Add(_root);
        }
        /// <summary>
        /// Called from card and tile clicks. Null data or a blank symbol does nothing, bare symbols
        /// get the market prefix, and a missing period defaults to G. Any exception is shown in a
        /// message box instead of propagating into the click handler.
        /// </summary>
        private void OpenDetayForm(FormasyonKartVeri veri)
        {
            try
            {
                if (veri == null || string.IsNullOrWhiteSpace(veri.Sembol))
                    return;

                string seciliSembol = veri.Sembol.Contains("'")
                    ? veri.Sembol
                    : _market + "'" + veri.Sembol;

                string seciliPeriyot = string.IsNullOrWhiteSpace(veri.Periyot) ? "G" : veri.Periyot;
                string paraBirimi = GetParaBirimiText();

                // The detail form receives every symbol currently shown, prefixed the same way and
                // de-duplicated ignoring case, so a symbol found in several periods is listed
                // once. For example, rows ABC/G, ABC/60 and XYZ/G give IMKBH'ABC and IMKBH'XYZ.
                var sembolListesi = _rowsModel
                    .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Sembol))
                    .Select(x => x.Sembol.Contains("'") ? x.Sembol : _market + "'" + x.Sembol)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Opened with Show, which is modeless, so several detail forms can be open while
                // the panel stays usable.
                var frm = new ideal.Forms.DetayForm(_market, seciliSembol, seciliPeriyot, paraBirimi, "Formasyon")
                {
                    ShowInTaskbar = true,
                    StartPosition = FormStartPosition.CenterScreen
                };

                frm.SetSembolListesi(sembolListesi, seciliSembol);
                frm.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Detay açılırken hata: " + ex.Message,
                    "Hata",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Creates the toolbar controls and wires their handlers. WrapContents is off, so controls
        /// beyond the right edge are clipped instead of moving to a second line.
        /// </summary>
        private void BuildToolbar()
        {
            _toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(10, 10, 10, 8),
                BackColor = FormasyonTema.Toolbar
            };
            _cmbMarket = new ComboBox
            {
                Width = 110,
                Height = 30,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 10F),
                Margin = new Padding(0, 6, 12, 0)
            };

            _cmbMarket.Items.AddRange(TumMarketler);
            // Set before the SelectedIndexChanged handler is attached, so this initial selection
            // does not trigger a reload.
            _cmbMarket.SelectedItem = TumMarketler.Contains(_market, StringComparer.OrdinalIgnoreCase)
                ? _market
                : "IMKBH";

            // Re-selecting the current market is ignored. Otherwise the handler switches the data
            // service to the new market's one and notifies listeners. It clears the shown cards at
            // once, so old-market rows are not visible during the load, and then reloads.
            _cmbMarket.SelectedIndexChanged += async (s, e) =>
            {
                if (_cmbMarket.SelectedItem == null)
                    return;

                string yeniMarket = _cmbMarket.SelectedItem.ToString();
                if (string.Equals(_market, yeniMarket, StringComparison.OrdinalIgnoreCase))
                    return;

                _market = yeniMarket;
                // This must happen before the reload, because SembolVerisiniHazirla reads
                // _veriServisi on the worker task.
                _veriServisi = VeriYonetimProvider.GetOrCreate((dynamic)_sistem, _market);
                MarketChanged?.Invoke(_market);

                _state.TumKartlar = new List<FormasyonKartVeri>();
                ApplyRowsToUi(new List<FormasyonKartVeri>());
                _lblDurum.Text = "Yükleniyor...";

                // The previous symbol list belongs to the old market, so it is replaced by the new
                // market's full list before reloading.
                _lastSembolList = GuvenliSembolListesiAl();
                // Goes through YenidenYukleAsync, so a load that is already running is cancelled
                // and replayed with the new market instead of dropping this request.
                await YenidenYukleAsync();
            };


            _lblParaBirimi = new Label
            {
                AutoSize = true,
                Text = "ParaBirimi:",
                ForeColor = Color.Gainsboro,
                Font = new Font("Segoe UI", 9.5F),
                Margin = new Padding(4, 8, 4, 0)
            };

            _cmbParaBirimi = new ComboBox
            {
                Width = 110,
                Height = 30,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 10F),
                Margin = new Padding(0, 6, 12, 0)
            };

            _cmbParaBirimi.Items.AddRange(TumParaBirimleri);
            _cmbParaBirimi.SelectedItem = _seciliParaBirimi;

            // Uses the same equality guard as the market combo. The card list is not cleared here,
            // so the old cards stay until the reload finishes.
            _cmbParaBirimi.SelectedIndexChanged += async (s, e) =>
            {
                if (_cmbParaBirimi.SelectedItem == null)
                    return;

                string yeniPara = _cmbParaBirimi.SelectedItem.ToString();
                if (string.Equals(_seciliParaBirimi, yeniPara, StringComparison.OrdinalIgnoreCase))
                    return;

                _seciliParaBirimi = yeniPara;
                await YenidenYukleAsync();
            };
           

            _btnYenile = new Button
            {
                Text = "Güncelle",
                Width = 100,
                Height = 26,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(190, 145, 45),
                ForeColor = Color.White,
                Margin = new Padding(0, 6, 10, 0)
            };
            _btnYenile.FlatAppearance.BorderSize = 0;
            // Refreshes with the current symbol list and periods. While a load runs, the button is
            // disabled and RefreshAsync would return early anyway.
            _btnYenile.Click += async (s, e) => await RefreshByCurrentStateAsync();

            _chkOtoGuncelle = new CheckBox
            {
                AutoSize = true,
                Text = "Oto Güncelle(sn)",
                ForeColor = Color.WhiteSmoke,
                Font = new Font("Segoe UI", 9.5F),
                Margin = new Padding(6, 8, 6, 0)
            };

            // The range is 5 to 3600 seconds, so the timer interval stays between 5000 and
            // 3,600,000 ms.
            _numOtoGuncelleSn = new NumericUpDown
            {
                Width = 60,
                Height = 28,
                Minimum = 5,
                Maximum = 3600,
                Value = 30,
                Font = new Font("Segoe UI", 9.5F),
                Margin = new Padding(0, 6, 12, 0)
            };

            // Ticking the box and changing the number both restart the timer, so a new interval
            // counts from the moment of the change.
            _chkOtoGuncelle.CheckedChanged += (s, e) => UpdateOtoGuncelleTimer();
            _numOtoGuncelleSn.ValueChanged += (s, e) => UpdateOtoGuncelleTimer();

            _lblMinSkor = new Label
            {
                AutoSize = true,
                Text = "Min Skor:",
                ForeColor = Color.Gainsboro,
                Font = new Font("Segoe UI", 9.5F),
                Margin = new Padding(4, 8, 4, 0)
            };

            // Values from 0 to 100 feed ApplyFilters, which keeps cards whose IcGucPuani is at or
            // above this value.
            _trkMinSkor = new TrackBar
            {
                Width = 140,
                Height = 30,
                Minimum = 0,
                Maximum = 100,
                TickFrequency = 10,
                SmallChange = 5,
                LargeChange = 10,
                Value = _state.MinSkor,
                AutoSize = false,
                Margin = new Padding(0, 2, 6, 0)
            };
            // Score changes only re-filter the cached TumKartlar; nothing is fetched. The trackbar
            // is disabled during a load.
            _trkMinSkor.Scroll += (s, e) =>
            {
                _state.MinSkor = _trkMinSkor.Value;
                _lblMinSkorDeger.Text = $"{_state.MinSkor}+";

                var rows = ApplyFilters(_state.TumKartlar);
                ApplyRowsToUi(rows);
                _lblDurum.Text = $"{rows.Count} kart";
            };

            _lblMinSkorDeger = new Label
            {
                AutoSize = true,
                Text = $"{_state.MinSkor}+",
                ForeColor = Color.WhiteSmoke,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                Margin = new Padding(0, 8, 12, 0)
            };

            _btnListe = CreateToolbarToggleButton("Liste", 78);
            // View toggles switch which control is visible, then rebind both views from the same
            // filtered rows and show the row count in the status label.
            _btnListe.Click += (s, e) =>
            {
                _state.GorunumModu = FormasyonGorunumModu.Liste;
                GorunumButonlariniGuncelle();
                UpdateVisibleView();

                var rows = ApplyFilters(_state.TumKartlar);
                ApplyRowsToUi(rows);
                _lblDurum.Text = $"{rows.Count} kart";
            };

            _btnHeatMap = CreateToolbarToggleButton("HeatMap", 88);
            _btnHeatMap.Click += (s, e) =>
            {
                _state.GorunumModu = FormasyonGorunumModu.HeatMap;
                GorunumButonlariniGuncelle();
                UpdateVisibleView();

                var rows = ApplyFilters(_state.TumKartlar);
                ApplyRowsToUi(rows);
                _lblDurum.Text = $"{rows.Count} kart";
            };

            _lblDurum = new Label
            {
                AutoSize = true,
                Text = "Hazır",
                ForeColor = Color.Gainsboro,
                Font = new Font("Segoe UI", 9.5F),
                Margin = new Padding(12, 8, 0, 0)
            };

            _toolbar.Controls.Add(_lblBaslik);
            _toolbar.Controls.Add(_cmbMarket);
            _toolbar.Controls.Add(_lblParaBirimi);
            _toolbar.Controls.Add(_cmbParaBirimi);
            _toolbar.Controls.Add(_btnYenile);
            _toolbar.Controls.Add(_chkOtoGuncelle);
            _toolbar.Controls.Add(_numOtoGuncelleSn);
            _toolbar.Controls.Add(_lblMinSkor);
            _toolbar.Controls.Add(_trkMinSkor);
            _toolbar.Controls.Add(_lblMinSkorDeger);
            _toolbar.Controls.Add(_btnListe);
            _toolbar.Controls.Add(_btnHeatMap);
            _toolbar.Controls.Add(_lblDurum);
            // Colours the initially active view button; it must run after both toggle buttons
            // exist.
            GorunumButonlariniGuncelle();
        }

        /// <summary>
        /// Always stops the timer first, then restarts it only when auto-update is ticked. The
        /// manual button is enabled only when auto-update is off and no refresh runs, and
        /// RefreshAsync's finally block calls this method to re-enable it. Example: 30 s gives an
        /// Interval of 30000.
        /// </summary>
        private void UpdateOtoGuncelleTimer()
        {
            if (_otoGuncelleTimer == null) return;
            if (_chkOtoGuncelle == null || _numOtoGuncelleSn == null) return;

            _otoGuncelleTimer.Stop();

            bool acik = _chkOtoGuncelle.Checked;
            _btnYenile.Enabled = !acik && !_refreshInProgress;
            if (!acik) return;

            int sn = (int)_numOtoGuncelleSn.Value;
            if (sn <= 0) return;

            _otoGuncelleTimer.Interval = sn * 1000;
            _otoGuncelleTimer.Start();
        }

        /// <summary>
        /// Shared style for the Liste and HeatMap toggles. GorunumButonlariniGuncelle later
        /// overrides BackColor for the active one.
        /// </summary>
        private Button CreateToolbarToggleButton(string text, int width)
        {
            return new Button
            {
                Text = text,
                Width = width,
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(45, 48, 55),
                ForeColor = Color.WhiteSmoke,
                Margin = new Padding(0, 4, 8, 0),
                FlatAppearance = { BorderSize = 0 }
            };
        }

        /// <summary>
        /// The Liste button turns blue in Liste mode. Any other mode highlights HeatMap instead,
        /// and the unselected button goes grey.
        /// </summary>
        private void GorunumButonlariniGuncelle()
        {
            bool listeAktif = _state.GorunumModu == FormasyonGorunumModu.Liste;
            _btnListe.BackColor = listeAktif ? Color.FromArgb(65, 105, 185) : Color.FromArgb(45, 48, 55);
            _btnHeatMap.BackColor = !listeAktif ? Color.FromArgb(65, 105, 185) : Color.FromArgb(45, 48, 55);
        }

        /// <summary>
        /// Builds three fixed 34 px rows: periods with direction, classic formations, and harmonic
        /// formations. Each button stores its period string or enum value in Tag, which the
        /// ButonlariniGuncelle methods use to find and colour it.
        /// </summary>
        private void BuildFilterArea()
        {
            _filterArea = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = Color.FromArgb(24, 27, 32),
                Padding = new Padding(10, 6, 10, 6)
            };

            _filterArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            _filterArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            _filterArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));

            _ustFiltreBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0),
                BackColor = Color.Transparent
            };

            _formasyonBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0),
                BackColor = Color.Transparent
            };

            _harmonikBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0),
                BackColor = Color.Transparent
            };

            _btnPeriyotTumu = CreateTumPeriyotButton("Tümü");
            _btnPeriyot60 = CreatePeriyotButton("60");
            _btnPeriyot120 = CreatePeriyotButton("120");
            _btnPeriyot240 = CreatePeriyotButton("240");
            _btnPeriyotG = CreatePeriyotButton("G");
            _btnPeriyotH = CreatePeriyotButton("H");
            _btnPeriyotA = CreatePeriyotButton("A");

            // The extra right margin separates the period group from the direction group in the
            // same row.
            _btnPeriyotA.Margin = new Padding(0, 0, 60, 0);

            _btnYonHepsi = CreateYonButton("Tümü", FormasyonYonFiltresi.Hepsi);
            _btnYonBoga = CreateYonButton("Boğa", FormasyonYonFiltresi.Boga);
            _btnYonAyi = CreateYonButton("Ayı", FormasyonYonFiltresi.Ayi);

            _btnFormasyonTumu = CreateTumFormasyonButton("Tümü");
            _btnFormasyonTobo = CreateFormasyonButton("T-OBO", FormasyonTipi.TOBO);
            _btnFormasyonAlternatifTobo = CreateFormasyonButton("Alternatif T-OBO", FormasyonTipi.AlternatifTobo);
            _btnFormasyonQm = CreateFormasyonButton("QM", FormasyonTipi.Qm);
            _btnFormasyonFlama = CreateFormasyonButton("FLAMA", FormasyonTipi.Flama);
            _btnFormasyonSimetrikUcgen = CreateFormasyonButton("SİMETRİK ÜÇGEN", FormasyonTipi.SimetrikUcgen);
            _btnFormasyonFincanKulp = CreateFormasyonButton("FINCAN KULP", FormasyonTipi.FincanKulp);
            _btnFormasyonKama = CreateFormasyonButton("KAMA", FormasyonTipi.Kama);
            _btnFormasyonIkiliTepeDip = CreateFormasyonButton("İKİLİ TEPE-DİP", FormasyonTipi.IkiliTepeDip);

            _btnFormasyonGartley = CreateFormasyonButton("GARTLEY", FormasyonTipi.Gartley);
            _btnFormasyonButterfly = CreateFormasyonButton("BUTTERFLY", FormasyonTipi.Butterfly);
            _btnFormasyonBat = CreateFormasyonButton("BAT", FormasyonTipi.Bat);
            _btnFormasyonCrab = CreateFormasyonButton("CRAB", FormasyonTipi.Crab);
            _btnFormasyonDeepCrab = CreateFormasyonButton("DEEP CRAB", FormasyonTipi.DeepCrab);
            _btnFormasyonShark = CreateFormasyonButton("SHARK", FormasyonTipi.Shark);
            _btnFormasyonCypher = CreateFormasyonButton("CYPHER", FormasyonTipi.Cypher);
            _btnFormasyonAbCd = CreateFormasyonButton("AB=CD", FormasyonTipi.AbCd);

            // These buttons are widened for their longer labels; the rest keep the 100 px from
            // CreateFormasyonButton.
            _btnFormasyonAlternatifTobo.Width = 150;
            _btnFormasyonSimetrikUcgen.Width = 150;
            _btnFormasyonIkiliTepeDip.Width = 150;
            _btnFormasyonDeepCrab.Width = 130;
            _btnFormasyonAbCd.Width = 90;

            _ustFiltreBar.Controls.Add(_btnPeriyotTumu);
            _ustFiltreBar.Controls.Add(_btnPeriyot60);
            _ustFiltreBar.Controls.Add(_btnPeriyot120);
            _ustFiltreBar.Controls.Add(_btnPeriyot240);
            _ustFiltreBar.Controls.Add(_btnPeriyotG);
            _ustFiltreBar.Controls.Add(_btnPeriyotH);
            _ustFiltreBar.Controls.Add(_btnPeriyotA);
            _ustFiltreBar.Controls.Add(_btnYonHepsi);
            _ustFiltreBar.Controls.Add(_btnYonBoga);
            _ustFiltreBar.Controls.Add(_btnYonAyi);

            _formasyonBar.Controls.Add(_btnFormasyonTumu);
            _formasyonBar.Controls.Add(_btnFormasyonTobo);
            _formasyonBar.Controls.Add(_btnFormasyonAlternatifTobo);
            _formasyonBar.Controls.Add(_btnFormasyonQm);
            _formasyonBar.Controls.Add(_btnFormasyonFlama);
            _formasyonBar.Controls.Add(_btnFormasyonSimetrikUcgen);
            _formasyonBar.Controls.Add(_btnFormasyonFincanKulp);
            _formasyonBar.Controls.Add(_btnFormasyonIkiliTepeDip);
            _formasyonBar.Controls.Add(_btnFormasyonKama);

            _harmonikBar.Controls.Add(_btnFormasyonGartley);
            _harmonikBar.Controls.Add(_btnFormasyonButterfly);
            _harmonikBar.Controls.Add(_btnFormasyonBat);
            _harmonikBar.Controls.Add(_btnFormasyonCrab);
            _harmonikBar.Controls.Add(_btnFormasyonDeepCrab);
            _harmonikBar.Controls.Add(_btnFormasyonShark);
            _harmonikBar.Controls.Add(_btnFormasyonCypher);
            _harmonikBar.Controls.Add(_btnFormasyonAbCd);

            _filterArea.Controls.Add(_ustFiltreBar, 0, 0);
            _filterArea.Controls.Add(_formasyonBar, 0, 1);
            _filterArea.Controls.Add(_harmonikBar, 0, 2);

            // Colours every group from the initial _state before the panel is first shown.
            PeriyotButonlariniGuncelle();
            YonButonlariniGuncelle();
            FormasyonButonlariniGuncelle();

        }

        /// <summary>
        /// Clearing the period set means all periods (see GetSeciliPeriyotlar). Periods decide
        /// which data is computed, so this triggers a full refresh rather than a local re-filter.
        /// </summary>
        private Button CreateTumPeriyotButton(string text)
        {
            var btn = CreateFilterButton(text, 110);

            btn.Click += async (s, e) =>
            {
                _state.SeciliPeriyotlar.Clear();
                PeriyotButonlariniGuncelle();
                await RefreshByCurrentStateAsync();
            };

            return btn;
        }

        /// <summary>
        /// Toggles one period in the selection and, like Tümü, triggers a full refresh. If the
        /// click arrives while a load runs, RefreshAsync returns at once, so the selection and
        /// button colours change but the cards are not reloaded until the next refresh.
        /// </summary>
        private Button CreatePeriyotButton(string periyot)
        {
            var btn = CreateFilterButton(periyot, 70);
            btn.Tag = periyot;

            btn.Click += async (s, e) =>
            {
                if (_state.SeciliPeriyotlar.Contains(periyot))
                    _state.SeciliPeriyotlar.Remove(periyot);
                else
                    _state.SeciliPeriyotlar.Add(periyot);

                PeriyotButonlariniGuncelle();
                await RefreshByCurrentStateAsync();
            };

            return btn;
        }

        /// <summary>
        /// Direction is a single choice and is filtered locally over TumKartlar without fetching.
        /// </summary>
        private Button CreateYonButton(string text, FormasyonYonFiltresi yon)
        {
            var btn = CreateFilterButton(text, 110);
            btn.Tag = yon;

            btn.Click += (s, e) =>
            {
                _state.AktifYon = yon;
                YonButonlariniGuncelle();

                var rows = ApplyFilters(_state.TumKartlar);
                ApplyRowsToUi(rows);
                _lblDurum.Text = $"{rows.Count} kart";
            };

            return btn;
        }

        /// <summary>
        /// Clearing the formation set turns off type filtering; only a local re-filter follows.
        /// </summary>
        private Button CreateTumFormasyonButton(string text)
        {
            var btn = CreateFilterButton(text, 110);

            btn.Click += (s, e) =>
            {
                _state.SeciliFormasyonlar.Clear();
                FormasyonButonlariniGuncelle();

                var rows = ApplyFilters(_state.TumKartlar);
                ApplyRowsToUi(rows);
                _lblDurum.Text = $"{rows.Count} kart";
            };

            return btn;
        }

        /// <summary>
        /// Toggles one formation type. Several types can be selected at once, and a card passes if
        /// its Tip matches any of them.
        /// </summary>
        private Button CreateFormasyonButton(string text, FormasyonTipi tip)
        {
            var btn = CreateFilterButton(text, 100);
            btn.Tag = tip;

            btn.Click += (s, e) =>
            {
                if (_state.SeciliFormasyonlar.Contains(tip))
                    _state.SeciliFormasyonlar.Remove(tip);
                else
                    _state.SeciliFormasyonlar.Add(tip);

                FormasyonButonlariniGuncelle();

                var rows = ApplyFilters(_state.TumKartlar);
                ApplyRowsToUi(rows);
                _lblDurum.Text = $"{rows.Count} kart";
            };

            return btn;
        }

        /// <summary>
        /// Common look of every filter button; the Update methods change only BackColor afterwards.
        /// </summary>
        private static Button CreateFilterButton(string text, int width)
        {
            return new Button
            {
                Text = text,
                Width = width,
                Height = 28,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(45, 48, 55),
                ForeColor = Color.WhiteSmoke,
                Margin = new Padding(0, 0, 8, 0),
                FlatAppearance = { BorderSize = 0 }
            };
        }

        /// <summary>
        /// Tümü is highlighted when nothing is selected. The loop touches only buttons whose Tag is
        /// a string, which are the period buttons; direction buttons carry an enum Tag and Tümü has
        /// none.
        /// </summary>
        private void PeriyotButonlariniGuncelle()
        {
            bool tumuAktif = _state.SeciliPeriyotlar.Count == 0;

            _btnPeriyotTumu.BackColor = tumuAktif
                ? Color.FromArgb(65, 105, 185)
                : Color.FromArgb(45, 48, 55);

            foreach (var c in _ustFiltreBar.Controls)
            {
                if (c is Button b && b.Tag is string p)
                {
                    b.BackColor = _state.SeciliPeriyotlar.Contains(p)
                        ? Color.FromArgb(85, 95, 120)
                        : Color.FromArgb(45, 48, 55);
                }
            }
        }

        /// <summary>
        /// Only the active direction is coloured: green for Boga, red for Ayi and blue for Hepsi.
        /// The others stay grey.
        /// </summary>
        private void YonButonlariniGuncelle()
        {
            foreach (var c in _ustFiltreBar.Controls)
            {
                if (c is Button b && b.Tag is FormasyonYonFiltresi yon)
                {
                    if (yon != _state.AktifYon)
                        b.BackColor = Color.FromArgb(45, 48, 55);
                    else if (yon == FormasyonYonFiltresi.Boga)
                        b.BackColor = Color.FromArgb(30, 150, 70);
                    else if (yon == FormasyonYonFiltresi.Ayi)
                        b.BackColor = Color.FromArgb(185, 35, 35);
                    else
                        b.BackColor = Color.FromArgb(65, 105, 185);
                }
            }
        }

        /// <summary>
        /// Formation buttons live in two bars, so both are scanned. A selected type and the Tümü
        /// state share the same blue.
        /// </summary>
        private void FormasyonButonlariniGuncelle()
        {
            bool tumuAktif = _state.SeciliFormasyonlar.Count == 0;
            _btnFormasyonTumu.BackColor = tumuAktif
                ? Color.FromArgb(65, 105, 185)
                : Color.FromArgb(45, 48, 55);

            foreach (var c in _formasyonBar.Controls)
            {
                if (c is Button b && b.Tag is FormasyonTipi tip)
                {
                    b.BackColor = _state.SeciliFormasyonlar.Contains(tip)
                        ? Color.FromArgb(65, 105, 185)
                        : Color.FromArgb(45, 48, 55);
                }
            }

            foreach (var c in _harmonikBar.Controls)
            {
                if (c is Button b && b.Tag is FormasyonTipi tip)
                {
                    b.BackColor = _state.SeciliFormasyonlar.Contains(tip)
                        ? Color.FromArgb(65, 105, 185)
                        : Color.FromArgb(45, 48, 55);
                }
            }
        }

        /// <summary>
        /// Returns the selected periods in TumPeriyotlar order, e.g. selection {G, 60} gives [60,
        /// G]. A value not in TumPeriyotlar is dropped: if YukleAsync stored only 15, the result is
        /// empty and KartlariHazirla then scans every period.
        /// </summary>
        private List<string> GetSeciliPeriyotlar()
        {
            var seciliPeriyotlar = _state.SeciliPeriyotlar ?? new List<string>();

            if (seciliPeriyotlar.Count == 0)
                return TumPeriyotlar.ToList();

            return TumPeriyotlar
                .Where(x => seciliPeriyotlar.Contains(x))
                .ToList();
        }

        /// <summary>
        /// Both views are fill-docked in one host; UpdateVisibleView decides which is shown and on
        /// top.
        /// </summary>
        private void BuildListArea()
        {
            _listHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = FormasyonTema.ArkaPlan,
                Padding = new Padding(12, 8, 12, 10)
            };

            // ItemWidth decides how many columns fit. The actual card width stretches to share the
            // row, but not below 180 px.
            _vlist = new VirtualStackPanel
            {
                Dock = DockStyle.Fill,
                BackColor = FormasyonTema.ArkaPlan,
                ItemWidth = 260,
                ItemHeight = 176,
                Spacing = 10
            };

            // The heat map receives OpenDetayForm directly, so tile clicks open the same detail
            // form as list cards.
            _heatMap = new HeatMapPanel(_toolTip, OpenDetayForm)
            {
                Dock = DockStyle.Fill,
                BackColor = FormasyonTema.ArkaPlan,
                Visible = false
            };

            _listHost.Controls.Add(_heatMap);
            _listHost.Controls.Add(_vlist);

            UpdateVisibleView();
        }

        /// <summary>
        /// Shows exactly one view. The visible one is also brought to the front, because both
        /// occupy the same fill-docked area.
        /// </summary>
        private void UpdateVisibleView()
        {
            if (_vlist == null || _heatMap == null)
                return;

            bool listeAktif = _state.GorunumModu == FormasyonGorunumModu.Liste;

            _vlist.Visible = listeAktif;
            _heatMap.Visible = !listeAktif;

            _vlist.BringToFront();
            if (!listeAktif)
                _heatMap.BringToFront();
        }

        /// <summary>
        /// Public entry point. It stores a cleaned symbol list (blanks removed, duplicates ignoring
        /// case) and replaces the period selection with the given period, or all periods when it is
        /// blank. It then syncs the market combo and refreshes. Symbols are kept as given; unlike
        /// GuvenliSembolListesiAl, no market prefix is added.
        /// </summary>
        public async Task YukleAsync(IEnumerable<string> semboller, string periyot = "G")
        {
            _lastSembolList = semboller?.Where(x => !string.IsNullOrWhiteSpace(x))
                                        .Distinct(StringComparer.OrdinalIgnoreCase)
                                        .ToList() ?? new List<string>();

            _state.SeciliPeriyotlar.Clear();
            if (!string.IsNullOrWhiteSpace(periyot))
                _state.SeciliPeriyotlar.Add(periyot);

            // SelectedItem is set to the entry equal to _market, so the market handler stops at
            // its equality check and no second reload starts.
            if (_cmbMarket != null)
            {
                string secilenMarket = TumMarketler.FirstOrDefault(x =>
                    string.Equals(x, _market, StringComparison.OrdinalIgnoreCase));

                if (!string.IsNullOrWhiteSpace(secilenMarket))
                    _cmbMarket.SelectedItem = secilenMarket;
            }

            PeriyotButonlariniGuncelle();

            await RefreshByCurrentStateAsync();
        }

       

        /// <summary>
        /// Used for market and currency changes. When a load is running it marks a replay and
        /// cancels that load, whose finally block then starts a fresh refresh; otherwise it
        /// refreshes directly.
        /// </summary>
        private async Task YenidenYukleAsync()
        {
            if (_refreshInProgress)
            {
                _yenidenYuklemeBekliyor = true;
                _refreshCts?.Cancel();
                return;
            }
            await RefreshByCurrentStateAsync();
        }

        /// <summary>
        /// Uses the stored symbol list, or the whole market's list when none is stored, together
        /// with the selected periods. The fallback list is not saved into _lastSembolList, so it is
        /// fetched again on every such refresh.
        /// </summary>
        private async Task RefreshByCurrentStateAsync()
        {
            if (_isClosing) return;

            var semboller = (_lastSembolList != null && _lastSembolList.Count > 0)
                ? _lastSembolList
                : GuvenliSembolListesiAl();
            var periyotlar = GetSeciliPeriyotlar();

            await RefreshAsync(semboller, periyotlar);
        }

        /// <summary>
        /// Runs one load: it locks the refresh button and score trackbar, builds cards on a worker
        /// task, sorts them into _state.TumKartlar and shows the filtered result. When called from
        /// a UI event, code after the await resumes on the UI thread, which the control updates
        /// here rely on.
        /// </summary>
        private async Task RefreshAsync(List<string> semboller, List<string> periyotlar)
        {
            if (_isClosing) return;
            if (_refreshInProgress) return;
            _refreshInProgress = true;

            _refreshCts?.Cancel();
            _refreshCts = new CancellationTokenSource();
            var token = _refreshCts.Token;

            // UI: yenile butonu ve min skor trackbar kilitlenir
            _btnYenile.Enabled = false;
            _trkMinSkor.Enabled = false;
            _lblDurum.Text = "Yükleniyor...";

            try
            {
                List<FormasyonKartVeri> rows;

                // The token is also passed to Task.Run, so a cancellation before the task starts
                // surfaces as OperationCanceledException and is caught below.
                rows = await Task.Run(() =>
                {
                    return KartlariHazirla(semboller, periyotlar, token);
                }, token);

                // iptal edilmişse state güncelleme
                if (token.IsCancellationRequested || _isClosing) return;

                // Sort order is highest IcGucPuani first, then smaller OnayaUzaklik, then symbol
                // and period. The heat map lays tiles out in this order, so the strongest cards
                // get the first split.
                _state.TumKartlar = rows
                    .OrderByDescending(x => x.IcGucPuani)
                    .ThenBy(x => x.OnayaUzaklik)
                    .ThenBy(x => x.Sembol)
                    .ThenBy(x => x.Periyot)
                    .ToList();

                var filtered = ApplyFilters(_state.TumKartlar);
                ApplyRowsToUi(filtered);
                _lblDurum.Text = $"{filtered.Count} kart";
            }
            catch (OperationCanceledException)
            {
                // normal akış
            }
            catch (Exception ex)
            {
                // Other errors show only in the status label. The previous cards stay, because
                // TumKartlar is assigned only on success.
                _lblDurum.Text = "Hata: " + ex.Message;
            }
            finally
            {
                // The trackbar is re-enabled only for a run that was not cancelled. Cancellation
                // comes either from YenidenYukleAsync, whose replay re-enables it in its own
                // finally, or from Dispose.
                if (!token.IsCancellationRequested)
                    _trkMinSkor.Enabled = true;

                // Cleared before UpdateOtoGuncelleTimer, so the manual button can be enabled
                // again, and before the replay, so that RefreshAsync does not return early.
                _refreshInProgress = false;
                UpdateOtoGuncelleTimer();

                if (_yenidenYuklemeBekliyor && !_isClosing)
                {
                    _yenidenYuklemeBekliyor = false;
                    await RefreshByCurrentStateAsync();
                }
            }
        }

        /// <summary>
        /// Applies minimum score, then direction, then formation types, keeping row order; a null
        /// source gives an empty list. Direction compares Yonu with BOĞA or AYI ignoring case, and
        /// Hepsi keeps all rows. Example: with MinSkor 60, Boga and no types, a BOĞA card scoring
        /// 72 passes and one scoring 55 does not.
        /// </summary>
        private List<FormasyonKartVeri> ApplyFilters(List<FormasyonKartVeri> source)
        {
            var rows = source ?? new List<FormasyonKartVeri>();

            rows = rows.Where(x => x.IcGucPuani >= _state.MinSkor).ToList();

            if (_state.AktifYon == FormasyonYonFiltresi.Boga)
                rows = rows.Where(x => string.Equals(x.Yonu, "BOĞA", StringComparison.OrdinalIgnoreCase)).ToList();
            else if (_state.AktifYon == FormasyonYonFiltresi.Ayi)
                rows = rows.Where(x => string.Equals(x.Yonu, "AYI", StringComparison.OrdinalIgnoreCase)).ToList();

            if (_state.SeciliFormasyonlar.Count > 0)
                rows = rows.Where(x => _state.SeciliFormasyonlar.Contains(x.Tip)).ToList();

            return rows;
        }

        /// <summary>
        /// Replaces _rowsModel, rebinds the virtual list with its count and updates the heat map.
        /// The create callback ignores its index because VirtualStackPanel pools cards and rebinds
        /// them by index. The bind callback sets the data and the open action on every reuse.
        /// </summary>
        private void ApplyRowsToUi(List<FormasyonKartVeri> rows)
        {
            _rowsModel = rows ?? new List<FormasyonKartVeri>();

            _vlist.SetAdapter(
                _rowsModel.Count,
                idx => new FormasyonRowCard(),

                (i, control) =>
                {
                    var card = (FormasyonRowCard)control;
                    card.SetData(_rowsModel[i]);
                    card.SetOpenAction(OpenDetayForm);
                });

            _heatMap.SetItems(_rowsModel);
        }

        /// <summary>
        /// Fetches all symbols of _market from GrafikServisi, adds the market prefix where missing,
        /// and drops blanks and case-insensitive duplicates. Any exception gives an empty list,
        /// which makes KartlariHazirla return no cards.
        /// </summary>
        private List<string> GuvenliSembolListesiAl()
        {
            try
            {
                var semboller = GrafikServisi.GetAllHisseSembolleri(_market, "") ?? Array.Empty<string>();
                return semboller
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Contains("'") ? x : _market + "'" + x)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Runs on a worker task. It iterates every period and, within each, every symbol, so 2
        /// periods and 50 symbols mean 100 evaluations. Cancellation breaks both loops and returns
        /// the partial list, which RefreshAsync then discards. A symbol yields a card only when it
        /// has values and FormasyonKuralMotoru reports it Uygun.
        /// </summary>
        private List<FormasyonKartVeri> KartlariHazirla(
    List<string> semboller,
    List<string> periyotlar,
    CancellationToken token)
        {
            var liste = new List<FormasyonKartVeri>();

            if (semboller == null || semboller.Count == 0)
                return liste;

            foreach (var periyot in (periyotlar == null || periyotlar.Count == 0)
                ? TumPeriyotlar.ToList()
                : periyotlar)
            {
                if (token.IsCancellationRequested) break;

                foreach (var sembol in semboller)
                {
                    if (token.IsCancellationRequested) break;

                    try
                    {
                        var ham = SembolVerisiniHazirla(sembol, periyot);
                        // An empty or missing series is skipped without evaluation.
                        if (ham?.Degerler == null || ham.Degerler.Count == 0)
                            continue;

                        var sonuc = FormasyonKuralMotoru.Degerlendir(ham.Degerler);
                        if (sonuc == null || !sonuc.Uygun)
                            continue;

                        var veri = FormasyonKartFactory.Olustur(sembol, periyot, ham.Degerler, sonuc);
                        liste.Add(veri);
                    }
                    catch
                    {
                        // Tek sembolün tüm paneli çökertmesini engelle:
                        // hata olursa sadece o sembol atlanır.
                    }
                }
            }

            return liste;
        }
        
        /// <summary>
        /// Gets indicator values for one symbol and period. The _veriServisi cache is keyed only by
        /// symbol and period, so it is read and written only for plain symbols without currency
        /// conversion; converted and coin series are always computed. The result is never null, and
        /// Degerler is at least an empty list.
        /// </summary>
        private FormasyonHamVeri SembolVerisiniHazirla(string sembol, string periyot)
        {
            var oran = GetOranAyari();
            bool degisimgosterilsin = oran.degisim;
            string oransembol = oran.sembol;

            // A coin symbol starts with CRP' and ends with _BNC or _FBNC, ignoring case, e.g.
            // CRP'ABC_BNC.
            bool coin = !string.IsNullOrWhiteSpace(sembol) &&
                        sembol.StartsWith("CRP'", StringComparison.OrdinalIgnoreCase) &&
                        (sembol.EndsWith("_BNC", StringComparison.OrdinalIgnoreCase) ||
                         sembol.EndsWith("_FBNC", StringComparison.OrdinalIgnoreCase));

            // Oran dönüşümü aktif veya coin ise cache'den DEĞİL, direkt hesapla
            List<SistemSonDeger> degerler = null;
            if (!degisimgosterilsin && !coin)
            {
                // Normal sembol - cache kullanabiliriz
                degerler = _veriServisi?.Getir(sembol, periyot, "FormasyonPanel");
            }

            // A cache miss or an empty cached list falls through to a direct computation with only
            // the formation and trend flags turned on.
            if (degerler == null || degerler.Count == 0)
            {
                // Cache'te yoksa veya oran aktif/coin ise direkt hesapla
                degerler = IndikatorDataServis.HesaplaDegerler(
                    Sistem: (dynamic)_sistem,
                    sembol: sembol,
                    periyot: periyot,
                    servis: _grafikServisi,
                    barOffset: 0,
                    oranlitara: degisimgosterilsin,
                    oransembol: oransembol,
                    boolfiyat: false,
                    booltrendyon: false,
                    boolformasyon: true,
                    boolftrend: true,
                    boolpivot1453: false,
                    boolbasic: false);

                // Hesaplanmış değerleri cache'e kaydet (sadece normal sembol ise)
                if (!degisimgosterilsin && !coin && degerler != null && degerler.Count > 0)
                {
                    // Stored under the same symbol and period that Getir uses, so the next refresh
                    // for this pair reads it from the cache.
                    _veriServisi?.Setir(sembol, periyot, degerler);
                }
            }

            return new FormasyonHamVeri
            {
                Sembol = sembol,
                Periyot = periyot,
                Degerler = degerler ?? new List<SistemSonDeger>()
            };
        }

        /// <summary>
        /// Sets the closing flag first, so any tick or refresh continuation that runs afterwards
        /// stops. It then stops and releases the timer and cancels the running load. Exceptions
        /// from Cancel are ignored, so disposal always completes.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _isClosing = true;

                if (_otoGuncelleTimer != null)
                {
                    _otoGuncelleTimer.Stop();
                    _otoGuncelleTimer.Dispose();
                    _otoGuncelleTimer = null;
                }

                if (_refreshCts != null)
                {
                    try
                    {
                        _refreshCts.Cancel();
                    }
                    catch
                    {
                    }
                    _refreshCts.Dispose();
                    _refreshCts = null;
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Treemap-style view in which each item's area is proportional to its weight. Tiles are
        /// pooled and laid out again on every resize.
        /// </summary>
        private sealed class HeatMapPanel : Panel
        {
            private readonly ToolTip _toolTip;
            private readonly Action<FormasyonKartVeri> _openDetay;
            private List<FormasyonKartVeri> _items = new List<FormasyonKartVeri>();
            private readonly List<HeatMapTile> _tiles = new List<HeatMapTile>();

            public HeatMapPanel(ToolTip toolTip, Action<FormasyonKartVeri> openDetay)
            {
                _toolTip = toolTip;
                _openDetay = openDetay;
                DoubleBuffered = true;
                Resize += (s, e) => Relayout();
            }

            /// <summary>
            /// The tile pool only grows and extra tiles are hidden; tile i always shows item i.
            /// </summary>
            public void SetItems(List<FormasyonKartVeri> items)
            {
                _items = items ?? new List<FormasyonKartVeri>();

                while (_tiles.Count < _items.Count)
                {
                    var tile = new HeatMapTile(_toolTip, _openDetay);
                    Controls.Add(tile);
                    _tiles.Add(tile);
                }

                for (int i = 0; i < _tiles.Count; i++)
                    _tiles[i].Visible = i < _items.Count;

                Relayout();
            }

            /// <summary>
            /// Skipped while the panel has no area; layout then happens on the next Resize. A 6 px
            /// margin is left on each side.
            /// </summary>
            private void Relayout()
            {
                if (ClientSize.Width <= 0 || ClientSize.Height <= 0)
                    return;

                if (_items == null || _items.Count == 0)
                {
                    foreach (var tile in _tiles)
                        tile.Visible = false;
                    return;
                }

                var bounds = new RectangleF(6f, 6f, Math.Max(0, ClientSize.Width - 12), Math.Max(0, ClientSize.Height - 12));
                LayoutRange(0, _items.Count - 1, bounds);
            }

            /// <summary>
            /// Recursive binary split. It adds weights until half the total is reached, gives those
            /// items a share of rect proportional to their weight, and recurses on both parts,
            /// cutting across the longer side. Example: weights 50, 30 and 20 in 400×200 reach half
            /// at item 0, which gets the left 200×200. Items 1 and 2 (total 50) split the right
            /// 200×200 at 30/50, into widths 120 and 80.
            /// </summary>
            private void LayoutRange(int start, int end, RectangleF rect)
            {
                if (start > end || rect.Width <= 0 || rect.Height <= 0)
                    return;

                if (start == end)
                {
                    PlaceTile(start, rect);
                    return;
                }

                float total = SumWeights(start, end);
                if (total <= 0f)
                {
                    for (int i = start; i <= end; i++)
                        PlaceTile(i, rect);
                    return;
                }

                float half = total / 2f;
                float running = 0f;
                int split = start;
                for (int i = start; i <= end; i++)
                {
                    running += GetWeight(_items[i]);
                    split = i;
                    if (running >= half)
                        break;
                }

                // When half is reached only at the last item, as with weights 10 and 90 in a
                // two-item range, the first item is placed in rect and the rest of the range is
                // laid out again inside the same rect.
                if (split >= end)
                {
                    PlaceTile(start, rect);
                    LayoutRange(start + 1, end, rect);
                    return;
                }

                float ratio = running / total;
                if (rect.Width >= rect.Height)
                {
                    float firstWidth = rect.Width * ratio;
                    var firstRect = new RectangleF(rect.X, rect.Y, firstWidth, rect.Height);
                    var secondRect = new RectangleF(rect.X + firstWidth, rect.Y, rect.Width - firstWidth, rect.Height);
                    LayoutRange(start, split, firstRect);
                    LayoutRange(split + 1, end, secondRect);
                }
                else
                {
                    float firstHeight = rect.Height * ratio;
                    var firstRect = new RectangleF(rect.X, rect.Y, rect.Width, firstHeight);
                    var secondRect = new RectangleF(rect.X, rect.Y + firstHeight, rect.Width, rect.Height - firstHeight);
                    LayoutRange(start, split, firstRect);
                    LayoutRange(split + 1, end, secondRect);
                }
            }

            private float SumWeights(int start, int end)
            {
                float sum = 0f;
                for (int i = start; i <= end; i++)
                    sum += GetWeight(_items[i]);
                return sum;
            }

            /// <summary>
            /// Null items weigh 1. Other items weigh their score, but never less than 10: score 4
            /// gives 10 and score 75 gives 75.
            /// </summary>
            private static float GetWeight(FormasyonKartVeri veri)
            {
                if (veri == null)
                    return 1f;

                // Skor 0/negatif olsa bile tile görünür kalsın.
                return Math.Max(10f, veri.IcGucPuani);
            }

            /// <summary>
            /// Rounds the rectangle and insets it 4 px per side to make gaps between tiles; a
            /// result under 20 px in either direction hides the tile. Example: a 26×60 share
            /// becomes 18×52 and is hidden. Bounds are set before SetData because the tile picks
            /// fonts and labels from its current size.
            /// </summary>
            private void PlaceTile(int index, RectangleF rect)
            {
                if (index < 0 || index >= _items.Count || index >= _tiles.Count)
                    return;

                var bounds = Rectangle.Round(rect);
                bounds.Inflate(-4, -4);

                if (bounds.Width < 20 || bounds.Height < 20)
                {
                    _tiles[index].Visible = false;
                    return;
                }

                var tile = _tiles[index];
                tile.SetBounds(bounds.X, bounds.Y, bounds.Width, bounds.Height);
                tile.SetData(_items[index]);
                tile.Visible = true;
            }
        }

        /// <summary>
        /// One heat-map cell, coloured by FormasyonTema.DurumRengi, with text sized to the tile and
        /// a tooltip carrying full details for tiles too small to show them.
        /// </summary>
        private sealed class HeatMapTile : Panel
        {
            private readonly ToolTip _toolTip;
            private readonly Action<FormasyonKartVeri> _openDetay;
            private readonly Label _lblSembol;
            private readonly Label _lblSkor;
            private readonly Label _lblFormasyon;
            private readonly Label _lblDetay1;
            private readonly Label _lblDetay2;
            private readonly Label _lblDetay3;
            private Color _baseColor = Color.FromArgb(70, 70, 70);
            private FormasyonKartVeri _veri;

            public HeatMapTile(ToolTip toolTip, Action<FormasyonKartVeri> openDetay)
            {
                _toolTip = toolTip;
                _openDetay = openDetay;
                DoubleBuffered = true;
                Margin = Padding.Empty;
                Padding = Padding.Empty;
                Cursor = Cursors.Hand;

                _lblSembol = new Label
                {
                    AutoEllipsis = true,
                    BackColor = Color.Transparent,
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 18F, FontStyle.Bold),
                    TextAlign = ContentAlignment.TopLeft,
                    UseCompatibleTextRendering = true
                };

                _lblSkor = new Label
                {
                    AutoEllipsis = true,
                    BackColor = Color.Transparent,
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleRight
                };

                _lblFormasyon = new Label
                {
                    AutoEllipsis = true,
                    BackColor = Color.Transparent,
                    ForeColor = Color.WhiteSmoke,
                    Font = new Font("Segoe UI", 10F),
                    TextAlign = ContentAlignment.TopLeft
                };

                _lblDetay1 = new Label
                {
                    AutoEllipsis = true,
                    BackColor = Color.Transparent,
                    ForeColor = Color.Gainsboro,
                    Font = new Font("Segoe UI", 9F),
                    TextAlign = ContentAlignment.TopLeft
                };

                _lblDetay2 = new Label
                {
                    AutoEllipsis = true,
                    BackColor = Color.Transparent,
                    ForeColor = Color.Gainsboro,
                    Font = new Font("Segoe UI", 9F),
                    TextAlign = ContentAlignment.TopLeft
                };

                _lblDetay3 = new Label
                {
                    AutoEllipsis = true,
                    BackColor = Color.Transparent,
                    ForeColor = Color.Gainsboro,
                    Font = new Font("Segoe UI", 9F),
                    TextAlign = ContentAlignment.TopLeft
                };

                // The labels are added in reverse, so the symbol label ends up first in the
                // z-order; LayoutLabels reasserts this order on every layout.
                Controls.Add(_lblDetay3);
                Controls.Add(_lblDetay2);
                Controls.Add(_lblDetay1);
                Controls.Add(_lblFormasyon);
                Controls.Add(_lblSkor);
                Controls.Add(_lblSembol);

                Resize += (s, e) => LayoutLabels();
                MouseEnter += (s, e) => UpdateToolTip();
                Click += (s, e) => OpenDetay();

                // Child labels raise their own mouse events, so each one forwards hover and click
                // to the tile. Without this, only the tile's uncovered edges would react.
                foreach (Control c in Controls)
                {
                    c.MouseEnter += (s, e) => UpdateToolTip();
                    c.Click += (s, e) => OpenDetay();
                    c.Cursor = Cursors.Hand;
                }
            }

            private void OpenDetay()
            {
                _openDetay?.Invoke(_veri);
            }

            /// <summary>
            /// Chooses content by the tile's current size. For a 200×110 tile: it is not micro or
            /// compact, it is medium because its width is under 250, and it is too small for full
            /// details. The symbol then uses 13 pt and only the first detail line is shown. Null
            /// data blanks every label.
            /// </summary>
            public void SetData(FormasyonKartVeri veri)
            {
                _veri = veri;
                _baseColor = FormasyonTema.DurumRengi(veri);

                if (veri == null)
                {
                    _lblSembol.Text = "";
                    _lblSkor.Text = "";
                    _lblFormasyon.Text = "";
                    _lblDetay1.Text = "";
                    _lblDetay2.Text = "";
                    _lblDetay3.Text = "";
                    _lblDetay1.Visible = false;
                    _lblDetay2.Visible = false;
                    _lblDetay3.Visible = false;
                    return;
                }

                // The size classes overlap: a micro tile is also compact and medium, so the
                // ternaries test the smallest class first.
                bool microTile = Width < 85 || Height < 50;
                bool compactTile = Width < 180 || Height < 100;
                bool mediumTile = Width < 250 || Height < 150;
                bool showDetails = Width >= 220 && Height >= 120;

                _lblSembol.Text = string.IsNullOrWhiteSpace(veri.Periyot)
                    ? veri.Sembol
                    : $"{veri.Sembol} ({veri.Periyot})";
                _lblSkor.Text = veri.IcGucPuani.ToString();
                _lblFormasyon.Text = microTile
                    ? ""
                    : (compactTile ? veri.FormasyonAdi : $"{veri.Yonu} {veri.FormasyonAdi}");
                _lblFormasyon.Visible = !microTile;

                _lblDetay1.Text = veri.Aciklama1;
                _lblDetay2.Text = veri.Aciklama2;
                _lblDetay3.Text = veri.Aciklama3;
                _lblDetay1.Visible = showDetails || mediumTile;
                _lblDetay2.Visible = showDetails;
                _lblDetay3.Visible = showDetails;

                _lblSembol.Font = microTile
                    ? new Font("Segoe UI", 7.5F, FontStyle.Bold)
                    : (compactTile
                        ? new Font("Segoe UI", 10F, FontStyle.Bold)
                        : (mediumTile
                            ? new Font("Segoe UI", 13F, FontStyle.Bold)
                            : new Font("Segoe UI", 18F, FontStyle.Bold)));
                _lblSkor.Font = microTile
                    ? new Font("Segoe UI", 7F, FontStyle.Bold)
                    : (compactTile
                        ? new Font("Segoe UI", 9.5F, FontStyle.Bold)
                        : (mediumTile
                            ? new Font("Segoe UI", 12F, FontStyle.Bold)
                            : new Font("Segoe UI", 15F, FontStyle.Bold)));
                _lblFormasyon.Font = microTile
                    ? new Font("Segoe UI", 7F)
                    : (compactTile ? new Font("Segoe UI", 8.5F) : new Font("Segoe UI", 10F));
                _lblDetay1.Font = showDetails ? new Font("Segoe UI", 9.5F) : new Font("Segoe UI", 9F);
                _lblDetay2.Font = showDetails ? new Font("Segoe UI", 9.5F) : new Font("Segoe UI", 9F);
                _lblDetay3.Font = showDetails ? new Font("Segoe UI", 9.5F) : new Font("Segoe UI", 9F);
                LayoutLabels();
                UpdateToolTip();
                Invalidate();
            }

            /// <summary>
            /// Places the labels by size: padding is 16, 10 or 6 px, and the score box is 72, 58 or
            /// 40 px wide and 36, 28 or 20 px tall. For 200×110: pad 10, score box 58×28, formation
            /// line at y 40 and first detail at y 68, 18 px high. Unused labels get zero bounds
            /// here, while visibility is set in SetData.
            /// </summary>
            private void LayoutLabels()
            {
                int pad = Width >= 240 && Height >= 150
                    ? 16
                    : (Width >= 140 ? 10 : 6);
                int ratioWidth = Width >= 260
                    ? 72
                    : (Width >= 180 ? 58 : 40);
                int ratioHeight = Height >= 160
                    ? 36
                    : (Height >= 100 ? 28 : 20);
                bool fullTile = Width >= 220 && Height >= 120;
                bool mediumTile = Width >= 140 && Height >= 90;
                bool microTile = Width < 85 || Height < 50;

                _lblSembol.SetBounds(pad, pad, Math.Max(0, Width - ratioWidth - pad * 2 - 6), ratioHeight);
                _lblSkor.SetBounds(Math.Max(0, Width - ratioWidth - pad), pad, ratioWidth, ratioHeight);

                int y = pad + ratioHeight + 2;
                _lblFormasyon.SetBounds(pad, y, Math.Max(0, Width - pad * 2), Height >= 80 ? 22 : 16);

                y += Height >= 80 ? 28 : 18;
                if (fullTile)
                {
                    // Full tiles push the detail lines down as the tile grows, by a tenth of the
                    // height above 150 px and at least 4 px; a height of 250 adds 10.
                    y += Math.Max(4, (Height - 150) / 10);
                    _lblDetay1.SetBounds(pad, y, Math.Max(0, Width - pad * 2), 22);

                    y += 24;
                    _lblDetay2.SetBounds(pad, y, Math.Max(0, Width - pad * 2), 22);

                    y += 24;
                    _lblDetay3.SetBounds(pad, y, Math.Max(0, Width - pad * 2), 22);
                }
                else if (mediumTile)
                {
                    _lblDetay1.SetBounds(pad, y, Math.Max(0, Width - pad * 2), 18);
                    _lblDetay2.SetBounds(0, 0, 0, 0);
                    _lblDetay3.SetBounds(0, 0, 0, 0);
                }
                else
                {
                    _lblDetay1.SetBounds(0, 0, 0, 0);
                    _lblDetay2.SetBounds(0, 0, 0, 0);
                    _lblDetay3.SetBounds(0, 0, 0, 0);
                }
                // Micro tiles collapse everything except symbol and score, overriding the branches
                // above.
                if (microTile)
                {
                    _lblFormasyon.SetBounds(0, 0, 0, 0);
                    _lblDetay1.SetBounds(0, 0, 0, 0);
                    _lblDetay2.SetBounds(0, 0, 0, 0);
                    _lblDetay3.SetBounds(0, 0, 0, 0);
                }
                // Detail labels go to the back and header labels to the front, so where bounds
                // overlap the headers draw over the details.
                _lblDetay3.SendToBack();
                _lblDetay2.SendToBack();
                _lblDetay1.SendToBack();

                _lblFormasyon.BringToFront();
                _lblSkor.BringToFront();
                _lblSembol.BringToFront();
            }

            /// <summary>
            /// Sets the same text on the tile and on every child, because a ToolTip is bound per
            /// control and the cursor is usually over a label. Nothing is set for null data.
            /// </summary>
            private void UpdateToolTip()
            {
                if (_veri == null) return;

                var text =
                    $"{_veri.Sembol} ({_veri.Periyot})\n" +
                    $"Skor: {_veri.IcGucPuani}\n" +
                    $"Yön: {_veri.Yonu}\n" +
                    $"Formasyon: {_veri.FormasyonAdi}\n" +
                    $"{_veri.Aciklama1}\n" +
                    $"{_veri.Aciklama2}\n" +
                    $"{_veri.Aciklama3}";

                _toolTip.SetToolTip(this, text);
                foreach (Control c in Controls)
                    _toolTip.SetToolTip(c, text);
            }

            /// <summary>
            /// Paints a translucent fill (alpha 105) and a stronger 2 px border (alpha 210) in the
            /// status colour.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);

                using (var fill = new SolidBrush(Color.FromArgb(105, _baseColor.R, _baseColor.G, _baseColor.B)))
                    e.Graphics.FillRectangle(fill, ClientRectangle);

                using (var border = new Pen(Color.FromArgb(210, _baseColor.R, _baseColor.G, _baseColor.B), 2f))
                    e.Graphics.DrawRectangle(border, 1, 1, Width - 3, Height - 3);
            }
        }
        /// <summary>
        /// Virtualized card grid. Only enough cards for the visible rows plus two are created, and
        /// they are rebound to new indices on scroll or resize, while AutoScrollMinSize supplies
        /// the full scroll height.
        /// </summary>
        private sealed class VirtualStackPanel : Panel
        {
            private readonly List<Control> _realized = new List<Control>();
            private Func<int, Control> _getOrCreate;
            private Action<int, Control> _bind;

            private int _count;
            private int _lastW = -1;
            private bool _layouting;

            public int ItemWidth { get; set; } = 260;
            public int ItemHeight { get; set; } = 176;
            public int Spacing { get; set; } = 10;

            /// <summary>
            /// Replaces the item count and callbacks, then recomputes the scroll height and
            /// rebinds; negative counts become 0. Existing pooled cards are reused, so the bind
            /// callback must accept any control the create callback returns.
            /// </summary>
            public void SetAdapter(int count, Func<int, Control> getOrCreate, Action<int, Control> bind)
            {
                _count = Math.Max(0, count);
                _getOrCreate = getOrCreate;
                _bind = bind;

                AutoScroll = true;
                UpdateScrollSize();
                Realize();
            }

            /// <summary>
            /// Only a width change recomputes, since columns depend on width; a height-only change
            /// returns here.
            /// </summary>
            protected override void OnSizeChanged(EventArgs e)
            {
                base.OnSizeChanged(e);
                int w = ClientSize.Width;
                if (w == _lastW) return;
                _lastW = w;
                UpdateScrollSize();
                Realize();
            }

            /// <summary>
            /// Each scroll step rebinds the pooled cards to the newly visible rows.
            /// </summary>
            protected override void OnScroll(ScrollEventArgs se)
            {
                base.OnScroll(se);
                Realize();
            }

            /// <summary>
            /// The column count is how many ItemWidth plus Spacing slots fit, and rows round up.
            /// Example: width 830 with 260 and 10 gives 840/270 = 3 columns, and 10 items then give
            /// 4 rows and a height of 4×186+10 = 754.
            /// </summary>
            private void UpdateScrollSize()
            {
                int cols = Math.Max(1, (ClientSize.Width + Spacing) / (ItemWidth + Spacing));
                int rows = (_count + cols - 1) / cols;

                int totalH = rows <= 0 ? 0 : (rows * (ItemHeight + Spacing) + Spacing);
                AutoScrollMinSize = new Size(0, totalH);
            }

            /// <summary>
            /// Maps pooled card k to row firstRow + k / cols and column k % cols, binds it to item
            /// row*cols+col, and positions it offset by AutoScrollPosition. Cards past the item
            /// count are hidden. The _layouting flag prevents re-entry while cards are being
            /// repositioned.
            /// </summary>
            private void Realize()
            {
                if (_layouting) return;
                if (_getOrCreate == null || _bind == null) return;
                _layouting = true;

                SuspendLayout();
                try
                {
                    int viewW = Math.Max(1, ClientSize.Width);
                    int cols = Math.Max(1, (viewW + Spacing) / (ItemWidth + Spacing));
                    int itemW = viewW - ((cols + 1) * Spacing);
                    // Card width stretches so the columns share the row after spacing, but never
                    // drops below 180: 830 px with 3 columns gives (830-40)/3 = 263.
                    itemW = cols <= 0 ? ItemWidth : Math.Max(180, itemW / cols);

                    int rows = (_count + cols - 1) / cols;
                    int rowH = ItemHeight + Spacing;

                    int scrollY = -AutoScrollPosition.Y;
                    int viewTop = scrollY;
                    int viewBottom = scrollY + ClientSize.Height;

                    // The range covers the visible rows plus two below. Example: scrolled 400 px
                    // in a 500 px view with row height 186, firstRow is 390/186 = 2 and lastRow is
                    // min(rows-1, 900/186+2) = 6.
                    int firstRow = Math.Max(0, (viewTop - Spacing) / rowH);
                    int lastRow = Math.Min(rows - 1, viewBottom / rowH + 2);

                    // The pool grows to this size but never shrinks. With no items, lastRow is -1
                    // and needed is 0, so every pooled card is hidden.
                    int needed = (lastRow - firstRow + 1) * cols;
                    while (_realized.Count < needed)
                    {
                        // Index -1 is passed because the card is bound later in the loop below.
                        var c = _getOrCreate(-1);
                        c.Visible = false;
                        Controls.Add(c);
                        _realized.Add(c);
                    }

                    for (int k = 0; k < _realized.Count; k++)
                    {
                        int r = k / cols;
                        int col = k % cols;

                        int row = firstRow + r;
                        int i = row * cols + col;

                        var card = _realized[k];
                        if (i < 0 || i >= _count)
                        {
                            card.Visible = false;
                            continue;
                        }

                        _bind(i, card);

                        int x = Spacing + col * (itemW + Spacing) + AutoScrollPosition.X;
                        int y = Spacing + row * rowH + AutoScrollPosition.Y;

                        card.SetBounds(x, y, itemW, ItemHeight);
                        card.Visible = true;
                    }
                }
                finally
                {
                    ResumeLayout(true);
                    _layouting = false;
                }
            }
        }

        /// <summary>
        /// List card with a header holding symbol and score, then a formation line and three detail
        /// lines, tinted by FormasyonTema.DurumRengi and drawn with a layered border.
        /// </summary>
        private sealed class FormasyonRowCard : Panel
        {
            private readonly Panel _top;
            private readonly Label _lblSembol;
            private readonly Label _lblDurum;
            private readonly Label _lblFormasyon;
            private readonly Label _lbl1, _lbl2, _lbl3;
            private FormasyonKartVeri _veri;
            private Color _borderColor = Color.FromArgb(120, 90, 90, 90);
            private Action<FormasyonKartVeri> _openDetay;

            public FormasyonRowCard()
            {
                Height = 176;
                BackColor = Color.FromArgb(28, 30, 34);
                Padding = new Padding(10);
                BorderStyle = BorderStyle.None;

                Cursor = Cursors.Hand;

                _top = new Panel
                {
                    Dock = DockStyle.Top,
                    Height = 34,
                    BackColor = Color.Transparent
                };

                _lblSembol = new Label
                {
                    Dock = DockStyle.Fill,
                    ForeColor = FormasyonTema.KartYazi,
                    Font = new Font("Segoe UI", 18F, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleLeft
                };

                _lblDurum = new Label
                {
                    Dock = DockStyle.Right,
                    Width = 72,
                    TextAlign = ContentAlignment.MiddleCenter,
                    ForeColor = Color.White,
                    BackColor = Color.FromArgb(90, 0, 0, 0),
                    Font = new Font("Segoe UI", 10F, FontStyle.Bold)
                };

                _lblFormasyon = new Label
                {
                    Dock = DockStyle.Top,
                    Height = 28,
                    ForeColor = Color.WhiteSmoke,
                    Font = new Font("Segoe UI", 12F),
                    TextAlign = ContentAlignment.MiddleLeft
                };

                _lbl1 = new Label { Dock = DockStyle.Top, Height = 24, ForeColor = FormasyonTema.KartAltYazi, Font = new Font("Segoe UI", 10F), TextAlign = ContentAlignment.MiddleLeft };
                _lbl2 = new Label { Dock = DockStyle.Top, Height = 24, ForeColor = FormasyonTema.KartAltYazi, Font = new Font("Segoe UI", 10F), TextAlign = ContentAlignment.MiddleLeft };
                _lbl3 = new Label { Dock = DockStyle.Top, Height = 24, ForeColor = FormasyonTema.KartAltYazi, Font = new Font("Segoe UI", 10F), TextAlign = ContentAlignment.MiddleLeft };

                // WinForms docks later-added controls first, so the score label takes the right
                // edge and the symbol fills the rest.
                _top.Controls.Add(_lblSembol);
                _top.Controls.Add(_lblDurum);

                // Added bottom-up, so Top docking stacks the header, the formation line and then
                // the three detail lines from the top down.
                Controls.Add(_lbl3);
                Controls.Add(_lbl2);
                Controls.Add(_lbl1);
                Controls.Add(_lblFormasyon);
                Controls.Add(_top);

                // Click handlers are attached to the card, its direct children and the header's
                // children, because a click on a label does not reach the panel.
                Click += (s, e) => OpenDetay();

                foreach (Control c in Controls)
                {
                    c.Click += (s, e) => OpenDetay();
                    c.Cursor = Cursors.Hand;
                }

                foreach (Control c in _top.Controls)
                {
                    c.Click += (s, e) => OpenDetay();
                    c.Cursor = Cursors.Hand;
                }
            }

            /// <summary>
            /// Set on every bind because pooled cards are reused; OpenDetay passes whatever data is
            /// currently bound.
            /// </summary>
            public void SetOpenAction(Action<FormasyonKartVeri> openDetay)
            {
                _openDetay = openDetay;
            }

            private void OpenDetay()
            {
                _openDetay?.Invoke(_veri);
            }

            /// <summary>
            /// Null resets the neutral background and border. Otherwise the background is the
            /// status colour at alpha 75 and the border the same colour at alpha 230, and the
            /// formation line shows the direction followed by the formation name.
            /// </summary>
            public void SetData(FormasyonKartVeri veri)
            {
                _veri = veri;

                if (veri == null)
                {
                    BackColor = Color.FromArgb(28, 30, 34);
                    _borderColor = Color.FromArgb(120, 90, 90, 90);
                    _lblSembol.Text = "";
                    _lblDurum.Text = "";
                    _lblFormasyon.Text = "";
                    _lbl1.Text = "";
                    _lbl2.Text = "";
                    _lbl3.Text = "";
                    Invalidate();
                    return;
                }

                var baseColor = FormasyonTema.DurumRengi(veri);
                BackColor = Color.FromArgb(75, baseColor.R, baseColor.G, baseColor.B);
                _borderColor = Color.FromArgb(230, baseColor.R, baseColor.G, baseColor.B);

                _lblSembol.Text = string.IsNullOrWhiteSpace(veri.Periyot)
                    ? veri.Sembol
                    : $"{veri.Sembol} ({veri.Periyot})";

                _lblDurum.Text = $"{veri.IcGucPuani}";

                _lblFormasyon.Text = $"{veri.Yonu} {veri.FormasyonAdi}";

                _lbl1.Text = veri.Aciklama1;
                _lbl2.Text = veri.Aciklama2;
                _lbl3.Text = veri.Aciklama3;

                Invalidate();
            }

            /// <summary>
            /// Draws three nested rectangles, innermost first: 3 px at alpha 60, 2 px at alpha 120
            /// and 1.5 px at alpha 220 on the outer edge. FromArgb(alpha, color) replaces the alpha
            /// of _borderColor.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);

                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

                var r = new Rectangle(1, 1, Width - 3, Height - 3);
                var r2 = new Rectangle(2, 2, Width - 5, Height - 5);
                var r3 = new Rectangle(3, 3, Width - 7, Height - 7);

                using (var p = new Pen(Color.FromArgb(220, _borderColor), 1.5f))
                using (var p2 = new Pen(Color.FromArgb(120, _borderColor), 2f))
                using (var p3 = new Pen(Color.FromArgb(60, _borderColor), 3f))
                {
                    e.Graphics.DrawRectangle(p3, r3);
                    e.Graphics.DrawRectangle(p2, r2);
                    e.Graphics.DrawRectangle(p, r);
                }
            }
        }
    }
}
