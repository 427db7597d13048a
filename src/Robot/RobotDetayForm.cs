/*
 * Shows one trading bot's record in a window with three parts: a left column of collapsible
 * summaries (overall, chosen month, today), an equity curve panel and a table that pairs each buy
 * ("AL") record with a later sell ("SAT") record. The constructor swaps in the live instance from
 * RobotWorker.CanliBotlar when one is registered under the same name, builds the controls, then
 * loads the data. YukleVeri fills the table and the month list on the UI thread and computes the
 * equity series on a thread-pool task. That task stores the series and the realized equity under
 * _grafikLock, then marshals a repaint and a summary refresh back to the UI thread. Clicking a
 * symbol cell opens a DetayForm that receives every symbol in the table as its list.
 */
using ideal;
using ideal.Forms;   // DetayForm burada
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ideal.Robot
{
    /// <summary>
    /// Reads only _bot and its records; nothing here writes back to the bot.
    /// </summary>
    public class RobotDetayForm : Form
    {
        /// <summary>
        /// Either the live instance found by name or the argument. Every summary, the chart and the
        /// table read Islemler from this object.
        /// </summary>
        private readonly TradeBot _bot;
        private DataGridView grid;
        /// <summary>
        /// Guards _grafikCache, _grafikHazir and _realizedNetEquity, which the background task
        /// writes and the paint handler and UpdateSolOzet read on the UI thread.
        /// </summary>
        private readonly object _grafikLock = new object();
        /// <summary>
        /// Equity points as (time, cumulative value). HazirlaGrafikCache replaces the whole list
        /// and never edits it in place, and the paint handler works on a copy taken under the lock.
        /// </summary>
        private List<(DateTime Tarih, decimal Deger)> _grafikCache = new List<(DateTime, decimal)>();

        private readonly Color _bgForm = Color.FromArgb(20, 20, 20);
        private readonly Color _bgPanel = Color.FromArgb(28, 30, 35);
        private readonly Color _bgHeader = Color.FromArgb(35, 38, 45);
        private Panel pnlGrafik;
        private Panel pnlSol;
        private FlowLayoutPanel flwOzet;
        private OzetSection secGenel, secAylik, secGunluk;
        private ComboBox cmbAy;
        /// <summary>
        /// Month picked in cmbAy. Null means the current calendar month, which UpdateSolOzet
        /// substitutes with DateTime.Now.
        /// </summary>
        private (int Year, int Month)? _seciliAy;
        /// <summary>
        /// Stays false until HazirlaGrafikCache finishes, and the chart shows a placeholder text
        /// until then.
        /// </summary>
        private bool _grafikHazir = false;
        /// <summary>
        /// Starting capital plus the sum of NetKarZarar over all SAT records. It stays 0 until the
        /// task sets it, and UpdateSolOzet treats 0 as "not known yet".
        /// </summary>
        private decimal _realizedNetEquity = 0m;
        private readonly object _sistem;
        public RobotDetayForm(TradeBot bot)
        {
            BotManager.Flush();

            // 🔥 CANLI NESNEYİ BUL
            if (RobotWorker.CanliBotlar.TryGetValue(bot.Ad, out var canliBot))
            {
                // When the name is registered in CanliBotlar, that object replaces the argument,
                // so the form reads that object's records. The argument is used only when there is
                // no entry.
                _bot = canliBot;
            }
            else
            {
                _bot = bot;
            }
            _sistem = SistemCache.GetOrCreate();
            Text = "Bot Detayı - " + _bot.Ad;
            Size = new Size(1100, 800);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(20, 20, 20);

            // BuildUi must run first because YukleVeri writes into grid, cmbAy, pnlGrafik and the
            // three sections that BuildUi creates.
            BuildUi();
            YukleVeri();
        }

        // UI

        void BuildUi()
        {
            // Two columns: a fixed 240 px column for the summaries and a column that takes all
            // remaining width for the chart and the table.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 1,
                ColumnCount = 2,
                BackColor = _bgForm
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240)); // sol özet
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));  // sağ taraf
            Controls.Add(root);

            //SOL ÖZET PANELİ 
            BuildSolOzetPanel();
            // BuildSolOzetPanel has to run before this line, because pnlSol is null until it does.
            root.Controls.Add(pnlSol, 0, 0);

            //  SAĞ TARAF: GRAFİK + TABLO
            var sagTaraf = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
            };
            // The chart gets 45% and the table 55% of the right-hand height. Both resize with the
            // window.
            sagTaraf.RowStyles.Add(new RowStyle(SizeType.Percent, 45f)); // grafik
            sagTaraf.RowStyles.Add(new RowStyle(SizeType.Percent, 55f)); // tablo
            root.Controls.Add(sagTaraf, 1, 0);

            pnlGrafik = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(28, 30, 35) 
            };

            // Paint only draws from the cached series. Resizing triggers a repaint because every
            // coordinate is computed from the panel's current client size.
            pnlGrafik.Paint += PnlGrafik_Paint;
            pnlGrafik.Resize += (s, e) => pnlGrafik.Invalidate();
            sagTaraf.Controls.Add(pnlGrafik, 0, 0);

            // TABLO
            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ReadOnly = true,
                BackgroundColor = Color.Black,
                GridColor = Color.FromArgb(45, 45, 45),
                BorderStyle = BorderStyle.None,
                EnableHeadersVisualStyles = false,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false
            };
           
            // GuncelleIslemTablosu adds cell values by position in exactly this column order. The
            // names are looked up by Grid_SortCompare and Grid_CellClick ("Sembol").
            grid.Columns.Add("TarihAlis", "Tarih (Alış)");
            grid.Columns.Add("Sembol", "Sembol");
            grid.Columns.Add("AlisFiyat", "Alış Fiyatı");
            grid.Columns.Add("SatisFiyat", "Satış Fiyatı");
            grid.Columns.Add("TarihSatis", "Tarih (Satış)");
            grid.Columns.Add("Miktar", "Miktar");
            grid.Columns.Add("BrutKZ", "Brüt K/Z");
            grid.Columns.Add("Komisyon", "Komisyon");
            grid.Columns.Add("NetKZ", "Net K/Z");
            grid.Columns.Add("NetKZYuzde", "Net K/Z %");
            grid.Columns.Add("Mod", "Mod");

            // Stil
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(20, 20, 20);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(35, 35, 35);
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Color.White;

            grid.DefaultCellStyle.BackColor = Color.FromArgb(15, 15, 15);
            grid.DefaultCellStyle.ForeColor = Color.White;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(60, 60, 60);
            grid.DefaultCellStyle.SelectionForeColor = Color.White;

            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(25, 25, 25);

            // Cells hold formatted strings such as "1.234,5678" or "-". Without this handler they
            // would sort as text, so numeric and date columns are compared as parsed values
            // instead.
            grid.SortCompare += Grid_SortCompare;
            grid.CellClick += Grid_CellClick;

            sagTaraf.Controls.Add(grid, 0, 1);
            // Opens all three sections at start. Each call also recomputes the section height from
            // its body.
            secGenel.SetExpanded(true);
            secAylik.SetExpanded(true);
            secGunluk.SetExpanded(true);

        }
        private void BuildSolOzetPanel()
        {
            // Panel with 10 px padding that holds a top-down, non-wrapping FlowLayoutPanel, which
            // scrolls when the sections grow taller than the window.
            pnlSol = new Panel { Dock = DockStyle.Fill, BackColor = _bgPanel, Padding = new Padding(10) };
            flwOzet = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = _bgPanel };
            pnlSol.Controls.Add(flwOzet);

            // Header + sections
            secGenel = new OzetSection("Genel Özet");
            secAylik = new OzetSection("Aylık Özet");
            secGunluk = new OzetSection("Günlük Özet");



            // ComboBox
            cmbAy = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Height = 26,
                Left = 0,
                Top = 0,
                Width = 190,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Dock = DockStyle.None
            };
            // The "Bu Ay" entry has null Year and Month, so choosing it clears _seciliAy. Any
            // change then rebuilds all three summaries, and PopulateAyCombo's SelectedIndex = 0
            // also fires this handler.
            cmbAy.SelectedIndexChanged += (s, e) =>
            {
                if (cmbAy.SelectedItem is MonthItem mi && mi.Year.HasValue && mi.Month.HasValue)
                    _seciliAy = (mi.Year.Value, mi.Month.Value);
                else
                    _seciliAy = null;
                UpdateSolOzet();
            };
            // The combo sits in the month section's BodyTop strip, above the summary text, so
            // collapsing that section hides it too.
            secAylik.BodyTop.Controls.Add(cmbAy);

            // Click events
            secGenel.HeaderClicked += () => secGenel.Toggle();
            secAylik.HeaderClicked += () => secAylik.Toggle();
            secGunluk.HeaderClicked += () => secGunluk.Toggle();


            flwOzet.Controls.Add(secGenel);
            flwOzet.Controls.Add(secAylik);
            flwOzet.Controls.Add(secGunluk);

            //  HELP TOUR 

            _btnHelpTour = new System.Windows.Forms.Button
            {
                Text = "? Kullanım Turu",
                Height = 34,
                Width = 210, // sol panel genişliğine yakın güncellenecek
                ForeColor = System.Drawing.Color.White,
                BackColor = System.Drawing.Color.FromArgb(0, 188, 212),
                FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                Margin = new System.Windows.Forms.Padding(0, 0, 0, 0)
            };
            _btnHelpTour.FlatAppearance.BorderSize = 0;
            _btnHelpTour.Click += (s, e) => StartRobotTour();

            // küçük boşluk
            flwOzet.Controls.Add(new Panel { Height = 6, Width = 10, BackColor = _bgPanel });
            // Added after a 6 px spacer panel, below the three sections.
            flwOzet.Controls.Add(_btnHelpTour);

            // ✅ Genişlikleri her zaman FlowLayoutPanel client alanına eşitle
            flwOzet.SizeChanged += (s, e) =>
            {
                // All sections and the button share one width: client width minus 5, never below
                // 200. A 235 px client gives 230, and a 150 px client still gives 200.
                int w = flwOzet.ClientSize.Width - 5;
                if (w < 200) w = 200;

                secGenel.Width = w;
                secAylik.Width = w;
                secGunluk.Width = w;
                if (_btnHelpTour != null) _btnHelpTour.Width = w;
            };
        }
        /// <summary>
        /// Combo entry. ComboBox displays ToString, so Text is what the user sees, while Year and
        /// Month carry the filter (both null for "Bu Ay").
        /// </summary>
        private sealed class MonthItem
        {
            public int? Year { get; }
            public int? Month { get; }
            public string Text { get; }

            public MonthItem(int? year, int? month, string text)
            {
                Year = year;
                Month = month;
                Text = text;
            }

            public override string ToString() => Text;
        }

        // -------------------- RobotDetayForm içine küçük helper --------------------
        private sealed class OzetSection : Panel
        {
            /// <summary>
            /// Collapsible block: a 34 px clickable header (title plus chevron) over a body that
            /// stacks BodyTop and an auto-sized text label. AutoSize is off, so RecalcHeight sets
            /// the section's own Height by hand.
            /// </summary>
            private readonly Panel _header;
            private readonly Label _lblTitle;
            private readonly Label _lblChevron;
            private readonly Panel _body;
            private readonly Label _lblBody;

            /// <summary>
            /// Raised by a click on the header panel, the title or the chevron. The section does
            /// not toggle itself; the owner subscribes and calls Toggle.
            /// </summary>
            public event Action HeaderClicked;

            public Panel BodyTop { get; }
            public bool IsExpanded { get; private set; }

            public OzetSection(string title)
            {
                // ✅ width dolsun
                AutoSize = false;
                // Starting width only. The flwOzet.SizeChanged handler overwrites it.
                Width = 210; // ilk değer, sonra parent ile güncelleyeceğiz
                BackColor = Color.FromArgb(28, 30, 35);
                Margin = new Padding(0, 0, 0, 10);

                _header = new Panel
                {
                    Height = 34,
                    Dock = DockStyle.Top,
                    BackColor = Color.FromArgb(28, 30, 35),
                    Cursor = Cursors.Hand
                };

                _lblChevron = new Label
                {
                    Text = "▸",
                    Dock = DockStyle.Right,
                    Width = 24,
                    ForeColor = Color.LightGray,
                    Font = new Font("Segoe UI", 12, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Cursor = Cursors.Hand
                };

                _lblTitle = new Label
                {
                    Text = title,
                    Dock = DockStyle.Fill,
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 10, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleLeft,
                    Padding = new Padding(8, 0, 0, 0),
                    Cursor = Cursors.Hand
                };

                // The Fill title is added before the Right-docked chevron, so the chevron docks
                // first and takes its 24 px, and the title fills the rest. The same ordering puts
                // BodyTop above _lblBody and the header above _body.
                _header.Controls.Add(_lblTitle);
                _header.Controls.Add(_lblChevron);

                _body = new Panel
                {
                    Dock = DockStyle.Top,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    BackColor = Color.FromArgb(28, 30, 35),
                    Visible = false
                };

                // Body içinde üstte boş alan (combobox eklemek istersen)
                BodyTop = new Panel
                {
                    Dock = DockStyle.Top,
                    AutoSize = false,
                    Height = 34,
                    Padding = new Padding(10, 8, 10, 0),
                    BackColor = Color.FromArgb(28, 30, 35)
                };

                _lblBody = new Label
                {
                    AutoSize = true,
                    Dock = DockStyle.Top,
                    MaximumSize = new Size(190, 0),
                    ForeColor = Color.LightGray,
                    Font = new Font("Segoe UI", 9),
                    Padding = new Padding(10, 6, 10, 8)
                };

                _body.Controls.Add(_lblBody);
                _body.Controls.Add(BodyTop);

                Controls.Add(_body);
                Controls.Add(_header);

                // Events
                _header.Click += (s, e) => HeaderClicked?.Invoke();
                _lblTitle.Click += (s, e) => HeaderClicked?.Invoke();
                _lblChevron.Click += (s, e) => HeaderClicked?.Invoke();

                // Sections start expanded, which shows the open chevron and sizes the section to
                // header plus body.
                SetExpanded(true);
            }

            public void SetLines(IEnumerable<string> lines)
            {
                // Null input becomes empty text. The height is recomputed because the auto-sized
                // label changes its preferred height with the number of lines.
                _lblBody.Text = string.Join(Environment.NewLine, lines ?? Array.Empty<string>());
                RecalcHeight();
            }

            public void Toggle() => SetExpanded(!IsExpanded);

            public void SetExpanded(bool expanded)
            {
                IsExpanded = expanded;
                _lblChevron.Text = expanded ? "▾" : "▸";
                _body.Visible = expanded;
                RecalcHeight();
            }

            /// <summary>
            /// Height is the header's 34 px plus the body's preferred height when visible.
            /// Collapsed, it is 34 px.
            /// </summary>
            private void RecalcHeight()
            {
                int bodyH = _body.Visible ? _body.PreferredSize.Height : 0;
                Height = _header.Height + bodyH;
            }
        }


        // DATA

        void YukleVeri()
        {
            // Order: the table and month list come first; SelectedIndex = 0 inside PopulateAyCombo
            // already runs UpdateSolOzet. Then a repaint is requested, which shows the placeholder
            // until the task finishes.
            GuncelleIslemTablosu();
            PopulateAyCombo();
            pnlGrafik.Invalidate(); // grafik paint anında grafikCache kullanacak
            // The task's own summary refresh returns early when the form's handle doesn't exist
            // yet. This handler recomputes the summary once the handle exists, picking up any
            // equity stored in the meantime.
            HandleCreated += (s, e) => UpdateSolOzet();
            // Runs on the thread pool. It touches controls only through BeginInvoke-based helpers.
            Task.Run(HazirlaGrafikCache);
            // At this point _realizedNetEquity is usually still 0, so the net capital line shows
            // the starting capital until the task's refresh arrives.
            UpdateSolOzet();

        }


        /// <summary>
        /// Only P/L, commission, percent and the two date columns are handled. For any other
        /// column, Handled stays false and the grid falls back to its default comparison.
        /// </summary>
        private void Grid_SortCompare(object sender, DataGridViewSortCompareEventArgs e)
        {
            if (e.Column.Name == "BrutKZ" || e.Column.Name == "Komisyon" || e.Column.Name == "NetKZ" || e.Column.Name == "NetKZYuzde")
            {
                decimal v1 = ParseDecimalForSort(e.CellValue1);
                decimal v2 = ParseDecimalForSort(e.CellValue2);

                e.SortResult = v1.CompareTo(v2);
                e.Handled = true;
            }
            else if (e.Column.Name == "TarihAlis" || e.Column.Name == "TarihSatis")
            {
                DateTime d1 = ParseDateForSort(e.CellValue1);
                DateTime d2 = ParseDateForSort(e.CellValue2);

                e.SortResult = d1.CompareTo(d2);
                e.Handled = true;
            }
        }
        private static decimal ParseDecimalForSort(object v)
        {
            // Missing values and "-" (open positions) become -1. They sort as if they held -1,
            // e.g. between -0.50 and -2.00.
            if (v == null || v == DBNull.Value) return -1;

            // Zaten sayı ise
            if (v is decimal d) return d;
            if (v is int i) return i;
            if (v is double db) return (decimal)db;
            if (v is float f) return (decimal)f;

            // Non-numeric cells are the strings from GuncelleIslemTablosu, which come from N4/N2
            // formatting plus " %" for the percent column.
            string s = v.ToString().Trim();
            if (string.IsNullOrWhiteSpace(s) || s == "-") return -1;

            // % varsa temizle
            s = s.Replace("%", "").Trim();

            // TR format: 1.234,56 veya 1234,56
            if (decimal.TryParse(s, System.Globalization.NumberStyles.Any,
                                 System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), out d))
                return d;

            // Dot'lu format: 1234.56  KESİN (InvariantCulture ile parse)
            s = s.Replace(",", ".");
            // Reached only when tr-TR parsing fails: commas become dots and the text is parsed
            // again with the invariant culture. Anything still unparsable falls through to -1.
            if (decimal.TryParse(s, System.Globalization.NumberStyles.Any,
                                 System.Globalization.CultureInfo.InvariantCulture, out d))
                return d;

            // ✅ Parse edilemezse, en sonda kalsın
            return -1;
        }

        /// <summary>
        /// Null, blank or "-" become DateTime.MinValue, so those rows sort first in ascending
        /// order. Other text goes through DateTime.TryParse with the current culture, which accepts
        /// the "yyyy-MM-dd HH:mm" form the table writes.
        /// </summary>
        private static DateTime ParseDateForSort(object v)
        {
            if (v == null || v == DBNull.Value) return DateTime.MinValue;

            // zaten DateTime ise
            if (v is DateTime dt) return dt;

            string s = v.ToString().Trim();
            if (string.IsNullOrWhiteSpace(s) || s == "-") return DateTime.MinValue;

            // yyyy-MM-dd HH:mm formatın desteklenir
            if (DateTime.TryParse(s, out var parsed))
                return parsed;

            return DateTime.MinValue;
        }




        /// <summary>
        /// Builds the equity curve from SAT records sorted by time. It starts at BaslangicSermaye
        /// and adds each sale's NetKarZarar, then appends a final point at now. Example: a start of
        /// 10,000 with sales of +150 then -40 gives points 10,000, 10,150, 10,110 and 10,110 (now),
        /// and _realizedNetEquity becomes 10,110.
        /// </summary>
        void HazirlaGrafikCache()
        {
            // Any exception is swallowed. If it happens before the lock block, _grafikHazir stays
            // false and the chart keeps showing the placeholder text.
            try
            {
                var islemler = _bot.Islemler
                    ?.Where(x => x.Yon == "SAT")
                    .OrderBy(x => x.Tarih)
                    .ToList() ?? new List<BotIslemKaydi>();

                // With no sales, the series is a single point at now. Paint needs at least two
                // points, so it shows "Henüz işlem yok", while the summary uses the starting
                // capital.
                if (islemler.Count == 0)
                {
                    var onlyStart = new List<(DateTime, decimal)>
        {
            (DateTime.Now, _bot.BaslangicSermaye)
        };

                    lock (_grafikLock)
                    {
                        _grafikCache = onlyStart;
                        _grafikHazir = true;
                        _realizedNetEquity = _bot.BaslangicSermaye;
                    }

                    SafeUiInvalidate();
                    SafeUiUpdateSolOzet();
                    return;
                }

                List<(DateTime Tarih, decimal Deger)> grafik =
                    new List<(DateTime Tarih, decimal Deger)>();

                decimal kumulatif = _bot.BaslangicSermaye;
                // An extra point one second before the first sale makes the first segment run from
                // the starting capital to the first result.
                grafik.Add((islemler.First().Tarih.AddSeconds(-1), kumulatif));

                foreach (var i in islemler)
                {
                    kumulatif += i.NetKarZarar;
                    grafik.Add((i.Tarih, kumulatif));
                }
                _realizedNetEquity = kumulatif;

                // A trailing point at the current time draws the last equity level flat up to now.
                grafik.Add((DateTime.Now, kumulatif));

                lock (_grafikLock)
                {
                    _grafikCache = grafik;
                    _grafikHazir = true;
                }
                SafeUiInvalidate();
                SafeUiUpdateSolOzet();
            }
            catch
            {
                // sessiz
            }

        }
        /// <summary>
        /// Does nothing until the panel has a handle. From the worker thread it posts Invalidate to
        /// the UI thread with BeginInvoke and does not wait.
        /// </summary>
        private void SafeUiInvalidate()
        {
            if (pnlGrafik == null || !pnlGrafik.IsHandleCreated) return;

            if (pnlGrafik.InvokeRequired)
                pnlGrafik.BeginInvoke((Action)(() => pnlGrafik.Invalidate()));
            else
                pnlGrafik.Invalidate();
        }

        private void SafeUiUpdateSolOzet()
        {
            // Same rule for the summary: skipped without a handle, which the HandleCreated hook in
            // YukleVeri covers, and posted with BeginInvoke when called off the UI thread.
            if (!this.IsHandleCreated) return;

            if (this.InvokeRequired)
                this.BeginInvoke((Action)(() => UpdateSolOzet()));
            else
                UpdateSolOzet();
        }

        /// <summary>
        /// Recomputes all three summary texts from _bot.Islemler on every call: after loading, on
        /// month change, when the handle is created and when the background task finishes.
        /// </summary>
        private void UpdateSolOzet()
        {
            var islemlerAll = _bot.Islemler ?? new List<BotIslemKaydi>();
            var realized = islemlerAll.Where(x => x.Yon == "SAT").ToList();

            // ✅ Gerçekleşmiş (SAT) ile güncelle
            decimal guncelSermaye;
            // Any value of zero or less, including the initial 0 before the task finishes, is
            // shown as the starting capital.
            lock (_grafikLock)
            {
                guncelSermaye = _realizedNetEquity;
                if (guncelSermaye <= 0)
                    guncelSermaye = _bot.BaslangicSermaye;
            }

            // ✅ Gerçekleşmiş brüt (SAT üzerinden)
            decimal gercBrut = realized.Sum(x => x.BrutKarZarar);

            // ✅ Komisyon (AL + SAT tüm kayıtlardan)
            decimal gercKomisyon = islemlerAll.Sum(x => x.Komisyon);

            // ✅ Gerçekleşmiş net = güncel sermaye - başlangıç sermaye
            decimal gercNet = guncelSermaye - _bot.BaslangicSermaye;

            // A sale with NetKarZarar exactly 0 is counted as neither profitable nor losing.
            int kar = realized.Count(x => x.NetKarZarar > 0);
            int zarar = realized.Count(x => x.NetKarZarar < 0);

            // Volume sums Tutar over every record, AL and SAT alike, while gross P/L counts SAT
            // only and commission counts both sides. Net is equity minus start, e.g. 10,110 −
            // 10,000 = 110.
            decimal hacimToplam = islemlerAll.Sum(x => x.Tutar);

            secGenel.SetLines(new[]
            {
        $"Başlangıç: {_bot.BaslangicSermaye:N2} ₺",
        $"Güncel Net Sermaye: {guncelSermaye:N2} ₺",
        $"Gerçekleşmiş Brüt K/Z: {gercBrut:N2} ₺",
        $"Komisyon: {gercKomisyon:N2} ₺",
        $"Gerçekleşmiş Net K/Z: {gercNet:N2} ₺",
        $"İşlem: {islemlerAll.Count} | Kârlı: {kar} | Zararlı: {zarar}",
        $"Açık Pozisyon: {_bot.AktifPozisyonlar?.Count ?? 0}",
        $"Toplam Hacim: {hacimToplam:N2} ₺"
    });

            // --- Aylık (seçili ay) — sadece SAT'a göre ---
            DateTime hedefAy = DateTime.Now;
            // The first of the chosen month, or today when "Bu Ay" is selected. Only its Year and
            // Month are compared below.
            if (_seciliAy.HasValue)
                hedefAy = new DateTime(_seciliAy.Value.Year, _seciliAy.Value.Month, 1);

            var ayRealized = realized
                .Where(x => x.Tarih.Year == hedefAy.Year && x.Tarih.Month == hedefAy.Month)
                .ToList();

            // Monthly volume includes both AL and SAT records of that month, whereas P/L,
            // commission and counts use that month's SAT records only.
            var ayHacim = islemlerAll
                .Where(x => x.Tarih.Year == hedefAy.Year && x.Tarih.Month == hedefAy.Month)
                .Sum(x => x.Tutar);

            var ayBrut = ayRealized.Sum(x => x.BrutKarZarar);
            var ayNet = ayRealized.Sum(x => x.NetKarZarar);
            // Unlike the overall figure, monthly commission sums SAT records only. The daily block
            // below does the same.
            var ayKom = ayRealized.Sum(x => x.Komisyon);

            var ayKar = ayRealized.Count(x => x.NetKarZarar > 0);
            var ayZar = ayRealized.Count(x => x.NetKarZarar < 0);

            secAylik.SetLines(new[]
            {
        $"{hedefAy:MMMM yyyy}",
        $"Brüt K/Z: {ayBrut:N2} ₺",
        $"Komisyon: {ayKom:N2} ₺",
        $"Net K/Z: {ayNet:N2} ₺",
        $"Kârlı: {ayKar} | Zararlı: {ayZar} | Satış: {ayRealized.Count}",
        $"Hacim: {ayHacim:N2} ₺"
    });

            // --- Günlük — sadece bugün SAT ---
            var today = DateTime.Today;

            // Compares date parts only, so every sale stamped with today's date counts, whatever
            // its time.
            var gunlukRealized = realized
                .Where(x => x.Tarih.Date == today)
                .ToList();

            var gunlukHacim = islemlerAll
                .Where(x => x.Tarih.Date == today)
                .Sum(x => x.Tutar);

            var gunBrut = gunlukRealized.Sum(x => x.BrutKarZarar);
            var gunNet = gunlukRealized.Sum(x => x.NetKarZarar);
            var gunKom = gunlukRealized.Sum(x => x.Komisyon);

            var gunKar = gunlukRealized.Count(x => x.NetKarZarar > 0);
            var gunZar = gunlukRealized.Count(x => x.NetKarZarar < 0);

            secGunluk.SetLines(new[]
            {
        $"{today:dd.MM.yyyy}",
        $"Brüt K/Z: {gunBrut:N2} ₺",
        $"Komisyon: {gunKom:N2} ₺",
        $"Net K/Z: {gunNet:N2} ₺",
        $"Kârlı: {gunKar} | Zararlı: {gunZar} | Satış: {gunlukRealized.Count}",
        $"Hacim: {gunlukHacim:N2} ₺"
    });
        }



        /// <summary>
        /// Draws the cached series as a polyline scaled to the panel. It uses a copy taken under
        /// the lock, so the background task can replace the list while this runs.
        /// </summary>
        private void PnlGrafik_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;

            // Panelin tamamını, paneldeki arka plan ile doldur
            g.Clear(Color.FromArgb(28, 30, 35));
            List<(DateTime Tarih, decimal Deger)> grafik;
            bool hazir;

            lock (_grafikLock)
            {
                hazir = _grafikHazir;
                grafik = _grafikCache?.ToList();
            }

            if (!hazir)
            {
                g.DrawString("Grafik hazırlanıyor...", new Font("Segoe UI", 9),
                    Brushes.Gray, 10, 10);
                return;
            }


            if (grafik == null || grafik.Count < 2)
            {
                g.DrawString("Henüz işlem yok", new Font("Segoe UI", 9),
                    Brushes.Gray, 10, 10);
                return;
            }

            float w = pnlGrafik.ClientSize.Width;
            float h = pnlGrafik.ClientSize.Height;
            // Vertical padding is 8% of the height at top and bottom. For h = 300, pad = 24 and
            // the drawing height is 252.
            float pad = h * 0.08f;
            float cizimH = h - pad * 2f;

            decimal min = grafik.Min(x => x.Deger);
            decimal max = grafik.Max(x => x.Deger);
            // A flat series (all values equal) gets max raised by 1 to avoid dividing by zero. Its
            // line then sits at the bottom of the drawing area.
            if (max == min) max += 1;

            DateTime baslangicZamani = grafik.First().Tarih;
            double toplamSaniye = (grafik.Last().Tarih - baslangicZamani).TotalSeconds;
            // A series whose points all share one timestamp gets a 1 s span, so the x division
            // stays finite.
            if (toplamSaniye <= 0) toplamSaniye = 1;

            // The x range runs from 5 to w − 105, which leaves free space on the right for the
            // last-value label.
            float solMargin = 110;

            // Bir önceki nokta
            PointF? oncekiPt = null;

            for (int i = 0; i < grafik.Count; i++)
            {
                // x is the elapsed fraction times (w − 110) plus 5: with w = 800 and a 3600 s
                // span, a point at 1800 s lands at 350. y maps min to pad + 252 and max to pad.
                // With min 10,000, max 10,150 and h = 300, the value 10,110 lands at 252 − 184.8 +
                // 24 = 91.2.
                float x = (float)((grafik[i].Tarih - baslangicZamani).TotalSeconds / toplamSaniye * (w - solMargin)) + 5f;
                float y = cizimH - (float)((grafik[i].Deger - min) / (max - min)) * cizimH + pad;
                var p = new PointF(x, y);

                if (oncekiPt.HasValue)
                {
                    // Each segment takes its colour from its end point: lime when at or above the
                    // starting capital, red when below.
                    bool pozitif = grafik[i].Deger >= _bot.BaslangicSermaye;
                    using (Pen pen = new Pen(pozitif ? Color.Lime : Color.Red, 2))
                    {
                        g.DrawLine(pen, oncekiPt.Value, p);
                    }
                }

                oncekiPt = p;
            }

            // Gray baseline along the bottom edge and a vertical line on the left edge.
            g.DrawLine(Pens.Gray, 0, h - 1, w, h - 1);
            g.DrawLine(Pens.Gray, 0, 0, 0, h);

            // The max label sits 15 px above the top padding line, and the min label sits just
            // below the bottom one.
            g.DrawString($"{max:N0} ₺", new Font("Segoe UI", 9), Brushes.Lime, 5, pad - 15);
            g.DrawString($"{min:N0} ₺", new Font("Segoe UI", 9), Brushes.Red, 5, h - pad);

            var last = grafik.Last();
            float lastX = (float)((last.Tarih - baslangicZamani).TotalSeconds / toplamSaniye * (w - solMargin)) + 5f;
            float lastY = cizimH - (float)((last.Deger - min) / (max - min)) * cizimH + pad;
            var font = new Font("Segoe UI", 9);
            string text = $"{last.Deger:N3} ₺";
            float textWidth = g.MeasureString(text, font).Width;

            // The last value's label starts 5 px right of the final point and is clamped between 2
            // and w − textWidth − 2, so it stays inside the panel.
            float textX = lastX + 5;
            float maxX = w - textWidth - 2;

            if (textX > maxX)
                textX = maxX;

            if (textX < 2)
                textX = 2;

            g.DrawString(text, font, Brushes.Lime, textX, lastY - 10);
        }




        /// <summary>
        /// Fills the month list: "Bu Ay" first, then each distinct year-month that has a SAT
        /// record, newest first, labelled "MMMM yyyy" in the current culture.
        /// </summary>
        private void PopulateAyCombo()
        {
            cmbAy.Items.Clear();

            // default
            cmbAy.Items.Add(new MonthItem(null, null, "Bu Ay"));

            var aylar = (_bot.Islemler ?? new List<BotIslemKaydi>())
                .Where(x => x.Yon == "SAT")
                .Select(x => new { x.Tarih.Year, x.Tarih.Month })
                .Distinct()
                .OrderByDescending(x => x.Year)
                .ThenByDescending(x => x.Month)
                .ToList();

            foreach (var a in aylar)
            {
                var dt = new DateTime(a.Year, a.Month, 1);
                cmbAy.Items.Add(new MonthItem(a.Year, a.Month, dt.ToString("MMMM yyyy")));
            }

            // Selecting index 0 raises SelectedIndexChanged, which clears _seciliAy and runs
            // UpdateSolOzet. The explicit reset below repeats that in case no change event fires.
            cmbAy.SelectedIndex = 0;
            _seciliAy = null;
        }

        /// <summary>
        /// Opens a DetayForm for the clicked symbol. Only cells in the "Sembol" column react; the
        /// header row (index -1) is ignored.
        /// </summary>
        void Grid_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (grid.Columns[e.ColumnIndex].Name != "Sembol") return;

            try
            {
                var target = grid.Rows[e.RowIndex].Cells["Sembol"].Value?.ToString();
                if (string.IsNullOrWhiteSpace(target)) return;

                // target: "MARKET'SYMBOL" bekleniyor
                string market;
                string sym;

                // A value containing an apostrophe is split into market (before) and symbol
                // (after); "X'Y" gives market X and symbol Y. Without one, the bot's Market is
                // used, or "IMKBH" when that is null.
                if (target.Contains("'"))
                {
                    var sp = target.Split('\'');
                    market = sp[0];
                    sym = sp.Length > 1 ? sp[1] : "";
                }
                else
                {
                    market = _bot.Market ?? "IMKBH";
                    sym = target;
                }

                string target2 = market + "'" + sym;

                // Periyot
                var periods = (_bot.Periyot ?? "G").Split(',');
                // Periyot is a comma-separated list, and only its first trimmed entry is passed
                // on; "G, 60" gives "G". A null Periyot becomes "G".
                string periodCode = periods.Select(p => p.Trim()).FirstOrDefault() ?? "G";

                // ✅ Tablo sırası = DetayForm içindeki slider sırası yapmak için tüm satırların Sembol'ünü topla
                var symbolsInTableOrder = grid.Rows
                    .Cast<DataGridViewRow>()
                    .Select(r => r.Cells["Sembol"].Value?.ToString())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct()
                    .ToList();

                // viewType: "Orjinal"
                var frm = new DetayForm(market, target2, periodCode, "Orjinal", "Robot: " + _bot.Ad)
                {
                    Owner = FindForm()
                };

                // Passes the distinct Sembol cell values in the grid's current row order, plus the
                // clicked symbol in "market'symbol" form. Any exception in this handler is
                // swallowed, and nothing opens.
                frm.SetSembolListesi(symbolsInTableOrder, target2);
                frm.Show();
            }
            catch
            {
                // sessiz
            }
        }
        /// <summary>
        /// Rebuilds the table with one row per AL record. Returns without clearing when the bot or
        /// its record list is null.
        /// </summary>
        void GuncelleIslemTablosu()
        {
            if (_bot?.Islemler == null) return;

            grid.Rows.Clear();

            // Açık pozisyonlar da satır olarak gösterilir; Satış/Tarih/Brüt/Komisyon/Net boş ("-") kalır.
            // Kapanan (tamamlanan) eşleşmeler: SAT + Komisyon + NetKarZarar satırda görünür
            var islemler = _bot.Islemler.ToList();

            // SAT'ları sembole göre tut (FIFO eşleştirme için)
            var satisQueue = islemler
                .Where(x => x.Yon == "SAT")
                .OrderBy(x => x.Tarih)
                .GroupBy(x => x.Sembol)
                .ToDictionary(g => g.Key, g => new Queue<BotIslemKaydi>(g));

            // AL'ları yeniden eskiye gez, sonrasındaki en yakın SAT ile eşleştir
            foreach (var alis in islemler
                .Where(x => x.Yon == "AL")
                .OrderByDescending(x => x.Tarih))
            {
                // Pairing rule: SAT records are queued per symbol in time order, and AL records
                // are visited newest first. Each AL takes the earliest remaining SAT of its symbol
                // that is strictly later. Example: AL 10:00, AL 11:00, SAT 12:00 and SAT 13:00
                // pair as 11:00→12:00 and 10:00→13:00. A SAT left unmatched produces no row.
                BotIslemKaydi satis = null;

                // Symbols with no SAT at all have no queue entry, so their AL rows stay open.
                if (satisQueue.TryGetValue(alis.Sembol, out var q))
                {
                    // sadece bu AL'dan SONRAKİ SAT'ları düşün
                    var adaySonraki = q.ToList()
                        .FirstOrDefault(s => s.Tarih > alis.Tarih);

                    if (adaySonraki != null)
                    {
                        satis = adaySonraki;

                        // seçilen SAT'ı queue'dan çıkar (aynı SAT bir daha kullanılmasın)
                        var newQ = new Queue<BotIslemKaydi>();
                        // Queue has no remove-from-middle, so the queue is rebuilt without the
                        // chosen SAT, keeping order. This stops one SAT from pairing with two ALs.
                        foreach (var s in q)
                            if (!ReferenceEquals(s, satis)) newQ.Enqueue(s);

                        satisQueue[alis.Sembol] = newQ;
                    }
                }

                // SAT yoksa açık pozisyon iken de burada goster
                string satisFiyat = (satis != null) ? satis.Fiyat.ToString() : "-";
                string tarihSatis = (satis != null) ? satis.Tarih.ToString("yyyy-MM-dd HH:mm") : "-";

                string brutKZ = (satis != null) ? satis.BrutKarZarar.ToString("N4") : "-";
                string komisyon = (satis != null) ? satis.Komisyon.ToString("N4") : "-";
                string netKZ = (satis != null) ? satis.NetKarZarar.ToString("N4") : "-";

                // YÜZDE: Net K/Z / AL Tutarı (AlisFiyat * Miktar)
                string netKZYuzde = "-";
                if (satis != null)
                {
                    // Percent is net P/L over the buy amount: price 50 × quantity 100 = 5,000, and
                    // a net of 125 gives "2,50 %" under a Turkish culture. A zero buy amount
                    // leaves "-".
                    decimal alisTutar = alis.Fiyat * (decimal)alis.Miktar;
                    if (alisTutar != 0)
                        netKZYuzde = ((satis.NetKarZarar / alisTutar) * 100m).ToString("N2") + " %";
                }

                // The mode comes from the SAT record when paired, and from the AL record
                // otherwise.
                bool gercekMod = (satis ?? alis).GercekModdaMi;
                string modText = gercekMod ? "Gerçek" : "Simülasyon";

                // Values must follow the column order from BuildUi. The returned row index is used
                // just below for colouring.
                int idx = grid.Rows.Add(
                    alis.Tarih.ToString("yyyy-MM-dd HH:mm"),
                    alis.Sembol,
                    alis.Fiyat.ToString(),
                    satisFiyat,
                    tarihSatis,
                    alis.Miktar,
                    brutKZ,
                    komisyon,
                    netKZ,
                    netKZYuzde,
                    modText
                );

                // Open positions are gray, paired rows with a net of zero or more are lime green,
                // and losses are orange-red.
                if (satis == null)
                {
                    grid.Rows[idx].DefaultCellStyle.ForeColor = Color.Gray;
                }
                else
                {
                    grid.Rows[idx].DefaultCellStyle.ForeColor =
                        satis.NetKarZarar >= 0 ? Color.LimeGreen : Color.OrangeRed;
                }
            }

        }



        private System.Windows.Forms.Button _btnHelpTour;
        /// <summary>
        /// Created on the first click and then reused, so later clicks restart the same tour with
        /// the same steps.
        /// </summary>
        private ideal.CoachMark.CoachTour _tour;

        /// <summary>
        /// Shows a guided tour over the summary sections, the month combo, the chart and the table.
        /// Does nothing when the control is not inside a form.
        /// </summary>
        private void StartRobotTour()
        {
            var host = this.FindForm();
            if (host == null) return;

            if (_tour == null)
            {
                // Steps whose Target and DynamicTarget are both null are dropped before the tour
                // is built.
                var steps = new List<ideal.CoachMark.CoachTourStep>
        {
            new ideal.CoachMark.CoachTourStep
            {
                Target = secGenel,
                Title  = "Genel Özet",
                Body   = "Başlangıç sermayesi, gerçekleşmiş brüt/net kâr, komisyon, işlem sayıları ve açık pozisyon gibi genel metrikler."
            },
            new ideal.CoachMark.CoachTourStep
            {
                Target = cmbAy,
                Title  = "Aylık Filtre",
                Body   = "Aylık özeti görmek istediğin ayı seç. 'Bu Ay' otomatik moddur."
            },
            new ideal.CoachMark.CoachTourStep
            {
                Target = secAylik,
                Title  = "Aylık Özet",
                Body   = "Seçilen ayın satışlarına göre brüt/net, komisyon, hacim ve kârlı/zararlı adetleri."
            },
            new ideal.CoachMark.CoachTourStep
            {
                Target = secGunluk,
                Title  = "Günlük Özet",
                Body   = "Bugün gerçekleşen satışlara göre günlük performans özeti."
            },
            new ideal.CoachMark.CoachTourStep
            {
                Target = pnlGrafik,
                Title  = "Sermaye Grafiği",
                Body   = "SAT işlemlerine göre gerçekleşmiş net sermaye (equity) eğrisini gösterir."
            },
            new ideal.CoachMark.CoachTourStep
            {
                Target = grid,
                Title  = "İşlem Tablosu",
                Body   = "AL/SAT eşleşmeleri, brüt/net kâr-zarar, komisyon ve mod. Sembol hücresine tıklayınca DetayForm açılır."
            }
        }.Where(x => x.Target != null || x.DynamicTarget != null).ToList();

                _tour = new ideal.CoachMark.CoachTour(host, steps);
            }

            // Start is queued on the host's message loop, so it runs after the current click
            // handler returns.
            host.BeginInvoke((Action)(() => _tour.Start()));
        }

    }
}
