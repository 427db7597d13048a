/*
 * Builds a settings dialog in code for one chart indicator. Each check box and period combo box
 * starts from its stored setting. BaglaKontroller then wires it so that any change writes the
 * setting back, saves, and asks IndicatorAddHelper to refresh the indicator with a template
 * string. GuncelleKontroller enforces the dependencies between controls: the multi-period box
 * gates the automatic-period box and the four period combos, and it also decides which display
 * options are usable. All state lives in Properties.Settings.Default rather than in the form, so
 * the dialog can be closed at any time without a save step.
 */
using System;
using System.Windows.Forms;
using ideal.Helpers;

namespace ideal.indikatorParametre
{
    public class FtrendParametreForm : Form
    {
        /// <summary>
        /// Master switch stored in Ftrend_OverlayAcKapa; its state picks the refresh template for
        /// several controls and, through GuncelleKontroller, decides which other controls are
        /// enabled.
        /// </summary>
        private CheckBox chkMultiPeriyot;
        private Button btnCikis;
        /// <summary>
        /// Four period pickers, each bound to its own Ftrend_MultiPeriyotNSecimi setting and
        /// enabled only while multi-period is on and the automatic option is off.
        /// </summary>
        private ComboBox cmbPeriyot1, cmbPeriyot2, cmbPeriyot3, cmbPeriyot4;

        // Yeni ayarlar için eklenen yeni kontroller
        private CheckBox chkNoktaDegeriYazi;
        private CheckBox chkNoktayiYaziEkleme;
        private CheckBox chkCizgilerinBilgisi;
        private CheckBox chkNoktalariCizgiYap;
        private CheckBox chkBenzerlik;
        private CheckBox chkGriNoktaYukselenDusenRenk;
		
		private CheckBox chkBarRenkTrendYon;

        // Yeni: Oto
        private CheckBox chkOtoPeriyot;
        /// <summary>
        /// Forced unchecked and disabled whenever multi-period is on, so its stored setting is
        /// cleared at that point.
        /// </summary>
        private CheckBox OranliGoster;
        // Yeni eklenen kontroller
        private CheckBox chkTurkuazCizgiGoster;
        private CheckBox chkFusyaCizgiGoster;
        private CheckBox chkGriCizgiGoster;

        private CheckBox chkTurkuazNoktaGoster;
        private CheckBox chkFusyaNoktaGoster;
        private CheckBox chkGriNoktaGoster;

        /// <summary>
        /// Disposed in Dispose only when not null; InitializeComponent is the only shown code that
        /// assigns it.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Shared item list for all four combos; a stored selection outside this list falls back to
        /// the first entry, "1", in YeniPeriyotCombo.
        /// </summary>
        private readonly string[] periyotlar = { "1", "2", "3", "4", "5", "8", "10", "15", "20", "30", "60", "120", "240", "S", "G", "H", "A", "U", "Y", "AktifPeriyot" };

        /// <summary>
        /// Order matters: controls are created, bound to settings, laid out, and only then is
        /// GuncelleKontroller run and attached. Because of that order, on each multi-period or
        /// automatic change the settings handler fires before GuncelleKontroller.
        /// </summary>
        public FtrendParametreForm()
        {
            // Tooltip oluştur
            var toolTip = new ToolTip();

            // Form ayarları
            this.Text = "Ftrend Ayarları";
            this.Width = 450;
            this.Height = 500;
            this.StartPosition = FormStartPosition.CenterParent;

            // The initial Checked value is assigned before any handler is attached, so building
            // the controls does not itself write settings or refresh the chart.
            OranliGoster = new CheckBox
            {
                Text = "Kompozit Uyumu Aç",
                Dock = DockStyle.Top,
                Checked = Properties.Settings.Default.Ftrend_OranliGosterAcKapa
            };

            // 1. Multi Periyot CheckBox
            chkMultiPeriyot = new CheckBox
            {
                Text = "Multi Periyot",
                Dock = DockStyle.Top,
                Checked = Properties.Settings.Default.Ftrend_OverlayAcKapa
            };

            // Periyot comboboxları
            cmbPeriyot1 = YeniPeriyotCombo(Properties.Settings.Default.Ftrend_MultiPeriyot1Secimi);
            cmbPeriyot2 = YeniPeriyotCombo(Properties.Settings.Default.Ftrend_MultiPeriyot2Secimi);
            cmbPeriyot3 = YeniPeriyotCombo(Properties.Settings.Default.Ftrend_MultiPeriyot3Secimi);
            cmbPeriyot4 = YeniPeriyotCombo(Properties.Settings.Default.Ftrend_MultiPeriyot4Secimi);

            // Yeni checkboxlar
            chkNoktaDegeriYazi = new CheckBox
            {
                Text = "Son Barda Noktaların Değerini Göster",
                Dock = DockStyle.Top,
                Checked = Properties.Settings.Default.Ftrend_NoktaDegeriAcKApa
            };

            chkNoktayiYaziEkleme = new CheckBox
            {
                Text = "Noktaları Göster",
                Dock = DockStyle.Top,
                Checked = Properties.Settings.Default.Ftrend_NoktalarıAcKapa
            };


            chkNoktalariCizgiYap = new CheckBox
            {
                Text = "Geçmiş Noktalarıda Göster",
                Dock = DockStyle.Top,
                Checked = Properties.Settings.Default.Ftrend_NoktalariCizgiOlarakAcKapa
            };
            chkCizgilerinBilgisi = new CheckBox
            {
                Text = "Çizgilerin Durum Bilgisini Göster",
                Dock = DockStyle.Top,
                Checked = Properties.Settings.Default.Ftrend_CizgilerinDurumuAcKapa
            };
            chkBenzerlik = new CheckBox
            {
                Text = "Geçmiş Benzer Bar Göster",
                Dock = DockStyle.Top,
                Checked = Properties.Settings.Default.Ftrend_BenzerlikAcKapa
            };
            chkGriNoktaYukselenDusenRenk = new CheckBox
            {
                Text = "Gri Noktayı Kapanışa Göre Renklendir",
                Dock = DockStyle.Top,
                Checked = Properties.Settings.Default.Ftrend_GriNoktaYukselenDusenRenk
            };
			
		    chkBarRenkTrendYon = new CheckBox
            {
                Text = "Multi Periyot Bar Renk Trend Yön Göster",
                Dock = DockStyle.Top,
                Checked = Properties.Settings.Default.Ftrend_BarRenkTrendYonOlsunMU
            };

            // 9. Yeni: Oto
            chkOtoPeriyot = new CheckBox
            {
                Text = "Oto",
                Dock = DockStyle.Top,
                Checked = Properties.Settings.Default.Ftrend_OtoPeriyotAcKapa
            };
            // Yeni checkbox tanımları
            chkTurkuazCizgiGoster = new CheckBox
            {
                Text = "Turkuaz Çizgi Göster",
                Dock = DockStyle.Top,
                Checked = Properties.Settings.Default.Ftrend_TurkuazCizgiGoster
            };
            chkFusyaCizgiGoster = new CheckBox
            {
                Text = "Fuşya Çizgi Göster",
                Dock = DockStyle.Top,
                Checked = Properties.Settings.Default.Ftrend_FusyaCizgiGoster
            };
            chkGriCizgiGoster = new CheckBox
            {
                Text = "Gri Çizgi Göster",
                Dock = DockStyle.Top,
                Checked = Properties.Settings.Default.Ftrend_GriCizgiGoster
            };

            chkTurkuazNoktaGoster = new CheckBox
            {
                Text = "Turkuaz Nokta Göster",
                Dock = DockStyle.Top,
                Checked = Properties.Settings.Default.Ftrend_TurkuazNoktaGoster
            };
            chkFusyaNoktaGoster = new CheckBox
            {
                Text = "Fuşya Nokta Göster",
                Dock = DockStyle.Top,
                Checked = Properties.Settings.Default.Ftrend_FusyaNoktaGoster
            };
            chkGriNoktaGoster = new CheckBox
            {
                Text = "Gri Nokta Göster",
                Dock = DockStyle.Top,
                Checked = Properties.Settings.Default.Ftrend_GriNoktaGoster
            };

            // Çıkış butonu
            btnCikis = new Button
            {
                Text = "Çıkış",
                Dock = DockStyle.Bottom
            };

            // Kontroller ve event’leri bağla
            BaglaKontroller(chkMultiPeriyot, "Ftrend_OverlayAcKapa", "Welrovio_Ftrend", "ADX");
            BaglaKontroller(cmbPeriyot1, "Ftrend_MultiPeriyot1Secimi", "Welrovio_Ftrend", "ADX");
            BaglaKontroller(cmbPeriyot2, "Ftrend_MultiPeriyot2Secimi", "Welrovio_Ftrend", "ADX");
            BaglaKontroller(cmbPeriyot3, "Ftrend_MultiPeriyot3Secimi", "Welrovio_Ftrend", "ADX");
            BaglaKontroller(cmbPeriyot4, "Ftrend_MultiPeriyot4Secimi", "Welrovio_Ftrend", "ADX");
            BaglaKontroller(chkOtoPeriyot, "Ftrend_OtoPeriyotAcKapa", "Welrovio_Ftrend", "ADX");
            BaglaKontroller(chkBarRenkTrendYon, "Ftrend_BarRenkTrendYonOlsunMU", "Welrovio_Ftrend", "ADX");
			// Display options pass "Linear Regression" and keep it, which matches
			// GuncelleKontroller enabling them only while multi-period is off.
			BaglaKontroller(chkNoktaDegeriYazi, "Ftrend_NoktaDegeriAcKApa", "Welrovio_Ftrend", "Linear Regression");
            BaglaKontroller(chkNoktayiYaziEkleme, "Ftrend_NoktalarıAcKapa", "Welrovio_Ftrend", "Linear Regression");
            BaglaKontroller(chkNoktalariCizgiYap, "Ftrend_NoktalariCizgiOlarakAcKapa", "Welrovio_Ftrend", "Linear Regression");
            BaglaKontroller(chkCizgilerinBilgisi, "Ftrend_CizgilerinDurumuAcKapa", "Welrovio_Ftrend", "Linear Regression");
            BaglaKontroller(chkBenzerlik, "Ftrend_BenzerlikAcKapa", "Welrovio_Ftrend", "Linear Regression");
            BaglaKontroller(chkGriNoktaYukselenDusenRenk, "Ftrend_GriNoktaYukselenDusenRenk", "Welrovio_Ftrend", "Linear Regression");
            BaglaKontroller(OranliGoster, "Ftrend_OranliGosterAcKapa", "Welrovio_Ftrend", "Linear Regression");
            BaglaKontroller(chkTurkuazCizgiGoster, "Ftrend_TurkuazCizgiGoster", "Welrovio_Ftrend", "Linear Regression");
            BaglaKontroller(chkFusyaCizgiGoster, "Ftrend_FusyaCizgiGoster", "Welrovio_Ftrend", "Linear Regression");
            BaglaKontroller(chkGriCizgiGoster, "Ftrend_GriCizgiGoster", "Welrovio_Ftrend", "Linear Regression");

            BaglaKontroller(chkTurkuazNoktaGoster, "Ftrend_TurkuazNoktaGoster", "Welrovio_Ftrend", "Linear Regression");
            BaglaKontroller(chkFusyaNoktaGoster, "Ftrend_FusyaNoktaGoster", "Welrovio_Ftrend", "Linear Regression");
            BaglaKontroller(chkGriNoktaGoster, "Ftrend_GriNoktaGoster", "Welrovio_Ftrend", "Linear Regression");
            // Tooltipler
            toolTip.SetToolTip(chkMultiPeriyot, "Ftrendi Alt Panelde Seçilmiş Periyotlar ile Gösterir");
            toolTip.SetToolTip(chkBarRenkTrendYon, "Multi Periyot Seçimde Barı Trend yöne göre renklendirir.");
            toolTip.SetToolTip(chkBenzerlik, "Son bardaki çizgilerin ve fiyatın durumu geçnmişte var ise gösterir");
            toolTip.SetToolTip(chkGriNoktaYukselenDusenRenk, "Gri Noktayı Fiyata gore Yükselen Düşen Renk Gösterir");
            toolTip.SetToolTip(chkCizgilerinBilgisi, "Çizgilerin Kaç Bar AYI BOĞA Olduğunu Gösterir.");
            toolTip.SetToolTip(chkNoktalariCizgiYap, "Nokta çizimlerin Değerini Sol panelde gösterir ve çizgimsi olarak geçmişteki tümünü gösterir");
            toolTip.SetToolTip(chkNoktaDegeriYazi, "Noktaların Değer bilgisini gösterir.");
            toolTip.SetToolTip(chkNoktayiYaziEkleme, "Belli bölge kadar Nokta çizimi gösterir");
            toolTip.SetToolTip(chkTurkuazCizgiGoster, "Turkuaz çizgiyi göster/gizle.");
            toolTip.SetToolTip(chkFusyaCizgiGoster, "Fuşya çizgiyi göster/gizle.");
            toolTip.SetToolTip(chkGriCizgiGoster, "Gri çizgiyi göster/gizle.");

            toolTip.SetToolTip(chkTurkuazNoktaGoster, "Turkuaz nokta çizimlerini göster/gizle.");
            toolTip.SetToolTip(chkFusyaNoktaGoster, "Fuşya nokta çizimlerini göster/gizle.");
            toolTip.SetToolTip(chkGriNoktaGoster, "Gri nokta çizimlerini göster/gizle.");
            toolTip.SetToolTip(OranliGoster, "Başka para birimi yada kompozit bakış için veriyi değiştirir.\nSAnal bar geçmiş içinde kullanılır.");

            // Çıkış butonu event
            btnCikis.Click += (s, e) => this.Close();

            // Kontrolleri panele ekle (sırayla USTTEN)
            FlowLayoutPanel panel2 = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                WrapContents = false
            };
       
            // AutoSize with WrapContents off keeps the multi-period box, the four combos and the
            // automatic box on one line, widening the panel instead of wrapping.
            panel2.Controls.Add(chkMultiPeriyot);
            panel2.Controls.Add(cmbPeriyot1);
            panel2.Controls.Add(cmbPeriyot2);
            panel2.Controls.Add(cmbPeriyot3);
            panel2.Controls.Add(cmbPeriyot4);
            panel2.Controls.Add(chkOtoPeriyot);

            // Top-docked controls stack with the last added at the top. As a result panel2 becomes
            // the first row, the bar-color box sits below it, and OranliGoster sits lowest, just
            // above the bottom-docked exit button.
            this.Controls.Add(OranliGoster);
            this.Controls.Add(chkTurkuazCizgiGoster);
            this.Controls.Add(chkFusyaCizgiGoster);
            this.Controls.Add(chkGriCizgiGoster);

            this.Controls.Add(chkTurkuazNoktaGoster);
            this.Controls.Add(chkFusyaNoktaGoster);
            this.Controls.Add(chkGriNoktaGoster);

            this.Controls.Add(chkGriNoktaYukselenDusenRenk);
            this.Controls.Add(chkBenzerlik);
            this.Controls.Add(chkCizgilerinBilgisi);
            this.Controls.Add(chkNoktalariCizgiYap);
            this.Controls.Add(chkNoktayiYaziEkleme);
            this.Controls.Add(chkNoktaDegeriYazi); 
            this.Controls.Add(chkBarRenkTrendYon);  
            this.Controls.Add(panel2);
            this.Controls.Add(btnCikis);

            // Applies the enable rules to the loaded state. The ratio box's settings handler is
            // already attached, so opening with multi-period on and that box checked stores false
            // and triggers a refresh.
            GuncelleKontroller();

            // Multi Periyot checkbox ve Oto checkbox için event
            chkMultiPeriyot.CheckedChanged += (s, e) => GuncelleKontroller();

            // Oto checkbox için event
            chkOtoPeriyot.CheckedChanged += (s, e) => GuncelleKontroller();
        }

        /// <summary>
        /// Recomputes enabled states from the two switches, then saves. Example: with multi and
        /// automatic both on, the automatic box is enabled and the four combos are disabled. The
        /// line and dot options are disabled, the bar-color box is enabled, and the ratio box is
        /// cleared. With multi off, the automatic box and the combos are disabled whatever their
        /// values.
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
                // Açmayacaklarımız kapanır
                chkNoktaDegeriYazi.Enabled = false;
                chkNoktayiYaziEkleme.Enabled = false;
                chkCizgilerinBilgisi.Enabled = false;
                chkNoktalariCizgiYap.Enabled = false;
                chkBenzerlik.Enabled = false;
                chkGriNoktaYukselenDusenRenk.Enabled = false;
                // Coloring bars by trend direction is the one option usable only in multi-period
                // mode; the else branch disables it.
                chkBarRenkTrendYon.Enabled = true;
                // Yeni eklenenleri de Multi Periyot açıkken kapat
                chkTurkuazCizgiGoster.Enabled = false;
                chkFusyaCizgiGoster.Enabled = false;
                chkGriCizgiGoster.Enabled = false;

                chkTurkuazNoktaGoster.Enabled = false;
                chkFusyaNoktaGoster.Enabled = false;
                chkGriNoktaGoster.Enabled = false;

                // Oranlı Göster: görünür ama pasif
                OranliGoster.Checked = false;
                OranliGoster.Enabled = false;

                if (otoAcik)
                {
                    // Stores the automatic flag directly, then reloads the combos from stored
                    // selections, so the disabled combos still display the periods that are saved.
                    Properties.Settings.Default.Ftrend_OtoPeriyotAcKapa = chkOtoPeriyot.Checked;
                    Properties.Settings.Default.Save();

                    // Oto tıklanırsa combobox seçimleri text değerlerine göre güncelle
                    cmbPeriyot1.SelectedItem = Properties.Settings.Default.Ftrend_MultiPeriyot1Secimi;
                    cmbPeriyot2.SelectedItem = Properties.Settings.Default.Ftrend_MultiPeriyot2Secimi;
                    cmbPeriyot3.SelectedItem = Properties.Settings.Default.Ftrend_MultiPeriyot3Secimi;
                    cmbPeriyot4.SelectedItem = Properties.Settings.Default.Ftrend_MultiPeriyot4Secimi;
                }
            }
            else
            {
                // Multi Periyot kapalıysa multi periyot planındaki kontroller kapalı
                chkBarRenkTrendYon.Enabled = false;
                // Multi Periyot kapalıysa yeni ayar kontrollerini aktif et
                chkNoktaDegeriYazi.Enabled = true;
                chkNoktayiYaziEkleme.Enabled = true;
                chkCizgilerinBilgisi.Enabled = true;
                chkNoktalariCizgiYap.Enabled = true;
                chkBenzerlik.Enabled = true;
                chkGriNoktaYukselenDusenRenk.Enabled = true;

                // Oranlı Göster aktif
                OranliGoster.Enabled = true;

                // Yeni eklenenleri de aktif et
                chkTurkuazCizgiGoster.Enabled = true;
                chkFusyaCizgiGoster.Enabled = true;
                chkGriCizgiGoster.Enabled = true;

                chkTurkuazNoktaGoster.Enabled = true;
                chkFusyaNoktaGoster.Enabled = true;
                chkGriNoktaGoster.Enabled = true;
            }

            // Değişiklikleri kaydet
            Properties.Settings.Default.Save();
        }




        // ComboBox oluşturma metodu
        private ComboBox YeniPeriyotCombo(string seciliDeger)
        {
            // The drop-down list style allows only values from periyotlar. A stored "15" is
            // selected, while null, empty or an unlisted "7" selects index 0, which is "1". This
            // runs before any handler exists, so it saves nothing.
            ComboBox cmb = new ComboBox { Width = 45, DropDownStyle = ComboBoxStyle.DropDownList };
            cmb.Items.AddRange(periyotlar);
            if (!string.IsNullOrEmpty(seciliDeger) && cmb.Items.Contains(seciliDeger))
                cmb.SelectedItem = seciliDeger;
            else
                cmb.SelectedIndex = 0;

            return cmb;
        }

        // Kontrolleri Properties.Settings ile bağlar ve kaydeder
        private void BaglaKontroller(Control control, string settingName, string indicatorKey, string template)
        {
            // On each change the handler writes the control's value into the setting named
            // settingName, which must exist in Settings. It then saves, refreshes the indicator,
            // and saves again. A check box stores its bool; a combo stores its item text, or null
            // with no selection.
            EventHandler eventHandler = (s, e) =>
            {
                // Ayarları Properties.Settings.Default üzerine yaz
                if (control is CheckBox chk)
                {
                    Properties.Settings.Default[settingName] = chk.Checked;

                    // template is a captured parameter, so this reassignment carries into later
                    // calls of the same handler. Example: unchecking multi-period refreshes with
                    // "Linear Regression", and checking it again refreshes with "ADX".
                    if (settingName == "Ftrend_OverlayAcKapa")
                        template = chk.Checked ? "ADX" : "Linear Regression";
                    else if (settingName == "Ftrend_OtoPeriyotAcKapa")
                    {
                        // The automatic and ratio boxes choose their template from the current
                        // multi-period state, not from their own value.
                        bool multiPeriyotAcik = chkMultiPeriyot.Checked;
                        template = multiPeriyotAcik ? "ADX" : "Linear Regression";
                    }
                    else if (settingName == "Ftrend_OranliGosterAcKapa")
                    {
                        bool multiPeriyotAcik = chkMultiPeriyot.Checked;
                        template = multiPeriyotAcik ? "ADX" : "Linear Regression";
                    }
                    

                }
                else if (control is ComboBox cmb)
                {
                    Properties.Settings.Default[settingName] = cmb.SelectedItem?.ToString();
                }

                // Hemen kaydet
                Properties.Settings.Default.Save();

                // Grafiği yenile
                IndicatorAddHelper.RefreshIndicator(indicatorKey, template);
                // Saving again stores whatever the settings hold once RefreshIndicator returns.
                Properties.Settings.Default.Save();

            };

            // Only CheckBox and ComboBox receive a handler; any other control type is left
            // unbound.
            if (control is CheckBox checkBox)
                checkBox.CheckedChanged += eventHandler;
            else if (control is ComboBox comboBox)
                comboBox.SelectedIndexChanged += eventHandler;
        }

        /// <summary>
        /// Releases the component container when disposing, then lets Form dispose the rest,
        /// including its child controls.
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
        /// "FtrendParametreForm".
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Text = "FtrendParametreForm";
        }
    }
}
