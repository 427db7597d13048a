/*
 * Scans a list of symbols on the daily period "G" and lists in a grid those whose pivot1453 values
 * report an upward break of the intermediate level. Yukle gathers per-symbol values on a
 * background task, from the data service first and otherwise by computing them through
 * IndikatorDataServis. It filters and collects the matching symbols, then posts a single grid
 * update to the UI thread through SafeInvoke. The grid sorts its two distance columns numerically,
 * and clicking a symbol opens a DetayForm that can step through every listed symbol. NotifyClosing
 * stops later background results from being posted to the panel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ideal.Models;
using ideal.Services;
using ideal.Forms;

namespace ideal.Views.Dashboard
{
    public class Pivot1453Panel : Panel
    {
        private readonly DataGridView _grid;
        private readonly Label _lblAlt;
        /// <summary>
        /// Opaque context passed unchanged to IndikatorDataServis.HesaplaDegerler and
        /// GrafikServisi.GrafikVerileriniAl; the panel never inspects it.
        /// </summary>
        private readonly object _sistem;
        /// <summary>
        /// One instance shared by every scan and used from the background task, not the UI thread.
        /// </summary>
        private readonly GrafikServisi _grafikServisi = new GrafikServisi();
        private Label _lblSlogan;
        /// <summary>
        /// Set on the first load so that only the first Yukle clears the grid and shows the loading
        /// text; later refreshes keep the old rows visible until new results arrive.
        /// </summary>
        private bool _ilkYuklemeTamamlandi;
        /// <summary>
        /// Once true, SafeInvoke posts nothing more; set only by NotifyClosing.
        /// </summary>
        private bool _isClosing = false;

        public Pivot1453Panel(object sistem)
        {
            _sistem = sistem;
            Dock = DockStyle.Fill;
            Margin = new Padding(5);
            BackColor = Color.FromArgb(40, 44, 52);
            BorderStyle = BorderStyle.FixedSingle;

            var lblIcon = new Label
            {
                Font = new Font("Segoe MDL2 Assets", 14),
                Text = "\uF272",
                ForeColor = Color.Orange,
                Width = 34,
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(0, 3, 0, 0)
            };
            var lblBaslik = new Label
            {
                Text = "Ara Yatay 1453 Pivot Kırılım",
                AutoSize = false,
                Width = 280,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = Color.White,
                Padding = new Padding(3, 6, 0, 0)
            };
            var header = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 34,
                FlowDirection = FlowDirection.LeftToRight,
                BackColor = Color.FromArgb(45, 48, 55)
            };
            header.Controls.Add(lblIcon);
            header.Controls.Add(lblBaslik);

            _lblSlogan = new Label
            {
                Text = "Pivot1453 Ara Seviyeyi Dün Kıranlar",
                Dock = DockStyle.Top,
                Height = 24,
                Font = new Font("Segoe UI", 9, FontStyle.Italic),
                ForeColor = Color.LightGray,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.FromArgb(40, 44, 52)
            };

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
                    SelectionForeColor = Color.White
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
            // Rows are drawn in the grid's own font; Mono does not fall back to it for a cell
            // style without one.
            _grid.DefaultCellStyle.Font = _grid.Font;

            // Column order matters: the update loop in Yukle reads and writes cells by index 0 to
            // 5, so adding or reordering columns here means changing those indexes too.
            _grid.Columns.Add("Sembol", "Sembol");
            _grid.Columns.Add("Periyot", "Periyot");
            _grid.Columns.Add("SonFiyat", "Son Fiyat");
            _grid.Columns.Add("YuzdeGun", "Gün %");
            _grid.Columns.Add("AraSeviyeAltUzaklik", "Alt Destek Uzaklık%");
            // This column name is spelled with Ü and must match the name tested in the SortCompare
            // handler below.
            _grid.Columns.Add("AraSeviyeÜstUzaklik", "Üst Direnç Uzaklık%");

            // Cells hold formatted text such as "12.34%", which would sort as strings. For the two
            // distance columns the handler strips "%" and compares floats, so ascending order puts
            // "9.50%" before "10.20%", while text order would put "10.20%" first. Every other
            // column keeps the default comparison.
            _grid.SortCompare += (s, e) =>
            {
                if (e.Column.Name == "AraSeviyeAltUzaklik")
                {
                    float v1 = float.Parse(e.CellValue1.ToString().Replace("%", ""));
                    float v2 = float.Parse(e.CellValue2.ToString().Replace("%", ""));
                    e.SortResult = v1.CompareTo(v2);
                    e.Handled = true;
                }

                if (e.Column.Name == "AraSeviyeÜstUzaklik")
                {
                    float v1 = float.Parse(e.CellValue1.ToString().Replace("%", ""));
                    float v2 = float.Parse(e.CellValue2.ToString().Replace("%", ""));
                    e.SortResult = v1.CompareTo(v2);
                    e.Handled = true;
                }
            };

            _lblAlt = new Label
            {
                Text = "Veri bekleniyor...",
                Dock = DockStyle.Bottom,
                Height = 38,
                Font = new Font("Segoe UI", 8f),
                ForeColor = Color.LightGray,
                TextAlign = ContentAlignment.MiddleCenter
            };

            // Docking is laid out from the last added control back to the first: the header docks
            // topmost, the status label at the bottom, the slogan under the header, and the Fill
            // grid takes the remaining space.
            Controls.Add(_grid);
            Controls.Add(_lblSlogan);
            Controls.Add(_lblAlt);
            Controls.Add(header);

            _grid.CellClick += (s, e) =>
            {
                // Header clicks arrive with a row index of -1 and are ignored here. Only clicks on
                // the Sembol column of a data row go on.
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                if (_grid.Columns[e.ColumnIndex].Name == "Sembol")
                {
                    try
                    {
                        string sembol = _grid.Rows[e.RowIndex].Cells["Sembol"].Value?.ToString();
                        // An empty period cell falls back to the daily period "G".
                        string periyot = _grid.Rows[e.RowIndex].Cells["Periyot"].Value?.ToString() ?? "G";
                        if (string.IsNullOrEmpty(sembol)) return;

                        // Every distinct non-empty symbol in the grid, in its current display
                        // order, is handed to the detail form so it can browse onward from the
                        // clicked symbol.
                        var tumSemboller = _grid.Rows.Cast<DataGridViewRow>()
                            .Select(r => r.Cells["Sembol"].Value?.ToString())
                            .Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();

                        string baslik = "Pivot1453 AraSeviye Kıranlar";
                        // The exchange code "IMKBH" is fixed here whatever the symbol looks like.
                        // The form is shown modeless and owned by the form hosting this panel.
                        var detay = new DetayForm("IMKBH", sembol, periyot, "Orjinal", "Veri:" + baslik) { Owner = FindForm() };
                        detay.SetSembolListesi(tumSemboller, sembol);
                        detay.Show();
                    }
                    catch (Exception) { }
                }
            };
        }

        /// <summary>
        /// Returns at once; the scan runs on the thread pool. Each call starts its own scan without
        /// cancelling earlier ones, so the grid shows whichever scan posts its result last.
        /// </summary>
        public void Yukle(VeriYonetimServisi veriServisi, List<string> semboller)
        {
            if (!_ilkYuklemeTamamlandi)
            {
                // The flag is set inside the posted action, so it changes only when the UI thread
                // runs the action, and only if the handle already exists.
                SafeInvoke(() => { _lblAlt.Text = "Veriler yükleniyor..."; _grid.Rows.Clear(); _ilkYuklemeTamamlandi = true; });
            }

            Task.Run(() =>
            {
                var bulunanlar = new List<(string sembol, string periyot, decimal fiyat, float fiyatYuzde, float altUzaklik, float ustUzaklik)>();

                foreach (var sembol in semboller)
                {
                    try
                    {
                        // A symbol holding an apostrophe is read as exchange, quote, code:
                        // "FX'USDTRY" gives "FX". A symbol without one counts as "IMKBH".
                        string borsaKodu = sembol.Contains("'") ? sembol.Split('\'')[0] : "IMKBH";
                        List<SistemSonDeger> siralanmis = null;

                        // Only IMKBH symbols ask the data service. An exception from it becomes
                        // null, so the computed fallback below runs instead.
                        if (veriServisi != null && borsaKodu == "IMKBH")
                        {
                            try { siralanmis = veriServisi.Getir(sembol, "G", "1453panel"); }
                            catch { siralanmis = null; }
                        }

                        if (siralanmis == null || siralanmis.Count == 0)
                        {
                            siralanmis = IndikatorDataServis.HesaplaDegerler(
                                _sistem, sembol, "G", _grafikServisi,
                                0, false, "FX'USDTRY", true, false, false, false, true, false);
                        }

                        // A symbol with no values from either source is skipped.
                        if (siralanmis == null || siralanmis.Count == 0) continue;

                        // Ara seviye üst kırılım kontrol
                        string kirilimDurum = siralanmis.FirstOrDefault(x => x.SistemAdi == "pivot1453" && x.DegerAdi == "AraVeAnaSeviyeOncekiBarKıranlar")?.Deger?.ToString();
                        string altUzaklikStr = siralanmis.FirstOrDefault(x => x.SistemAdi == "pivot1453" && x.DegerAdi == "AraSeviyeAltUzaklik%")?.Deger?.ToString();
                        string ustUzaklikStr = siralanmis.FirstOrDefault(x => x.SistemAdi == "pivot1453" && x.DegerAdi == "AraSeviyeUstUzaklik%")?.Deger?.ToString();
                        string yuzdeGun = siralanmis.FirstOrDefault(x => x.SistemAdi == "fiyat" && x.DegerAdi == "YuzdeGun")?.Deger?.ToString();
                        string yuzdeGunOnceki = siralanmis.FirstOrDefault(x => x.SistemAdi == "fiyat" && x.DegerAdi == "YuzdeGunOnceki")?.Deger?.ToString();

                        // Only symbols whose break text contains "AraSeviye Yukarı Kırdı",
                        // ignoring case, go on; any other text or a missing value skips the
                        // symbol.
                        if (string.IsNullOrEmpty(kirilimDurum) || kirilimDurum.IndexOf("AraSeviye Yukarı Kırdı", StringComparison.OrdinalIgnoreCase) < 0) continue;

                        // A missing or unparsable value leaves 0, so that field shows as 0.00%
                        // instead of the symbol being dropped. Parsing uses the current culture.
                        float.TryParse(altUzaklikStr, out float altPct);
                        float.TryParse(ustUzaklikStr, out float ustPct);
                        float.TryParse(yuzdeGun, out float fiyatPct);
                        float.TryParse(yuzdeGunOnceki, out float onceki);
                        // Symbols whose previous-day change went beyond 3% either way are left
                        // out: -3.5 or 4.1 drops the symbol, 2.9 keeps it, and an unparsable value
                        // counts as 0 and keeps it.
                        if (Math.Abs(onceki) > 3f) continue;

                        // The last close of the daily series becomes the shown price. A missing or
                        // empty series, or a close of zero or below, leaves the symbol out.
                        var veri = _grafikServisi.GrafikVerileriniAl(_sistem, sembol, "G", 1);
                        decimal son = 0;
                        if (veri?.C != null && veri.C.Count > 0) son = Convert.ToDecimal(veri.C.Last());

                        if (son > 0)
                            bulunanlar.Add((sembol, "G", son, fiyatPct, altPct, ustPct));
                    }
                    catch (Exception) { }
                }

                // All grid changes happen in this one posted action, after the whole list has been
                // scanned.
                SafeInvoke(() =>
                {
                    // The grid is emptied first, so the lookup loop below can only match rows
                    // added earlier in this same pass, for example a symbol that appears twice in
                    // the input.
                    _grid.Rows.Clear();
                    if (bulunanlar.Count == 0) { _lblAlt.Text = $"Yukarı kıran sembol bulunamadı. | Güncellendi: {DateTime.Now:HH:mm:ss}"; return; }

                    // Rows go in by descending daily change, so the biggest gainer comes first
                    // until the user sorts by a column.
                    foreach (var ilk in bulunanlar.OrderByDescending(x => x.fiyatYuzde).ToList())
                    {
                        string sembol = ilk.sembol;
                        string periyot = ilk.periyot;
                        string fiyatStr = ilk.fiyat.ToString("0.00");
                        string yuzdeStr = ilk.fiyatYuzde.ToString("0.00") + "%";
                        string altStr = ilk.altUzaklik.ToString("0.00") + "%";
                        string ustStr = ilk.ustUzaklik.ToString("0.00") + "%";

                        bool bulundu = false;
                        foreach (DataGridViewRow row in _grid.Rows)
                        {
                            // Rows are matched on columns 0 and 1, symbol and period. A match has
                            // its values overwritten instead of a second row being added.
                            if (row.Cells[0].Value?.ToString() == sembol && row.Cells[1].Value?.ToString() == periyot)
                            {
                                row.Cells[2].Value = fiyatStr; row.Cells[3].Value = yuzdeStr;
                                row.Cells[4].Value = altStr; row.Cells[5].Value = ustStr;
                                var hucre = row.Cells["YuzdeGun"];
                                // The daily change cell turns lime when positive, red when
                                // negative and white at exactly zero.
                                if (ilk.fiyatYuzde > 0f) hucre.Style.ForeColor = Color.Lime;
                                else if (ilk.fiyatYuzde < 0f) hucre.Style.ForeColor = Color.Red;
                                else hucre.Style.ForeColor = Color.White;
                                bulundu = true; break;
                            }
                        }

                        if (!bulundu)
                        {
                            // Rows.Add returns the new row's index, which is used to colour that
                            // row's daily change cell.
                            int newRowIndex = _grid.Rows.Add(sembol, periyot, fiyatStr, yuzdeStr, altStr, ustStr);
                            var hucre = _grid.Rows[newRowIndex].Cells["YuzdeGun"];
                            if (ilk.fiyatYuzde > 0f) hucre.Style.ForeColor = Color.Lime;
                            else if (ilk.fiyatYuzde < 0f) hucre.Style.ForeColor = Color.Red;
                            else hucre.Style.ForeColor = Color.White;
                        }
                    }

                    // Status shows how many symbols matched and the local time of this update.
                    _lblAlt.Text = $"{bulunanlar.Count} sembol bulundu | Güncellendi: {DateTime.Now:HH:mm:ss}";
                });
            });
        }

        /// <summary>
        /// Call before the panel's form goes away; scans still running then drop their results
        /// instead of posting them.
        /// </summary>
        public void NotifyClosing() { _isClosing = true; }

        private void SafeInvoke(Action action)
        {
            // Posts the action without waiting for it. Nothing is posted while closing, after
            // disposal, or before the handle exists. An InvalidOperationException, such as one
            // raised when the handle is lost between the check and the call, is caught, so the
            // action is dropped without notice.
            try { if (!_isClosing && !IsDisposed && IsHandleCreated) BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }
    }
}
