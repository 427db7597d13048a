/*
 * Builds a WinForms dialog for a trading bot's markets, symbols, periods, account, lot, order
 * type, mode, budget and buy and sell conditions, then saves a TradeBot through
 * BotManager.KaydetYeni and returns it as Sonuc with DialogResult OK. Checking markets starts
 * LoadSemboller, which fetches symbols for each selected market off the UI thread and rebuilds the
 * symbol list. A counter lets only the newest load write that list, and seciliSemboller holds
 * symbols waiting to be checked. The copy constructor first builds the blank form and then copies
 * a saved bot into it. Symbols and conditions are restored only once the form is shown, through
 * LoadSemboller and UygulaKosullar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ideal.Services;
using Newtonsoft.Json;

namespace ideal.Robot
{
    // 📋 Robot Filtre ekranı
    public class RobotFilterForm : Form
    {
        private TextBox txtAd;

        public ComboBox cmbHesap;
        public ComboBox cmbEmirTipi;
        public ComboBox cmbHesapNo;
        private NumericUpDown numLot;
        private RadioButton rbSim;
        private RadioButton rbGercek;
        private CheckedListBox clbMarketler;
        private CheckedListBox clbSemboller;
        private CheckedListBox clbPeriyot;
        private SplitContainer splitAlt;
        private FiltreKosulPanel panelAlis;
        private FiltreKosulPanel panelSatis;
        private NumericUpDown numButce;
        private Button btnKaydet;
        private Button btnIptal;



        // 🗞️ Sonuç botu (kaydet'ten dönen)
        public TradeBot Sonuc { get; private set; }

        /// <summary>
        /// The markets LoadSemboller reads on its background task. The ItemCheck handler and the
        /// copy constructor's Shown handler each replace this list.
        /// </summary>
        private List<string> seciliMarketler = new List<string>();
        /// <summary>
        /// Symbols waiting to be checked by the next symbol load that fills the list. That load
        /// empties this list, so each pending symbol is applied only once.
        /// </summary>
        private List<string> seciliSemboller = new List<string>();
        /// <summary>
        /// Counts symbol loads. Each load takes the next number and writes the list only if no
        /// newer load has started since.
        /// </summary>
        private int sembolYukleme;
        // ===============================================================
        // 🎸 Yapıcı metot (constructor) - Yeni bot için
        // ===============================================================
        public RobotFilterForm()
        {
            // 🏷️ Form başlığını ayarla ("Yeni Bot")
            Text = "Yeni Bot";

            // 📏 Form penceresinin boyutunu belirle (genişlik: 900, yükseklik: 600)
            Size = new System.Drawing.Size(900, 600);

            // 🎯 Üst pencerenin ortasında aç
            StartPosition = FormStartPosition.CenterParent;

            // 🔹 Arayüz bileşenlerini oluştur
            BuildUi();
        }




        // =======================
        // 📌 Arayüz oluşturma
        // =======================
        private void BuildUi()
        {
            // These settings run after the constructor's own, so the form opens at 950 by 600
            // instead of 900 wide.
            Text = "Yeni Bot";
            Size = new Size(950, 600);
            StartPosition = FormStartPosition.CenterParent;

            // 🧩 1. Ana layout: 3 satırlık yapı
            var mainLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 3,
                ColumnCount = 1
            };
            // Row heights are 40 px for the name, 200 px for the market and account area, and the
            // remaining height for the condition panels.
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); // 🔠 Bot adı satırı
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 200)); // 📊 Üst bölüm (Marketler + Hesap)
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));  // 🧠 Alt bölüm (alış/satış kriterleri)
            Controls.Add(mainLayout);

            // 🔠 2. Bot adı input'u
            var nameLayout = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(10)
            };
            nameLayout.Controls.Add(new Label { Text = "Bot Adı:", AutoSize = true, TextAlign = ContentAlignment.MiddleLeft });
            txtAd = new TextBox { Width = 250 };
            nameLayout.Controls.Add(txtAd);
            mainLayout.Controls.Add(nameLayout, 0, 0); // Satır 0

            // 💡 3. Üst bölüm layout: Marketler + Hesap
            var topLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                Padding = new Padding(5)
            };
            topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70));
            topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
            mainLayout.Controls.Add(topLayout, 0, 1); // Satır 1

            // 🔹 Marketler, Semboller, Periyotlar kutusu
            var marketPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle
            };

            var marketLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 2,
                Padding = new Padding(8)
            };
            // Column widths are 30, 45 and 25 percent, so the symbol list gets the widest column.
            marketLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
            marketLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            marketLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            marketLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
            marketLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // Başlıklar
            marketLayout.Controls.Add(new Label { Text = "Marketler:", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            marketLayout.Controls.Add(new Label { Text = "Semboller:", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 1, 0);
            marketLayout.Controls.Add(new Label { Text = "Periyotlar:", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 2, 0);

            // CheckedListBox'lar
            clbMarketler = new CheckedListBox
            {
                Dock = DockStyle.Fill,
                CheckOnClick = true
            };

            // The market texts are fixed. Saved bots store them joined by commas, and the copy
            // constructor matches them exactly.
            clbMarketler.Items.AddRange(new object[] { "IMKBH", "VIP", "CRP" });
            // ItemCheck fires before CheckedItems reflects the new check state. The 50 ms delay
            // lets the change land before the checked markets are read.
            clbMarketler.ItemCheck += async (s, e) =>
            {
                // UI'nin güncellenmesini bekle
                await Task.Delay(50); // Küçük bir gecikme ekle
                seciliMarketler = clbMarketler.CheckedItems.Cast<string>().ToList();
                // Every market check or uncheck starts a new load. Earlier loads still running
                // then find a newer number and leave the list alone.
                await LoadSemboller();
            };

            clbSemboller = new CheckedListBox
            {
                Dock = DockStyle.Fill,
                CheckOnClick = true
            };

            clbPeriyot = new CheckedListBox
            {
                Dock = DockStyle.Fill,
                CheckOnClick = true
            };
            // Period items are plain strings that Kaydet joins with commas.
            clbPeriyot.Items.AddRange(new object[] { "1", "2", "4", "8", "15", "30", "60", "120", "240", "G" });

            marketLayout.Controls.Add(clbMarketler, 0, 1);
            marketLayout.Controls.Add(clbSemboller, 1, 1);
            marketLayout.Controls.Add(clbPeriyot, 2, 1);

            marketPanel.Controls.Add(marketLayout);
            topLayout.Controls.Add(marketPanel, 0, 0);

            // 🔹 Hesap bilgileri kutusu
            var accountGroup = new GroupBox
            {
                Text = "Hesap",
                Dock = DockStyle.Fill
            };

            var accountPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(10)
            };

            // Hesap combobox ve hesap no combobox
            cmbHesap = new ComboBox { Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
            // Hesap adlarını yükle
            foreach (var hesap in cxPortfolio.Setting.AccountDictionary)
            {
                // Account names are listed in the dictionary's enumeration order.
                cmbHesap.Items.Add(hesap.Key);
            }
            if (cmbHesap.Items.Count > 0)
            {
                // This selection happens before the SelectedIndexChanged handler below is
                // attached, so it fills no account numbers by itself.
                cmbHesap.SelectedIndex = 0;
            }
            accountPanel.Controls.Add(cmbHesap);

            cmbHesapNo = new ComboBox { Width = 100, DropDownStyle = ComboBoxStyle.DropDownList };
            accountPanel.Controls.Add(cmbHesapNo);

            // Hesap seçimi değiştiğinde hesap numaralarını güncelle
            cmbHesap.SelectedIndexChanged += (s, e) =>
            {
                // The number list is cleared first. An account missing from the dictionary, or one
                // with a null AccountNoList, therefore leaves no numbers to choose.
                cmbHesapNo.Items.Clear();
                if (cmbHesap.SelectedItem is string selectedAccount &&
                    cxPortfolio.Setting.AccountDictionary.TryGetValue(selectedAccount, out var account))
                {
                    if (account.AccountNoList != null)
                    {
                        foreach (var no in account.AccountNoList)
                        {
                            cmbHesapNo.Items.Add(no);
                        }
                        if (cmbHesapNo.Items.Count > 0)
                        {
                            cmbHesapNo.SelectedIndex = 0;
                        }
                    }
                }
            };

            // İlk yüklendiğinde hesap numaralarını doldur
            if (cmbHesap.Items.Count > 0)
            {
                // SelectedIndex is already 0 here, so setting it again raises no change event.
                // That is why the numbers are filled by hand below, the same way the handler fills
                // them.
                cmbHesap.SelectedIndex = 0;
                var selectedAccount = cmbHesap.SelectedItem.ToString();
                if (cxPortfolio.Setting.AccountDictionary.TryGetValue(selectedAccount, out var account))
                {
                    if (account.AccountNoList != null)
                    {
                        cmbHesapNo.Items.Clear();
                        foreach (var no in account.AccountNoList)
                        {
                            cmbHesapNo.Items.Add(no);
                        }
                        if (cmbHesapNo.Items.Count > 0)
                        {
                            cmbHesapNo.SelectedIndex = 0;
                        }
                    }
                }
            }

            accountPanel.Controls.Add(new Label { Text = "Lot:", AutoSize = true, Margin = new Padding(10, 6, 0, 0) });
            // The lot must stay within 1 to 100000. Assigning a value outside that range to a
            // NumericUpDown throws.
            numLot = new NumericUpDown { Minimum = 1, Maximum = 100000, Value = 1, Width = 50 };
            accountPanel.Controls.Add(numLot);

            accountPanel.Controls.Add(new Label { Text = "Emir Tipi:", AutoSize = true, Margin = new Padding(10, 6, 0, 0) });
            cmbEmirTipi = new ComboBox { Width = 90, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbEmirTipi.Items.AddRange(new object[] { "Limit", "Piyasa" });
            cmbEmirTipi.SelectedIndex = 0;
            accountPanel.Controls.Add(cmbEmirTipi);

            // Both radio buttons share accountPanel as their parent, so WinForms lets only one of
            // them be checked at a time.
            rbSim = new RadioButton { Text = "Simülasyon", Checked = true, Margin = new Padding(20, 6, 0, 0) };
            rbGercek = new RadioButton { Text = "Gerçek Emir", Margin = new Padding(10, 6, 0, 0) };
            accountPanel.Controls.Add(rbSim);
            accountPanel.Controls.Add(rbGercek);

            accountPanel.Controls.Add(new Label { Text = "Bütçe (₺):", AutoSize = true, Margin = new Padding(10, 6, 0, 0) });
            // The budget ranges from 0 to 100000000 in steps of 1000 and defaults to 10000. Kaydet
            // rejects 0.
            numButce = new NumericUpDown { Minimum = 0, Maximum = 100000000, DecimalPlaces = 0, Increment = 1000, Width = 100, Value = 10000 };
            accountPanel.Controls.Add(numButce);

            accountGroup.Controls.Add(accountPanel);
            topLayout.Controls.Add(accountGroup, 1, 0);

            // 🧠 4. Alt bölüm - Alış ve Satış kriterleri
            var alsatPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
                Padding = new Padding(10)
            };
            alsatPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            alsatPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

            // The panel's ForeColor is ambient, so its child controls show green text unless they
            // set their own color.
            panelAlis = new FiltreKosulPanel("Alış Kriterleri")
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.Green
            };
            alsatPanel.Controls.Add(panelAlis, 0, 0);

            panelSatis = new FiltreKosulPanel("Satış Kriterleri")
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.Red
            };
            alsatPanel.Controls.Add(panelSatis, 0, 1);

            mainLayout.Controls.Add(alsatPanel, 0, 2);


            // 💾 5. Alt kaydet butonları
            var btnLayout = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                Height = 40
            };
            btnKaydet = new Button { Text = "Kaydet", Width = 100 };
            btnIptal = new Button { Text = "İptal", Width = 100 };
            // With RightToLeft flow, Kaydet sits at the far right and İptal to its left.
            btnLayout.Controls.AddRange(new Control[] { btnKaydet, btnIptal });
            // btnLayout is added after mainLayout, so WinForms docks it to the bottom first and
            // mainLayout fills the space left above it.
            Controls.Add(btnLayout);

            // 🔗 Buton eventleri
            btnKaydet.Click += (s, e) => Kaydet();
            // Setting DialogResult on a modally shown form closes it. Cancel leaves Sonuc null.
            btnIptal.Click += (s, e) => DialogResult = DialogResult.Cancel;
        }


        private async Task LoadSemboller()
        {
            // For example, two quick market clicks take numbers 1 and 2. If load 1 finishes after
            // load 2 has started, it sees 1 != 2 and discards its results.
            var yukleme = ++sembolYukleme;
            var yeniSemboller = new List<string>();

            // Symbols are fetched off the UI thread. clbSemboller is filled only after the await,
            // back on the calling thread. The list is rebuilt on each call, and symbols that stay
            // listed keep their checks.
            await Task.Run(() =>
            {
                foreach (var market in seciliMarketler)
                {
                    try
                    {
                        // A market whose fetch throws adds no symbols, and the remaining markets
                        // still load.
                        yeniSemboller.AddRange(GrafikServisi.GetAllHisseSembolleri(market, ""));
                    }
                    catch { }
                }
            });

            // A load replaced by a newer one leaves the list to the newer one.
            if (yukleme != sembolYukleme) return;

            // Benzersiz semboller
            yeniSemboller = yeniSemboller.Distinct().OrderBy(x => x).ToList();

            // Checks survive the rebuild from two sources: symbols checked in the current list and
            // symbols still pending in seciliSemboller. Symbols that drop out of the new list lose
            // their checks.
            var isaretli = clbSemboller.CheckedItems.Cast<string>().Concat(seciliSemboller).ToList();
            seciliSemboller = new List<string>();

            // Semboller CheckedListBox'ını güncelle
            clbSemboller.Items.Clear();
            foreach (var sembol in yeniSemboller)
            {
                // Contains compares exact strings, so a pending symbol is checked only if it
                // matches a listed symbol in case and spelling.
                clbSemboller.Items.Add(sembol, isaretli.Contains(sembol));
            }
        }




        // ✅ Kaydetme işlemi
        private void Kaydet()
        {
            // 🟡 CheckedListBox'tan seçilenleri al
            var secilenMarketler = clbMarketler.CheckedItems.Cast<string>().ToList();
            // Checks are read before any validation, and nothing is saved when a check below
            // fails.
            var secilenSemboller = clbSemboller.CheckedItems.Cast<string>().ToList();
            var secilenPeriyot = clbPeriyot.CheckedItems.Cast<string>().ToList();

            if (secilenMarketler.Count == 0)
            {
                MessageBox.Show("Lütfen en az bir market seçin.", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // 🏦 Gerçek işlem kontrolü: Hesap no seçilmemişse uyarı ver
            if (rbGercek.Checked && string.IsNullOrWhiteSpace(cmbHesapNo.Text))
            {
                // Only real mode needs an account number. Simulation saves with whatever
                // cmbHesapNo shows, possibly empty.
                MessageBox.Show("Gerçek emir için hesap numarası seçmelisiniz.", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // 🚩 Eğer CheckedListBox'tan semboller alınmışsa bunları kullan, alınmamışsa tüm sembolleri al
            if (secilenSemboller.Count == 0)
            {
                // With no symbol checked, every listed symbol is used. If no list was loaded yet,
                // the bot gets no symbols.
                secilenSemboller = clbSemboller.Items.Cast<string>().ToList();
            }

            // 🚩 Eğer CheckedListBox'tan periyotlar alınmışsa bunları kullan, alınmamışsa tüm periyotları al
            if (secilenPeriyot.Count == 0)
            {
                secilenPeriyot = clbPeriyot.Items.Cast<string>().ToList();
            }

            var semboller = new List<string>();
            foreach (var market in secilenMarketler)
            {
                foreach (var sembol in secilenSemboller)
                {
                    // Each market is paired with each symbol. For example, markets IMKBH and VIP
                    // with symbols AAA and BBB give four entries: IMKBH'AAA, IMKBH'BBB, VIP'AAA
                    // and VIP'BBB.
                    semboller.Add($"{market}'{sembol}");
                }
            }

            // DerleKosullar runs on both panels before their Kosullar values are serialized into
            // the bot below.
            panelAlis.DerleKosullar();
            panelSatis.DerleKosullar();

            // Since the control's minimum is 0, only a zero budget fails here.
            if (numButce.Value <= 0)
            {
                MessageBox.Show("Lütfen geçerli bir bütçe girin.", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // 🔹 TradeBot nesnesi
            var bot = new TradeBot
            {
                Ad = txtAd.Text.Trim(),
                Market = string.Join(",", secilenMarketler),
                Periyot = string.Join(",", secilenPeriyot),
                HesapAdi = cmbHesap.Text,
                HesapNo = cmbHesapNo.Text,
                GercekMod = rbGercek.Checked,
                LotMiktar = (int)numLot.Value,
                EmirTipi = cmbEmirTipi.Text,
                AlisKosulJson = JsonConvert.SerializeObject(panelAlis.Kosullar),
                SatisKosulJson = JsonConvert.SerializeObject(panelSatis.Kosullar),
                Semboller = semboller,
                BaslangicSermaye = numButce.Value,
                MevcutSermaye = numButce.Value,
                Zaman = System.DateTime.Now
            };

            // 🔹 Yeni botu kaydet
            BotManager.KaydetYeni(bot);
            // Sonuc is set only after KaydetYeni returns. An exception there leaves Sonuc null and
            // the dialog open.
            Sonuc = bot;

            // 🔹 Dialog'u kapat
            DialogResult = DialogResult.OK;
        }



        // 📥 Kayıtlı bot kopyalamak için constructor
        public RobotFilterForm(TradeBot bot) : this()
        {
            // A null bot leaves the blank form built by this(), still titled "Yeni Bot".
            if (bot == null) return;

            // 🧼 Form alanlarını doldur
            txtAd.Text = bot.Ad;
            // Values outside the lot control's range of 1 to 100000 make this assignment throw.
            numLot.Value = bot.LotMiktar;
            cmbEmirTipi.Text = bot.EmirTipi;
            rbGercek.Checked = bot.GercekMod;
            rbSim.Checked = !bot.GercekMod;
            // On a DropDownList combo, setting Text selects the item with that text. When the
            // account is found, the change event refills cmbHesapNo and selects its first number.
            cmbHesap.Text = bot.HesapAdi;
            // The saved account number is then selected among the refilled numbers; one that is
            // no longer listed leaves the first number selected.
            if (!string.IsNullOrWhiteSpace(bot.HesapNo))
            {
                int noIdx = cmbHesapNo.FindStringExact(bot.HesapNo);
                if (noIdx >= 0) cmbHesapNo.SelectedIndex = noIdx;
            }
            // A zero or negative stored budget keeps the default 10000.
            if (bot.BaslangicSermaye > 0)
                numButce.Value = bot.BaslangicSermaye;

            // 🧠 Market & periyot işaretlerini al
            var marketler = bot.Market?.Split(',').ToList() ?? new List<string>();
            // Split does not trim, so stored entries must match item texts exactly. For example,
            // "IMKBH,VIP" checks both markets, while "IMKBH, VIP" checks only IMKBH.
            var periyotlar = bot.Periyot?.Split(',').ToList() ?? new List<string>();

            foreach (var market in marketler)
            {
                var index = clbMarketler.Items.IndexOf(market);
                // Each SetItemChecked here raises ItemCheck, which starts its own delayed symbol
                // load.
                if (index >= 0) clbMarketler.SetItemChecked(index, true);
            }

            foreach (var periyot in periyotlar)
            {
                var index = clbPeriyot.Items.IndexOf(periyot);
                if (index >= 0) clbPeriyot.SetItemChecked(index, true);
            }

            // 🧪 Alış/satış panellerini hazırla
            panelAlis.EnsureInitialized();
            // Both panels are initialized before the form is shown, ahead of the conditions
            // applied later by UygulaKosullar.
            panelSatis.EnsureInitialized();

            // Shown runs when the form is first displayed. Symbol loading and condition restoring
            // wait until then.
            this.Shown += async (s, e) =>
            {
                // 🟡 Sembolleri yükle
                seciliMarketler = marketler;

                // 🟡 Kayıtlı sembolleri işaretle
                if (bot.Semboller != null)
                {
                    // This strips the market prefix from saved entries so they match the plain
                    // symbols in the list. Entries without an apostrophe are kept as they are.
                    // Distinct collapses the same symbol saved under several markets.
                    // The latest symbol load checks them once the list is filled.
                    seciliSemboller = bot.Semboller
                        .Select(x => x.Contains("'") ? x.Split('\'')[1] : x)
                        .Distinct()
                        .ToList();
                }
                // This load takes the newest number unless a market ItemCheck load starts later.
                // Whichever load writes the list checks the pending symbols.
                await LoadSemboller();

                // 🟡 UI'nin tamamen yüklenmesi için bekle
                await Task.Delay(200);

                // 🟡 Alış ve Satış kriterlerini uygula
                UygulaKosullar(panelAlis, bot.AlisKosulJson);
                // UygulaKosullar is async void and returns at its first await, so the sell panel
                // starts filling while the buy panel is still polling. Both run on the UI thread.
                UygulaKosullar(panelSatis, bot.SatisKosulJson);
            };
        }

        /// <summary>
        /// The JSON must be an object mapping condition names to objects with Item1 and Item2
        /// fields, which is how Json.NET writes a (string, string) value tuple. Any exception while
        /// parsing or filling stops the work, and fields filled up to then stay as they are.
        /// </summary>
        private async void UygulaKosullar(FiltreKosulPanel panel, string json)
        {
            // ✅ Panelin başlatıldığından emin ol
            panel.EnsureInitialized();

            // Null, empty or blank JSON leaves the panel as EnsureInitialized left it.
            if (!string.IsNullOrWhiteSpace(json) && !string.IsNullOrWhiteSpace(json))
            {
                try
                {
                    var kosullar = JsonConvert.DeserializeObject<Dictionary<string, (string, string)>>(json);
                    if (kosullar == null) return; // ❌ Boşsa işleme alma

                    // If the panel has no SplitContainer among its direct children, nothing is
                    // restored.
                    var splitAlt = panel.Controls.OfType<SplitContainer>().FirstOrDefault();
                    if (splitAlt == null) return; // ❌ SplitContainer hazır değilse çık

                    var kutu = panel.PanelKosullar; // ✅ Doğru panel

                    // ✅ Kriter ekleme (Invoke güvenliği)
                    foreach (var kriter in kosullar.Keys)
                    {
                        // AddKosul is looked up as a non-public instance method of the panel. If
                        // it is not found, the ?. skips the call and adds nothing. Invoke is used
                        // only when the call comes from a thread other than the one owning kutu.
                        if (kutu.InvokeRequired)
                            kutu.Invoke(new Action(() => panel.GetType().GetMethod("AddKosul", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.Invoke(panel, new[] { kriter })));
                        else
                            panel.GetType().GetMethod("AddKosul", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.Invoke(panel, new[] { kriter });
                    }

                    // ✅ GroupBox'ların UI'de gerçekten eklendiğinden emin ol
                    int maxDeneme = 15; // 🔹 1.5 saniye bekleyelim (yeterli süre)

                    // Polls up to 15 times, 100 ms apart, so about 1.5 s at most. DoEvents pumps
                    // pending messages so queued layout and control creation can run. The loop
                    // ends early once there are as many group boxes as conditions.
                    for (int i = 0; i < maxDeneme; i++)
                    {
                        await Task.Delay(100);
                        Application.DoEvents(); // ✅ UI'nin yenilenmesini zorla

                        if (kutu.Controls.OfType<GroupBox>().Count() >= kosullar.Count)
                            break; // ✅ Tüm kriterler eklendiyse çık
                    }
                    var groupSayisi = kutu.Controls.OfType<GroupBox>().Count();

                    // ✅ Kriter değerlerini doldur
                    foreach (var item in kosullar)
                    {
                        // A condition is matched to the GroupBox whose Tag text equals its name,
                        // ignoring case. A condition without such a box is skipped.
                        var kriter = item.Key.Trim();
                        var enStr = item.Value.Item1?.Trim() ?? "";
                        var boolStr = item.Value.Item2?.Trim() ?? "";

                        var grup = kutu.Controls.OfType<GroupBox>()
                            .FirstOrDefault(g => string.Equals(g.Tag?.ToString(), kriter, StringComparison.OrdinalIgnoreCase));

                        if (grup != null)
                        {
                            // 1️⃣ Eğer bu bir checkbox listesi ise (virgülle ayrılmış değerler varsa)
                            var clb = grup.Controls.OfType<CheckedListBox>().FirstOrDefault();
                            // A box holding a CheckedListBox takes a non-empty Item1 as a
                            // comma-separated list. For example, "abc, Def ,," becomes ABC and
                            // DEF, and empty pieces are dropped.
                            if (clb != null && !string.IsNullOrEmpty(enStr))
                            {
                                // Virgülle ayrılmış değerleri ayır
                                var values = enStr.Split(',')
                                    .Select(x => x.Trim().ToUpperInvariant())
                                    .Where(x => !string.IsNullOrEmpty(x))
                                    .ToList();

                                foreach (var value in values)
                                {
                                    bool found = false;
                                    for (int i = 0; i < clb.Items.Count; i++)
                                    {
                                        // Matching ignores case and surrounding spaces in item
                                        // texts, and only the first matching item is checked.
                                        if (string.Equals(clb.Items[i].ToString().Trim(), value, StringComparison.OrdinalIgnoreCase))
                                        {
                                            clb.SetItemChecked(i, true);
                                            found = true;
                                            break;
                                        }
                                    }

                                    // Eğer öğe listede yoksa, ekleyip işaretle
                                    if (!found)
                                    {
                                        // A value with no matching item is inserted at the top and
                                        // checked. Later values are searched from the start again,
                                        // so the new item is found if it repeats.
                                        clb.Items.Insert(0, value);
                                        clb.SetItemChecked(0, true);
                                    }
                                }
                            }
                            // 2️⃣ Değilse normal metin/sayı alanlarına yaz
                            else if (!enStr.Contains(","))
                            {
                                // Plain inputs get Item1 and Item2 text only when the condition
                                // name is a KosulInputlari key. Empty values keep the existing
                                // text. An Item1 containing a comma and no list box writes
                                // nothing.
                                if (panel.KosulInputlari.TryGetValue(kriter, out var inputs))
                                {
                                    if (!string.IsNullOrEmpty(enStr))
                                        inputs.Item1.Text = enStr;
                                    if (!string.IsNullOrEmpty(boolStr))
                                        inputs.Item2.Text = boolStr;
                                }
                            }
                        }
                    }
                    // 🔧 Marketleri işaretle
                    var marketBox = panel.Controls.OfType<SplitContainer>().FirstOrDefault()
                        ?.Panel1.Controls.OfType<CheckedListBox>().FirstOrDefault();
                    // Items of the first CheckedListBox in the SplitContainer's left pane are
                    // checked when their text equals a condition name, ignoring case. Each name
                    // checks at most one item.
                    if (marketBox != null)
                    {
                        foreach (var market in kosullar.Keys)
                        {
                            for (int i = 0; i < marketBox.Items.Count; i++)
                            {
                                if (string.Equals(marketBox.Items[i].ToString(), market, StringComparison.OrdinalIgnoreCase))
                                {
                                    marketBox.SetItemChecked(i, true);
                                    break;
                                }
                            }
                        }
                    }

                    kosullar = null;
                    kutu = null;
                }
                catch (Exception)
                {
                }
            }
        }

    }
}
