/*
 * Shows a grid of symbols whose daily T3-T1 trend line is falling and whose previous bar broke
 * that line upward, provided the previous day's percent change is under 3. Yukle scans the given
 * symbols on a background task. It tries VeriYonetimServisi first for IMKBH symbols and falls back
 * to IndikatorDataServis computation. It then hands the matches to the UI thread through
 * SafeInvoke, where existing rows are updated, added or removed in place and the grid is
 * re-sorted. Clicking a symbol cell opens DetayForm with the grid's symbol list, and NotifyClosing
 * stops every later UI update.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ideal.Services;
using ideal.Models;
using ideal.Forms;

namespace ideal.Views.Dashboard
{
    /// <summary>
    /// Panel built entirely in the constructor; the grid, labels and flags below are shared between
    /// the constructor's event handlers, the background scan in Yukle and the UI callbacks it
    /// queues.
    /// </summary>
    public class DUKPanel : Panel
    {
        private readonly DataGridView _grid;
        private readonly Label _lblAlt;
        /// <summary>
        /// Passed through unchanged to IndikatorDataServis and GrafikServisi; this class never
        /// inspects it.
        /// </summary>
        private readonly object _sistem;

        private Label _lblSlogan;
        /// <summary>
        /// Set inside the queued UI action, so only the first Yukle clears the grid and shows the
        /// loading text. If the handle did not exist yet, the action is dropped and the flag stays
        /// false, so the next call tries again.
        /// </summary>
        private bool _ilkYuklemeTamamlandi = false;
        /// <summary>
        /// Read by SafeInvoke; once true it is never reset, so the panel gets no further updates.
        /// </summary>
        private bool _isClosing = false;

        /// <summary>
        /// Used from the background task both for indicator computation and for fetching the last
        /// close price.
        /// </summary>
        private readonly GrafikServisi _grafikServisi = new GrafikServisi();

        public DUKPanel(object sistem)
        {
            _sistem = sistem;

            Dock = DockStyle.Fill;
            Margin = new Padding(5);
            BackColor = Color.FromArgb(40, 44, 52);
            BorderStyle = BorderStyle.FixedSingle;

            // --- Başlık Paneli ---
            var titlePanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 34,
                FlowDirection = FlowDirection.LeftToRight,
                BackColor = Color.FromArgb(45, 48, 55)
            };

            var icon = new Label
            {
                Font = new Font("Segoe MDL2 Assets", 14, FontStyle.Regular),
                Text = "\uF272",
                ForeColor = Color.Orange,
                Width = 34,
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(0, 3, 0, 0)
            };

            var title = new Label
            {
                Text = "DÜK -Düşeni Kıranlar T3-T1 Trendi",
                AutoSize = false,
                Width = 280,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = Color.White,
                Padding = new Padding(3, 6, 0, 0)
            };

            // slogan alanı
            _lblSlogan = new Label
            {
                Text = "T3-T1 Düşeni Dün Kıranlar: yükleniyor...",
                Dock = DockStyle.Top,
                Height = 24,
                Font = new Font("Segoe UI", 9, FontStyle.Italic),
                ForeColor = Color.LightGray,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.FromArgb(40, 44, 52)
            };

            titlePanel.Controls.Add(icon);
            titlePanel.Controls.Add(title);

            // --- Grid ---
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

            _grid.Columns.Add("Sembol", "Sembol");
            _grid.Columns.Add("Periyot", "Periyot");
            _grid.Columns.Add("SonFiyat", "Son Fiyat");
            _grid.Columns.Add("YuzdeGun", "Gün %");

            // YuzdeGun cells hold formatted strings such as "12.50%", which would sort as text
            // ("12.50%" before "2.00%"). The percent sign is therefore stripped and the rest
            // parsed with the same current culture that formatted it. All other columns keep the
            // default comparison.
            _grid.SortCompare += (s, e) =>
            {
                if (e.Column.Name == "YuzdeGun")
                {
                    var v1 = float.Parse(e.CellValue1.ToString().Replace("%", ""));
                    var v2 = float.Parse(e.CellValue2.ToString().Replace("%", ""));
                    e.SortResult = v1.CompareTo(v2);
                    e.Handled = true;
                }
            };

            _lblAlt = new Label
            {
                Text = "Veri bekleniyor...",
                Dock = DockStyle.Bottom,
                Height = 38,
                Font = new Font("Segoe UI", 8),
                ForeColor = Color.LightGray,
                TextAlign = ContentAlignment.MiddleCenter
            };

            // Docking is laid out from the last-added control backwards: titlePanel takes the top,
            // _lblAlt the bottom, _lblSlogan the top below the title, and the grid fills what
            // remains.
            Controls.Add(_grid);
            Controls.Add(_lblSlogan); // slogan alanı
            Controls.Add(_lblAlt);
            Controls.Add(titlePanel);

            // --- Click Event ---
            _grid.CellClick += (s, e) =>
            {
                // Header clicks report index -1, so they are ignored.
                if (e.RowIndex < 0 || e.ColumnIndex < 0)
                    return;

                if (_grid.Columns[e.ColumnIndex].Name == "Sembol")
                {
                    // Any exception while opening the detail window is swallowed, and the click
                    // then does nothing.
                    try
                    {
                        var sembol = _grid.Rows[e.RowIndex].Cells["Sembol"].Value?.ToString();
                        // An empty period cell falls back to the daily period "G".
                        var periyot = _grid.Rows[e.RowIndex].Cells["Periyot"].Value?.ToString() ?? "G";

                        if (string.IsNullOrEmpty(sembol))
                            return;

                        // Built from the rows in their current displayed order, skipping empty
                        // values and duplicates, so DetayForm can step through the same list the
                        // user sees.
                        var sembolListesi = _grid.Rows
                            .Cast<DataGridViewRow>()
                            .Select(r => r.Cells["Sembol"].Value?.ToString())
                            .Where(x => !string.IsNullOrEmpty(x))
                            .Distinct()
                            .ToList();

                        string hesaplamaAyarlari = "Düşeni Kıranlar T3-T1";

                        var detayForm = new DetayForm(
                            "IMKBH",
                            sembol,
                            periyot,
                            "Orjinal",
                            "Veri:" + hesaplamaAyarlari
                        );

                        // FindForm returns null if the panel is not yet placed on a form, in which
                        // case the detail window has no owner.
                        detayForm.Owner = FindForm();
                        detayForm.SetSembolListesi(sembolListesi, sembol);
                        detayForm.Show();
                    }
                    catch (Exception)
                    {
                    }
                }
            };
        }

        #region Public API

        public void Yukle(VeriYonetimServisi veriServisi, List<string> semboller)
        {
            if (!_ilkYuklemeTamamlandi)
            {
                // The grid is cleared only on the first load; later refreshes keep the old rows
                // visible until the new results arrive.
                SafeInvoke(() =>
                {
                    _lblAlt.Text = "Veriler yükleniyor...";
                    _grid.Rows.Clear();
                    _ilkYuklemeTamamlandi = true; // artık her defasında gösterme
                });
            }

            // Not awaited. Overlapping calls each run their own scan and apply their own results,
            // and whichever finishes last determines the grid.
            Task.Run(() =>
            {
                var bulunanlar = new List<(string sembol, string periyot, decimal sonFiyat, float yuzdeGun)>();

                foreach (var tamSembol in semboller)
                {
                    // A failure on one symbol skips only that symbol; the loop continues.
                    try
                    {
                        // A prefix before an apostrophe names the source, so "FX'USDTRY" gives
                        // "FX" while a plain symbol counts as IMKBH. Only IMKBH symbols query
                        // veriServisi; all others go straight to computation.
                        var kaynak = tamSembol.Contains("'") ? tamSembol.Split('\'')[0] : "IMKBH";
                        List<SistemSonDeger> sonDegerler = null;

                        if (veriServisi != null && kaynak == "IMKBH")
                        {
                            // A service error is treated like missing data, so the computed
                            // fallback below is used.
                            try { sonDegerler = veriServisi.Getir(tamSembol, "G", "DUKPANEL"); }
                            catch { sonDegerler = null; }
                        }

                        if (sonDegerler == null || sonDegerler.Count == 0)
                        {
                            sonDegerler = IndikatorDataServis.HesaplaDegerler(
                                _sistem, tamSembol, "G", _grafikServisi, 0, false, "FX'USDTRY",
                                true, false, true, false, false, false
                            );
                        }

                        // Symbols with no values from either source are skipped.
                        if (sonDegerler == null || sonDegerler.Count == 0)
                            continue;

                        // Each value is found by its SistemAdi/DegerAdi pair. A missing entry
                        // yields null, which fails the string comparisons below and so excludes
                        // the symbol.
                        var t3t1Egim = sonDegerler.FirstOrDefault(x => x.SistemAdi == "trendçizgisi" && x.DegerAdi == "T3T1Egim")?.Deger?.ToString();
                        var onceki = sonDegerler.FirstOrDefault(x => x.SistemAdi == "trendçizgisi" && x.DegerAdi == "T3T1OncekiBarKonum")?.Deger?.ToString();
                        var yuzdeGunOnceki = sonDegerler.FirstOrDefault(x => x.SistemAdi == "fiyat" && x.DegerAdi == "YuzdeGunOnceki");

                        // If the value is missing or unparsable, yuzdeGun stays 0; that only
                        // affects display and sort order, not selection.
                        float.TryParse(sonDegerler.FirstOrDefault(x => x.SistemAdi == "fiyat" && x.DegerAdi == "YuzdeGun")?.Deger?.ToString(), out float yuzdeGun);

                        // Defaults to 0, so a symbol without a previous-day percent still passes
                        // the under-3 test.
                        float yukari = 0f;
                        if (yuzdeGunOnceki != null)
                            float.TryParse(Convert.ToString(yuzdeGunOnceki.Deger), out yukari);

                        // The last close of the daily chart becomes the displayed price; with no
                        // closes it stays 0.
                        var grafik = _grafikServisi.GrafikVerileriniAl(_sistem, tamSembol, "G", 1, false, false);
                        decimal sonFiyat = 0;
                        if (grafik?.C != null && grafik.C.Count > 0)
                            sonFiyat = Convert.ToDecimal(grafik.C.Last());

                        // koşullar
                        if (string.Equals(t3t1Egim, "Düşen", StringComparison.OrdinalIgnoreCase)
                            && string.Equals(onceki, "Fiyat Yukarı Kırdı", StringComparison.OrdinalIgnoreCase)
                            && yukari < 3f)
                        {
                            // Example: Egim "düşen", onceki "Fiyat yukarı kırdı" and yukari 2.5
                            // match, since the comparisons ignore case. Yukari 3.0 fails the
                            // strict less-than test.
                            bulunanlar.Add((tamSembol, "G", sonFiyat, yuzdeGun));
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Results are applied on the UI thread; if the panel is closing or its handle is
                // gone, they are dropped.
                SafeInvoke(() =>
                {
                    _grid.SuspendLayout();

                    // sıralama
                    var sortedList = bulunanlar.OrderByDescending(x => x.yuzdeGun).ToList();

                    // yeni sembol listesi
                    var yeniSembolListesi = sortedList.Select(x => x.sembol).ToList();

                    // eski semboller artık listede yoksa sil
                    foreach (DataGridViewRow row in _grid.Rows.Cast<DataGridViewRow>().ToList())
                    {
                        // The loop walks a copied list, so removing rows does not disturb
                        // enumeration. A row is kept only if its symbol appears in this scan's
                        // results.
                        var rSembol = row.Cells["Sembol"].Value?.ToString();
                        if (!yeniSembolListesi.Contains(rSembol))
                        {
                            _grid.Rows.Remove(row);
                        }
                    }

                    // yeni/güncellenmiş sembolleri ekle veya update et
                    foreach (var (sembol, periyot, sonFiyat, yuzdeGun) in sortedList)
                    {
                        string sonFiyatStr = sonFiyat.ToString("0.00");
                        string yuzdeGunStr = yuzdeGun.ToString("0.00") + "%";

                        var row = _grid.Rows.Cast<DataGridViewRow>()
                            .FirstOrDefault(r => r.Cells["Sembol"].Value?.ToString() == sembol);

                        // An existing row is updated in place rather than replaced, which keeps
                        // the user's selection and scroll position stable.
                        if (row != null)
                        {
                            row.Cells["Periyot"].Value = periyot;
                            row.Cells["SonFiyat"].Value = sonFiyatStr;
                            row.Cells["YuzdeGun"].Value = yuzdeGunStr;

                            var yuzdeCell = row.Cells["YuzdeGun"];
                            // Positive change is shown in lime, negative in red and exactly zero
                            // in white; the same rule is repeated for new rows below.
                            if (yuzdeGun > 0)
                                yuzdeCell.Style.ForeColor = Color.Lime;
                            else if (yuzdeGun < 0)
                                yuzdeCell.Style.ForeColor = Color.Red;
                            else
                                yuzdeCell.Style.ForeColor = Color.White;
                        }
                        else
                        {
                            int idx = _grid.Rows.Add(sembol, periyot, sonFiyatStr, yuzdeGunStr);
                            var yuzdeCell = _grid.Rows[idx].Cells["YuzdeGun"];
                            if (yuzdeGun > 0)
                                yuzdeCell.Style.ForeColor = Color.Lime;
                            else if (yuzdeGun < 0)
                                yuzdeCell.Style.ForeColor = Color.Red;
                            else
                                yuzdeCell.Style.ForeColor = Color.White;
                        }
                    }

                    // Re-applies the user's chosen column and direction. With no prior sort, it
                    // falls back to YuzdeGun; any order other than Ascending, including none,
                    // sorts descending. On first load, for example, the biggest daily gain ends up
                    // on top, compared numerically through SortCompare.
                    _grid.Sort(_grid.SortedColumn ?? _grid.Columns["YuzdeGun"], _grid.SortOrder == SortOrder.Ascending ? System.ComponentModel.ListSortDirection.Ascending : System.ComponentModel.ListSortDirection.Descending);

                    // Both labels report the number of matches from this scan, not the total
                    // symbols scanned.
                    _lblSlogan.Text = $"Önceki Gün Düşeni Kıranlar ({sortedList.Count})";
                    _lblAlt.Text = $"Toplam {sortedList.Count} sembol listelendi | Güncellendi: {DateTime.Now:HH:mm:ss}";
                    _grid.ResumeLayout();
                });
            });
        }

        /// <summary>
        /// Background scans already running still finish, but SafeInvoke discards their results
        /// once this is set.
        /// </summary>
        public void NotifyClosing()
        {
            _isClosing = true;
        }

        /// <summary>
        /// BeginInvoke queues the action and returns without waiting. The closing, disposed and
        /// handle checks drop the action instead of posting it. The catch covers the handle being
        /// destroyed between the check and the call.
        /// </summary>
        private void SafeInvoke(Action action)
        {
            try
            {
                if (!_isClosing && !IsDisposed && IsHandleCreated)
                    BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
                // Form kapanmış olabilir, güvenli şekilde geç
            }
        }


        #endregion
    }
}
