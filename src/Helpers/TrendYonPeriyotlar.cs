/*
 * Shows a window that lists the trend direction of one symbol for each of twelve fixed period
 * codes. Each row has a colored bar sized by the trend line value and a label with the direction
 * and its bar count. Data for each period comes from the data service first; when that yields
 * nothing, it is computed through the indicator data service with the cached system object. The
 * user can switch symbols by typing a name, which is joined with the form's market, or step
 * through a list given to SetSembolListesi using buttons or the left/right arrow keys. Every
 * switch, and the refresh button, clears and redraws all rows.
 */
using ideal.Models;
using ideal.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ideal.Helpers
{
    public class TrendYonPeriyotlar : Form
    {
        private readonly VeriYonetimServisi _veriServisi;
        private readonly GrafikServisi _grafikServisi;
        /// <summary>
        /// System object from SistemCache, passed to HesaplaDegerler when stored data for a period
        /// is missing.
        /// </summary>
        private readonly dynamic _sistem;

        private string _sembol;

        private readonly FlowLayoutPanel _panelAna;
        /// <summary>
        /// Rows appear in this order; any period whose load fails or lacks values is skipped.
        /// </summary>
        private readonly string[] _periyotlar = { "1", "2", "4", "8", "15", "30", "60", "120", "240", "G", "H", "A" };

        private int _aktifKacBar = 0;
        /// <summary>
        /// Position in _sembolListesi used by Degistir, which keeps it within the list bounds.
        /// </summary>
        private int _aktifIndex = 0;

        /// <summary>
        /// Set only from Tag on Load and shown in the title; it plays no part in drawing.
        /// </summary>
        private string _aktifYon = "";
        private List<string> _sembolListesi = new List<string>();

        private TextBox _txtSembol;
        private Button _btnGit;
        /// <summary>
        /// Market prefix that SembolGit joins with a typed symbol as market'SYMBOL.
        /// </summary>
        private readonly string _market;

        public TrendYonPeriyotlar(VeriYonetimServisi veriServisi, GrafikServisi grafikServisi, string market, string sembol)
        {
            _veriServisi = veriServisi;
            _grafikServisi = grafikServisi;
            _sistem = SistemCache.GetOrCreate();
            _sembol = sembol;
            _market = market;

            Text = "Trend Yön Detayı - " + _sembol;
            Size = new System.Drawing.Size(480, 500);
            BackColor = System.Drawing.Color.FromArgb(35, 38, 45);

            FlowLayoutPanel navPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 35, FlowDirection = FlowDirection.LeftToRight, BackColor = System.Drawing.Color.FromArgb(40, 42, 48), Padding = new Padding(10, 5, 10, 5) };
            Button btnPrev = new Button { Text = "← Önceki", Width = 90, Height = 25, FlatStyle = FlatStyle.Flat, ForeColor = System.Drawing.Color.White };
            btnPrev.FlatAppearance.BorderSize = 0;
            Button btnNext = new Button { Text = "Sonraki →", Width = 90, Height = 25, FlatStyle = FlatStyle.Flat, ForeColor = System.Drawing.Color.White };
            btnNext.FlatAppearance.BorderSize = 0;
            Button btnRefresh = new Button { Text = "⟳ Güncelle", Width = 100, Height = 25, FlatStyle = FlatStyle.Flat, ForeColor = System.Drawing.Color.White };
            btnRefresh.FlatAppearance.BorderSize = 0;

            _txtSembol = new TextBox { Width = 70, Height = 25, ForeColor = System.Drawing.Color.White, BackColor = System.Drawing.Color.FromArgb(30, 32, 38), BorderStyle = BorderStyle.FixedSingle, Text = "" };
            _btnGit = new Button { Text = "Getir", Width = 50, Height = 25, FlatStyle = FlatStyle.Flat, ForeColor = System.Drawing.Color.White };
            _btnGit.FlatAppearance.BorderSize = 0;
            _btnGit.Click += (s, e) => SembolGit();
            // Enter runs the same lookup as the Getir button; SuppressKeyPress stops the Enter
            // keystroke from being processed further by the text box.
            _txtSembol.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; SembolGit(); } };

            _txtSembol.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            _txtSembol.AutoCompleteSource = AutoCompleteSource.CustomSource;
            // Starts empty; SetSembolListesi fills it with bare symbol names.
            _txtSembol.AutoCompleteCustomSource = new AutoCompleteStringCollection();

            navPanel.Controls.Add(_txtSembol);
            navPanel.Controls.Add(_btnGit);

            btnPrev.Click += (s, e) => Degistir(-1);
            btnNext.Click += (s, e) => Degistir(+1);
            btnRefresh.Click += (s, e) => YukleVeCiz();

            navPanel.Controls.Add(btnPrev);
            navPanel.Controls.Add(btnNext);
            navPanel.Controls.Add(btnRefresh);

            _panelAna = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(10) };
            Controls.Add(_panelAna);
            // With docking, the control added later is laid out first, so navPanel takes the top
            // strip and _panelAna fills the space below it.
            Controls.Add(navPanel);

            Load += (s, e) =>
            {
                // Tag must be set before the form loads; for example, Tuple("BOĞA", 5) adds " |
                // BOĞA (5 bar)" to the title.
                if (Tag is Tuple<string, int> data)
                {
                    _aktifYon = data.Item1;
                    _aktifKacBar = data.Item2;
                    this.Text += $" | {_aktifYon} ({_aktifKacBar} bar)";
                }

                YukleVeCiz();
            };

            // KeyPreview lets the form see the arrow keys before the focused control does.
            KeyPreview = true;
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Left) Degistir(-1);
                else if (e.KeyCode == Keys.Right) Degistir(+1);
            };
        }

        private void SembolGit()
        {
            // Sadece sembol adı yazılmış (örn: THYAO). Seçili market ile birleştir.
            string raw = (_txtSembol.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(raw)) return;

            // Büyük/küçük harf sorun değil
            raw = raw.ToUpperInvariant();

            // With market "M", typing "thyao" gives "M'THYAO".
            string normalized = _market + "'" + raw;

            // If the combined name is in the list, prev/next continue from its position; otherwise
            // _aktifIndex is kept and the typed symbol is still loaded.
            int idx = _sembolListesi?.IndexOf(normalized) ?? -1;
            if (idx >= 0)
                _aktifIndex = idx;

            _sembol = normalized;
            Text = "Trend Yön Detayı - " + _sembol;
            YukleVeCiz();
        }

        /// <summary>
        /// Must be called for the prev/next buttons to do anything. A null list becomes empty and a
        /// negative index becomes 0, but an index past the end is only clamped on the next
        /// Degistir.
        /// </summary>
        public void SetSembolListesi(List<string> semboller, int aktifIndex)
        {
            _sembolListesi = semboller ?? new List<string>();
            _aktifIndex = Math.Max(0, aktifIndex);

            if (_txtSembol != null)
            {
                var ioStrings = new AutoCompleteStringCollection();
                foreach (var s in _sembolListesi)
                {
                    if (string.IsNullOrWhiteSpace(s)) continue;
                    // Aynı sembol farklı market için birden fazla kez gelebilir → sadece sembol adını ekle.
                    int ix = s.IndexOf('\'');
                    // Keeps the text after the first apostrophe, so "M'THYAO" becomes "THYAO";
                    // entries with no apostrophe, or ending in one, are kept whole.
                    string sadece = ix >= 0 && ix < s.Length - 1 ? s.Substring(ix + 1) : s;
                    if (string.IsNullOrWhiteSpace(sadece)) continue;
                    ioStrings.Add(sadece);
                }

                _txtSembol.AutoCompleteCustomSource = ioStrings;
            }
        }

        /// <summary>
        /// Steps are clamped, not wrapped: Next on the last symbol reloads that same symbol.
        /// </summary>
        private void Degistir(int delta)
        {
            if (_sembolListesi == null || _sembolListesi.Count == 0) return;

            _aktifIndex += delta;
            if (_aktifIndex < 0) _aktifIndex = 0;
            if (_aktifIndex >= _sembolListesi.Count) _aktifIndex = _sembolListesi.Count - 1;

            _sembol = _sembolListesi[_aktifIndex];
            Text = "Trend Yön Detayı - " + _sembol;
            YukleVeCiz();
        }

        private void YukleVeCiz()
        {
            // Old rows are disposed together with their label fonts before new ones are drawn.
            var eskiSatirlar = _panelAna.Controls.Cast<Control>().ToList();
            // Clear only detaches the rows without disposing them, hence the explicit Dispose
            // below.
            _panelAna.Controls.Clear();
            foreach (var satir in eskiSatirlar)
            {
                // Fonts are collected before Dispose from each row's grandchildren (row, then
                // right panel, then label), which matches the layout built in CizBarSatiri.
                var fontlar = satir.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<Label>().Select(l => l.Font).ToList();
                satir.Dispose();
                foreach (var f in fontlar) f.Dispose();
            }

            // Each period is fetched one after another inside this call, on the thread that raised
            // the click, key or load event.
            foreach (var p in _periyotlar)
            {
                List<SistemSonDeger> data = null;
                try
                {
                    data = _veriServisi.Getir(_sembol, p, "TrendDetayForm");
                    if (data == null || data.Count == 0)
                        data = IndikatorDataServis.HesaplaDegerler(_sistem, _sembol, p, _grafikServisi, booltrendyon: true, boolfiyat: true);
                }
                catch { continue; }

                // Only trendyon values are used. A row is drawn only when both Cizgi and
                // TrendYonNedir exist; YonKacBar is optional.
                var cizgi = data.FirstOrDefault(x => x.SistemAdi == "trendyon" && x.DegerAdi == "Cizgi");
                var yon = data.FirstOrDefault(x => x.SistemAdi == "trendyon" && x.DegerAdi == "TrendYonNedir");
                var kacBar = data.FirstOrDefault(x => x.SistemAdi == "trendyon" && x.DegerAdi == "YonKacBar");

                if (cizgi != null && yon != null)
                {
                    // Unparseable text leaves TryParse at 0, so an empty Cizgi draws as value 0,
                    // and a missing YonKacBar gives 0 bars.
                    float.TryParse(Convert.ToString(cizgi.Deger), out float value);
                    // Upper-casing lets lower-case values match the exact strings tested in
                    // CizBarSatiri; missing text becomes BELİRSİZ, which gets the gray default.
                    string yonStr = (yon.Deger?.ToString() ?? "BELİRSİZ").ToUpperInvariant();
                    int.TryParse(kacBar?.Deger.ToString() ?? "0", out int bars);

                    _panelAna.Controls.Add(CizBarSatiri(p, value, yonStr, bars));
                }
            }
        }

        /// <summary>
        /// Builds one 420×22 row with a 250-pixel bar panel docked left and a label filling the
        /// rest; any direction other than the six listed stays gray.
        /// </summary>
        private Control CizBarSatiri(string periyot, float value, string yon, int kacBar)
        {
            System.Drawing.Color renk = System.Drawing.Color.Gray;
            if (yon == "BOĞA") renk = System.Drawing.Color.LimeGreen;
            else if (yon == "AYI") renk = System.Drawing.Color.Red;
            else if (yon == "BOĞA KARARSIZ") renk = System.Drawing.Color.IndianRed;
            else if (yon == "AYI KARARSIZ") renk = System.Drawing.Color.SeaGreen;
            else if (yon == "BOĞA AŞIRI ALIŞ") renk = System.Drawing.Color.Orange;
            else if (yon == "AYI AŞIRI SATIŞ") renk = System.Drawing.Color.Blue;

            Panel row = new Panel { Width = 420, Height = 22, Margin = new Padding(2), BackColor = System.Drawing.Color.FromArgb(50, 52, 58) };

            Panel pnlBar = new Panel { Dock = DockStyle.Left, Width = 250, BackColor = System.Drawing.Color.FromArgb(45, 47, 53) };
            // The value is clamped to 1..100 and scaled by 3, so 42.5 gives 127 pixels. Anything
            // above about 83 fills the whole 250-pixel panel because drawing is clipped to it. AYI
            // AŞIRI SATIŞ always draws at full width.
            float v = yon == "AYI AŞIRI SATIŞ" ? 100f : Math.Max(1, Math.Min(100, value));
            int barWidth = (int)(v * 3f);
            pnlBar.Paint += (s, e) =>
            {
                int width = pnlBar.Width;
                int height = pnlBar.Height;
                int filled = barWidth;

                using (var b = new System.Drawing.SolidBrush(renk))
                {
                    e.Graphics.FillRectangle(b, 0, 2, filled, height - 4);
                }

                // The text shows the unclamped value, so 150 prints %150.00.
                string valueText = "%" + value.ToString("0.00");
                // A new font is created and disposed on every paint of the bar.
                using (var font = new System.Drawing.Font("Segoe UI", 8.5f, System.Drawing.FontStyle.Bold))
                {
                    var textSize = e.Graphics.MeasureString(valueText, font);
                    float x = (width - textSize.Width) / 2;
                    float y = (height - textSize.Height) / 2;
                    e.Graphics.DrawString(valueText, font, System.Drawing.Brushes.White, x, y);
                }
            };

            Panel right = new Panel { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.FromArgb(50, 52, 58) };
            // The period is padded to three characters, so "G" with BOĞA and 5 bars reads "  G →
            // BOĞA (5 bar)".
            Label label = new Label
            {
                Text = $"{periyot.PadLeft(3)} → {yon} ({kacBar} bar)",
                ForeColor = System.Drawing.Color.White,
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Regular)
            };
            right.Controls.Add(label);

            // right is added before pnlBar so that pnlBar is docked left first and right fills
            // what remains.
            row.Controls.Add(right);
            row.Controls.Add(pnlBar);
            return row;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Disposing the row panel also disposes the row controls it holds; a garbage
            // collection is then forced after the base close handling.
            _panelAna?.Dispose();
            base.OnFormClosed(e);
            GC.Collect();
        }
    }
}
