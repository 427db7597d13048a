/*
 * Builds a detail window for one market symbol. The top strip holds a follow heart, help,
 * previous/next, a theme picker and period buttons. The second strip holds market, symbol search,
 * refresh controls, a currency choice and a price/percent header label. Below them the area is
 * split 25/75 between an info panel and a candle chart. Symbol, period, market and currency
 * changes update the shared fields _marketKod, _semboller, _sembolIndex, _aktifSembol, _periyot
 * and _oranSembol, then call LoadSonBarBilgileri to reload. The theme lives in _aktifTema, is
 * saved in settings and is repainted by ApplyTheme, while a timer calls LoadLastBarAsync until the
 * form closes.
 */
using ideal.CoachMark;
using ideal.Helpers;
using ideal.Properties;
using ideal.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace ideal.Forms
{
    public partial class DetayForm : Form
    {
        #region --- UI Bileşenleri ---
        /// <summary>
        /// Drives automatic refresh: the "Oto Güncelle" checkbox starts and stops it, each tick
        /// awaits LoadLastBarAsync, and FormClosed stops and disposes it.
        /// </summary>
        private Timer _refreshTimer;
        /// <summary>
        /// Rate symbol chosen through GetOranSembol, for example "FX'USDTRY" for USD; it stays null
        /// when the original currency is selected.
        /// </summary>
        private String _oranSembol;
        private ComboBox cmbOranSembol;
        private NumericUpDown _numInterval;
        private Button _btnToggleTimer;
        private Boolean _timerRunning = false;
        private ComboBox _cmbTema;            // Tema seçimi
        /// <summary>
        /// Current chart theme, read by ApplyTheme and UpdatePeriyotButtonStyles; it starts from
        /// the saved detayformkoyuzemin setting and changes only through the theme combo box.
        /// </summary>
        private CandleChartControl.ChartTheme _aktifTema;
        /// <summary>
        /// Declared dynamic, so calls such as YuzdeGun and SonFiyat are bound at run time and their
        /// results are converted to float where they are assigned.
        /// </summary>
        private dynamic _sistem = null;
        private SplitContainer split;
        private FlowLayoutPanel pnlBilgiler;
     
       



        private FlowLayoutPanel pnlPeriyot;   // üstteki kopyalanmış panel

        
        #endregion

        private FlowLayoutPanel pnlAltBar;   // alt panel
        private TableLayoutPanel altLayout;

        private CandleChartControl _chart;
        private Button btnPrev, btnNext;

        // --- State
        private  List<string> _semboller ;
        /// <summary>
        /// Replaced by the market combo box handler, which maps the display name back to a code;
        /// symbol search also prefixes typed names with this value.
        /// </summary>
        private string _marketKod;   // ✅ API prefix
        /// <summary>
        /// Position of _aktifSembol inside _semboller; ChangeSembol wraps it at both ends, and
        /// search and market changes reset it.
        /// </summary>
        private int _sembolIndex;
        private string _periyot;
        private string _aktifSembol;

        // Takip kalp işareti (header)
        private Label _lblTakipKalp;
        private Label _lblSembolPeriyot;
        private String _kaynakBilgi;
        private CoachTour _tour;
        private Button btnHelpTour;
        
       
        private TableLayoutPanel mainLayout;
        private Panel grafikPanel;
        private CandleChartControl.ChartViewMode _lastActiveMode = CandleChartControl.ChartViewMode.Formasyon;

        private Dictionary<String, Boolean> panelStates = new Dictionary<String, Boolean>();

        bool _isRefreshing = false;

        private readonly GrafikServisi _grafikServisi = new GrafikServisi();
        /// <summary>
        /// Cancelled in the FormClosed handler, together with setting _isClosing, so work holding
        /// this token can tell that the window is going away.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private CancellationTokenSource _refreshCts;
        private bool _isClosing = false;
        private static readonly HttpClient _http = new HttpClient();
        private Button _btnSembolPozitif;
    

        private IContainer components;

        /// <summary>
        /// Every entry in _semboller has the form "market'symbol", so baslangicSembol must carry
        /// the same prefix to be found. If it is not found, the index falls back to 0 while
        /// _aktifSembol keeps the passed value.
        /// </summary>
        public DetayForm(string market, string baslangicSembol, string baslangicPeriyot, string paraBirimi = "Orjinal", string kaynakBilgi = null)
        {
            // Fetched before InitializeForm, because building the header label already reads
            // YuzdeGun and SonFiyat for the starting symbol.
            _sistem = SistemCache.GetOrCreate();
            // Market kodundan _semboller dolduruluyor
            _semboller = GrafikServisi.GetAllHisseSembolleri(market)
                            .Select(s => $"{market}'{s}")
                            .ToList();
            _marketKod = market;   
            _aktifSembol = baslangicSembol;
            // IndexOf compares whole strings; for example "IMKBH'THYAO" matches, but a bare
            // "THYAO" returns -1.
            _sembolIndex = _semboller.IndexOf(baslangicSembol);
            if (_sembolIndex == -1)
                _sembolIndex = 0;

            _periyot = baslangicPeriyot;
            _kaynakBilgi = kaynakBilgi;
            InitializeForm();
            // The currency choice and first load wait until the window is shown, when all controls
            // built by InitializeForm exist. If SetOranSecimi moves the combo to a new index, its
            // SelectedIndexChanged handler already loads once before the explicit call on the next
            // lines. For "Orjinal" the index stays 0, so no change event fires and only the
            // explicit load runs.
            Shown += (s, e) =>
            {
                SetOranSecimi(paraBirimi);
                _oranSembol = GetOranSembol(paraBirimi);
                LoadSonBarBilgileri();
            } ;
        }

        /// <summary>
        /// Selects the first combo item whose upper-cased text contains the upper-cased currency
        /// name. For example, "usd" becomes "USD" and matches "PARABIRIMI: USD" at index 1. If
        /// nothing matches, it falls back to index 0, the original currency. paraBirimi must not be
        /// null once the combo has items, because it is upper-cased inside the loop.
        /// </summary>
        private void SetOranSecimi(string paraBirimi)
        {
            if (cmbOranSembol == null)
                return;

          
            for (int i = 0; i < cmbOranSembol.Items.Count; i++)
            {
                string item = cmbOranSembol.Items[i].ToString().ToUpperInvariant();
                if(item.Contains(paraBirimi.ToUpperInvariant()))
                {
                    cmbOranSembol.SelectedIndex = i;
                    return;
                }
            }

            // Reached only when no item matched. If the combo is already at index 0, this
            // assignment raises no change event.
            cmbOranSembol.SelectedIndex = 0;
        }

        /// <summary>
        /// Maps a currency name to the symbol of its exchange rate or reference series. The
        /// comparison is done on the upper-cased name, so "gümüş" and "GÜMÜŞ" both hit the same
        /// case. "Orjinal", null and any unknown name give null.
        /// </summary>
        private string GetOranSembol(string paraBirimi)
        {
            switch (paraBirimi?.ToUpperInvariant())
            {
                case "USD": return "FX'USDTRY";
                case "EUR": return "FX'EURTRY";
                case "ALTIN": return "KIYM'GLD";
                case "GÜMÜŞ": return "KIYM'SLV";
                case "ENDEKS": return "IMKBX'XU100";
                default: return null; // Orjinal
            }
        }

        /// <summary>
        /// Builds the whole control tree in code: three layout rows of 46 px, 52 px and the
        /// remaining height. Event handlers are attached after the initial values are set, so the
        /// set-up itself does not trigger saves or reloads. The method ends by creating the chart
        /// and timer, hooking FormClosed and running ApplyTheme once.
        /// </summary>
        private void InitializeForm()
        {
            Text = "Detay Formu";
            Width = 1000;
            Height = 700;
            StartPosition = FormStartPosition.CenterParent;


            mainLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 3,
                ColumnCount = 1,
                BackColor = SystemColors.Control,
            };

            // Panel boyut ayarları:
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46)); // panelPeriyot
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52)); // alt menü
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));  // layoutAlt (grafik/hisse)

            this.Controls.Add(mainLayout);

            // ---------- PANEL 1: Periyot Paneli ----------
            pnlPeriyot = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(10),
                AutoSize = true,
                WrapContents = false
            };
            // 1️⃣ Kalp label (TAKİP SEMBOLÜ)

            _lblTakipKalp = new Label
            {
                Text = "♡",                     // DOLU / BOŞ KALP
                AutoSize = false,
                Width = 25,
                Height = 25,
                Font = new Font("Segoe UI Symbol", 14),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.Gray,
                Cursor = Cursors.Hand
            };

            // Stores the current symbol and period as the global follow target and persists it
            // first. The heart display is then toggled. The follow form cache fields are assigned
            // before Goster is called, so that form is opened with this symbol and period.
            _lblTakipKalp.Click += (s, e) =>
            {
                SistemCache.Current.GlobalTakipSembol = _aktifSembol;
                SistemCache.Current.GlobalTakipPeriyot = _periyot;
                SistemCache.Current.PersistTakip();

                ToggleTakipDurumu();

                TakipFormuCache.SakinOtomatik = true;
                TakipFormuCache.TakiptekiSembol = _aktifSembol;
                TakipFormuCache.TakiptekiPeriyot = _periyot;
                TakipFormuCache.Goster();
            };

            pnlPeriyot.Controls.Add(_lblTakipKalp);


            // ⬅ ➡ BUTONLARI
            btnPrev = new Button
            {
                Text = "← ",
                Width = 34,
                Height = 24,
                Margin = new Padding(0)
            };

            btnNext = new Button
            {
                Text = " →",
                Width = 34,
                Height = 24,
                Margin = new Padding(0)
            };

            // Both buttons share ChangeSembol; only the direction passed in differs.
            btnPrev.Click += (_, __) => ChangeSembol(-1);
            btnNext.Click += (_, __) => ChangeSembol(+1);

            // ℹ Tur butonu
            btnHelpTour = new Button
            {
                Text = "?",
                Width = 26,
                Height = 24,
                Margin = new Padding(6, 0, 0, 0),
                BackColor = Color.FromArgb(0, 188, 212),
                ForeColor = Color.White
            };
            btnHelpTour.FlatAppearance.BorderSize = 0;
            btnHelpTour.Click += (_, __) => StartDetayTour();

            // Sıra: kalp + tur + prev/next
            pnlPeriyot.Controls.Add(btnHelpTour);
            pnlPeriyot.Controls.Add(btnPrev);
            pnlPeriyot.Controls.Add(btnNext);

            // 🌙 Tema seçici (Dark/Light)
            _cmbTema = new ComboBox
            {
                Width = 85,
                Height = 26,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(8, 0, 4, 0)
            };
            _cmbTema.Items.AddRange(new object[] { "AcikTema", "KoyuTema" });

            // Set before the SelectedIndexChanged handler below is attached, so restoring the
            // saved theme does not write the setting back or run ApplyTheme twice.
            _cmbTema.SelectedIndex = Settings.Default.detayformkoyuzemin ? 1 : 0;
            _aktifTema = Settings.Default.detayformkoyuzemin ? CandleChartControl.ChartTheme.Dark : CandleChartControl.ChartTheme.Light;

            // Index 1 means dark and every other index means light, matching the order of the two
            // items added above.
            _cmbTema.SelectedIndexChanged += (_, __) =>
            {
                _aktifTema = _cmbTema.SelectedIndex == 1
                    ? CandleChartControl.ChartTheme.Dark
                    : CandleChartControl.ChartTheme.Light;

                // Saved so the next detail window opens in the chosen theme.
                Settings.Default.detayformkoyuzemin = _cmbTema.SelectedIndex == 1;
                Settings.Default.Save();

                ApplyTheme();
            };

            pnlPeriyot.Controls.Add(_cmbTema);


            // ---------- PERİYOT BUTONLARI ----------
            String[] periyotlarUstMenu =
                {"1","2","4","5","8","15","30","60","120","240","G","H","A"};

            // Each button is tagged "PERIYOT_BTN" and sends its own text as the period. p is
            // declared inside the loop, so each click lambda captures its own value; for example,
            // the "G" button calls ChangePeriyot("G").
            for (Int32 i = 0; i < periyotlarUstMenu.Length; i++)
            {
                var p = periyotlarUstMenu[i];
              
                var btn = new Button
                {
                    Text = p,
                    Width = 35,
                    Height = 24,
                    Margin = new Padding(0),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.WhiteSmoke,
                    ForeColor = Color.FromArgb(45, 45, 48),
                   

                    Tag = "PERIYOT_BTN"
                };
                
                btn.FlatAppearance.BorderColor = Color.Silver;
                btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(210, 230, 255);
                btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(235, 245, 255);

                btn.Click += (_, __) => ChangePeriyot(p);
                pnlPeriyot.Controls.Add(btn);

            }
            // Marks the button that matches the starting _periyot. It runs before ApplyTheme,
            // which calls it again once theme colours are known.
            UpdatePeriyotButtonStyles();

            mainLayout.Controls.Add(pnlPeriyot, 0, 0);

            // ---------- PANEL 2: Alt Bar ----------
            var cmbMarket = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 80,
                Height = 20,
                Margin = new Padding(3)
            };

            pnlAltBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(10),
                AutoSize = true,
                WrapContents = false
            };

            // The display names here must match the strings in the two switch expressions below.
            // One converts the code to a display name, and the other converts the selected name
            // back to a code.
            string[] marketler = new[] { "BIST", "ENDEKSLER", "FX", "CRP", "DİĞER", "EMTİA", "VİOP" };
            cmbMarket.Items.AddRange(marketler);

            // 🟢 EFSANE VARSAYILAN EŞLEŞTİRME
            string marketDisplayName = _marketKod switch
            {
                "IMKBH" => "BIST",
                "IMKBX" => "ENDEKSLER",
                "FX" => "FX",
                "CRP" => "CRP",
                "BINANCE" => "CRP",
                "DFN" => "DİĞER",
                "KIYM" => "EMTİA",
                "VIP" => "VİOP",
                _ => "BIST"
            };

            // Falls back to the first entry if the mapped name is not in the list. This selection
            // is made before the change handler is attached, so it does not reload the symbol
            // list.
            int defaultIndex = Array.IndexOf(marketler, marketDisplayName);
            cmbMarket.SelectedIndex = defaultIndex >= 0 ? defaultIndex : 0;

            var txtSembolAra = new TextBox
            {
                Width = 80,
                Height = 20,
                Margin = new Padding(3),
                AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                AutoCompleteSource = AutoCompleteSource.CustomSource,
                CharacterCasing = CharacterCasing.Upper
            };

            // Sadece _semboller içindeki sembolleri ekleyelim
            string[] symbolsList = _semboller.Select(sym => sym.Contains("'") ? sym.Split(new[] { '\'' })[1] : sym).Distinct().ToArray();

            // Suggestions hold bare names without the market prefix: "IMKBH'THYAO" is offered as
            // "THYAO", and Distinct removes repeats. The market handler refills this same
            // collection whenever the market changes.
            var auto = new AutoCompleteStringCollection();
            auto.AddRange(symbolsList);
            txtSembolAra.AutoCompleteCustomSource = auto;

            var btnAra = new Button
            {
                Text = "← Sembol Getir",
                Width = 118,
                Height = 24,
                FlatStyle = FlatStyle.Popup,
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                Margin = new Padding(3),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 9, FontStyle.Regular)
            };

            // Typed names are upper-cased and prefixed with the current _marketKod when they
            // contain no apostrophe. For example, "thyao" with market IMKBH becomes "IMKBH'THYAO".
            // The result must appear exactly in _semboller to be loaded; otherwise a message box
            // names the full symbol.
            btnAra.Click += (s, e) =>
            {
                var market = _marketKod;
                var sembol = txtSembolAra.Text?.Trim().ToUpperInvariant();
                if (string.IsNullOrWhiteSpace(sembol)) return;

                // Eğer kullanıcı sadece hisse ismini yazdıysa, seçilen market ile prefix ekle
                if (!sembol.Contains("'"))
                    sembol = $"{market}'{sembol}";

                if (_semboller.Contains(sembol))
                {
                    _sembolIndex = _semboller.IndexOf(sembol);
                    _aktifSembol = sembol;
                    LoadSonBarBilgileri();
                }
                else
                    MessageBox.Show("Sembol bulunamadı: " + sembol);
            };

            // Enter in the search box reuses the button's click logic through PerformClick.
            txtSembolAra.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                    btnAra.PerformClick();
            };

            // Maps the chosen display name to a market code, for example "CRP" to "BINANCE". An
            // unknown name keeps the current code. It then rebuilds _semboller and the suggestion
            // list for that market and jumps to its first symbol before reloading.
            cmbMarket.SelectedIndexChanged += (_, __) =>
            {
                string selectedMarket = cmbMarket.SelectedItem?.ToString();
                _marketKod = selectedMarket?.ToUpperInvariant() switch
                {
                    "BIST" => "IMKBH",
                    "ENDEKSLER" => "IMKBX",
                    "FX" => "FX",
                    "CRP" => "BINANCE",
                    "DİĞER" => "DFN",
                    "EMTİA" => "KIYM",
                    "VİOP" => "VIP",
                    _ => _marketKod
                };

                _semboller = GrafikServisi.GetAllHisseSembolleri(_marketKod).Select(s => $"{_marketKod}'{s}").ToList();
                auto.Clear();
                auto.AddRange(_semboller.Select(sym => sym.Contains("'") ? sym.Split(new[] { '\'' })[1] : sym).Distinct().ToArray());

                _sembolIndex = 0;
                _aktifSembol = _semboller[0];
                LoadSonBarBilgileri();
            };
            pnlAltBar.Controls.Add(cmbMarket);
            pnlAltBar.Controls.Add(txtSembolAra);
            pnlAltBar.Controls.Add(btnAra);



            // Refresh period in seconds. It is read only when auto refresh is switched on, so a
            // new value takes effect the next time the checkbox is checked.
            _numInterval = new NumericUpDown
            {
                Minimum = 0,
                Maximum = 60,
                Value = 3,    // Varsayılan 3 sn
                Width = 50,
                Margin = new Padding(10, 3, 3, 3)
            };

            var chkAutoRefresh = new CheckBox
            {
                Text = "Oto Güncelle",
                Checked = false,
                AutoSize = true,
                ForeColor = Color.Gray,
                Margin = new Padding(10, 5, 3, 3)
            };


            var btnManualRefresh = new Button
            {
                Text = "Güncelle",
                Width = 74,
                Height = 24,
                Margin = new Padding(3),
                TextAlign = ContentAlignment.MiddleCenter, // 🟢 yazı mutlaka ortada
                FlatStyle = FlatStyle.Popup,               // 🟢 daha düz, standart buton
                Font = new Font("Segoe UI", 9, FontStyle.Regular),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(0, 120, 215)    // 🟢 Win10 mavi standart
            };

            btnManualRefresh.Click += (s, e) =>
            {
                LoadSonBarBilgileri();
            };

            chkAutoRefresh.CheckedChanged += (s, e) =>
            {
                if (chkAutoRefresh.Checked)
                {
                    // A value of 0 is raised to 1 second; for example, the default 3 gives an
                    // interval of 3000 ms.
                    _refreshTimer.Interval = (int)(Math.Max(_numInterval.Value, 1) * 1000);
                    _refreshTimer.Start();
                   
                }
                else
                {
                    _refreshTimer.Stop();
                    
                }
            };
            pnlAltBar.Controls.Add(_numInterval);
            pnlAltBar.Controls.Add(chkAutoRefresh);
            pnlAltBar.Controls.Add(btnManualRefresh);

            cmbOranSembol = new ComboBox
            {
                Width = 120,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(10, 3, 3, 3)
            };

            // The item texts end in the currency name after the last space, which is the part the
            // change handler passes to GetOranSembol. SetOranSecimi matches these same texts by
            // substring.
            cmbOranSembol.Items.AddRange(new object[]
            {
                "ParaBirimi: Orjinal",
                "ParaBirimi: USD",
                "ParaBirimi: EUR",
                "ParaBirimi: ALTIN",
                "ParaBirimi: GÜMÜŞ",
                "ParaBirimi: ENDEKS"
            });

            cmbOranSembol.SelectedIndex = 0;

            // Besides updating _oranSembol, this handler refreshes the header label with the
            // latest price and daily percent for the active symbol before reloading.
            cmbOranSembol.SelectedIndexChanged += (s, e) =>
            {
                // "ParaBirimi: USD" gives "USD"; the rate symbol follows the chosen currency.
                _oranSembol = GetOranSembol(cmbOranSembol.SelectedItem?.ToString().Split(' ').Last());
                float yuzdeGunFark = _sistem.YuzdeGun(_aktifSembol);
                float sonFiyat = _sistem.SonFiyat(_aktifSembol);
                // Keeps only the part after the last apostrophe, so "IMKBH'SANEG" is shown as
                // "SANEG"; a symbol without an apostrophe is shown whole.
                string sadeceSembol = _aktifSembol?.Split('\'').LastOrDefault() ?? _aktifSembol;
                _lblSembolPeriyot.Text = $"{sadeceSembol}   ({sonFiyat})  ({_periyot}) %{yuzdeGunFark:F2}";
                LoadSonBarBilgileri();
            };
            pnlAltBar.Controls.Add(cmbOranSembol);

            // These values fill the header label for the first time. Later updates come from the
            // currency handler and the code that loads symbols.
            float yuzde = _sistem.YuzdeGun(_aktifSembol);
            float sonfiyat = _sistem.SonFiyat(_aktifSembol);
            // 🎯 Sadece hisse kısmı (SANEG gibi)
            string takipsembol = _aktifSembol?.Split('\'').LastOrDefault() ?? _aktifSembol;


            _lblSembolPeriyot = new Label
            {
                AutoSize = true,
                Margin = new Padding(5, 6, 0, 0),
                Font = new Font("Segoe UI", 11, FontStyle.Italic),

                ForeColor = Color.DodgerBlue,
                Text = $"{takipsembol}   ({sonfiyat})  ({_periyot}) %{yuzde:F2}"
            };
            pnlAltBar.Controls.Add(_lblSembolPeriyot);

            // Shown and coloured by LoadSonBarBilgileri's Binance reachability check.
            _btnSembolPozitif = new Button
            {
                Text = "Binance",
                AutoSize = true,
                Visible = false,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                Margin = new Padding(10, 3, 3, 3)
            };
            pnlAltBar.Controls.Add(_btnSembolPozitif);
            mainLayout.Controls.Add(pnlAltBar, 0, 1);

            //--------------------panel 3. panelkod----------------------
            altLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 1,
                ColumnCount = 2,
                BackColor = SystemColors.Control


            };
            // The lower row is split with 25 percent for the info panel on the left and 75 percent
            // for the chart on the right.
            altLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            altLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 75));



            mainLayout.Controls.Add(altLayout, 0, 2);


            // ------- SOL PANEL -------
            pnlBilgiler = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                AutoScroll = true,
                WrapContents = false,
                Padding = new Padding(10),
                BackColor = SystemColors.Control
            };
            altLayout.Controls.Add(pnlBilgiler, 0, 0);

            // ------- SAĞ (GRAFİK) PANEL -------
            grafikPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10),
                BackColor = Color.Transparent
            };



            // This chart is the only child of grafikPanel. ApplyTheme relies on that when it reads
            // grafikPanel.Controls[0] to push the theme.
            _chart = new CandleChartControl
            {
                Dock = DockStyle.Fill,
                // Control kendisi arka planı çizmediği için, BackColor atamıyoruz
                ActiveTheme = _aktifTema
            };

            grafikPanel.Controls.Add(_chart);
            altLayout.Controls.Add(grafikPanel, 1, 0);

            _refreshTimer = new Timer();
            _refreshTimer.Interval = 3000; // default 3 sn
            // The handler is async, so each tick awaits LoadLastBarAsync without blocking the UI
            // message loop.
            _refreshTimer.Tick += async (s, e) =>
            {
                await LoadLastBarAsync();
            };

            // The timer is stopped before it is disposed, so no further tick is queued once the
            // window has closed.
            FormClosed += (_, __) =>
            {
                _isClosing = true;
                _cts.Cancel();
                _refreshTimer.Stop();
                _refreshTimer.Dispose();
            };
            // Runs after every control exists, so the recursive walk reaches all of them.
            ApplyTheme();
           





            //------------End
        }

        #region _SidePanelControl
        /// <summary>
        /// Picks red for negative values, green for positive values and gray for zero. NaN fails
        /// both comparisons, so it also gives gray.
        /// </summary>
        private Color GetRenk(float value)
        {
            if (value < 0)
                return Color.Red;      // 🔻 Düşüş kırmızı

            if (value > 0)
                return Color.Green;    // 🔼 Artış yeşil

            return Color.Gray;         // ⚪ Sıfırsa gri
        }

   




        #endregion

        #region Navigation&Button
        // -------------------- Sembol İşlemleri --------------------
        private void ChangeSembol(int delta)
        {
            if (_semboller == null || _semboller.Count == 0)
                return;

            // Wraps around in both directions. With 5 symbols, index 4 plus 1 gives 5, which
            // becomes 0, and index 0 minus 1 gives -1, which becomes 4.
            _sembolIndex += delta;

            if (_sembolIndex < 0) _sembolIndex = _semboller.Count - 1;
            if (_sembolIndex >= _semboller.Count) _sembolIndex = 0;

            _aktifSembol = _semboller[_sembolIndex];

            LoadSonBarBilgileri();
        }

        private void ChangePeriyot(string yeniPeriyot)
        {
           
            // Period buttons are restyled before the reload, so the selected button is highlighted
            // at once.
            _periyot = yeniPeriyot;
            UpdatePeriyotButtonStyles();

            LoadSonBarBilgileri();
        }

        /// <summary>
        /// Restyles only buttons whose trimmed, upper-cased text _tumPeriyotButonuMu accepts, such
        /// as "15" or "G". The one equal to _periyot gets the accent fill and bold font, and every
        /// other one gets the neutral colours of the active theme. Each call creates new Font
        /// objects from the button's current font.
        /// </summary>
        private void UpdatePeriyotButtonStyles()
        {
            if (pnlPeriyot == null || pnlPeriyot.IsDisposed)
                return;

            foreach (Button btn in pnlPeriyot.Controls.OfType<Button>())
            {
                string key = (btn.Text ?? string.Empty).Trim().ToUpperInvariant();
                if (!_tumPeriyotButonuMu(key))
                    continue;

                bool selected = string.Equals(key, (_periyot ?? string.Empty).Trim().ToUpperInvariant(), StringComparison.OrdinalIgnoreCase);
                if (selected)
                {
                    btn.BackColor = _aktifTema == CandleChartControl.ChartTheme.Dark
                        ? Color.FromArgb(54, 105, 181)
                        : Color.FromArgb(0, 120, 215);
                    btn.ForeColor = Color.White;
                    btn.Font = new Font(btn.Font, FontStyle.Bold);
                    btn.FlatAppearance.BorderColor = _aktifTema == CandleChartControl.ChartTheme.Dark
                        ? Color.FromArgb(89, 142, 220)
                        : Color.FromArgb(0, 84, 153);
                }
                else
                {
                    btn.BackColor = _aktifTema == CandleChartControl.ChartTheme.Dark
                        ? Color.FromArgb(44, 48, 56)
                        : Color.WhiteSmoke;
                    btn.ForeColor = _aktifTema == CandleChartControl.ChartTheme.Dark
                        ? Color.FromArgb(222, 226, 235)
                        : Color.FromArgb(45, 45, 48);
                    btn.Font = new Font(btn.Font, FontStyle.Regular);
                    btn.FlatAppearance.BorderColor = _aktifTema == CandleChartControl.ChartTheme.Dark
                        ? Color.FromArgb(78, 84, 96)
                        : Color.Silver;
                }
            }
        }



        /// <summary>
        /// Works out background, input and text colours for the active theme and sets the fixed
        /// containers directly. It then walks all controls, restyles the info panel and finally the
        /// period buttons. The later steps override colours set by the earlier walk, so this order
        /// decides which colour each control ends up with.
        /// </summary>
        private void ApplyTheme()
        {
            var appBg = _aktifTema == CandleChartControl.ChartTheme.Dark
                ? Color.FromArgb(32, 35, 41)
                : SystemColors.Control;
            var panelBg = appBg;
            var infoPanelBg = _aktifTema == CandleChartControl.ChartTheme.Dark
                ? Color.FromArgb(44, 48, 56)
                : Color.White;
            var textColor = _aktifTema == CandleChartControl.ChartTheme.Dark
                ? Color.FromArgb(176, 182, 191)   // daha yumuşak koyu tema yazı rengi
                : Color.Black;

            // The form background is set before the recursive walk, because nested panels copy
            // this.BackColor.
            BackColor = appBg;
            if (mainLayout != null)
                mainLayout.BackColor = appBg;
            if (altLayout != null)
                altLayout.BackColor = appBg;
            if (pnlPeriyot != null)
                pnlPeriyot.BackColor = appBg;
            if (pnlAltBar != null)
                pnlAltBar.BackColor = appBg;
            if (pnlBilgiler != null)
                pnlBilgiler.BackColor = panelBg;
            if (grafikPanel != null)
                grafikPanel.BackColor = appBg;

            if (_cmbTema != null)
            {
                _cmbTema.BackColor = infoPanelBg;
                _cmbTema.ForeColor = textColor;
            }

            if (cmbOranSembol != null)
            {
                cmbOranSembol.BackColor = infoPanelBg;
                cmbOranSembol.ForeColor = textColor;
            }

            if (_numInterval != null)
            {
                _numInterval.BackColor = infoPanelBg;
                _numInterval.ForeColor = textColor;
            }

            if (_lblSembolPeriyot != null)
                _lblSembolPeriyot.ForeColor = _aktifTema == CandleChartControl.ChartTheme.Dark
                    ? Color.DeepSkyBlue
                     : Color.DodgerBlue;

            // The walk sets colours by control type. ApplyInfoPanelTheme then repaints the info
            // panel, and UpdatePeriyotButtonStyles repaints the period buttons that the walk
            // skipped.
            ApplyThemeRecursive(this, textColor, infoPanelBg);
            ApplyInfoPanelTheme(panelBg, textColor);
            UpdatePeriyotButtonStyles();

            // The chart is found through the panel's first child rather than the _chart field. It
            // is redrawn with Invalidate so the new theme shows without waiting for another
            // repaint.
            if (grafikPanel != null && grafikPanel.Controls.Count > 0 && grafikPanel.Controls[0] is CandleChartControl chart)
            {
                chart.ActiveTheme = _aktifTema;
                chart.Invalidate();
            }
        }

        /// <summary>
        /// Depth-first pass over every child control, recursing after each one is styled. Because
        /// of the else-if order, a FlowLayoutPanel is handled before the general Panel check. Both
        /// the info panel and the chart panel keep their own backgrounds.
        /// </summary>
        private void ApplyThemeRecursive(Control parent, Color textColor, Color inputBack)
        {
            foreach (Control c in parent.Controls)
            {
                // Labels and flow panels inside the info panel are left alone here, because
                // ApplyInfoPanelTheme styles that panel afterwards.
                bool inInfoPanel = IsInsideInfoPanel(c);

                if (c is Button btn)
                {
                    bool isPeriyotButton = _tumPeriyotButonuMu((btn.Text ?? string.Empty).Trim().ToUpperInvariant());
                 

                    // Action buttons are recognised by reference or by their exact text, so
                    // renaming "Güncelle" or "← Sembol Getir" drops them back to the neutral
                    // style. They stay blue in both themes.
                    bool isActionButton = btn == btnHelpTour || btn.Text == "Güncelle" || btn.Text == "← Sembol Getir";
                    // Period buttons are skipped here because UpdatePeriyotButtonStyles colours
                    // them later, using the current selection.
                    if (!isPeriyotButton)
                    {
                        btn.FlatStyle = FlatStyle.Flat;
                        btn.FlatAppearance.BorderColor = _aktifTema == CandleChartControl.ChartTheme.Dark ? Color.FromArgb(78, 84, 96) : Color.Silver;

                        if (isActionButton)
                        {
                            btn.BackColor = Color.FromArgb(0, 120, 215);
                            btn.ForeColor = Color.White;
                        }
                        else
                        {
                            btn.BackColor = _aktifTema == CandleChartControl.ChartTheme.Dark ? Color.FromArgb(52, 57, 66) : SystemColors.Control;
                            btn.ForeColor = _aktifTema == CandleChartControl.ChartTheme.Dark ? Color.FromArgb(176, 182, 191) : Color.Black;
                        }
                    }
                }
                else if (c is Label lbl)
                {
                    // The heart and the header label keep the colours given to them elsewhere;
                    // every other label outside the info panel takes the theme text colour.
                    if (!inInfoPanel && lbl != _lblTakipKalp && lbl != _lblSembolPeriyot)
                        lbl.ForeColor = textColor;
                }
                else if (c is TextBox tb)
                {
                    tb.BackColor = inputBack;
                    tb.ForeColor = textColor;
                }
                else if (c is ComboBox cb)
                {
                    cb.BackColor = inputBack;
                    cb.ForeColor = textColor;
                }
                else if (c is NumericUpDown nud)
                {
                    nud.BackColor = inputBack;
                    nud.ForeColor = textColor;
                }
                else if (c is FlowLayoutPanel flp)
                {
                    if (!inInfoPanel && flp != pnlBilgiler)
                        flp.BackColor = this.BackColor;
                }
                else if (c is Panel pnl)
                {
                    if (!(pnl == grafikPanel))
                        pnl.BackColor = this.BackColor;
                }
                else if (c is TableLayoutPanel tlp)
                    tlp.BackColor = this.BackColor;

                // recursive tüm child kontrolleri gez
                ApplyThemeRecursive(c, textColor, inputBack);
            }
        }

        /// <summary>
        /// Does nothing until pnlBilgiler exists. Otherwise it sets the panel background and hands
        /// the same colours to the recursive info panel styler.
        /// </summary>
        private void ApplyInfoPanelTheme(Color panelBack, Color textColor)
        {
            if (pnlBilgiler == null)
                return;

            pnlBilgiler.BackColor = panelBack;
            ApplyInfoPanelThemeRecursive(pnlBilgiler, panelBack, textColor);
        }
#endregion





        /// <summary>
        /// Returns the colour for the first colour word found in the level name, checked in the
        /// order below, so "Mavi Yeşil" gives blue. The check is case-sensitive. Null or empty
        /// input gives gray, and a name with no known word gives black. The method is static, so it
        /// can be called without a form instance.
        /// </summary>
        public static Color GetSeviyeRenk(string seviyeAdi)
        {
            if (string.IsNullOrEmpty(seviyeAdi))
                return Color.Gray; // Default

            // Senin gönderdiğin Emojileri rengi belirleyebiliyoruz.
            if (seviyeAdi.Contains("Mavi"))
                return Color.Blue;
            if (seviyeAdi.Contains("Yeşil"))
                return Color.LimeGreen;
            if (seviyeAdi.Contains("Gri"))
                return Color.Gray;
            if (seviyeAdi.Contains("Fuşya"))
                return Color.Fuchsia;
            if (seviyeAdi.Contains("Turkuaz"))
                return Color.FromArgb(0, 215, 215);
            if (seviyeAdi.Contains("Kırmızı"))
                return Color.Red;


            return Color.Black; // Default siyah
        }
    }
}
