/*
 * Gathers the entry points a host charting system calls on a User3 instance: indicator drawing
 * routines, a market-depth dump, a clickable chart label with a context menu, and launchers for
 * the main window. The drawing methods read bars through the shared _grafikServisi and pick their
 * mode from Properties.Settings.Default. ChartTopButtonsEkle finds the newest chart window, and
 * AddWelrovioButton attaches a label whose menu adds indicators or opens tool windows. Each tool
 * window is kept as a single instance in a field that its FormClosed handler clears. Windows that
 * take data from VeriYonetimProvider call TryStopVeriYonetimiIfNoConsumer when they close, so the
 * shared data service can stop once none of them is left.
 */
using ideal.Forms;
using ideal.Formasyon;
using ideal.GrafikAyarlar;
using ideal.Helpers;
using ideal.Models;
using ideal.Robot;
using ideal.Services;
using ideal.TradeWorkspace;
using ideal.Views;
using ideal.indikatorParametre;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ideal
{
    public class User3
    {
        /// <summary>
        /// One service instance is shared by every drawing method, by the overlay calls and by the
        /// period-detail window, so all of them read bars through the same object.
        /// </summary>
        private readonly GrafikServisi _grafikServisi = new GrafikServisi();
        /// <summary>
        /// Each of these form fields holds at most one open window of its type. A click handler
        /// reuses the window when the field is non-null and not disposed, and the window's
        /// FormClosed handler sets the field back to null so the next click builds a new one.
        /// </summary>
        private SuperTaramaForm _superTaramaForm;
        private BinanceVeriYonetimForm _binanceVeriYonetimForm;
        private TradeWorkspaceForm _tradeWorkspaceForm;
        private RobotCenterForm _robotCenterForm;
        private TakipForm _takipForm;
        private FormasyonHeatMapForm _formasyonHeatMapForm;
        /// <summary>
        /// Assigned only when WELROVIOAPP or WELROVIOAPPesk opens a new main form. The drawing
        /// methods take their own Sistem parameter, which hides this field inside them.
        /// </summary>
        public static dynamic Sistem = null;
        public static string aciklama = "";

        /// <summary>
        /// Loads the last 100 bars of the chart's own symbol and period, then draws either the
        /// multi-period overlay or the plain single-chart version, depending on the overlay
        /// setting.
        /// </summary>
        public void trendyonciz(dynamic Sistem)
        {
            GrafikVerileri bars = _grafikServisi.GrafikVerileriniAl(
                        Sistem.Sembol,
                        Sistem.Periyot,
                        100,
                        Properties.Settings.Default.TrendYon_OranliGosterAcKapa);
            // The four period settings are passed in order 4, 3, 2, 1, and any setting equal to
            // "AktifPeriyot" is swapped for the chart's current period. For example, if
            // MultiPeriyot2Secimi is "AktifPeriyot" and Sistem.Periyot is "60", the third argument
            // is "60" while the others keep their stored values.
            if (Properties.Settings.Default.TrendYon_OverlayAcKapa == true)
                Indikatorler.TrendYon.CizMiniChartOverlay(Sistem, bars, _grafikServisi,
                    Properties.Settings.Default.TrendYon_MultiPeriyot4Secimi == "AktifPeriyot" ? Sistem.Periyot : Properties.Settings.Default.TrendYon_MultiPeriyot4Secimi,
                    Properties.Settings.Default.TrendYon_MultiPeriyot3Secimi == "AktifPeriyot" ? Sistem.Periyot : Properties.Settings.Default.TrendYon_MultiPeriyot3Secimi,
                    Properties.Settings.Default.TrendYon_MultiPeriyot2Secimi == "AktifPeriyot" ? Sistem.Periyot : Properties.Settings.Default.TrendYon_MultiPeriyot2Secimi,
                    Properties.Settings.Default.TrendYon_MultiPeriyot1Secimi == "AktifPeriyot" ? Sistem.Periyot : Properties.Settings.Default.TrendYon_MultiPeriyot1Secimi);
            else
                Indikatorler.TrendYon.Ciz(Sistem, bars);
        }
        /// <summary>
        /// Same 100-bar load as trendyonciz, but it always draws the single-period form and ignores
        /// the overlay and period settings. The third argument of false is the only difference from
        /// the non-overlay branch there.
        /// </summary>
        public void trendyonciztekperiyot(dynamic Sistem)
        {
            GrafikVerileri bars = _grafikServisi.GrafikVerileriniAl(
                        Sistem.Sembol,
                        Sistem.Periyot,
                        100,
                        Properties.Settings.Default.TrendYon_OranliGosterAcKapa);

            // The false argument selects the simpler drawing that the "Tek Periyotlu Ekle" menu
            // entry stands for.
            Indikatorler.TrendYon.Ciz(Sistem, bars, false);
        }


        /// <summary>
        /// Follows the same layout as trendyonciz but uses the Ftrend settings group: the overlay
        /// setting selects the mode, and "AktifPeriyot" in any of the four period settings is
        /// replaced by the chart's period.
        /// </summary>
        public void ftrendciz(dynamic Sistem)
        {
            GrafikVerileri bars = _grafikServisi.GrafikVerileriniAl(
                        Sistem.Sembol,
                        Sistem.Periyot,
                        100,
                        Properties.Settings.Default.Ftrend_OranliGosterAcKapa);

            // The same overlay setting also chooses the chart template when the Ftrend menu adds
            // this indicator, so the two should stay in step.
            if (Properties.Settings.Default.Ftrend_OverlayAcKapa == true)
                Indikatorler.Ftrend.CizMiniChartOverlay(Sistem, bars, _grafikServisi,
                    Properties.Settings.Default.Ftrend_MultiPeriyot4Secimi == "AktifPeriyot" ? Sistem.Periyot : Properties.Settings.Default.Ftrend_MultiPeriyot4Secimi,
                    Properties.Settings.Default.Ftrend_MultiPeriyot3Secimi == "AktifPeriyot" ? Sistem.Periyot : Properties.Settings.Default.Ftrend_MultiPeriyot3Secimi,
                    Properties.Settings.Default.Ftrend_MultiPeriyot2Secimi == "AktifPeriyot" ? Sistem.Periyot : Properties.Settings.Default.Ftrend_MultiPeriyot2Secimi,
                    Properties.Settings.Default.Ftrend_MultiPeriyot1Secimi == "AktifPeriyot" ? Sistem.Periyot : Properties.Settings.Default.Ftrend_MultiPeriyot1Secimi);
            else
                Indikatorler.Ftrend.Ciz(Sistem, bars);
        }

        /// <summary>
        /// Loads 1000 bars, far more than the other drawers, because the nbar optimizer needs many
        /// tops and bottoms plus forward windows after them.
        /// </summary>
        public void formasyonvetrendlerciz(dynamic Sistem)
        {
            GrafikVerileri bars = _grafikServisi.GrafikVerileriniAl(
                Sistem.Sembol,
                Sistem.Periyot,
                1000,
                Properties.Settings.Default.Formasyon_OranliGosterAcKapa);

            // Tops and bottoms are always found with nbar 6, and both optimizers score these fixed
            // points. Only the final drawing uses the chosen nbar.
            var results = Indikatorler.FormasyonVeTrendler.Hesapla(
                Sistem,
                bars,
                nbar: 6,
                ileriBarKosulu: true);

            string ayiBoga = Indikatorler.FormasyonVeTrendler.GetAyiBoga(results.TepeBarlar, results.DipBarlar);

            // Stays at 6 when optimizing is off, or when the direction setting is neither "BOĞA"
            // nor "AYI", because neither branch below then assigns it.
            int aktifNbar = 6;
            // With optimizing on, the selected direction decides which pivot list is scored. The
            // bull case scores bottoms by later rises, and the bear case scores tops by later
            // falls.
            if (Properties.Settings.Default.Formasyon_NbarOptimizeAcKapa)
            {
                if (Properties.Settings.Default.Formasyon_OptimizeAyiBogaSec == "BOĞA")
                    aktifNbar = OptimizeNbarBoga(bars, results.DipBarlar);
                else if (Properties.Settings.Default.Formasyon_OptimizeAyiBogaSec == "AYI")
                    aktifNbar = OptimizeNbarAyi(bars, results.TepeBarlar);

                // The optimized value, somewhere from 4 to 33 with the optimizers' defaults, is
                // used only here for drawing.
                Indikatorler.FormasyonVeTrendler.Ciz(Sistem, bars, nbar: aktifNbar, ileriBarKosulu: true);
            }
            else
                Indikatorler.FormasyonVeTrendler.Ciz(Sistem, bars, nbar: 6, ileriBarKosulu: true);

        }

        /// <summary>
        /// Loads 100 bars with the Pivot1453 ratio setting and draws them as they are, with no mode
        /// switch.
        /// </summary>
        public void pivot1453ciz(dynamic Sistem)
        {
            GrafikVerileri bars = _grafikServisi.GrafikVerileriniAl(
                Sistem.Sembol,
                Sistem.Periyot,
                100,
                Properties.Settings.Default.Pivot1453_OranliGosterAcKapa);

            Indikatorler.Pivot1453.Ciz(Sistem, bars);
        }

        /// <summary>
        /// Defines five symbols, numbered 1 through 5, through the host's SembolTanimla with a
        /// second argument of 2, and sets each one's Description to a matching text.
        /// </summary>
        public void semboltani(dynamic Sistem)
        {
            for (int i = 1; i <= 5; i++)
            {
                // The index goes into both the symbol code and the description, so each pass
                // creates a distinct entry.
                var sembol = Sistem.SembolTanimla($"CRP'TESTY{i}_FBNC", 2);
                sembol.Description = $"future TESTY{i}";
            }
        }

        /// <summary>
        /// Reads the depth snapshot for one symbol from the static cxDepth.Dictionary and shows
        /// every bid level, then every ask level, in a single message box.
        /// </summary>
        public void DerinlikOku(string sembol)
        {
            // With no dictionary loaded it returns silently. A missing symbol, by contrast,
            // produces a visible message.
            if (cxDepth.Dictionary == null)
                return;

            cxDepth depth;
            // Lookup is by the exact key passed in, so the caller must use the same symbol format
            // the dictionary was filled with.
            if (!cxDepth.Dictionary.TryGetValue(sembol, out depth))
            {
                MessageBox.Show("Derinlik bulunamadı: " + sembol);
                return;
            }

            var bids = depth.Bids;
            var asks = depth.Asks;

            // Örnek: Message box ile göster
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Sembol: " + depth.Symbol);
            sb.AppendLine("");
            sb.AppendLine("=== BID KADEMELERİ ===");
            if (bids != null)
            {
                // Levels are printed in list order and numbered from 1. A null side is skipped,
                // but its heading is still printed.
                for (int i = 0; i < bids.Count; i++)
                {
                    var b = bids[i];
                    sb.AppendLine(string.Format("Bid {0} | Fiyat: {1} | Lot: {2}", i + 1, b.Price, b.Size));
                }
            }

            sb.AppendLine("");
            sb.AppendLine("=== ASK KADEMELERİ ===");
            if (asks != null)
            {
                for (int i = 0; i < asks.Count; i++)
                {
                    var a = asks[i];
                    sb.AppendLine(string.Format("Ask {0} | Fiyat: {1} | Lot: {2}", i + 1, a.Price, a.Size));
                }
            }

            MessageBox.Show(sb.ToString());
        }

        // Welrovio butonunu ekleme (açık)
        public void ChartTopButtonsEkle(cxSistem Sistem)
        {
            // Only the last formChart in Application.OpenForms is used, and within it only the
            // first ChartControl among its direct child controls. A chart nested deeper inside a
            // panel is not found.
            ChartControl aktifChart = null;

            // LastOrDefault takes the form that comes last in the OpenForms collection, not
            // whichever window has focus.
            var aktifForm = Application.OpenForms
                .OfType<formChart>()
                .LastOrDefault();

            if (aktifForm != null)
            {
                // The loop stops at the first match, so a form holding several charts gets the
                // label for the first one only.
                foreach (Control ctrl in aktifForm.Controls)
                {
                    if (ctrl is ChartControl cc)
                    {
                        aktifChart = cc;
                        break;
                    }
                }
            }

            // The label is placed on the chart's parent, so a chart with no parent leaves nothing
            // to attach to.
            if (aktifChart == null || aktifChart.Parent == null)
                return;

            // ⚠️ Zaten ekli mi?
            var varMi = aktifChart.Parent.Controls.OfType<Label>()
                .Any(l => l.Tag?.ToString() == "WELROVIO_Welrovio_App");
            // The tag test stops a second label from appearing when this method runs again on the
            // same chart window. Any label whose tag is exactly this text counts as already
            // present.
            if (varMi) return;

            // Sağdan sola yan yana ekle
            AddWelrovioButton(aktifChart, Sistem, -50);
        }

        // Sağ üst köşeye buton ekler, ok yok, tıklayınca menü alt tarafa açılır
        private void AddWelrovioButton(ChartControl aktifChart, cxSistem Sistem, int offsetX)
        {
            // The label and every menu action depend on the parent being a formChart. Any other
            // parent quietly gets no label.
            formChart fc = aktifChart.Parent as formChart;
            if (fc == null)
                return;

            // The tag is the marker that both the duplicate check and RemoveWelrovioButtons'
            // "WELROVIO_" prefix test look for, so changing it means changing both places.
            var lbl = new Label()
            {
                Text = "| WELROVIO |",
                AutoSize = true,
                ForeColor = Color.Lime,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 8, FontStyle.Bold),
                Tag = "WELROVIO_Welrovio_App",
                Cursor = Cursors.Hand,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };

            int topPadding = 2; // istersen küçük yap
            // The X position is the client width minus the label width plus offsetX. For a
            // 1000-pixel-wide form, a 90-pixel label and offsetX -50, that gives 1000 - 90 - 50 =
            // 860. The top-right anchor then keeps that distance from the right edge when the
            // window is resized.
            lbl.Location = new Point(fc.ClientSize.Width - lbl.Width + offsetX, topPadding);

            // Context Menu
            var ctxMenu = new ContextMenuStrip();

            // The lambdas capture aktifChart, Sistem and fc from the moment the label was built.
            // Indicator entries therefore always act on this chart, while Detay and Trade look up
            // the newest formChart again at click time.
            var trendYonMenu = new ToolStripMenuItem("TrendYon");
            // The two TrendYon entries differ only in the indicator key. Both are built from the
            // "ADX" template.
            trendYonMenu.DropDownItems.Add("Multi Periyotlu Ekle", null, (s, e) => IndicatorEkle(aktifChart, Sistem, "Welrovio_TrendYon", "ADX"));
            trendYonMenu.DropDownItems.Add("Tek Periyotlu Ekle", null, (s, e) => IndicatorEkle(aktifChart, Sistem, "Welrovio_TrendYon_Sade", "ADX"));
            trendYonMenu.DropDownItems.Add("Detay (Periyotlar)", null, (s, e) =>
            {
                try
                {
                    // The symbol and market are read again on each click, from whichever formChart
                    // is newest at that moment.
                    var aktifFormLocal = Application.OpenForms.OfType<formChart>().LastOrDefault();
                    if (aktifFormLocal == null || string.IsNullOrWhiteSpace(aktifFormLocal.ActiveSymbol))
                    {
                        MessageBox.Show("⚠ Aktif chart bulunamadı.");
                        return;
                    }

                    string fullSym = aktifFormLocal.ActiveSymbol;
                    string tf = aktifFormLocal.ActivePeriod;
                    string market = "IMKBH";
                    // The symbol is expected as market, apostrophe, code. Only an exact two-part
                    // split with a non-blank first part replaces the "IMKBH" default.
                    // "IMKBH'EREGL" gives market "IMKBH", while a symbol with no apostrophe keeps
                    // the default.
                    var m = fullSym.Split('\'');
                    if (m.Length == 2 && !string.IsNullOrWhiteSpace(m[0]))
                        market = m[0];

                    // The data service is always requested with "IMKBH", while the parsed market
                    // is passed to the form separately.
                    var frm = new TrendYonPeriyotlar(VeriYonetimProvider.GetOrCreate(Sistem, "IMKBH"), _grafikServisi, market, fullSym);
                    frm.Owner = fc;
                    // This window counts as a data consumer in TryStopVeriYonetimiIfNoConsumer, so
                    // closing it may stop the shared service.
                    frm.FormClosed += (x, y) => TryStopVeriYonetimiIfNoConsumer();

                    // A null symbol list becomes empty. Each code gets the market prefix so the
                    // entries match the ActiveSymbol format used by IndexOf below.
                    var list = (GrafikServisi.GetAllHisseSembolleri(market, "") ?? Array.Empty<string>())
                        .Select(x => market + "'" + x)
                        .ToList();
                    // If the current symbol is not in the list, the form starts at the first
                    // entry, even when the list is empty.
                    int idx = list.IndexOf(fullSym);
                    if (idx < 0)
                        idx = 0;
                    frm.SetSembolListesi(list, idx);

                    frm.Show();
                }
                catch (Exception ex)
                {
                    Sistem.Mesaj("TrendYon Detay açılamadı: " + ex.Message);
                }
            });
            // Each settings entry opens a modal dialog owned by the chart window, which blocks the
            // chart until the dialog closes.
            trendYonMenu.DropDownItems.Add("Ayar", null, (s, e) =>
            {
                TrendYonParametreForm frm = new TrendYonParametreForm();
                frm.ShowDialog(fc);
            });

            var pivot1453Menu = new ToolStripMenuItem("Pivot1453");
            pivot1453Menu.DropDownItems.Add("Ekle", null, (s, e) =>
                IndicatorEkle(
                aktifChart,
                Sistem,
                "Welrovio_Pivot1453",
                "Linear Regression"));
            pivot1453Menu.DropDownItems.Add("Ayar", null, (s, e) =>
            {
                Pivot1453ParametreForm frm = new Pivot1453ParametreForm();
                frm.ShowDialog(fc);
            });

            var ftrendMenu = new ToolStripMenuItem("Ftrend");
            ftrendMenu.DropDownItems.Add("Ekle", null, (s, e) =>
            {
                // The template is picked at click time from the overlay setting, so turning the
                // setting on or off changes what later additions are built from, but not
                // indicators already on the chart.
                var template = Properties.Settings.Default.Ftrend_OverlayAcKapa ? "ADX" : "Linear Regression";
                IndicatorEkle(aktifChart, Sistem, "Welrovio_Ftrend", template);
            });
            ftrendMenu.DropDownItems.Add("Ayar", null, (s, e) =>
            {
                FtrendParametreForm frm = new FtrendParametreForm();
                frm.ShowDialog(fc);
            });

            var ftvMenu = new ToolStripMenuItem("FormasyonVeTrend");
            ftvMenu.DropDownItems.Add("Ekle", null, (s, e) =>
                IndicatorEkle(
                aktifChart,
                Sistem,
                "Welrovio_FormasyonVeTrendler",
                "Linear Regression"));
            ftvMenu.DropDownItems.Add("Ayar", null, (s, e) =>
            {
                FormasyonVeTrendParametreForm frm = new FormasyonVeTrendParametreForm();
                frm.ShowDialog(fc);
            });

            var robotMenu = new ToolStripMenuItem("🤖 Robot (testSürüm)");
            // Robot, Binance and Trade windows use the single-instance field pattern but do not
            // call TryStopVeriYonetimiIfNoConsumer when they close.
            robotMenu.Click += (s, e) =>
            {
                try
                {
                    // A window disposed without its handler having run is treated like a missing
                    // one, so a new window is built.
                    if (_robotCenterForm == null || _robotCenterForm.IsDisposed)
                    {
                        _robotCenterForm = new RobotCenterForm();
                        // Clearing the field on close lets the next click create a fresh window
                        // instead of reusing a disposed one.
                        _robotCenterForm.FormClosed += (x, y) => _robotCenterForm = null;
                        _robotCenterForm.Show();
                    }
                    else
                    {
                        _robotCenterForm.Activate();
                        _robotCenterForm.BringToFront();
                    }
                }
                catch (Exception ex)
                {
                    Sistem.Mesaj("Robot Merkezi açılamadı: " + ex.Message);
                }
            };

            var superMenu = new ToolStripMenuItem("🔍 Süper Tarama");
            superMenu.Click += (s, e) =>
            {
                try
                {
                    // An existing window is just raised and activated. Unlike the Trade and
                    // HeatMap handlers, this one does not restore a minimized window.
                    if (_superTaramaForm != null && !_superTaramaForm.IsDisposed)
                    {
                        _superTaramaForm.BringToFront();
                        _superTaramaForm.Activate();
                        return;
                    }

                    // GetOrCreate is called only when a new window is built, so raising an
                    // existing window never touches the data service.
                    var vy = VeriYonetimProvider.GetOrCreate(Sistem, "IMKBH");
                    _superTaramaForm = new SuperTaramaForm(vy);
                    // The field is cleared first, then the consumer check runs. That check counts
                    // open SuperTaramaForm windows through Application.OpenForms, not through this
                    // field.
                    _superTaramaForm.FormClosed += (x, y) =>
                    {
                        _superTaramaForm = null;
                        TryStopVeriYonetimiIfNoConsumer();
                    };
                    _superTaramaForm.Show();
                }
                catch (Exception ex)
                {
                    Sistem.Mesaj("Süper Tarama açılamadı: " + ex.Message);
                }
            };

            var binanceMenu = new ToolStripMenuItem("🗂 Binance Veri Yönetimi");
            binanceMenu.Click += (s, e) =>
            {
                try
                {
                    // This window receives no data service, and it is not one of the consumers
                    // that TryStopVeriYonetimiIfNoConsumer checks.
                    if (_binanceVeriYonetimForm != null && !_binanceVeriYonetimForm.IsDisposed)
                    {
                        _binanceVeriYonetimForm.BringToFront();
                        _binanceVeriYonetimForm.Activate();
                        return;
                    }

                    _binanceVeriYonetimForm = new BinanceVeriYonetimForm();
                    _binanceVeriYonetimForm.FormClosed += (x, y) => _binanceVeriYonetimForm = null;
                    _binanceVeriYonetimForm.Show();
                }
                catch (Exception ex)
                {
                    Sistem.Mesaj("Binance Veri Yönetimi açılamadı: " + ex.Message);
                }
            };

            var tradeMenu = new ToolStripMenuItem("⚡ Trade Workspace");
            tradeMenu.Click += (s, e) =>
            {
                try
                {
                    // An existing Trade Workspace is reused even when the current chart's symbol
                    // differs, because the symbol read here only matters when a new window is
                    // built.
                    var aktifFc = Application.OpenForms.OfType<formChart>().LastOrDefault();
                    if (aktifFc == null || string.IsNullOrWhiteSpace(aktifFc.ActiveSymbol))
                    {
                        MessageBox.Show("Aktif chart bulunamadi.");
                        return;
                    }

                    string fullSym = aktifFc.ActiveSymbol;
                    // A blank chart period falls back to "G" for the new workspace.
                    string tf = string.IsNullOrWhiteSpace(aktifFc.ActivePeriod) ? "G" : aktifFc.ActivePeriod;
                    string market = "IMKBH";
                    var m = fullSym.Split('\'');
                    if (m.Length == 2 && !string.IsNullOrWhiteSpace(m[0]))
                        market = m[0];

                    // A minimized workspace is restored to Normal before being raised, so
                    // activating it makes it visible.
                    if (_tradeWorkspaceForm != null && !_tradeWorkspaceForm.IsDisposed)
                    {
                        if (_tradeWorkspaceForm.WindowState == FormWindowState.Minimized)
                            _tradeWorkspaceForm.WindowState = FormWindowState.Normal;
                        _tradeWorkspaceForm.BringToFront();
                        _tradeWorkspaceForm.Activate();
                        return;
                    }

                    // A new workspace opens maximized on the market, symbol and period of the
                    // chart that is newest at click time.
                    _tradeWorkspaceForm = new TradeWorkspaceForm(Sistem, market, fullSym, tf);
                    _tradeWorkspaceForm.WindowState = FormWindowState.Maximized;
                    _tradeWorkspaceForm.FormClosed += (x, y) => _tradeWorkspaceForm = null;
                    _tradeWorkspaceForm.Show();
                }
                catch (Exception ex)
                {
                    Sistem.Mesaj("Trade Workspace acilamadi: " + ex.Message);
                }
            };

            var detayMenu = new ToolStripMenuItem("📊 Detay Grafik");
            detayMenu.Click += delegate (object s, EventArgs e)
            {
                try
                {
                    // Only a null ActiveSymbol stops here. A blank but non-null symbol still goes
                    // on to DetayForm.
                    var aktif = Application.OpenForms.OfType<formChart>().LastOrDefault();
                    if (aktif == null || aktif.ActiveSymbol == null)
                    {
                        MessageBox.Show("⚠ Aktif chart bulunamadı.");
                        return;
                    }
                    string fullSym = aktif.ActiveSymbol; // Örn: IMKBH'EREGL
                    string kod = null;
                    // kod stays null unless the split gives exactly two parts. Unlike the other
                    // handlers, there is no "IMKBH" fallback here.
                    string[] parcalar = fullSym.Split('\'');
                    if (parcalar.Length == 2)
                    {
                        kod = parcalar[0];
                    }

                    string periyot = aktif.ActivePeriod;
                    // Each click opens a new DetayForm, and nothing tracks it, so repeated clicks
                    // stack windows. Any exception in this handler is swallowed without a message.
                    DetayForm frm = new DetayForm(kod, fullSym, periyot, "Orjinal");
                    frm.Show();
                }
                catch (Exception)
                {
                }
            };

            var takipMenu = new ToolStripMenuItem("📌 Takip Listem");
            takipMenu.Click += (s, e) =>
            {
                try
                {
                    if (_takipForm != null && !_takipForm.IsDisposed)
                    {
                        _takipForm.BringToFront();
                        _takipForm.Activate();
                        return;
                    }

                    var vy = VeriYonetimProvider.GetOrCreate(Sistem, "IMKBH");
                    _takipForm = new TakipForm(vy);
                    _takipForm.FormClosed += (x, y) =>
                    {
                        _takipForm = null;
                        TryStopVeriYonetimiIfNoConsumer();
                    };
                    _takipForm.Show();
                }
                catch (Exception ex)
                {
                    Sistem.Mesaj("Takip Tablosu açılamadı: " + ex.Message);
                }
            };

            var formasyonHeatMapMenu = new ToolStripMenuItem("🧩 Formasyon HeatMap");
            formasyonHeatMapMenu.Click += async (s, e) =>
            {
                try
                {
                    // The heat-map form is restored from minimized and raised, following the same
                    // pattern as the Trade handler.
                    if (_formasyonHeatMapForm != null && !_formasyonHeatMapForm.IsDisposed)
                    {
                        if (_formasyonHeatMapForm.WindowState == FormWindowState.Minimized)
                            _formasyonHeatMapForm.WindowState = FormWindowState.Normal;
                        _formasyonHeatMapForm.BringToFront();
                        _formasyonHeatMapForm.Activate();
                        return;
                    }

                    // The form gets the host system, the shared data service and the fixed "IMKBH"
                    // market.
                    var vy = VeriYonetimProvider.GetOrCreate(Sistem, "IMKBH");
                    _formasyonHeatMapForm = new FormasyonHeatMapForm(Sistem, vy, "IMKBH");
                    _formasyonHeatMapForm.FormClosed += (x, y) =>
                    {
                        _formasyonHeatMapForm = null;
                        TryStopVeriYonetimiIfNoConsumer();
                    };
                    _formasyonHeatMapForm.Show();
                    // This await finishes at once, so the handler behaves like a synchronous one.
                    await System.Threading.Tasks.Task.CompletedTask;
                }
                catch (Exception ex)
                {
                    Sistem.Mesaj("Formasyon HeatMap açılamadı: " + ex.Message);
                }
            };

            var anaMenuMenu = new ToolStripMenuItem("☰ Ana Menu");
            anaMenuMenu.Click += (s, e) =>
            {
                try
                {
                    // Giris.Reference is what tracks the main window here, the same as in
                    // WELROVIOAPP.
                    if (Giris.Reference is AnaForm ExistingForm && !ExistingForm.IsDisposed)
                    {
                        if (ExistingForm.WindowState == FormWindowState.Minimized)
                            ExistingForm.WindowState = FormWindowState.Normal;
                        ExistingForm.BringToFront();
                        ExistingForm.Activate();
                        return;
                    }

                    AnaForm newForm = new AnaForm();
                    // Giris statik formuna referansı bırak
                    Giris.Reference = newForm;
                    // The reference is cleared only if it still points at this form, so closing an
                    // older main window does not erase the reference to a newer one.
                    newForm.FormClosed += (x, y) =>
                    {
                        if (Giris.Reference == newForm)
                            Giris.Reference = null;
                        TryStopVeriYonetimiIfNoConsumer();
                    };
                    newForm.Show();
                }
                catch (Exception ex)
                {
                    Sistem.Mesaj("Ana Menü açılamadı: " + ex.Message);
                }
            };

            // Menü elemanları
            ctxMenu.Items.Add(trendYonMenu);
            // Menu order follows the order of these Add calls. The separator and close entry are
            // added last, so they always sit at the bottom.
            ctxMenu.Items.Add(pivot1453Menu);
            ctxMenu.Items.Add(ftrendMenu);
            ctxMenu.Items.Add(ftvMenu);
            ctxMenu.Items.Add(robotMenu);
            ctxMenu.Items.Add(superMenu);
            ctxMenu.Items.Add(binanceMenu);
            ctxMenu.Items.Add(tradeMenu);
            ctxMenu.Items.Add(detayMenu);
            ctxMenu.Items.Add(takipMenu);
            ctxMenu.Items.Add(formasyonHeatMapMenu);
            ctxMenu.Items.Add(anaMenuMenu);

            ctxMenu.Items.Add(new ToolStripSeparator());
            // Close removes every label tagged with the prefix from this chart window. The windows
            // it opened stay open.
            ctxMenu.Items.Add("❌ Kapat", null, (s, e) =>
            {
                RemoveWelrovioButtons(aktifChart);
            });

            // Tıklayınca menüyü aç (alt tarafa)
            lbl.Click += (s, e) => ctxMenu.Show(lbl, new Point(0, lbl.Height));

            // Hover efekti
            lbl.MouseEnter += (s, e) => lbl.ForeColor = Color.Aqua;
            // The Lime colour restored here must match the label's initial ForeColor, or the label
            // changes colour after the first hover.
            lbl.MouseLeave += (s, e) => lbl.ForeColor = Color.Lime;

            // The label is added to the chart window and not to the chart control. BringToFront
            // keeps it drawn above the chart that fills the window.
            fc.Controls.Add(lbl);
            lbl.BringToFront();
        }

        /// <summary>
        /// Adds one indicator, named by indicatorKey and cloned from a template, to the chart. It
        /// does nothing if the template is unknown, the chart has no frames, or an indicator with
        /// that LongName already exists.
        /// </summary>
        private void IndicatorEkle(ChartControl aktifChart, cxSistem Sistem, string indicatorKey, string template)
        {
            // Unknown template names return silently, so a misspelled template just makes the menu
            // entry do nothing.
            if (!cxIndicator.Items.ContainsKey(template))
                return;

            // Without at least one frame there is nothing to hold indicators, and the rebuilt list
            // would hold only the new one.
            if (aktifChart.Frames.Count == 0)
                return;

            // Aynı LongName indikatörü varsa ekleme
            if (aktifChart.Frames.SelectMany(f => f.Indicators).Any(ind0 => ind0.LongName == indicatorKey))
                return;

            // Template kopyala
            cxIndicator newInd = cxIndicator.Items[template].ShallowCopy();
            // Renaming the copy is what the duplicate check above relies on. Two adds with the
            // same key leave only one indicator.
            newInd.LongName = indicatorKey;

            // Eski indikatörleri al ve yeni ekle
            var eskiInd = aktifChart.Frames
                .SelectMany(f => f.Indicators)
                .ToList();

            // The full list, with the existing indicators from every frame followed by the new
            // one, is handed to InsertIndicators. The existing indicators are passed again, not
            // just the new one.
            eskiInd.Add(newInd);
            aktifChart.InsertIndicators(eskiInd);
        }

        /// <summary>
        /// Removes every label on the chart window whose tag begins with "WELROVIO_", which
        /// includes the one AddWelrovioButton created.
        /// </summary>
        private void RemoveWelrovioButtons(ChartControl aktifChart)
        {
            // A null chart or a chart without a parent is treated as having nothing to remove.
            if (aktifChart?.Parent == null)
                return;

            formChart fc = aktifChart.Parent as formChart;
            if (fc == null)
                return;

            // Sadece bu Welrovio etiketlerini buluyoruz
            var lblToRemove = fc.Controls.OfType<Label>()
                .Where(l => l.Tag != null && l.Tag.ToString().StartsWith("WELROVIO_"))
                .ToList();

            // The labels are copied to a list first because removing controls while enumerating
            // fc.Controls would change the collection under the loop.
            foreach (var lbl in lblToRemove)
            {
                fc.Controls.Remove(lbl);
                lbl.Dispose();
            }
        }

        /// <summary>
        /// Tries every nbar from minN to maxN and returns the one whose bottoms are followed by the
        /// largest average rise in highs. Each bottom's score is the mean percent by which highs in
        /// an 11-bar window starting n+1 bars later exceed the close at the window's first bar.
        /// </summary>
        public static int OptimizeNbarBoga(GrafikVerileri gv, List<int> dipBarlar, int minN = 4, int maxN = 33)
        {
            // With no bottoms there is nothing to score, so the lower bound is returned. With
            // exactly one bottom, Take(0) below is empty and the result is also minN.
            if (dipBarlar.Count == 0) return minN;

            int optimalN = minN;
            float enIyiSkor = float.MinValue;

            // Ties keep the smaller n, because a later n must score strictly higher to replace the
            // current best.
            for (int n = minN; n <= maxN; n++)
            {
                List<float> skorlar = new List<float>();

                // The last bottom is always left out of scoring.
                foreach (var dipBar in dipBarlar.Take(dipBarlar.Count - 1))
                {
                    // Example: a bottom at bar 50 with n=4 starts the window at bar 55. With
                    // BarSayisi 60 it ends at min(65, 59) = 59, giving 5 bars instead of 11.
                    int ileriBar = dipBar + n + 1;
                    // The end is capped at the last bar index. The start is checked only after
                    // this line, so windows that would begin past the data are skipped.
                    int bakilanBarSayisi = Math.Min(ileriBar + 10, gv.BarSayisi - 1);

                    if (ileriBar >= gv.BarSayisi) continue;

                    // The reference close is taken at the window's first bar, with the series'
                    // last close passed as the fallback value.
                    float guncelKapanis = Indikatorler.MathEx.Safe(gv.C, ileriBar, gv.C.Last());
                    if (guncelKapanis <= 0) continue;

                    List<float> ileriBarYukselis = new List<float>();
                    for (int i = ileriBar; i <= bakilanBarSayisi; i++)
                    {
                        // The window includes the reference bar itself. With a close of 100 and
                        // highs of 101 and 103, the rises are 1% and 3%, averaging 2.
                        float yukselis = (gv.H[i] - guncelKapanis) / guncelKapanis * 100f;
                        ileriBarYukselis.Add(yukselis);
                    }

                    if (ileriBarYukselis.Count > 0)
                        skorlar.Add(ileriBarYukselis.Average());
                }

                if (skorlar.Count > 0)
                {
                    float ortalamaSkor = skorlar.Average();
                    // Averages of averages are compared, so every bottom counts equally whether
                    // its window was cut short or not.
                    if (ortalamaSkor > enIyiSkor)
                    {
                        enIyiSkor = ortalamaSkor;
                        optimalN = n;
                    }
                }
            }

            return optimalN;
        }

        // ✅ OPTİMİZASYON (AYI) - Düşüş odaklı
        public static int OptimizeNbarAyi(GrafikVerileri gv, List<int> tepeBarlar, int minN = 4, int maxN = 33)
        {
            // This mirrors OptimizeNbarBoga for tops. Lows replace highs, and the score is the
            // percent drop below the reference close. The same minN result applies for zero or one
            // top.
            if (tepeBarlar.Count == 0) return minN;

            int optimalN = minN;
            float enIyiSkor = float.MinValue;

            for (int n = minN; n <= maxN; n++)
            {
                List<float> skorlar = new List<float>();

                foreach (var tepeBar in tepeBarlar.Take(tepeBarlar.Count - 1))
                {
                    // The window layout is identical to the bull case: n+1 bars after the top, up
                    // to 11 bars long, capped at the last bar.
                    int ileriBar = tepeBar + n + 1;
                    int bakilanBarSayisi = Math.Min(ileriBar + 10, gv.BarSayisi - 1);

                    if (ileriBar >= gv.BarSayisi) continue;

                    float guncelKapanis = Indikatorler.MathEx.Safe(gv.C, ileriBar, gv.C.Last());
                    if (guncelKapanis <= 0) continue;

                    List<float> ileriBarDusus = new List<float>();
                    for (int i = ileriBar; i <= bakilanBarSayisi; i++)
                    {
                        // A positive value means the low fell below the reference close. A close
                        // of 200 and a low of 196 give (200 - 196) / 200 * 100 = 2.
                        float dusus = (guncelKapanis - gv.L[i]) / guncelKapanis * 100f;
                        ileriBarDusus.Add(dusus);
                    }

                    if (ileriBarDusus.Count > 0)
                        skorlar.Add(ileriBarDusus.Average());
                }

                if (skorlar.Count > 0)
                {
                    float ortalamaSkor = skorlar.Average();
                    if (ortalamaSkor > enIyiSkor)
                    {
                        enIyiSkor = ortalamaSkor;
                        optimalN = n;
                    }
                }
            }

            return optimalN;
        }

        // ANA PENCEREYİ AYRI BIR UYGULAMA GİBİ AÇMAK İÇİN:
        public void WELROVIOAPP(dynamic sistemX)
        {
            // Brings forward an existing main window, or else sets up the host and opens a new
            // one. Any failure is shown as a detailed error box and is not rethrown.
            try
            {
                // Ana form zaten açıksa onu öne al, yeni form açma
                var existingAnaForm = Application.OpenForms
                    .OfType<AnaForm>()
                    .FirstOrDefault();

                // An open AnaForm found through Application.OpenForms takes priority. Otherwise
                // Giris.Reference is checked, which covers a main window that is referenced but
                // not found by the first check.
                if (existingAnaForm != null && !existingAnaForm.IsDisposed)
                {
                    if (existingAnaForm.WindowState == FormWindowState.Minimized)
                        existingAnaForm.WindowState = FormWindowState.Normal;

                    existingAnaForm.BringToFront();
                    existingAnaForm.Activate();
                    return;
                }

                // Statik referans (Giris.Reference) açıkken de aynı şekilde öne al
                if (Giris.Reference is AnaForm existingStaticForm && !existingStaticForm.IsDisposed)
                {
                    if (existingStaticForm.WindowState == FormWindowState.Minimized)
                        existingStaticForm.WindowState = FormWindowState.Normal;

                    existingStaticForm.BringToFront();
                    existingStaticForm.Activate();
                    return;
                }

                // The static Sistem and IdealHost.Initialize are set only on the path that builds
                // a new main window. Bringing an existing one forward leaves the earlier
                // initialization in place.
                Sistem = sistemX;
                IdealHost.Initialize(sistemX);

                AnaForm newForm = new AnaForm();
                // Giris statik formuna referansı bırak
                Giris.Reference = newForm;
                newForm.FormClosed += (x, y) =>
                {
                    // Form kapanınce referansı sıfırla
                    if (Giris.Reference == newForm)
                        Giris.Reference = null;

                    // Hiç açık form qalmadıysa background task'leri durdur.
                    TryStopVeriYonetimiIfNoConsumer();
                };
                newForm.Show();
            }
            catch (Exception ex)
            {
                // The error text includes the exception type, message, source and stack trace, so
                // failures in form construction can be traced from the box alone.
                string errorDetail =
                    "[WELROVIOAPP ERROR]\n" +
                    $"Tarih: {DateTime.Now}\n" +
                    $"Tür: {ex.GetType().FullName}\n" +
                    $"Mesaj: {ex.Message}\n" +
                    $"Kaynak: {ex.Source}\n" +
                    $"StackTrace:\n{ex.StackTrace}";

                MessageBox.Show(errorDetail, "WELROVIOAPP Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The shared data service is stopped only when no main, scan, scan-result, watch-list,
        /// heat-map or period-detail window is left. Any new window type that uses VeriYonetimProvider must be added here, or
        /// its data will stop under it.
        /// </summary>
        private void TryStopVeriYonetimiIfNoConsumer()
        {
            // Each flag scans Application.OpenForms for one window type and ignores disposed
            // instances. Trade, Robot, Binance and detail-chart windows are not counted here.
            bool hasMainForm = Application.OpenForms.OfType<AnaForm>().Any(f => !f.IsDisposed);
            bool hasSuper = Application.OpenForms.OfType<SuperTaramaForm>().Any(f => !f.IsDisposed);
            bool hasTakip = Application.OpenForms.OfType<TakipForm>().Any(f => !f.IsDisposed);
            bool hasHeatMap = Application.OpenForms.OfType<FormasyonHeatMapForm>().Any(f => !f.IsDisposed);
            bool hasPeriyotlar = Application.OpenForms.OfType<TrendYonPeriyotlar>().Any(f => !f.IsDisposed);
            bool hasTarama = Application.OpenForms.OfType<TaramaForm>().Any(f => !f.IsDisposed);

            // The service is stopped only when all six window types are absent, so one remaining
            // consumer of any type keeps it running.
            if (!hasMainForm && !hasSuper && !hasTakip && !hasHeatMap && !hasPeriyotlar && !hasTarama)
                VeriYonetimProvider.Stop(null);
        }

        /// <summary>
        /// An alternative launcher. It only focuses an existing AnaForm, without restoring it, and
        /// it opens a new one only when Giris.Reference is also null.
        /// </summary>
        public void WELROVIOAPPesk(dynamic sistemX)
        {
            // The finally block sets Giris.Reference to null on every path, including right after
            // a new form was created and shown. A later call therefore finds the window through
            // Application.OpenForms, not through the reference.
            try
            {
                var existingAnaForm = Application.OpenForms
                    .OfType<AnaForm>()
                    .FirstOrDefault();

                // If no AnaForm is open but Giris.Reference is non-null, neither branch opens a
                // window and the method just returns.
                if (existingAnaForm != null)
                {
                    // Zaten açık bir AnaForm varsa, direkt ona odaklan
                    existingAnaForm.Focus();
                }
                else
                {
                    // Giris.Reference da yoksa -> yeni oluştur
                    if (Giris.Reference == null)
                    {
                        // As in WELROVIOAPP, host setup runs only when a new main window is
                        // created.
                        Sistem = sistemX;
                        IdealHost.Initialize(sistemX);

                        AnaForm newForm = new AnaForm();
                        // Referansı sakla
                        Giris.Reference = newForm;
                        newForm.Show();
                    }
                }
            }
            catch (Exception ex)
            {
                // Ayrıntılı hata kaydı
                string errorDetail =
                    "[WELROVIOAPP ERROR]\n" +
                    $"Tarih: {DateTime.Now}\n" +
                    $"Tür: {ex.GetType().FullName}\n" +
                    $"Mesaj: {ex.Message}\n" +
                    $"Kaynak: {ex.Source}\n" +
                    $"StackTrace:\n{ex.StackTrace}";

                MessageBox.Show(errorDetail, "WELROVIOAPP Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Statik referansı sıfırla
                Giris.Reference = null;
            }
        }
    }
}
