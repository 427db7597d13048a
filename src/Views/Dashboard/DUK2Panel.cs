/*
 * Builds a dashboard panel that lists symbols whose falling T2-T1 trend line was broken upward by
 * price, and refreshes that list on demand. Yukle screens the given symbols on a worker task. For
 * IMKBH symbols it reads indicator values from the data service, falls back to computing them, and
 * takes the last daily close from GrafikServisi. Matches are sent back to the UI thread through
 * SafeInvoke, where the grid is reconciled row by row and re-sorted rather than rebuilt. Clicking
 * a symbol opens DetayForm with the listed symbols for navigation, and NotifyClosing makes
 * SafeInvoke drop every later UI update.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using ideal.Models;
using ideal.Services;

namespace ideal.Views.Dashboard
{
    public class DUK2Panel : Panel
    {
        /// <summary>
        /// Unbound grid whose cell text is both display and data: rows are matched by the symbol
        /// text, and percentages are sorted by parsing the strings written into the cells.
        /// </summary>
        private readonly DataGridView _grid;
        private readonly Label _lblAlt;
        private readonly GrafikServisi _grafikServisi = new GrafikServisi();
        /// <summary>
        /// Only ever passed through to IndikatorDataServis and GrafikServisi calls; the panel reads
        /// nothing from it itself.
        /// </summary>
        private readonly object _sistem; // Form1 nesnesi
        private Label _lblSlogan;
        /// <summary>
        /// Set only when the first Yukle's posted reset actually runs on the UI thread; if
        /// SafeInvoke drops that post, the next Yukle attempts the reset again.
        /// </summary>
        private bool _ilkYuklemeTamamlandi = false;
        /// <summary>
        /// Set by NotifyClosing and never cleared; SafeInvoke checks it before every post.
        /// </summary>
        private bool _isClosing = false;


        public DUK2Panel(object sistem)
        {
            _sistem = sistem;

            Dock = DockStyle.Fill;
            Margin = new Padding(5);
            BackColor = Color.FromArgb(40, 44, 52);
            BorderStyle = BorderStyle.FixedSingle;

            // ==========================
            // Başlık
            // ==========================
            var headerPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 34,
                FlowDirection = FlowDirection.LeftToRight,
                BackColor = Color.FromArgb(45, 48, 55)
            };

            var lblIcon = new Label
            {
                Font = new Font("Segoe MDL2 Assets", 14, FontStyle.Regular),
                Text = "\uF272"
,
                ForeColor = Color.Orange,
                Width = 34,
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(0, 3, 0, 0)
            };

            var lblTitle = new Label
            {
                Text = "DÜK -Düşeni Kıranlar T2-T1 Trendi",
                AutoSize = false,
                Width = 280,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = Color.White,
                Padding = new Padding(3, 6, 0, 0)
            };

            _lblSlogan = new Label
            {
                Text = "T2-T1 Düşeni Dün Kıranlar: yükleniyor...",
                Dock = DockStyle.Top,
                Height = 24,
                Font = new Font("Segoe UI", 9, FontStyle.Italic),
                ForeColor = Color.LightGray,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.FromArgb(40, 44, 52)
            };

            headerPanel.Controls.Add(lblIcon);
            headerPanel.Controls.Add(lblTitle);

            // ==========================
            // Tablo
            // ==========================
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
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(40, 44, 52),
                    ForeColor = Color.White,
                    SelectionBackColor = Color.FromArgb(70, 70, 75),
                    SelectionForeColor = Color.White,
                    // Mono paints a cell style without a font with none; .NET takes the grid's
                    // (Segoe UI 9 from the main window).
                    Font = new Font("Segoe UI", 9f)
                },
                AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(45, 48, 55),
                    ForeColor = Color.White
                },
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(45, 48, 55),
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
                }
            };

            // Column names are the keys used by Cells[...] in sorting, clicking and loading, so
            // renaming one means updating every lookup.
            _grid.Columns.Add("Sembol", "Sembol");
            _grid.Columns.Add("Periyot", "Periyot");
            _grid.Columns.Add("SonFiyat", "Son Fiyat");
            _grid.Columns.Add("YuzdeGun", "Gün %");

            // Numeric sort for percentage columns
            _grid.SortCompare += (s, e) =>
            {
                // Only Gün % is compared numerically, by stripping the % sign that Yukle appends,
                // so "-1.25%" sorts below "0.50%"; other columns keep the grid's default
                // comparison. Setting Handled makes the grid use SortResult.
                if (e.Column.Name == "YuzdeGun")
                {
                    float v1 = float.Parse(e.CellValue1.ToString().Replace("%", ""));
                    float v2 = float.Parse(e.CellValue2.ToString().Replace("%", ""));
                    e.SortResult = v1.CompareTo(v2);
                    e.Handled = true;
                }
            };


            // ==========================
            // Alt bilgi
            // ==========================
            _lblAlt = new Label
            {
                Text = "Veri bekleniyor...",
                Dock = DockStyle.Bottom,
                Height = 38,
                Font = new Font("Segoe UI", 8),
                ForeColor = Color.LightGray,
                TextAlign = ContentAlignment.MiddleCenter
            };

            // ==========================
            // Paneli doldur
            // ==========================
            Controls.Add(_grid);
            // Docking is laid out from the last added control backwards: the header takes the top
            // edge first, then the footer the bottom, then the slogan sits under the header, and
            // the grid, added first, fills what is left. Changing the add order changes this
            // stacking.
            Controls.Add(_lblSlogan);
            Controls.Add(_lblAlt);
            Controls.Add(headerPanel);

            // ==========================
            // Grid içi hücreye tıklayınca Detay eventleri
            // ==========================
            _grid.CellClick += (s, e) =>
            {
                // Sadece geçerli bir hücreye tıklanmışsa
                if (e.RowIndex < 0 || e.ColumnIndex < 0)
                    return;

                // Eğer tıklanan hücre "Sembol" ise
                if (_grid.Columns[e.ColumnIndex].Name == "Sembol")
                {
                    // Any exception while opening the detail view is caught below, and the click
                    // then does nothing further.
                    try
                    {
                        var cell = _grid.Rows[e.RowIndex].Cells["Sembol"];
                        string sembol = cell.Value?.ToString();

                        var cellPeriyot = _grid.Rows[e.RowIndex].Cells["Periyot"];
                        // Rows built by Yukle always hold "G"; the fallback only covers an empty
                        // period cell.
                        string tf = cellPeriyot.Value?.ToString() ?? "G";

                        if (string.IsNullOrEmpty(sembol))
                            return;

                        // Symbols in the grid's current display order, blanks and duplicates
                        // removed, handed to the detail form so it can step through the list
                        // starting at the clicked symbol.
                        var tumSemboller = _grid.Rows
                                .Cast<DataGridViewRow>()
                                .Select(r => r.Cells["Sembol"].Value?.ToString())
                                .Where(x => !string.IsNullOrEmpty(x))
                                .Distinct()
                                .ToList();

                        string baslik = "Düşeni Kıranlar T2-T1";

                        // Borsa tipi, seçilen sembole göre anlaşılamıyorsa varsayılan olarak "IMKBH" atıyoruz
                        string borsaTipi = "IMKBH";

                        // Owner is the form hosting this panel; Show opens the window non-modally,
                        // so several detail windows can be open at once.
                        var detay = new ideal.Forms.DetayForm(borsaTipi, sembol, tf, "Orjinal", "Veri:" + baslik)
                        {
                            Owner = this.FindForm()
                        };
                        detay.SetSembolListesi(tumSemboller, sembol);
                        detay.Show();
                    }
                    catch (Exception) { }
                }
            };
        }

        /// <summary>
        /// Returns at once: the scan runs on a thread-pool task and its results reach the grid
        /// later through SafeInvoke. The task is not awaited, so a call made while a scan is
        /// running starts another scan, and each scan posts its own grid update.
        /// </summary>
        public void Yukle(ideal.Services.VeriYonetimServisi veriServisi, List<string> semboller)
        {
            // Only the first call clears the grid and shows the loading text; later calls leave
            // current rows visible until the new results replace them.
            if (!_ilkYuklemeTamamlandi)
            {
                SafeInvoke(() =>
                {
                    _lblAlt.Text = "Veriler yükleniyor...";
                    _grid.Rows.Clear();
                    _ilkYuklemeTamamlandi = true;
                });
            }
            Task.Run(() =>
            {
                // Filled off the UI thread and read only inside the posted update, which is queued
                // after the loop has finished.
                var bulunanlar = new List<(string Sembol, string Periyot, decimal Fiyat, float Degisim)>();

                foreach (var sembol in semboller)
                {
                    try
                    {
                        // The text before an apostrophe is the exchange type, e.g. "FX'USDTRY"
                        // gives "FX"; an unprefixed name counts as IMKBH.
                        string borsaTipi = sembol.Contains("'") ? sembol.Split(new[] { '\'' })[0] : "IMKBH";
                        string periyot = "G";
                        List<SistemSonDeger> sonDegerlerListesi = null;

                        // Only IMKBH symbols are read from the data service, and an exception
                        // there is treated like an empty result.
                        if (veriServisi != null && borsaTipi == "IMKBH")
                        {
                            try
                            {
                                sonDegerlerListesi = veriServisi.Getir(sembol, periyot, "DUKPANEL");
                            }
                            catch { sonDegerlerListesi = null; }
                        }

                        if (sonDegerlerListesi == null || sonDegerlerListesi.Count == 0)
                        {
                            // Fallback for non-IMKBH symbols, a missing service or an empty
                            // result: computes the values directly, with only the price and
                            // formation groups enabled.
                            sonDegerlerListesi = ideal.Services.IndikatorDataServis.HesaplaDegerler(
                                 _sistem,
                                 sembol,
                                 periyot,
                                 _grafikServisi,
                                 barOffset: 0,
                                 oranlitara: false,
                                 oransembol: "FX'USDTRY",
                                 boolfiyat: true,
                                 booltrendyon: false,
                                 boolformasyon: true,
                                 boolftrend: false,
                                 boolpivot1453: false,
                                 boolbasic: false);
                        }

                        // A symbol with no values from either source is skipped and adds no row.
                        if (sonDegerlerListesi == null || sonDegerlerListesi.Count == 0)
                            continue;

                        // A missing value leaves type or konum null, which fails the string checks
                        // below, so that symbol is not listed.
                        string type = sonDegerlerListesi.FirstOrDefault(x => x.SistemAdi == "trendçizgisi" && x.DegerAdi == "T2T1Egim")?.Deger?.ToString();
                        string konum = sonDegerlerListesi.FirstOrDefault(x => x.SistemAdi == "trendçizgisi" && x.DegerAdi == "T2T1OncekiBarKonum")?.Deger?.ToString();
                        var changeDeger = sonDegerlerListesi.FirstOrDefault(x => x.SistemAdi == "fiyat" && x.DegerAdi == "YuzdeGunOnceki");

                        float change;
                        // TryParse leaves change at 0 when YuzdeGun is missing or not a number.
                        float.TryParse(sonDegerlerListesi.FirstOrDefault(x => x.SistemAdi == "fiyat" && x.DegerAdi == "YuzdeGun")?.Deger?.ToString(), out change);

                        // Defaults to 0, so a symbol without YuzdeGunOnceki still passes the
                        // under-3 filter.
                        float oncekigunchange = 0;
                        if (changeDeger != null)
                            float.TryParse(Convert.ToString(changeDeger.Deger), out oncekigunchange);

                        // Fetches one uncached daily bar; its close becomes the displayed price,
                        // or the price stays 0 if no bars come back.
                        var grafikVerileri = _grafikServisi.GrafikVerileriniAl(_sistem, sembol, "G", barSayisi: 1, useCache: false, oranOlmasin: false);
                        decimal sonFiyat = 0;
                        if (grafikVerileri?.C != null && grafikVerileri.C.Count > 0)
                        {
                            sonFiyat = Convert.ToDecimal(grafikVerileri.C.Last());
                        }

                        // Listed only when the T2-T1 slope reads Düşen, the previous bar's
                        // position reads Fiyat Yukarı Kırdı (both ignoring case), and the previous
                        // day's change is below 3: 2.9 passes, 3.0 does not.
                        if (string.Equals(type, "Düşen", StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(konum, "Fiyat Yukarı Kırdı", StringComparison.OrdinalIgnoreCase) &&
                            oncekigunchange < 3.0f)
                        {
                            // Period is stored as G, matching the daily data used above.
                            bulunanlar.Add((sembol, "G", sonFiyat, change));
                        }
                    }
                    catch (Exception) { }
                }

                // Runs on the UI thread; if SafeInvoke drops it, this scan's results are discarded
                // and the grid keeps its previous rows.
                SafeInvoke(() =>
                {
                    _grid.SuspendLayout();

                    // Highest day change first; this decides the order in which new rows are
                    // appended before the final Sort.
                    var sirali = bulunanlar.OrderByDescending(x => x.Degisim).ToList();
                    var yeniSemboller = sirali.Select(x => x.Sembol).ToList();

                    // Rows are copied to a list first because removing from _grid.Rows while
                    // enumerating it would break the loop. Any row whose symbol is not in the new
                    // result is removed.
                    foreach (DataGridViewRow row in _grid.Rows.Cast<DataGridViewRow>().ToList())
                    {
                        string s = row.Cells["Sembol"].Value?.ToString();
                        if (!yeniSemboller.Contains(s))
                            _grid.Rows.Remove(row);
                    }

                    foreach (var item in sirali)
                    {
                        string sembol = item.Sembol;
                        string periyot = item.Periyot;
                        // Both formatting here and float.Parse in SortCompare use the current
                        // culture, so the % text parses back: 1.234f becomes "1.23%".
                        string formattedFiyat = item.Fiyat.ToString("0.00");
                        string formattedYuzde = item.Degisim.ToString("0.00") + "%";

                        // Matching is by symbol only, so a symbol given twice in semboller updates
                        // the same row.
                        var mevcutRow = _grid.Rows.Cast<DataGridViewRow>()
                            .FirstOrDefault(r => r.Cells["Sembol"].Value?.ToString() == sembol);

                        if (mevcutRow != null)
                        {
                            mevcutRow.Cells["Periyot"].Value = periyot;
                            mevcutRow.Cells["SonFiyat"].Value = formattedFiyat;
                            mevcutRow.Cells["YuzdeGun"].Value = formattedYuzde;

                            var cYuzde = mevcutRow.Cells["YuzdeGun"];
                            // The color is set on every pass, so a row that turns negative
                            // switches from Lime to Red.
                            if (item.Degisim > 0) cYuzde.Style.ForeColor = Color.Lime;
                            else if (item.Degisim < 0) cYuzde.Style.ForeColor = Color.Red;
                            else cYuzde.Style.ForeColor = Color.White;
                        }
                        else
                        {
                            // New rows are appended at the end; after this pass the grid is sorted
                            // again by the user's sort column, or by day change.
                            int rIdx = _grid.Rows.Add(sembol, periyot, formattedFiyat, formattedYuzde);
                            var cYuzde = _grid.Rows[rIdx].Cells["YuzdeGun"];
                            if (item.Degisim > 0) cYuzde.Style.ForeColor = Color.Lime;
                            else if (item.Degisim < 0) cYuzde.Style.ForeColor = Color.Red;
                            else cYuzde.Style.ForeColor = Color.White;
                        }
                    }

                    // Keeps the user's chosen column, or Gün % if none is chosen. A grid with no
                    // sort direction yet sorts descending, so the first load shows the largest
                    // gain at the top.
                    _grid.Sort(_grid.SortedColumn ?? _grid.Columns["YuzdeGun"], _grid.SortOrder == SortOrder.Ascending ? System.ComponentModel.ListSortDirection.Ascending : System.ComponentModel.ListSortDirection.Descending);

                    // Counts come from the filtered result list, not from the grid rows.
                    _lblSlogan.Text = $"Önceki Gün Düşeni Kıranlar ({sirali.Count})";
                    _lblAlt.Text = $"Toplam {sirali.Count} sembol listelendi | Güncellendi: {DateTime.Now:HH:mm:ss}";
                    _grid.ResumeLayout();
                });
            });
        }

        /// <summary>
        /// After this call every later SafeInvoke is dropped, so a scan still running finishes its
        /// work but leaves the UI untouched.
        /// </summary>
        public void NotifyClosing()
        {
            _isClosing = true;
        }

        /// <summary>
        /// Posts the action to the UI thread with BeginInvoke and returns without waiting. It is
        /// skipped when the panel is closing, disposed or has no window handle yet, so updates
        /// requested before the handle exists are lost rather than queued.
        /// </summary>
        private void SafeInvoke(Action action)
        {
            try
            {
                if (!_isClosing && !this.IsDisposed && this.IsHandleCreated)
                {
                    this.BeginInvoke(action);
                }
            }
            catch (InvalidOperationException)
            {
                // UI zaten kapanmış, invoke atlanıyor
            }
        }
    }
}
