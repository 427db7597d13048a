/*
 * Screens a list of symbols across four periods (60, 120, 240 and G), keeps those whose trend
 * values meet a fixed multi-period condition, and lists them in a read-only grid. Yukle returns at
 * once and does the screening on a thread-pool task, which reads each period from the data
 * service's cache or computes it through IndikatorDataServis. The task then hands its results to
 * the UI thread through SafeInvoke, which merges them into the existing rows. Clicking a symbol
 * cell opens a DetayForm for that row. Once NotifyClosing has run, SafeInvoke posts nothing more,
 * so late task results are dropped.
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
    public class KelebekEtkisi : System.Windows.Forms.Panel
    {
        private readonly System.Windows.Forms.DataGridView _grid;
        private readonly System.Windows.Forms.Label _lblAlt;
        /// <summary>
        /// Passed as dynamic to HesaplaDegerler, so its type is only checked at run time; a
        /// mismatch throws inside the per-symbol try and that symbol is skipped.
        /// </summary>
        private readonly object _sistem;
        /// <summary>
        /// A single instance shared by every HesaplaDegerler call that the background task makes.
        /// </summary>
        private readonly ideal.Services.GrafikServisi _grafikServisi = new ideal.Services.GrafikServisi();

        private bool _isClosing = false;
        /// <summary>
        /// While false, Yukle clears the grid and shows the loading text. It is set inside a posted
        /// action, so Yukle only sees it as true after the UI thread has run that action.
        /// </summary>
        private bool _ilkYuklemeTamamlandi = false;

        public KelebekEtkisi(object sistem)
        {
            _sistem = sistem;

            this.Dock = System.Windows.Forms.DockStyle.Fill;
            this.Margin = new System.Windows.Forms.Padding(5);
            this.BackColor = System.Drawing.Color.FromArgb(40, 44, 52);
            this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;

            var header = new System.Windows.Forms.FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 34,
                FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight,
                BackColor = Color.FromArgb(45, 48, 55)
            };

            var lblIcon = new System.Windows.Forms.Label
            {
                Font = new System.Drawing.Font("Segoe MDL2 Assets", 14f),
                Text = "\uF272",
                ForeColor = Color.Orange,
                Width = 34,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Padding = new System.Windows.Forms.Padding(0, 3, 0, 0)
            };

            var lblTitle = new System.Windows.Forms.Label
            {
                Text = "Trend Yön Setup",
                AutoSize = false,
                Width = 300,
                Font = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold),
                ForeColor = System.Drawing.Color.White,
                Padding = new System.Windows.Forms.Padding(3, 6, 0, 0)
            };
            // Docked top under the header; see the add order below for why it lands there.
            var lblTitle2 = new System.Windows.Forms.Label
            {
                Text = "Trend Yön Multi Periyot Setup.",
                Dock = System.Windows.Forms.DockStyle.Top,
                Height = 22,
                Font = new System.Drawing.Font("Segoe UI", 8.5f, System.Drawing.FontStyle.Italic),
                ForeColor = System.Drawing.Color.LightGray,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                BackColor = System.Drawing.Color.FromArgb(40, 44, 52)
            };
            header.Controls.Add(lblIcon);
            header.Controls.Add(lblTitle);

            _grid = new System.Windows.Forms.DataGridView
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                RowHeadersVisible = false,
                EnableHeadersVisualStyles = false,
                GridColor = System.Drawing.Color.FromArgb(60, 63, 70),
                BackgroundColor = System.Drawing.Color.FromArgb(40, 44, 52),
                DefaultCellStyle = new System.Windows.Forms.DataGridViewCellStyle
                {
                    BackColor = System.Drawing.Color.FromArgb(40, 44, 52),
                    ForeColor = System.Drawing.Color.White,
                    SelectionBackColor = System.Drawing.Color.FromArgb(70, 70, 75),
                    SelectionForeColor = System.Drawing.Color.White,
                    // Mono paints a cell style without a font with none; .NET takes the grid's
                    // (Segoe UI 9 from the main window).
                    Font = new System.Drawing.Font("Segoe UI", 9f)
                },
                AlternatingRowsDefaultCellStyle = new System.Windows.Forms.DataGridViewCellStyle
                {
                    BackColor = System.Drawing.Color.FromArgb(45, 48, 55),
                    ForeColor = System.Drawing.Color.White
                },
                ColumnHeadersDefaultCellStyle = new System.Windows.Forms.DataGridViewCellStyle
                {
                    BackColor = System.Drawing.Color.FromArgb(45, 48, 55),
                    ForeColor = System.Drawing.Color.White,
                    Font = new System.Drawing.Font("Segoe UI", 8.5f, System.Drawing.FontStyle.Bold)
                }
            };

            // The click handler reads these columns by name, and the update loop reads them by
            // index 0 to 4, so their order must stay as it is.
            _grid.Columns.Add("Sembol", "Sembol");
            _grid.Columns.Add("Periyot", "Periyot");
            _grid.Columns.Add("SonFiyat", "Son Fiyat");
            _grid.Columns.Add("YuzdeGun", "Gün %");
            _grid.Columns.Add("TrendYon", "TrendYön");

            _lblAlt = new System.Windows.Forms.Label
            {
                Text = "Veri bekleniyor...",
                Dock = System.Windows.Forms.DockStyle.Bottom,
                Height = 38,
                Font = new System.Drawing.Font("Segoe UI", 8f),
                ForeColor = System.Drawing.Color.LightGray,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter
            };

            // WinForms docks controls from the last added to the first, so the header takes the
            // top, then the status label takes the bottom, then lblTitle2 sits under the header,
            // and the grid, added first, fills what remains.
            this.Controls.Add(_grid);
            this.Controls.Add(lblTitle2);
            this.Controls.Add(_lblAlt);
            this.Controls.Add(header);

            _grid.CellClick += (s, e) =>
            {
                // Clicks on a column header report RowIndex -1, so they are ignored here.
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                if (_grid.Columns[e.ColumnIndex].Name == "Sembol")
                {
                    try
                    {
                        string sembol = _grid.Rows[e.RowIndex].Cells["Sembol"].Value?.ToString();
                        // An empty period cell falls back to "G".
                        string periyot = _grid.Rows[e.RowIndex].Cells["Periyot"].Value?.ToString() ?? "G";
                        if (string.IsNullOrEmpty(sembol)) return;

                        // Grid'deki tüm sembolleri topla
                        var sembolListesi = _grid.Rows.Cast<System.Windows.Forms.DataGridViewRow>()
                            .Select(r => r.Cells["Sembol"].Value?.ToString())
                            .Where(x => !string.IsNullOrEmpty(x))
                            .Distinct()
                            .ToList();

                        string senaryoAdi = "TrendYön Setup";

                        // The group argument is the fixed "IMKBH" and the last argument names the
                        // scenario; Owner ties the detail window to the form hosting this panel.
                        var frm = new DetayForm("IMKBH", sembol, periyot, "Orjinal", $"Veri:{senaryoAdi}")
                        {
                            Owner = this.FindForm()
                        };
                        // Passes the distinct non-empty symbols in grid order, plus the clicked
                        // one as the current item.
                        frm.SetSembolListesi(sembolListesi, sembol);
                        frm.Show();
                    }
                    catch (Exception ex)
                    {
                        // Any failure while building the form is shown to the user instead of
                        // leaving the click event.
                        System.Windows.Forms.MessageBox.Show("Detay açılırken hata: " + ex.Message,
                            "Hata", System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Error);
                    }
                }
            };
        }

        /// <summary>
        /// Can be called again for periodic refresh. Matches are merged into the existing rows and
        /// no row is ever removed, so a symbol that stops matching keeps its last values. An empty
        /// list yields the "not found" text and leaves the grid unchanged.
        /// </summary>
        public void Yukle(VeriYonetimServisi veriServisi, List<string> semboller)
        {
            // İlk yüklemede UI: yükleniyor göster, temizle
            if (!_ilkYuklemeTamamlandi)
            {
                SafeInvoke(() =>
                {
                    _lblAlt.Text = "Veriler yükleniyor...";
                    _grid.Rows.Clear();
                    _ilkYuklemeTamamlandi = true;
                });
            }

            // These keys must match the ones the filter below looks up; a period with no data is
            // simply absent.
            var periyotlar = new[] { "60", "120", "240", "G" };

            Task.Run(() =>
            {
                // Only this task touches the list until it is captured by the UI action at the
                // end.
                var bulunanlar = new List<(string sembol, string periyot, decimal fiyat, float yuzdeGun, string trendYon)>();

                foreach (var sembol in semboller)
                {
                    // Any exception while processing a symbol, including a failed Convert below,
                    // drops that symbol alone and the loop goes on.
                    try
                    {
                        // Tüm periyotlarda fiyat ve trend bilgisi al
                        var donemVerileri = new Dictionary<string, (float trendYuzde, string trendYon, decimal fiyat, float yuzdeGun, int yonKacBar)>();

                        foreach (var periyot in periyotlar)
                        {
                            // A symbol with an apostrophe carries its group in front of it:
                            // "GRP'SYM" gives "GRP". Every other symbol is treated as IMKBH.
                            string grup = sembol.Contains("'") ? sembol.Split('\'')[0] : "IMKBH";
                            List<SistemSonDeger> data = null;

                            // Cache'te varsa direkt kullan
                            if (veriServisi != null && grup == "IMKBH")
                            {
                                // Only IMKBH symbols are looked up in the cache; an exception
                                // there is treated as a cache miss.
                                try { data = veriServisi.Getir(sembol, periyot, "KELEBEKETKİSİ"); }
                                catch { data = null; }
                            }

                            // Cache'te yoksa veya farklı grup ise hesapla
                            if (data == null || data.Count == 0)
                            {
                                // The flags ask for the trendyon and fiyat values that the loop
                                // below reads.
                                data = IndikatorDataServis.HesaplaDegerler(
                                    (dynamic)_sistem, sembol, periyot, _grafikServisi, booltrendyon: true, boolfiyat: true);
                            }

                            if (data != null && data.Count > 0)
                            {
                                // These defaults remain when a value is missing; an empty trendYon
                                // fails every filter.
                                float trendYuzde = 0f;
                                string trendYon = "";
                                decimal fiyat = 0;
                                float yuzdeGun = 0;
                                int yonKacBar = 0;

                                // A later row with the same names overwrites an earlier one.
                                // YuzdeGun uses TryParse, so unparsable text leaves it at 0
                                // instead of throwing.
                                foreach (var item in data)
                                {
                                    if (item.SistemAdi == "trendyon" && item.DegerAdi == "Cizgi")
                                        trendYuzde = Convert.ToSingle(item.Deger);
                                    else if (item.SistemAdi == "trendyon" && item.DegerAdi == "TrendYonNedir")
                                        trendYon = Convert.ToString(item.Deger);
                                    else if (item.SistemAdi == "trendyon" && item.DegerAdi == "YonKacBar")
                                        yonKacBar = Convert.ToInt32(item.Deger);
                                    else if (item.SistemAdi == "fiyat" && item.DegerAdi == "Kapanis")
                                        fiyat = Convert.ToDecimal(item.Deger);
                                    else if (item.SistemAdi == "fiyat" && item.DegerAdi == "YuzdeGun")
                                        float.TryParse(Convert.ToString(item.Deger), out yuzdeGun);
                                }

                                // Stored only when data came back, so ContainsKey in the filter
                                // also guards against empty periods.
                                donemVerileri[periyot] = (trendYuzde, trendYon, fiyat, yuzdeGun, yonKacBar);
                            }
                        }

                        // Filtre koşullarını kontrol et
                        bool unstVar = donemVerileri.ContainsKey("60")
                            && donemVerileri["60"].trendYuzde >= 0f
                            && donemVerileri["60"].trendYuzde <= 100f
                            && donemVerileri["60"].trendYon == "BOĞA";

                        // For 120 bars the trend line must be in 0 to 50, the direction BOĞA, and
                        // the direction exactly 2 bars old; with 3 bars the symbol is rejected.
                        bool emaVar = donemVerileri.ContainsKey("120")
                            && donemVerileri["120"].trendYuzde >= 0f
                            && donemVerileri["120"].trendYuzde <= 50f
                            && donemVerileri["120"].trendYon == "BOĞA"
                            && donemVerileri["120"].yonKacBar == 2;

                        // For 240 the condition flips: the line must be in 70 to 100 with
                        // direction AYI.
                        bool svmVar = donemVerileri.ContainsKey("240")
                            && donemVerileri["240"].trendYuzde >= 70f
                            && donemVerileri["240"].trendYuzde <= 100f
                            && donemVerileri["240"].trendYon == "AYI";

                        // For the daily period the line must be in 0 to 50, the direction BOĞA,
                        // and its age from 2 to 7 bars inclusive.
                        bool atrVar = donemVerileri.ContainsKey("G")
                            && donemVerileri["G"].trendYuzde >= 0f
                            && donemVerileri["G"].trendYuzde <= 50f
                            && donemVerileri["G"].trendYon == "BOĞA"
                            && donemVerileri["G"].yonKacBar >= 2
                            && donemVerileri["G"].yonKacBar <= 7;

                        // All four periods must pass; one missing period is enough to reject the
                        // symbol.
                        if (unstVar && emaVar && svmVar && atrVar)
                        {
                            // Price and day percent come from the daily data, the trend text from
                            // 120, and the period column is always "120". For example, BOĞA with 2
                            // bars shows as "BOĞA (2)".
                            var atrData = donemVerileri["G"];
                            var emaData = donemVerileri["120"];
                            bulunanlar.Add((
                                sembol,
                                "120",
                                atrData.fiyat,
                                atrData.yuzdeGun,
                                emaData.trendYon + " (" + emaData.yonKacBar + ")"
                            ));
                        }
                    }
                    catch (Exception) { }
                }

                // Grid güncelle
                SafeInvoke(() =>
                {
                    // When nothing matches, existing rows stay as they are and only the status
                    // text changes.
                    if (bulunanlar.Count == 0)
                    {
                        _lblAlt.Text = $"Filtreye uygun sembol bulunamadı| Güncellendi: {DateTime.Now:HH:mm:ss}";
                        return;
                    }

                    // Sorting by day percent only orders the rows appended in this pass, because
                    // matched rows are updated in place. The tuple element named departmanAdi
                    // holds the period.
                    foreach (var (sembol, departmanAdi, fiyat, yuzdeGun, trendYon) in
                        bulunanlar.OrderByDescending(x => x.yuzdeGun).ToList())
                    {
                        string fiyatStr = fiyat.ToString("0.00");
                        string yuzdeStr = yuzdeGun.ToString("0.00") + "%";
                        string trendStr = trendYon;

                        bool bulundu = false;
                        foreach (DataGridViewRow mevcut in _grid.Rows)
                        {
                            // A row is the same entry when both its symbol and its period match.
                            if (mevcut.Cells[0].Value?.ToString() != sembol) continue;
                            if (mevcut.Cells[1].Value?.ToString() != departmanAdi) continue;

                            // Güncelle
                            mevcut.Cells[2].Value = fiyatStr;
                            mevcut.Cells[3].Value = yuzdeStr;
                            mevcut.Cells[4].Value = trendStr;

                            var cell = mevcut.Cells["YuzdeGun"];
                            // Positive values are painted lime, negative red, and zero white.
                            if (yuzdeGun > 0) cell.Style.ForeColor = Color.Lime;
                            else if (yuzdeGun < 0) cell.Style.ForeColor = Color.Red;
                            else cell.Style.ForeColor = Color.White;

                            bulundu = true;
                            break;
                        }

                        if (!bulundu)
                        {
                            // Rows.Add returns the index of the new row, which is used to style
                            // its percent cell.
                            int idx = _grid.Rows.Add(sembol, departmanAdi, fiyatStr, yuzdeStr, trendStr);
                            var cell = _grid.Rows[idx].Cells["YuzdeGun"];
                            if (yuzdeGun > 0) cell.Style.ForeColor = Color.Lime;
                            else if (yuzdeGun < 0) cell.Style.ForeColor = Color.Red;
                            else cell.Style.ForeColor = Color.White;
                        }
                    }

                    // The count includes rows kept from earlier loads, not only this pass's
                    // matches.
                    _ilkYuklemeTamamlandi = true;
                    _lblAlt.Text = $"{_grid.Rows.Count} sembol gösteriliyor | Güncellendi: {DateTime.Now:HH:mm:ss}";
                });
            });
        }

        /// <summary>
        /// Should be called before the panel is disposed, so that a task finishing later posts
        /// nothing.
        /// </summary>
        public void NotifyClosing() => _isClosing = true;

        private void SafeInvoke(Action action)
        {
            // BeginInvoke needs a created handle and returns without waiting. If no handle exists
            // yet, the action is dropped; on a first load that leaves _ilkYuklemeTamamlandi false.
            // The catch covers a handle destroyed between the check and the call.
            try { if (!_isClosing && !IsDisposed && IsHandleCreated) BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }
    }
}
