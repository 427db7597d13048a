/*
 * Runs a set of saved filters over symbols and periods and shows the results in a grid, with live
 * progress, tracking hearts and optional extra value columns. The constructor builds the toolbar
 * and grid and wires the events. The Shown handler, the Güncelle button and the auto-update timer
 * each call one of two scans: RefreshAsync lists every (filter, symbol, period) that passes, and
 * RefreshIntersectionAsync keeps only symbols that pass all filters. Both scans get values from
 * VeriYonetimServisi or compute them through IndikatorDataServis on a worker thread, then post
 * grid work to the UI thread through SafeInvoke. The shared _isRefreshing and _isClosing flags
 * stop scans from overlapping and stop UI posts once the form starts closing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using ideal.Domain;
using ideal.Services;

namespace ideal.Views
{
    public class TaramaForm : Form
    {
        /// <summary>
        /// Each filter supplies Kosul, a JSON object that maps a condition key to a pair of
        /// strings, plus optional SembollerJson and PeriyotlarJson lists. An empty symbol list
        /// falls back to every IMKBH stock, and an empty period list falls back to the daily period
        /// "G".
        /// </summary>
        private readonly List<Filtre> _filtreler;
        /// <summary>
        /// True selects the intersection scan and false the per-filter listing. It is fixed for the
        /// life of the window, and the timer, button and Shown handler all branch on it.
        /// </summary>
        private readonly bool _combineAnd;
        /// <summary>
        /// When set, prices are computed as a ratio against _oranSembol. It also sets the Para
        /// Birimi label through GetParaBirimiFromSembol, and it turns off the VeriYonetimServisi
        /// lookup, because that service's stored values are computed on original prices.
        /// </summary>
        private readonly bool _oranli;
        private readonly string _oranSembol;
        private readonly DataGridView grid;
        private readonly Label lblStatus;
        private readonly ProgressBar progressBar;
        private readonly CheckBox chkAuto;
        private readonly NumericUpDown nudInterval;
        private readonly System.Windows.Forms.Timer _autoTimer;
        /// <summary>
        /// Columns the user added in the selector, compared ignoring case. Every scan clears the
        /// grid's columns, re-adds these names after the criteria columns, and then refills their
        /// cells in the background.
        /// </summary>
        private readonly HashSet<string> _userAddedColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool _isProgrammaticChange;
        /// <summary>
        /// Shared by both scan methods, so a timer tick or button press that arrives while either
        /// scan runs returns at once instead of starting a second scan.
        /// </summary>
        private volatile bool _isRefreshing;
        /// <summary>
        /// Set by FormClosing. SafeInvoke, the progress callbacks and the Shown handlers check it
        /// so that nothing more is posted to, or enabled on, a form that is going away.
        /// </summary>
        private bool _isClosing = false;
        /// <summary>
        /// Shared system object from SistemCache. It is passed to IndikatorDataServis and used for
        /// SistemGetir lookups on the worker threads, and for the market snapshot on the UI thread.
        /// </summary>
        private readonly cxSistem sistem;
        private readonly GrafikServisi _grafikServisi;
        private readonly VeriYonetimServisi _veriServisi;
        private FlowLayoutPanel _topPanel;
        private Button _btnHelpTour;
        private Button _btnYenile;
        private Button _btnShowDynamic;
        private CoachMark.CoachTour _tour;

        public TaramaForm(List<Filtre> filtreler, bool combineAnd, bool oranli, string oranSembol, VeriYonetimServisi veriServisi)
        {
            sistem = SistemCache.GetOrCreate();
            _grafikServisi = new GrafikServisi();
            // Closing raises _isClosing and stops the timer so that no further ticks start scans.
            // Work already queued then finds the flag set and does nothing.
            this.FormClosing += (s, e) =>
            {
                _isClosing = true;
                if (_autoTimer != null) _autoTimer.Stop();
            };

            _filtreler = filtreler;
            _combineAnd = combineAnd;
            _oranli = oranli;
            _oranSembol = oranSembol;
            _veriServisi = veriServisi;

            // Para birimi bilgisini pencere başlığında göster
            string paraBirimi = _oranli ? GetParaBirimiFromSembol(_oranSembol) : "Orjinal";
            string filtreisimleri = "";
            try
            {
                // Names are trimmed and compared ignoring case, so "a" and "A " count once. A null
                // filter list yields no names, and any exception leaves the Filtreler part out of
                // the title.
                var adlar = _filtreler?
                    .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Ad))
                    .Select(x => x.Ad.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList() ?? new List<string>();

                // Shows at most three names and counts the rest; five distinct names give the
                // first three followed by " (+2)".
                if (adlar.Count > 3)
                    filtreisimleri = string.Join(", ", adlar.Take(3)) + $" (+{adlar.Count - 3})";
                else
                    filtreisimleri = string.Join(", ", adlar);
            }
            catch
            {
                filtreisimleri = "";
            }

            string modText = combineAnd ? "Ortak Sembolleri Tara" : "Tüm Sonuçları Tara";
            this.Text = $"Para Birimi → {paraBirimi} | {modText}";
            if (!string.IsNullOrWhiteSpace(filtreisimleri))
                this.Text += $" | Filtreler: {filtreisimleri}";

            this.Size = new System.Drawing.Size(1000, 700);
            this.Font = new Font("Segoe UI", 9F);

            // Üst panel (toolbar)
            _topPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 35 };

            lblStatus = new Label { Text = "Hazırlanıyor", AutoSize = true };
            progressBar = new ProgressBar { Width = 150, Height = 20 };

            chkAuto = new CheckBox { Text = "Oto Güncelle(sn)", AutoSize = true };
            // Seconds between automatic scans, from 30 to 600. The value is read only when the
            // checkbox becomes checked, so a later change takes effect after unticking and ticking
            // again.
            nudInterval = new NumericUpDown
            {
                Minimum = 30,
                Maximum = 600,
                Value = 60,
                Width = 45,
                Height = 25
            };

            // Güncelle and Kolon Ekle/Çıkar start disabled. The Shown handler enables them after
            // the first scan finishes, so a column cannot be added before there are rows to fill.
            _btnYenile = new Button
            {
                Text = "Güncelle",
                Width = 80,
                Height = 25,
                Enabled = false
            };

            _btnShowDynamic = new Button { Text = "Kolon Ekle/Çıkar", Width = 150, Height = 25, Enabled = false };

            _btnHelpTour = new Button
            {
                Text = "?",
                Width = 26,
                Height = 22,
                Margin = new System.Windows.Forms.Padding(6, 0, 0, 0),
                BackColor = System.Drawing.Color.FromArgb(0, 188, 212),
                ForeColor = System.Drawing.Color.White
            };
            _btnHelpTour.FlatAppearance.BorderSize = 0;
            // The tour is created on the first click and reused afterwards; see StartTaramaTour.
            _btnHelpTour.Click += (s, e) => StartTaramaTour();

            // The flow panel places its children left to right in the order they are added, so
            // this order is the toolbar order.
            _topPanel.Controls.Add(_btnHelpTour);
            _topPanel.Controls.Add(chkAuto);
            _topPanel.Controls.Add(nudInterval);
            _topPanel.Controls.Add(_btnYenile);
            _topPanel.Controls.Add(_btnShowDynamic);
            _topPanel.Controls.Add(progressBar);
            _topPanel.Controls.Add(lblStatus);

            // DataGridView
            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                VirtualMode = false,
                AllowUserToAddRows = false,
                EditMode = DataGridViewEditMode.EditProgrammatically,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };

            // The fill-docked grid is added before the top-docked panel, so the panel takes its
            // strip at the top and the grid takes the remaining space.
            this.Controls.Add(grid);
            this.Controls.Add(_topPanel);

            // Basit sütun ekleme
            // Takip kolonu
            var colTakip = new DataGridViewTextBoxColumn
            {
                Name = "Takip",
                HeaderText = "Takip Edilenler",
                Width = 60,
                ReadOnly = false // tıklanabilmesi için
            };
            colTakip.DefaultCellStyle.Font = new Font("Segoe UI Symbol", 12); // sembol font boyutu
            colTakip.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            colTakip.DefaultCellStyle.ForeColor = Color.Gray; // varsayılan gri: takipte değil
            grid.Columns.Add(colTakip);


            // The click handler and the row fills look up these six column names by name. Both
            // scan methods rebuild the same set, so a rename here must also be made in all three
            // places.
            grid.Columns.Add("Filtre", "Filtre");
            grid.Columns.Add("Sembol", "Sembol");
            grid.Columns.Add("Periyot", "Periyot");
            grid.Columns.Add("Son", "Son");
            grid.Columns.Add("Zaman", "Zaman");
            grid.Columns.Add("ParaBirimi", "Para Birimi");

            // DataGridView özellikleri
            grid.ReadOnly = false; // sadece Takip kolonu tıklanabilsin
            // Only Takip is left writable, which keeps the per-cell Style and Value writes in
            // CellClick working while the other cells stay locked.
            foreach (DataGridViewColumn col in grid.Columns)
            {
                if (col.Name == "Takip")
                    col.ReadOnly = false;
                else
                    col.ReadOnly = true; // diğer sütunlar düzenlenemez
            }

            // Sayısal değerler için decimal parse ile sıralama ekleyelim
            grid.SortCompare += (s, e) =>
            {
                // Compares numerically when both cells parse as decimals under the current
                // culture, so "9" sorts before "10". If either value is text such as "-", Handled
                // stays false and the grid's default text comparison is used.
                if (decimal.TryParse(e.CellValue1?.ToString(), out decimal dec1) &&
                    decimal.TryParse(e.CellValue2?.ToString(), out decimal dec2))
                {
                    e.SortResult = dec1.CompareTo(dec2);
                    e.Handled = true;
                }
            };

            _autoTimer = new System.Windows.Forms.Timer();
            // The handler is async void, so the timer keeps ticking while a scan runs; the flag
            // checks below are what stop overlapping scans.
            _autoTimer.Tick += async (s, e) =>
            {
                // Skips ticks that arrive during a running scan or while closing. With a 30-second
                // interval and a 45-second scan, every other tick is dropped rather than queued.
                if (_isRefreshing) return;
                if (_isClosing) return;
                if (_combineAnd)
                    await RefreshIntersectionAsync();
                else
                    await RefreshAsync();
            };

            // Takip sütununa tıklama olayı
            grid.CellClick += (s, e) =>
            {
                // A click on the header row reports row -1 and a click on the row header reports
                // column -1; both are ignored.
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;

                string colName = grid.Columns[e.ColumnIndex].Name;

                if (colName == "Takip")
                {
                    try
                    {
                        // Reads the row's key. Son goes through TryParse, so a value that does not
                        // parse is recorded as a price of 0.
                        string sembol = grid.Rows[e.RowIndex].Cells["Sembol"].Value?.ToString();
                        string periyot = grid.Rows[e.RowIndex].Cells["Periyot"].Value?.ToString();
                        decimal son = 0;
                        decimal.TryParse(grid.Rows[e.RowIndex].Cells["Son"].Value?.ToString(), out son);

                        if (string.IsNullOrEmpty(sembol) || string.IsNullOrEmpty(periyot))
                            return;

                        // A tracking record matches on symbol, period and currency label, with a
                        // null stored label read as "Orjinal". Both scans use the same rule when
                        // they pick the heart, so the click and the icon agree.
                        string paraBirimi = _oranli ? GetParaBirimiFromSembol(_oranSembol) : "Orjinal";

                        bool takipte = TakipServisi.TakipEdilenler.Any(x =>
                            x.Sembol == sembol &&
                            x.Periyot == periyot &&
                            (x.ParaBirimi ?? "Orjinal") == paraBirimi);

                        if (!takipte)
                        {
                            // LONG/SHORT seçtir
                            using (Form frm = new Form
                            {
                                Text = "Takip Yönü Seç",
                                Size = new System.Drawing.Size(260, 150),
                                StartPosition = FormStartPosition.CenterParent,
                                FormBorderStyle = FormBorderStyle.FixedDialog
                            })
                            {
                                Label lbl = new Label { Text = sembol + " (" + periyot + ") takip yönü:", AutoSize = true, Location = new Point(15, 15) };
                                Button btnLong = new Button { Text = "LONG", Width = 70, Location = new Point(15, 50) };
                                Button btnShort = new Button { Text = "SHORT", Width = 70, Location = new Point(95, 50) };
                                Button btnCancel = new Button { Text = "Vazgeç", Width = 70, Location = new Point(175, 50) };

                                string secim = null;
                                btnLong.Click += (ss, ee) => { secim = "LONG"; frm.DialogResult = DialogResult.OK; };
                                btnShort.Click += (ss, ee) => { secim = "SHORT"; frm.DialogResult = DialogResult.OK; };
                                btnCancel.Click += (ss, ee) => { frm.DialogResult = DialogResult.Cancel; };

                                frm.Controls.Add(lbl);
                                frm.Controls.Add(btnLong);
                                frm.Controls.Add(btnShort);
                                frm.Controls.Add(btnCancel);

                                if (frm.ShowDialog() == DialogResult.OK && !string.IsNullOrEmpty(secim))
                                {
                                    string market = null;
                                    decimal? marketFiyat = null;
                                    try
                                    {
                                        // Takes a market reference from the last daily close of
                                        // IMKBX'XU100 over 200 bars. If the chart call throws,
                                        // Market and MarketFiyat both stay null. If it returns no
                                        // bars, Market is set and MarketFiyat stays null. In every
                                        // case the tracking record is still added.
                                        var grafik = new GrafikServisi().GrafikVerileriniAl(sistem, "IMKBX'XU100", "G", 200);
                                        market = "IMKBX'XU100";
                                        if (grafik != null && grafik.BarSayisi > 0)
                                            marketFiyat = Convert.ToDecimal(grafik.C[grafik.C.Count - 1]);
                                    }
                                    catch { }

                                    // Zaman is local time, and SonFiyat is the grid's Son value
                                    // parsed above.
                                    TakipServisi.Ekle(new TakipKaydi
                                    {
                                        Sembol = sembol,
                                        Periyot = periyot,
                                        Yonu = secim,
                                        SonFiyat = son,
                                        Zaman = DateTime.Now,
                                        Market = market,
                                        MarketFiyat = marketFiyat,
                                        ParaBirimi = paraBirimi
                                    });

                                    // Updates only this cell and repaints it; the next scan
                                    // recomputes the icon from TakipServisi anyway.
                                    grid.Rows[e.RowIndex].Cells["Takip"].Value = "♥";
                                    grid.Rows[e.RowIndex].Cells["Takip"].Style.ForeColor = (secim == "LONG") ? Color.LimeGreen : Color.Red;
                                    grid.InvalidateCell(grid.Columns["Takip"].Index, e.RowIndex);
                                }
                            }
                        }
                        else
                        {
                            // Removal asks for confirmation and then deletes by the same symbol,
                            // period and currency key used in the lookup above.
                            if (MessageBox.Show(sembol + " (" + periyot + ") takipten çıkarılsın mı?", "Onay", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                            {
                                TakipServisi.Kaldir(sembol, periyot, paraBirimi);
                                grid.Rows[e.RowIndex].Cells["Takip"].Value = "♡";
                                grid.Rows[e.RowIndex].Cells["Takip"].Style.ForeColor = Color.Gray;
                                grid.InvalidateCell(grid.Columns["Takip"].Index, e.RowIndex);
                            }
                        }
                    }
                    catch { }
                }
                else if (colName == "Sembol")
                {
                    try
                    {
                        // A click on a symbol opens a detail window. A blank cell does nothing,
                        // and any exception is shown in a message box rather than swallowed.
                        string sembolHam = grid.Rows[e.RowIndex].Cells["Sembol"].Value?.ToString();
                        if (string.IsNullOrWhiteSpace(sembolHam)) return;

                        string sembol = sembolHam.Trim();

                        // A row with no period opens the detail window on the daily period "G".
                        string periyot = grid.Rows[e.RowIndex].Cells["Periyot"].Value?.ToString() ?? "G";
                        string paraBirimi = _oranli ? GetParaBirimiFromSembol(_oranSembol) : "Orjinal";

                        // DetayForm içinde kullanılacak kaynak/sembol
                        string detayKaynak = null;
                        string detaySembol = null;

                        // Splits "KAYNAK'SEMBOL": "IMKBH'ABC" gives source IMKBH and symbol ABC.
                        // "'ABC" gives an empty source. A bare "ABC" is treated as IMKBH, so both
                        // forms reach DetayForm as "IMKBH'ABC".
                        if (sembol.Contains("'"))
                        {
                            var p = sembol.Split('\'');
                            if (p.Length >= 2)
                            {
                                detayKaynak = p[0].Trim();
                                detaySembol = p[1].Trim();
                            }
                        }
                        else
                        {
                            // Çıplak sembol IMKBH kabul edilir
                            detayKaynak = "IMKBH";
                            detaySembol = sembol.Trim();
                        }

                        // DetayForm'a gönderilecek sembol: KAYNAK'SEMBOL
                        string normalSembol = detayKaynak + "'" + detaySembol;

                        // Sembol listesi oluştur
                        var semboller = grid.Rows.Cast<DataGridViewRow>()
                            .Select(r => r.Cells["Sembol"].Value?.ToString())
                            .Where(x => !string.IsNullOrEmpty(x))
                            .Distinct()
                            .ToList();

                        // The caption uses the clicked row's filter name. The symbol list passed
                        // below holds the distinct non-empty symbols of every grid row, compared
                        // case-sensitively.
                        string filtreAdi = grid.Rows[e.RowIndex].Cells["Filtre"].Value?.ToString();

                        // Opened modeless with its own taskbar entry, so several detail windows
                        // can stay open beside the scan window.
                        var detayForm = new ideal.Forms.DetayForm(
                            detayKaynak,
                            normalSembol,
                            periyot,
                            paraBirimi,
                            "Tarama: " + filtreAdi
                        );

                        detayForm.ShowInTaskbar = true;
                        detayForm.StartPosition = FormStartPosition.CenterScreen;
                        detayForm.SetSembolListesi(semboller, normalSembol);
                        detayForm.Show();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Detay açılırken hata: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            };


            _btnShowDynamic.Click += (s, e) => ShowDynamicSelector();

            // Auto update and the manual buttons exclude each other: ticking the box disables
            // Güncelle and the column picker, and unticking enables them and stops the timer.
            chkAuto.CheckedChanged += (s, e) =>
            {
                if (chkAuto.Checked)
                {
                    // Oto Güncelle işaretliyken Güncelle ve Kolon Ekle/Çıkar deaktif
                    _btnYenile.Enabled = false;
                    _btnShowDynamic.Enabled = false;

                    // The control's seconds are turned into milliseconds: 60 gives 60000, and the
                    // 30..600 range keeps the interval between 30000 and 600000.
                    _autoTimer.Interval = (int)nudInterval.Value * 1000;
                    _autoTimer.Start();
                }
                else
                {
                    // Oto Güncelle kapalıyken butonları aç
                    _btnYenile.Enabled = true;
                    _btnShowDynamic.Enabled = true;

                    _autoTimer.Stop();
                }
            };

            // Both Shown handlers wait 300 ms, run the chosen scan once, and then enable the two
            // buttons unless the form is closing.
            if (_combineAnd)
            {
                this.Shown += async (s, e) =>
                {
                    // Daha önce inline form gösterilmiş olsa bile veri yüklemeyi garanti et
                    await Task.Delay(300);
                    await RefreshIntersectionAsync();
                    if (!_isClosing) _btnYenile.Enabled = true;
                    if (!_isClosing) _btnShowDynamic.Enabled = true;
                };
            }
            else
            {
                this.Shown += async (s, e) =>
                {
                    // Daha önce inline form gösterilmiş olsa bile veri yüklemeyi garanti et
                    await Task.Delay(300);
                    await RefreshAsync();
                    if (!_isClosing) _btnYenile.Enabled = true;
                    if (!_isClosing) _btnShowDynamic.Enabled = true;
                };
            }


            _btnYenile.Click += async (s, e) =>
            {
                // Ignored while closing or while a scan runs. Otherwise both buttons are disabled
                // for the whole run so that a second click cannot start another scan.
                if (_isClosing || _isRefreshing) return;

                _btnYenile.Enabled = false;
                lblStatus.Text = string.Empty;
                _btnShowDynamic.Enabled = false;

                try
                {
                    if (_combineAnd)
                        await RefreshIntersectionAsync();
                    else
                        await RefreshAsync();
                }
                finally
                {
                    // Form kapanmış mı?
                    if (!_isClosing)
                    {
                        // Re-enables the buttons through a post, and only when auto update is off.
                        // If the box was ticked during the run, the buttons stay disabled as the
                        // checkbox handler expects.
                        SafeInvoke(() =>
                        {
                            _btnYenile.Enabled = !chkAuto.Checked && true;
                            if (!chkAuto.Checked) _btnShowDynamic.Enabled = true;
                        });
                    }
                }
            };



        }

        // --------------------------
        // RefreshAsync
        // --------------------------
        private async Task RefreshAsync()
        {
            // The first scan can be requested before the window handle exists. It waits 150 ms
            // once and gives up if there is still no handle, because SafeInvoke posts nothing
            // without one.
            if (!this.IsHandleCreated)
            {
                await Task.Delay(150);
                if (!this.IsHandleCreated) return;
            }

            if (_isRefreshing) return;
            // Set only after the guard so that a second caller returns at once. The finally below
            // clears it even when parsing a filter throws.
            _isRefreshing = true;
            try
            {

            // Every caller is a UI event, so these lines run on the UI thread before the first
            // await. Clearing the rows here keeps old results from mixing with the rebuilt
            // columns.
            lblStatus.Text = "Tarama başlatıldı...";
            progressBar.Value = 0;
            grid.Rows.Clear();

            // Every condition key of every filter becomes an upper-case column: "fiyat_Kapanis"
            // gives FIYAT_KAPANIS, and a key used by two filters gives one column. A Kosul that is
            // not a JSON object of pairs makes the method throw.
            var kriterKolonlar = new HashSet<string>();
            foreach (var filtre in _filtreler)
            {
                var kosul = JsonConvert.DeserializeObject<Dictionary<string, (string, string)>>(filtre.Kosul);
                foreach (var kv in kosul.Keys)
                    kriterKolonlar.Add(kv.ToUpperInvariant());
            }

            // SafeInvoke only posts. This rebuild therefore runs when the method yields at the
            // Task.Run await, and the progress posts and the final fill are queued after it and
            // run in that order.
            SafeInvoke(() =>
            {
                grid.Columns.Clear();
                var colTakip = new DataGridViewTextBoxColumn
                {
                    Name = "Takip",
                    HeaderText = "Takip Edilenler",
                    Width = 60,
                    ReadOnly = false // tıklanabilmesi için
                };
                colTakip.DefaultCellStyle.Font = new Font("Segoe UI Symbol", 12); // sembol font boyutu
                colTakip.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                colTakip.DefaultCellStyle.ForeColor = Color.Gray; // varsayılan gri: takipte değil
                grid.Columns.Add(colTakip);

                grid.Columns.Add("Filtre", "Filtre");
                grid.Columns.Add("Sembol", "Sembol");
                grid.Columns.Add("Periyot", "Periyot");
                grid.Columns.Add("Son", "Son");
                grid.Columns.Add("Zaman", "Zaman");
                grid.Columns.Add("ParaBirimi", "Para Birimi");

                // Criteria columns are added by walking the same HashSet that later orders each
                // row's values. The set is not changed in between, so each value lands under its
                // header.
                foreach (var kolon in kriterKolonlar)
                    grid.Columns.Add(kolon, kolon);

                grid.ReadOnly = false; // sadece Takip kolonu tıklanabilsin
                foreach (DataGridViewColumn col in grid.Columns)
                    col.ReadOnly = (col.Name != "Takip");
            });

            // User-added columns go after the criteria columns. Rows added from arrays leave these
            // cells empty until the background fill after the scan writes them.
            SafeInvoke(() =>
            {
                foreach (var kolon in _userAddedColumns)
                {
                    if (!grid.Columns.Contains(kolon))
                        grid.Columns.Add(kolon, kolon);
                }
            });

            // Counts the steps for the progress bar before scanning. For example, one filter with
            // 3 symbols and 2 periods plus one filter with 5 symbols and no periods gives 3×2 +
            // 5×1 = 11.
            int total = 0;
            foreach (var filtre in _filtreler)
            {
                var semboller = !string.IsNullOrWhiteSpace(filtre.SembollerJson)
                    ? JsonConvert.DeserializeObject<List<string>>(filtre.SembollerJson).ToArray()
                    : GrafikServisi.GetAllHisseSembolleriIMKBH();

                var periyotlar = !string.IsNullOrWhiteSpace(filtre.PeriyotlarJson)
                    ? JsonConvert.DeserializeObject<List<string>>(filtre.PeriyotlarJson)
                    : new List<string> { "G" };

                total += semboller.Length * periyotlar.Count;
            }

            // Clamped to at least 1 so that an empty run still gives the bar a valid maximum,
            // which the final fill then reaches.
            progressBar.Maximum = Math.Max(1, total);
            int done = 0;
            // Rows gathered by the worker and added to the grid in a single pass at the end. The
            // lock pairs with the snapshot taken in the final fill.
            List<object[]> buffer = new List<object[]>();

            // Runs on a pool thread and walks filters, then symbols, then periods one after
            // another, with no parallel work inside the scan.
            await Task.Run(() =>
            {
                foreach (var filtre in _filtreler)
                {
                    var semboller = !string.IsNullOrWhiteSpace(filtre.SembollerJson)
                        ? JsonConvert.DeserializeObject<List<string>>(filtre.SembollerJson).ToArray()
                        : GrafikServisi.GetAllHisseSembolleriIMKBH();

                    var periyotlar = !string.IsNullOrWhiteSpace(filtre.PeriyotlarJson)
                        ? JsonConvert.DeserializeObject<List<string>>(filtre.PeriyotlarJson)
                        : new List<string> { "G" };

                    // Parsed once per filter and reused for every symbol and period of that
                    // filter.
                    var formule = JsonConvert.DeserializeObject<Dictionary<string, (string, string)>>(filtre.Kosul);

                    foreach (var sembol in semboller)
                    {
                        foreach (var periyot in periyotlar)
                        {
                            try
                            {
                                // Hangi kolonlar gerekli tespit et
                                string paraBirimi = _oranli ? GetParaBirimiFromSembol(_oranSembol) : "Orjinal";
                                bool oranli_calc = _oranli;
                                string oranSembol = _oranSembol;

                                // Hangi kolonların gerektiğine bak
                                var (gerekliFiyat, gerekliTrendyon, gerekli, gerekliFtrend, gerekliPivot, gerekliBasic) =
                                    BelirleAktifModuller(formule);

                                // Veri Yönetim Servisi'nden al
                                var kaynak = sembol.Contains("'") ? sembol.Split('\'')[0] : "IMKBH";
                                List<Models.SistemSonDeger> sonDegerListesi = null;

                                // Eğer VeriYonetimServisi varsa, IMKBH ise ve para birimi Orjinal ise (cache orijinal fiyatla hesaplı), DB'den al
                                if (_veriServisi != null && kaynak == "IMKBH" && !_oranli)
                                {
                                    try
                                    {
                                        sonDegerListesi = _veriServisi.Getir(sembol, periyot, "TaramaForm");
                                    }
                                    catch
                                    {
                                        // Hata olursa fallback'e dön
                                        sonDegerListesi = null;
                                    }
                                }

                                // Fallback: Eğer DB'den gelmediyse hesapla
                                if (sonDegerListesi == null || sonDegerListesi.Count == 0)
                                {
                                    // The fifth argument is 0, and the ratio flag and symbol are
                                    // passed through. Only the five group flags after the true
                                    // argument vary with the filter.
                                    sonDegerListesi = IndikatorDataServis.HesaplaDegerler(
                                        sistem, sembol, periyot,
                                        _grafikServisi,
                                        0,
                                        oranli_calc,
                                        oranSembol,
                                        true,
                                        gerekliTrendyon,
                                        gerekli,
                                        gerekliFtrend,
                                        gerekliPivot,
                                        gerekliBasic);
                                }

                                // A symbol with no values at all cannot be evaluated, so it is
                                // skipped; the finally still advances the progress count.
                                if (sonDegerListesi == null || sonDegerListesi.Count == 0) continue;

                                // BASIC_SISTEMGETIR desteği
                                // Formülde aranan SISTEMGETIR key'ini bul (Boşlukları temizleyerek kontrol et!)
                                string sgKey = null;
                                // Finds a BASIC_SISTEMGETIR key ignoring case and spaces, so
                                // "basic_ SistemGetir" also matches.
                                foreach (var k in formule.Keys)
                                {
                                    if (k.Replace(" ", "").Equals("BASIC_SISTEMGETIR", StringComparison.OrdinalIgnoreCase))
                                    {
                                        sgKey = k;
                                        break;
                                    }
                                }

                                if (sgKey != null)
                                {
                                    try
                                    {
                                        // Item1 of that condition holds a JSON array of objects
                                        // with Sistem and CizgiNo. Each valid entry adds its
                                        // line's last value as SISTEMGETIR/"{name}_C{n}". A
                                        // combined BASIC/SISTEMGETIR entry is then added: values
                                        // 12.5 and 3 give "(12.5),(3)".
                                        var cizgiListesiRaw = JsonConvert.DeserializeObject<List<object>>(formule[sgKey].Item1);
                                        var parcalar = new List<string>();
                                        foreach (var raw in cizgiListesiRaw)
                                        {
                                            string adi = Convert.ToString(((dynamic)raw).Sistem)?.Trim();
                                            if (string.IsNullOrWhiteSpace(adi)) continue;

                                            int idx = 0;
                                            try { idx = Convert.ToInt32(((dynamic)raw).CizgiNo); } catch { idx = 0; }

                                            var sg = sistem.SistemGetir(adi, sembol, periyot);
                                            if (sg?.Cizgiler != null && sg.Cizgiler.Count > 0 && idx >= 0 && idx < sg.Cizgiler.Count)
                                            {
                                                var dizi = sg.Cizgiler[idx].Deger;
                                                if (dizi != null && dizi.Count > 0)
                                                {
                                                    decimal v;
                                                    // A last value that does not convert to decimal
                                                    // drops only that entry; the other entries are still
                                                    // collected.
                                                    try { v = Convert.ToDecimal(dizi[dizi.Count - 1]); } catch { continue; }
                                                    sonDegerListesi.Add(new Models.SistemSonDeger { SistemAdi = "SISTEMGETIR", DegerAdi = $"{adi}_C{idx}", Deger = v });
                                                    parcalar.Add($"({v})");
                                                }
                                            }
                                        }
                                        if (parcalar.Count > 0)
                                            sonDegerListesi.Add(new Models.SistemSonDeger { SistemAdi = "BASIC", DegerAdi = "SISTEMGETIR", Deger = string.Join(",", parcalar) });
                                    }
                                    catch { }
                                }

                                // Both the SISTEMGETIR values and the combined entry are added to
                                // the list before the evaluator sees it.
                                if (!FiltreEvaluator.UyarMiHazir(formule, sonDegerListesi))
                                    continue;

                                // If several entries carry fiyat/Kapanis, the last one wins; with
                                // none, Son shows 0.
                                decimal fiyat = 0;
                                foreach (var r in sonDegerListesi)
                                {
                                    if (r.SistemAdi == "fiyat" && r.DegerAdi == "Kapanis")
                                        fiyat = Convert.ToDecimal(r.Deger);
                                }

                                // Dinamik kolon cache
                                Dictionary<string, string> dict = new Dictionary<string, string>();
                                foreach (var r in sonDegerListesi)
                                {
                                    try
                                    {
                                        // Builds the same key form as the column names: SistemAdi
                                        // "fiyat" and DegerAdi "Kapanis" give FIYAT_KAPANIS. Later
                                        // duplicates overwrite earlier ones, and a null value
                                        // shows as "-".
                                        string key = (r.SistemAdi + "_" + r.DegerAdi).Replace(" ", "").ToUpperInvariant();
                                        string val = (r.Deger?.ToString() ?? "-");
                                        dict[key] = val;
                                    }
                                    catch { }
                                }

                                // Field order follows the columns after Takip: Filtre, Sembol,
                                // Periyot, Son, Zaman, ParaBirimi. The criteria values follow in
                                // set order, and a missing value shows "-".
                                var row = new List<object> { filtre.Ad, sembol, periyot, fiyat.ToString(), DateTime.Now.ToString("HH:mm:ss"), paraBirimi };

                                foreach (var kolon in kriterKolonlar)
                                {
                                    if (dict.TryGetValue(kolon, out string val))
                                        row.Add(val);
                                    else
                                        row.Add("-");
                                }


                                // Takip kontrolü ➜ ikon belirlenip satır verisine EKLENECEK
                                string takipIconX = "♡";

                                // An error while reading the tracking list leaves the heart empty
                                // instead of dropping the row.
                                try
                                {
                                    var takipEdilenler = ideal.Services.TakipServisi.TakipEdilenler;

                                    // Hangi satır olduğunu yakala
                                    var matchKayitX = takipEdilenler?.FirstOrDefault(x =>
                                        x.Sembol == sembol &&
                                        x.Periyot == periyot &&
                                        (x.ParaBirimi ?? "Orjinal") == paraBirimi);

                                    if (matchKayitX != null)
                                        takipIconX = "♥";
                                }
                                catch { }

                                // The icon is inserted at index 0 because Takip is the first
                                // column.
                                row.Insert(0, takipIconX);
                                var finalArr = row.ToArray();

                                lock (buffer)
                                    buffer.Add(finalArr);
                            }
                            catch { }
                            finally
                            {
                                // done advances even when a step fails or does not match, so the
                                // bar reaches the total. The posted lambda reads done when it
                                // runs, so the label can show a count ahead of the symbol printed
                                // beside it.
                                Interlocked.Increment(ref done);
                                SafeInvoke(() =>
                                {
                                    if (_isClosing || this.IsDisposed || !this.IsHandleCreated) return;
                                    progressBar.Value = Math.Min(done, progressBar.Maximum);
                                    lblStatus.Text = $"Taranıyor... {sembol} - {periyot} ({done}/{progressBar.Maximum})";
                                });
                            }
                        }
                    }
                }
            });

            // Posted after every progress update, so it runs last and puts all matches into the
            // grid in one pass on the UI thread.
            SafeInvoke(() =>
            {
                var bufferSnap = new List<object[]>();
                // Copies the buffer under its lock and then adds the rows from the copy.
                lock (buffer) bufferSnap = buffer.ToList();

                foreach (var r in bufferSnap)
                {
                    int idx = grid.Rows.Add(r);

                    string sembol = grid.Rows[idx].Cells["Sembol"].Value?.ToString();
                    string periyot = grid.Rows[idx].Cells["Periyot"].Value?.ToString();
                    string paraBirimi = _oranli ? GetParaBirimiFromSembol(_oranSembol) : "Orjinal";

                    var kayit = ideal.Services.TakipServisi.TakipEdilenler
                        ?.FirstOrDefault(x => x.Sembol == sembol && x.Periyot == periyot && (x.ParaBirimi ?? "Orjinal") == paraBirimi);

                    if (kayit != null)
                    {
                        // Direction is compared after trimming and upper-casing, so " long" is
                        // treated as LONG. A tracked row with any other direction keeps the ♥ but
                        // shows it in gray.
                        var yon = (kayit.Yonu ?? "").Trim().ToUpperInvariant();
                        if (yon == "LONG")
                            grid.Rows[idx].Cells["Takip"].Style.ForeColor = Color.LimeGreen;
                        else if (yon == "SHORT")
                            grid.Rows[idx].Cells["Takip"].Style.ForeColor = Color.Red;
                        else
                            grid.Rows[idx].Cells["Takip"].Style.ForeColor = Color.Gray;
                    }
                    else
                    {
                        grid.Rows[idx].Cells["Takip"].Style.ForeColor = Color.Gray;
                    }
                }

                // Dinamik kolonlar dolduruluyor
                if (_userAddedColumns.Count > 0)
                {
                    // User columns are filled by a task that is not awaited. It works on the row
                    // list taken here, computes each row's values and posts one cell write per
                    // column. Each write first checks that the column still exists, because a
                    // later scan may have rebuilt the grid.
                    var satirlar = GridSatirlari();
                    Task.Run(() =>
                    {
                        foreach (var satir in satirlar)
                        {
                            var row = satir.Row;

                            string sembol = satir.Sembol;
                            string periyot = satir.Periyot;

                            if (string.IsNullOrEmpty(sembol) || string.IsNullOrEmpty(periyot)) continue;

                            try
                            {
                                // The user column names stand in for condition keys, so only their
                                // prefixes decide which modules are computed.
                                bool oranli_calc = _oranli;
                                string oranSembol = _oranSembol;

                                // Gerekli modülleri belirle
                                var (gerekliFiyat, gerekliTrendyon, gerekli, gerekliFtrend, gerekliPivot, gerekliBasic) =
                                    BelirleAktifModuller(_userAddedColumns.ToDictionary(x => x, _ => ("", "")));

                                // Veri Yönetim Servisi'nden al
                                var kaynak = sembol.Contains("'") ? sembol.Split('\'')[0] : "IMKBH";
                                List<Models.SistemSonDeger> sonDegerListesi = null;

                                // Eğer VeriYonetimServisi varsa, IMKBH ise ve para birimi Orjinal ise (cache orijinal fiyatla hesaplı), DB'den al
                                if (_veriServisi != null && kaynak == "IMKBH" && !_oranli)
                                {
                                    try
                                    {
                                        sonDegerListesi = _veriServisi.Getir(sembol, periyot, "TaramaForm");
                                    }
                                    catch
                                    {
                                        // Hata olursa fallback'e dön
                                        sonDegerListesi = null;
                                    }
                                }

                                // Fallback: Eğer DB'den gelmediyse hesapla
                                if (sonDegerListesi == null || sonDegerListesi.Count == 0)
                                {
                                    sonDegerListesi = IndikatorDataServis.HesaplaDegerler(
                                        sistem, sembol, periyot,
                                        _grafikServisi,
                                        0,
                                        oranli_calc,
                                        oranSembol,
                                        true,
                                        gerekliTrendyon,
                                        gerekli,
                                        gerekliFtrend,
                                        gerekliPivot,
                                        gerekliBasic);
                                }

                                foreach (var kolonAdi in _userAddedColumns)
                                {
                                    // Only the first two parts of the name are matched:
                                    // "RSI_Deger" matches SistemAdi RSI and DegerAdi Deger,
                                    // ignoring case. "A_B_C" matches A and B, and a name with no
                                    // underscore is skipped.
                                    string[] parca = kolonAdi.Split('_');
                                    if (parca.Length < 2) continue;

                                    var bulunan = sonDegerListesi
                                        .FirstOrDefault(x => string.Equals(x.SistemAdi, parca[0], StringComparison.OrdinalIgnoreCase) &&
                                                             string.Equals(x.DegerAdi, parca[1], StringComparison.OrdinalIgnoreCase));

                                    string val = bulunan?.Deger?.ToString() ?? "-";

                                    // The write goes to the captured row object, so it reaches the
                                    // row it was computed for even if the grid has been re-sorted.
                                    this.BeginInvoke((Action)(() =>
                                    {
                                        if (!grid.Columns.Contains(kolonAdi)) return;

                                        var cell = row.Cells[grid.Columns[kolonAdi].Index];
                                        if (cell != null)
                                            cell.Value = val;
                                    }));
                                }
                            }
                            catch { }
                        }
                    });
                }


                // The count is the number of grid rows, one for each matching filter, symbol and
                // period, so a symbol that matches in two periods counts twice.
                progressBar.Value = progressBar.Maximum;
                lblStatus.Text = $"✅ Tarama tamamlandı. {grid.Rows.Count} sembol bulundu.";
            });

            }
            finally
            {
            // The flag is cleared once the final grid fill has been posted (or the scan has
            // thrown), not when the fill has run, so the next refresh can begin before it runs.
            _isRefreshing = false;
            }
        }

        // --------------------------
        // RefreshIntersectionAsync
        // --------------------------
        private async Task RefreshIntersectionAsync()
        {
            // Same handle wait, overlap guard and column rebuild as RefreshAsync. The difference
            // is that results are grouped by symbol and only symbols found by every filter reach
            // the grid.
            if (!this.IsHandleCreated)
            {
                await Task.Delay(150);
                if (!this.IsHandleCreated) return;
            }

            if (_isRefreshing) return;
            _isRefreshing = true;
            try
            {

            lblStatus.Text = "Ortak tarama başlatıldı...";
            progressBar.Value = 0;
            grid.Rows.Clear();

            // filtreSonuclari holds, for each filter name, the set of symbols that passed in at
            // least one period. sembolPeriyotlari holds, for each symbol, every passing (filter,
            // period, values) triple from any filter.
            var filtreSonuclari = new Dictionary<string, HashSet<string>>(); // filtreAdi -> set of semboller
            var sembolPeriyotlari = new Dictionary<string, List<(string Filtre, string Periyot, List<Models.SistemSonDeger> Degerler)>>(); // sembol -> periyotlar
            int total = 0;

            // Pre-scan for progress bar
            foreach (var filtre in _filtreler)
            {
                var semboller = !string.IsNullOrWhiteSpace(filtre.SembollerJson)
                    ? JsonConvert.DeserializeObject<List<string>>(filtre.SembollerJson).ToArray()
                    : GrafikServisi.GetAllHisseSembolleriIMKBH();

                var periyotlar = !string.IsNullOrWhiteSpace(filtre.PeriyotlarJson)
                    ? JsonConvert.DeserializeObject<List<string>>(filtre.PeriyotlarJson)
                    : new List<string> { "G" };

                total += semboller.Length * periyotlar.Count;
            }

            // Kriter kolonlarını topla
            var kriterKolonlar = new HashSet<string>();
            foreach (var filtre in _filtreler)
            {
                var kosul = JsonConvert.DeserializeObject<Dictionary<string, (string, string)>>(filtre.Kosul);
                foreach (var kv in kosul.Keys)
                    kriterKolonlar.Add(kv.ToUpperInvariant());
            }

            // GRID SÜTUNLARINI TAM OLUŞTUR
            SafeInvoke(() =>
            {
                grid.Columns.Clear();
                var colTakip = new DataGridViewTextBoxColumn
                {
                    Name = "Takip",
                    HeaderText = "Takip Edilenler",
                    Width = 60,
                    ReadOnly = false
                };
                colTakip.DefaultCellStyle.Font = new Font("Segoe UI Symbol", 12);
                colTakip.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                colTakip.DefaultCellStyle.ForeColor = Color.Gray;
                grid.Columns.Add(colTakip);


                grid.Columns.Add("Filtre", "Filtre");
                grid.Columns.Add("Sembol", "Sembol");
                grid.Columns.Add("Periyot", "Periyot");
                grid.Columns.Add("Son", "Son");
                grid.Columns.Add("Zaman", "Zaman");
                grid.Columns.Add("ParaBirimi", "Para Birimi");

                foreach (var kolon in kriterKolonlar)
                    grid.Columns.Add(kolon, kolon);

                grid.ReadOnly = false;
                foreach (DataGridViewColumn col in grid.Columns)
                    col.ReadOnly = (col.Name != "Takip");
            });

            SafeInvoke(() =>
            {
                foreach (var kolon in _userAddedColumns)
                {
                    if (!grid.Columns.Contains(kolon))
                        grid.Columns.Add(kolon, kolon);
                }
            });

            progressBar.Maximum = Math.Max(1, total);

            // =========================
            // BACKGROUND TARAMA
            // =========================
            await Task.Run(() =>
            {
                // The counter is local to the worker; the posted progress lambdas capture it and
                // read it when they run.
                int done = 0;

                foreach (var filtre in _filtreler)
                {
                    // Built for one filter and stored under its name once all of that filter's
                    // symbols are done.
                    var filtreSet = new HashSet<string>();

                    var semboller = !string.IsNullOrWhiteSpace(filtre.SembollerJson)
                        ? JsonConvert.DeserializeObject<List<string>>(filtre.SembollerJson).ToArray()
                        : GrafikServisi.GetAllHisseSembolleriIMKBH();

                    var periyotlar = !string.IsNullOrWhiteSpace(filtre.PeriyotlarJson)
                        ? JsonConvert.DeserializeObject<List<string>>(filtre.PeriyotlarJson)
                        : new List<string> { "G" };

                    var formule = JsonConvert.DeserializeObject<Dictionary<string, (string, string)>>(filtre.Kosul);

                    foreach (var sembol in semboller)
                    {
                        // Collects this symbol's passing periods for the current filter so that
                        // the shared dictionary is locked once per symbol rather than once per
                        // period.
                        var localResults = new List<(string Filtre, string Periyot, List<Models.SistemSonDeger> Degerler)>();

                        foreach (var periyot in periyotlar)
                        {
                            try
                            {
                                bool oranli_calc = _oranli;
                                string oranSembol = _oranSembol;

                                // Hangi kolonlar gerekli tespit et
                                var (gerekliFiyat, gerekliTrendyon, gerekli, gerekliFtrend, gerekliPivot, gerekliBasic) =
                                    BelirleAktifModuller(formule);

                                // Önce Veri Yönetim Servisi'nden al
                                var kaynak = sembol.Contains("'") ? sembol.Split('\'')[0] : "IMKBH";
                                List<Models.SistemSonDeger> sonDegerListesi = null;

                                // Eğer VeriYonetimServisi varsa, IMKBH ise ve para birimi Orjinal ise (cache orijinal fiyatla hesaplı), DB'den al
                                if (_veriServisi != null && kaynak == "IMKBH" && !_oranli)
                                {
                                    try
                                    {
                                        sonDegerListesi = _veriServisi.Getir(sembol, periyot, "TaramaForm");
                                    }
                                    catch
                                    {
                                        // Hata olursa fallback'e dön
                                        sonDegerListesi = null;
                                    }
                                }

                                // Fallback: Eğer DB'den gelmediyse hesapla
                                if (sonDegerListesi == null || sonDegerListesi.Count == 0)
                                {
                                    sonDegerListesi = IndikatorDataServis.HesaplaDegerler(
                                        sistem, sembol, periyot,
                                        _grafikServisi,
                                        0,
                                        oranli_calc,
                                        oranSembol,
                                        true,
                                        gerekliTrendyon,
                                        gerekli,
                                        gerekliFtrend,
                                        gerekliPivot,
                                        gerekliBasic);
                                }

                                // SISTEMGETIR desteği (Kolon/Ortak tarama kısmı için)
                                string sgKey = null;
                                foreach (var k in formule.Keys)
                                {
                                    if (k.Replace(" ", "").Equals("BASIC_SISTEMGETIR", StringComparison.OrdinalIgnoreCase))
                                    {
                                        sgKey = k;
                                        break;
                                    }
                                }

                                if (sgKey != null)
                                {
                                    try
                                    {
                                        var cizgiListesiRaw = JsonConvert.DeserializeObject<List<object>>(formule[sgKey].Item1);
                                        var parcalar = new List<string>();
                                        foreach (var raw in cizgiListesiRaw)
                                        {
                                            string adi = Convert.ToString(((dynamic)raw).Sistem)?.Trim();
                                            if (string.IsNullOrWhiteSpace(adi)) continue;

                                            int idx = 0;
                                            try { idx = Convert.ToInt32(((dynamic)raw).CizgiNo); } catch { idx = 0; }

                                            var sg = sistem.SistemGetir(adi, sembol, periyot);
                                            if (sg?.Cizgiler != null && sg.Cizgiler.Count > 0 && idx >= 0 && idx < sg.Cizgiler.Count)
                                            {
                                                var dizi = sg.Cizgiler[idx].Deger;
                                                if (dizi != null && dizi.Count > 0)
                                                {
                                                    decimal v;
                                                    try { v = Convert.ToDecimal(dizi[dizi.Count - 1]); } catch { continue; }
                                                    sonDegerListesi.Add(new Models.SistemSonDeger { SistemAdi = "SISTEMGETIR", DegerAdi = $"{adi}_C{idx}", Deger = v });
                                                    parcalar.Add($"({v})");
                                                }
                                            }
                                        }
                                        if (parcalar.Count > 0)
                                            sonDegerListesi.Add(new Models.SistemSonDeger { SistemAdi = "BASIC", DegerAdi = "SISTEMGETIR", Deger = string.Join(",", parcalar) });
                                    }
                                    catch { }
                                }

                                // Unlike RefreshAsync, empty or missing values simply fail this
                                // test, and the values list is kept as is so the grid fill can
                                // read it later.
                                if (sonDegerListesi != null && sonDegerListesi.Count > 0 && FiltreEvaluator.UyarMiHazir(formule, sonDegerListesi))
                                {
                                    localResults.Add((filtre.Ad, periyot, sonDegerListesi));
                                }
                            }
                            catch { }
                            finally
                            {
                                Interlocked.Increment(ref done);
                                SafeInvoke(() =>
                                {
                                    if (_isClosing || this.IsDisposed || !this.IsHandleCreated) return;
                                    progressBar.Value = Math.Min(done, progressBar.Maximum);
                                    lblStatus.Text = $"Taranıyor... {sembol} - {periyot} ({done}/{progressBar.Maximum})";
                                });
                            }
                        }

                        // A symbol joins the filter's set if any one of its periods passed; all of
                        // its passing periods are kept for the grid.
                        if (localResults.Count > 0)
                        {
                            filtreSet.Add(sembol);
                            lock (sembolPeriyotlari)
                            {
                                if (!sembolPeriyotlari.TryGetValue(sembol, out var list))
                                {
                                    list = new List<(string Filtre, string Periyot, List<Models.SistemSonDeger> Degerler)>();
                                    sembolPeriyotlari[sembol] = list;
                                }
                                list.AddRange(localResults);
                            }
                        }
                    }

                    // Keyed by filter name, so two filters with the same Ad share one entry, and
                    // the later filter's set replaces the earlier one.
                    lock (filtreSonuclari)
                        filtreSonuclari[filtre.Ad] = filtreSet;
                }
            });

            // =========================
            // ORTAK KÜMEYİ BUL
            // =========================
            var ortakSemboller = new HashSet<string>();
            // Runs on the UI thread after the worker finishes. Filter A passing {X, Y} and filter
            // B passing {Y, Z} gives {Y}, and with no filters the result is empty.
            var sets = filtreSonuclari.Values.ToList();
            if (sets.Count > 0)
            {
                ortakSemboller = new HashSet<string>(sets.First());
                foreach (var s in sets.Skip(1))
                    ortakSemboller.IntersectWith(s);
            }

            // =========================
            // GRID DOLDUR
            // =========================
            SafeInvoke(() =>
            {
                foreach (var sembol in ortakSemboller)
                {
                    if (!sembolPeriyotlari.TryGetValue(sembol, out var listePeriyot)) continue;

                    // One row for each passing (filter, period) pair of a common symbol: Y passing
                    // A in G and B in G gives two rows. GroupBy with LastOrDefault makes a later
                    // duplicate key win, as in RefreshAsync.
                    foreach (var (filtreAd, periyot, degerler) in listePeriyot)
                    {
                        // Cache dictionary
                        var dict = degerler.GroupBy(x => (x.SistemAdi + "_" + x.DegerAdi).Replace(" ", "").ToUpperInvariant())
                                           .ToDictionary(g => g.Key, g => g.LastOrDefault()?.Deger?.ToString() ?? "-");

                        string paraBirimi = _oranli ? GetParaBirimiFromSembol(_oranSembol) : "Orjinal";
                        decimal fiyat = 0;

                        foreach (var r in degerler)
                        {
                            if (r.SistemAdi == "fiyat" && r.DegerAdi == "Kapanis")
                                fiyat = Convert.ToDecimal(r.Deger);
                        }

                        var row = new List<object> { filtreAd, sembol, periyot, fiyat.ToString("G"), DateTime.Now.ToString("HH:mm:ss"), paraBirimi };

                        foreach (var kolon in kriterKolonlar)
                        {
                            if (dict.TryGetValue(kolon, out string val))
                                row.Add(val);
                            else
                                row.Add("-");
                        }

                        // Takip kontrolü branch
                        List<ideal.Services.TakipKaydi> takipListCheck = null;
                        // A missing or failing tracking list is treated as empty, so every row
                        // then shows a gray ♡.
                        try { takipListCheck = ideal.Services.TakipServisi.TakipEdilenler ?? new List<ideal.Services.TakipKaydi>(); } catch { takipListCheck = new List<ideal.Services.TakipKaydi>(); }

                        var kayit = takipListCheck.FirstOrDefault(x => x.Sembol == sembol && x.Periyot == periyot && (x.ParaBirimi ?? "Orjinal") == paraBirimi);
                        string icon = "♡";
                        Color col = Color.Gray;
                        if (kayit != null)
                        {
                            icon = "♥";
                            string yon = (kayit.Yonu ?? "").Trim().ToUpperInvariant();
                            if (yon == "LONG") col = Color.LimeGreen;
                            else if (yon == "SHORT") col = Color.Red;
                        }

                        row.Insert(0, icon);
                        // The row array is Takip, the six base fields and then the criteria
                        // values, matching the column order rebuilt above.
                        int idx = grid.Rows.Add(row.ToArray());
                        grid.Rows[idx].Cells["Takip"].Style.ForeColor = col;
                    }
                }

                // Dinamik kolonları doldur
                if (_userAddedColumns.Count > 0)
                {
                    // Same background fill of user columns as in RefreshAsync, started without
                    // waiting and working on a row list taken on the UI thread.
                    var satirlar = GridSatirlari();
                    Task.Run(() =>
                    {
                        foreach (var satir in satirlar)
                        {
                            var row = satir.Row;

                            string sembol = satir.Sembol;
                            string periyot = satir.Periyot;

                            if (string.IsNullOrEmpty(sembol) || string.IsNullOrEmpty(periyot)) continue;

                            try
                            {
                                bool oranli_calc = _oranli;
                                string oranSembol = _oranSembol;

                                var (gerekliFiyat, gerekliTrendyon, gerekli, gerekliFtrend, gerekliPivot, gerekliBasic) =
                                    BelirleAktifModuller(_userAddedColumns.ToDictionary(x => x, _ => ("", "")));

                                // Veri Yönetim Servisi'nden al
                                var kaynak = sembol.Contains("'") ? sembol.Split('\'')[0] : "IMKBH";
                                List<Models.SistemSonDeger> sonDegerListesi = null;

                                // Eğer VeriYonetimServisi varsa, IMKBH ise ve para birimi Orjinal ise (cache orijinal fiyatla hesaplı), DB'den al
                                if (_veriServisi != null && kaynak == "IMKBH" && !_oranli)
                                {
                                    try
                                    {
                                        sonDegerListesi = _veriServisi.Getir(sembol, periyot, "TaramaForm");
                                    }
                                    catch
                                    {
                                        // Hata olursa fallback'e dön
                                        sonDegerListesi = null;
                                    }
                                }

                                // Fallback: Eğer DB'den gelmediyse hesapla
                                if (sonDegerListesi == null || sonDegerListesi.Count == 0)
                                {
                                    sonDegerListesi = IndikatorDataServis.HesaplaDegerler(
                                        sistem, sembol, periyot,
                                        _grafikServisi,
                                        0,
                                        oranli_calc,
                                        oranSembol,
                                        true,
                                        gerekliTrendyon,
                                        gerekli,
                                        gerekliFtrend,
                                        gerekliPivot,
                                        gerekliBasic);
                                }

                                foreach (var kolonAdi in _userAddedColumns)
                                {
                                    string[] parca = kolonAdi.Split('_');
                                    if (parca.Length < 2) continue;

                                    var bulunan = sonDegerListesi
                                        .FirstOrDefault(x => string.Equals(x.SistemAdi, parca[0], StringComparison.OrdinalIgnoreCase) &&
                                                             string.Equals(x.DegerAdi, parca[1], StringComparison.OrdinalIgnoreCase));

                                    string val = bulunan?.Deger?.ToString() ?? "-";

                                    this.BeginInvoke((Action)(() =>
                                    {
                                        if (!grid.Columns.Contains(kolonAdi)) return;

                                        var cell = row.Cells[grid.Columns[kolonAdi].Index];
                                        if (cell != null)
                                            cell.Value = val;
                                    }));
                                }
                            }
                            catch { }
                        }
                    });
                }


                progressBar.Value = progressBar.Maximum;
                // Reports the number of common symbols, which can be fewer than the rows shown,
                // since each symbol can have several filter and period rows.
                lblStatus.Text = $"✅ Ortak tarama tamamlandı. {ortakSemboller.Count} ortak sembol bulundu.";
            });
            }
            finally
            {
            _isRefreshing = false;
            }
        }


        /// <summary>
        /// The grid's rows with their symbol and period, read on the UI thread so the background
        /// fills work on this copy rather than on the rows the UI thread may change.
        /// </summary>
        private List<(DataGridViewRow Row, string Sembol, string Periyot)> GridSatirlari()
        {
            // Only the symbol and period strings are copied. The Row entries are the live grid
            // rows, which the background fills write to through posted calls.
            return grid.Rows.Cast<DataGridViewRow>()
                .Where(r => !r.IsNewRow)
                .Select(r => (Row: r, Sembol: r.Cells["Sembol"].Value?.ToString(), Periyot: r.Cells["Periyot"].Value?.ToString()))
                .ToList();
        }

        /// <summary>
        /// Posts without waiting for the action to run. Nothing is posted while closing, after
        /// disposal or before the handle exists, and an InvalidOperationException raised when the
        /// handle goes away between the check and the post is swallowed.
        /// </summary>
        private void SafeInvoke(Action action)
        {
            try
            {
                if (!_isClosing && !this.IsDisposed && this.IsHandleCreated)
                    this.BeginInvoke(action);
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// The first match wins, checked in this order with case-sensitive Contains: "FX'USDTRY"
        /// gives USD and a symbol containing XU100 gives ENDEKS. Null, empty or unmatched symbols
        /// give "Orjinal", the same label used when ratios are off.
        /// </summary>
        private string GetParaBirimiFromSembol(string oranSembol)
        {
            if (string.IsNullOrEmpty(oranSembol)) return "Orjinal";

            if (oranSembol.Contains("USDTRY")) return "USD";

            if (oranSembol.Contains("EURTRY")) return "EUR";

            if (oranSembol.Contains("GLD")) return "ALTIN";

            if (oranSembol.Contains("SLV")) return "GÜMÜŞ";

            // XU100
            if (oranSembol.Contains("XU100")) return "ENDEKS";

            return "Orjinal";
        }

        // --------------------------
        // Dinamik Kolon ve Ekleme/Çıkarma Helper Metotları
        // --------------------------
        private List<string> GetDynamicDegerAdlari()
        {
            try
            {
                // Names are made distinct ignoring case and sorted the same way. Any exception
                // returns an empty list, which ShowDynamicSelector reports as a failure.
                var adlar = IndikatorAdServisi.TumAdlar
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                                .ToList();
                return adlar;
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// A modal check list of every known value name. Checking a name adds the column and fills
        /// it, and unchecking hides it, so a column can be brought back without being recreated.
        /// </summary>
        private void ShowDynamicSelector()
        {
            var adlar = GetDynamicDegerAdlari();
            if (adlar == null || adlar.Count == 0)
            {
                MessageBox.Show("Dinamik göstergeler alınamadı.");
                return;
            }

            Form frm = new Form
            {
                Text = "Kolon Ekle/Çıkar",
                Size = new System.Drawing.Size(300, 400),
                StartPosition = FormStartPosition.CenterParent
            };

            CheckedListBox clb = new CheckedListBox
            {
                Dock = DockStyle.Fill,
                CheckOnClick = true
            };

            foreach (var ad in adlar)
            {
                int idx = clb.Items.Add(ad);
                // An item starts checked only when a column of that name exists and is visible,
                // which includes criteria columns from the filters as well as user columns.
                if (grid.Columns.Contains(ad) && grid.Columns[ad].Visible)
                    clb.SetItemChecked(idx, true);
            }

            // ItemCheck fires before the check state changes, so the handler uses e.NewValue for
            // the new state. The 100 ms delay lets the click finish before the grid work starts.
            clb.ItemCheck += async (s, e) =>
            {
                await Task.Delay(100);

                string kolonAdi = clb.Items[e.Index].ToString();

                if (e.NewValue == CheckState.Checked)
                {
                    // Adds the column or shows it again if hidden. Recording the name lets later
                    // scans recreate and refill it after they clear the columns.
                    if (!grid.Columns.Contains(kolonAdi))
                        grid.Columns.Add(kolonAdi, kolonAdi);
                    else
                        grid.Columns[kolonAdi].Visible = true;

                    _userAddedColumns.Add(kolonAdi);

                    // Fills only the new column for the rows present now. Rows from a later scan
                    // get it through the scan's own user-column fill.
                    var satirlar = GridSatirlari();
                    await Task.Run(() =>
                    {
                        foreach (var satir in satirlar)
                        {
                            var row = satir.Row;

                            string sembol = satir.Sembol;
                            string periyot = satir.Periyot;

                            if (string.IsNullOrEmpty(sembol) || string.IsNullOrEmpty(periyot)) continue;

                            try
                            {
                                bool oranli_calc = _oranli;
                                string oranSembol = _oranSembol;

                                // Veri Yönetim Servisi'nden al
                                var kaynak = sembol.Contains("'") ? sembol.Split('\'')[0] : "IMKBH";
                                List<Models.SistemSonDeger> sonDegerListesi = null;

                                // Eğer VeriYonetimServisi varsa, IMKBH ise ve para birimi Orjinal ise (cache orijinal fiyatla hesaplı), DB'den al
                                if (_veriServisi != null && kaynak == "IMKBH" && !_oranli)
                                {
                                    try
                                    {
                                        sonDegerListesi = _veriServisi.Getir(sembol, periyot, "TaramaForm");
                                    }
                                    catch
                                    {
                                        // Hata olursa fallback'e dön
                                        sonDegerListesi = null;
                                    }
                                }

                                // Fallback: Eğer DB'den gelmediyse hesapla
                                if (sonDegerListesi == null || sonDegerListesi.Count == 0)
                                {
                                    // All five module groups are requested because the chosen
                                    // name's group isn't worked out here; this costs more than the
                                    // filtered computation in the scans.
                                    sonDegerListesi = IndikatorDataServis.HesaplaDegerler(
                                        sistem, sembol, periyot,
                                        _grafikServisi,
                                        0,
                                        oranli_calc,
                                        oranSembol,
                                        true,
                                        true, true, true,
                                        true, true);
                                }

                                // Same two-part name match as the scan fills; a name with no
                                // underscore leaves its cells empty.
                                string[] parca = kolonAdi.Split('_');
                                if (parca.Length < 2) continue;

                                var bulunan = sonDegerListesi
                                    .FirstOrDefault(x => string.Equals(x.SistemAdi, parca[0], StringComparison.OrdinalIgnoreCase) &&
                                                        string.Equals(x.DegerAdi, parca[1], StringComparison.OrdinalIgnoreCase));

                                string val = bulunan?.Deger?.ToString() ?? "-";

                                // UI thread'inde güncelle
                                this.BeginInvoke((Action)(() =>
                                {
                                    if (!grid.Columns.Contains(kolonAdi)) return;

                                    var cell = row.Cells[grid.Columns[kolonAdi].Index];
                                    if (cell != null)
                                        cell.Value = val;
                                }));
                            }
                            catch { }
                        }
                    });
                }
                else
                {
                    // Hides the column rather than removing it. Dropping the name means the next
                    // scan's rebuild does not add the column back.
                    if (grid.Columns.Contains(kolonAdi))
                        grid.Columns[kolonAdi].Visible = false;

                    _userAddedColumns.Remove(kolonAdi);
                }
            };

            Button btnClose = new Button { Text = "Kapat", Dock = DockStyle.Bottom, Height = 35 };
            btnClose.Click += (s, e) => frm.Close();

            frm.Controls.Add(clb);
            frm.Controls.Add(btnClose);
            frm.ShowDialog();
        }

        /// <summary>
        /// Formüldeki kriterlerde hangi indikatör türlerinin kullanıldığını belirler
        /// Sadece aktif tabloları hesaplamak için kullanılır (performans optimizasyonu)
        /// </summary>
        private (bool fiyat, bool trendyon, bool klasik, bool ftrend, bool pivot, bool basic) BelirleAktifModuller(
            Dictionary<string, (string, string)> kosullar)
        {
            // Only the prefix of each key matters, compared case-sensitively, and the first
            // matching branch sets a flag. Keys "fiyat_Kapanis" and "RSI_Deger" set fiyat and
            // klasik and leave the other four false.
            bool fiyat = false;
            bool trendyon = false;
            bool klasik = false;
            bool ftrend = false;
            bool pivot = false;
            bool basic = false;

            foreach (var kosul in kosullar.Keys)
            {
                // "RSI_" is matched in upper case while the other prefixes are lower case, so
                // "rsi_Deger" sets no flag.
                if (kosul.StartsWith("fiyat_")) fiyat = true;
                else if (kosul.StartsWith("trendyon_")) trendyon = true;
                else if (kosul.StartsWith("formasyon_") || kosul.StartsWith("ZigZag_") ||
                         kosul.StartsWith("RSI_") || kosul.StartsWith("trendçizgisi_") || kosul.StartsWith("fibonacci_")) klasik = true;
                else if (kosul.StartsWith("ftrend_")) ftrend = true;
                else if (kosul.StartsWith("pivot1453_")) pivot = true;
                else if (kosul.StartsWith("basic_")) basic = true;
            }

            // Hiç bulunamazsa false döner, bu sayede sadece referans edilmeyenler hesaplanmaz.
            return (fiyat, trendyon, klasik, ftrend, pivot, basic);
        }

        private void StartTaramaTour()
        {
            // With no form found there is nothing to anchor the tour to, so nothing is shown.
            var f = this.FindForm();
            if (f == null) return;

            // Built once with its eight steps in toolbar order and ending on the grid; later
            // clicks restart the same tour.
            if (_tour == null)
            {
                var steps = new List<CoachMark.CoachTourStep>
        {
            new CoachMark.CoachTourStep() { Target = _topPanel, Title = "Tarama Üst Bar", Body = "Oto güncelleme, yenileme, kolon seçimi ve durum bilgileri buradadır." },
            new CoachMark.CoachTourStep() { Target = chkAuto, Title = "Oto Güncelle", Body = "Açıksa belirlediğin saniyede bir tarama otomatik yenilenir." },
            new CoachMark.CoachTourStep() { Target = nudInterval, Title = "Oto Güncelleme Süresi", Body = "Oto güncelleme açıksa kaç saniyede bir yenileneceğini belirler." },
            new CoachMark.CoachTourStep() { Target = _btnYenile, Title = "Manuel Güncelle", Body = "Oto kapalıyken tek sefer taramayı yeniler." },
            new CoachMark.CoachTourStep() { Target = _btnShowDynamic, Title = "Kolon Ekle/Çıkar", Body = "İstersen ekstra indikatör kolonlarını ekleyip gizleyebilirsin." },
            new CoachMark.CoachTourStep() { Target = progressBar, Title = "İlerleme", Body = "Taramanın ilerleme durumunu gösterir." },
            new CoachMark.CoachTourStep() { Target = lblStatus, Title = "Durum Mesajı", Body = "Hangi sembol/periyot taranıyor ve sonuç sayısı burada görünür." },
            new CoachMark.CoachTourStep() { Target = grid, Title = "Sonuç Tablosu", Body = "Sembole tıklarsan DetayForm açılır. Takip sütununa tıklarsan kalp ile LONG/SHORT takip ekleyebilirsin." },
                };

                _tour = new CoachMark.CoachTour(f, steps);
            }

            _tour.Start();
        }

    }
}
