/*
 * Builds a smaller settings dialog in code for the trend-direction indicator, following the same
 * pattern as the Ftrend dialog. Each control starts from its stored setting, and BaglaKontroller
 * writes every change back, saves and refreshes the indicator. GuncelleKontroller keeps the
 * multi-period, automatic-period and ratio controls consistent. Every control here refreshes with
 * the fixed "ADX" template, and the direction-marks box is never disabled.
 */
using System;
using System.Windows.Forms;
using ideal.Helpers;

namespace ideal.indikatorParametre
{
    public class TrendYonParametreForm : Form
    {
        private CheckBox chkMultiPeriyot;
        private Button btnCikis;
        private ComboBox cmbPeriyot1, cmbPeriyot2, cmbPeriyot3, cmbPeriyot4;
		private CheckBox chkisaretler;
        // Yeni: Oto
        private CheckBox chkOtoPeriyot;
		/// <summary>
		/// Forced unchecked and disabled while multi-period is on, which also clears its stored
		/// setting through its handler.
		/// </summary>
		private CheckBox OranliGoster;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Items for all four combos; unlisted stored values fall back to "1".
        /// </summary>
        private readonly string[] periyotlar = { "1", "2", "3", "4", "5", "8", "10", "15", "20", "30", "60", "120", "240", "S", "G", "H", "A", "U", "Y", "AktifPeriyot" };

        /// <summary>
        /// Controls are created from settings before any handler is attached, so construction
        /// writes nothing until the first GuncelleKontroller call. Its handlers are attached after
        /// the settings handlers and so run after them.
        /// </summary>
        public TrendYonParametreForm()
        {
            // Tooltip oluştur
            var toolTip = new ToolTip();

            // Form ayarları
            this.Text = "TrendYon Ayarları";
            this.Width = 400;
            this.Height = 200;
            this.StartPosition = FormStartPosition.CenterParent;

            // Kontroller

            chkMultiPeriyot = new CheckBox
            {
                Text = "Multi Periyot",
                Dock = DockStyle.Top,
                Checked = Properties.Settings.Default.TrendYon_OverlayAcKapa
            };

            cmbPeriyot1 = YeniPeriyotCombo(Properties.Settings.Default.TrendYon_MultiPeriyot1Secimi);
            cmbPeriyot2 = YeniPeriyotCombo(Properties.Settings.Default.TrendYon_MultiPeriyot2Secimi);
            cmbPeriyot3 = YeniPeriyotCombo(Properties.Settings.Default.TrendYon_MultiPeriyot3Secimi);
            cmbPeriyot4 = YeniPeriyotCombo(Properties.Settings.Default.TrendYon_MultiPeriyot4Secimi);
			
			// Bound to TrendYon_isaretAcKapa and never touched by GuncelleKontroller, so it stays
			// usable in both modes.
			chkisaretler= new CheckBox
			{
				Text = "Yön işaretlerini Göster",
				Dock = DockStyle.Top,
				Checked = Properties.Settings.Default.TrendYon_isaretAcKapa
			};
            chkOtoPeriyot = new CheckBox
            {
                Text = "Oto",
                Dock = DockStyle.Top,
                Checked = Properties.Settings.Default.TrendYon_OtoPeriyotAcKapa
            };
            OranliGoster=new CheckBox
			{
				Text = "Kompozit Uyumu Aç",
				Dock = DockStyle.Top,
				Checked = Properties.Settings.Default.TrendYon_OranliGosterAcKapa
			};
            btnCikis = new Button
            {
                Text = "Çıkış",
                Dock = DockStyle.Bottom
            };

            // Kontroller ve event'leri bağla
            BaglaKontroller(chkMultiPeriyot, "TrendYon_OverlayAcKapa", "Welrovio_TrendYon", "ADX");
            BaglaKontroller(cmbPeriyot1, "TrendYon_MultiPeriyot1Secimi", "Welrovio_TrendYon", "ADX");
            BaglaKontroller(cmbPeriyot2, "TrendYon_MultiPeriyot2Secimi", "Welrovio_TrendYon", "ADX");
            BaglaKontroller(cmbPeriyot3, "TrendYon_MultiPeriyot3Secimi", "Welrovio_TrendYon", "ADX");
            BaglaKontroller(cmbPeriyot4, "TrendYon_MultiPeriyot4Secimi", "Welrovio_TrendYon", "ADX");
            BaglaKontroller(chkisaretler, "TrendYon_isaretAcKapa", "Welrovio_TrendYon", "ADX");
            BaglaKontroller(chkOtoPeriyot, "TrendYon_OtoPeriyotAcKapa", "Welrovio_TrendYon", "ADX");
            BaglaKontroller(OranliGoster, "TrendYon_OranliGosterAcKapa", "Welrovio_TrendYon", "ADX");

            

            // Tooltipler
            toolTip.SetToolTip(chkMultiPeriyot, "Ekranda Diğer Periyotlarıda Gösterir");
            toolTip.SetToolTip(cmbPeriyot1, "1.Periyot Seçimi");
            toolTip.SetToolTip(cmbPeriyot2, "2.Periyot Seçimi");
            toolTip.SetToolTip(cmbPeriyot3, "3.Periyot Seçimi");
            toolTip.SetToolTip(cmbPeriyot4, "4.Periyot Seçimi");
            toolTip.SetToolTip(chkisaretler, "Yön işaretlerini Gösterir");
            toolTip.SetToolTip(OranliGoster, "Başka para birimi yada kompozit bakış için veriyi değiştirir.\nSAnal bar geçmiş içinde kullanılır.");
            
            // Çıkış butonu event'i
            btnCikis.Click += (s, e) => this.Close();

            // Kontrolleri panele ekle (sırayla)
            FlowLayoutPanel panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                WrapContents = false
            };

            panel.Controls.Add(chkMultiPeriyot);
            panel.Controls.Add(cmbPeriyot1);
            panel.Controls.Add(cmbPeriyot2);
            panel.Controls.Add(cmbPeriyot3);
            panel.Controls.Add(cmbPeriyot4);
            panel.Controls.Add(chkOtoPeriyot);
            // Last-added Top-docked controls stack highest, so the period panel is the top row,
            // with the marks box and then the ratio box below it.
            this.Controls.Add(OranliGoster);
            this.Controls.Add(chkisaretler);
            this.Controls.Add(panel);

            this.Controls.Add(btnCikis);

            // Applies the enable rules to the loaded state; with multi-period on and the ratio box
            // checked, this stores false and refreshes.
            GuncelleKontroller();

            // Multi Periyot checkbox ve Oto checkbox için event
            chkMultiPeriyot.CheckedChanged += (s, e) => GuncelleKontroller();

            // Oto checkbox için event
            chkOtoPeriyot.CheckedChanged += (s, e) => GuncelleKontroller();
        }


        // ComboBox oluşturma metodu
        private ComboBox YeniPeriyotCombo(string seciliDeger)
        {
            // A stored value is selected only if it is in periyotlar; null, empty or unlisted
            // values select index 0.
            ComboBox cmb = new ComboBox { Width = 45, DropDownStyle = ComboBoxStyle.DropDownList };
            cmb.Items.AddRange(periyotlar);
            if (!string.IsNullOrEmpty(seciliDeger) && cmb.Items.Contains(seciliDeger))
                cmb.SelectedItem = seciliDeger;
            else
                cmb.SelectedIndex = 0;

            return cmb;
        }

        /// <summary>
        /// Example: multi on and automatic off enables the automatic box and the four combos and
        /// disables and clears the ratio box. With multi off, the automatic box and combos are
        /// disabled and the ratio box is re-enabled but left unchecked.
        /// </summary>
        private void GuncelleKontroller()
        {
            bool multiPeriyotAcik = chkMultiPeriyot.Checked;
            bool otoAcik = chkOtoPeriyot.Checked;

            // Oto checkbox multi periyot açıkken aktif olsun
            chkOtoPeriyot.Enabled = multiPeriyotAcik;

            // Oto açıkken comboboxlar pasif, değilse multi periyot açıksa aktif
            cmbPeriyot1.Enabled = multiPeriyotAcik && !otoAcik;
            cmbPeriyot2.Enabled = multiPeriyotAcik && !otoAcik;
            cmbPeriyot3.Enabled = multiPeriyotAcik && !otoAcik;
            cmbPeriyot4.Enabled = multiPeriyotAcik && !otoAcik;

            if (multiPeriyotAcik)
            {
                // Multi Periyot açıkken Oranlı Göster pasif + kapalı
                OranliGoster.Checked = false;
                OranliGoster.Enabled = false;

                if (otoAcik)
                {
                    // Stores the automatic flag directly, then reloads the combos so they display
                    // the saved periods while disabled.
                    Properties.Settings.Default.TrendYon_OtoPeriyotAcKapa = chkOtoPeriyot.Checked;
                    Properties.Settings.Default.Save();

                    // Oto tıklanırsa combobox seçimleri text değerlerine göre güncelle
                    cmbPeriyot1.SelectedItem = Properties.Settings.Default.TrendYon_MultiPeriyot1Secimi;
                    cmbPeriyot2.SelectedItem = Properties.Settings.Default.TrendYon_MultiPeriyot2Secimi;
                    cmbPeriyot3.SelectedItem = Properties.Settings.Default.TrendYon_MultiPeriyot3Secimi;
                    cmbPeriyot4.SelectedItem = Properties.Settings.Default.TrendYon_MultiPeriyot4Secimi;
                }
            }
            else
            {
                // Multi Periyot kapalıysa Oranlı Göster aktif
                OranliGoster.Enabled = true;
            }

            // Değişiklikleri kaydet
            Properties.Settings.Default.Save();

        }


        // Kontrolleri Properties.Settings ile bağlar ve kaydeder
        private void BaglaKontroller(Control control, string settingName, string indicatorKey, string template)
        {
            // Writes the control's value to the named setting, which must exist in Settings. A
            // check box stores a bool, and a combo stores its item text, or null if none is
            // selected. The handler then saves, refreshes with the fixed template, and saves
            // again.
            EventHandler eventHandler = (s, e) =>
            {
                // Ayarları Properties.Settings.Default üzerine yaz
                if (control is CheckBox chk)
                {
                    Properties.Settings.Default[settingName] = chk.Checked;
                }
                else if (control is ComboBox cmb)
                {
                    Properties.Settings.Default[settingName] = cmb.SelectedItem?.ToString();
                }

                // Hemen kaydet
                Properties.Settings.Default.Save();

                // Grafiği yenile
                IndicatorAddHelper.RefreshIndicator(indicatorKey, template);
                Properties.Settings.Default.Save();

            };

            // Controls other than CheckBox and ComboBox get no handler.
            if (control is CheckBox checkBox)
                checkBox.CheckedChanged += eventHandler;
            else if (control is ComboBox comboBox)
                comboBox.SelectedIndexChanged += eventHandler;
        }

        /// <summary>
        /// Disposes the component container when disposing, then defers to Form.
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
        /// Creates the component container and sets an 800 by 450 client size and the title
        /// "Form1".
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Text = "Form1";
        }
    }
}
