/*
 * Builds a settings dialog with six check boxes, each bound by name to a boolean in the
 * application's Settings.Default. Each box starts from its stored value. When a box is toggled,
 * BaglaCheckBox writes the new value back, saves the settings and calls
 * IndicatorAddHelper.RefreshIndicator with the same indicator key and template for every box. Two
 * docked buttons sit at the bottom: one opens a separate comparison form, the other closes the
 * dialog.
 */
using System.Drawing;
using System.Windows.Forms;
using ideal.Properties;
using ideal.Helpers;
using ideal.Forms;

namespace ideal.GrafikAyarlar
{
    public class Pivot1453ParametreForm : Form
    {
        private CheckBox chkEmaCizgiler, chkKisaPivotlar, chkKiyaslama, chkDolgu, chkGecmisPivot,OranliGoster;
        private Button btnKiyaslamaForm, btnCikis;
        private System.ComponentModel.IContainer components;

        public Pivot1453ParametreForm()
        {
            Text = "Pivot1453 Ayarları";
            Width = 300; Height = 300;
            StartPosition = FormStartPosition.CenterParent;

            // 🔥 ToolTip ekle
            var tip = new ToolTip();

            // Kıyaslama formu butonu
            btnKiyaslamaForm = new Button { Text = "Endekslere Göre Sembol Kıyaslama", Dock = DockStyle.Bottom };
            // Each click creates and shows a new, non-modal KiyaslamaForm, so repeated clicks open
            // several windows.
            btnKiyaslamaForm.Click += (s, e) => { new Forms.KiyaslamaForm().Show(); };

            // The initial Checked values are set here, before BaglaCheckBox attaches its handlers,
            // so building the form neither saves settings nor refreshes indicators.
            chkEmaCizgiler = new CheckBox { Text = "Ortalama Çizgilerini Göster", Dock = DockStyle.Top, Checked = Settings.Default.Pivot1453_EmaAcKapa };
            chkGecmisPivot = new CheckBox { Text = "Geçmiş Pivotları Göster", Dock = DockStyle.Top, Checked = Settings.Default.Pivot1453_GecmisPivotlarGoster };
            chkKisaPivotlar = new CheckBox { Text = "Kısa Pivotları Göster", Dock = DockStyle.Top, Checked = Settings.Default.Pivot1453_KisaPivotAcKapa };
            chkKiyaslama = new CheckBox { Text = "Kıyaslama Göster", Dock = DockStyle.Top, Checked = Settings.Default.Pivot1453_KiyasAcKapa };
            chkDolgu = new CheckBox { Text = "Dolgu Göster", Dock = DockStyle.Top, Checked = Settings.Default.Pivot1453_DolguAcKapa };
            OranliGoster = new CheckBox { Text = "Kompozit Uyumu Aç", Dock = DockStyle.Top, Checked = Settings.Default.Pivot1453_OranliGosterAcKapa };

            btnCikis = new Button { Text = "Çıkış", Dock = DockStyle.Bottom };

            // Checkbox'lara event ekle
            // CheckBox'ları bağla (Checked değişince Setting kaydolacak)
            BaglaCheckBox(chkEmaCizgiler, nameof(Properties.Settings.Default.Pivot1453_EmaAcKapa), "Welrovio_Pivot1453", "Linear Regression");
            // The nameof strings must match the Settings property names exactly, because
            // BaglaCheckBox uses them with the string indexer of Settings.Default; nameof keeps
            // the two in step when a property is renamed.
            BaglaCheckBox(chkKisaPivotlar, nameof(Properties.Settings.Default.Pivot1453_KisaPivotAcKapa), "Welrovio_Pivot1453", "Linear Regression");
            BaglaCheckBox(chkGecmisPivot, nameof(Properties.Settings.Default.Pivot1453_GecmisPivotlarGoster), "Welrovio_Pivot1453", "Linear Regression");
            BaglaCheckBox(chkKiyaslama, nameof(Properties.Settings.Default.Pivot1453_KiyasAcKapa),"Welrovio_Pivot1453", "Linear Regression");
            BaglaCheckBox(OranliGoster, nameof(Properties.Settings.Default.Pivot1453_OranliGosterAcKapa),"Welrovio_Pivot1453", "Linear Regression");
            BaglaCheckBox(chkDolgu, nameof(Properties.Settings.Default.Pivot1453_DolguAcKapa),"Welrovio_Pivot1453", "Linear Regression");

            // 🔥 Tooltip atamaları
            tip.SetToolTip(chkEmaCizgiler,
                "EMA 60/270/360 çizgilerini gösterir");

            tip.SetToolTip(chkKisaPivotlar,
                "En küçük periyotlar için kısa alan pivotunu gösterir");

            tip.SetToolTip(chkGecmisPivot,
                "önceki pivot seviyeleri gosterir.");

            tip.SetToolTip(chkKiyaslama,
                "Hissenin bağlı oldugu Endeks ile Pivot Sistemin seviye kıyasını gösterir");

            tip.SetToolTip(chkDolgu,
                "Çizgi aralıklarını boyalı gösterir");

            tip.SetToolTip(OranliGoster,
                "Başka para birimi yada kompozit bakış için veriyi değiştirir.\nSAnal bar geçmiş içinde kullanılır.");

            tip.SetToolTip(btnCikis,
                "Dikkat!!! Açık grafiklerinizdeki ayarlarda buna gore uyarlanır");

            btnCikis.Click += (s, e) => Close();

            // WinForms lays out docked controls starting from the last one added. chkEmaCizgiler,
            // added last among the Top-docked boxes, therefore appears at the top and OranliGoster
            // at the bottom of the list. btnCikis ends up at the very bottom, with
            // btnKiyaslamaForm just above it, so changing the order of these Add calls changes the
            // visual order.
            Controls.Add(btnKiyaslamaForm);
            Controls.Add(OranliGoster);
            Controls.Add(chkKisaPivotlar);
            Controls.Add(chkDolgu);
            Controls.Add(chkKiyaslama);
            Controls.Add(chkGecmisPivot);
            Controls.Add(chkEmaCizgiler);
            Controls.Add(btnCikis);
        }

        /// <summary>
        /// The lambda captures chk and settingName, so each box always writes to its own setting.
        /// All six calls pass the same indicatorKey and template, so any toggle triggers the same
        /// refresh.
        /// </summary>
        private void BaglaCheckBox(CheckBox chk, string settingName, string indicatorKey, string template)
        {
            chk.CheckedChanged += (s, e) =>
            {
                // The value is stored as a boxed bool through the name-based indexer; the named
                // property must be a bool setting for later typed reads to work.
                Settings.Default[settingName] = chk.Checked;
                Settings.Default.Save();

                // Açık grafikleri güncelle
                IndicatorAddHelper.RefreshIndicator(indicatorKey, template);
                // ✅ Ayarları hemen kaydet
                Settings.Default.Save();
            };
        }

        /// <summary>
        /// Disposes the components container, if one exists, before the base form releases its own
        /// resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Text = "Pivot1453AyarForm";
        }

    }
}
