/*
 * Shows a dialog that collects the settings of a criteria-based trading bot and saves them as a
 * new TradeBot. The constructor calls BuildUi to create every control and fill the account lists
 * from cxPortfolio settings. When the form is first shown, ApplyBotPermissionAsync decides whether
 * the real-order option stays available; it looks at the connection, the user name, a cached
 * licence check and the WELROVIO flag. On save, Kaydet validates the input, turns each filter's
 * condition JSON into a name-to-(min, max) map and merges symbols and periods from the buy and
 * sell panels. It then passes the bot to BotManager.KaydetYeni, exposes it through Sonuc and
 * closes with OK. DuzenleModuYukle copies an existing bot into the controls and switches to edit
 * mode, so it must run after construction.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using ideal.Domain;


namespace ideal.Robot
{
    /// <summary>
    /// Modal dialog; the caller checks the DialogResult and reads Sonuc. The name and account
    /// fields are filled by BuildUi, and the settings are written back into them by
    /// DuzenleModuYukle.
    /// </summary>
    public class RobotKriterForm : Form
    {
        /// <summary>
        /// A single shared system instance for all forms, read for the connection and WELROVIO
        /// flags.
        /// </summary>
        private static readonly cxSistem _sistem = SistemCache.GetOrCreate();

        private TextBox txtAd;
        private ComboBox cmbHesap;
        private ComboBox cmbHesapNo;
        private ComboBox cmbEmirTipi;
        private ComboBox cmbLotPara;
        private NumericUpDown numLot;
        private NumericUpDown numButce;
        private RadioButton rbSim, rbGercek;
        private Button btnKaydet, btnIptal;
        private TabControl tabKriter;
        private KriterSecimPanel pnlAlis, pnlSatis;
        /// <summary>
        /// Stays null until Kaydet passes every check. It is set just before DialogResult becomes
        /// OK, so it is only meaningful after an OK result.
        /// </summary>
        public TradeBot Sonuc { get; private set; }

        // Düzenleme modu + orijinal ad (isim değiştirilmiyorsa benzersizlik kontrolünü atla)
        private bool _isEditMode = false;
        private string _editOriginalAd = null;

        private System.Windows.Forms.CheckBox chkSaatKisit;
        private System.Windows.Forms.CheckBox chkSureBitimiPozKapat;
        private System.Windows.Forms.DateTimePicker dtBas; // HH:mm
        private System.Windows.Forms.DateTimePicker dtBit; // HH:mm

        // Hisse Kârda  →
        private System.Windows.Forms.CheckBox chkKardaKapat;
        private System.Windows.Forms.NumericUpDown nudKardaYuzde;

        // Hisse Zararda →
        private System.Windows.Forms.CheckBox chkZarardaKapat;
        private System.Windows.Forms.NumericUpDown nudZarardaYuzde;

        /// <summary>
        /// True only while BuildUi fills the account combo. During that time the combo's
        /// SelectedIndexChanged handler does nothing, and BuildUi calls FillHesapNo itself once the
        /// list is ready.
        /// </summary>
        private bool _uiLoading = false;

        /// <summary>
        /// BuildUi must run first because every field used later is created there.
        /// </summary>
        public RobotKriterForm()
        {
            Text = "Yeni Bot (Kriter Bazlı)";
            Size = new System.Drawing.Size(900, 650
            );
            StartPosition = FormStartPosition.CenterParent;
            BuildUi();
            // The permission check runs on Shown, after any DuzenleModuYukle call made before
            // ShowDialog. A real-order choice loaded from a bot can therefore be cleared again
            // here when permission is missing.
            this.Shown += async (s, e) => await ApplyBotPermissionAsync();

        }

        /// <summary>
        /// Rebuilds the account-number list for the account selected in cmbHesap and selects the
        /// first number. BeginUpdate with EndUpdate in finally keeps repainting suspended even when
        /// one of the early returns is taken.
        /// </summary>
        private void FillHesapNo()
        {
            cmbHesapNo.BeginUpdate();
            try
            {
                cmbHesapNo.Items.Clear();
                string secHesap = cmbHesap.SelectedItem as string;
                // The list was already cleared, so with no account selected (for example an empty
                // account dictionary) the number combo stays empty.
                if (secHesap == null) return;
                // An account name missing from the dictionary also leaves the number list empty,
                // rather than keeping the numbers of the previously selected account.
                if (!cxPortfolio.Setting.AccountDictionary.TryGetValue(secHesap, out var kayit)) return;

                foreach (var no in kayit.AccountNoList)
                    cmbHesapNo.Items.Add(no);
                // The first account number is selected automatically, so cmbHesapNo.Text is not
                // empty when the account has numbers. Kaydet relies on that text for real orders.
                if (cmbHesapNo.Items.Count > 0) cmbHesapNo.SelectedIndex = 0;
            }
            finally { cmbHesapNo.EndUpdate(); }
        }

        /// <summary>
        /// Builds a single-column layout. Row 0 holds the name, with a fixed height of 50 pixels.
        /// Row 1 is an auto-sized table with the account combos, the time window and the order
        /// settings. Row 2 holds the buy/sell criteria tabs and fills the rest. The Save/Cancel
        /// panel is docked at the bottom of the form, outside the layout.
        /// </summary>
        private void BuildUi()
        {
            BackColor = Color.FromArgb(28, 31, 38);
            Font = new System.Drawing.Font("Segoe UI", 9f);

            // ── Ana yerleşim ──────────────────────────────────────────────────────
            var mainLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50f));   // Bot Adı
            mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));       // Hesap + ayarlar
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));  // Sekmeler
            Controls.Add(mainLayout);

            // Satır 0: Bot Adı (yukarıda, ayrı satır)
            var pnlBotAdi = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(15, 10, 0, 0),
                Margin = new Padding(0),
                WrapContents = false
            };
            pnlBotAdi.Controls.Add(new Label
            {
                Text = "Bot Adı:",
                ForeColor = Color.White,
                AutoSize = true,
                Padding = new Padding(0, 5, 0, 0)
            });
            txtAd = new TextBox { Width = 250 };
            pnlBotAdi.Controls.Add(txtAd);
            mainLayout.Controls.Add(pnlBotAdi, 0, 0);

            // Satır 1: Hesap, Saatler
            var pnlUst = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 4,
                RowCount = 3,
                Padding = new Padding(15, 5, 15, 5),
                Margin = new Padding(0)
            };
            pnlUst.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            pnlUst.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55f));
            pnlUst.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            pnlUst.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45f));
            pnlUst.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            pnlUst.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            pnlUst.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            mainLayout.Controls.Add(pnlUst, 0, 1);

            var lblHesap = new Label
            {
                Text = "Hesap:",
                ForeColor = Color.White,
                AutoSize = true,
                Padding = new Padding(0, 6, 0, 0),
                Margin = new Padding(0, 0, 8, 0)
            };
            cmbHesap = new ComboBox
            {
                Width = 220,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(0, 2, 18, 0)
            };

            var lblHesapNo = new Label
            {
                Text = "Hesap No:",
                ForeColor = Color.White,
                AutoSize = true,
                Padding = new Padding(0, 6, 0, 0),
                Margin = new Padding(0, 0, 8, 0)
            };
            cmbHesapNo = new ComboBox { Width = 120, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 2, 0, 0) };
            pnlUst.Controls.Add(lblHesap, 0, 0);
            pnlUst.Controls.Add(cmbHesap, 1, 0);
            pnlUst.Controls.Add(lblHesapNo, 2, 0);
            pnlUst.Controls.Add(cmbHesapNo, 3, 0);

            // Suppresses the SelectedIndexChanged handler while items are added and the first
            // account is selected. Without it, FillHesapNo would run once from the event and again
            // from the explicit call below.
            _uiLoading = true;
            foreach (var kvp in cxPortfolio.Setting.AccountDictionary)
                cmbHesap.Items.Add(kvp.Key);
            cmbHesap.SelectedIndexChanged += (s, e) =>
            {
                if (_uiLoading) return;
                FillHesapNo();
            };
            // Selecting index 0 fires SelectedIndexChanged, but the _uiLoading guard ignores it.
            // The call on the next line fills the numbers for the first account exactly once.
            if (cmbHesap.Items.Count > 0) cmbHesap.SelectedIndex = 0;
            FillHesapNo();
            _uiLoading = false;

            // “Saatler’de işlem + başlangıç—bitiş” (alt satır, hesap alanının altına hizalı)
            chkSaatKisit = new CheckBox
            {
                Text = "Saatler arasında işlem yap",
                ForeColor = Color.White,
                AutoSize = true,
                Checked = false,
                Margin = new Padding(0, 6, 10, 0)
            };
            // Starts disabled. Only RefreshTimeUi enables it, and it also unchecks it whenever the
            // time restriction is turned off.
            chkSureBitimiPozKapat = new CheckBox
            {
                Text = "Süre bitiminde pozisyonları kapat",
                ForeColor = Color.White,
                AutoSize = true,
                Checked = false,
                Margin = new Padding(10, 6, 0, 0),
                Enabled = false
            };
            // Defaults to 10:00 today, and dtBit to 18:00. Only the time part matters later,
            // because Kaydet stores the value formatted as HH:mm.
            dtBas = new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "HH:mm",
                ShowUpDown = true,
                Value = DateTime.Today.AddHours(10),
                Width = 80,
                Margin = new Padding(0, 2, 6, 0)
            };
            dtBit = new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "HH:mm",
                ShowUpDown = true,
                Value = DateTime.Today.AddHours(18),
                Width = 80,
                Margin = new Padding(0, 2, 0, 0)
            };
            var lblTo = new Label
            {
                Text = "-",
                ForeColor = Color.White,
                AutoSize = true,
                Padding = new Padding(0, 6, 0, 0),
                Margin = new Padding(0, 0, 6, 0)
            };
            var pnlSaat = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            pnlSaat.Controls.Add(chkSaatKisit);
            pnlSaat.Controls.Add(dtBas); pnlSaat.Controls.Add(lblTo); pnlSaat.Controls.Add(dtBit);
            pnlSaat.Controls.Add(chkSureBitimiPozKapat);
            pnlUst.Controls.Add(pnlSaat, 0, 1);
            pnlUst.SetColumnSpan(pnlSaat, 4);
            // After this, every change of the restriction box re-syncs the pickers and the
            // close-at-end box. The direct call below applies the initial unchecked state: both
            // pickers and the close-at-end option are disabled.
            chkSaatKisit.CheckedChanged += (s, e) => RefreshTimeUi();
            RefreshTimeUi(); // ilk durum

            // These handlers are attached after the initial values are set, so building the form
            // does not tick the box. Any later change of either time, including one made from
            // code, turns the restriction on if it is off.
            dtBas.ValueChanged += (s, e) => { if (!chkSaatKisit.Checked) chkSaatKisit.Checked = true; };
            dtBit.ValueChanged += (s, e) => { if (!chkSaatKisit.Checked) chkSaatKisit.Checked = true; };

            var pnlAyarlar = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(0, 5, 0, 0),
                Margin = new Padding(0)
            };

            // Holds either a lot count or a money amount, depending on cmbLotPara. It is a whole
            // number from 1 to 100000, because DecimalPlaces keeps its default.
            numLot = new NumericUpDown { Minimum = 1, Maximum = 100000, Value = 1, Width = 70 };
            cmbLotPara = new ComboBox { Width = 70, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbLotPara.Items.Add("Lot");
            cmbLotPara.Items.Add("Para");
            cmbLotPara.SelectedIndex = 0;

            // Budget from 1000 to 100000000 in steps of 1000. Kaydet stores this value as both the
            // starting and the current capital.
            numButce = new NumericUpDown { Minimum = 1000, Maximum = 100000000, Increment = 1000, Value = 10000, Width = 100 };

            cmbEmirTipi = new ComboBox { Width = 130, DropDownStyle = ComboBoxStyle.DropDownList };
            // Only one order type is offered, and it is preselected, so cmbEmirTipi.Text is never
            // empty on save.
            cmbEmirTipi.Items.AddRange(new object[] { "Piyasadan Limite"});
            cmbEmirTipi.SelectedIndex = 0;

            // Simulation is the default. rbGercek stays enabled until ApplyBotPermissionAsync
            // decides; if that check fails, it is disabled and shown in red.
            rbSim = new RadioButton { Text = "Simülasyon", Checked = true, ForeColor = Color.White, Margin = new Padding(10, 6, 0, 0) };
            rbGercek = new RadioButton { Text = "Gerçek Emir", ForeColor = Color.White, Margin = new Padding(10, 6, 0, 0) };

            pnlAyarlar.Controls.Add(cmbLotPara);
            pnlAyarlar.Controls.Add(numLot);
            pnlAyarlar.Controls.Add(new Label { Text = "Emir Tipi:", ForeColor = Color.White, Padding = new Padding(10, 6, 0, 0), AutoSize = true });
            pnlAyarlar.Controls.Add(cmbEmirTipi);
            pnlAyarlar.Controls.Add(rbSim);
            pnlAyarlar.Controls.Add(rbGercek);
            pnlAyarlar.Controls.Add(new Label { Text = "Bütçe (₺):", ForeColor = Color.White, Padding = new Padding(10, 6, 0, 0), AutoSize = true });
            pnlAyarlar.Controls.Add(numButce);

            // Hisse Kârda
            chkKardaKapat = new CheckBox
            {
                Text = "Hisse Kârda ise kapat",
                ForeColor = Color.White,
                AutoSize = true,
                Margin = new Padding(15, 6, 0, 0)
            };
            // Percentage threshold with two decimals, from 0 to 1000 in steps of 0.25. Zero is
            // allowed in the control, but Kaydet rejects it while the matching box is checked.
            nudKardaYuzde = new NumericUpDown
            {
                DecimalPlaces = 2,
                Minimum = 0.00M,
                Maximum = 1000M,
                Increment = 0.25M,
                Width = 70,
                Enabled = false,
                Margin = new Padding(6, 2, 0, 0)
            };
            pnlAyarlar.Controls.Add(chkKardaKapat);
            pnlAyarlar.Controls.Add(new Label
            {
                Text = "%",
                ForeColor = Color.White,
                AutoSize = true,
                Padding = new Padding(4, 6, 0, 0),
                Margin = new Padding(3, 0, 0, 0)
            });
            pnlAyarlar.Controls.Add(nudKardaYuzde);
            // Unchecking also resets the percentage to 0. If the box is checked again, it
            // therefore starts at 0 and must be raised before Kaydet accepts it.
            chkKardaKapat.CheckedChanged += (s, e) =>
            {
                nudKardaYuzde.Enabled = chkKardaKapat.Checked;
                if (!chkKardaKapat.Checked) nudKardaYuzde.Value = 0;
            };

            // Hisse Zararda
            chkZarardaKapat = new CheckBox
            {
                Text = "Hisse Zararda ise kapat",
                ForeColor = Color.White,
                AutoSize = true,
                Margin = new Padding(15, 6, 0, 0)
            };
            nudZarardaYuzde = new NumericUpDown
            {
                DecimalPlaces = 2,
                Minimum = 0.00M,
                Maximum = 1000M,
                Increment = 0.25M,
                Width = 70,
                Enabled = false,
                Margin = new Padding(6, 2, 0, 0)
            };
            pnlAyarlar.Controls.Add(chkZarardaKapat);
            pnlAyarlar.Controls.Add(new Label
            {
                Text = "%",
                ForeColor = Color.White,
                AutoSize = true,
                Padding = new Padding(4, 6, 0, 0),
                Margin = new Padding(3, 0, 0, 0)
            });
            pnlAyarlar.Controls.Add(nudZarardaYuzde);
            // Same behaviour as the profit box: the percentage is enabled only while the box is
            // checked and is reset to 0 when it is unchecked.
            chkZarardaKapat.CheckedChanged += (s, e) =>
            {
                nudZarardaYuzde.Enabled = chkZarardaKapat.Checked;
                if (!chkZarardaKapat.Checked) nudZarardaYuzde.Value = 0;
            };

            pnlUst.Controls.Add(pnlAyarlar, 0, 2);
            pnlUst.SetColumnSpan(pnlAyarlar, 4);

            // Satır 2: Alış / Satış Kriter Seçim Panelleri
            tabKriter = new TabControl { Dock = DockStyle.Fill };
            // Kaydet reads each panel's selected filters, symbol set, period set and AndMode; the
            // buy panel is the first argument wherever the two sets are merged.
            pnlAlis = new KriterSecimPanel("Alış Kriterleri", Color.LimeGreen);
            pnlSatis = new KriterSecimPanel("Satış Kriterleri", Color.IndianRed);
            var tabAlis = new TabPage("Alış Kriterleri") { BackColor = Color.FromArgb(36, 39, 46) };
            var tabSatis = new TabPage("Satış Kriterleri") { BackColor = Color.FromArgb(36, 39, 46) };
            tabAlis.Controls.Add(pnlAlis);
            tabSatis.Controls.Add(pnlSatis);
            tabKriter.TabPages.Add(tabAlis);
            tabKriter.TabPages.Add(tabSatis);
            mainLayout.Controls.Add(tabKriter, 0, 2);

            // Satır 3: Kaydet / İptal
            var pnlAlt = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                Height = 45,
                Padding = new Padding(15),
                BackColor = BackColor
            };
            btnKaydet = new Button { Text = "Kaydet", Width = 120, ForeColor = Color.White };
            btnIptal = new Button { Text = "İptal", Width = 120, ForeColor = Color.White };

            // Kaydet closes the dialog only when every check passes. Each failed check shows a
            // message and leaves the form open.
            btnKaydet.Click += (s, e) => Kaydet();
            // Setting DialogResult closes the modal form. Sonuc stays null and nothing is saved.
            btnIptal.Click += (s, e) => DialogResult = DialogResult.Cancel;

            pnlAlt.Controls.Add(btnKaydet);
            pnlAlt.Controls.Add(btnIptal);
            Controls.Add(pnlAlt);
        }

        /// <summary>
        /// Enables the two time pickers and the close-at-end box only while the time restriction is
        /// checked. When it is off, it also clears close-at-end, so that option can never be saved
        /// without a time window. It returns early if any of the four controls has not been created
        /// yet.
        /// </summary>
        private void RefreshTimeUi()
        {
            if (dtBas == null || dtBit == null || chkSaatKisit == null || chkSureBitimiPozKapat == null) return;

            dtBas.Enabled = chkSaatKisit.Checked;
            dtBit.Enabled = chkSaatKisit.Checked;
            chkSureBitimiPozKapat.Enabled = chkSaatKisit.Checked;

            // saatler kapalıysa vade-bitimi kapat kapansın
            if (!chkSaatKisit.Checked)
                chkSureBitimiPozKapat.Checked = false;

        }




        private void BuildUieski()
        {
            BackColor = Color.FromArgb(28, 31, 38);
            Font = new System.Drawing.Font("Segoe UI", 9f);

            // Ana layout: 1 sütun, 3 satır (Üst bilgi, Kademe listeleri, Kaydet/İptal)
            var mainLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 3,
                ColumnCount = 1
            };
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50)); // Bot Adı
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 130)); // Hesap + butçe + emir tipi
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));  // Sekmeler
            Controls.Add(mainLayout);

            // ── Üst Panel: Bot Adı ──
            var pnlBotAdi = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(15, 10, 0, 0)
            };
            pnlBotAdi.Controls.Add(new Label
            {
                Text = "Bot Adı:",
                ForeColor = Color.White,
                AutoSize = true,
                Padding = new Padding(0, 5, 0, 0)
            });
            txtAd = new TextBox { Width = 250 };
            pnlBotAdi.Controls.Add(txtAd);
            mainLayout.Controls.Add(pnlBotAdi, 0, 0);

            // ── 2. satır: Hesap / Tabela ──
            var pnlPortfoyTabela = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                Padding = new Padding(15, 5, 15, 5)
            };
            pnlPortfoyTabela.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            pnlPortfoyTabela.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            mainLayout.Controls.Add(pnlPortfoyTabela, 0, 1);

            // Portföy / Çalışma Zamanı / Lot—Para / Emir Tipi / Bütçe
            var lblPortfoy = new Label
            {
                Text = "Hesap:",
                ForeColor = Color.White,
                AutoSize = true,
                Padding = new Padding(0, 5, 0, 0)
            };
            cmbHesap = new ComboBox
            {
                Width = 180,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            foreach (var kvp in cxPortfolio.Setting.AccountDictionary)
            {
                cmbHesap.Items.Add(kvp.Key);   // hesap adı listede görünür
            }
            if (cmbHesap.Items.Count > 0) cmbHesap.SelectedIndex = 0;

            lblPortfoy.Margin = new Padding(0, 5, 4, 0);
            cmbHesap.Margin = new Padding(0, 0, 20, 0);

            var lblHesapNo = new Label
            {
                Text = "Hesap No:",
                ForeColor = Color.White,
                AutoSize = true,
                Padding = new Padding(0, 5, 0, 0)
            };

            cmbHesapNo = new ComboBox
            {
                Width = 100,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // opsiyonel: portföy değiştikçe hesapları doldur
            cmbHesap.SelectedIndexChanged += (s, e) =>
            {
                cmbHesapNo.Items.Clear();
                if (cmbHesap.SelectedItem is string ad &&
                    cxPortfolio.Setting.AccountDictionary.TryGetValue(ad, out var rec))
                {
                    foreach (var no in rec.AccountNoList)
                        cmbHesapNo.Items.Add(no);
                    if (cmbHesapNo.Items.Count > 0) cmbHesapNo.SelectedIndex = 0;
                }
            };



            chkSaatKisit = new CheckBox
            {
                Text = "Saatler arasında işlem yap",
                ForeColor = Color.White,
                AutoSize = true,
                Checked = false
            };
            dtBas = new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "HH:mm",
                ShowUpDown = true,
                Value = DateTime.Today.AddHours(10)
            };
            dtBit = new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "HH:mm",
                ShowUpDown = true,
                Value = DateTime.Today.AddHours(18)
            };
            pnlPortfoyTabela.Controls.Add(lblPortfoy, 0, 0);

            var pnlSaat = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            chkSaatKisit.Margin = new Padding(0, 6, 6, 0);
            dtBas.Width = 80;
            dtBit.Width = 80;
            dtBas.Margin = new Padding(0, 0, 4, 0);
            dtBit.Margin = new Padding(4, 0, 0, 0);
            var lblTo = new Label
            {
                Text = "-",
                ForeColor = Color.White,
                AutoSize = true,
                Padding = new Padding(0, 6, 0, 0),
                Margin = new Padding(4, 0, 4, 0)
            };
            pnlSaat.Controls.Add(cmbHesap);          // Hesap combo + aynı satırda
            pnlSaat.Controls.Add(chkSaatKisit);      // Saat kısıtı
            pnlSaat.Controls.Add(dtBas);
            pnlSaat.Controls.Add(lblTo);
            pnlSaat.Controls.Add(dtBit);
            dtBas.ValueChanged += (s, e) =>
            {
                if (!chkSaatKisit.Checked) chkSaatKisit.Checked = true;
            };
            dtBit.ValueChanged += (s, e) =>
            {
                if (!chkSaatKisit.Checked) chkSaatKisit.Checked = true;
            };
            pnlPortfoyTabela.Controls.Add(pnlSaat, 1, 0);

            pnlPortfoyTabela.Controls.Add(lblHesapNo, 0, 1);  // Hesap No etiketi
            pnlPortfoyTabela.Controls.Add(cmbHesapNo, 1, 1);  // Hesap No combo

            chkSaatKisit.CheckedChanged += (s, e) =>
            {
                SaatSecicileriniGuncelle(); // hem başlangıç saatini hem de bitiş saatini enable/disable et
            };
            SaatSecicileriniGuncelle();


            // ── 3. satır: Lot/Para • Emir Tipi • Simülasyon/Gerçek • Bütçe ──
            var pnlAyarlar = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(10, 5, 0, 0)
            };

            // 1) Lot/Para
            numLot = new NumericUpDown { Minimum = 1, Maximum = 100000, Value = 1, Width = 70 };
            cmbLotPara = new ComboBox { Width = 70, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbLotPara.Items.Add("Lot");
            cmbLotPara.Items.Add("Para");
            cmbLotPara.SelectedIndex = 0;

            // 2) Bütçe
            numButce = new NumericUpDown { Minimum = 1000, Maximum = 100000000, Increment = 1000, Value = 10000, Width = 100 };

            // 3) Emir Tipi
            cmbEmirTipi = new ComboBox { Width = 100, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbEmirTipi.Items.AddRange(new object[] { "Piyasadan Limite" });
            cmbEmirTipi.SelectedIndex = 0;

            // 4) Simülasyon / Gerçek
            rbSim = new RadioButton { Text = "Simülasyon", Checked = true, ForeColor = Color.White };
            rbGercek = new RadioButton { Text = "Gerçek Emir", ForeColor = Color.White };

            // kontrolleri pnlAyarlar’a ekle
            pnlAyarlar.Controls.Add(cmbLotPara);
            pnlAyarlar.Controls.Add(numLot);
            pnlAyarlar.Controls.Add(new Label { Text = "Emir Tipi:", ForeColor = Color.White, Padding = new Padding(10, 6, 0, 0) });
            pnlAyarlar.Controls.Add(cmbEmirTipi);
            pnlAyarlar.Controls.Add(rbSim);
            pnlAyarlar.Controls.Add(rbGercek);
            pnlAyarlar.Controls.Add(new Label { Text = "Bütçe (₺):", ForeColor = Color.White, Padding = new Padding(10, 6, 0, 0) });
            pnlAyarlar.Controls.Add(numButce);

            // pnlAyarlar’ı pnlPortfoyTabela’nın 2. satırına ekle (span 2)
            pnlPortfoyTabela.Controls.Add(pnlAyarlar, 0, 2);
            pnlPortfoyTabela.SetColumnSpan(pnlAyarlar, 2);

            // ── Alt: AND/OR ve Kriter Seçim Paneli (Sekmeler) ──
            tabKriter = new TabControl { Dock = DockStyle.Fill };
            pnlAlis = new KriterSecimPanel("Alış Kriterleri", Color.LimeGreen);
            pnlSatis = new KriterSecimPanel("Satış Kriterleri", Color.IndianRed);
            var tabAlis = new TabPage("Alış Kriterleri") { BackColor = Color.FromArgb(36, 39, 46) };
            var tabSatis = new TabPage("Satış Kriterleri") { BackColor = Color.FromArgb(36, 39, 46) };
            tabAlis.Controls.Add(pnlAlis);
            tabSatis.Controls.Add(pnlSatis);
            tabKriter.TabPages.Add(tabAlis);
            tabKriter.TabPages.Add(tabSatis);
            mainLayout.Controls.Add(tabKriter, 0, 2);

            // ── En Alt: Kaydet / İptal ──
            var pnlAlt = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                Height = 45,
                Padding = new Padding(15)
            };
            btnKaydet = new Button { Text = "Kaydet", Width = 120, ForeColor = Color.White };
            btnIptal = new Button { Text = "İptal", Width = 120, ForeColor = Color.White };

            btnKaydet.Click += (s, e) => Kaydet();
            btnIptal.Click += (s, e) => DialogResult = DialogResult.Cancel;

            pnlAlt.Controls.Add(btnKaydet);
            pnlAlt.Controls.Add(btnIptal);
            Controls.Add(pnlAlt);
        }

        /// <summary>
        /// Decides in priority order. No connection, no user name, or a licence without the bot
        /// flag each lock the form to simulation and return. Otherwise real orders are allowed if
        /// WELROVIO is set, or if the cached licence is allowed and carries an expiry date.
        /// </summary>
        private async Task ApplyBotPermissionAsync()
        {
            // 1) Portal / demo kullanıcı → DB cache (IdealLisans) düşür; Supabase'e ASLA sorma
            string mp = null;
            try
            {
                // Any exception while reading the messenger settings is ignored. The user name
                // then stays null, and the check below locks to simulation.
                cxMessenger.Deserialize();
                mp = cxMessenger.MySetting?.MyUserName?.Trim();
            }
            catch { /* ignore */ }

            bool welrovio = false;
            bool baglanti = false;
            try
            {
                // A null system, or an exception while reading its flags, leaves both flags false.
                // That is handled the same way as having no connection.
                baglanti = (_sistem != null) && _sistem.BaglantiVar;
                welrovio = (_sistem != null) && _sistem.WELROVIO;
            }
            catch { /* ignore */ }

            // ÖNCELİK 1: Bağlantı yoksa gerçek emir kapalı.
            if (!baglanti)
            {
                // The reason is stored on the radio button's Tag by LockToSimulationWithReason.
                LockToSimulationWithReason("Bağlantı yok → gerçek emir kapalı.");
                return;
            }
            if (string.IsNullOrWhiteSpace(mp))
            {
                LockToSimulationWithReason("Kullanıcı bulunamadı → gerçek emir kapalı.");
                return;
            }

            // The networkAvailable argument is always true at this point, because the disconnected
            // case returned above. Exceptions from this call are not caught here.
            var lic = await DemoLisans.CheckCachedAsync(mp, networkAvailable: baglanti);
            var allowed = lic.allowed;
            var validUntil = lic.expires;
            var botAllowed = lic.bot;
            var reason = lic.error;

            // A licence without bot permission locks simulation, whatever WELROVIO or the expiry
            // says.
            if (!botAllowed)
            {
                LockToSimulationWithReason("Bot yetkisi yok (bot=0) → gerçek emir kapalı.");
                return;
            }


            // Real orders on a non-WELROVIO system need the licence to be both allowed and to carry
            // an expiry date. Allowed without a date is not enough.
            bool demoGracePeriod = allowed && validUntil.HasValue;

            // 4) Gerçek emir izni: WELROVIO=true ise direkt izin;  WELROVIO=false AMA Supabase cached müşteri ise demoGracePeriod'e bağla; aksi halde kapat
            if (welrovio || demoGracePeriod)
            {
                // The success path only enables and recolours the real-order option. It does not
                // select it, so the current choice stays as it is. An earlier reason left on Tag
                // is not cleared.
                rbGercek.Enabled = true;
                rbGercek.ForeColor = Color.White;
            }
            else
            {
                // Uses the licence's own error text when it has one; otherwise a default expiry
                // message is shown.
                LockToSimulationWithReason(reason ?? "Demo süresi bitmiş → gerçek emir kapalı.");
            }
        }


        /// <summary>
        /// Locks the form to simulation and keeps the reason text on rbGercek.Tag.
        /// </summary>
        private void LockToSimulationWithReason(string reason)
        {
            LockToSimulation();
            rbGercek.Tag = reason; // Kaydet anında uyarı göstermek için saklanır
        }

        /// <summary>
        /// Unchecks and disables real orders, marks that option red, and forces simulation on.
        /// rbSim is re-enabled in case it had been disabled.
        /// </summary>
        private void LockToSimulation()
        {
            rbGercek.Enabled = false;
            rbGercek.Checked = false;
            rbGercek.ForeColor = Color.Red;

            rbSim.Enabled = true;
            rbSim.Checked = true;
        }

        /// <summary>
        /// Validates in this order: the name is present, the name is not a duplicate (new bots
        /// only), an account number exists for real mode, then the profit and loss percentages.
        /// Each failure shows a message and returns without saving. On success it builds the
        /// TradeBot, saves it through BotManager.KaydetYeni, sets Sonuc and closes with OK. In edit
        /// mode the same KaydetYeni call is used.
        /// </summary>
        private void Kaydet()
        {
            // Builds one map from all filters, keyed by condition name and holding (min, max)
            // strings. A filter whose Kosul is blank or fails to parse adds nothing. When two
            // filters share a key, the later one overwrites the earlier.
            Dictionary<string, (string min, string max)> ParseKosullar(List<Filtre> filtreler)
            {
                var kosulDict = new Dictionary<string, (string, string)>();
                foreach (var f in filtreler)
                {
                    if (!string.IsNullOrWhiteSpace(f.Kosul))
                    {

                        try
                        {
                            // Backend tutarlı JSON bekliyor: {"donem":{"min":"0","max":"0"}} veya DOUBLE TIRNAKLI METİN ({"donem":{"min":"0","max":"0"}} olabilir)
                            string json = f.Kosul.Trim();
                            // A Kosul wrapped in quotes is JSON-encoded text, so it is unwrapped
                            // to the inner string before being parsed as an object.
                            if (json.StartsWith("\"") && json.EndsWith("\""))
                            {
                                json = Newtonsoft.Json.JsonConvert.DeserializeObject<string>(json);
                            }
                            // Renames tuple-style fields, so {"x":{"Item1":"30","Item2":"70"}}
                            // becomes {"x":{"min":"30","max":"70"}} and yields ("30","70"). The
                            // replace acts on the whole text, not only on property names.
                            json = json.Replace("Item1", "min").Replace("Item2", "max");
                            var obj = Newtonsoft.Json.Linq.JObject.Parse(json);
                            foreach (var prop in obj.Properties())
                            {
                                // Only properties whose value is an object are kept. A missing min
                                // or max becomes an empty string.
                                if (prop.Value is Newtonsoft.Json.Linq.JObject koşul)
                                {
                                    string minVal = koşul["min"]?.ToString() ?? "";
                                    string maxVal = koşul["max"]?.ToString() ?? "";
                                    kosulDict[prop.Name] = (minVal, maxVal);
                                }
                            }

                        }
                        catch { /* ignore */ }
                    }
                }
                // The result is serialized into AlisKosulJson or SatisKosulJson. An empty map
                // serializes as {}.
                return kosulDict;
            }

            // A name made only of spaces counts as empty. Valid names are saved trimmed.
            if (string.IsNullOrWhiteSpace(txtAd.Text))
            {
                MessageBox.Show("Bot adı boş olamaz.");
                return;
            }

            // Yeni bot eklerken aynı isimde bot var mı kontrolü (düzenleme modunda ismi değiştirmeyen kullanıcı atlanır)
            if (!_isEditMode)
            {
                // Loads all saved bots and compares trimmed names without regard to case, so "Bot1
                // " clashes with an existing "bot1". Saved bots with blank names are ignored in
                // the comparison.
                string yeniAd = (txtAd.Text ?? "").Trim();
                var mevcutBotlar = BotManager.Yukle();
                if (mevcutBotlar.Any(b => !string.IsNullOrWhiteSpace(b.Ad) &&
                                         b.Ad.Trim().Equals(yeniAd, StringComparison.OrdinalIgnoreCase)))
                {
                    MessageBox.Show("Bu bot adı zaten kullanılıyor. Lütfen farklı bir ad girin.");
                    return;
                }
            }

            // An account number is required only for real orders. Simulation bots may be saved
            // with an empty number.
            if (rbGercek.Checked)
            {
                if (string.IsNullOrWhiteSpace(cmbHesapNo.Text))
                {
                    MessageBox.Show("Gerçek emir için Hesap No seçin.");
                    return;
                }
            }

            // These lists are stored on the bot as they are, and are also parsed into the
            // condition maps below.
            var alisFiltreler = pnlAlis.GetSeciliFiltreler();
            var satisFiltreler = pnlSatis.GetSeciliFiltreler();

            var alisKosulDict = ParseKosullar(alisFiltreler);
            var satisKosulDict = ParseKosullar(satisFiltreler);



            // Semboller & periyotlar toplanıyor
            var semboller = pnlAlis.GetSembolSet()
                                   .Union(pnlSatis.GetSembolSet(), StringComparer.OrdinalIgnoreCase)
                                   .ToList();
            // Both unions ignore case and keep the first spelling seen, buy side first. For
            // example, buy {"ABC"} and sell {"abc","XYZ"} give ["ABC","XYZ"]. The periods are
            // saved joined with commas.
            var periyotlar = pnlAlis.GetPeriyotSet()
                                    .Union(pnlSatis.GetPeriyotSet(), StringComparer.OrdinalIgnoreCase)
                                    .ToList();

            // The mode is decided by the combo's display text, so it depends on the item being
            // exactly "Para".
            bool paraMu = cmbLotPara.Text == "Para";
            decimal paraVal = numLot.Value;
            // The int cast loses nothing, because numLot allows no decimals. Only one of the two
            // amounts is stored; the other is saved as 0.
            int lotVal = (int)numLot.Value;

            // ⬇️ KARDA / ZARARDA için ÖNCE doğrula (pozitif olmalı)
            if (chkKardaKapat.Checked && nudKardaYuzde.Value <= 0)
            {
                // Only a checked box needs a percentage above 0. An unchecked box saves whatever
                // value the control holds.
                MessageBox.Show("Kârda kapat için yüzde 0 olamaz.");
                return;
            }
            if (chkZarardaKapat.Checked && nudZarardaYuzde.Value <= 0)
            {
                MessageBox.Show("Zararda kapat için yüzde 0 olamaz.");
                return;
            }

            // The time fields are saved as empty strings when the restriction is off. The current
            // capital starts equal to the budget, and Zaman records the local save time.
            var bot = new TradeBot
            {
                Ad = txtAd.Text.Trim(),
                HesapAdi = cmbHesap.Text,
                HesapNo = cmbHesapNo.Text,
                GercekMod = rbGercek.Checked,
                SaatKisitAktif = chkSaatKisit.Checked,
                SaatBas = chkSaatKisit.Checked ? dtBas.Value.ToString("HH:mm") : "",
                SaatBit = chkSaatKisit.Checked ? dtBit.Value.ToString("HH:mm") : "",
                SureBitimindePozisyonKapat = chkSureBitimiPozKapat.Checked,

                // ⬇️ KARDA / ZARARDA KAYIT
                KardaIseKapat = chkKardaKapat?.Checked ?? false,
                KardaKapatYuzde = nudKardaYuzde?.Value ?? 0M,
                ZarardaIseKapat = chkZarardaKapat?.Checked ?? false,
                ZarardaKapatYuzde = nudZarardaYuzde?.Value ?? 0M,

                ParaModu = paraMu,
                ParaMiktar = paraMu ? paraVal : 0,
                LotMiktar = paraMu ? 0 : lotVal,

                EmirTipi = cmbEmirTipi.Text,

                AlisKosulJson = Newtonsoft.Json.JsonConvert.SerializeObject(alisKosulDict, Newtonsoft.Json.Formatting.None),
                SatisKosulJson = Newtonsoft.Json.JsonConvert.SerializeObject(satisKosulDict, Newtonsoft.Json.Formatting.None),
  
                Semboller = semboller,
                Periyot = string.Join(",", periyotlar),
                BaslangicSermaye = numButce.Value,
                MevcutSermaye = numButce.Value,
                Zaman = DateTime.Now,

                AlisAndMode = pnlAlis.AndMode,
                SatisAndMode = pnlSatis.AndMode,

                AlisFiltreler = alisFiltreler,
                SatisFiltreler = satisFiltreler
            };

            // The bot is saved before Sonuc and DialogResult are set. If saving throws, the dialog
            // stays open and Sonuc keeps its previous value.
            BotManager.KaydetYeni(bot);
            Sonuc = bot;
            DialogResult = DialogResult.OK;
        }
        /// <summary>
        /// Copies a saved bot into the controls and switches the form to edit mode. A null bot
        /// changes nothing. The order matters: the account selection must come before the
        /// account-number lookup, and RefreshTimeUi runs after the checkboxes are set.
        /// </summary>
        public void DuzenleModuYukle(TradeBot bot)
        {
            // Reads stored condition JSON as a loose dictionary. It tries the text as stored
            // first, then with Item1/Item2 renamed to min/max. Blank text, or text that fails both
            // attempts, gives an empty dictionary.
            Dictionary<string, object> ParseSafe(string json)
            {
                if (string.IsNullOrWhiteSpace(json)) return new Dictionary<string, object>();
                try
                {
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                }
                catch
                {
                    try
                    {
                        string cleanJson = json.Replace("Item1", "min").Replace("Item2", "max");
                        return Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(cleanJson);
                    }
                    catch
                    {
                        return new Dictionary<string, object>();
                    }
                }
            }

            if (bot == null) return;

            // Once set, edit mode stays on for this form instance. Kaydet then skips the
            // duplicate-name check, and the name box is read-only and disabled.
            _isEditMode = true;
            txtAd.ReadOnly = true;
            txtAd.BackColor = Color.FromArgb(45, 48, 55);
            txtAd.ForeColor = Color.Gainsboro;
            txtAd.Enabled = false; // İsim yanlışlıkla/bilerek değiştirilemesin; _isEditMode ile yeni bot eklerken benzersizlik kontrolü korunuyor
            txtAd.Text = bot.Ad;
            // This value is assigned again by the Lot/Para branch below. A stored lot of 0 or less
            // shows as 1.
            numLot.Value = (decimal)(bot.LotMiktar > 0 ? bot.LotMiktar : 1);
            // Bütçe NumericUpDown: Maximum = 100000000. Eski/yuvarlanmış kayıtlar bantın dışında kalırsa WinForms bütçeyi atlıyordu.
            decimal butceNew = (bot.MevcutSermaye > 0 ? bot.MevcutSermaye : 10000M);
            // A budget of 0 or less becomes 10000, and the result is rounded to whole units and
            // clamped to the control's range. For example, 1234.5 becomes 1235, 250 becomes 1000,
            // and 200000000 becomes 100000000.
            butceNew = Math.Round(butceNew, 0, MidpointRounding.AwayFromZero);
            butceNew = Math.Max(numButce.Minimum, Math.Min(numButce.Maximum, butceNew));
            numButce.Value = butceNew;
            cmbEmirTipi.Text = string.IsNullOrWhiteSpace(bot.EmirTipi) ? "Piyasadan Limite" : bot.EmirTipi;
            // These can be undone when the form is shown. If ApplyBotPermissionAsync locks to
            // simulation, real mode is unchecked again.
            rbGercek.Checked = bot.GercekMod;
            rbSim.Checked = !bot.GercekMod;

            // Lot / Para
            if (bot.ParaModu) { cmbLotPara.SelectedItem = "Para"; numLot.Value = bot.ParaMiktar > 0 ? bot.ParaMiktar : 1; }
            else { cmbLotPara.SelectedItem = "Lot"; numLot.Value = (decimal)(bot.LotMiktar > 0 ? bot.LotMiktar : 1); }
            // Saat kısıtı - hem bas hem bit aynı CheckBox'a bağlı
            chkSaatKisit.Checked = bot.SaatKisitAktif;
            // If the restriction is off, the RefreshTimeUi call further down clears this box
            // again. A bot stored with close-at-end but no time window therefore loads with the
            // box unchecked. A time that fails to parse leaves the picker at its default.
            chkSureBitimiPozKapat.Checked = bot.SureBitimindePozisyonKapat;
            // Saat kısıtı uygulandıysa tarih-zaman değerlerini yüklüyoruz
            if (bot.SaatKisitAktif)
            {
                // Saat başlangıcı
                if (TimeSpan.TryParse(bot.SaatBas, out var bas))
                    dtBas.Value = DateTime.Today.Add(bas);
                // Saat bitişi
                if (TimeSpan.TryParse(bot.SaatBit, out var bit))
                    dtBit.Value = DateTime.Today.Add(bit);
            }

            // ⬇️ KARDA / ZARARDA yükle
            if (chkKardaKapat != null)
            {
                // If the box goes from checked to unchecked, its handler zeroes the percentage,
                // but the next line restores the stored value. An unchecked box can therefore hold
                // a nonzero percentage.
                chkKardaKapat.Checked = bot.KardaIseKapat;
                if (nudKardaYuzde != null)
                {
                    // Clamped to the control's 0 to 1000 range, so a stored 1500 shows as 1000 and
                    // a stored -2 shows as 0.
                    nudKardaYuzde.Value = ClampDecimal(bot.KardaKapatYuzde, nudKardaYuzde.Minimum, nudKardaYuzde.Maximum);
                    nudKardaYuzde.Enabled = chkKardaKapat.Checked;
                }
            }
            if (chkZarardaKapat != null)
            {
                chkZarardaKapat.Checked = bot.ZarardaIseKapat;
                if (nudZarardaYuzde != null)
                {
                    nudZarardaYuzde.Value = ClampDecimal(bot.ZarardaKapatYuzde, nudZarardaYuzde.Minimum, nudZarardaYuzde.Maximum);
                    nudZarardaYuzde.Enabled = chkZarardaKapat.Checked;
                }
            }

            // Hesap ve Hesap No seçimi
            if (!string.IsNullOrWhiteSpace(bot.HesapAdi))
            {
                // FindStringExact ignores case. An account name that is not found falls back to
                // the first account, or to no selection when the list is empty.
                int idx = cmbHesap.FindStringExact(bot.HesapAdi);
                // Changing the index fires SelectedIndexChanged, which calls FillHesapNo. The
                // number list therefore matches the chosen account before the HesapNo lookup
                // below. If the index does not change, no event fires and the list filled by
                // BuildUi stays.
                cmbHesap.SelectedIndex = idx >= 0 ? idx : (cmbHesap.Items.Count > 0 ? 0 : -1);
            }
            else
            {
                cmbHesap.SelectedIndex = (cmbHesap.Items.Count > 0 ? 0 : -1);
            }

            if (!string.IsNullOrWhiteSpace(bot.HesapNo))
            {
                // A stored account number that is missing from the current list falls back to the
                // first number.
                int noIdx = cmbHesapNo.FindStringExact(bot.HesapNo);
                cmbHesapNo.SelectedIndex = noIdx >= 0 ? noIdx : (cmbHesapNo.Items.Count > 0 ? 0 : -1);
            }
            else
            {
                cmbHesapNo.SelectedIndex = (cmbHesapNo.Items.Count > 0 ? 0 : -1);
            }



            // Called explicitly because setting Checked to a value it already had raises no
            // CheckedChanged event. This makes the picker and close-at-end states match the loaded
            // box in every case.
            RefreshTimeUi();
            var alisKosulDict = new Dictionary<string, (string min, string max)>();
            var satisKosulDict = new Dictionary<string, (string min, string max)>();
            try
            {
                // Each entry becomes a (min, max) pair. An object value is read from min/max,
                // falling back to Item1/Item2. A plain value such as "30,70" is split into
                // ("30","70"). Anything else, or any failure, gives an empty pair for that key.
                foreach (var kv in ParseSafe(bot.AlisKosulJson))
                {
                    string min = "", max = "";
                    try
                    {
                        var valStr = kv.Value?.ToString() ?? "";
                        if (kv.Value is Newtonsoft.Json.Linq.JObject jo)
                        {
                            min = jo["min"]?.ToString() ?? jo["Item1"]?.ToString() ?? "";
                            max = jo["max"]?.ToString() ?? jo["Item2"]?.ToString() ?? "";
                        }
                        else if (valStr.Contains(","))
                        {
                            var parts = valStr.Split(',');
                            min = parts[0];
                            max = parts.Length > 1 ? parts[1] : "";
                        }
                    }
                    catch { }
                    alisKosulDict[kv.Key] = (min, max);
                }
            }
            catch { }

            try
            {
                foreach (var kv in ParseSafe(bot.SatisKosulJson))
                {
                    string min = "", max = "";
                    try
                    {
                        var valStr = kv.Value?.ToString() ?? "";
                        if (kv.Value is Newtonsoft.Json.Linq.JObject jo)
                        {
                            min = jo["min"]?.ToString() ?? jo["Item1"]?.ToString() ?? "";
                            max = jo["max"]?.ToString() ?? jo["Item2"]?.ToString() ?? "";
                        }
                        else if (valStr.Contains(","))
                        {
                            var parts = valStr.Split(',');
                            min = parts[0];
                            max = parts.Length > 1 ? parts[1] : "";
                        }
                    }
                    catch { }
                    satisKosulDict[kv.Key] = (min, max);
                }
            }
            catch { }

            // AND/OR modu
            pnlAlis.AndMode = bot.AlisAndMode;
            // The AND/OR mode of each panel is restored from the bot.
            pnlSatis.AndMode = bot.SatisAndMode;

            // Seçili filtreler
            pnlAlis.IsaretleFiltreAdlari(bot.AlisFiltreler?.Select(f => f.Ad));
            // Only the filter names are passed to the panels. A null filter list passes null.
            pnlSatis.IsaretleFiltreAdlari(bot.SatisFiltreler?.Select(f => f.Ad));
        }

        /// <summary>
        /// Keeps v inside [min, max], for example 1500 with a range of 0 to 1000 gives 1000. It is
        /// used so that assigning a value to a NumericUpDown stays within the control's range.
        /// </summary>
        private decimal ClampDecimal(decimal v, decimal min, decimal max)
        {
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }
        /// <summary>
        /// Enables or disables only the two time pickers from the restriction box. Unlike
        /// RefreshTimeUi, it leaves the close-at-end box alone and has no null guard.
        /// </summary>
        private void SaatSecicileriniGuncelle()
        {
            dtBas.Enabled = chkSaatKisit.Checked;
            dtBit.Enabled = chkSaatKisit.Checked;
        }

    }

}
