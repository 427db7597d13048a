/*
 * Shows the user's tracked symbols with last price, daily change and profit/loss against each
 * entry's stored price. Yukle starts VeriYukle, which reads the entries from TakipServisi on a
 * worker task. For each entry it fetches three daily bars from GrafikServisi, as a ratio when the
 * entry's currency calls for one, and posts a grid update through SafeInvoke. A final posted step
 * removes rows whose symbol and period are no longer tracked. Rows are keyed by symbol plus
 * period, clicking a symbol opens DetayForm, and NotifyClosing stops new passes and makes
 * SafeInvoke drop further updates.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using ideal.Models;
using ideal.Services;
using ideal;

namespace ideal.Views.Dashboard
{
    /// <summary>
    /// Takip edilen sembollerin anlık özet listesini gösterir
    /// Format: Sembol | Periyot | Son Fiyat | Gün% | Kar/Zarar%
    /// </summary>
    public class KisiselSayfamPanel : Panel
    {
        private readonly DataGridView _grid;
        private readonly Label _lblAlt;
        private readonly GrafikServisi _grafikServisi = new GrafikServisi();
        /// <summary>
        /// Only ever passed through to GrafikServisi calls.
        /// </summary>
        private readonly object _sistem; // Form1 nesnesi
        private Label _lblSlogan;
        private bool _ilkYuklemeTamamlandi = false;
        /// <summary>
        /// Set by NotifyClosing; VeriYukle checks it before starting a pass, and SafeInvoke before
        /// every post.
        /// </summary>
        private bool _isClosing = false;

        public KisiselSayfamPanel(object sistem)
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
                Text = "\uE870",
                ForeColor = Color.Lime,
                Width = 34,
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(0, 3, 0, 0)
            };

            var lblTitle = new Label
            {
                Text = "Takip Listem",
                AutoSize = false,
                Width = 280,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = Color.White,
                Padding = new Padding(3, 6, 0, 0)
            };

            // Fixed subtitle; loading reports its status in _lblAlt instead.
            _lblSlogan = new Label
            {
                Text = "izlediğim semboller",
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

            // Column names are the keys used by Cells[...] in sorting, clicking, loading and
            // removal, so renaming one means updating every lookup.
            _grid.Columns.Add("Sembol", "Sembol");
            _grid.Columns.Add("Periyot", "Periyot");
            _grid.Columns.Add("SonFiyat", "Son Fiyat");
            _grid.Columns.Add("YuzdeGun", "Gün %");
            _grid.Columns.Add("KarZarar", "Kar/Zarar (%)");

            // Numeric sort for percentage columns
            _grid.SortCompare += (s, e) =>
            {
                // Both percentage columns hold text like "+4.00 %". Removing % leaves "+4.00 ",
                // which float.Parse accepts with its sign and trailing space, so rows compare as
                // numbers. Other columns keep the grid's default comparison.
                if (e.Column.Name == "YuzdeGun")
                {
                    float v1 = float.Parse(e.CellValue1.ToString().Replace("%", ""));
                    float v2 = float.Parse(e.CellValue2.ToString().Replace("%", ""));
                    e.SortResult = v1.CompareTo(v2);
                    e.Handled = true;
                }
                if (e.Column.Name == "KarZarar")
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
            // the grid fills the rest.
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
                    try
                    {
                        var cell = _grid.Rows[e.RowIndex].Cells["Sembol"];
                        string sembol = cell.Value?.ToString();

                        var cellPeriyot = _grid.Rows[e.RowIndex].Cells["Periyot"];
                        // The period cell holds the tracked entry's period, or G when the entry
                        // had none.
                        string tf = cellPeriyot.Value?.ToString() ?? "G";

                        if (string.IsNullOrEmpty(sembol))
                            return;

                        // Tüm semboller (Şu an takip edilenler gridden okunuyor)
                        var tumSemboller = _grid.Rows
                                .Cast<DataGridViewRow>()
                                .Select(r => r.Cells["Sembol"].Value?.ToString())
                                .Where(x => !string.IsNullOrEmpty(x))
                                .Distinct()
                                .ToList();

                        string baslik = "Kişisel Listem";

                        // Borsa tipi, seçilen sembole göre anlaşılamıyorsa varsayılan olarak "IMKBH" atıyoruz
                        string borsaTipi = "IMKBH";

                        // Exchange type is fixed to IMKBH and currency to Orjinal for the detail
                        // view, whatever currency the tracked entry uses.
                        var detay = new ideal.Forms.DetayForm(borsaTipi, sembol, tf, "Orjinal", "Veri:" + baslik)
                        {
                            Owner = this.FindForm()
                        };
                        // The list follows the grid's current row order, so the detail form steps
                        // through symbols as they are shown.
                        detay.SetSembolListesi(tumSemboller, sembol);
                        detay.Show();
                    }
                    catch (Exception) { }
                }
            };
        }


        /// <summary>
        /// The rows come from the tracked entries in TakipServisi, which VeriYukle reads on its
        /// worker task.
        /// </summary>
        public void Yukle(List<string> semboller)
        {
            VeriYukle(semboller);
        }

        private void VeriYukle(List<string> semboller)
        {
            // Once the panel is closing, no new background pass starts.
            if (_isClosing) return;
            Task.Run(() =>
            {
                try
                {
                    // Snapshot of the tracked entries. The same list is used to build rows and
                    // later to decide which rows to remove, so both steps see one consistent set.
                    var takipler = TakipServisi.TakipEdilenler.ToList();
                    // With nothing tracked the grid is emptied outright and no prices are fetched.
                    if (takipler.Count == 0)
                    {
                        SafeInvoke(() =>
                        {
                            _grid.Rows.Clear();
                            _lblAlt.Text = "Takip edilen sembol yok.";
                        });
                        return;
                    }

                    SafeInvoke(() =>
                    {
                        _lblAlt.Text = "İzlediğim semboller güncelleniyor...";
                    });

                    foreach (var t in takipler)
                    {
                        try
                        {
                            string sembol = t.Sembol;
                            // Defaults are period G, currency Orjinal (no ratio) and direction
                            // LONG. Direction is upper-cased, so "short" counts as SHORT.
                            string periyot = t.Periyot ?? "G";
                            string paraBirimi = t.ParaBirimi ?? "Orjinal";
                            string takipYonu = t.Yonu?.ToUpperInvariant() ?? "LONG";

                            decimal takipFiyat = t.SonFiyat; // TakipKaydi'ndaki sabit fiyat
                            decimal sonFiyat = 0m;

                            // Orjinal and any unknown currency map to no ratio; see
                            // GetOranBilgisi.
                            var (oranAktif, oranSembol) = GetOranBilgisi(paraBirimi);
                            GrafikVerileri grafik;

                            // Three cached daily bars, enough for the last close and the one
                            // before it. The data is daily whatever the entry's period is.
                            if (oranAktif)
                            {
                                grafik = _grafikServisi.GrafikVerileriniAl(_sistem, sembol, oranSembol, "G", 3, useCache: true);
                            }
                            else
                            {
                                grafik = _grafikServisi.GrafikVerileriniAl(_sistem, sembol, "G", 3, false, useCache: true);
                            }

                            if (grafik?.C != null && grafik.C.Count > 0)
                                sonFiyat = Convert.ToDecimal(grafik.C.Last());

                            // Example: entry 10.00 and last 11.00 give +10%; for SHORT the sign
                            // flips to -10%. If either price is 0 or less, the value stays 0.
                            decimal karZararYuzde = 0m;
                            if (takipFiyat > 0m && sonFiyat > 0m)
                            {
                                karZararYuzde = ((sonFiyat - takipFiyat) / takipFiyat) * 100m;
                                if (takipYonu == "SHORT")
                                    karZararYuzde = -karZararYuzde;
                            }

                            // Needs at least two closes: a last close of 52 against a previous 50
                            // gives +4%. With fewer bars the value stays 0.
                            decimal yuzdeGun = 0m;
                            if (grafik?.C?.Count > 1)
                            {
                                float sonKapanis = grafik.C.Last();
                                float oncekiKapanis = grafik.C[grafik.C.Count - 2];
                                yuzdeGun = (Convert.ToDecimal(sonKapanis) - Convert.ToDecimal(oncekiKapanis)) / Convert.ToDecimal(oncekiKapanis) * 100m;
                            }

                            // Each entry posts its own update, so rows appear one at a time as
                            // prices arrive.
                            SafeInvoke(() =>
                            {
                                // A row is identified by symbol and period together, so one symbol
                                // tracked on two periods gets two rows.
                                var mevcutRow = _grid.Rows
                                    .Cast<DataGridViewRow>()
                                    .FirstOrDefault(r => r.Cells["Sembol"].Value?.ToString() == sembol && r.Cells["Periyot"].Value?.ToString() == periyot);

                                if (mevcutRow == null)
                                {
                                    // The custom format puts an explicit sign on non-zero values:
                                    // 4 gives "+4.00 %", -1.5 gives "-1.50 %", and 0 gives "0.00
                                    // %". SortCompare strips the % to parse these back.
                                    int newRowIdx = _grid.Rows.Add(sembol, periyot, sonFiyat.ToString("0.00"), yuzdeGun.ToString("+0.00;-0.00;0.00") + " %", karZararYuzde.ToString("+0.00;-0.00;0.00") + " %");
                                    var cKarZarar = _grid.Rows[newRowIdx].Cells["KarZarar"];
                                    // The tooltip shows the stored entry price that the
                                    // profit/loss was computed from.
                                    cKarZarar.ToolTipText = string.Format("Takip Fiyatı: {0:0.00}", takipFiyat);
                                    var cyuzde = _grid.Rows[newRowIdx].Cells["YuzdeGun"];

                                    // Zero shows LightGray rather than a gain or loss color.
                                    cKarZarar.Style.ForeColor = karZararYuzde > 0m ? Color.LimeGreen :
                                                                karZararYuzde < 0m ? Color.Red : Color.LightGray;

                                    cyuzde.Style.ForeColor = yuzdeGun > 0m ? Color.LimeGreen :
                                                             yuzdeGun < 0m ? Color.Red : Color.LightGray;
                                }
                                else
                                {
                                    // Existing rows keep their position; only their values,
                                    // tooltip and colors are refreshed.
                                    mevcutRow.Cells["SonFiyat"].Value = sonFiyat.ToString("0.00");
                                    mevcutRow.Cells["YuzdeGun"].Value = yuzdeGun.ToString("+0.00;-0.00;0.00") + " %";
                                    mevcutRow.Cells["KarZarar"].Value = karZararYuzde.ToString("+0.00;-0.00;0.00") + " %";

                                    var cKarZarar = mevcutRow.Cells["KarZarar"];
                                    cKarZarar.ToolTipText = string.Format("Takip Fiyatı: {0:0.00}", takipFiyat);
                                    var cyuzde = mevcutRow.Cells["YuzdeGun"];

                                    cKarZarar.Style.ForeColor = karZararYuzde > 0m ? Color.LimeGreen :
                                                                karZararYuzde < 0m ? Color.Red : Color.LightGray;

                                    cyuzde.Style.ForeColor = yuzdeGun > 0m ? Color.LimeGreen :
                                                             yuzdeGun < 0m ? Color.Red : Color.LightGray;
                                }
                            });
                        }
                        catch { }
                    }

                    // Takipten düşen satırları gridden kaldır
                    SafeInvoke(() =>
                    {
                        // Walks backward so RemoveAt does not shift rows not yet checked. This
                        // post is queued after every row update of the pass, so it sees all of
                        // them. Null periods count as G, as they did when rows were added.
                        for (int i = _grid.Rows.Count - 1; i >= 0; i--)
                        {
                            var sembol = _grid.Rows[i].Cells["Sembol"].Value?.ToString();
                            var periyot = _grid.Rows[i].Cells["Periyot"].Value?.ToString();
                            if (!takipler.Any(t => t.Sembol == sembol && (t.Periyot ?? "G") == periyot))
                                _grid.Rows.RemoveAt(i);
                        }
                        // The count is the number of tracked entries in the snapshot, not the
                        // number of rows in the grid.
                        _lblAlt.Text = $"Toplam {takipler.Count} takip listesi güncellendi. ({DateTime.Now:HH:mm:ss})";
                    });
                }
                catch (Exception ex)
                {
                    // An error outside the per-entry loop, such as one while reading the tracked
                    // list, ends the pass and shows its message in the footer.
                    SafeInvoke(() => _lblAlt.Text = "Veri yükleme hatası: " + ex.Message);
                }
            });
        }
        /// <summary>
        /// Maps an entry's currency, ignoring case, to the ratio symbol passed to GrafikServisi.
        /// Null, Orjinal and any other value return false with an empty symbol.
        /// </summary>
        private (bool oranAktif, string oranSembol) GetOranBilgisi(string paraBirimi)
        {
            switch (paraBirimi?.ToUpperInvariant())
            {
                case "USD": return (true, "FX'USDTRY");
                case "EUR": return (true, "FX'EURTRY");
                case "ALTIN": return (true, "KIYM'GLD");
                case "GÜMÜŞ": return (true, "KIYM'SLV");
                case "ENDEKS": return (true, "IMKBH'XU100");
                default: return (false, "");
            }
        }
        /// <summary>
        /// After this call, VeriYukle starts nothing and SafeInvoke drops every further post; a
        /// pass already running still finishes its fetches.
        /// </summary>
        public void NotifyClosing()
        {
            _isClosing = true;
        }

        /// <summary>
        /// Posts to the UI thread with BeginInvoke and returns without waiting; posts from one pass
        /// run in the order they were made. Skipped when the panel is closing, disposed or has no
        /// window handle yet.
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
