/*
 * Builds a markets screen that lists each symbol of the selected market with its last price, daily
 * percent change and a trend bar. It also shows a rise/fall ratio bar, an index summary and a
 * top-volume list. GridDoldur is the refresh path: the timer, the button, both combo boxes and the
 * first Load trigger it; it reads the selections through SafeGet, loads each symbol's values on a
 * worker task, and posts grid, label and bar updates to the UI thread through SafeInvoke.
 * _isRefreshing keeps one refresh running at a time, _yenidenDoldur queues a selection change made
 * meanwhile, and the top-volume list is refreshed last from its own task. NotifyClosing sets
 * _isClosing, which ends the per-symbol loops and makes SafeInvoke drop further posts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Reflection;
using ideal.Forms;
using ideal.CoachMark;
using ideal.Services;
using ideal.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using ideal.Helpers;

namespace ideal.Views
{
    /// <summary>
    /// Owns every child control and builds them all in the constructor; loaded values are kept
    /// between refreshes only in the grid cells, list items and labels.
    /// </summary>
    public class PiyasalarControl : UserControl
    {
        private CheckBox chkOto;
        private NumericUpDown numSaniye;
        private Button btnGuncelle;
        private ComboBox cmbMarket;
        private ComboBox cmbPeriyot;
        private DataGridView gridTumSemboller;
        private DataGridView gridYukselenler;
        private Panel pnlBos;
        private System.Windows.Forms.Timer otoTimer;
        private ListView lstHacim;
        private readonly GrafikServisi _grafikServisi = new GrafikServisi();
        /// <summary>
        /// Set by GridDoldur on entry and checked by every trigger before it calls GridDoldur.
        /// </summary>
        private bool _isRefreshing;
        // A market or period change made during a refresh, loaded once that refresh ends.
        private bool _yenidenDoldur;
        /// <summary>
        /// Comes from SistemCache.GetOrCreate and is passed to every indicator and chart call; its
        /// YuzdeGun also supplies the daily change in the top-volume list.
        /// </summary>
        private cxSistem _sistem;
        /// <summary>
        /// Written by NotifyClosing on the UI thread and read by the worker loops and SafeInvoke;
        /// nothing resets it.
        /// </summary>
        private bool _isClosing;
        private readonly VeriYonetimServisi _veriServisi;
        private Label lblYukselen;
        private Label lblDusen;
        private Label lblAyni;
        private Panel pnlOranCizgi;
        private Label lblEndeksBaslik;
        private Label lblEndeksFiyat;
        private Label lblEndeksPrim;
        private Label lblBeklenti;
        private Panel pnlEndeksTrend;
        /// <summary>
        /// Makes sure PnlEndeksTrend_Paint is attached to pnlEndeksTrend only once, however many
        /// times CizEndeksTrendBar runs.
        /// </summary>
        private bool _paintAttached;

        // Oran Çubuğu için Panel'ler
        private Panel _barYukselen;
        private Panel _barAyni;
        private Panel _barDusen;
        private Label _lblYukselenOran;
        private Label _lblAyniOran;
        private Label _lblDusenOran;
        /// <summary>
        /// False until the first CizOranCubugu call builds the three bar panels and their labels;
        /// after that only widths and texts change.
        /// </summary>
        private bool _oranCubuguHazir;
        private Label _lblDurum;
        /// <summary>
        /// Once true, GridDoldur stops writing its size-based interval into numSaniye and the
        /// timer.
        /// </summary>
        private bool _manuelSureSecildi;
        // Help Tour
        private Button _btnHelpTour;
        private CoachTour _tour;

        private int _aktifIndex;
        private List<string> _sembolListesi = new List<string>();
        /// <summary>
        /// Builds the layout, wires the triggers and defers the first load to Load. The order of
        /// the Controls.Add calls matters, because WinForms docks controls in reverse z-order.
        /// </summary>
        public PiyasalarControl(VeriYonetimServisi veriServisi)
        {
            _sistem      = SistemCache.GetOrCreate();
            _veriServisi = veriServisi;
            this.Dock    = DockStyle.Fill;
            this.BackColor = Color.FromArgb(35, 38, 45);

            // === TOP PANEL ===
            var topPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 45,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(10, 8, 10, 8),
                WrapContents = false,
                BackColor = Color.FromArgb(45, 48, 55)
            };

            chkOto = new CheckBox { Text = "Oto Güncelle(sn)", ForeColor = Color.White, AutoSize = true, Margin = new Padding(5, 8, 5, 5) };
            // Range is 10–300 seconds; the automatic intervals GridDoldur writes (10, 20, 30 or
            // 45) all fall inside it, so setting Value there stays in range.
            numSaniye = new NumericUpDown { Minimum = 10, Maximum = 300, Value = 30, Width = 60, Margin = new Padding(5, 5, 5, 5) };
            btnGuncelle = new Button
            {
                Text = "Güncelle",
                ForeColor = Color.White,
                Width = 90,
                Height = 28,
                Margin = new Padding(5)
            };

            cmbMarket = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120, Margin = new Padding(5) };
            // The selected text is used verbatim as the market prefix of every symbol key, e.g.
            // "IMKBH" plus "'" plus the symbol name gives "IMKBH'SYM".
            cmbMarket.Items.AddRange(new[] { "IMKBH", "FX", "VIP", "CRP", "BIN", "KIYM", "DFN", "IMKBX" });
            // Setting the selection fires SelectedIndexChanged, but no handler is attached yet, so
            // this does not start a refresh; the same holds for the period box below.
            cmbMarket.SelectedIndex = 0;
            cmbPeriyot = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90, Margin = new Padding(5) };
            // Period codes are passed on as strings to the data services, and "G" is also the
            // fallback whenever the selection cannot be read.
            cmbPeriyot.Items.AddRange(new[] { "1", "2", "4", "8", "15", "30", "60", "120", "240", "G", "H", "A" });
            cmbPeriyot.SelectedItem = "G";

            _btnHelpTour = new Button
            {
                Text = "?",
                ForeColor = Color.White,
                BackColor = Color.FromArgb(0, 188, 212),
                Width = 26,
                // 24 high, as the detail chart's "?": under Mono a 22-pixel button drops its text.
                Height = 24,
                Margin = new Padding(5)
            };

            _lblDurum = new Label
            {
                ForeColor = Color.LightGray,
                AutoSize = true,
                Font = new Font("Segoe UI", 9f, FontStyle.Italic),
                Margin = new Padding(10, 8, 5, 5),
                Text = "Veriler yükleniyor..."
            };

            _btnHelpTour.Click += (s, e) => StartPiyasalarTour();

            // FlowLayoutPanel places children left to right in this array order, so the help
            // button comes first and the status label last.
            topPanel.Controls.AddRange(new Control[] { _btnHelpTour, chkOto, numSaniye, btnGuncelle, cmbMarket, cmbPeriyot, _lblDurum });

            // === ANA TABLE ÜÇ STAR ALANI ===
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70F)); // Büyük grid alanı
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F)); // Sağ alan
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));      // Tek satır

            // A control added earlier sits in front in z-order and is docked last, so this Fill
            // layout, added before the Top panel, gets the space left below that panel.
            this.Controls.Add(layout); // Önce layout'u ekle

            // === Tüm Semboller (sol büyük panel) ===
            gridTumSemboller = CreateGrid();
            // These column names are the keys for every cell lookup in this class (painter, sort,
            // both click handlers, GridDoldur), so renaming one means renaming it everywhere.
            gridTumSemboller.Columns.Add("Sembol", "Sembol");
            gridTumSemboller.Columns.Add("Periyot", "Periyot");
            gridTumSemboller.Columns.Add("SonFiyat", "Son Fiyat");
            gridTumSemboller.Columns.Add("YuzdeGun", "Yüzde Gün");
            gridTumSemboller.Columns.Add("TrendCizgi", "Trend Yön");

            // --- GİZLİ KOLONLAR (painter ve tıklama için kullanıyoruz) ---
            gridTumSemboller.Columns.Add("TrendYonNedir", "TrendYonNedir");
            // The hidden columns carry each row's trend direction text and bar count. The
            // CellPainting handler reads the direction to pick the bar color, and the TrendCizgi
            // click passes both values to TrendYonPeriyotlar.
            gridTumSemboller.Columns["TrendYonNedir"].Visible = false;

            gridTumSemboller.Columns.Add("TrendYonKacBar", "TrendYonKacBar");
            gridTumSemboller.Columns["TrendYonKacBar"].Visible = false;

            layout.Controls.Add(gridTumSemboller, 0, 0); // Artık layout'a ekleniyor

            // === Panelleri düzgünce yerleştirelim ===
            this.Controls.Add(topPanel);

            // === Yükselenler / Düşenler (üst %50) ===
            // === ÜST ORTA BLOK: Endeks Panel + Yükselenler ===
            // === SAĞ PANEL・YÜKSELENLER + HACİM ===
            var rightLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1
            };
            rightLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F)); // Üst %50
            rightLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F)); // Alt %50

            // === ÜST %50: Endeks Bilgileri + Yükselenler ===
            var endeksPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 220,
                BackColor = Color.FromArgb(40, 44, 52),
                ColumnCount = 1,
                RowCount = 6,
                Padding = new Padding(10, 5, 10, 5)
            };

            // === Endeks Satırları ===
            // --- Baslik ---
            lblEndeksBaslik = new Label
            {
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Dock = DockStyle.Fill,
                Height = 24,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = ""
            };

            // --- Fiyat ---
            lblEndeksFiyat = new Label
            {
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Dock = DockStyle.Fill,
                Height = 24,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = ""
            };

            // --- Prim ---
            lblEndeksPrim = new Label
            {
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Dock = DockStyle.Fill,
                Height = 24,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = ""
            };

            // === Endeks Trend Bar ===
            pnlEndeksTrend = new Panel
            {
                Dock = DockStyle.Top,
                Height = 22,
                BackColor = Color.FromArgb(55, 55, 60)
            };

            // --- Beklenti ---
            lblBeklenti = new Label
            {
                ForeColor = Color.Cyan,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Dock = DockStyle.Fill,
                Height = 22,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = ""
            };

            // === Oran Satırları ===
            pnlOranCizgi = new Panel
            {
                Dock = DockStyle.Top,
                Height = 20,
                Margin = new Padding(0, 0, 0, 5),
                BackColor = Color.FromArgb(50, 52, 58)
            };

            // These initial texts are replaced after every completed refresh by counts and
            // averages taken from that refresh's results.
            lblYukselen = new Label
            {
                ForeColor = Color.LimeGreen,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Dock = DockStyle.Fill,
                Text = "Yükselen Semboller : 0   Ortalama Prim : %0.0"
            };

            lblDusen = new Label
            {
                ForeColor = Color.OrangeRed,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Dock = DockStyle.Fill,
                Text = "Düşen Semboller : 0   Ortalama Prim : %0.0"
            };

            lblAyni = new Label
            {
                ForeColor = Color.LightGray,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Dock = DockStyle.Fill,
                Text = "Aynı Kalanlar : 0   Ortalama Prim : %0.0"
            };

            // === Paneli yerleştir ===
            endeksPanel.Controls.Add(lblEndeksBaslik, 0, 0);
            endeksPanel.Controls.Add(lblEndeksFiyat, 0, 1);
            endeksPanel.Controls.Add(lblEndeksPrim, 0, 2);
            endeksPanel.Controls.Add(pnlEndeksTrend, 0, 3);
            endeksPanel.Controls.Add(lblBeklenti, 0, 4);
            endeksPanel.Controls.Add(lblYukselen, 0, 5);
            endeksPanel.Controls.Add(lblDusen, 0, 6);
            endeksPanel.Controls.Add(lblAyni, 0, 7);
            endeksPanel.Controls.Add(pnlOranCizgi, 0, 8);
            // On resize the bar is redrawn with all three ratios at zero. This builds the bars if
            // no refresh has run yet, clamps each segment to 1 pixel and empties the labels until
            // the next refresh writes real ratios.
            pnlOranCizgi.Resize += (s, e) =>
            {
                CizOranCubugu(0, 0, 0); // barları yeniden boyutlandır
            };

            gridYukselenler = CreateGrid();

            // === Birleştir (üst %50 panel) ===
            var topPanel50 = new Panel { Dock = DockStyle.Fill };
            // Because of reverse docking order, endeksPanel (Top) is laid out first and
            // gridYukselenler (Fill) takes the remaining space below it.
            topPanel50.Controls.Add(gridYukselenler);               // DataGridView
            topPanel50.Controls.Add(endeksPanel);                   // TableLayoutPanel üstte kalacak

            // === ALT %50: En Yüksek Hacimli Semboller (lstHacim)
            lstHacim = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                BackColor = Color.FromArgb(28, 30, 34),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Regular),
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                UseCompatibleStateImageBehavior = false
            };

            // The four columns match the SubItems GuncelleEnYuksekHacim adds, in this order:
            // symbol, last volume, last close, daily percent.
            lstHacim.Columns.Add("Sembol", 100);
            lstHacim.Columns.Add("Hacim", 85, HorizontalAlignment.Right);
            lstHacim.Columns.Add("Fiyat", 85, HorizontalAlignment.Right);
            lstHacim.Columns.Add("Gün %", 50, HorizontalAlignment.Right);

            // === Yerleştir
            rightLayout.Controls.Add(topPanel50, 0, 0);  // Üst kısım (endeks + yükselenler)
            rightLayout.Controls.Add(lstHacim, 0, 1);    // Alt kısım (hacim listesi)

            layout.Controls.Add(rightLayout, 1, 0);      // layout'un sağ kısmına 
            lstHacim.MouseDoubleClick += (s, e) =>
            {
                // A double-click with nothing selected does nothing.
                if (lstHacim.SelectedItems.Count == 0) return;
                var sembol = lstHacim.SelectedItems[0].Text;

                // Selections are read through SafeGet, falling back to IMKBH and G when the read
                // fails or nothing is selected.
                var market = SafeGet(() => cmbMarket.SelectedItem?.ToString()) ?? "IMKBH";
                var periyot = SafeGet(() => cmbPeriyot.SelectedItem?.ToString()) ?? "G";

                // MARKET UYUMU!
                var aktifMarket = market + "'" + sembol;

                // *** KAYNAK ETİKETİ BURADA! ***
                string kaynak = "HacimListesi";

                try
                {
                    // The navigation list given to the detail form is every entry now in the
                    // volume list, in its displayed volume-descending order, with the same market
                    // prefix.
                    var semboller = lstHacim.Items
                        .Cast<ListViewItem>()
                        .Select(i => market + "'" + i.Text)
                        .ToList();

                    var form = new DetayForm(market, aktifMarket, periyot, "Orjinal", kaynak)
                    {
                        Owner = this.FindForm()
                    };

                    form.SetSembolListesi(semboller, aktifMarket);
                    form.Show();
                }
                catch (Exception ex)
                {
                }
            };
            // === Events ===
            otoTimer = new System.Windows.Forms.Timer();
            // Interval is in milliseconds, so the default of 30 gives 30000.
            otoTimer.Interval = (int)numSaniye.Value * 1000;
            // Timer ticks are skipped rather than queued while a refresh runs; only the combo
            // boxes set _yenidenDoldur.
            otoTimer.Tick += (s, e) => { if (!_isRefreshing) GridDoldur(); };
            btnGuncelle.Click += (s, e) => { if (!_isRefreshing) GridDoldur(); };
            // A change during a refresh is remembered instead of dropped. GridDoldur reruns once
            // at the end and reads whatever is selected then, so several changes collapse into one
            // rerun.
            cmbMarket.SelectedIndexChanged += (s, e) => { if (!_isRefreshing) GridDoldur(); else _yenidenDoldur = true; };
            cmbPeriyot.SelectedIndexChanged += (s, e) => { if (!_isRefreshing) GridDoldur(); else _yenidenDoldur = true; };

            // The timer is stopped, given the new interval and started again only when chkOto is
            // checked, so editing the seconds never turns auto refresh on.
            numSaniye.ValueChanged += (s, e) =>
            {
                _manuelSureSecildi = true;
                otoTimer.Stop();
                otoTimer.Interval = (int)numSaniye.Value * 1000;
                if (chkOto.Checked) otoTimer.Start();
            };

            chkOto.CheckedChanged += (s, e) =>
            {
                bool otoAktif = chkOto.Checked;
                // The manual button is disabled while auto refresh is on, so refreshes then come
                // only from the timer and the combo boxes.
                btnGuncelle.Enabled = !otoAktif;

                if (otoAktif)
                {
                    otoTimer.Start();
                    // Turning auto refresh on also refreshes at once instead of waiting a full
                    // interval.
                    if (!_isRefreshing)
                        GridDoldur();
                }
                else
                {
                    otoTimer.Stop();
                }
            };

            // === Tüm Semboller Grid'inde hisse tıklanınca detay ekranı ===
            gridTumSemboller.CellClick += (s, e) =>
            {
                // Clicks on the column header (row -1) and the row-header area (column -1) are
                // ignored.
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                // Only the Sembol column opens the detail form here. The TrendCizgi column is
                // handled by the CellClick attached in CreateGrid; both handlers run on every
                // click and each ignores the other's column.
                if (gridTumSemboller.Columns[e.ColumnIndex].Name == "Sembol")
                {
                    try
                    {
                        var sembol = gridTumSemboller.Rows[e.RowIndex].Cells["Sembol"].Value?.ToString();
                        // Each row's Periyot cell holds the period of the refresh that last
                        // touched it, with G as the fallback.
                        var periyot = gridTumSemboller.Rows[e.RowIndex].Cells["Periyot"].Value?.ToString() ?? "G";
                        if (string.IsNullOrEmpty(sembol)) return;

                        var seciliMarket = SafeGet(() => cmbMarket.SelectedItem?.ToString()) ?? "IMKBH";
                        // Distinct removes repeated symbols before prefixing, so each symbol
                        // appears once in the navigation list, in the grid's current row order.
                        var semboller = gridTumSemboller.Rows
                            .Cast<DataGridViewRow>()
                            .Select(r => r.Cells["Sembol"].Value?.ToString())
                            .Where(x => !string.IsNullOrEmpty(x))
                            .Distinct()
                            .Select(x => seciliMarket + "'" + x)
                            .ToList();
                        string aktifSembol = seciliMarket + "'" + sembol;
                        string kaynak = "Piyasalar";
                        var frm = new DetayForm(seciliMarket, aktifSembol, periyot, "Orjinal", $"Veri:" + kaynak)
                        {
                            Owner = this.FindForm()
                        };
                        frm.SetSembolListesi(semboller, aktifSembol);
                        frm.Show();
                    }
                    catch (Exception ex)
                    { }
                }
            };

            // BeginInvoke posts the first refresh to run after Load returns, when the handle
            // exists. SafeInvoke does nothing without a handle, so the first fill depends on this
            // deferral.
            this.Load += (s, e) => { this.BeginInvoke(new Action(() => GridDoldur())); };
        }
        /// <summary>
        /// Creates a dark, read-only grid with a custom-painted TrendCizgi column, numeric sorting
        /// for the value columns and a TrendCizgi click that opens TrendYonPeriyotlar. Both grids
        /// come from here, and each handler does nothing for a grid that lacks those columns.
        /// </summary>
        private DataGridView CreateGrid()
        {
            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = Color.FromArgb(30, 32, 38),
                GridColor = Color.FromArgb(55, 55, 55),
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                EnableHeadersVisualStyles = false,
                ShowCellToolTips = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill    // <-- Tüm kolonlar EŞİT şekilde kaplanır
            };

            grid.RowTemplate.Height = 22;
            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(50, 52, 58),
                ForeColor = Color.Gainsboro,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Alignment = DataGridViewContentAlignment.MiddleCenter
            };
            grid.DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(25, 27, 32),
                ForeColor = Color.Silver,
                SelectionBackColor = Color.FromArgb(60, 70, 80),
                SelectionForeColor = Color.White,
                Font = new Font("Segoe UI", 9, FontStyle.Regular)
            };

            // DoubleBuffered is a protected property, so it is set through reflection; it makes
            // the grid draw off-screen before showing, which matters because TrendCizgi cells are
            // painted by hand.
            typeof(DataGridView).InvokeMember("DoubleBuffered",
                 BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.SetProperty, null, grid, new object[] { true });

            grid.CellPainting += (s, e) =>
            {
                // Header cells keep the default painting.
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                if (grid.Columns[e.ColumnIndex].Name != "TrendCizgi") return;
                
                // The background is painted first and Handled is set, so the cell's default text
                // is never drawn; the bar and the percentage below replace it.
                e.PaintBackground(e.CellBounds, true);
                e.Handled = true;

                var row = grid.Rows[e.RowIndex];

                string yon = (row.Cells["TrendYonNedir"]?.Value as string) ?? "";
                // A cell with no parseable number keeps only its background; rows fresh from the
                // sync hold null there, and Convert.ToString turns that into "", which fails to
                // parse.
                if (!float.TryParse(Convert.ToString(row.Cells["TrendCizgi"]?.Value), out float value)) return;
                // Clamped to 0–100 because the value is used as a percentage of the cell width.
                if (value < 0f) value = 0f; else if (value > 100f) value = 100f;

                Color barColor = Color.Gray;
                string yonU = yon.ToUpperInvariant();
                // The direction is compared after upper-casing; any text outside these six,
                // including "Belirsiz", keeps the gray bar.
                if (yonU == "BOĞA") barColor = Color.LimeGreen;
                else if (yonU == "AYI") barColor = Color.Red;
                else if (yonU == "AYI KARARSIZ") barColor = Color.SeaGreen;
                else if (yonU == "BOĞA KARARSIZ") barColor = Color.IndianRed;
                else if (yonU == "BOĞA AŞIRI ALIŞ") barColor = Color.Orange;
                else if (yonU == "AYI AŞIRI SATIŞ") barColor = Color.Blue;

                // The oversold direction always fills the cell; any other value gets at least 1.
                // Example: 42.5 in a 200-pixel cell gives (int)(200 × 0.425) = 85 pixels, while
                // 0.3 becomes 1 and a 2-pixel bar, and the text still shows %0.30.
                float displayValue = (yonU == "AYI AŞIRI SATIŞ") ? 100f : (value < 1 ? 1 : value);
                int barWidth = (int)(e.CellBounds.Width * (displayValue / 100f));

                using (var brush = new SolidBrush(barColor))
                    e.Graphics.FillRectangle(brush, e.CellBounds.X, e.CellBounds.Y + 2, barWidth, e.CellBounds.Height - 4);

                // The text uses the clamped value with invariant formatting, so it always shows a
                // dot as the decimal separator.
                string text = "%" + value.ToString("0.00", _inv);
                TextRenderer.DrawText(
                    e.Graphics, text, _trendFont, e.CellBounds, Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };

            grid.SortCompare += (s, e) =>
            {
                // Values are stored as strings, so without this the three numeric columns would
                // sort as text ("10.00" before "9.00"). Both sides are parsed as decimal with the
                // current culture, and a cell that fails to parse counts as 0, so blank rows sort
                // with zero values.
                if (new[] { "SonFiyat", "YuzdeGun", "TrendCizgi" }.Contains(e.Column.Name))
                {
                    decimal val1 = 0, val2 = 0;
                    decimal.TryParse(Convert.ToString(e.CellValue1), out val1);
                    decimal.TryParse(Convert.ToString(e.CellValue2), out val2);
                    e.SortResult = val1.CompareTo(val2);
                    e.Handled = true;
                }
            };

            // Attached to both grids. It acts only on the TrendCizgi column, which only
            // gridTumSemboller has.
            grid.CellClick += (s, e) =>
            {
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                var grid0 = (DataGridView)s;
                var colName = grid0.Columns[e.ColumnIndex].Name;
                if (colName == "TrendCizgi")
                {
                    var sembol = grid0.Rows[e.RowIndex].Cells["Sembol"].Value?.ToString();
                    var market = SafeGet(() => cmbMarket.SelectedItem?.ToString()) ?? "IMKBH";
                    if (string.IsNullOrEmpty(sembol)) return;
                    var marketSembol = market + "'" + sembol;
                    var periyot = SafeGet(() => cmbPeriyot.SelectedItem?.ToString());

                    string yon = grid0.Rows[e.RowIndex].Cells["TrendYonNedir"].Value?.ToString() ?? "";
                    // A missing or non-numeric bar count becomes 0.
                    int kacBar = int.TryParse(grid0.Rows[e.RowIndex].Cells["TrendYonKacBar"].Value?.ToString() ?? "0", out var kb) ? kb : 0;

                    var semboller = grid0.Rows
                        .Cast<DataGridViewRow>()
                        .Select(r => r.Cells["Sembol"].Value?.ToString())
                        .Where(x => !string.IsNullOrEmpty(x))
                        .Distinct()
                        .Select(x => market + "'" + x)
                        .ToList();

                    // The position of the clicked symbol in the navigation list; the list is
                    // distinct, so each key has exactly one position.
                    int index = semboller.IndexOf(marketSembol);
                    // The direction and bar count travel to the new form in its Tag as a
                    // Tuple<string, int>.
                    var frm = new TrendYonPeriyotlar(_veriServisi, _grafikServisi, market, marketSembol) { Tag = new Tuple<string, int>(yon, kacBar) };
                    frm.SetSembolListesi(semboller, index);
                    frm.Show();
                }
            };
            return grid;
        }

        /// <summary>
        /// Runs a full refresh through three posts to the UI thread. The first syncs the rows with
        /// the new symbol list. The second runs after every symbol's values are loaded on the
        /// worker and writes cells, summary labels, ratio bar, index panel and timer interval, then
        /// starts the volume list. BeginInvoke posts run in order, so the row sync always lands
        /// before the cell writes.
        /// </summary>
        private void GridDoldur()
        {

            // Re-entrancy guard. The timer, the button and both combo boxes all call this method,
            // and a second run is ignored while one is in flight (a combo box change is loaded
            // once it ends, through _yenidenDoldur). _isRefreshing is cleared only at
            // the end of the final UI block or on the empty-list path, so a refresh cut short by
            // closing leaves the flag set.
            if (_isRefreshing) return;
            _isRefreshing = true;

            Task.Run(() =>
            {
                // The worker reads the combo boxes through SafeGet, which marshals to the UI
                // thread; market and period stay fixed for the whole run even if the user changes
                // them midway.
                var market = SafeGet(() => cmbMarket.SelectedItem?.ToString()) ?? "IMKBH";
                var periyot = SafeGet(() => cmbPeriyot.SelectedItem?.ToString()) ?? "G";
                
                // For VIP only symbols whose names start with "VIP" are kept; every other market
                // takes the list unfiltered.
                var semboller = GrafikServisi.GetAllHisseSembolleri(market, "")
                    .Where(s => market != "VIP" || s.StartsWith("VIP"))
                    .ToArray();

                // With no symbols, a placeholder row is added only if the grid is empty; otherwise
                // the previous rows stay as they were.
                if (semboller == null || semboller.Length == 0)
                {
                    SafeInvoke(() =>
                    {
                        if (gridTumSemboller.Rows.Count == 0)
                            gridTumSemboller.Rows.Add("Veri Yok", "", "", "");
                    });
                    // This path clears the flag on the worker thread and starts any pending rerun
                    // through SafeInvoke rather than calling GridDoldur from the worker.
                    _isRefreshing = false;
                    if (_yenidenDoldur) { _yenidenDoldur = false; SafeInvoke(GridDoldur); }
                    return;
                }

                // --- SyncRows (ARADAKİ KISIM) ---
                SafeInvoke(() =>
                {
                    _lblDurum.Text = "Veriler yükleniyor...";
                    // Example: rows A, B, C and a new list B, C, D remove A, set the period of B
                    // and C, and add D with empty value cells.
                    var mevcutSemboller = gridTumSemboller.Rows
                        .Cast<DataGridViewRow>()
                        .Select(r => r.Cells["Sembol"].Value?.ToString())
                        .Where(s => !string.IsNullOrEmpty(s))
                        .ToHashSet();
                    var yeniSemboller = semboller.ToHashSet();
                    // Rows are removed from the bottom up, so a removal does not shift the indices
                    // still to be visited.
                    for (int i = gridTumSemboller.Rows.Count - 1; i >= 0; i--)
                    {
                        var sembol = gridTumSemboller.Rows[i].Cells["Sembol"].Value?.ToString();
                        if (!yeniSemboller.Contains(sembol))
                            gridTumSemboller.Rows.RemoveAt(i);
                        else
                            gridTumSemboller.Rows[i].Cells["Periyot"].Value = periyot;
                    }
                    foreach (var sembol in yeniSemboller.Except(mevcutSemboller))
                        gridTumSemboller.Rows.Add(sembol, periyot, "", "");
                });

                // Filled on the worker thread and read only by the final UI post, which is queued
                // after this loop ends.
                var yeniVeriler = new List<(string sembol, decimal fiyat, decimal yuzde, float trendcizgi, string trendyonnedir, int kacbar)>();

                foreach (var sembol in semboller)
                {
                    // Closing ends the loop; the partial results still go to SafeInvoke, which
                    // drops them once _isClosing is set.
                    if (_isClosing) break;
                    string tamSembol = market + "'" + sembol;

                    try
                    {
                        // Cached values are tried first. An empty or null answer falls back to
                        // computing them with IndikatorDataServis, and a symbol with neither is
                        // skipped.
                        var degerler = _veriServisi.Getir(tamSembol, periyot, "PiyasalarControl");
                        if (degerler == null || degerler.Count == 0)
                            degerler = IndikatorDataServis.HesaplaDegerler(_sistem, tamSembol, periyot, _grafikServisi, 0, false, "FX'USDTRY", true, true, false, false, false, false);
                        if (degerler == null || degerler.Count == 0) continue;

                        var fiyatDeg = degerler.FirstOrDefault(x => x.DegerAdi == "Kapanis");
                        var primDeg = degerler.FirstOrDefault(x => x.DegerAdi == "YuzdeGun");
                        // A symbol without a Kapanis value is skipped entirely: its cells are not
                        // updated, it is left out of the counts, and its row keeps the previous
                        // values.
                        if (fiyatDeg == null) continue;

                        decimal fiyat = Convert.ToDecimal(fiyatDeg.Deger);
                        // A missing YuzdeGun counts as 0, so such a symbol is counted as
                        // unchanged.
                        decimal yuzde = primDeg != null ? Convert.ToDecimal(primDeg.Deger) : 0m;

                        var cizgiDeg = degerler.FirstOrDefault(x => x.SistemAdi == "trendyon" && x.DegerAdi == "Cizgi");
                        var yonDeg = degerler.FirstOrDefault(x => x.SistemAdi == "trendyon" && x.DegerAdi == "TrendYonNedir");
                        var kacBarDeg = degerler.FirstOrDefault(x => x.SistemAdi == "trendyon" && x.DegerAdi == "YonKacBar");

                        int kacBar = 0;
                        if (kacBarDeg != null)
                            int.TryParse(Convert.ToString(kacBarDeg.Deger), out kacBar);

                        float trendCizgi = 0f;
                        if (cizgiDeg != null)
                            float.TryParse(Convert.ToString(cizgiDeg.Deger), out trendCizgi);

                        // "Belirsiz" matches no color in the painter, so such rows get a gray bar.
                        string trendYonNedir = yonDeg?.Deger?.ToString() ?? "Belirsiz";

                        yeniVeriler.Add((
                            sembol,
                            fiyat,
                            yuzde,
                            trendCizgi,
                            trendYonNedir,
                            kacBar
                        ));
                    }
                    catch { }
                }

                SafeInvoke(() =>
                {

                    // Layout is suspended while all rows are written and resumed once after the
                    // loop.
                    gridTumSemboller.SuspendLayout();

                    foreach (var veri in yeniVeriler)
                    {
                        // Adds a row if the symbol has none, so the cell writes never depend on
                        // the sync having added it.
                        int idx = FindOrAddRow(gridTumSemboller, veri.sembol, periyot);
                        var row = gridTumSemboller.Rows[idx];
                        // Written with the current culture and no format, so the sort handler's
                        // decimal.TryParse with the same culture reads it back.
                        row.Cells["SonFiyat"].Value = veri.fiyat.ToString();
                        row.Cells["YuzdeGun"].Value = veri.yuzde.ToString("0.00");
                        row.Cells["YuzdeGun"].Style.ForeColor =
                            veri.yuzde > 0 ? Color.LimeGreen : (veri.yuzde < 0 ? Color.Red : Color.Gray);



                        // Stored with current-culture formatting, which the painter's
                        // float.TryParse and the sort's decimal.TryParse read back.
                        row.Cells["TrendCizgi"].Value = veri.trendcizgi.ToString("0.00");
                        row.Cells["TrendYonNedir"].Value = veri.trendyonnedir;      // <-- Buradan sonra gridCompare/paint
                        row.Cells["TrendYonKacBar"].Value = veri.kacbar;
                    }

                    gridTumSemboller.ResumeLayout();
                    // Counts come only from symbols loaded in this run, not from every grid row.
                    var primler = yeniVeriler.Select(v => v.yuzde).ToList();
                    int yukselenler = primler.Count(v => v > 0);
                    int dusenler = primler.Count(v => v < 0);
                    int ayniKalan = primler.Count(v => v == 0);

                    // An average is taken only over a nonempty group, so an empty group reports 0
                    // instead of Average throwing on an empty sequence.
                    decimal yuksekOrtalama = yukselenler > 0 ? primler.Where(v => v > 0).Average() : 0m;
                    decimal dusukOrtalama = dusenler > 0 ? primler.Where(v => v < 0).Average() : 0m;

                    lblYukselen.Text = $"Yükselen Semboller : {yukselenler}   Ortalama Prim : %{yuksekOrtalama:0.00}";
                    lblDusen.Text = $"Düşen Semboller : {dusenler}   Ortalama Prim : %{dusukOrtalama:0.00}";
                    lblAyni.Text = $"Aynı Kalanlar : {ayniKalan}   Ortalama Prim : %0.0";

                    // Example: an average rise of 2.40 and an average fall of -1.10 give 2.40 -
                    // 1.10 = 1.30, shown as %+1.30 in green.
                    decimal primFarklari = yuksekOrtalama - Math.Abs(dusukOrtalama);
                    int toplam = yukselenler + dusenler + ayniKalan;
                    // Example: 120 up, 60 down and 20 unchanged out of 200 give 60, 30 and 10
                    // percent.
                    decimal oranYukselen = toplam > 0 ? ((decimal)yukselenler / toplam) * 100 : 0;
                    decimal oranAyni = toplam > 0 ? ((decimal)ayniKalan / toplam) * 100 : 0;
                    decimal oranDusen = toplam > 0 ? ((decimal)dusenler / toplam) * 100 : 0;

                    // Oran çubuğunu çiz (bar + sayı)
                    CizOranCubugu(oranYukselen, oranAyni, oranDusen);

                    // --- Endeks, Hangi sembole prim yazılıyorsa ilgili endeksi göster ---
                    string endeksKodu = null;
                    // IMKBH and IMKBX map to the same index. BIN has no entry, so it takes the
                    // else branch that blanks the index labels.
                    if (market == "IMKBH") endeksKodu = "IMKBX'XU100";
                    else if (market == "CRP") endeksKodu = "CRP'BTCUSDT";
                    else if (market == "VIP") endeksKodu = "VIP'VIP-X030";
                    else if (market == "FX") endeksKodu = "FX'EURUSD";
                    else if (market == "IMKBX") endeksKodu = "IMKBX'XU100";
                    else if (market == "KIYM") endeksKodu = "KIYM'GLD";
                    else if (market == "DFN") endeksKodu = "DFN'DJ30-A";

                    if (!string.IsNullOrEmpty(endeksKodu))
                    {
                        string sign = (primFarklari > 0m) ? "+" : "";
                        lblBeklenti.Text = $"Prim Farkları: %{sign}{primFarklari:0.00}";
                        lblBeklenti.ForeColor = primFarklari > 0m ? Color.LimeGreen : primFarklari < 0m ? Color.Red : Color.Gray;
                    }

                    if (!string.IsNullOrEmpty(endeksKodu))
                    {
                        try
                        {
                            // The index values are fetched here, inside the UI post, with the same
                            // cache-then-compute fallback as the symbols.
                            var endeksListe = _veriServisi.Getir(endeksKodu, periyot, "EndeksBilgi");

                            if (endeksListe == null || endeksListe.Count == 0)
                                endeksListe = IndikatorDataServis.HesaplaDegerler(_sistem, endeksKodu, periyot, _grafikServisi, 0, false, "FX'USDTRY", true, true, false, false, false, false);


                            // If neither source returns data, the labels keep whatever the last
                            // successful refresh showed.
                            if (endeksListe != null && endeksListe.Count > 0)
                            {
                                var fiyatDeg = endeksListe.FirstOrDefault(x => x.DegerAdi == "Kapanis");
                                var primDeg = endeksListe.FirstOrDefault(x => x.DegerAdi == "YuzdeGun");
                                var yorumDynyonNedirDeg = endeksListe.FirstOrDefault(x => x.SistemAdi == "trendyon" && x.DegerAdi == "TrendYonNedir");
                                var yorumDynyonCizgiDeg = endeksListe.FirstOrDefault(x => x.SistemAdi == "trendyon" && x.DegerAdi == "Cizgi");

                                // Missing values become 0 or "Belirsiz", so the index panel always
                                // gets a complete set of values.
                                decimal endeksFiyat = fiyatDeg != null ? Convert.ToDecimal(fiyatDeg.Deger) : 0m;
                                decimal endeksPrim = primDeg != null ? Convert.ToDecimal(primDeg.Deger) : 0m;
                                string endeksYorum = yorumDynyonNedirDeg?.Deger?.ToString() ?? "Belirsiz";
                                float endeksCizgi = yorumDynyonCizgiDeg != null ? Convert.ToSingle(yorumDynyonCizgiDeg.Deger) : 0f;

                                lblEndeksBaslik.Text = endeksKodu ?? "";
                                lblEndeksFiyat.Text = $"{endeksFiyat:0.00}";
                                lblEndeksPrim.Text = $"%{endeksPrim:0.00}";
                                lblEndeksPrim.ForeColor = endeksPrim > 0 ? Color.LimeGreen : endeksPrim < 0 ? Color.Red : Color.Gray;
                                CizEndeksTrendBar(endeksCizgi, endeksYorum);
                            }
                        }
                        catch
                        {
                            // Any exception while loading or converting the index data leaves only
                            // this message in the title.
                            lblEndeksBaslik.Text = endeksKodu + " verisi alınamadı";
                        }
                    }
                    else
                    {
                        lblEndeksBaslik.Text = "";
                        lblEndeksFiyat.Text = "";
                        lblEndeksPrim.Text = "";
                        pnlEndeksTrend.Controls.Clear(); // Gerekirse trend panelini temizle
                    }

                    try
                    {
                        int yeniSure;
                        int sembolCount = yeniVeriler.Count;
                        // Example: 250 loaded symbols give 20 seconds; the tiers are under 100 →
                        // 10, under 300 → 20, under 600 → 30, otherwise 45.
                        if (sembolCount < 100)
                            yeniSure = 10;
                        else if (sembolCount < 300)
                            yeniSure = 20;
                        else if (sembolCount < 600)
                            yeniSure = 30;
                        else
                            yeniSure = 45;

                        // Kullanıcı süreyi elle değiştirdiyse otomatik yazmasın
                        SafeInvoke(() =>
                        {
                            if (!_manuelSureSecildi)
                            {
                                numSaniye.Value = yeniSure;
                                otoTimer.Interval = yeniSure * 1000;
                            }
                        });
                    }
                    catch { }

                    // En Yüksek Hacimli Semboller
                    GuncelleEnYuksekHacim(market, periyot);
                    // The status shows the local time of completion as HH:mm:ss.
                    _lblDurum.Text = "Son güncelleme: " + DateTime.Now.ToString("HH:mm:ss");
                    _isRefreshing = false;
                    // This block already runs on the UI thread, so a pending rerun is started
                    // directly, and GridDoldur sets _isRefreshing again at once.
                    if (_yenidenDoldur) { _yenidenDoldur = false; GridDoldur(); }
                });
            });
        }
        /// <summary>
        /// Linear search on the Sembol cell. It returns the first match, or else the index Rows.Add
        /// gives a new row whose value cells are empty.
        /// </summary>
        private int FindOrAddRow(DataGridView grid, string sembol, string periyot)
        {
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.Cells["Sembol"].Value?.ToString() == sembol)
                    return row.Index;
            }
            return grid.Rows.Add(sembol, periyot, "", "");
        }
        /// <summary>
        /// Runs an action on the UI thread: from a worker it is posted with BeginInvoke, and on the
        /// UI thread it runs at once. Nothing runs once closing has started or before the handle
        /// exists, and exceptions from posting, or from an action run directly, are swallowed.
        /// </summary>
        private void SafeInvoke(Action action)
        {
            if (_isClosing || !this.IsHandleCreated) return;
            try
            {
                if (this.InvokeRequired)
                    this.BeginInvoke(action);
                else
                    action();
            }
            catch { }
        }
        /// <summary>
        /// Reads a value on the UI thread; from a worker, Invoke blocks until the UI thread has run
        /// func. Any exception yields default(T), which is null for the string reads here, and
        /// callers replace that with their fallbacks.
        /// </summary>
        private T SafeGet<T>(Func<T> func)
        {
            try
            {
                if (this.InvokeRequired)
                    return (T)this.Invoke(func);
                else
                    return func();
            }
            catch { return default(T); }
        }
        /// <summary>
        /// Draws the three-part ratio bar by sizing docked panels rather than by painting. The
        /// arguments are percentages of the loaded symbols.
        /// </summary>
        private void CizOranCubugu(decimal oranYukselen, decimal oranAyni, decimal oranDusen)
        {
            // İlk defa çizilecekse panelleri oluştur
            if (!_oranCubuguHazir)
            {
                pnlOranCizgi.Controls.Clear();
                _barYukselen = new Panel { BackColor = Color.LimeGreen, Dock = DockStyle.Left };
                _barAyni = new Panel { BackColor = Color.Gray, Dock = DockStyle.Left };
                _barDusen = new Panel { BackColor = Color.Red, Dock = DockStyle.Left };

                _lblYukselenOran = new Label
                {
                    ForeColor = Color.White,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Segoe UI", 8, FontStyle.Bold)
                };
                _lblAyniOran = new Label
                {
                    ForeColor = Color.White,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Segoe UI", 8, FontStyle.Bold)
                };
                _lblDusenOran = new Label
                {
                    ForeColor = Color.White,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Segoe UI", 8, FontStyle.Bold)
                };

                _barYukselen.Controls.Add(_lblYukselenOran);
                _barAyni.Controls.Add(_lblAyniOran);
                _barDusen.Controls.Add(_lblDusenOran);

                // All three dock Left, and the last one added docks first, so from left to right
                // the order is rising (green), falling (red), unchanged (gray).
                pnlOranCizgi.Controls.Add(_barAyni);
                pnlOranCizgi.Controls.Add(_barDusen);
                pnlOranCizgi.Controls.Add(_barYukselen);

                _oranCubuguHazir = true;
            }

            // Barların genişlikleri
            int totalWidth = pnlOranCizgi.Width;
            // Example: ratios of 60, 30 and 10 on a 300-pixel panel give 180, 90 and 30 pixels;
            // truncation can leave a few pixels free at the right edge.
            int yukselenWidth = (int)(totalWidth * (double)(oranYukselen / 100m));
            int ayniWidth = (int)(totalWidth * (double)(oranAyni / 100m));
            int dusenWidth = (int)(totalWidth * (double)(oranDusen / 100m));

            // Minimum 1px garanti
            if (yukselenWidth < 1) yukselenWidth = 1;
            if (ayniWidth < 1) ayniWidth = 1;
            if (dusenWidth < 1) dusenWidth = 1;

            _barAyni.Width = ayniWidth;
            _barDusen.Width = dusenWidth;
            _barYukselen.Width = yukselenWidth;

            // Sonrasında sayı texti,
            _lblYukselenOran.Text = oranYukselen > 0 ? "%" + oranYukselen.ToString("0.0") : "";
            // As with the rising label, each label is blank for a zero share and otherwise shows
            // one decimal, e.g. %30.0.
            _lblDusenOran.Text = oranDusen > 0 ? "%" + oranDusen.ToString("0.0") : "";
            _lblAyniOran.Text = oranAyni > 0 ? "%" + oranAyni.ToString("0.0") : "";

            pnlOranCizgi.Invalidate();
        }
        /// <summary>
        /// Shared by all instances: the invariant culture formats the bar percentages, and both
        /// fonts are reused by every paint instead of being created per cell.
        /// </summary>
        static readonly CultureInfo _inv = CultureInfo.InvariantCulture;
        static readonly Font _endeksFont = new Font("Segoe UI", 9F, FontStyle.Bold);
        static readonly Font _trendFont = new Font("Segoe UI", 9F, FontStyle.Regular);
        /// <summary>
        /// Does not draw by itself. It clamps the value to 0–100, picks the same direction color as
        /// the grid painter, stores the three in pnlEndeksTrend.Tag and invalidates, so the drawing
        /// happens in PnlEndeksTrend_Paint on the next paint.
        /// </summary>
        private void CizEndeksTrendBar(float value, string yon)
        {
            if (value < 0f) value = 0f; else if (value > 100f) value = 100f;
            Color renk = Color.Gray;
            string yonU = yon.ToUpperInvariant();
            if (yonU == "BOĞA") renk = Color.LimeGreen;
            else if (yonU == "AYI") renk = Color.Red;
            else if (yonU == "AYI KARARSIZ") renk = Color.SeaGreen;
            else if (yonU == "BOĞA KARARSIZ") renk = Color.IndianRed;
            else if (yonU == "BOĞA AŞIRI ALIŞ") renk = Color.Orange;
            else if (yonU == "AYI AŞIRI SATIŞ") renk = Color.Blue;

            pnlEndeksTrend.Tag = new Tuple<float, string, Color>(value, yon, renk);

            if (!_paintAttached)
            {
                pnlEndeksTrend.Paint += PnlEndeksTrend_Paint;
                _paintAttached = true;
            }
            pnlEndeksTrend.Invalidate();
        }

        /// <summary>
        /// Draws from the Tag only; before the first CizEndeksTrendBar the Tag is null and nothing
        /// is drawn. Sizing follows the grid painter: oversold fills the panel, and other values
        /// get at least 1 percent of the width, e.g. 40 on a 250-pixel panel gives 100 pixels.
        /// </summary>
        private void PnlEndeksTrend_Paint(object sender, PaintEventArgs e)
        {
            var panel = (Panel)sender;
            var tag = panel.Tag as Tuple<float, string, Color>;
            if (tag == null) return;
            float value = tag.Item1;
            string yon = tag.Item2;
            Color barColor = tag.Item3;

            float displayValue = (yon.ToUpperInvariant() == "AYI AŞIRI SATIŞ") ? 100f : (value < 1f ? 1f : value);

            int PW = panel.Width, PH = panel.Height;
            int barWidth = (int)(PW * (displayValue / 100f));
            using (var brush = new SolidBrush(barColor))
                e.Graphics.FillRectangle(brush, 0, 2, barWidth, PH - 4);

            string text = "%" + value.ToString("0.00", _inv);
            TextRenderer.DrawText(
                e.Graphics, text, _endeksFont,
                new Rectangle(0, 0, PW, PH),
                Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
            );
        }
        /// <summary>
        /// The tour is built on first use and reused; each press calls Start on the same tour
        /// again.
        /// </summary>
        private void StartPiyasalarTour()
        {
            // Without a hosting form there is nothing to overlay, so the button does nothing.
            var form = this.FindForm();
            if (form == null) return;

            if (_tour == null)
            {
                var steps = new List<CoachTourStep>
{
    new CoachTourStep {
        Target = _btnHelpTour,
        Title = "Yardım Turu",
        Body  = "Bu tur, Piyasalar ekranındaki ana bölümleri hızlıca tanıtır."
    },
    new CoachTourStep {
        Target = chkOto,
        Title = "Oto Güncelle",
        Body  = "Açıksa belirlediğin saniyede bir veriler otomatik güncellenir."
    },
    new CoachTourStep {
        Target = numSaniye,
        Title = "Güncelleme Süresi",
        Body  = "Oto güncelleme aralığını saniye olarak ayarlarsın."
    },
    new CoachTourStep {
        Target = btnGuncelle,
        Title = "Manuel Güncelle",
        Body  = "Oto kapalıyken verileri elle yenilersin."
    },
    new CoachTourStep {
        Target = cmbMarket,
        Title = "Market Seçimi",
        Body  = "IMKBH/FX/CRP gibi marketi seçersin. Seçim değişince liste güncellenir."
    },
    new CoachTourStep {
        Target = cmbPeriyot,
        Title = "Periyot Seçimi",
        Body  = "1-240 dakika, G/H/A gibi periyotları seçersin."
    },
    new CoachTourStep {
        Target = gridTumSemboller,
        Title = "Tüm Semboller",
        Body  = "Sembol’e tıklarsan DetayForm açılır. TrendCizgi’ye tıklarsan TrendYonPeriyotlar açılır."
    },
    new CoachTourStep {
        Target = pnlOranCizgi,
        Title = "Oran Çubuğu",
        Body  = "Yükselen/Aynı/Düşen oran dağılımını görsel olarak gösterir."
    },
    new CoachTourStep {
        Target = pnlEndeksTrend,
        Title = "Endeks Trend Barı",
        Body  = "Seçilen marketin endeks/benchmark trend değerini bar olarak gösterir."
    },
    new CoachTourStep {
        Target = lstHacim,
        Title = "Hacim Listesi",
        Body  = "En yüksek hacimli semboller. Çift tıklarsan DetayForm açılır."
    }
};


                // Null target'ı ayıkla
                steps = steps.Where(x => x.Target != null || x.DynamicTarget != null).ToList();

                // The tour is bound to the form found on first use.
                _tour = new CoachTour(form, steps);
            }

            // Overlay'ı form üstüne bindirmek için UI thread'de Start
            form.BeginInvoke(new Action(() => _tour.Start()));
        }
        /// <summary>
        /// A null list becomes an empty one and a negative index becomes 0; the index is not
        /// checked against the list length.
        /// </summary>
        public void SetSembolListesi(List<string> semboller, int aktifIndex)
        {
            _sembolListesi = semboller ?? new List<string>();
            _aktifIndex = Math.Max(0, aktifIndex);
        }
        /// <summary>
        /// Runs on its own task after each refresh, independent of _isRefreshing. For each symbol
        /// it takes the last bar's volume and close, adds the daily change from _sistem, and posts
        /// the 15 largest volumes to lstHacim.
        /// </summary>
        private void GuncelleEnYuksekHacim(string market, string periyot)
        {
            

            Task.Run(() =>
            {
                List<(string sembol, float hacim, float fiyat, float gunyuzde)> liste = new List<(string, float, float, float)>();
                try
                {
                    // For VIP only names containing "VIP" are kept; other markets take the full
                    // list.
                    var semboller = GrafikServisi.GetAllHisseSembolleri(market, "")
                        .Where(s => market != "VIP" || s.Contains("VIP"))
                        .ToArray();
                    foreach (var sembol in semboller)
                    {
                        if (_isClosing) break;
                        var grafik = _grafikServisi.GrafikVerileriniAl(_sistem, market + "'" + sembol, periyot, 1, false, true);
                        // Symbols without volume data are left out of the ranking.
                        if (grafik?.V == null || grafik.V.Count == 0) continue;
                        var hacim = grafik.V?.Count > 0 ? grafik.V[grafik.V.Count - 1] : 0f;
                        var fiyat = grafik.C?.Count > 0 ? grafik.C[grafik.C.Count - 1] : 0f;
                        float gunyuzde = 0f;
                        try
                        {
                            // A failing or null daily change counts as 0 and does not drop the
                            // symbol.
                            var result = _sistem?.YuzdeGun(market + "'" + sembol);
                            if (result != null)
                                gunyuzde = Convert.ToSingle(result);
                        }
                        catch
                        {
                            gunyuzde = 0f;
                        }
                        liste.Add((sembol, hacim, fiyat, gunyuzde));
                    }
                }
                catch { }
                // Any failure while listing or loading ends the scan, but the symbols gathered so
                // far are still ranked. Example: 40 symbols give the 15 with the largest last
                // volume, highest first.
                var enYuksekHacimliler = liste.OrderByDescending(x => x.hacim).Take(15).ToList();
                SafeInvoke(() =>
                {
                    // A refresh started for a market or period that is no longer selected ends
                    // after the newer one, so its result is dropped.
                    if ((cmbMarket.SelectedItem?.ToString() ?? "IMKBH") != market
                        || (cmbPeriyot.SelectedItem?.ToString() ?? "G") != periyot)
                        return;
                    // BeginUpdate and EndUpdate keep the list from redrawing while it is rebuilt.
                    lstHacim.BeginUpdate();
                    lstHacim.Items.Clear();
                    foreach (var item in enYuksekHacimliler)
                    {
                        var listItem = new ListViewItem(item.sembol);
                        listItem.SubItems.Add(item.hacim.ToString("N0"));
                        listItem.SubItems.Add(item.fiyat.ToString("0.00"));
                        listItem.SubItems.Add(item.gunyuzde.ToString("0.00") + "%");
                        // Needed so that the per-subitem color on the percent column is used
                        // instead of the item's color.
                        listItem.UseItemStyleForSubItems = false;
                        listItem.SubItems[3].ForeColor =
                            item.gunyuzde > 0 ? Color.LimeGreen :
                            item.gunyuzde < 0 ? Color.Red : Color.Gray;
                        lstHacim.Items.Add(listItem);
                    }
                    lstHacim.EndUpdate();
                });
            });
        }
        /// <summary>
        /// AnaForm calls these as its markets tab is selected or left: the auto-refresh timer runs
        /// only while the tab is shown, and only if auto refresh is switched on.
        /// </summary>
        public void ResumeTopCycle()
        {
            // A closing control never restarts the timer.
            if (!_isClosing && chkOto.Checked) otoTimer.Start();
        }

        public void PauseTopCycle()
        {
            // Stopping the timer does not cancel a refresh already running.
            otoTimer.Stop();
        }

        public void NotifyClosing()
        {
            // Set before the timer is stopped so that running loops and pending posts see it;
            // nothing clears it again.
            _isClosing = true;
            otoTimer?.Stop();
        }
    }
}
