/*
 * Scans a list of symbols on a background task, reads each symbol's pattern values, finds the
 * pattern seen most often among bullish symbols with a one-bar confirmation, and lists the
 * matching symbols in a read-only grid. Yukle drives the flow. Each symbol's values come from the
 * data service if it returns any, otherwise from a live calculation. Pattern counts are kept for
 * the Zigzag5 and Zigzag3 variants, and the winner is picked with a Zigzag5-first rule. Every
 * control update is posted back through SafeInvoke, which drops it after NotifyClosing or once the
 * handle is gone. Clicking a symbol opens a detail form that can step through the listed symbols.
 */
using ideal.Forms;
using ideal.Models;
using ideal.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ideal.Views.Dashboard
{
    /// <summary>
    /// A self-contained dashboard tile: it builds its own controls, and callers only call Yukle,
    /// listen to TourRequested and call NotifyClosing.
    /// </summary>
    public class GununFormasyonuPanel : System.Windows.Forms.Panel
    {
        private readonly DataGridView _grid;
        private readonly Label _lblAlt;
        /// <summary>
        /// Kept as an untyped object and never read here except to pass it on to
        /// IndikatorDataServis.HesaplaDegerler for live calculation.
        /// </summary>
        private readonly object _sistem;
        private readonly GrafikServisi _grafikServisi = new GrafikServisi();
        private Label _lblSlogan;
        /// <summary>
        /// Set inside the queued UI action, not at call time, so a second Yukle that runs before
        /// that action executes will queue the clear again.
        /// </summary>
        private bool _ilkYuklemeTamamlandi = false; // İlk yükleme flag'i
        /// <summary>
        /// Once true, SafeInvoke discards every pending UI update, so results from a scan still
        /// running after close are never written.
        /// </summary>
        private bool _isClosing = false; // Form kapanırken true
        private Button _btnTour;
        /// <summary>
        /// Raised with no arguments when the "?" button is clicked; the panel itself does nothing
        /// else for the tour.
        /// </summary>
        public event Action TourRequested;

        public GununFormasyonuPanel(object sistem) // object tipinde parametre
        {
            _sistem = sistem;
            this.Dock = DockStyle.Fill;
            this.Margin = new System.Windows.Forms.Padding(5);
            this.BackColor = Color.FromArgb(40, 44, 52);
            BorderStyle = BorderStyle.FixedSingle;

            // Başlık kutusu: solda flow panel ile ikon + metin ve sağda % simgesi
            var titlePanel = new FlowLayoutPanel() { Dock = DockStyle.Top, Height = 34, FlowDirection = FlowDirection.LeftToRight, BackColor = Color.FromArgb(45, 48, 55) };
            var lblPct = new Label()
            {
                Font = new Font("Segoe MDL2 Assets", 14f, FontStyle.Regular),
                Text = "\uF272",
                ForeColor = Color.Orange,
                Width = 34,
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(0,3,0,0)
            };
            var lblText = new Label()
            {
                Text = "HER GÜNE BİR MODEL/FORMASYON",
                AutoSize = false,
                Width = 280,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.White,
                Padding = new Padding(3,6,0,0)
            };
            _lblSlogan = new Label()
            {
                Text = "Günün Formasyonu: yükleniyor...",
                Dock = DockStyle.Top,
                Height = 24,
                Font = new Font("Segoe UI", 9f, FontStyle.Italic),
                ForeColor = Color.LightGray,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.FromArgb(40, 44, 52)
            };
            // Only the border size is set on FlatAppearance; the button keeps its default
            // FlatStyle.
            _btnTour = new Button() { Text = "?", ForeColor = Color.White, BackColor = Color.FromArgb(0, 188, 212), Width = 26, Height = 22, Margin = new Padding(5) };
            _btnTour.FlatAppearance.BorderSize = 0;
            titlePanel.Controls.Add(lblPct);
            titlePanel.Controls.Add(lblText);
            titlePanel.Controls.Add(_btnTour);
            // The null-conditional invoke makes a click with no subscribers do nothing.
            _btnTour.Click += (s, e) => TourRequested?.Invoke();

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                RowHeadersVisible = false,
                EnableHeadersVisualStyles = false,
                GridColor = Color.FromArgb(60, 63, 70),
                BackgroundColor = Color.FromArgb(40, 44, 52),
                DefaultCellStyle = new DataGridViewCellStyle()
                {
                    BackColor = Color.FromArgb(40, 44, 52),
                    ForeColor = Color.White,
                    SelectionBackColor = Color.FromArgb(70, 70, 75),
                    SelectionForeColor = Color.White,
                    // Mono paints a cell style without a font with none; .NET takes the grid's
                    // (Segoe UI 9 from the main window).
                    Font = new Font("Segoe UI", 9f)
                },
                AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle() { BackColor = Color.FromArgb(45, 48, 55), ForeColor = Color.White },
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle() { BackColor = Color.FromArgb(45, 48, 55), ForeColor = Color.White, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) }
            };

            // Column order matters: the update loop below reads cells by index 0 to 3 and assumes
            // symbol, period, price, percent.
            _grid.Columns.Add("Sembol", "Sembol");
            _grid.Columns.Add("Periyot", "Periyot");
            _grid.Columns.Add("SonFiyat", "Son Fiyat");
            _grid.Columns.Add("YuzdeGun", "Gün %");

            _lblAlt = new Label() { Text = "Veri bekleniyor...", Dock = DockStyle.Bottom, Height = 38, Font = new Font("Segoe UI", 8f), ForeColor = Color.LightGray, TextAlign = ContentAlignment.MiddleCenter };

            // WinForms docks controls from the last added to the first, so titlePanel takes the
            // top edge first, the slogan sits under it, the footer takes the bottom, and the grid,
            // added first, fills what is left.
            this.Controls.Add(_grid);
            this.Controls.Add(_lblSlogan);
            this.Controls.Add(_lblAlt);
            this.Controls.Add(titlePanel);

            // Hücreye tıklayınca detay aç
            _grid.CellClick += (s, e) =>
            {
                // A header click has RowIndex -1, and the row-header area has ColumnIndex -1; both
                // are ignored.
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                var col = _grid.Columns[e.ColumnIndex].Name;
                if (col == "Sembol")
                {
                    try
                    {
                        var sembol = _grid.Rows[e.RowIndex].Cells["Sembol"].Value?.ToString();
                        // Falls back to "G" if the period cell is empty, which matches the period
                        // every row is added with.
                        var per = _grid.Rows[e.RowIndex].Cells["Periyot"].Value?.ToString() ?? "G";
                        if (string.IsNullOrEmpty(sembol)) return;

                        // Build symbol list from current grid rows
                        var symbolList = _grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["Sembol"].Value?.ToString()).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();

                        string indikatorAdi = "Günün Formasyonu"; const string sablonAdi = "Orjinal";
                        // Owner is set to the containing form, so the detail window is tied to it
                        // rather than floating on its own.
                        var detY = new ideal.Forms.DetayForm("IMKBH", sembol, per, sablonAdi, "Veri:" + indikatorAdi) { Owner = this.FindForm() };
                        detY.SetSembolListesi(symbolList, sembol);
                        detY.Show();
                    }
                    catch (Exception ex)
                    {
                        // Any failure while building or showing the detail form is reported to the
                        // user instead of escaping the grid's event handler.
                        MessageBox.Show("Detay açılırken hata: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            };
        }

        /// <summary>
        /// Panelin veri yüklemesini başlatır.
        /// </summary>
        public void Yukle(VeriYonetimServisi veriServisi, List<string> semboller)
        {
            // Only the first call clears the grid and shows the loading text, so later refreshes
            // keep the old rows on screen until new results replace them.
            if (!_ilkYuklemeTamamlandi)
            {
                SafeInvoke(() => {
                    _lblAlt.Text = "Veriler yükleniyor...";
                    _grid.Rows.Clear(); // İlk yüklemede grid boş kalsın
                    _ilkYuklemeTamamlandi = true;
                });
            }

            // The task is not awaited, so Yukle returns at once. Per-symbol failures are caught
            // inside the loop; the selection and UI steps after it have no handler of their own.
            Task.Run(() =>
            {
                // Sayaçlar ve grafiklerde gösterilecek veriler
                var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Both dictionaries ignore case, so "X" and "x" count as the same pattern.
                var countsZigZag3 = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Each variant gets its own list so that the rows shown match the variant the
                // day's pattern was chosen from.
                var listedData = new List<(string sembol, string formasyon, decimal sonFiyat, float gunYuzde)>();
                var listedData3 = new List<(string sembol, string formasyon, decimal sonFiyat, float gunYuzde)>();

                // The foreach reads semboller with no copy and no lock, so the caller must not
                // change that list while the scan runs.
                foreach (var sembol in semboller)
                {
                    try
                    {
                        // Hisse senetleri günlük periyot üzerinden hesaplanacak
                        var pazar = sembol.Contains("'") ? sembol.Split('\'')[0] : "IMKBH";

                        // Önce veritabanında var ise oradan getir (hızlı), değilse canlı hesapla
                        List<SistemSonDeger> degerler = null;
                        // Only the IMKBH market is looked up in the data service. Any exception
                        // there is treated like an empty result, so the symbol falls through to
                        // live calculation.
                        if (veriServisi != null && pazar == "IMKBH")
                        {
                            try
                            {
                                degerler = veriServisi.Getir(sembol, "G", "GununFormasyonu");
                            }
                            catch
                            { degerler = null; }
                        }

                        if (degerler == null || degerler.Count == 0)
                        {
                            degerler = IndikatorDataServis.HesaplaDegerler(_sistem, sembol, "G", _grafikServisi, 0, false, "FX'USDTRY", true, false, true, false, false, false);
                        }
                        // A symbol that yields no values from either source is skipped without
                        // being counted.
                        if (degerler == null || degerler.Count == 0) continue;

                        var trendDeger = degerler.FirstOrDefault(x => x.SistemAdi == "formasyon" && x.DegerAdi == "FormasyonTrendi")?.Deger?.ToString();
                        var formasyon = degerler.FirstOrDefault(x => x.SistemAdi == "formasyon" && x.DegerAdi == "Zigzag5No")?.Deger?.ToString();
                        var formasyonZigZag3 = degerler.FirstOrDefault(x => x.SistemAdi == "formasyon" && x.DegerAdi == "Zigzag3")?.Deger?.ToString();
                        var onayBarSayisiStr = degerler.FirstOrDefault(x => x.SistemAdi == "formasyon" && x.DegerAdi == "FormasyonOnayBarSayisi")?.Deger?.ToString();
                        int onayBarSayisi = 0;
                        if (onayBarSayisiStr == null) onayBarSayisiStr = "";
                        // A missing or unparsable confirmation count stays 0, which later excludes
                        // the symbol from the counts.
                        int.TryParse(onayBarSayisiStr.Trim(), out onayBarSayisi);

                        decimal sonFiyat = 0;
                        float gunYuzde = 0;
                        var fiyat = degerler.FirstOrDefault(x => x.SistemAdi == "fiyat" && x.DegerAdi == "Kapanis");
                        var yuzde = degerler.FirstOrDefault(x => x.SistemAdi == "fiyat" && x.DegerAdi == "YuzdeGun");
                        // Convert.ToDecimal can throw on a value it cannot convert; the outer
                        // catch then skips the whole symbol.
                        if (fiyat != null) sonFiyat = Convert.ToDecimal(fiyat.Deger);
                        // A failed parse leaves gunYuzde at 0. float.TryParse uses the current
                        // culture's number format.
                        if (yuzde != null) float.TryParse(yuzde.Deger?.ToString(), out gunYuzde);

                        // The trend is compared after trimming and without regard to case, so "
                        // boğa " also counts as bullish.
                        bool isBullish = !string.IsNullOrWhiteSpace(trendDeger) && string.Equals(trendDeger.Trim(), "BOĞA", StringComparison.OrdinalIgnoreCase);

                        // BULLISH hisseler özelinde ve sadece 1 BAR ONAY verilmiş olanlar için sayaç ve grafik listesi güncelleme
                        if (isBullish && onayBarSayisi == 1)
                        {
                            
                            // ZigZag5 - Her sembolun kendi formasyonu için ayrı liste
                            if (!string.IsNullOrWhiteSpace(formasyon))
                            {
                                // Trimmed before counting so that keys with different padding fall
                                // into the same bucket.
                                formasyon = formasyon.Trim();
                                if (counts.ContainsKey(formasyon)) counts[formasyon]++; else counts[formasyon] = 1;
                                listedData.Add((sembol, formasyon, sonFiyat, gunYuzde));
                            }

                            // ZigZag3 - Her sembolun kendi formasyonu için ayrı liste
                            if (!string.IsNullOrWhiteSpace(formasyonZigZag3))
                            {
                                // A symbol can add to both counters in one pass, once per variant.
                                formasyonZigZag3 = formasyonZigZag3.Trim();
                                if (countsZigZag3.ContainsKey(formasyonZigZag3)) countsZigZag3[formasyonZigZag3]++; else countsZigZag3[formasyonZigZag3] = 1;
                                listedData3.Add((sembol, formasyonZigZag3, sonFiyat, gunYuzde));
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // hata yut, sonraki sembol ile devam
                    }
                }

                // İlk olarak günün formasyonunu belirle ve slogan'ı ayarla (ZigZag5'te en az 2 kez görülen en yoğun formasyon)
                string gununFormasyon = null;
                // Records which variant won, so the slogan and the row source below agree.
                bool secimZ5 = false;
                if (counts.Count > 0)
                {
                    // Picks the highest count and breaks ties by the alphabetically first key.
                    // Example: {X:3, Y:3, Z:1} gives X, and 3 ≥ 2, so Zigzag5 wins.
                    var pick = counts.OrderByDescending(k => k.Value).ThenBy(k => k.Key).First();
                    // With {X:1, Y:1} the pick has a count of 1, which is below the threshold, so
                    // the choice falls through to Zigzag3.
                    if (pick.Value >= 2) { gununFormasyon = pick.Key; secimZ5 = true; }
                }

                // Eğer ZigZag5 için uygun adet yoksa ZigZag3'e bak
                if (string.IsNullOrWhiteSpace(gununFormasyon) && countsZigZag3.Count > 0)
                {
                    // Zigzag3 has no minimum count; a single occurrence is enough.
                    var pick3 = countsZigZag3.OrderByDescending(k => k.Value).ThenBy(k => k.Key).First();
                    gununFormasyon = pick3.Key; secimZ5 = false;
                }

                // Slogan göster
                SafeInvoke(() =>
                {
                    // The slogan is posted before the grid update, so the two UI actions run in
                    // this order on the UI thread.
                    if (string.IsNullOrWhiteSpace(gununFormasyon))
                        _lblSlogan.Text = "Günün Formasyonu: -";
                    else
                        _lblSlogan.Text = " ("+ (secimZ5 ? "Zigzag5" : "Zigzag3") + "): " + gununFormasyon + " ";
                });

                // Gösterilecek bulunanlar (günün formasyonundaki bullish olanlar)
                var selectedList = secimZ5 ? listedData : listedData3;
                
                // If no pattern was chosen, gununFormasyon is null and no trimmed, non-blank
                // pattern equals it, so the list is empty. Every row is given period "G".
                var bulunanlar = selectedList.Where(x => string.Equals(x.formasyon, gununFormasyon, StringComparison.OrdinalIgnoreCase)).Select(x => Tuple.Create(x.sembol, "G", x.sonFiyat, x.gunYuzde)).ToList();

                // Güncel bulunanları tablo üzerine kesme/yenileme tarzı güncelleme
                SafeInvoke(() =>
                {
                    // The grid is rebuilt from scratch each time, so symbols that no longer match
                    // disappear.
                    _grid.Rows.Clear();
                    // The message includes the pattern name, which is blank when no pattern was
                    // chosen.
                    if (bulunanlar.Count == 0)
                    {
                        _lblAlt.Text = "Bugün için uygun formasyon bulunamadı. (" + gununFormasyon + ")";
                        return;
                    }
                    
                    // Rows are sorted by daily percent, highest first. Example: 4.1, -0.5 and 2.0
                    // are listed as 4.1, 2.0, -0.5.
                    var bulunanlarSorted = bulunanlar.OrderByDescending(x => x.Item4).ToList();
                    foreach (var item in bulunanlarSorted)
                    {
                        var sembol = item.Item1;
                        var per = item.Item2;
                        var fiyat = item.Item3.ToString("0.00");
                        var gunYuzde = item.Item4.ToString("0.00") + "%";
                        
                        bool updated = false;
                        // Because the grid was just cleared, a match here can only be a row added
                        // earlier in this same pass, as when semboller repeats a symbol. The later
                        // entry then overwrites that row's price and percent.
                        foreach (DataGridViewRow existingRow in _grid.Rows)
                        {
                            if (existingRow.Cells[0].Value?.ToString() == sembol && existingRow.Cells[1].Value?.ToString() == per)
                            {
                                existingRow.Cells[2].Value = fiyat;
                                existingRow.Cells[3].Value = gunYuzde;
                                
                                var ycell = existingRow.Cells["YuzdeGun"];
                                // The percent cell is green above zero, red below zero and white
                                // at exactly zero.
                                if (item.Item4 > 0) ycell.Style.ForeColor = Color.Lime;
                                else if (item.Item4 < 0) ycell.Style.ForeColor = Color.Red;
                                else ycell.Style.ForeColor = Color.White;
                                
                                updated = true;
                                break;
                            }
                        }
                        
                        if (!updated)
                        {
                            // Rows.Add returns the new row's index, which is used to color that
                            // row's percent cell.
                            var newRowIndex = _grid.Rows.Add(sembol, per, fiyat, gunYuzde);
                            var ycell = _grid.Rows[newRowIndex].Cells["YuzdeGun"];
                            if (item.Item4 > 0) ycell.Style.ForeColor = Color.Lime;
                            else if (item.Item4 < 0) ycell.Style.ForeColor = Color.Red;
                            else ycell.Style.ForeColor = Color.White;
                        }
                    }

                    // The count is that of the sorted list, so a repeated symbol still counts
                    // twice here even though it fills only one row.
                    _lblAlt.Text = $"Toplam {bulunanlarSorted.Count} sembol listelendi | Güncellendi: {DateTime.Now:HH:mm:ss}";
                });
            });
        }

        /// <summary>
        /// Must be called before the owning form is torn down, so that background results stop
        /// trying to reach the controls.
        /// </summary>
        public void NotifyClosing()
        {
            _isClosing = true;
        }

        private void SafeInvoke(Action action)
        {
            try
            {
                // All three checks must pass. BeginInvoke needs a created handle, so actions
                // queued before the panel is first shown are dropped, not deferred.
                if (!_isClosing && !this.IsDisposed && this.IsHandleCreated)
                {
                    // BeginInvoke posts the action and returns without waiting, which keeps the
                    // background task from blocking on the UI thread.
                    this.BeginInvoke(action);
                }
            }
            catch (InvalidOperationException) { /* Dispose edildiyse invoke yapmayız */ }
        }
    }
}
