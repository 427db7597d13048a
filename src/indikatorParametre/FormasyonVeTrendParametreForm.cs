/*
 * Builds a settings window of check boxes and drop-down lists for a chart indicator, each loaded
 * from the application's user settings when the form is constructed. Once every control has its
 * starting value, BaglaKontroller attaches a change handler to it. That handler writes the new
 * value back under a named setting, saves the settings and asks IndicatorAddHelper to refresh the
 * indicator, so each click takes effect at once. Extra handlers tie child controls to a parent
 * box: a cleared parent disables its children and in some groups also unchecks them, and those
 * unchecks run through the same save-and-refresh path.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ideal.Helpers;

namespace ideal.indikatorParametre
{
    /// <summary>
    /// The form keeps no state of its own beyond its controls; the user settings store is the
    /// shared state, read once in the constructor and written on every change.
    /// </summary>
    public class FormasyonVeTrendParametreForm : Form
    {
        /// <summary>
        /// Each box mirrors one boolean setting. The harmonic letter boxes (0XC/0BC, A, B, C, D,
        /// XD) are children of chkHarmonicFibosu and are enabled only while it is checked.
        /// </summary>
        private CheckBox chkZigZag, chkTDetiket, chkTepeDiplerEtiket, chkHarmonicFibosu, chkHarmonic0XC0BC, chkHarmonicA, chkHarmonicB, chkHarmonicC, chkHarmonicD, chkHarmonicXD, chkDestekDirenc, chkGecmisDestekDirenc, chkFormasyonBilgisi,chkGecmisFormasyon;
        /// <summary>
        /// Enabled only while chkGecmisFormasyon is checked; its selected text is stored as a
        /// string setting.
        /// </summary>
        private ComboBox cmbGecmisFormasyonZigZag;
        private CheckBox chkRsiUyumsuzluk, chkKlasikFibo;
        /// <summary>
        /// Enabled only while chkKlasikFibo is checked; its four choices are stored as the item
        /// text itself.
        /// </summary>
        private ComboBox cmbKlasikFiboSecimi;
        private CheckBox chkImpulse, chkSinyal, chkGecmisSinyal,chkNbarOptimize;
        /// <summary>
        /// Holds the direction choice for the optimize option and is enabled only while
        /// chkNbarOptimize is checked.
        /// </summary>
        private ComboBox cmbOptimizeAyiBoga;
        private CheckBox chkT3T1Trend, chkT2T1Trend, chkD3D1Trend, chkD2D1Trend, chkOnayEtiket, chkDolguTrendD2D1T2T1, chkDolguTrendD3D1T3T1,OranliGoster,chkHedef1,chkHedef2;
        /// <summary>
        /// Assigned once in the constructor; clicking it only closes the form, because every change
        /// has already been saved by then.
        /// </summary>
        private readonly Button btnCikis;
        /// <summary>
        /// Created only by InitializeComponent; Dispose checks it for null before releasing it.
        /// </summary>
        private IContainer components;

        /// <summary>
        /// Order matters throughout: every control gets its stored value (Checked or SelectedItem)
        /// before BaglaKontroller attaches the save handlers, so opening the form neither rewrites
        /// settings nor triggers a refresh. Moving a binding above the line that sets the initial
        /// value would save and refresh as the form opens.
        /// </summary>
        public FormasyonVeTrendParametreForm()
        {
            ToolTip toolTip = new ToolTip();
            this.Text = "FormasyonVeTrendler Ayarları";
            this.Width = 560;
            this.Height = 600;
            this.StartPosition = FormStartPosition.CenterParent;

            FlowLayoutPanel topPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                WrapContents = false,
            };

            // Every Dock = Top box stretches across the form's width. Its place on screen comes
            // from the Controls.Add sequence further down, not from the order in which the boxes
            // are created here.
            chkHedef1 = new CheckBox
            {
                Text = "Dalga Ortalaması Hedefini Aç",
                Dock = DockStyle.Top,
                Checked = Properties.Settings.Default.Formasyon_Hedef1AcKapa
            };
            chkHedef2= new CheckBox
            {
                Text = "Dalga Ortalaması 2 Hedefini Aç",
                Dock = DockStyle.Top,
                Checked = Properties.Settings.Default.Formasyon_Hedef2AcKapa
            };
            OranliGoster = new CheckBox
            {
                Text = "Kompozit Uyumu Aç",
                Dock = DockStyle.Top,
                Checked = Properties.Settings.Default.Formasyon_OranliGosterAcKapa
            };
            chkDolguTrendD2D1T2T1 = new CheckBox
            {
                Text = "Trend T2T1 D2D1 Arasını Dolgu Göster",
                Dock = DockStyle.Top,
                Checked= Properties.Settings.Default.Formasyon_DolguD21T21AcKapa
            };
            chkDolguTrendD3D1T3T1 = new CheckBox
            {
                Text = "Trend T3T1 D3D1 Arasını Dolgulu Göster",
                Dock = DockStyle.Top,
                Checked = Properties.Settings.Default.Formasyon_DolguD31T31AcKapa
            };
            chkZigZag = new CheckBox
            {
                Text = "ZigZag Göster",
                Dock = DockStyle.Top,
                Checked = Properties.Settings.Default.Formasyon_ZigZagAcKapa
            };
            chkTDetiket = new CheckBox
            {
                Text = "Son Tepe veya Dip Etiketi Göster",
                Dock = DockStyle.Top,
                Checked = Properties.Settings.Default.Formasyon_TrendTDEtiketAcKapa
            };
            chkTepeDiplerEtiket = new CheckBox
            {
                Text = "Tepeler ve Dipler Etiketi Göster",
                Dock = DockStyle.Top,
                Checked = Properties.Settings.Default.Formasyon_TepeDipEtiketleriAcKapa
            };
            // Parent of the harmonic row. It is auto-sized with a 6-pixel right margin so it sits
            // in line beside the letter boxes instead of filling a whole line.
            chkHarmonicFibosu = new CheckBox { Text = "Fibo Bilgi", Dock = DockStyle.Top, Checked = Properties.Settings.Default.Formasyon_HarmonicFibosuAcKapa };
            chkHarmonicFibosu.AutoSize = true;
            chkHarmonicFibosu.Margin = new Padding(0, 0, 6, 0);
            // The six letter boxes use CreateInlineCheckBox so they auto-size and sit side by side
            // in harmonicRow. Their enabled state is set near the end of the constructor, after
            // the parent's handler exists.
            chkHarmonic0XC0BC = CreateInlineCheckBox("0XC/0BC", Properties.Settings.Default.Formasyon_HarmonicFibo0XC0BCAcKapa);
            chkHarmonicA = CreateInlineCheckBox("A", Properties.Settings.Default.Formasyon_HarmonicFiboAAcKapa);
            chkHarmonicB = CreateInlineCheckBox("B", Properties.Settings.Default.Formasyon_HarmonicFiboBAcKapa);
            chkHarmonicC = CreateInlineCheckBox("C", Properties.Settings.Default.Formasyon_HarmonicFiboCAcKapa);
            chkHarmonicD = CreateInlineCheckBox("D", Properties.Settings.Default.Formasyon_HarmonicFiboDAcKapa);
            chkHarmonicXD = CreateInlineCheckBox("XD", Properties.Settings.Default.Formasyon_HarmonicFiboXDAcKapa);
            // WrapContents = false keeps all seven boxes on a single line, and AutoSize lets the
            // docked row take their height so they are not clipped.
            FlowLayoutPanel harmonicRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                WrapContents = false,
            };
            harmonicRow.Controls.Add(chkHarmonicFibosu);
            harmonicRow.Controls.Add(chkHarmonic0XC0BC);
            harmonicRow.Controls.Add(chkHarmonicA);
            harmonicRow.Controls.Add(chkHarmonicB);
            harmonicRow.Controls.Add(chkHarmonicC);
            harmonicRow.Controls.Add(chkHarmonicD);
            harmonicRow.Controls.Add(chkHarmonicXD);

            FlowLayoutPanel destekDesenRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                WrapContents = false,
            };
            // No Dock here because it lives inside destekDesenRow, which lays it out left to
            // right.
            chkDestekDirenc = new CheckBox
            {
                Text = "Onay Destek Dirençleri Göster",
                AutoSize = true,
                Checked = Properties.Settings.Default.Formasyon_DestekDirencAcKapa
            };
            // Enabled reads chkDestekDirenc.Checked at creation, which works only because that box
            // is built just above. The stored Checked value is applied even when the box starts
            // disabled.
            chkGecmisDestekDirenc = new CheckBox
            {
                Text = "Geçmiş Destek Dirençleri Göster",
                Checked = Properties.Settings.Default.Formasyon_GecmisDestekDirencAcKapa,
                AutoSize = true,
                Enabled = chkDestekDirenc.Checked
            };
            // Attached before the parent's save handler, so it runs first. Any change of the
            // parent clears the child, whether the parent was checked or cleared, so after
            // checking the parent the user must tick the history box again. If the child was
            // checked, that clear raises the child's own save-and-refresh, and then the parent's
            // save-and-refresh follows.
            chkDestekDirenc.CheckedChanged += (s, e) =>
            {
                chkGecmisDestekDirenc.Enabled = chkDestekDirenc.Checked;
                chkGecmisDestekDirenc.Checked = false;
            };
            chkFormasyonBilgisi = new CheckBox
            {
                Text = "Formasyon Bilgilerini Göster",
                Dock = DockStyle.Top,
                Checked = Properties.Settings.Default.Formasyon_FormasyonBilgisiAcKapa
            };
            FlowLayoutPanel formasyonZigZagRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                WrapContents = false
            };
            // No Dock because it sits with its combo in formasyonZigZagRow.
            chkGecmisFormasyon = new CheckBox
            {
                Text = "Geçmiş Aynı Formasyon Göster",
                Checked = Properties.Settings.Default.Formasyon_GecmisAyniFormasyonAcKapa,
                AutoSize = true
            };
            // DropDownList blocks typed text, so the value saved from this list is always one of
            // its three items or null.
            cmbGecmisFormasyonZigZag = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                AutoSize = true,
                Enabled = chkGecmisFormasyon.Checked
            };
            cmbGecmisFormasyonZigZag.Items.AddRange(new object[] { "3ZigZag", "4ZigZag", "5ZigZag" });
            cmbGecmisFormasyonZigZag.Enabled = chkGecmisFormasyon.Checked;
            // ?? replaces only a null setting with 3ZigZag. A non-null stored value that matches
            // no item leaves the list with no selection, and nothing is saved for it until the
            // user picks an item. Because no handler exists yet, this assignment does not save or
            // refresh.
            cmbGecmisFormasyonZigZag.SelectedItem = Properties.Settings.Default.Formasyon_GecmisAyniZigzagSecimi ?? "3ZigZag";
            // Only toggles Enabled. Unlike the support/resistance and signal pairs, clearing
            // chkGecmisFormasyon leaves the combo's selection and its setting as they were.
            chkGecmisFormasyon.CheckedChanged += (s, e) =>
            {
                cmbGecmisFormasyonZigZag.Enabled = chkGecmisFormasyon.Checked;
            };

            FlowLayoutPanel rsiRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                WrapContents = false
            };
            chkRsiUyumsuzluk = new CheckBox
            {
                Text = "RSI Uyumsuzluk Göster",
                Checked = Properties.Settings.Default.Formasyon_RSIAcKapa,
                AutoSize = true
            };
            FlowLayoutPanel klasikFiboRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                WrapContents = false
            };

            // No Dock because it shares klasikFiboRow with its combo.
            chkKlasikFibo = new CheckBox
            {
                Text = "Fibonacci Retracement Göster",
                Checked = Properties.Settings.Default.Formasyon_KlasikFiboAcKapa,
                AutoSize = true
            };

            cmbKlasikFiboSecimi = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                AutoSize = true,
                Enabled = chkKlasikFibo.Checked
            };

            // Unlike the past-formation list, this one starts at 2ZigZag, and the null default
            // below matches that first item.
            cmbKlasikFiboSecimi.Items.AddRange(new object[]
            {
                "2ZigZag",
                "3ZigZag",
                "4ZigZag",
                "5ZigZag"
            });

            cmbKlasikFiboSecimi.Enabled = chkKlasikFibo.Checked;
            // Same rule as the other combos: a null setting becomes 2ZigZag, and a stored text
            // that is not in the list leaves nothing selected.
            cmbKlasikFiboSecimi.SelectedItem = Properties.Settings.Default.Formasyon_KlasikFiboSecimi ?? "2ZigZag";

            // Only toggles Enabled; the chosen item and its setting survive while the box is
            // cleared.
            chkKlasikFibo.CheckedChanged += (s, e) =>
            {
                cmbKlasikFiboSecimi.Enabled = chkKlasikFibo.Checked;
            };

            chkImpulse = new CheckBox
            {
                Text = "Fibonacci Impulse Göster",
                Dock = DockStyle.Top,
                Checked = Properties.Settings.Default.Formasyon_ImpulseAcKapa
            };
            FlowLayoutPanel signalZigZagRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                WrapContents = false
            };
            // No Dock because it shares signalZigZagRow with the history box.
            chkSinyal = new CheckBox
            {
                Text = "Sinyalleri Göster",
                Checked = Properties.Settings.Default.Formasyon_SinyalAcKapa,
                AutoSize = true
            };
            // Starts disabled when chkSinyal is stored as off, but keeps its own stored Checked
            // value.
            chkGecmisSinyal = new CheckBox
            {
                Text = "Geçmiş Sinyalleri Göster",
                Checked = Properties.Settings.Default.Formasyon_GecmisSinyalAcKapa,
                AutoSize = true,
                Enabled = chkSinyal.Checked
            };
            // Same rule as the support/resistance pair: every change of chkSinyal clears
            // chkGecmisSinyal. If that box was checked, this clear saves false and refreshes
            // before chkSinyal's own handler runs.
            chkSinyal.CheckedChanged += (s, e) =>
            {
                chkGecmisSinyal.Enabled = chkSinyal.Checked;
                chkGecmisSinyal.Checked = false;
            };
            FlowLayoutPanel optimizeRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                WrapContents = false
            };
            chkNbarOptimize = new CheckBox
            {
                Text = "Optimizeli Göster",
                Checked = Properties.Settings.Default.Formasyon_NbarOptimizeAcKapa,
                AutoSize = true
            };
            // Enabled only while chkNbarOptimize is checked.
            cmbOptimizeAyiBoga = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                AutoSize = true,
                Enabled = chkNbarOptimize.Checked
            };
            // Two fixed choices, and the saved setting is the item text itself. Renaming an item
            // here makes values already saved under the old text load as no selection.
            cmbOptimizeAyiBoga.Items.AddRange(new object[] { "BOĞA", "AYI" });
            cmbOptimizeAyiBoga.Enabled = chkNbarOptimize.Checked;
            cmbOptimizeAyiBoga.SelectedItem = Properties.Settings.Default.Formasyon_OptimizeAyiBogaSec ?? "BOĞA";
            // Only toggles Enabled; the direction choice stays saved while the box is cleared.
            chkNbarOptimize.CheckedChanged += (s, e) =>
            {
                cmbOptimizeAyiBoga.Enabled = chkNbarOptimize.Checked;
            };
            // Each trend box is a single docked line built inline. They are bound below like the
            // others and have no parent or child links.
            chkT3T1Trend          = new CheckBox { Text = "T3-T1 Tepe Trendi Göster", Dock = DockStyle.Top, Checked = Properties.Settings.Default.Formasyon_TrendT3T1AcKapa };
            chkT2T1Trend          = new CheckBox { Text = "T2-T1 Tepe Trendi Göster", Dock = DockStyle.Top, Checked = Properties.Settings.Default.Formasyon_TrendT2T1AcKapa };
            chkD3D1Trend          = new CheckBox { Text = "D3-D1 Dip Trendi Göster", Dock = DockStyle.Top, Checked = Properties.Settings.Default.Formasyon_TrendD3D1AcKapa };
            chkD2D1Trend          = new CheckBox { Text = "D2-D1 Dip Trendi Göster", Dock = DockStyle.Top, Checked = Properties.Settings.Default.Formasyon_TrendD2D1AcKapa };
            chkOnayEtiket         = new CheckBox { Text = " △ ▽ Formasyon Onay Etiketi Göster", Dock = DockStyle.Top, Checked = Properties.Settings.Default.Formasyon_OnayEtiketiAcKapa };

            // Docked to the bottom edge, while every other direct child of the form docks to the
            // top.
            btnCikis = new Button { Text = "Çıkış", Dock = DockStyle.Bottom };

            // Binds each control to the setting of the same name that gave its initial value
            // above. The name must exist in the settings with a matching type (bool for check
            // boxes, string for combo boxes), or the settings indexer in BaglaKontroller throws
            // when the control changes. Every binding passes the same indicator key and template,
            // so any change refreshes that one indicator.
            BaglaKontroller(chkZigZag, "Formasyon_ZigZagAcKapa", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            BaglaKontroller(chkTDetiket, "Formasyon_TrendTDEtiketAcKapa", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            BaglaKontroller(chkTepeDiplerEtiket, "Formasyon_TepeDipEtiketleriAcKapa", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            BaglaKontroller(chkFormasyonBilgisi, "Formasyon_FormasyonBilgisiAcKapa", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            BaglaKontroller(chkGecmisFormasyon, "Formasyon_GecmisAyniFormasyonAcKapa", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            BaglaKontroller(cmbGecmisFormasyonZigZag, "Formasyon_GecmisAyniZigzagSecimi", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            BaglaKontroller(chkNbarOptimize, "Formasyon_NbarOptimizeAcKapa", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            BaglaKontroller(cmbOptimizeAyiBoga, "Formasyon_OptimizeAyiBogaSec", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            // The parent harmonic box is bound here, before its enable handler is added further
            // down. Clearing it therefore saves and refreshes for the parent first, and then the
            // child clears follow.
            BaglaKontroller(chkHarmonicFibosu, "Formasyon_HarmonicFibosuAcKapa", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            BaglaKontroller(chkHarmonic0XC0BC, "Formasyon_HarmonicFibo0XC0BCAcKapa", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            BaglaKontroller(chkHarmonicA, "Formasyon_HarmonicFiboAAcKapa", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            BaglaKontroller(chkHarmonicB, "Formasyon_HarmonicFiboBAcKapa", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            BaglaKontroller(chkHarmonicC, "Formasyon_HarmonicFiboCAcKapa", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            BaglaKontroller(chkHarmonicD, "Formasyon_HarmonicFiboDAcKapa", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            BaglaKontroller(chkHarmonicXD, "Formasyon_HarmonicFiboXDAcKapa", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            // Bound after the parent-child handler at the top, so a parent change runs the child
            // clear before this save.
            BaglaKontroller(chkDestekDirenc, "Formasyon_DestekDirencAcKapa", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            BaglaKontroller(chkGecmisDestekDirenc, "Formasyon_GecmisDestekDirencAcKapa", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            BaglaKontroller(chkRsiUyumsuzluk, "Formasyon_RSIAcKapa", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            BaglaKontroller(chkKlasikFibo, "Formasyon_KlasikFiboAcKapa", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            BaglaKontroller(cmbKlasikFiboSecimi, "Formasyon_KlasikFiboSecimi", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            BaglaKontroller(chkSinyal, "Formasyon_SinyalAcKapa", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            BaglaKontroller(chkGecmisSinyal, "Formasyon_GecmisSinyalAcKapa", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            BaglaKontroller(chkT3T1Trend, "Formasyon_TrendT3T1AcKapa", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            BaglaKontroller(chkT2T1Trend, "Formasyon_TrendT2T1AcKapa", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            BaglaKontroller(chkD3D1Trend, "Formasyon_TrendD3D1AcKapa", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            BaglaKontroller(chkD2D1Trend, "Formasyon_TrendD2D1AcKapa", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            BaglaKontroller(chkOnayEtiket, "Formasyon_OnayEtiketiAcKapa", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            BaglaKontroller(chkImpulse, "Formasyon_ImpulseAcKapa", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            BaglaKontroller(chkDolguTrendD3D1T3T1, "Formasyon_DolguD31T31AcKapa", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            BaglaKontroller(chkDolguTrendD2D1T2T1, "Formasyon_DolguD21T21AcKapa", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            BaglaKontroller(OranliGoster, "Formasyon_OranliGosterAcKapa", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            BaglaKontroller(chkHedef1, "Formasyon_Hedef1AcKapa", "Welrovio_FormasyonVeTrendler", "Linear Regression");
            BaglaKontroller(chkHedef2, "Formasyon_Hedef2AcKapa", "Welrovio_FormasyonVeTrendler", "Linear Regression");

            toolTip.SetToolTip(chkZigZag, "Dip Tepe Zigzag Çizimi Gösterir");
            toolTip.SetToolTip(chkTDetiket, "Son Tepe Dip Etiketi Gösterir");
            toolTip.SetToolTip(chkTepeDiplerEtiket, "Tepeler ve Dipler Etiketini gösterir");
            toolTip.SetToolTip(chkFormasyonBilgisi, "Formasyon Bilgi Kutusunu Gösterir");
            toolTip.SetToolTip(btnCikis, "Dikkat!!! Açık grafiklerinizdeki ayarlarda buna gore uyarlanır");
            toolTip.SetToolTip(chkGecmisFormasyon, "Son Formasyonun Geçmişte Benzerini Gösterir");
            toolTip.SetToolTip(cmbGecmisFormasyonZigZag, "SEçilen Zigzaga Göre Son Formasyonun Geçmişte Benzerini Gösterir");
            toolTip.SetToolTip(chkNbarOptimize, "Formasyon ve TRendler BOĞA AYI Seçimine göre Onaydan \nSonraki 10 bar içinde en iyi getiri yapmışa uyarlanır");
            toolTip.SetToolTip(cmbOptimizeAyiBoga, "Optimizasyon istenilen yön için seçim");
            toolTip.SetToolTip(chkHarmonicFibosu, "Harmonic M W model takibi için Fibonacci bilgilerini gösterir");
            toolTip.SetToolTip(chkHarmonic0XC0BC, "0XC / 0BC oran bilgisini gösterir");
            toolTip.SetToolTip(chkHarmonicA, "A oran bilgisini gösterir");
            toolTip.SetToolTip(chkHarmonicB, "B oran bilgisini gösterir");
            toolTip.SetToolTip(chkHarmonicC, "C oran bilgisini gösterir");
            toolTip.SetToolTip(chkHarmonicD, "D oran bilgisini gösterir");
            toolTip.SetToolTip(chkHarmonicXD, "XD oran bilgisini gösterir");
            toolTip.SetToolTip(chkDestekDirenc, "Formasyon yönüne göre Destek yada Direnç (STOP) çizgisini Gösterir");
            toolTip.SetToolTip(chkGecmisDestekDirenc, "Geçmiş teki Formasyon yönüne göre Destek yada Direnç (STOP) çizgisini Gösterir");
            toolTip.SetToolTip(chkRsiUyumsuzluk, "RSI UYUMSUZLUK gösterir");
            toolTip.SetToolTip(chkKlasikFibo, "Zigzag Seçime Göre Klasik Fibonacci bilgisini gösterir");
            toolTip.SetToolTip(cmbKlasikFiboSecimi, "Klasik Fibonacci için ZigZagSeçimi");
            toolTip.SetToolTip(chkSinyal, "Destek yada direnç çizgi kırımlarında değişen yön için ok işareti gösterir");
            toolTip.SetToolTip(chkGecmisSinyal, "Geçmiş Destek direnç kırımlarındaki ok işaretlerini gösterir");
            toolTip.SetToolTip(chkT3T1Trend, "T3-T1 Tepe Trend çizgisini Gösterir");
            toolTip.SetToolTip(chkT2T1Trend, "T2-T1 Tepe Trend çizgisini Gösterir");
            toolTip.SetToolTip(chkD3D1Trend, "D3-D1 Dip Trend çizgisini Gösterir");
            toolTip.SetToolTip(chkD2D1Trend, "D2-D1 Dip Trend çizgisini Gösterir");
            toolTip.SetToolTip(chkOnayEtiket, "Dip Yada Tepe Onay bar üzerinde yön  △ ▽ işaretlerini gösterir");
            toolTip.SetToolTip(chkDolguTrendD3D1T3T1, "T3-T1-D3-D1 kanal içini dolgu boya ile gösterir");
            toolTip.SetToolTip(chkDolguTrendD2D1T2T1, "T2-T1-D2-D1 kanal içini dolgu boya ile gösterir");
            toolTip.SetToolTip(OranliGoster, "Başka para birimi yada kompozit bakış için veriyi değiştirir.\nSAnal bar geçmiş içinde kullanılır.");
            toolTip.SetToolTip(chkHedef1, "5 dalganın Oranını Formasyona gore son dip yada \ntepeye ekleyerek Olası hedef gösterir");
            toolTip.SetToolTip(chkHedef2, "yükselen ve düşen ortalamasını zigzag oran toplamını \nFormasyona gore son dip yada tepeye ekleyerek Olası hedef gösterir");
            toolTip.SetToolTip(chkImpulse, "Formasyona gore son 3 dip ve tepe noktasının Fibonacci impulse noktasını verir");

            // Close is all that is needed, because every control has already saved its value as it
            // changed.
            btnCikis.Click += (s, e) => Close();

            // The paired controls go into their flow rows here, after all bindings; where a
            // control is placed has no effect on which handlers run.
            signalZigZagRow.Controls.Add(chkSinyal);
            signalZigZagRow.Controls.Add(chkGecmisSinyal);
            destekDesenRow.Controls.Add(chkDestekDirenc);
            destekDesenRow.Controls.Add(chkGecmisDestekDirenc);
            rsiRow.Controls.Add(chkRsiUyumsuzluk);
            formasyonZigZagRow.Controls.Add(chkGecmisFormasyon);
            formasyonZigZagRow.Controls.Add(cmbGecmisFormasyonZigZag);
            optimizeRow.Controls.Add(chkNbarOptimize);
            optimizeRow.Controls.Add(cmbOptimizeAyiBoga);
            klasikFiboRow.Controls.Add(chkKlasikFibo);
            klasikFiboRow.Controls.Add(cmbKlasikFiboSecimi);

            // With Dock = Top, WinForms places the last-added control at the top, so these appear
            // on screen roughly in reverse of this list: optimizeRow ends up first and
            // OranliGoster lowest, just above the button. Reordering these calls reorders the
            // window.
            Controls.Add(OranliGoster);
            Controls.Add(chkHedef2);
            Controls.Add(chkHedef1);
            Controls.Add(chkDolguTrendD3D1T3T1);
            Controls.Add(chkT3T1Trend);
            Controls.Add(chkD3D1Trend);
            Controls.Add(chkDolguTrendD2D1T2T1);
            Controls.Add(chkT2T1Trend);
            Controls.Add(chkD2D1Trend);
            Controls.Add(chkZigZag);
            Controls.Add(chkTDetiket);
            Controls.Add(chkTepeDiplerEtiket);
            Controls.Add(harmonicRow);
            Controls.Add(chkFormasyonBilgisi);
            Controls.Add(chkImpulse);
            Controls.Add(klasikFiboRow);
            Controls.Add(topPanel);
            Controls.Add(formasyonZigZagRow);
            Controls.Add(chkOnayEtiket);
            Controls.Add(destekDesenRow);
            Controls.Add(signalZigZagRow);
            Controls.Add(rsiRow);
            Controls.Add(optimizeRow);
            // Attached after the children are bound, so clearing the parent unchecks every checked
            // child and each uncheck runs that child's save-and-refresh. For example, with all six
            // children checked, one click that clears the parent gives seven refreshes: one for
            // the parent, then six for the children. Checking the parent only re-enables the
            // children.
            chkHarmonicFibosu.CheckedChanged += (s, e) =>
            {
                bool hasChildren = chkHarmonicFibosu.Checked;
                chkHarmonic0XC0BC.Enabled = hasChildren;
                chkHarmonicA.Enabled = hasChildren;
                chkHarmonicB.Enabled = hasChildren;
                chkHarmonicC.Enabled = hasChildren;
                chkHarmonicD.Enabled = hasChildren;
                chkHarmonicXD.Enabled = hasChildren;

                // Children are cleared only when the parent goes off, so re-checking the parent
                // brings back none of the earlier choices.
                if (!hasChildren)
                {
                    chkHarmonic0XC0BC.Checked = false;
                    chkHarmonicA.Checked = false;
                    chkHarmonicB.Checked = false;
                    chkHarmonicC.Checked = false;
                    chkHarmonicD.Checked = false;
                    chkHarmonicXD.Checked = false;
                }
            };

            // The handler above fires only on later changes, so the children's starting enabled
            // state is set here from the stored parent value. Without this block they would start
            // enabled even when the parent is stored as off.
            bool harmonicChildrenEnabled = chkHarmonicFibosu.Checked;
            chkHarmonic0XC0BC.Enabled = harmonicChildrenEnabled;
            chkHarmonicA.Enabled = harmonicChildrenEnabled;
            chkHarmonicB.Enabled = harmonicChildrenEnabled;
            chkHarmonicC.Enabled = harmonicChildrenEnabled;
            chkHarmonicD.Enabled = harmonicChildrenEnabled;
            chkHarmonicXD.Enabled = harmonicChildrenEnabled;

            // Added after all top-docked controls and docked to the bottom, so it stays below
            // them.
            Controls.Add(btnCikis);
        }

        /// <summary>
        /// Builds an auto-sized box with a 4-pixel left and 3-pixel top margin and no Dock, so
        /// several fit side by side in a flow row. value becomes the initial Checked state, set
        /// before any handler is attached.
        /// </summary>
        private CheckBox CreateInlineCheckBox(string text, bool value)
        {
            return new CheckBox
            {
                Text = text,
                AutoSize = true,
                Checked = value,
                Margin = new Padding(4, 3, 0, 0)
            };
        }

        /// <summary>
        /// Adds one handler per call: to CheckedChanged for check boxes or to SelectedIndexChanged
        /// for combo boxes, and none for any other control type. Binding the same control twice
        /// would save and refresh twice per change. indicatorKey and template are passed unchanged
        /// to IndicatorAddHelper.RefreshIndicator.
        /// </summary>
        private void BaglaKontroller(Control control, string settingName, string indicatorKey, string template)
        {
            // The closure captures the control, so the handler reads its value at the moment the
            // event fires, including changes made by the parent-child handlers.
            EventHandler changedHandler = (s, e) =>
            {
                // Check boxes store a bool; combo boxes store the selected item's text, or null
                // when nothing is selected, which the constructor's ?? later turns back into the
                // list's default item.
                if (control is CheckBox checkBox)
                    Properties.Settings.Default[settingName] = checkBox.Checked;
                else if (control is ComboBox comboBox)
                    Properties.Settings.Default[settingName] = comboBox.SelectedItem?.ToString();

                // Saves before refreshing so the new value is already persisted when
                // RefreshIndicator runs, then saves again afterwards.
                Properties.Settings.Default.Save();
                IndicatorAddHelper.RefreshIndicator(indicatorKey, template);
                Properties.Settings.Default.Save();
            };

            if (control is CheckBox cb) cb.CheckedChanged += changedHandler;
            if (control is ComboBox cmb) cmb.SelectedIndexChanged += changedHandler;
        }

        /// <summary>
        /// Releases the components container only on an explicit dispose and only if it was
        /// created; base.Dispose then disposes the form and its child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the components container that Dispose releases and sets a default client size
        /// and title.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(800, 450);
            this.Text = "FormasyonVeTrendParametre";
        }
    }
}
