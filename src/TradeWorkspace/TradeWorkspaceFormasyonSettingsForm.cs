/*
 * Modal dialog that edits the shared formation settings and saves them live. Every checkbox or
 * combo change rebuilds a settings object from the controls and passes it to
 * TradeWorkspaceFormasyonSettingsStore.Save, which rewrites the file and raises SettingsChanged.
 * The constructor builds the controls from the given settings, lays them out in a scrolling column
 * and sets the enable links between parent and child options. Only after that does it wire the
 * save handlers, so filling in the initial values triggers no save. The close button just ends the
 * dialog, because every change has already been stored.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ideal.TradeWorkspace
{
    public sealed class TradeWorkspaceFormasyonSettingsForm : Form
    {
        /// <summary>
        /// Used only for the combo background colour. All other control colours are copied from the
        /// form's BackColor and ForeColor.
        /// </summary>
        private readonly WorkspaceTheme _theme;
        /// <summary>
        /// Each control is created once in the constructor and read back by BuildSettings. Each
        /// field corresponds to the settings property of matching name.
        /// </summary>
        private readonly CheckBox _chkHedef1;
        private readonly CheckBox _chkHedef2;
        private readonly CheckBox _chkDolguD21T21;
        private readonly CheckBox _chkDolguD31T31;
        private readonly CheckBox _chkZigZag;
        private readonly CheckBox _chkTrendTd;
        private readonly CheckBox _chkTepeDip;
        private readonly CheckBox _chkHarmonicFibo;
        private readonly CheckBox _chkHarmonic0XC0BC;
        private readonly CheckBox _chkHarmonicA;
        private readonly CheckBox _chkHarmonicB;
        private readonly CheckBox _chkHarmonicC;
        private readonly CheckBox _chkHarmonicD;
        private readonly CheckBox _chkHarmonicXD;
        private readonly CheckBox _chkDestekDirenc;
        private readonly CheckBox _chkGecmisDestekDirenc;
        private readonly CheckBox _chkGecmisAyniFormasyon;
        private readonly ComboBox _cmbGecmisZigzag;
        private readonly CheckBox _chkRsi;
        private readonly CheckBox _chkKlasikFibo;
        private readonly ComboBox _cmbKlasikFibo;
        private readonly CheckBox _chkImpulse;
        private readonly CheckBox _chkSinyal;
        private readonly CheckBox _chkGecmisSinyal;
        private readonly CheckBox _chkTrendT3T1;
        private readonly CheckBox _chkTrendT2T1;
        private readonly CheckBox _chkTrendD3D1;
        private readonly CheckBox _chkTrendD2D1;
        private readonly CheckBox _chkOnayEtiketi;

        public TradeWorkspaceFormasyonSettingsForm(WorkspaceTheme theme, TradeWorkspaceFormasyonSettings settings)
        {
            _theme = theme;

            Text = "Trade Workspace Formasyon Ayarlari";
            Width = 560;
            Height = 720;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            // FixedDialog, with minimize and maximize removed, keeps the 560x720 size fixed.
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // These colours must be set before any control is created, because the Create helpers
            // copy BackColor and ForeColor into each control at creation time.
            BackColor = theme == WorkspaceTheme.Dark
                ? Color.FromArgb(14, 18, 24)
                : Color.White;
            ForeColor = theme == WorkspaceTheme.Dark
                ? Color.FromArgb(228, 232, 236)
                : Color.FromArgb(36, 42, 52);

            // Two rows: the options list takes all remaining height, and a fixed 46-pixel strip
            // holds the close button.
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.RowCount = 2;
            root.ColumnCount = 1;
            root.Padding = new Padding(12);
            root.BackColor = BackColor;
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
            Controls.Add(root);

            // A single top-down column with no wrapping. AutoScroll adds a scrollbar when the
            // options are taller than the dialog.
            FlowLayoutPanel body = new FlowLayoutPanel();
            body.Dock = DockStyle.Fill;
            body.FlowDirection = FlowDirection.TopDown;
            body.WrapContents = false;
            body.AutoScroll = true;
            body.BackColor = BackColor;
            root.Controls.Add(body, 0, 0);

            // Each Create call sets the initial state from the settings argument before any event
            // handler exists. These assignments therefore neither save nor toggle dependent
            // controls.
            _chkZigZag = CreateCheckBox("ZigZag Goster", settings.ZigZagAcik);
            _chkTrendTd = CreateCheckBox("Son Tepe veya Dip Etiketi Goster", settings.TrendTDEtiketAcik);
            _chkTepeDip = CreateCheckBox("Tepeler ve Dipler Etiketi Goster", settings.TepeDipEtiketAcik);
            _chkTrendT3T1 = CreateCheckBox("T3-T1 Tepe Trendi Goster", settings.TrendT3T1Acik);
            _chkTrendT2T1 = CreateCheckBox("T2-T1 Tepe Trendi Goster", settings.TrendT2T1Acik);
            _chkTrendD3D1 = CreateCheckBox("D3-D1 Dip Trendi Goster", settings.TrendD3D1Acik);
            _chkTrendD2D1 = CreateCheckBox("D2-D1 Dip Trendi Goster", settings.TrendD2D1Acik);
            _chkDolguD31T31 = CreateCheckBox("Trend T3T1 D3D1 Arasini Dolgulu Goster", settings.DolguD31T31Acik);
            _chkDolguD21T21 = CreateCheckBox("Trend T2T1 D2D1 Arasini Dolgu Goster", settings.DolguD21T21Acik);
            _chkOnayEtiketi = CreateCheckBox("Formasyon Onay Etiketi Goster", settings.OnayEtiketiAcik);
            _chkDestekDirenc = CreateCheckBox("Onay Destek Direncleri Goster", settings.DestekDirencAcik);
            _chkGecmisDestekDirenc = CreateCheckBox("Gecmis Destek Direncleri Goster", settings.GecmisDestekDirencAcik);
            _chkSinyal = CreateCheckBox("Sinyalleri Goster", settings.SinyalAcik);
            _chkGecmisSinyal = CreateCheckBox("Gecmis Sinyalleri Goster", settings.GecmisSinyalAcik);
            _chkGecmisAyniFormasyon = CreateCheckBox("Gecmis Ayni Formasyon Goster", settings.GecmisAyniFormasyonAcik);
            // If the stored choice is not one of these items, CreateCombo falls back to the first
            // one. For example, a stored "2ZigZag" shows "3ZigZag", and the next live save writes
            // "3ZigZag".
            _cmbGecmisZigzag = CreateCombo(new string[] { "3ZigZag", "4ZigZag", "5ZigZag" }, settings.GecmisAyniZigzagSecimi);
            _chkRsi = CreateCheckBox("RSI Uyumsuzluk Goster", settings.RsiAcik);
            _chkKlasikFibo = CreateCheckBox("Fibonacci Retracement Goster", settings.KlasikFiboAcik);
            _cmbKlasikFibo = CreateCombo(new string[] { "2ZigZag", "3ZigZag", "4ZigZag", "5ZigZag" }, settings.KlasikFiboSecimi);
            // The harmonic parent is sized to its own text so that the inline child boxes can
            // follow it on the same row.
            _chkHarmonicFibo = CreateCheckBox("Fibo Bilgi", settings.HarmonicFiboAcik);
            _chkHarmonicFibo.AutoSize = true;
            _chkHarmonicFibo.Width = _chkHarmonicFibo.PreferredSize.Width;
            _chkHarmonicFibo.Margin = new Padding(0, 0, 6, 0);
            _chkHarmonic0XC0BC = CreateInlineCheckBox("0XC/0BC", settings.HarmonicFibo0XC0BCAcik);
            _chkHarmonicA = CreateInlineCheckBox("A", settings.HarmonicFiboAAcik);
            _chkHarmonicB = CreateInlineCheckBox("B", settings.HarmonicFiboBAcik);
            _chkHarmonicC = CreateInlineCheckBox("C", settings.HarmonicFiboCAcik);
            _chkHarmonicD = CreateInlineCheckBox("D", settings.HarmonicFiboDAcik);
            _chkHarmonicXD = CreateInlineCheckBox("XD", settings.HarmonicFiboXDAcik);
            _chkImpulse = CreateCheckBox("Fibonacci Impulse Goster", settings.ImpulseAcik);
            _chkHedef1 = CreateCheckBox("Dalga Ortalamasi Hedefini Ac", settings.Hedef1Acik);
            _chkHedef2 = CreateCheckBox("Dalga Ortalamasi 2 Hedefini Ac", settings.Hedef2Acik);
            // A horizontal row holding the parent and its six child boxes. WrapContents false
            // keeps them on one line.
            FlowLayoutPanel harmonicRow = new FlowLayoutPanel();
            harmonicRow.Width = 500;
            harmonicRow.AutoSize = true;
            harmonicRow.FlowDirection = FlowDirection.LeftToRight;
            harmonicRow.WrapContents = false;
            harmonicRow.Margin = new Padding(0, 0, 0, 6);
            harmonicRow.BackColor = BackColor;
            harmonicRow.Controls.Add(_chkHarmonicFibo);
            harmonicRow.Controls.Add(_chkHarmonic0XC0BC);
            harmonicRow.Controls.Add(_chkHarmonicA);
            harmonicRow.Controls.Add(_chkHarmonicB);
            harmonicRow.Controls.Add(_chkHarmonicC);
            harmonicRow.Controls.Add(_chkHarmonicD);
            harmonicRow.Controls.Add(_chkHarmonicXD);

            // The order of these Add calls sets the top-to-bottom order in the dialog, independent
            // of the order in which the controls were created.
            body.Controls.Add(_chkZigZag);
            body.Controls.Add(_chkTrendTd);
            body.Controls.Add(_chkTepeDip);
            body.Controls.Add(_chkTrendT3T1);
            body.Controls.Add(_chkTrendT2T1);
            body.Controls.Add(_chkTrendD3D1);
            body.Controls.Add(_chkTrendD2D1);
            body.Controls.Add(_chkDolguD31T31);
            body.Controls.Add(_chkDolguD21T21);
            body.Controls.Add(_chkOnayEtiketi);
            body.Controls.Add(_chkDestekDirenc);
            body.Controls.Add(_chkGecmisDestekDirenc);
            body.Controls.Add(_chkSinyal);
            body.Controls.Add(_chkGecmisSinyal);
            body.Controls.Add(_chkGecmisAyniFormasyon);
            body.Controls.Add(CreateLabeledHost("Gecmis Formasyon ZigZag", _cmbGecmisZigzag));
            body.Controls.Add(_chkRsi);
            body.Controls.Add(_chkKlasikFibo);
            body.Controls.Add(CreateLabeledHost("Klasik Fibo Secimi", _cmbKlasikFibo));
            body.Controls.Add(harmonicRow);
            body.Controls.Add(_chkImpulse);
            body.Controls.Add(_chkHedef1);
            body.Controls.Add(_chkHedef2);

            // The initial enable states mirror the parent boxes, and the handlers below keep them
            // in step. Dependent options are only disabled and keep their checked value. The
            // harmonic children are the exception: they are also cleared when their parent is
            // unchecked.
            _chkGecmisDestekDirenc.Enabled = _chkDestekDirenc.Checked;
            _chkGecmisSinyal.Enabled = _chkSinyal.Checked;
            _cmbGecmisZigzag.Enabled = _chkGecmisAyniFormasyon.Checked;
            _cmbKlasikFibo.Enabled = _chkKlasikFibo.Checked;
            SetHarmonicChildrenEnabled(_chkHarmonicFibo.Checked);
            _chkDestekDirenc.CheckedChanged += delegate { _chkGecmisDestekDirenc.Enabled = _chkDestekDirenc.Checked; };
            _chkSinyal.CheckedChanged += delegate { _chkGecmisSinyal.Enabled = _chkSinyal.Checked; };
            _chkGecmisAyniFormasyon.CheckedChanged += delegate { _cmbGecmisZigzag.Enabled = _chkGecmisAyniFormasyon.Checked; };
            _chkKlasikFibo.CheckedChanged += delegate { _cmbKlasikFibo.Enabled = _chkKlasikFibo.Checked; };
            // This handler is attached before WireLivePreviewEvents, so unchecking the parent
            // clears the children first. Each child that was checked fires its own save, and then
            // the parent's save runs. Those child saves already see the parent as false, because
            // Checked is updated before CheckedChanged fires.
            _chkHarmonicFibo.CheckedChanged += delegate
            {
                SetHarmonicChildrenEnabled(_chkHarmonicFibo.Checked);
                if (!_chkHarmonicFibo.Checked)
                    SetHarmonicChildrenChecked(false);
            };
            WireLivePreviewEvents();

            // RightToLeft flow places the close button at the right edge of the bottom strip.
            FlowLayoutPanel actionPanel = new FlowLayoutPanel();
            actionPanel.Dock = DockStyle.Fill;
            actionPanel.FlowDirection = FlowDirection.RightToLeft;
            actionPanel.WrapContents = false;
            actionPanel.BackColor = BackColor;
            root.Controls.Add(actionPanel, 0, 1);

            Button btnClose = new Button();
            btnClose.Text = "Kapat";
            btnClose.Width = 92;
            btnClose.Height = 30;
            btnClose.BackColor = Color.FromArgb(24, 119, 242);
            btnClose.ForeColor = Color.White;
            btnClose.FlatStyle = FlatStyle.Flat;
            // There is no cancel path. Live saves have already stored every change, so closing
            // only sets DialogResult to OK.
            btnClose.Click += delegate
            {
                DialogResult = DialogResult.OK;
                Close();
            };
            actionPanel.Controls.Add(btnClose);
        }

        /// <summary>
        /// Subscribes the save handler to every option control, including the harmonic children and
        /// both combos, so any toggle or selection is written immediately.
        /// </summary>
        private void WireLivePreviewEvents()
        {
            CheckBox[] boxes = new CheckBox[]
            {
                _chkHedef1, _chkHedef2, _chkDolguD21T21, _chkDolguD31T31, _chkZigZag, _chkTrendTd, _chkTepeDip,
                _chkHarmonicFibo, _chkDestekDirenc, _chkGecmisDestekDirenc, _chkGecmisAyniFormasyon, _chkRsi,
                _chkKlasikFibo, _chkImpulse, _chkSinyal, _chkGecmisSinyal, _chkTrendT3T1, _chkTrendT2T1,
                _chkTrendD3D1, _chkTrendD2D1, _chkOnayEtiketi, _chkHarmonic0XC0BC, _chkHarmonicA,
                _chkHarmonicB, _chkHarmonicC, _chkHarmonicD, _chkHarmonicXD, _chkHarmonicFibo
            };

            foreach (CheckBox box in boxes)
                box.CheckedChanged += HandleLivePreviewChanged;

            _cmbGecmisZigzag.SelectedIndexChanged += HandleLivePreviewChanged;
            _cmbKlasikFibo.SelectedIndexChanged += HandleLivePreviewChanged;
        }

        /// <summary>
        /// Rebuilds the whole settings object from the controls instead of patching one field, so
        /// each save reflects the full dialog state. Only IO and access errors are swallowed.
        /// Store.Save has already replaced the in-memory settings by then, so Current still changes
        /// but SettingsChanged is not raised. Any other exception propagates out of the event
        /// handler.
        /// </summary>
        private void HandleLivePreviewChanged(object sender, EventArgs e)
        {
            try
            {
                TradeWorkspaceFormasyonSettingsStore.Save(BuildSettings(), true);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// A fixed 360x28 size keeps the full-width options aligned. The colours come from the form
        /// at creation, which is why the constructor sets them first.
        /// </summary>
        private CheckBox CreateCheckBox(string text, bool value)
        {
            CheckBox chk = new CheckBox();
            chk.AutoSize = false;
            chk.Width = 360;
            chk.Height = 28;
            chk.Text = text;
            chk.Checked = value;
            chk.ForeColor = ForeColor;
            chk.BackColor = BackColor;
            chk.Font = new Font("Segoe UI", 9.25F, FontStyle.Regular);
            chk.Margin = new Padding(0, 0, 0, 6);
            return chk;
        }

        /// <summary>
        /// AutoSize with only a small left margin packs the harmonic children tightly after the
        /// parent box.
        /// </summary>
        private CheckBox CreateInlineCheckBox(string text, bool value)
        {
            CheckBox chk = new CheckBox();
            chk.AutoSize = true;
            chk.Text = text;
            chk.Checked = value;
            chk.ForeColor = ForeColor;
            chk.BackColor = BackColor;
            chk.Font = new Font("Segoe UI", 9.25F, FontStyle.Regular);
            chk.Margin = new Padding(4, 0, 0, 0);
            return chk;
        }

        /// <summary>
        /// DropDownList limits the value to the given items. Assigning SelectedItem a value that is
        /// not in the list, or null, leaves SelectedIndex at -1, so the first item is chosen
        /// instead. As a result, the combo always has a selection when it has items.
        /// </summary>
        private ComboBox CreateCombo(string[] items, string selected)
        {
            ComboBox cmb = new ComboBox();
            cmb.Width = 140;
            cmb.DropDownStyle = ComboBoxStyle.DropDownList;
            cmb.BackColor = _theme == WorkspaceTheme.Dark ? Color.FromArgb(20, 27, 36) : Color.White;
            cmb.ForeColor = ForeColor;
            cmb.FlatStyle = FlatStyle.Flat;
            cmb.Items.AddRange(items);
            cmb.SelectedItem = selected;
            if (cmb.SelectedIndex < 0 && cmb.Items.Count > 0)
                cmb.SelectedIndex = 0;
            return cmb;
        }

        /// <summary>
        /// Places a control under a small grey caption in a 360x48 two-row table, with 18 pixels
        /// for the caption and 28 for the control. Docking the control left keeps its own width,
        /// such as the 140 pixels set for the combos.
        /// </summary>
        private Control CreateLabeledHost(string label, Control control)
        {
            TableLayoutPanel panel = new TableLayoutPanel();
            panel.Width = 360;
            panel.Height = 48;
            panel.ColumnCount = 1;
            panel.RowCount = 2;
            panel.Margin = new Padding(0, 0, 0, 6);
            panel.BackColor = BackColor;
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 18F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));

            Label lbl = new Label();
            lbl.Text = label;
            lbl.Dock = DockStyle.Fill;
            lbl.ForeColor = Color.FromArgb(148, 163, 184);
            lbl.BackColor = BackColor;
            lbl.Font = new Font("Segoe UI", 8.5F, FontStyle.Regular);

            control.Dock = DockStyle.Left;
            panel.Controls.Add(lbl, 0, 0);
            panel.Controls.Add(control, 0, 1);
            return panel;
        }

        /// <summary>
        /// Maps each control straight to its property without validation. Convert.ToString turns a
        /// null selection into an empty string, which Normalize then replaces with the default.
        /// Disabled boxes are still read, so GecmisSinyalAcik, for example, keeps its checked value
        /// while SinyalAcik is off.
        /// </summary>
        private TradeWorkspaceFormasyonSettings BuildSettings()
        {
            return new TradeWorkspaceFormasyonSettings
            {
                Hedef1Acik = _chkHedef1.Checked,
                Hedef2Acik = _chkHedef2.Checked,
                DolguD21T21Acik = _chkDolguD21T21.Checked,
                DolguD31T31Acik = _chkDolguD31T31.Checked,
                ZigZagAcik = _chkZigZag.Checked,
                TrendTDEtiketAcik = _chkTrendTd.Checked,
                TepeDipEtiketAcik = _chkTepeDip.Checked,
                HarmonicFiboAcik = _chkHarmonicFibo.Checked,
                HarmonicFibo0XC0BCAcik = _chkHarmonic0XC0BC.Checked,
                HarmonicFiboAAcik = _chkHarmonicA.Checked,
                HarmonicFiboBAcik = _chkHarmonicB.Checked,
                HarmonicFiboCAcik = _chkHarmonicC.Checked,
                HarmonicFiboDAcik = _chkHarmonicD.Checked,
                HarmonicFiboXDAcik = _chkHarmonicXD.Checked,
                DestekDirencAcik = _chkDestekDirenc.Checked,
                GecmisDestekDirencAcik = _chkGecmisDestekDirenc.Checked,
                GecmisAyniFormasyonAcik = _chkGecmisAyniFormasyon.Checked,
                GecmisAyniZigzagSecimi = Convert.ToString(_cmbGecmisZigzag.SelectedItem),
                RsiAcik = _chkRsi.Checked,
                KlasikFiboAcik = _chkKlasikFibo.Checked,
                KlasikFiboSecimi = Convert.ToString(_cmbKlasikFibo.SelectedItem),
                ImpulseAcik = _chkImpulse.Checked,
                SinyalAcik = _chkSinyal.Checked,
                GecmisSinyalAcik = _chkGecmisSinyal.Checked,
                TrendT3T1Acik = _chkTrendT3T1.Checked,
                TrendT2T1Acik = _chkTrendT2T1.Checked,
                TrendD3D1Acik = _chkTrendD3D1.Checked,
                TrendD2D1Acik = _chkTrendD2D1.Checked,
                OnayEtiketiAcik = _chkOnayEtiketi.Checked
            };
        }

        /// <summary>
        /// Toggles only whether the six children are enabled, not their checked state. Re-checking
        /// the parent therefore leaves any children cleared earlier unchecked.
        /// </summary>
        private void SetHarmonicChildrenEnabled(bool enabled)
        {
            _chkHarmonic0XC0BC.Enabled = enabled;
            _chkHarmonicA.Enabled = enabled;
            _chkHarmonicB.Enabled = enabled;
            _chkHarmonicC.Enabled = enabled;
            _chkHarmonicD.Enabled = enabled;
            _chkHarmonicXD.Enabled = enabled;
        }

        /// <summary>
        /// Setting Checked raises CheckedChanged only for boxes whose value actually changes. Each
        /// such box then triggers a live save through HandleLivePreviewChanged.
        /// </summary>
        private void SetHarmonicChildrenChecked(bool value)
        {
            _chkHarmonic0XC0BC.Checked = value;
            _chkHarmonicA.Checked = value;
            _chkHarmonicB.Checked = value;
            _chkHarmonicC.Checked = value;
            _chkHarmonicD.Checked = value;
            _chkHarmonicXD.Checked = value;
        }
    }
}
