/*
 * Shows the tracked instruments in a grid. Each row has its entry price, the latest price, the
 * percentage gain or loss for the chosen LONG/SHORT direction, and the XU100 change since tracking
 * began. Optional indicator columns are chosen by the user and saved to takip_gorunum.json.
 * TakipServisi.TakipEdilenler is the list every view reads: Yinele fills the grid from it at load,
 * SyncTakipListesi reconciles rows with it when TakipListesiDegisti fires, and the add dialog and
 * heart column change it. RefreshDataAsync copies the row keys, fetches prices and indicator
 * values on a background thread, then posts each row's cell updates back to the UI thread. The
 * refresh button, the timer, Load, column changes and list changes all start a refresh, and the
 * _isUpdating flag drops a call made while one is already running. A log viewer, a full reset and
 * a guided tour hang off the top bar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using ideal;
using ideal.CoachMark;
using ideal.Forms;
using ideal.Models;
using ideal.Services;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;

namespace ideal.Views
{
    /// <summary>
    /// Everything, including all event wiring, is set up in the constructor. Yinele is the only
    /// public method besides the constructor.
    /// </summary>
    public class TakipTablosuControl : UserControl
    {
        private readonly DataGridView grid;
        private readonly CheckBox chkAuto;
        private readonly NumericUpDown nudInterval;
        private readonly Button btnGuncelle, btnLog, btnReset;
        private readonly Timer autoTimer;
        /// <summary>
        /// Set while RefreshDataAsync runs. A refresh requested during that time returns at once
        /// and is not queued.
        /// </summary>
        private bool _isUpdating = false;
        Button btnShowColumns;
        private FlowLayoutPanel _topPanel;
        private Button _btnHelpTour;
        private Button _btnEkle;
        /// <summary>
        /// Built on the first click of the help button and reused after that, so the step list is
        /// created once per control.
        /// </summary>
        private CoachTour _tour;
        /// <summary>
        /// Static, so every instance of this control shares the one object returned by
        /// SistemCache.GetOrCreate(). It is passed to every price and indicator query.
        /// </summary>
        private static readonly cxSistem _sistem = SistemCache.GetOrCreate();
        /// <summary>
        /// In-memory copy of the chosen indicator column names. It decides which extra grid columns
        /// are filled on refresh and which calculation modules are switched on. The column selector
        /// keeps it in step with takip_gorunum.json.
        /// </summary>
        private List<string> _cachedKolonlar = new();
        /// <summary>
        /// One instance serves both the add dialog, on the UI thread, and RefreshDataAsync, inside
        /// Task.Run.
        /// </summary>
        private readonly GrafikServisi _grafikServisi = new();

        public TakipTablosuControl()
        {
            Dock = DockStyle.Fill;
            this.Font = new Font("Segoe UI", 9f);

            // Üst panel
            _topPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 35, Padding = new Padding(5), AutoSize = true };
            chkAuto = new CheckBox { Text = "Oto Güncelle (sn)", AutoSize = true };
            // The value is in seconds and is multiplied by 1000 when the timer starts, so the
            // timer interval ranges from 5000 to 300000 ms.
            nudInterval = new NumericUpDown { Minimum = 5, Maximum = 300, Value = 30, Width = 50 };
            btnGuncelle = new Button { Text = "Güncelle", Width = 80, Height = 25 };
            btnLog = new Button { Text = "Takip Kayıtları", Width = 100, Height = 25 };
            btnReset = new Button { Text = "Tümünü Sıfırla", Width = 110, Height = 25, BackColor = Color.LightCoral };
            btnShowColumns = new Button { Text = "Kolon Ekle/Çıkar", Width = 150, Height = 25 };
            _btnEkle = new Button { Text = "Sembol Ekle", Width = 80, Height = 25 };

            _btnHelpTour = new Button
            {
                Text = "?",
                Width = 26,
                Height = 22,
                Margin = new Padding(6, 0, 0, 0),
                BackColor = Color.FromArgb(0, 188, 212),
                ForeColor = Color.White
            };
            _btnHelpTour.FlatAppearance.BorderSize = 0;
            _btnHelpTour.Click += (s, e) => StartTakipTour();
            _topPanel.Controls.Add(_btnHelpTour);
            _topPanel.Controls.Add(chkAuto);
            _topPanel.Controls.Add(nudInterval);
            _topPanel.Controls.Add(btnGuncelle);
            _topPanel.Controls.Add(btnLog);
            _topPanel.Controls.Add(btnReset);
            _topPanel.Controls.Add(btnShowColumns);
            _topPanel.Controls.Add(_btnEkle);

            // Grid
            grid = new DataGridView 
            { 
                Dock = DockStyle.Fill, 
                ReadOnly = true, 
                AllowUserToAddRows = false, 
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill 
            };
            // The grid is added before the top panel on purpose. Docking is laid out from the
            // last-added control backwards, so _topPanel claims the top strip first and the Fill
            // grid takes what is left. Swapping these two lines would let the grid sit under the
            // panel.
            Controls.Add(grid);
            Controls.Add(_topPanel);

            // The first column holds the heart glyph. Clicks on it are handled in CellClick below
            // as "remove from tracking".
            var takipCol = new DataGridViewTextBoxColumn
            {
                Name = "Takip",
                HeaderText = "♥",
                Width = 50,
                ReadOnly = false
            };
            // A symbol font is used so that both the filled and hollow heart glyphs render in the
            // cell.
            takipCol.DefaultCellStyle.Font = new Font("Segoe UI Symbol", 12f);
            takipCol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.Columns.Add(takipCol);

            // The Name given here is the key that every Cells["..."] lookup in this file uses.
            // Renaming a column means changing every lookup, or they throw at runtime.
            grid.Columns.Add("Sembol", "Sembol");
            grid.Columns.Add("Periyot", "Periyot");
            grid.Columns.Add("ParaBirimi", "Para Birimi");
            grid.Columns.Add("Not", "Takip Sebebi");
            grid.Columns.Add("Yonu", "SeçilenYön");
            grid.Columns.Add("TakipFiyat", "Takip Fiyatı");
            grid.Columns.Add("SonFiyat", "Son Fiyat");
            grid.Columns.Add("KarZarar", "Kar/Zarar (%)");
            grid.Columns.Add("MarketKarZarar", "XU100 Kar/Zarar (%)");
            // This starts as the entry time formatted HH:mm:ss. Each refresh replaces it with the
            // elapsed time and the start→now text.
            grid.Columns.Add("Zaman", "TakipZamanı");

            // 🔹 Kolum başlığına tıklayınca özel sıralama
            grid.SortCompare += Grid_SortCompare;

            // Kayıtlı kolon seçimini yükle
           
                var folder = Directory.CreateDirectory(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WELROVIO"));
                // Directory.CreateDirectory returns the existing folder if it is already there, so
                // this is harmless on every start.
                var secimDosya = Path.Combine(folder.FullName, "takip_gorunum.json");

                // With no saved file, only the fixed columns exist and no indicator values are
                // fetched, because _cachedKolonlar stays empty.
                if (File.Exists(secimDosya))
                {
                    var json = File.ReadAllText(secimDosya);
                    // A file containing the JSON literal null deserializes to null, so it is
                    // replaced with an empty list to keep later Count and Contains calls valid.
                    _cachedKolonlar = JsonConvert.DeserializeObject<List<string>>(json) ?? new List<string>();
                    // The saved indicator columns are added here, before any rows are loaded, so
                    // Yinele's rows already include those cells.
                    ApplySelectedColumns(_cachedKolonlar);
                }
                else
                {
                    _cachedKolonlar = new List<string>();
                }
            
            // One handler serves two columns: a heart click removes the entry, and a symbol click
            // opens the detail window. Clicks on any other column do nothing.
            grid.CellClick += (s, e) =>
            {
                // Header and row-header clicks arrive with an index of -1, which would throw on
                // Rows[...] or Columns[...].
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                string colName = grid.Columns[e.ColumnIndex].Name;

                // ♥ → Takipten çıkar
                if (colName == "Takip")
                {
                    try
                    {
                        string sembol = grid.Rows[e.RowIndex].Cells["Sembol"].Value?.ToString();
                        string periyot = grid.Rows[e.RowIndex].Cells["Periyot"].Value?.ToString();
                        // A missing currency is read as "Orjinal", the same default the service
                        // lookups use, so the removal key matches the stored record.
                        string paraBirimi = grid.Rows[e.RowIndex].Cells["ParaBirimi"].Value?.ToString() ?? "Orjinal";
                        if (string.IsNullOrEmpty(sembol) || string.IsNullOrEmpty(periyot)) return;

                        if (MessageBox.Show($"{sembol} ({periyot}, {paraBirimi}) takipten çıkarılsın mı?",
                            "Onay", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            // The record is removed through the service. The grid row itself stays
                            // on screen here, and only its heart is switched to the hollow grey
                            // form below.
                            TakipServisi.Kaldir(sembol, periyot, paraBirimi);
                            grid.Rows[e.RowIndex].Cells["Takip"].Value = "♡";
                            grid.Rows[e.RowIndex].Cells["Takip"].Style.ForeColor = Color.Gray;
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Takipten çıkarılırken hata: " + ex.Message);
                    }
                }

                // Sembol butonuna tıklayınca form açılsın
                else if (colName == "Sembol")
                {
                    try
                    {
                        string sembolValue = grid.Rows[e.RowIndex].Cells["Sembol"].Value?.ToString();
                        if (string.IsNullOrWhiteSpace(sembolValue))
                            return;

                        // Symbol cells normally hold "MARKET'CODE". For example, "FX'USDTRY"
                        // splits on the apostrophe into market "FX" and symbol "USDTRY".
                        string comboSembol = sembolValue.Trim();
                        string periyot = grid.Rows[e.RowIndex].Cells["Periyot"].Value?.ToString() ?? "G";
                        string paraBirimi = grid.Rows[e.RowIndex].Cells["ParaBirimi"].Value?.ToString() ?? "Orjinal";

                        string market;
                        string sembol;

                        // 👉 sadece takip listesi action’u için:
                        if (comboSembol.Contains("'"))
                        {
                            var parts = comboSembol.Split('\'');
                            market = parts[0].Trim();
                            // Splitting on the apostrophe always gives at least one part. A second
                            // part exists whenever the text contains the apostrophe, and the
                            // fallback keeps the whole text if not.
                            sembol = (parts.Length >= 2 ? parts[1].Trim() : comboSembol.Trim());
                        }
                        else
                        {
                            // A bare code with no market prefix is treated as IMKBH, so "ARCLK"
                            // becomes "IMKBH'ARCLK" below.
                            market = "IMKBH";
                            sembol = comboSembol.Trim();
                        }

                        string finalSembol = market + "'" + sembol; // IMKBH'ARCLK gibi

                        // Takip listesi için aynı para birimindeki sembolleri getir (cache'den)
                        var sembolListesi = TakipServisi.TakipEdilenler
                            .Where(x => (x.ParaBirimi ?? "Orjinal") == paraBirimi)
                            .Select(x => x.Sembol)
                            .Where(x => !string.IsNullOrWhiteSpace(x))
                            .Distinct()
                            .ToList();

                        // The window is shown non-modally, so several detail windows can stay open
                        // while the grid keeps refreshing.
                        var frm = new DetayForm(market, finalSembol, periyot, paraBirimi, "TakipListesi");
                        // The navigation list holds only symbols tracked in the same currency as
                        // the clicked row, deduplicated and with blanks dropped. The rebuilt
                        // "MARKET'CODE" string is passed as the current item.
                        frm.SetSembolListesi(sembolListesi, finalSembol);
                        frm.Show();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Detay açılırken hata: " + ex.Message,
                            "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }

            
            };

            // Manual refresh. This button is disabled while auto-update is on (see the
            // CheckedChanged handler).
            btnGuncelle.Click += async (s, e) => await RefreshDataAsync();
            btnLog.Click += (s, e) => ShowLogWindow();
            btnReset.Click += (s, e) => ResetAll();
            btnShowColumns.Click += (s, e) => ShowColumnSelector();

            // A new modal dialog is built on every click with fixed pixel positions, so nothing
            // from a previous dialog carries over.
            _btnEkle.Click += (s, e) =>
            {
                var frm = new Form
                {
                    Text = "Yeni Takip Ekle",
                    Size = new Size(330, 330),
                    StartPosition = FormStartPosition.CenterParent,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false,
                    MinimizeBox = false
                };

                var lblMarket = new Label { Text = "Market:", Left = 20, Top = 20, AutoSize = true };
                var cmbMarket = new ComboBox { Left = 120, Top = 18, Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
                // These market codes are the prefixes that end up before the apostrophe in stored
                // symbols.
                cmbMarket.Items.AddRange(new string?[] { "IMKBH", "IMKBX", "FX", "DFN", "CRP", "KIYM" });

                var lblSembol = new Label { Text = "Sembol:", Left = 20, Top = 55, AutoSize = true };
                var cmbSembol = new ComboBox { Left = 120, Top = 52, Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };

                // The handler is attached before SelectedIndex is set below, so that assignment
                // fires it and fills the symbol list when the dialog opens.
                cmbMarket.SelectedIndexChanged += (sender, e) =>
                {
                    cmbSembol.Items.Clear();
                    string? secilenMarket = cmbMarket.SelectedItem?.ToString();
                    if (!string.IsNullOrEmpty(secilenMarket))
                    {
                        // The symbol list for the selected market is fetched synchronously on the
                        // UI thread. The first entry is preselected when the list is not empty.
                        var liste = GrafikServisi.GetAllHisseSembolleri(secilenMarket, "");
                        cmbSembol.Items.AddRange(liste);
                        if (cmbSembol.Items.Count > 0)
                            cmbSembol.SelectedIndex = 0;
                    }
                };

                cmbMarket.SelectedIndex = 0; // ilk açılışta doldur

                // Periyot
                var lblPeriyot = new Label { Text = "Periyot:", Left = 20, Top = 90, AutoSize = true };
                var cmbPeriyot = new ComboBox { Left = 120, Top = 87, Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
                cmbPeriyot.Items.AddRange(new object[] { "1", "2", "4", "8", "15", "30", "60", "120", "240", "G", "W", "A" });
                // Index 9 in the list above is "G", so daily is the default period.
                cmbPeriyot.SelectedIndex = 9; // G

                // Yön / not / market sembolü (mevcut TakipKaydi yapına uygun ekleme)
                var lblYon = new Label { Text = "Yön:", Left = 20, Top = 125, AutoSize = true };
                var cmbYon = new ComboBox { Left = 120, Top = 122, Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
                cmbYon.Items.AddRange(new object[] { "LONG", "SHORT" });
                cmbYon.SelectedIndex = 0;

                var lblNot = new Label { Text = "Takip Sebebi:", Left = 20, Top = 160, AutoSize = true };
                var txtNot = new TextBox { Text = "Manuel Takip", Left = 120, Top = 157, Width = 160 };

                var lblMarket2 = new Label { Text = "Market Takip:", Left = 20, Top = 195, AutoSize = true };
                // Read-only, so every manual entry stores the same market symbol. The XU100 price
                // saved with the record is always fetched from IMKBX'XU100 in the OK handler.
                var txtMarket2 = new TextBox { Text = "IMKBX'XU100", Left = 120, Top = 192, Width = 160, ReadOnly = true, BackColor = Color.LightGray };
                
                var lblParaBirimi = new Label { Text = "ParaBirimi:", Left = 20, Top = 225, AutoSize = true };
                var cmbParaBirimi = new ComboBox { Left = 120, Top = 222, Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
                cmbParaBirimi.Items.AddRange(new object[] { "Orjinal", "USD", "EUR", "ALTIN", "GÜMÜŞ", "ENDEKS" });
                cmbParaBirimi.SelectedIndex = 0;

                var btnOk = new Button { Text = "Kaydet", Left = 70, Top = 255, Width = 80 };
                var btnCancel = new Button { Text = "İptal", Left = 170, Top = 252, Width = 80 };

                frm.Controls.AddRange(new Control[]
                {
                    lblMarket, cmbMarket,
                    lblSembol, cmbSembol,
                    lblPeriyot, cmbPeriyot, lblParaBirimi, cmbParaBirimi, lblYon, cmbYon,
                    lblNot, txtNot,
                    lblMarket2, txtMarket2,
                    btnOk, btnCancel
                });

                // This validates the input, captures the current price and XU100 level as the
                // entry reference, refuses duplicates, saves the record, updates the grid, and
                // only then closes the dialog.
                btnOk.Click += async (sender, args) =>
                {
                    string? market = cmbMarket.SelectedItem?.ToString();
                    string? sembol = cmbSembol.SelectedItem?.ToString();
                    // The combos are DropDownList with a selection set at start, so these
                    // fallbacks only apply if the selection is somehow null.
                    string periyot = cmbPeriyot.SelectedItem?.ToString() ?? "60";
                    string paraBirimi = cmbParaBirimi.SelectedItem?.ToString() ?? "Orjinal";
                    if (string.IsNullOrEmpty(paraBirimi))
                        paraBirimi = "Orjinal";
                    string yon = cmbYon.SelectedItem?.ToString() ?? "LONG";
                    string not = txtNot.Text.Trim();
                    string marketServ = txtMarket2.Text.Trim();

                    // A market with no symbols leaves the symbol combo empty, and saving is
                    // blocked here.
                    if (string.IsNullOrEmpty(sembol)) { MessageBox.Show("Lütfen sembol seçin."); return; }

                    decimal sonFiyat = 0;
                    decimal marketFiyat = 0;

                    try
                    {
                        // For a non-original currency, the price is requested together with the
                        // matching exchange-rate symbol (see GetOranBilgisi). Otherwise the plain
                        // daily series is used.
                        var (isOran, oranSembol) = GetOranBilgisi(paraBirimi);
                        GrafikVerileri verilerMain = null;
                        if (isOran)
                        {
                            verilerMain = _grafikServisi.GrafikVerileriniAl(
                                _sistem,
                                $"{market}'{sembol}",
                                oranSembol,
                                "G", 2);
                        }
                        else
                        {
                            verilerMain = _grafikServisi.GrafikVerileriniAl(
                                _sistem, $"{market}'{sembol}", "G", 2);
                        }

                        // The last close of the returned series becomes the entry price. If there
                        // is no data, the value stays 0.
                        if (verilerMain?.C != null && verilerMain.C.Count > 0)
                            sonFiyat = Convert.ToDecimal(verilerMain.C.Last());

                        // The XU100 close is saved as MarketFiyat. RefreshDataAsync later uses it
                        // as the base of the "XU100 Kar/Zarar" column.
                        if (!string.IsNullOrEmpty(market))
                        {
                            var verilerMarket = _grafikServisi.GrafikVerileriniAl(
                                _sistem, $"IMKBX'XU100", "G", 2);
                            if (verilerMarket?.C != null && verilerMarket.C.Count > 0)
                                marketFiyat = Convert.ToDecimal(verilerMarket.C[verilerMarket.C.Count - 1]);
                        }
                    }
                    catch { }

                    // SonFiyat here is the entry price. Yinele and SyncTakipListesi show it in
                    // both the "Takip Fiyatı" and "Son Fiyat" columns until a refresh brings a new
                    // last price. If the price fetch failed, the record is still saved with 0, and
                    // for such rows the gain/loss stays "-".
                    var rec = new TakipKaydi
                    {
                        Sembol = $"{market}'{sembol}",
                        Periyot = periyot,
                        ParaBirimi = paraBirimi,
                        Yonu = yon,
                        SonFiyat = sonFiyat,
                        Market = marketServ,
                        MarketFiyat = marketFiyat,
                        Zaman = DateTime.Now,
                        Not = not
                    };

                    // The duplicate key is symbol + period + currency, compared exactly. The same
                    // symbol can be tracked on another period or in another currency.
                    var existing = TakipServisi.TakipEdilenler
                    .FirstOrDefault(x => x.Sembol == $"{market}'{sembol}" &&
                                     x.Periyot == periyot &&
                                     x.ParaBirimi == paraBirimi);

                    // The dialog stays open on a duplicate, so the user can change the selection
                    // and try again.
                    if (existing != null)
                    {
                        MessageBox.Show($"{market}'{sembol} ({periyot}, {paraBirimi}) zaten takipte.", "Uyarı",
                         MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    TakipServisi.Ekle(rec);
                    // The grid is reconciled right away rather than waiting for a list-changed
                    // event, so the new row is present before the refresh reads the rows.
                    SyncTakipListesi();

                    await RefreshDataAsync();
                    // The dialog closes only after the refresh finishes. If a refresh is already
                    // running, the call returns at once and the new row is filled in by a later
                    // refresh.
                    frm.Close();
                };

                btnCancel.Click += (sender, args) => frm.Close();

                // Modal. The OK handler's await keeps the dialog's message loop running until the
                // refresh completes.
                frm.ShowDialog();
            };

            // Timer
            chkAuto.CheckedChanged += (s, e) =>
            {
                // While auto-update is on, the interval and the manual button are locked, so the
                // running timer interval cannot drift from the box. Unchecking re-enables both.
                nudInterval.Enabled = !chkAuto.Checked;
                btnGuncelle.Enabled = !chkAuto.Checked;
                if (chkAuto.Checked)
                {
                    // For example, 30 becomes 30000 ms. autoTimer is assigned further down in this
                    // constructor, but this handler can only run after the constructor has
                    // finished, so it is set by then.
                    autoTimer.Interval = (int)nudInterval.Value * 1000;
                    autoTimer.Start();
                }
                else autoTimer.Stop();
            };

            // Renklendirme (CellFormatting)
            grid.CellFormatting += (s, e) =>
            {
                // This colours only the two percentage columns, based on the cell text, so a value
                // written without an explicit ForeColor still shows red or green.
                var colName = grid.Columns[e.ColumnIndex].Name;
                if (colName == "KarZarar" || colName == "MarketKarZarar")
                {
                    // Only the text is inspected. "+1.20 %" turns green, "-0.50 %" turns red, and
                    // "0.00 %" turns grey.
                    string value = grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value?.ToString() ?? "";

                    // Blank cells keep the default colour. A "-" placeholder has no "%", so the
                    // branch below leaves it alone as well.
                    if (string.IsNullOrWhiteSpace(value))
                        return;

                    // Önce yüzdelik mi diye bak
                    if (value.Contains("%"))
                    {
                        // "+" başlıyorsa yeşil
                        if (value.StartsWith("+"))
                            e.CellStyle.ForeColor = Color.LimeGreen;
                        // "-" başlıyorsa kırmızı
                        else if (value.StartsWith("-"))
                            e.CellStyle.ForeColor = Color.Red;
                        // Eşitse gri
                        else
                            e.CellStyle.ForeColor = Color.Gray;
                    }                    
                }
            };

            // Auto tick
            autoTimer = new Timer();
            // Every tick starts a refresh. A tick that lands while one is still running returns
            // immediately because of _isUpdating.
            autoTimer.Tick += async (s, e) => await RefreshDataAsync();

            // Fires whenever the tracking list changes. The grid rows are reconciled and then
            // refreshed so new rows get prices.
            TakipServisi.TakipListesiDegisti += async () =>
            {
                // Before the handle exists, or after disposal, BeginInvoke would throw, so the
                // event is ignored in those states.
                if (!IsHandleCreated || IsDisposed)
                    return;

                // The sync is queued on the UI thread, so it runs correctly whichever thread
                // raises the event.
                BeginInvoke(new Action(SyncTakipListesi));
                await RefreshDataAsync();
            };

            // At load the grid is filled from the stored list straight away. The first price
            // refresh is started 1.5 seconds later and not awaited.
            Load += async (s, e) => { Yinele(); await Task.Delay(1500); _ = RefreshDataAsync(); };
        }
        /// <summary>
        /// This custom comparison applies only to the "Kar/Zarar (%)" column. Every other column,
        /// including the XU100 one, keeps the grid's default text ordering.
        /// </summary>
        private void Grid_SortCompare(object sender, DataGridViewSortCompareEventArgs e)
        {
            if (e.Column.Name != "KarZarar")
                return;

            // Text such as "+2.34 %" is compared as a number. Sorted as strings, "+10.00 %" would
            // come before "+2.00 %".
            decimal val1 = ParsePercent(e.CellValue1);
            decimal val2 = ParsePercent(e.CellValue2);

            e.SortResult = val1.CompareTo(val2);
            // Handled must be set, or the grid ignores SortResult and falls back to its own
            // comparison.
            e.Handled = true; // default sort iptal
        }

        // "+2.34 %" → 2.34 decimal çevirir
        private decimal ParsePercent(object value)
        {
            // Null and "-" map to decimal.MinValue, so rows with no gain/loss yet sort first in
            // ascending order.
            if (value == null) return decimal.MinValue;
            string text = value.ToString();
            if (string.IsNullOrWhiteSpace(text) || text == "-") return decimal.MinValue; // "-" olanları en alta atmak için küçük sayı

            // "+2.34 %" becomes "+2.34" here. TryParse accepts the leading sign and uses the
            // current culture, the same culture the refresh used to format the value.
            text = text.Replace("%", "").Trim();
            // If parsing fails, result is left at 0, so an unreadable value sorts with the zero
            // rows.
            decimal.TryParse(text, out decimal result);
            return result;
        }

        // 🔹 Takip edilenleri tabloya yükle (uygulama açılınca)
        public void Yinele()
        {
            // Existing rows are dropped and rebuilt from the service list, so calling this twice
            // does not duplicate rows.
            grid.Rows.Clear();
            foreach (var t in TakipServisi.TakipEdilenler)
            {
                // ♥ dolu görünüm için seçimine göre aynı isim
                string heart = "♥";
                // Only "LONG" gives a green heart. Any other direction, including null, shows red.
                Color heartColor = t.Yonu == "LONG" ? Color.LimeGreen : Color.Red;
                // The value order must follow the column order set in the constructor. Indicator
                // columns added later get empty cells, which the next refresh fills.
                int rowIndex = grid.Rows.Add(
                    heart,
                    t.Sembol,
                    t.Periyot,
                    t.ParaBirimi ?? "Orjinal",
                    t.Not,
                    t.Yonu,
                    t.SonFiyat.ToString(),
                    t.SonFiyat.ToString(),
                    "-",
                    "-",
                    t.Zaman.ToString("HH:mm:ss")
                );

                grid.Rows[rowIndex].Cells["Takip"].Style.ForeColor = heartColor;
            }
        }

        // 🔹 Verileri güncelle
        private async Task RefreshDataAsync()
        {
            // A non-reentrant guard. A second call returns instead of starting a parallel pass
            // over the same rows.
            if (_isUpdating) return;
            _isUpdating = true;

            // The rows and their cells are read here on the UI thread; the background work
            // below only uses this copy.
            var satirlar = grid.Rows.Cast<DataGridViewRow>()
                .Where(r => !r.IsNewRow)
                .Select(r => (Row: r, Sembol: r.Cells["Sembol"].Value?.ToString(), Periyot: r.Cells["Periyot"].Value?.ToString(),
                    ParaBirimi: r.Cells["ParaBirimi"].Value?.ToString() ?? "Orjinal", Yon: r.Cells["Yonu"].Value?.ToString()?.ToUpper(),
                    TakipFiyat: r.Cells["TakipFiyat"].Value?.ToString()))
                .ToList();

            // Price and indicator queries run on the thread pool. Grid cells are written only
            // inside the BeginInvoke callbacks below.
            await Task.Run(() =>
            {
                try
                {
                    foreach (var satir in satirlar)
                    {
                        var row = satir.Row;

                        string? sembol = satir.Sembol;
                        string? periyot = satir.Periyot;

                        decimal? sonFiyat = null;
                        decimal? marketFiyat = null;

                        string paraBirimi = satir.ParaBirimi;
                        string secilenYon = satir.Yon;
                        // If the entry price is unreadable, takipFiyat stays 0 and the gain/loss
                        // for that row stays "-".
                        decimal.TryParse(satir.TakipFiyat, out decimal takipFiyat);

                        // Maps each selected indicator column name to the text to show in it for
                        // this row.
                        var ekDegerler = new Dictionary<string, string>();

                        // Rows missing a symbol or period are skipped entirely and keep their
                        // current cells.
                        if (!string.IsNullOrEmpty(sembol) && !string.IsNullOrEmpty(periyot))
                        {
                            try
                            {
                                // The price series is requested the same way as in the add dialog,
                                // so the current price is in the same unit as the stored entry
                                // price.
                                var (isOran, oranSembol) = GetOranBilgisi(paraBirimi);

                                GrafikVerileri veriler = null;
                                if (isOran)
                                {
                                    veriler = _grafikServisi.GrafikVerileriniAl(
                                        _sistem,
                                        sembol,
                                        oranSembol,
                                        "G", 2);
                                }
                                else
                                {
                                    veriler = _grafikServisi.GrafikVerileriniAl(
                                        _sistem, sembol, "G", 2);
                                }
                                // The last element of the close series is taken as the current
                                // price.
                                if (veriler?.C != null && veriler.C.Count > 0)
                                    sonFiyat = Convert.ToDecimal(veriler.C[veriler.C.Count - 1]);

                                // The XU100 series is fetched again for every row, so a refresh
                                // with N rows makes N index requests.
                                var veriMarket = _grafikServisi.GrafikVerileriniAl(
                                    _sistem, $"IMKBX'XU100", "G", 2);
                                if (veriMarket?.C != null && veriMarket.C.Count > 0)
                                    marketFiyat = Convert.ToDecimal(veriMarket.C.Last());


                                // --- dinamik kolonları getir ---
                                if (_cachedKolonlar.Count > 0)
                                {
                                    // Only the calculation groups whose prefixes appear in the
                                    // selected columns are switched on (see BelirleAktifModuller).
                                    var (acFx, acFT, acFOT, acFTR, acPiv, acBas) = BelirleAktifModuller(_cachedKolonlar);
                                    // One call per row returns every computed value. The loop
                                    // below picks values out of it by system and value name.
                                    var sistemSonuclari = IndikatorDataServis.HesaplaDegerler(_sistem, sembol, periyot, _grafikServisi, 0, false, "FX'USDTRY", acFx, acFT, acFOT, acFTR, acPiv, acBas);

                                    foreach (var kolon in _cachedKolonlar)
                                    {
                                        // kolon adı "trendçizgisi_PivotsTrendV2" gibi olabilir
                                        var parcalar = kolon.Split('_');
                                        // A name with no underscore has no value part, so it gets
                                        // no entry and its cell is left as it was.
                                        if (parcalar.Length < 2) continue;

                                        // The text before the first underscore is the system name.
                                        // Everything after it is rejoined, so "a_b_c" becomes
                                        // system "a" with value "b_c".
                                        string sistemAdi = parcalar[0];

                                        // kalan kısmı değer adı olarak kabul et
                                        string degerAdi = string.Join("_", parcalar.Skip(1));

                                        // The match is case-insensitive on both parts. The first
                                        // matching result wins if there are several.
                                        var hesaplananDeger = sistemSonuclari.FirstOrDefault(x =>
                                            x.SistemAdi.Equals(sistemAdi, StringComparison.OrdinalIgnoreCase) &&
                                            x.DegerAdi.Equals(degerAdi, StringComparison.OrdinalIgnoreCase));

                                        // A "-" is shown when the calculation returned no value
                                        // with that name, so the cell never goes stale silently.
                                        ekDegerler[kolon] = hesaplananDeger?.Deger?.ToString() ?? "-";
                                    }
                                }

                                // --- Hisse Kar/Zarar ---
                                string karZararText = "-";
                                Color karZararRenk = Color.Gray;
                                // This needs a current price and a positive entry price. Otherwise
                                // the text stays "-" and grey, and the division below cannot see
                                // zero.
                                if (sonFiyat.HasValue && takipFiyat > 0)
                                {
                                    // For example, an entry price of 100 and a last price of 110
                                    // give (110 - 100) / 100 × 100 = 10.
                                    decimal yuzde = ((sonFiyat.Value - takipFiyat) / takipFiyat) * 100;
                                    // SHORT flips the sign, so the same move shows as -10 for a
                                    // short position. Any other direction text is treated as long.
                                    decimal karZarar = (secilenYon == "SHORT") ? -yuzde : yuzde;

                                    if (karZarar > 0) karZararRenk = Color.LimeGreen;
                                    else if (karZarar < 0) karZararRenk = Color.Red;

                                    // The three format sections handle positive, negative and
                                    // zero. For example, 10 gives "+10.00 %", -3.456 gives "-3.46
                                    // %" and 0 gives "0.00 %".
                                    karZararText = karZarar.ToString("+0.00;-0.00;0.00") + " %";
                                }

                                // --- Market Kar/Zarar ---
                                string MarketkarZararText = "-";
                                Color MarketkarZararRenk = Color.Gray;
                                // The stored record is looked up to get the XU100 level saved when
                                // tracking began.
                                var kayit = TakipServisi.TakipEdilenler
                                .FirstOrDefault(x => x.Sembol == sembol &&
                                             x.Periyot == periyot);

                                // A record saved with MarketFiyat 0 or null, for example when the
                                // fetch failed at add time, keeps the column at "-".
                                if (marketFiyat.HasValue && kayit != null && kayit.MarketFiyat > 0)
                                {
                                    // For example, XU100 saved at 10000 and now at 10500 gives
                                    // (10500 - 10000) / 10000 × 100 = 5, which shows as "+5.00 %"
                                    // for LONG and "-5.00 %" for SHORT.
                                    decimal marketOran = ((marketFiyat.Value - kayit.MarketFiyat.Value) / kayit.MarketFiyat.Value) * 100;
                                    decimal marketKarZarar = (secilenYon == "SHORT") ? -marketOran : marketOran;

                                    if (marketKarZarar > 0) MarketkarZararRenk = Color.LimeGreen;
                                    else if (marketKarZarar < 0) MarketkarZararRenk = Color.Red;

                                    MarketkarZararText = marketKarZarar.ToString("+0.00;-0.00;0.00") + " %";
                                }


                                // Each row's results are posted separately to the UI thread, so
                                // rows update one by one while the loop continues.
                                BeginInvoke(new Action(() =>
                                {
                                    try
                                    {
                                        // The control may have closed while the background loop
                                        // was running.
                                        if (this.IsDisposed || !this.IsHandleCreated) return;
                                        // A row removed from the grid meanwhile, for example by a
                                        // sync or a reset, has no DataGridView, so its stale
                                        // results are dropped.
                                        if (row?.DataGridView == null) return; // 🔹 Disposed kontrolü

                                        // --- Güvenli Son Fiyat ---
                                        if (sonFiyat.HasValue && grid.Columns.Contains("SonFiyat"))
                                        {
                                            row.Cells["SonFiyat"].Value = sonFiyat.Value.ToString();
                                        }

                                        // --- Güvenli ParaBirimi ---
                                        var trackRecord = TakipServisi.TakipEdilenler
                                            .FirstOrDefault(x => x.Sembol == sembol && x.Periyot == periyot &&
                                                                 (x.ParaBirimi ?? "Orjinal") == paraBirimi);
                                        // The record lookup here includes the currency, with null
                                        // read as "Orjinal", so rows for the same symbol and
                                        // period in different currencies stay separate.
                                        if (trackRecord != null && grid.Columns.Contains("ParaBirimi"))
                                        {
                                            row.Cells["ParaBirimi"].Value = trackRecord.ParaBirimi ?? "Orjinal";
                                        }

                                        // --- Takip Zamanı ---
                                        if (trackRecord != null && grid.Columns.Contains("Zaman"))
                                        {
                                            // For example, 1 day 2 hours 5 minutes ago gives "(1
                                            // Gün 2 saat 5 dk)  " followed by the start and
                                            // current times in dd/MM-HH:mm.
                                            var farkSure = DateTime.Now - trackRecord.Zaman;
                                            int gun = farkSure.Days;
                                            int saat = farkSure.Hours;
                                            int dakika = farkSure.Minutes;

                                            string baslangic = trackRecord.Zaman.ToString("dd/MM-HH:mm");
                                            string sonuc = DateTime.Now.ToString("dd/MM-HH:mm");

                                            row.Cells["Zaman"].Value =
                                                $"({gun} Gün {saat} saat {dakika} dk)  {baslangic} → {sonuc}";
                                        }

                                        // --- Not hücresi sadece boşsa doldur ---
                                        if (grid.Columns.Contains("Not"))
                                        {
                                            // A note already in the cell is never overwritten.
                                            // Only a blank cell is filled from the record.
                                            if (string.IsNullOrWhiteSpace(row.Cells["Not"].Value?.ToString()) &&
                                                trackRecord != null &&
                                                !string.IsNullOrWhiteSpace(trackRecord.Not))
                                            {
                                                row.Cells["Not"].Value = trackRecord.Not;
                                            }
                                        }

                                        // --- Kar/Zarar ---
                                        if (grid.Columns.Contains("KarZarar"))
                                        {
                                            // The colour is set on the cell style as well.
                                            // CellFormatting applies the same colours from the
                                            // text when the row is drawn.
                                            row.Cells["KarZarar"].Value = karZararText;
                                            row.Cells["KarZarar"].Style.ForeColor = karZararRenk;
                                        }

                                        if (grid.Columns.Contains("MarketKarZarar"))
                                        {
                                            row.Cells["MarketKarZarar"].Value = MarketkarZararText;
                                            row.Cells["MarketKarZarar"].Style.ForeColor = MarketkarZararRenk;
                                        }

                                        // --- Diğer kolonlar ---
                                        foreach (var kv in ekDegerler)
                                        {
                                            // The user may have removed an indicator column after
                                            // this row was computed, so each key is checked
                                            // against the current columns.
                                            if (grid.Columns.Contains(kv.Key))
                                                row.Cells[kv.Key].Value = kv.Value;
                                        }
                                    }
                                    catch { }
                                }));

                            }
                            catch { }
                        }
                    }
                }
                catch { }
            });

            // The guard is cleared only after the whole background pass has finished, so timer
            // ticks during a long pass are skipped rather than stacked.
            _isUpdating = false;
        }


        // 🔹 Butonla takipten çıkar
        private void Grid_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (grid.Columns[e.ColumnIndex].Name != "Takip") return;

            string? sembol = grid.Rows[e.RowIndex].Cells["Sembol"].Value?.ToString();
            string? periyot = grid.Rows[e.RowIndex].Cells["Periyot"].Value?.ToString();
            string paraBirimi = grid.Rows[e.RowIndex].Cells["ParaBirimi"].Value?.ToString() ?? "Orjinal";
            if (string.IsNullOrEmpty(sembol) || string.IsNullOrEmpty(periyot)) return;

            if (MessageBox.Show($"{sembol} ({periyot}) takipten çıkarılsın mı?",
                "Onay", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                TakipServisi.Kaldir(sembol, periyot, paraBirimi);
                grid.Rows.RemoveAt(e.RowIndex);
            }
        }

        // --- 2) İşlem Logları penceresi ---
        //    Yeni pencere açar, takip_log.json içeriğini listeler.
        private void ShowLogWindow()
        {
            // Reads takip_log.json and shows every entry in a modal window, newest first, with the
            // total of closed trades in the title.
            try
            {
                var logFolder = Directory.CreateDirectory(
                                  Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WELROVIO"));
                string logPath = Path.Combine(logFolder.FullName, "takip_log.json");

                if (!File.Exists(logPath))
                {
                    MessageBox.Show("Henüz işlem kaydı yok.", "Bilgi",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var json = File.ReadAllText(logPath);
                // A file holding null gives an empty list, and the window then opens with no rows.
                var logs = JsonConvert.DeserializeObject<List<TakipIslemLog>>(json)
                           ?? new List<TakipIslemLog>();

                // --- Toplam kar zarar hesapla ---
                var kapanislar = logs.Where(x => x.IslemTipi == "KAPATILDI" && x.KarZararYuzde.HasValue).ToList();
                // This is a plain sum of percentages, not a compounded return. Closed trades of +5
                // and -2 give +3.00 % in the title.
                decimal toplamKarZarar = kapanislar.Sum(x => x.KarZararYuzde.Value); // düz toplam
                // Counts only closed entries that have a percentage. Other log entries are listed
                // but not counted.
                int toplamAdet = kapanislar.Count;

                Form frm = new()
                {
                    Text = $"Takip Kayıtları — " +
                           $"[Toplam Kar/Zarar: {toplamKarZarar:+0.00;-0.00;0.00} % ]" +
                           $"[ Toplam Sembol: {toplamAdet}]",
                    Size = new Size(900, 500),
                    StartPosition = FormStartPosition.CenterParent
                };

                DataGridView dg = new()
                {
                    Dock = DockStyle.Fill,
                    ReadOnly = true,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                    AllowUserToAddRows = false
                };

                dg.Columns.Add("Islem", "Takip Durumu");
                dg.Columns.Add("KarZarar", "Kar/Zarar %");
                dg.Columns.Add("Sure", "Takip Süresi"); // metâ sütun
                dg.Columns.Add("Sembol", "Sembol");
                dg.Columns.Add("Periyot", "Periyot");
                dg.Columns.Add("ParaBirimi", "Para Birimi");
                dg.Columns.Add("Not", "TakipSebebi");
                dg.Columns.Add("Yonu", "SeçilenYön");
                dg.Columns.Add("SonFiyat", "Takip Fiyatı");
                dg.Columns.Add("CikisFiyat", "Çıkış Fiyatı");
                dg.Columns.Add("Zaman", "Giriş Zamanı");
                dg.Columns.Add("CikisZaman", "Çıkış Zamanı");

                // The log grid gets its own comparison because its duration and date columns are
                // text that would sort wrongly as strings.
                dg.SortCompare += LogGrid_SortCompare;

                // === Verileri ekle ===
                foreach (var t in logs.OrderByDescending(x => x.Zaman))
                {
                    // Entries without an exit time have no duration. They show "-", which
                    // ParseSure treats as zero.
                    string sure = "-";
                    if (t.CikisZamani.HasValue)
                    {
                        // The format written here, "x Gün y saat z dk", is the one ParseSure reads
                        // back when sorting.
                        var dif = t.CikisZamani.Value - t.Zaman;
                        sure = $"{dif.Days} Gün {dif.Hours} saat {dif.Minutes} dk";
                    }

                    // The percentage is written as "0.00" with no sign or "%". ParsePercent still
                    // reads it, because it only strips "%" before parsing.
                    dg.Rows.Add(
                        t.IslemTipi,
                        t.KarZararYuzde?.ToString("0.00") ?? "-",
                        sure,
                        t.Kayit?.Sembol,
                        t.Kayit?.Periyot,
                        t.Kayit?.ParaBirimi ?? "Orjinal",
                        t.Kayit?.Not ?? "-",
                        t.Kayit?.Yonu,
                        t.Kayit?.SonFiyat.ToString(),
                        t.CikisFiyat?.ToString() ?? "-",
                        t.Zaman.ToString("yyyy-MM-dd HH:mm"),
                        t.CikisZamani?.ToString("yyyy-MM-dd HH:mm") ?? "-"
                    );

                    // Only closed entries get a row colour. Open entries keep the default
                    // background.
                    if (t.IslemTipi == "KAPATILDI")
                    {
                        // The row just added is always the last one, since rows are only appended
                        // in this loop.
                        var row = dg.Rows[dg.Rows.Count - 1];

                        decimal kz = t.KarZararYuzde ?? 0;
                        if (kz > 0)
                            row.DefaultCellStyle.BackColor = Color.LightGreen;    // kârlı
                        else if (kz < 0)
                            row.DefaultCellStyle.BackColor = Color.LightCoral;    // zararlı
                        else
                            row.DefaultCellStyle.BackColor = Color.LightGray;     // sıfır
                    }

                }

                frm.Controls.Add(dg);
                // Modal. The method returns only when the log window is closed.
                frm.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Loglar okunamadı: " + ex.Message);
            }
        }

        // === Özel sıralama ===
        private void LogGrid_SortCompare(object sender, DataGridViewSortCompareEventArgs e)
        {
            // Three columns get numeric or time ordering. All other columns keep the default text
            // sort.
            if (e.Column.Name == "KarZarar")
            {
                decimal val1 = ParsePercent(e.CellValue1);
                decimal val2 = ParsePercent(e.CellValue2);
                e.SortResult = val1.CompareTo(val2);
                e.Handled = true;
            }
            else if (e.Column.Name == "Sure")
            {
                // Durations compare as TimeSpan values, so "10 Gün" sorts after "2 Gün", where
                // text order would put it first.
                var t1 = ParseSure(e.CellValue1);
                var t2 = ParseSure(e.CellValue2);
                e.SortResult = t1.CompareTo(t2);
                e.Handled = true;
            }
            else if (e.Column.Name == "Zaman" || e.Column.Name == "CikisZaman")
            {
                // Both date columns parse back to DateTime. "-" becomes DateTime.MinValue and
                // sorts first in ascending order.
                var d1 = ParseDate(e.CellValue1);
                var d2 = ParseDate(e.CellValue2);
                e.SortResult = d1.CompareTo(d2);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Rebuilds a TimeSpan from the "x Gün y saat z dk" text. For example, "2 Gün 3 saat 15 dk"
        /// gives 2 days, 3 hours and 15 minutes.
        /// </summary>
        private TimeSpan ParseSure(object value)
        {
            if (value == null) return TimeSpan.Zero;
            string text = value.ToString();
            if (string.IsNullOrWhiteSpace(text) || text == "-") return TimeSpan.Zero;

            int gun = 0, saat = 0, dk = 0;
            var parts = text.Split(' ');
            // The loop stops one word early because every number is read together with the unit
            // word that follows it.
            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (int.TryParse(parts[i], out int val))
                {
                    // A unit is recognised by the word's prefix, and a number not followed by a
                    // known unit is ignored.
                    if (parts[i + 1].StartsWith("Gün")) gun = val;
                    else if (parts[i + 1].StartsWith("saat")) saat = val;
                    else if (parts[i + 1].StartsWith("dk")) dk = val;
                }
            }
            // Units that were not found stay 0.
            return new TimeSpan(gun, saat, dk, 0);
        }

        /// <summary>
        /// The "yyyy-MM-dd HH:mm" text written by the log window parses back here. Null or
        /// unparseable text returns DateTime.MinValue.
        /// </summary>
        private DateTime ParseDate(object value)
        {
            if (value == null) return DateTime.MinValue;
            if (DateTime.TryParse(value.ToString(), out var dt)) return dt;
            return DateTime.MinValue;
        }

        // --- 3) Reset butonu: tüm kayıtları silip grid’i temizler ---
        private void ResetAll()
        {
            // Nothing is deleted unless the user answers Yes.
            if (MessageBox.Show("Tüm takip kayıtları ve loglar silinsin mi?", "Onay",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            try
            {
                var folder = Directory.CreateDirectory(
                                 Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WELROVIO"));
                string trackPath = Path.Combine(folder.FullName, "takip_edilenler.json");
                string logPath = Path.Combine(folder.FullName, "takip_log.json");

                // Both files are deleted only if they exist, so a reset on a fresh install does
                // not throw.
                if (File.Exists(trackPath)) File.Delete(trackPath);
                if (File.Exists(logPath)) File.Delete(logPath);

                // The in-memory list and the grid are emptied directly here. SyncTakipListesi is
                // not used for this step.
                TakipServisi.TakipEdilenler.Clear();
                grid.Rows.Clear();

                MessageBox.Show("Tüm takip ve log kayıtları sıfırlandı.", "Bilgi",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Sıfırlama hatası: " + ex.Message);
            }
        }

        /// <summary>
        /// Makes the grid rows match TakipServisi.TakipEdilenler without rebuilding them. Rows that
        /// already exist keep their refreshed prices and gain/loss.
        /// </summary>
        private void SyncTakipListesi()
        {
            // This can run from a BeginInvoke queued just before the control closed.
            if (this.IsDisposed || !this.IsHandleCreated)
                return;

            try
            {
                // Grid’deki mevcut satırlar → şu anki "Gerçek" liste
                var gridListesi = grid.Rows.Cast<DataGridViewRow>()
                    .Select(r => new
                    {
                        Sembol = r.Cells["Sembol"].Value?.ToString(),
                        Periyot = r.Cells["Periyot"].Value?.ToString(),
                        ParaBirimi = r.Cells["ParaBirimi"].Value?.ToString() ?? "Orjinal"
                    })
                    .Where(x => !string.IsNullOrEmpty(x.Sembol))
                    .ToList();

                // Takip servisinden gelen liste → şu anki "Olması gereken" liste
                var olmasiGereken = TakipServisi.TakipEdilenler
                    .Select(x => new
                    {
                        Sembol = x.Sembol,
                        Periyot = x.Periyot,
                        ParaBirimi = x.ParaBirimi ?? "Orjinal"
                    })
                    .ToList();

                // 🔹 Eklenenler (listede var ama grid’de yoksa)
                foreach (var kayit in TakipServisi.TakipEdilenler)
                {
                    // A record is added only if no row has the same symbol, period and currency,
                    // with null currency read as "Orjinal" on both sides.
                    if (!gridListesi.Any(g => g.Sembol == kayit.Sembol &&
                                              g.Periyot == kayit.Periyot &&
                                              g.ParaBirimi == (kayit.ParaBirimi ?? "Orjinal")))
                    {
                        string heart = "♥";
                        Color heartColor = kayit.Yonu == "LONG" ? Color.LimeGreen : Color.Red;
                        int rowIndex = grid.Rows.Add(
                            heart,
                            kayit.Sembol,
                            kayit.Periyot,
                            kayit.ParaBirimi ?? "Orjinal",
                            kayit.Not,
                            kayit.Yonu,
                            kayit.SonFiyat.ToString(),
                            kayit.SonFiyat.ToString(),
                            "-",
                            "-",
                            kayit.Zaman.ToString("HH:mm:ss")
                        );

                        grid.Rows[rowIndex].Cells["Takip"].Style.ForeColor = heartColor;
                        // New rows start grey in both percentage columns until a refresh writes
                        // real values.
                        grid.Rows[rowIndex].Cells["KarZarar"].Style.ForeColor = Color.Gray;
                        grid.Rows[rowIndex].Cells["MarketKarZarar"].Style.ForeColor = Color.Gray;
                    }
                }

                // 🔹 Çıkarılanlar (grid’de var ama listede yoksa)
                for (int i = grid.Rows.Count - 1; i >= 0; i--)
                {
                    // The loop runs backwards, so RemoveAt does not shift the rows that are still
                    // to be checked.
                    string sembol = grid.Rows[i].Cells["Sembol"].Value?.ToString();
                    string periyot = grid.Rows[i].Cells["Periyot"].Value?.ToString();
                    string paraBirimi = grid.Rows[i].Cells["ParaBirimi"].Value?.ToString();

                    if (!olmasiGereken.Any(o => o.Sembol == sembol &&
                                                o.Periyot == periyot &&
                                                o.ParaBirimi == (paraBirimi ?? "Orjinal")))
                    {
                        // Rows whose key is not in the service list are removed, which is how
                        // heart-column removals finally leave the grid.
                        grid.Rows.RemoveAt(i);
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                //  BeginInvoke sonrası kapandıysa sessiz geç
            }
            catch (Exception)
            {
                // diğer hataları da görmezden gel, UI donmasın
            }
        }
       

        /// <summary>
        /// Returns the indicator names offered in the column selector, deduplicated
        /// case-insensitively and sorted. Any failure gives an empty list, which the selector
        /// reports and then stops.
        /// </summary>
        private List<string> GetDynamicDegerAdlari()
        {
            try
            {
                return IndikatorAdServisi.TumAdlar
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Opens a modal checklist of indicator names. Each check or uncheck adds or removes the
        /// grid column, saves the whole selection, and starts a refresh.
        /// </summary>
        private void ShowColumnSelector()
        {
            var folder = Directory.CreateDirectory( Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WELROVIO"));
            var secimDosya = Path.Combine(folder.FullName, "takip_gorunum.json");

            // The initial ticks come from the file on disk, not from _cachedKolonlar. The two
            // match as long as the file is only written by this dialog.
            List<string> secilenKolonlar = File.Exists(secimDosya)
                ? JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(secimDosya)) ?? new()
                : new();
            var degisken_adlari = GetDynamicDegerAdlari();
            // Without any names there is nothing to choose, so the dialog is not opened.
            if (degisken_adlari.Count == 0)
            {
                MessageBox.Show("Dinamik değerler alınamadı.");
                return;
            }

            var frm = new Form { Text = "Kolon Ekle/Çıkar", Size = new Size(300, 400), StartPosition = FormStartPosition.CenterParent };
            var clb = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };

            // The handler is attached before the items are filled in, so the pre-check calls below
            // also run it. Each of those calls re-adds an existing column (a no-op), rewrites the
            // file and asks for a refresh.
            clb.ItemCheck += async (s, e) =>
            {
                string kolonAdi = clb.Items[e.Index].ToString();

                // ItemCheck fires before the state changes, so the new state is read from
                // e.NewValue and not from the list.
                if (e.NewValue == CheckState.Checked)
                {
                    // The column name and the header are both the indicator name, and that name is
                    // the key RefreshDataAsync uses in ekDegerler.
                    if (!grid.Columns.Contains(kolonAdi))
                        grid.Columns.Add(kolonAdi, kolonAdi);

                    if (!_cachedKolonlar.Contains(kolonAdi))
                        _cachedKolonlar.Add(kolonAdi);
                }
                else
                {
                    if (grid.Columns.Contains(kolonAdi))
                        grid.Columns.Remove(kolonAdi);

                    _cachedKolonlar.Remove(kolonAdi);
                }

                // The whole selection is written on every toggle, so the file always matches
                // _cachedKolonlar after any change.
                File.WriteAllText(secimDosya, JsonConvert.SerializeObject(_cachedKolonlar, Formatting.Indented));
                // A refresh requested while one is already running is dropped by the _isUpdating
                // guard. The new column is then filled on the next refresh.
                await RefreshDataAsync(); // 🔥 anında kolon değerlerini doldur
            };

            foreach (var kolon in degisken_adlari)
            {
                int index = clb.Items.Add(kolon);
                // Only names still offered by the indicator service can be ticked. A saved name
                // missing from that list stays in the file and the grid but does not appear here.
                if (secilenKolonlar.Contains(kolon))
                    clb.SetItemChecked(index, true);
            }

            var btnKapat = new Button { Text = "Kapat", Dock = DockStyle.Bottom, Height = 35 };

            frm.Controls.Add(clb);
            frm.Controls.Add(btnKapat);
            btnKapat.Click += (s, e) => { frm.Close(); }; // 🔏 sadece formu kapat
            frm.ShowDialog();
        }

        /// <summary>
        /// Adds one grid column per saved name and skips names that already exist. A null or empty
        /// list adds nothing.
        /// </summary>
        private void ApplySelectedColumns(List<string> selectedColumns)
        {
            if (selectedColumns == null || selectedColumns.Count == 0) return;

            foreach (var kolonAdi in selectedColumns)
            {
                if (!grid.Columns.Contains(kolonAdi))
                    grid.Columns.Add(kolonAdi, kolonAdi);
            }
        }

       
        /// <summary>
        /// Maps a currency choice to the symbol used to convert prices into it. For "Orjinal", or
        /// any unknown value, the flag is false and the plain series is fetched.
        /// </summary>
        private (bool isOran, string oranSembol) GetOranBilgisi(string paraBirimi)
        {
            // The switch is case-insensitive through ToUpperInvariant, so "usd" matches "USD". A
            // null currency falls to the default case.
            switch (paraBirimi?.ToUpperInvariant())
            {
                case "USD":
                    return (true, "FX'USDTRY");
                case "EUR":
                    return (true, "FX'EURTRY");
                case "ALTIN":
                    return (true, "KIYM'GLD");
                case "GÜMÜŞ":
                    return (true, "KIYM'SLV");
                case "ENDEKS":
                    return (true, "IMKBH'XU100");
                default:
                    return (false, "");
            }
        }

        /// <summary>
        /// Turns the selected column names into on/off flags for each calculation group, so
        /// HesaplaDegerler only computes groups that some column needs.
        /// </summary>
        private (bool acFx, bool acFT, bool acFOT, bool acFTR, bool acPiv, bool acBas) BelirleAktifModuller(List<string> kolonlar)
        {
            bool acFx = false, acFT = false, acFOT = false, acFTR = false, acPiv = false, acBas = false;

            foreach (var kolon in kolonlar)
            {
                // Each name sets at most one flag: the first prefix that matches. For example,
                // ["fiyat_X", "pivot1453_Y"] switches on acFx and acPiv and leaves the rest false.
                if (kolon.StartsWith("fiyat_"))
                    acFx = true;
                else if (kolon.StartsWith("trendyon_"))
                    acFT = true;
                else if (kolon.StartsWith("formasyon_") ||
                         kolon.StartsWith("ZigZag_") ||
                         kolon.StartsWith("RSI_") ||
                         kolon.StartsWith("trendçizgisi_") ||
                         kolon.StartsWith("fibonacci_"))
                    acFOT = true;
                else if (kolon.StartsWith("ftrend_"))
                    acFTR = true;
                else if (kolon.StartsWith("pivot1453_"))
                    acPiv = true;
                else if (kolon.StartsWith("basic_"))
                    acBas = true;
            }

            return (acFx, acFT, acFOT, acFTR, acPiv, acBas);
        }

        /// <summary>
        /// Starts the guided tour over the top-bar controls and the grid.
        /// </summary>
        private void StartTakipTour()
        {
            var form = this.FindForm();
            // The tour is attached to the hosting form, so nothing happens while the control is
            // not placed on one.
            if (form == null) return;

            // The tour object is created once and reused by every later click.
            if (_tour == null)
            {
                var steps = new List<CoachTourStep>
        {
            new CoachTourStep
            {
                Target = _topPanel,
                Title = "Takip Üst Bar",
                Body = "Oto güncelleme, manuel güncelleme, takip kayıtları, sıfırlama ve kolon yönetimi buradadır."
            },
            new CoachTourStep
            {
                Target = chkAuto,
                Title = "Oto Güncelle",
                Body = "Açıksa belirlediğin saniyede bir takip tablosu güncellenir."
            },
            new CoachTourStep
            {
                Target = nudInterval,
                Title = "Güncelleme Aralığı",
                Body = "Oto güncelleme açıkken kaç saniyede bir yenileneceğini belirler."
            },
            new CoachTourStep
            {
                Target = btnGuncelle,
                Title = "Güncelle",
                Body = "Oto kapalıyken manuel olarak fiyatları/kar-zararı günceller."
            },
            new CoachTourStep
            {
                Target = btnLog,
                Title = "Takip Kayıtları",
                Body = "Kapatılan takiplerin loglarını ve toplam kar/zararı görürsün."
            },
            new CoachTourStep
            {
                Target = btnReset,
                Title = "Tümünü Sıfırla",
                Body = "Tüm takip kayıtlarını ve log dosyalarını temizler. Geri alınmaz."
            },
            new CoachTourStep
            {
                Target = btnShowColumns,
                Title = "Kolon Ekle/Çıkar",
                Body = "İndikatör kolonlarını seçer, kayıt eder ve anında değerleri doldurur."
            },
            new CoachTourStep
            {
                Target = _btnEkle,
                Title = "Manuel Takip Ekle",
                Body = "Manuel Olarak istediğiniz Sembolü LONG/SHORT yönlü listenize ekleyebilirsiniz"
            },
             new CoachTourStep
            {
                Target = grid,
                Title = "Takip Tablosu",
                Body = "♥ sütununa tıklarsan takipten çıkarırsın. Sembol’e tıklarsan DetayForm açılır."
            }
        };

                _tour = new CoachTour(form, steps);
            }

            _tour.Start();
        }


    }
}
