/*
 * Builds a dashboard of six market panels in a three-by-two grid, fills them with one shared
 * symbol list when the control loads, and refreshes them every 90 seconds. The list is fetched
 * once in the Load handler, and every panel receives the same instance. A timer is created only
 * after that first load, so shutdown and disposal must tolerate a null timer. One panel can raise
 * a request for a guided tour that highlights each panel in turn.
 */
using ideal.CoachMark;
using ideal.Services;
using ideal.Views.Dashboard;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ideal.Views
{
    /// <summary>
    /// Hosts the dashboard panels and owns the refresh timer that drives them.
    /// </summary>
    public class AnaSayfaControl : UserControl
    {
        /// <summary>
        /// Null until the Load handler runs, so every use goes through a null-conditional.
        /// </summary>
        private Timer _globalTimer;
        private GununFormasyonuPanel formasyonPanel;
        private KelebekEtkisi kelebekPanel;
        private Pivot1453Panel pivot1453Panel;
        private KisiselSayfamPanel kisiselSayfamPanel;
        private DUKPanel dukPanel;
        private DUK2Panel panelxPanel;
        /// <summary>
        /// Built in the Load handler and then reused on each timer tick without being fetched
        /// again.
        /// </summary>
        private List<string> _semboller;
        private readonly VeriYonetimServisi _veriServisi;
        private readonly object _sistem;
        private CoachTour _dashboardTour;

        public AnaSayfaControl(VeriYonetimServisi veriServisi)
        {
            _veriServisi = veriServisi;
            _sistem = SistemCache.GetOrCreate();

            Dock = DockStyle.Fill;
            BackColor = System.Drawing.Color.FromArgb(28, 31, 38);

            var mainTable = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 3,
                Padding = new Padding(10)
            };
            // Three columns at 33.3 percent and two rows at 50 percent split the area into six
            // roughly equal cells, one per panel.
            for (int i = 0; i < 3; i++)
                mainTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            for (int i = 0; i < 2; i++)
                mainTable.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

            cxSistem sistemTanimi = SistemCache.GetOrCreate();

            formasyonPanel = new GununFormasyonuPanel(sistemTanimi) { Dock = DockStyle.Fill, Margin = new Padding(5) };
            // Only this panel can start the tour, through its TourRequested event.
            formasyonPanel.TourRequested += StartDashboardTour;

            kelebekPanel = new KelebekEtkisi(sistemTanimi) { Dock = DockStyle.Fill, Margin = new Padding(5) };
            pivot1453Panel = new Pivot1453Panel(sistemTanimi) { Dock = DockStyle.Fill, Margin = new Padding(5) };
            kisiselSayfamPanel = new KisiselSayfamPanel(sistemTanimi) { Dock = DockStyle.Fill, Margin = new Padding(5) };
            dukPanel = new DUKPanel(sistemTanimi) { Dock = DockStyle.Fill, Margin = new Padding(5) };
            panelxPanel = new DUK2Panel(sistemTanimi) { Dock = DockStyle.Fill, Margin = new Padding(5) };

            // Cells are given as (column, row), so the top row holds formasyonPanel, kelebekPanel
            // and pivot1453Panel, and the bottom row holds panelxPanel, dukPanel and
            // kisiselSayfamPanel.
            mainTable.Controls.Add(formasyonPanel, 0, 0);
            mainTable.Controls.Add(kelebekPanel, 1, 0);
            mainTable.Controls.Add(pivot1453Panel, 2, 0);
            mainTable.Controls.Add(panelxPanel, 0, 1);
            mainTable.Controls.Add(dukPanel, 1, 1);
            mainTable.Controls.Add(kisiselSayfamPanel, 2, 1);

            Controls.Add(mainTable);

            // The work runs at Load instead of in the constructor, so symbols are fetched and
            // panels filled only once the control is actually shown.
            Load += (sender, args) =>
            {
                string marketKodu = "IMKBH";
                // Each raw symbol gets the market code and an apostrophe as a prefix, so "AKBNK"
                // becomes "IMKBH'AKBNK".
                _semboller = GrafikServisi.GetAllHisseSembolleri(marketKodu, "")
                                .Select(x => $"{marketKodu}'{x}")
                                .ToList();

                // If the service returns nothing, three hard-coded symbols keep the panels from
                // loading an empty list.
                if (_semboller.Count == 0)
                    _semboller = new List<string> { $"IMKBH'AKBNK", "IMKBH'GARAN", "IMKBH'ASELS" };

                formasyonPanel.Yukle(_veriServisi, _semboller);
                kelebekPanel.Yukle(_veriServisi, _semboller);
                pivot1453Panel.Yukle(_veriServisi, _semboller);
                kisiselSayfamPanel.Yukle(_semboller);
                dukPanel.Yukle(_veriServisi, _semboller);
                panelxPanel.Yukle(_veriServisi, _semboller);

                // 90000 ms, so a refresh starts roughly every 90 seconds after the previous one
                // finishes.
                _globalTimer = new Timer { Interval = 90000 };
                _globalTimer.Tick += async (s, e) =>
                {
                    // Stopping first and restarting in finally keeps ticks from overlapping while
                    // a slow refresh is still running.
                    _globalTimer.Stop();

                    try
                    {
                        // The panel loads run on the thread pool, and the handler awaits them
                        // before restarting the timer.
                        await Task.Run(() =>
                        {
                            formasyonPanel.Yukle(_veriServisi, _semboller);
                            pivot1453Panel.Yukle(_veriServisi, _semboller);
                            kisiselSayfamPanel.Yukle(_semboller);
                            dukPanel.Yukle(_veriServisi, _semboller);
                            kelebekPanel.Yukle(_veriServisi, _semboller);
                            panelxPanel.Yukle(_veriServisi, _semboller);
                        });
                    }
                    catch (System.Exception) { }
                    finally { _globalTimer.Start(); }
                };
                _globalTimer.Start();
            };
        }

        private void StartDashboardTour()
        {
            // The tour needs a host form, so nothing happens while the control is not on a form.
            Form parentForm = FindForm();
            if (parentForm == null) return;

            // The tour is built on the first request and then reused for later requests.
            if (_dashboardTour == null)
            {
                var steps = new List<CoachTourStep>
                {
                    new CoachTourStep { Target = formasyonPanel,   Title = "Her Güne Bir Model/Formasyon", Body = "Formasyon 1 bar Boğa Modelleri ,en Çok olana göre gösterir.Önce 5li Zigzaglara bakar eğer yoksa 3lü Zigzag modellerin encok olanını getirir.\nHer Sabah 10 dan sonra değişir. Eğer formasyon Stop olmuş ise silinir.Sembole tıklayınca detayForm açılır." },
                    new CoachTourStep { Target = kelebekPanel,     Title = "Trend Yön Setup",         Body = "TREND YÖN Gün+240+120+60 dk periyotlarda aranan tüm şartlar o anda  var ise ekranda gösterir.\n şartlar ise  Gün : 0-50 arası AYI da, 240 DK: 70-100 arası AYI da, 120DK :0-50 arası 2 BAR BOĞa da ,60 DK: 0-100 arası BOĞA da ,\n.Sembole tıklayınca detayForm açılır." },
                    new CoachTourStep { Target = pivot1453Panel,   Title = "Pivot1453",   Body = "Önceki Gün  %3 den düşük ve Ara pivot seviye üzerine kırım yapmış ise gösterir. aynı zamadan desteğe ve bir sonra ki pivota uzaklıklarda yan kolonlarda gosterilir.Sembol basınca DetayForm açılır." },
                    new CoachTourStep { Target = panelxPanel,      Title = "TEPE1 ve TEPE2 trend çizgisi Düşeni Kıranlar", Body = "Önceki Gün tepe1 ve tepe2 trend çizgisini yukarı kırarak kapanış yapmış ve %3 den düşük olanları listeler.Sembole basınca detayForm açılır" },
                    new CoachTourStep { Target = dukPanel,         Title = "TEPE1 ve TEPE3 trend çizgisi Düşeni Kıranlar", Body = "Önceki Gün tepe1 ve tepe3 trend çizgisini yukarı kırarak kapanış yapmış ve %3 den düşük olanları listeler.Sembole basınca detayForm açılır" },
                    new CoachTourStep { Target = kisiselSayfamPanel, Title = "Kişisel Sayfam",      Body = "Takip Listenizin kısa özetini burda izleyebilirsiniz.." },
                };

                // Drops any step that has neither a fixed nor a dynamic target, so the tour never
                // points at a missing control.
                steps = steps.Where(x => x.Target != null || x.DynamicTarget != null).ToList();
                _dashboardTour = new CoachTour(parentForm, steps);
            }

            // BeginInvoke queues the start on the form's message loop, so it runs after the event
            // that requested it has returned.
            parentForm.BeginInvoke(new Action(() => _dashboardTour.Start()));
        }

        /// <summary>
        /// Stops the timer before notifying the panels, so no new refresh starts while they are
        /// shutting down.
        /// </summary>
        public void NotifyClosing()
        {
            _globalTimer?.Stop();
            formasyonPanel?.NotifyClosing();
            kelebekPanel?.NotifyClosing();
            pivot1453Panel?.NotifyClosing();
            kisiselSayfamPanel?.NotifyClosing();
            dukPanel?.NotifyClosing();
            panelxPanel?.NotifyClosing();
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is created in code and is not part of a components container, so it is
            // stopped and disposed here.
            if (disposing) { _globalTimer?.Stop(); _globalTimer?.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
