/*
 * Builds a filter-selection screen for scans. It fills two checked lists: filters the user saved,
 * loaded and written through FiltreManager, and ready-made upward presets from HazirFiltreManager,
 * sorted by name. A right panel holds a search box, a currency/ratio picker and a button for a
 * guided tour. A button row adds, edits, deletes, copies and clears filters. It also starts a
 * scan, either over all results or over the symbols the checked filters share. `_aktifListe`
 * records which list last took focus, which decides where edit and copy read their row from. The
 * search rebuilds both lists and keeps check marks by filter name, including names the current
 * search hides.
 */
using ideal.Domain;
using ideal.Services;
using ideal.CoachMark;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ideal.Views
{
    /// <summary>
    /// Hosts the whole filter screen and fills its parent, since the constructor sets `Dock =
    /// DockStyle.Fill`.
    /// </summary>
    public class SuperTaramaControl : UserControl
    {
        private SplitContainer sc;
        /// <summary>
        /// Saved filters. Check marks choose what to scan or delete, and the single highlighted row
        /// chooses what to edit or copy.
        /// </summary>
        private CheckedListBox lbFiltreler;
        /// <summary>
        /// Preset upward filters. Check marks choose what to scan, and the highlighted row chooses
        /// what to edit or copy. This list is never a delete target.
        /// </summary>
        private CheckedListBox lbHazirFiltreYukselis;
        private ComboBox cmbOranSembol;
        private Button btnYeni;
        private Button btnDuzenle;
        private Button btnSil;
        private Button btnTaraBirlesik;
        private Button btnTaraKesisim;
        private Button btnSecimiTemizle;
        private Button btnKopyala;
        /// <summary>
        /// Data service passed on unchanged to each TaramaForm that Tara opens. This control uses
        /// it for nothing else.
        /// </summary>
        private readonly VeriYonetimServisi _veriServisi;
        /// <summary>
        /// Set only by the two lists' Enter handlers and reset to None after clear, edit, delete
        /// and reset, so edit and copy act on the list the user last stepped into.
        /// </summary>
        private AktifListe _aktifListe = AktifListe.None;
        private TextBox txtAra;
        private Label _lblKayitliBaslik, _lblHazirYukselisBaslik;

        /// <summary>
        /// Built on the first tour request and reused after that, so its steps are created once per
        /// control.
        /// </summary>
        private CoachTour _tour;
        private Button _btnTur;

        /// <summary>
        /// In-memory copy of the saved filters. Every change is applied here, then the whole list
        /// is written with FiltreManager.Kaydet and reloaded.
        /// </summary>
        private List<Filtre> _filtreler = new List<Filtre>();
        /// <summary>
        /// Mirrors the combo box text. GetOranliDurum turns it into the flag and symbol handed to
        /// the scan form.
        /// </summary>
        private string _oranSecim = "Orjinal";
        private List<Filtre> _hazirFiltreler = new List<Filtre>();
        /// <summary>
        /// Names of checked saved filters that the current search hides. UygulaArama adds them back
        /// when they show again. The set compares names case-insensitively.
        /// </summary>
        private readonly HashSet<string> _kayitliGizliSecilen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Same as the saved set, but for checked presets hidden by the search.
        /// </summary>
        private readonly HashSet<string> _hazirGizliSecilen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Preset tooltip. It stays up for 20 seconds and shows after 250 ms, and ShowAlways lets
        /// it appear even when the control's form is not active.
        /// </summary>
        private readonly ToolTip _ttHazir = new ToolTip { AutoPopDelay = 20000, InitialDelay = 250, ReshowDelay = 80, ShowAlways = true };

        /// <summary>
        /// Index of the preset row whose tooltip was last handled. The value -1 means none, so the
        /// next hover over any row is processed.
        /// </summary>
        private int _lastHazirTipIndex = -1;
        /// <summary>
        /// Tooltip text keyed by preset name, compared case-insensitively. Presets without an entry
        /// show no tooltip.
        /// </summary>
        private readonly Dictionary<string, string> _hazirTooltip = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Harmonic_BullishGartley"] = "Bullish Gartley harmonik formasyon filtresi.",
            ["Formasyon_Boğa_TOBO"] = "TOBO (Ters Omuz-Baş-Omuz) boğa formasyonu arar.",
            ["Pivot1453_AnaSeviyeYukarıKıranlarOncekiBar"] = "Önceki barda Pivot1453 ana seviyesini yukarı kıranlar.",
        };

        public SuperTaramaControl(VeriYonetimServisi veriServisi)
        {
            // Stored before BuildUi so the service is in place before any button can start a scan.
            _veriServisi = veriServisi;
            Dock = DockStyle.Fill;

            BackColor = Color.FromArgb(28, 31, 38);
            // BuildUi must run before both loaders, because they fill list boxes and header labels
            // that BuildUi creates. `_lblKayitliBaslik` and `_lblHazirYukselisBaslik` come from
            // its out parameters.
            BuildUi();
            LoadFiltersToUi();
            LoadHazirFiltersToUi();
        }

        /// <summary>
        /// Creates every control. The top 80% of the height holds the two filter panels (40% each)
        /// and the right panel (20%). The bottom 20% holds a seven-column command row. The click
        /// and tooltip handlers are wired at the end.
        /// </summary>
        private void BuildUi()
        {
            BackColor = Color.FromArgb(28, 31, 38);

            var rootLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = Color.FromArgb(28, 31, 38)
            };
            // Splits the height 80/20 between the filter area and the command buttons.
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 80));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 20));

            var bottomLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = Color.FromArgb(28, 31, 38)
            };
            bottomLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            bottomLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            bottomLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));

            // Kayıtlı Filtreler
            var panelRecords = CreateFilterPanel("Kayıtlı Filtreler", Color.FromArgb(0, 188, 212), out _lblKayitliBaslik);
            // The saved list gets white text and the header label through the out parameter.
            // LoadFiltersToUi later writes the count into that label.
            lbFiltreler = CreateCheckedList(Color.White);
            lbFiltreler.DisplayMember = "Ad";
            panelRecords.Controls.Add(lbFiltreler);
            // Bringing the Fill-docked list to the front makes it dock last, so it takes only the
            // space left under the Top-docked header. Without this, it would lie under the header.
            lbFiltreler.BringToFront();
            // A single highlighted row gives FiltreDuzenle and FiltreKopyala exactly one target,
            // independent of the check marks.
            lbFiltreler.SelectionMode = SelectionMode.One;


            // Hazır Yükseliş Filtreleri (Bullish)
            var hazirLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 1,
                BackColor = Color.FromArgb(28, 31, 38)
            };
            // A one-row layout wrapping the preset panel, placed in the middle column.
            hazirLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var panelHazirYukselis = CreateFilterPanel("Hazır Yükseliş Filtreleri", Color.FromArgb(76, 175, 80), out _lblHazirYukselisBaslik);
            lbHazirFiltreYukselis = CreateCheckedList(Color.LightGreen);
            panelHazirYukselis.Controls.Add(lbHazirFiltreYukselis);
            // Same docking order as the saved list: the list must dock after the header so it
            // fills only the remaining area.
            lbHazirFiltreYukselis.BringToFront();
            hazirLayout.Controls.Add(panelHazirYukselis, 0, 0);

            // Repeats the CheckOnClick already set by CreateCheckedList, so one click toggles a
            // check mark.
            lbHazirFiltreYukselis.CheckOnClick = true;
            lbHazirFiltreYukselis.DisplayMember = "Ad";


            // Entering a list makes it the active one and clears the other list's highlight. This
            // way at most one highlighted row is visible when Edit or Copy is pressed.
            lbFiltreler.Enter += (s, e) =>
            {
                _aktifListe = AktifListe.Kayitli;
                lbHazirFiltreYukselis.ClearSelected();
            };
            lbHazirFiltreYukselis.Enter += (s, e) =>
            {
                _aktifListe = AktifListe.HazirYukselis;
                lbFiltreler.ClearSelected();
            };
            // Hover tooltips are per row, so they are chosen in the mouse-move handler rather than
            // set once for the whole control.
            lbHazirFiltreYukselis.MouseMove += LbHazirFiltreYukselis_MouseMove;
            // Hides the tooltip as the pointer leaves. `_lastHazirTipIndex` keeps its value here
            // and is cleared only when a move lands outside any row.
            lbHazirFiltreYukselis.MouseLeave += (s, e) => _ttHazir.Hide(lbHazirFiltreYukselis);

            // ==== Sağdaki filtre seçimi (ideal gibi: Oran/EUR ihtiyacı -> Orjinal mı Oran mı) ====

            var rightPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(20),
                BackColor = Color.FromArgb(40, 44, 52)
            };

            var lblType = new Label
            {
                Text = "" + (char)0xF272 + "  SÜPER TARAMA",
                Font = new Font("Segoe MDL2 Assets", 13f, FontStyle.Regular),
                ForeColor = Color.White,
                Dock = DockStyle.Top,
                Height = 30,
                Padding = new Padding(2, 2, 0, 0),
                TextAlign = ContentAlignment.MiddleLeft
            };

            var lblInfo = new Label
            {
                Text = "",
                Font = new Font("Segoe UI Semibold", 10f, FontStyle.Italic),
                ForeColor = Color.FromArgb(0, 188, 212),
                AutoSize = true,
                MaximumSize = new Size(200, 0),
                Dock = DockStyle.Top,
                Height = 20
            };

            // ---- Oran/EUR seçimi
            cmbOranSembol = new ComboBox
            {
                Width = 160,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 9f),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(60, 63, 70)
            };
            // The item texts must match the case labels in GetOranliDurum. Any other text falls to
            // the default branch and disables the ratio.
            cmbOranSembol.Items.AddRange(new object[] { "Orjinal", "USD", "EUR", "ALTIN", "GÜMÜŞ", "ENDEKS" });
            cmbOranSembol.SelectedIndex = 0;
            // The selection is copied into `_oranSecim` at once. Tara reads that field, not the
            // combo box. A null selection falls back to "Orjinal".
            cmbOranSembol.SelectedIndexChanged += (s, e) =>
            {
                _oranSecim = cmbOranSembol.SelectedItem?.ToString() ?? "Orjinal";
            };

            var oranLabel = new Label
            {
                Text = "💱 Taranacak Para Birimi:",
                ForeColor = Color.White,
                Width = 150,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };

            var oranPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 45,
            };
            oranPanel.Controls.Add(oranLabel);
            oranPanel.Controls.Add(cmbOranSembol);

            // ---- Arama
            var lblSearch = new Label
            {
                Text = "🔍 Filtre Ara",
                ForeColor = Color.FromArgb(200, 200, 200),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Dock = DockStyle.Top,
                Height = 18
            };

            // Each text change runs UygulaArama through TxtAra_TextChanged.
            // ResetAramaVeListeyiYenile detaches this handler while it clears the text.
            txtAra = new TextBox
            {
                Width = 200,
                Height = 24,
                Dock = DockStyle.Top,
                Margin = new Padding(0, 6, 0, 6),
                Font = new Font("Segoe UI", 9f),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(60, 63, 70),
                BorderStyle = BorderStyle.FixedSingle
            };
            txtAra.TextChanged += TxtAra_TextChanged;

            var searchSpacer = new Panel
            {
                Dock = DockStyle.Top,
                Height = 20,
                BackColor = Color.Transparent
            };

            // sıra (üstten alta)
            rightPanel.Controls.Add(txtAra);
            // Controls docked Top are laid out starting from the last one added. So the add order
            // here is the reverse of the visual order, which runs from the title down to the
            // search box. Changing the order moves the controls.
            rightPanel.Controls.Add(lblSearch);
            rightPanel.Controls.Add(searchSpacer);
            rightPanel.Controls.Add(oranPanel);
            rightPanel.Controls.Add(lblInfo);
            rightPanel.Controls.Add(lblType);
			
			// Kullanım Turu (CoachTour)
_btnTur = new Button
{
    Text = "❔ Kullanım Turu",
    Height = 32,
    Dock = DockStyle.Bottom,
    FlatStyle = FlatStyle.Flat,
    BackColor = Color.FromArgb(0, 188, 212),
    ForeColor = Color.White
};
// Removes the flat button's border. The tour button is Bottom-docked and stays at the foot of the
// right panel.
_btnTur.FlatAppearance.BorderSize = 0;
_btnTur.Click += (s, e) => StartCoachTour();
rightPanel.Controls.Add(_btnTur);
			

            // Column 0 holds saved filters, column 1 holds presets, and column 2 holds the search,
            // currency and tour controls.
            bottomLayout.Controls.Add(panelRecords, 0, 0);
            bottomLayout.Controls.Add(hazirLayout, 1, 0);
            bottomLayout.Controls.Add(rightPanel, 2, 0);
            // Not: rootLayout add at bottom

            // 2) Alt Komutlar (7 sütunlu)
            var buttonPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 7,
                Padding = new Padding(5),
                BackColor = Color.FromArgb(36, 39, 46)
            };
            // Seven equal columns, each 100/7 ≈ 14.285714 percent, one per command button.
            for (int c = 0; c < 7; c++)
                buttonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 14.285714f));

            btnYeni = CreateButton("Yeni", "", Color.FromArgb(0, 150, 136));
            btnDuzenle = CreateButton("Düzenle", "", Color.FromArgb(33, 150, 243));
            btnSil = CreateButton("Sil", "", Color.FromArgb(233, 30, 99));
            btnTaraBirlesik = CreateButton("Tara (Tüm Sonuçlar)", "", Color.FromArgb(255, 152, 0));
            btnTaraKesisim = CreateButton("Tara Ortak Semboller", "", Color.FromArgb(255, 193, 7));
            btnSecimiTemizle = CreateButton("Seçimleri Temizle", "", Color.FromArgb(120, 120, 120));
            btnKopyala = CreateButton("Kopyala", "", Color.FromArgb(96, 125, 139));

            // Left-to-right placement of the buttons, which differs from the order they were
            // created in.
            buttonPanel.Controls.Add(btnSecimiTemizle, 0, 0);
            buttonPanel.Controls.Add(btnYeni, 1, 0);
            buttonPanel.Controls.Add(btnDuzenle, 2, 0);
            buttonPanel.Controls.Add(btnSil, 3, 0);
            buttonPanel.Controls.Add(btnKopyala, 4, 0);
            buttonPanel.Controls.Add(btnTaraKesisim, 5, 0);
            buttonPanel.Controls.Add(btnTaraBirlesik, 6, 0);

            // ANA YERLEŞİM
            rootLayout.Controls.Add(bottomLayout, 0, 0);
            rootLayout.Controls.Add(buttonPanel, 0, 1);
            Controls.Add(rootLayout);

            // Event handlers
            btnYeni.Click += (s, e) => FiltreEkle();
            // Scanning passes `kesisim` to Tara: false for all matching symbols, true for symbols
            // common to the checked filters.
            btnDuzenle.Click += (s, e) => FiltreDuzenle();
            btnSil.Click += (s, e) => FiltreSil();
            btnTaraBirlesik.Click += (s, e) => Tara(false);
            btnTaraKesisim.Click += (s, e) => Tara(true);
            btnSecimiTemizle.Click += (s, e) => SecimiTemizle();
            btnKopyala.Click += (s, e) => FiltreKopyala();

            // Tooltipler
            var toolTips = new ToolTip();
            // This second ToolTip instance covers only the command buttons. Preset rows use
            // `_ttHazir`.
            toolTips.SetToolTip(btnTaraBirlesik, "Seçili filtrelerin koşullarını sağlayan TÜM sembolleri getirir.");
            toolTips.SetToolTip(btnTaraKesisim, "1 den fazla seçimin koşullarını sağlayan ORTAK sembolleri getirir.");
            toolTips.SetToolTip(btnYeni, "Yeni bir tarama filtresi oluştur.");
            toolTips.SetToolTip(btnSecimiTemizle, "Seçimleri Temizler");
            toolTips.SetToolTip(btnKopyala, "Seçilmiş Filtreyi yeni adla kopyasını alabilirsiniz.");
        }

        /// <summary>
        /// Shows the tooltip for the preset row under the pointer. Each move is resolved to a row
        /// index. Nothing is done while the pointer stays on the same row, so the tooltip is not
        /// reset on every pixel. A row whose name has no non-blank entry in `_hazirTooltip` hides
        /// the tooltip instead.
        /// </summary>
        private void LbHazirFiltreYukselis_MouseMove(object sender, MouseEventArgs e)
        {
            // `IndexFromPoint` returns a negative index when the point is below the last item or
            // on empty space.
            var idx = lbHazirFiltreYukselis.IndexFromPoint(e.Location);
            if (idx < 0)
            {
                // Resetting to -1 means that returning to the previous row counts as a change and
                // shows its tooltip again.
                _lastHazirTipIndex = -1;
                _ttHazir.Hide(lbHazirFiltreYukselis);
                return;
            }

            // After this line the index is recorded even if the lookups below find no text. Later
            // moves on the same row then return here without trying again.
            if (idx == _lastHazirTipIndex) return;
            _lastHazirTipIndex = idx;

            var it = lbHazirFiltreYukselis.Items[idx];
            // List items are Filtre objects, so their Ad is the key. Any other item falls back to
            // its ToString text.
            var name = it is ideal.Domain.Filtre f ? (f.Ad ?? "") : (it?.ToString() ?? "");
            if (string.IsNullOrWhiteSpace(name))
            {
                _ttHazir.Hide(lbHazirFiltreYukselis);
                return;
            }

            // The lookup ignores case because `_hazirTooltip` was built with OrdinalIgnoreCase.
            if (!_hazirTooltip.TryGetValue(name, out var tip))
            {
                _ttHazir.Hide(lbHazirFiltreYukselis);
                return;
            }

            if (string.IsNullOrWhiteSpace(tip))
            {
                _ttHazir.Hide(lbHazirFiltreYukselis);
                return;
            }

            // Assigning the text to the list box lets the ToolTip show it under its delay
            // settings.
            _ttHazir.SetToolTip(lbHazirFiltreYukselis, tip);
        }

        /// <summary>
        /// Builds a bordered panel with a 28-pixel header: an icon on the left, chosen from the
        /// heading, and the heading text colored with `renk`. The heading label goes back to the
        /// caller through `titleLabel` so the caller can add a count to it later. The caller adds
        /// its own Fill-docked content.
        /// </summary>
        private Panel CreateFilterPanel(string baslik, Color renk, out Label titleLabel)
        {
            // Chooses the icon by testing the heading for three words in turn. The last value is
            // the fallback when none of them matches.
            string iconChar =
                baslik.Contains("Yükseliş") ? "" :
                baslik.Contains("Düşüş") ? "" :
                baslik.Contains("Kayıt") ? "" :
                "";

            Panel panel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(5, 0, 5, 5),
                BackColor = Color.FromArgb(36, 39, 46)
            };
            Label lblIcon = new Label
            {
                Text = iconChar,
                Font = new Font("Segoe MDL2 Assets", 10f, FontStyle.Regular),
                ForeColor = renk,
                AutoSize = true,
                Dock = DockStyle.Left,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(0, 8, 0, 0),
                BackColor = Color.FromArgb(36, 39, 46)
            };

            Label lblText = new Label
            {
                Text = baslik,
                Font = new Font("Segoe UI Semibold", 10f),
                ForeColor = renk,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(2, 4, 0, 0),
                BackColor = Color.FromArgb(36, 39, 46)
            };


            // Draws an underline along the bottom pixel row of the heading in the accent color at
            // alpha 80. The pen is disposed after each paint.
            lblText.Paint += (s, e) =>
            {
                using (Pen p = new Pen(Color.FromArgb(80, renk), 1.2f))
                    e.Graphics.DrawLine(p, 0, lblText.Height - 1, lblText.Width, lblText.Height - 1);
            };

            // The text label is added before the icon. Docking then lays out the Left-docked icon
            // first, and the Fill text takes the rest of the header.
            var top = new Panel { Dock = DockStyle.Top, Height = 28 };
            top.Controls.Add(lblText);
            top.Controls.Add(lblIcon);
            panel.Controls.Add(top);
			
			 // Returned so the loaders can rewrite the heading with the item count.
			 titleLabel = lblText;
            return panel;
        }
        /// <summary>
        /// Shared style for both filter lists. CheckOnClick makes one click toggle a check mark.
        /// </summary>
        private CheckedListBox CreateCheckedList(Color renk)
        {
            return new CheckedListBox
            {
                Dock = DockStyle.Fill,
                CheckOnClick = true,
                BackColor = Color.FromArgb(45, 48, 55),
                ForeColor = renk,
                BorderStyle = BorderStyle.None
            };
        }

        /// <summary>
        /// Makes a command button whose text is the icon, two spaces and the label. Every caller
        /// here passes an empty icon. AutoSize with Left|Right anchoring makes the button grow and
        /// shrink with its content while stretching across its table cell.
        /// </summary>
        private Button CreateButton(string text, string icon, Color color)
        {
            return new Button
            {
                Text = $"{icon}  {text}",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                BackColor = color,
                ForeColor = Color.White,
                Font = new Font("Segoe MDL2 Assets", 12f, FontStyle.Regular),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, -10, 10, 4),
                Margin = new Padding(4),
                FlatAppearance = { BorderSize = 0 },
                Anchor = AnchorStyles.Left | AnchorStyles.Right
            };
        }

        /// <summary>
        /// Reloads saved filters from FiltreManager and rebuilds the list without any search
        /// filter. It also drops the hidden-checked names. Every check mark in the saved list is
        /// lost, and the list shows all items even if the search box still has text.
        /// </summary>
        private void LoadFiltersToUi()
        {
            _filtreler = FiltreManager.Yukle();
            _kayitliGizliSecilen.Clear();
            lbFiltreler.Items.Clear();
            foreach (var f in _filtreler)
                lbFiltreler.Items.Add(f);
            // The null check covers a call before BuildUi assigns the label. The header shows the
            // number of filters loaded, for example "Kayıtlı Filtreler (3)".
            if (_lblKayitliBaslik != null)
                _lblKayitliBaslik.Text = $"Kayıtlı Filtreler ({_filtreler?.Count ?? 0})";
        }

        /// <summary>
        /// Reloads presets from HazirFiltreManager, sorted by name with current-culture,
        /// case-insensitive order. A null result becomes an empty list. As with saved filters,
        /// check marks and hidden-checked names are cleared.
        /// </summary>
        private void LoadHazirFiltersToUi()
        {
            lbHazirFiltreYukselis.Items.Clear();
            _hazirGizliSecilen.Clear();
            _hazirFiltreler = HazirFiltreManager.GetHazirFiltreler()?
                .OrderBy(f => f.Ad, StringComparer.CurrentCultureIgnoreCase)
                .ToList() ?? new List<Filtre>();

            foreach (var f in _hazirFiltreler)
                lbHazirFiltreYukselis.Items.Add(f);
            if (_lblHazirYukselisBaslik != null)
                _lblHazirYukselisBaslik.Text = $"Hazır Yükseliş Filtreleri ({_hazirFiltreler.Count})";
        }

        /// <summary>
        /// Collects the filters to scan: the checked items of the saved list, then of the preset
        /// list. Only checked rows currently in the lists count. Names kept in the hidden sets
        /// while a search hides them are not included.
        /// </summary>
        private IEnumerable<Filtre> GetSeciliFiltreler()
        {
            var seciliList = new List<Filtre>();

            foreach (var filtre in lbFiltreler.CheckedItems)
                if (filtre is Filtre f) seciliList.Add(f);

            foreach (var filtre in lbHazirFiltreYukselis.CheckedItems)
                if (filtre is Filtre f) seciliList.Add(f);

            // Duplicates are removed by Ad with the default case-sensitive comparer, keeping the
            // first. A saved filter therefore wins over a preset with exactly the same name, while
            // "RSI" and "rsi" both stay.
            return seciliList
                .GroupBy(f => f.Ad)
                .Select(g => g.First());
        }

        /// <summary>
        /// Maps the currency choice to a flag and a symbol for the scan. For example, "EUR" yields
        /// `(true, "FX'EURTRY")`. "Orjinal" and any unknown text yield `(false, "")`, meaning
        /// prices are used as they are.
        /// </summary>
        private (bool Secildi, string Symbol) GetOranliDurum()
        {
            switch (_oranSecim)
            {
                case "USD": return (true, "FX'USDTRY");
                case "EUR": return (true, "FX'EURTRY");
                case "ALTIN": return (true, "KIYM'GLD");
                case "GÜMÜŞ": return (true, "KIYM'SLV");
                case "ENDEKS": return (true, "IMKBX'XU100");
                default: return (false, "");
            }
        }

        /// <summary>
        /// Opens an empty editor, where null means a new filter. On OK it appends the result,
        /// writes the full list and reloads. The new filter is not checked after the reload.
        /// </summary>
        private void FiltreEkle()
        {
            // The `using` disposes the modal form after reading Sonuc.
            using (var frm = new FiltreForm(null))
            {
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    _filtreler.Add(frm.Sonuc);
                    FiltreManager.Kaydet(_filtreler);
                    LoadFiltersToUi();
                }
            }
        }
        /// <summary>
        /// Edits the highlighted row of whichever list was entered last. A saved filter is replaced
        /// in `_filtreler` and the whole list is saved. A preset goes through
        /// HazirFiltreManager.Guncelle with its name field read-only. In every other state, a
        /// message asks for a selection.
        /// </summary>
        private void FiltreDuzenle()
        {
            // Kayıtlı listede SeçİLİ olanlardan ilkini düzenle (kullanıcı birden fazla seçse bile piyasa uygulaması mantığıyla ilkini ele alıyoruz)
            if (_aktifListe == AktifListe.Kayitli && lbFiltreler.SelectedIndex >= 0)
            {
                // The highlighted row, not the checked ones, picks the filter to edit.
                var secili = lbFiltreler.SelectedItem as Filtre;
                if (secili == null)
                {
                    MessageBox.Show("Düzenlemek için bir filtre seçin.");
                    return;
                }

                // _filtreler içinden güvenli bul (Ad case-insensitive)
                var idx = _filtreler.FindIndex(x => string.Equals(x.Ad, secili.Ad, StringComparison.OrdinalIgnoreCase));
                if (idx < 0)
                {
                    MessageBox.Show("Filtre bulunamadı.");
                    return;
                }

                // The form receives the stored object. What it does with that object is decided
                // inside FiltreForm.
                using (var frm = new FiltreForm(_filtreler[idx]))
                {
                    if (frm.ShowDialog(this) == DialogResult.OK)
                    {
                        // Replacing at the same index keeps the filter's position in the saved
                        // order.
                        _filtreler[idx] = frm.Sonuc;
                        FiltreManager.Kaydet(_filtreler);
                        LoadFiltersToUi();
                        // Runs after the reload. It clears the search text, which could otherwise
                        // disagree with the now unfiltered lists, reloads both lists again and
                        // resets the active list.
                        ResetAramaVeListeyiYenile();
                    }
                }
            }
            else if (_aktifListe == AktifListe.HazirYukselis && lbHazirFiltreYukselis.SelectedIndex >= 0)
            {
                // Hazır filtrelerde yalnızca SeçİLİ olanlardan İlkini düzenle
                var secili = lbHazirFiltreYukselis.Items[lbHazirFiltreYukselis.SelectedIndex] as Filtre;
                // A row that is not a Filtre is treated like no selection.
                if (secili == null)
                {
                    MessageBox.Show("Düzenlemek için bir filtre seçin.");
                    return;
                }

                using (var frm = new FiltreForm(secili))
                {
                    // The name box is locked only after the form has been shown, because its
                    // controls are looked up by the name "txtAd" at that point. If no such TextBox
                    // exists, the name stays editable.
                    frm.Shown += (s, e) =>
                    {
                        if (frm.Controls.Find("txtAd", true).FirstOrDefault() is TextBox tb)
                        {
                            tb.ReadOnly = true;
                            tb.BackColor = Color.Gainsboro;
                        }
                    };
                    if (frm.ShowDialog(this) == DialogResult.OK)
                    {
                        // Presets are saved through HazirFiltreManager and then reloaded, so the
                        // list shows the stored version in sorted order. A file that can't be read
                        // or written is left as it is.
                        try
                        {
                            // If Guncelle throws, the message below is shown and the lists are not
                            // reloaded.
                            HazirFiltreManager.Guncelle(frm.Sonuc);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Hazır filtre kaydedilemedi: " + ex.Message, "Hata",
                                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                        LoadHazirFiltersToUi();
                        ResetAramaVeListeyiYenile();
                    }
                }
            }
            else
            {
                MessageBox.Show("Düzenlemek için bir filtre seçin.");
                return;
            }
        }
        /// <summary>
        /// Deletes the checked saved filters after a confirmation that lists their names. It
        /// refuses unless the saved list was the last one entered, because presets cannot be
        /// deleted.
        /// </summary>
        private void FiltreSil()
        {
            // Checks only `_aktifListe`. Clicking the Delete button does not change it, so the
            // saved list must have been entered before.
            if (_aktifListe != AktifListe.Kayitli)
            {
                MessageBox.Show("Silme sadece Kayıtlı Filtreler için geçerlidir.\nHazır Filtreler Silenemez!!!",
                                "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Checkbox ile işaretli Olanların ADLARI
            var silinecekAdlar = lbFiltreler.CheckedItems
                .Cast<object>()
                .OfType<Filtre>()
                .Select(x => x.Ad)
                .Where(ad => !string.IsNullOrWhiteSpace(ad))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Blank names were dropped above, so checking only unnamed filters also ends here.
            if (silinecekAdlar.Count == 0)
            {
                MessageBox.Show("Silmek için en az bir filtreyi işaretleyin.", "Uyarı",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Builds a bulleted list of names. The first bullet is written in the message itself,
            // and the join adds the rest.
            var liste = string.Join("\n• ", silinecekAdlar);
            var ans = MessageBox.Show($"Aşağıdaki {silinecekAdlar.Count} filtre silinsin mi?\n\n• {liste}",
                                      "Onay", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (ans != DialogResult.Yes) return;

            // 🔑 Ada göre sil (en sağlamı)
            _filtreler.RemoveAll(f => silinecekAdlar.Any(ad => string.Equals(ad, f.Ad, StringComparison.OrdinalIgnoreCase)));

            // The list is written before the UI is reloaded, so the screen shows what was stored.
            FiltreManager.Kaydet(_filtreler);
            LoadFiltersToUi(); // kayıtlı listeyi tazele + başlığı güncelle

            // Reloads both lists and clears the search, so every other check mark is also removed
            // after a delete.
            ResetAramaVeListeyiYenile();
        }

        /// <summary>
        /// Unchecks and unhighlights every row in both lists, empties both hidden-checked sets and
        /// makes no list active. After this, Edit and Copy refuse until a list is entered again.
        /// </summary>
        private void SecimiTemizle()
        {
            // Kayıtlı filtrelerde işaretlileri kaldır
            lbFiltreler.BeginUpdate();
            try
            {
                // Goes backwards because each uncheck removes an entry from CheckedIndices. With
                // checked rows [1, 4]: i=1 unchecks row 4, then i=0 unchecks row 1. A forward loop
                // would skip entries.
                for (int i = lbFiltreler.CheckedIndices.Count - 1; i >= 0; i--)
                    lbFiltreler.SetItemChecked(lbFiltreler.CheckedIndices[i], false);

                // İstersen seçili (highlight) satırı da kaldır
                lbFiltreler.ClearSelected();
            }
            finally { lbFiltreler.EndUpdate(); }

            // Hazır filtrelerde işaretlileri kaldır
            lbHazirFiltreYukselis.BeginUpdate();
            try
            {
                for (int i = lbHazirFiltreYukselis.CheckedIndices.Count - 1; i >= 0; i--)
                    lbHazirFiltreYukselis.SetItemChecked(lbHazirFiltreYukselis.CheckedIndices[i], false);

                lbHazirFiltreYukselis.ClearSelected();
            }
            finally { lbHazirFiltreYukselis.EndUpdate(); }

            // Without this, names checked under an earlier search would come back checked when the
            // search changes.
            _kayitliGizliSecilen.Clear();
            _hazirGizliSecilen.Clear();

            // Aktif liste belirsiz duruma geçsin ki eski seçim ile düzenle açılmasın
            _aktifListe = AktifListe.None;
        }
        /// <summary>
        /// Rebuilds both lists to show filters whose name contains the query, ignoring case. A
        /// blank query shows all. Check marks are kept by name across the rebuild. For example,
        /// with "RSI" checked, searching "MACD" hides it and stores "RSI" in
        /// `_kayitliGizliSecilen`. Clearing the search brings it back checked.
        /// </summary>
        private void UygulaArama(string q)
        {
            // A null query becomes empty, and surrounding spaces are trimmed so " rsi " matches
            // "RSI".
            q = (q ?? "").Trim();
            // Şu anda “işaretli” olan filtrelerin AD’larını sakla
            var kayitliSecilen = new HashSet<string>(
                lbFiltreler.CheckedItems.OfType<Filtre>().Select(x => x.Ad),
                StringComparer.OrdinalIgnoreCase);
            // Taken before Items.Clear below, since clearing the list loses its checked state.
            var hazirSecilen = new HashSet<string>(
                lbHazirFiltreYukselis.CheckedItems.OfType<Filtre>().Select(x => x.Ad),
                StringComparer.OrdinalIgnoreCase);
            // Hidden names are merged in only if they are not visible. A visible hidden name that
            // is now unchecked stays unchecked.
            var kayitliGorunen = new HashSet<string>(
                lbFiltreler.Items.OfType<Filtre>().Select(x => x.Ad),
                StringComparer.OrdinalIgnoreCase);
            kayitliSecilen.UnionWith(_kayitliGizliSecilen.Where(ad => !kayitliGorunen.Contains(ad)));
            var hazirGorunen = new HashSet<string>(
                lbHazirFiltreYukselis.Items.OfType<Filtre>().Select(x => x.Ad),
                StringComparer.OrdinalIgnoreCase);
            hazirSecilen.UnionWith(_hazirGizliSecilen.Where(ad => !hazirGorunen.Contains(ad)));

            // ---- Kayıtlı Liste ----
            lbFiltreler.BeginUpdate();
            try
            {
                // The backing list `_filtreler` is the source, so hidden rows come from it, not
                // from the list box.
                lbFiltreler.Items.Clear();
                var kaynak = _filtreler ?? new List<Filtre>();
                // A blank query reuses the backing list as it is. Otherwise a new list holds the
                // matches, in their original order.
                var goruntu = string.IsNullOrWhiteSpace(q)
                    ? kaynak
                    : kaynak.Where(f => (f.Ad ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

                foreach (var f in goruntu)
                {
                    // `Add` returns the new row's index, which is needed to restore its check
                    // mark.
                    int idx = lbFiltreler.Items.Add(f);
                    if (kayitliSecilen.Contains(f.Ad))
                        lbFiltreler.SetItemChecked(idx, true);
                }
                // Names checked but not shown now become the new hidden set. Names that are
                // visible again leave it.
                _kayitliGizliSecilen.Clear();
                _kayitliGizliSecilen.UnionWith(kayitliSecilen.Where(ad =>
                    !goruntu.Any(f => string.Equals(f.Ad, ad, StringComparison.OrdinalIgnoreCase))));
            }
            finally { lbFiltreler.EndUpdate(); }

            // ---- Hazır Liste ----
            lbHazirFiltreYukselis.BeginUpdate();
            try
            {
                // Same rebuild for presets, using `_hazirFiltreler` as its source, which keeps its
                // name-sorted order.
                lbHazirFiltreYukselis.Items.Clear();
                var kaynak = _hazirFiltreler ?? new List<Filtre>();
                var goruntu = string.IsNullOrWhiteSpace(q)
                    ? kaynak
                    : kaynak.Where(f => (f.Ad ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

                foreach (var f in goruntu)
                {
                    int idx = lbHazirFiltreYukselis.Items.Add(f);
                    if (hazirSecilen.Contains(f.Ad))
                        lbHazirFiltreYukselis.SetItemChecked(idx, true);
                }
                _hazirGizliSecilen.Clear();
                _hazirGizliSecilen.UnionWith(hazirSecilen.Where(ad =>
                    !goruntu.Any(f => string.Equals(f.Ad, ad, StringComparison.OrdinalIgnoreCase))));
            }
            finally { lbHazirFiltreYukselis.EndUpdate(); }
        }
        /// <summary>
        /// Clears the search box without running a search, then reloads both lists from their
        /// stores. This also drops every check mark and hidden name and makes no list active.
        /// </summary>
        private void ResetAramaVeListeyiYenile()
        {
            if (txtAra == null) return;

            // Eventi tetiklemeden metni temizle
            txtAra.TextChanged -= TxtAra_TextChanged;
            // Detaching first stops `Text = ""` from running UygulaArama on lists that are about
            // to be replaced. The finally block reattaches the handler even if setting the text
            // throws.
            try
            {
                txtAra.Text = "";
            }
            finally
            {
                txtAra.TextChanged += TxtAra_TextChanged;
            }

            // _filtreler zaten diskten yüklendiyse bunu tek başına çağırmak yeterli
            LoadFiltersToUi();
            // Reloads the presets so a preset changed through HazirFiltreManager shows its stored
            // version.
            LoadHazirFiltersToUi();     // varsa hazır filtre ekranı
            // Resetting here means Edit or Copy needs a fresh click in a list, so they do not act
            // on a highlight from before the reload.
            _aktifListe = AktifListe.None;
        }
        /// <summary>
        /// Every keystroke filters both lists at once.
        /// </summary>
        private void TxtAra_TextChanged(object sender, EventArgs e)
        {
            UygulaArama(txtAra.Text);
        }

        /// <summary>
        /// Copies the highlighted filter of the active list, saved or preset, into the saved list
        /// under a new name. The name is prompted in a loop: blank or cancel ends the copy, and a
        /// name already in `_filtreler`, ignoring case, asks again.
        /// </summary>
        private void FiltreKopyala()
        {
            Filtre kopyalanacak = null;
            // Only the highlighted row of the list entered last counts. Check marks are ignored.
            if (_aktifListe == AktifListe.Kayitli && lbFiltreler.SelectedIndex >= 0)
                kopyalanacak = lbFiltreler.SelectedItem as Filtre;
            else if (_aktifListe == AktifListe.HazirYukselis && lbHazirFiltreYukselis.SelectedIndex >= 0)
                kopyalanacak = lbHazirFiltreYukselis.Items[lbHazirFiltreYukselis.SelectedIndex] as Filtre;

            if (kopyalanacak == null)
            {
                MessageBox.Show("Kopyalamak için bir filtre seçin.", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Önerilen ad: "<Ad> (Kopya)" gibi bir şey
            var baseName = $"{kopyalanacak.Ad} (Kopya)";
            // Runs until an unused name is entered or the user cancels. Each pass shows the prompt
            // again.
            while (true)
            {
                // Metin giriş penceresi
                var yeniAd = PromptText("Yeni filtre adını girin:", "Filtreyi Kopyala", defaultValue: baseName);
                // Cancel returns null, which becomes empty here, so it is handled like an empty
                // name.
                yeniAd = (yeniAd ?? "").Trim();

                if (string.IsNullOrWhiteSpace(yeniAd))
                    return; // Kullanıcı iptal etti

                // Only saved filters are checked for a name clash, so a copy may take the same
                // name as a preset.
                if (_filtreler.Any(f => string.Equals(f.Ad, yeniAd, StringComparison.OrdinalIgnoreCase)))
                {
                    MessageBox.Show("Bu isimde bir filtre zaten var. Lütfen farklı bir isim girin.",
                                    "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // The rejected name becomes the next default, so the user edits what they
                    // typed.
                    baseName = yeniAd; // aynı takılmasın
                    continue;
                }

                // Derin kopya al (aynı koşullar gelmesin)
                string json = JsonConvert.SerializeObject(kopyalanacak);
                // A JSON round trip gives the copy its own nested objects, so editing the copy
                // later does not change the source. It relies on Filtre being serializable by
                // Newtonsoft.Json.
                var yeni = JsonConvert.DeserializeObject<Filtre>(json);
                yeni.Ad = yeniAd;


                // Diz=> _filtreler listesine ekle => JSON kaydet => UI’i tazele
                _filtreler.Add(yeni);
                // The full saved list, with the copy at the end, is written before the UI is
                // reloaded.
                FiltreManager.Kaydet(_filtreler); 

                LoadFiltersToUi();

                // Both highlights are cleared. `_aktifListe` keeps its previous value.
                lbFiltreler.ClearSelected();
                lbHazirFiltreYukselis.ClearSelected();
                for (int i = 0; i < lbFiltreler.Items.Count; i++)
                {
                    if (lbFiltreler.Items[i] is Filtre f && string.Equals(f.Ad, yeni.Ad, StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }
                }
                // Leaves the prompt loop after a successful copy.
                break;
            }
        }

        // Basit metin giriş penceresi (harici kütüphane gerektirmez)
        private static string PromptText(string text, string caption, string defaultValue)
        {
            // Shows a modal dialog with a prompt and a text box holding `defaultValue`. It returns
            // the text on OK and null on cancel. Enter triggers OK and Escape triggers cancel
            // through AcceptButton and CancelButton. The `using` blocks dispose the form and its
            // controls after the text is read.
            using (Form prompt = new Form())
            using (Label lbl = new Label())
            using (TextBox txt = new TextBox())
            using (Button btnOk = new Button())
            using (Button btnCancel = new Button())
            {
                prompt.Text = caption;
                prompt.FormBorderStyle = FormBorderStyle.FixedDialog;
                prompt.StartPosition = FormStartPosition.CenterParent;
                prompt.MinimizeBox = false;
                prompt.MaximizeBox = false;
                prompt.ClientSize = new Size(420, 140);

                lbl.Text = text;
                lbl.AutoSize = false;
                lbl.SetBounds(12, 12, 396, 20);

                txt.Text = defaultValue ?? "";
                txt.SetBounds(12, 40, 396, 24);

                btnOk.Text = "OK";
                btnOk.DialogResult = DialogResult.OK;
                btnOk.SetBounds(252, 85, 75, 28);

                btnCancel.Text = "İptal";
                btnCancel.DialogResult = DialogResult.Cancel;
                btnCancel.SetBounds(333, 85, 75, 28);

                prompt.Controls.AddRange(new Control[] { lbl, txt, btnOk, btnCancel });
                prompt.AcceptButton = btnOk;
                prompt.CancelButton = btnCancel;

                // The text is read before the using block ends. The form has no owner, so it
                // follows CenterParent only as far as Windows can find a parent.
                return prompt.ShowDialog() == DialogResult.OK ? txt.Text : null;
            }
        }
        /// <summary>
        /// Starts a scan over the checked filters: `kesisim` false for all matching symbols, true
        /// for symbols common to them. It needs at least one filter, or at least two for a
        /// common-symbol scan, and asks for confirmation. It passes the filters, the mode and the
        /// currency flag and symbol to a new TaramaForm.
        /// </summary>
        private void Tara(bool kesisim)
        {
            // Materialized once, so the count checks and the form see the same deduplicated list.
            var secilenFiltreler = GetSeciliFiltreler().ToList();
            if (secilenFiltreler.Count == 0)
            {
                MessageBox.Show("Lütfen en az bir filtre seçin.", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A common-symbol scan needs at least two filters. For example, 3 checked filters that
            // share one name deduplicate to 1 and are refused here.
            if (kesisim && secilenFiltreler.Count < 2)
            {
                MessageBox.Show("Ortak sembol taraması için en az iki filtre seçmelisiniz.", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Taranacak filtrelerin özeti (para birimi alt sayfada yapılacak)
            var ozet = secilenFiltreler
                .Select(f => f.Ad)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct()
                .ToList();
            // The summary counts distinct non-blank names, so unnamed filters are scanned but left
            // out of the list shown.
            var onay = MessageBox.Show(
    $"Taranacak filtreler ({ozet.Count} adet):\n\n• " + string.Join("\n• ", ozet),
    "Tarama Onayı",
    MessageBoxButtons.OKCancel,
    MessageBoxIcon.Information
);
            if (onay != DialogResult.OK) return;

            // Oran/Sembol ComboBoxtan okun
            var (oranSecildi, oranSymbol) = GetOranliDurum();

            // Paket + oran/symbol bilgisiyle birlikte TaramaForm'a gönder
            var frm = new TaramaForm(secilenFiltreler, kesisim, oranSecildi, oranSymbol, _veriServisi);
            // Shown non-modally. Each scan opens its own window, and this control keeps working
            // while it runs.
            frm.Show();
        }
		/// <summary>
		/// Starts the guided tour over the form that hosts this control. It does nothing while the
		/// control is not placed on a form.
		/// </summary>
		private void StartCoachTour()
{
    var form = this.FindForm();
    if (form == null) return;

    // The steps are built once and kept in `_tour`. Later clicks restart the same tour.
    if (_tour == null)
    {
        // Steps run in list order. Each targets a control that BuildUi has already created, so the
        // tour must not be built before BuildUi.
        var steps = new List<CoachTourStep>
        {
            new CoachTourStep { Target = lbFiltreler,               Title="Kayıtlı Filtreler",     Body="Buradan kendi oluşturduğun filtreleri seçebilirsin. Birden fazla seçim yapıp tarayabilirsin." },
            new CoachTourStep { Target = lbHazirFiltreYukselis,   Title="Hazır Yükseliş Filtreleri", Body="Hazır setlerden hızlı seçim yap. Üzerine gelince açıklama ipuçları görünür." },
			
			new CoachTourStep { Target = txtAra, Title="Filtre Arama",  Body="Filtre adını yazarak kayıtlı ve hazır listelerde eşleşenleri daraltırsın." },
			
             new CoachTourStep { Target = cmbOranSembol, Title="Para Birimi / Oran", Body="Tarama sonuçlarını seçtiğin para birimine/orana göre hesaplatabilirsin." },
            new CoachTourStep { Target = btnTaraBirlesik,         Title="Tara (Tüm Sonuçlar)",    Body="Seçtiğin filtrelerin koşullarını sağlayan tüm sembolleri getirir." },
            new CoachTourStep { Target = btnTaraKesisim,          Title="Tara Ortak Semboller",   Body="Birden fazla filtre seçtiğinde, hepsinin ortak sağladığı sembolleri getirir." },
			
			new CoachTourStep { Target = btnKopyala,               Title="Kopyala",     Body="Seçili filtreyi yeni isimle kopyalayıp üzerinde değişiklik yapabilirsin." },
			
			
			
            new CoachTourStep { Target = btnSil,                  Title="Sil",                   Body="✔ Seçilen filtreleri silebilrsin ,sadece kendi kayıt ettiğiniz filtreleri silebilirsiniz." },
			new CoachTourStep { Target = btnDuzenle,              Title="Düzenle",               Body="Mouse ile seçilmiş yani mavi yatay çubuk hangisi üzerinde ise o filtreyi düzenleyebilirsiniz.hem kayıtlı hemde hazır filtelerde düzenleme yapabilirsiniz." },
           new CoachTourStep { Target = btnYeni,                 Title="Yeni Filtre Oluşturma", Body="Yeni butona basarak kendinize özgü tarama filtreleri oluşturabilirsiniz." },
		     new CoachTourStep { Target = btnSecimiTemizle,                 Title="Seçimleri Temizle", Body="✔ Seçilmiş filtreleri tek aşamada seçimlerini temizler,kolaylık sağlar" },
			
			
			
        };

        // The tour is tied to the host form found above. If the control moves to another form, the
        // cached tour still refers to the first one.
        _tour = new CoachTour(form, steps);
    }
    _tour.Start();
}

        /// <summary>
        /// Which list the user last entered. None is the starting value and is set again after
        /// clear, edit, delete and reset.
        /// </summary>
        private enum AktifListe
        {
            None,        // (0)
            Kayitli,     // (1)
            HazirYukselis // (2)
        }
    }
}
