using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.ComponentModel;
using ideal.Services;

namespace ideal.Robot
{
    public class RobotControl : UserControl
    {
        public static RobotControl UI;
        private DataGridView gridBots;
        private RichTextBox txtLog;
        private Button btnYeniBot, btnBaslat, btnDurdur, btnLogTemizle, btnDuzenle, btnSifirla,btnSil;
        private CancellationTokenSource _cts;
        private Button btnHelpTour;
        private ideal.CoachMark.CoachTour _tour;
        
        public RobotControl()
        {
            UI = this;
            BuildUi();
            LoadBotsToGrid();
            Load += RobotControl_Load;

            RobotLogServisi.YeniLogEklendi -= LogEkle;
            RobotLogServisi.YeniLogEklendi += LogEkle;
        }

        private readonly List<TradeBot> _aktifBotlar = new();
        private readonly Dictionary<string, Task> _botTasks = new();
        private readonly Dictionary<string, CancellationTokenSource> _botTokens = new();

        private void SafeInvoke(Action action)
        {
            if (this.InvokeRequired)
                this.BeginInvoke(action);
            else
                action();
        }

        // 🔹 Sadece yeni loglar geldikçe grid güncellensin (çift log engeli)
        private void RobotControl_Load(object sender, EventArgs e)
        {
           
            RobotLogServisi.YeniLogEklendi -= LogEkle;
            RobotLogServisi.YeniLogEklendi += LogEkle;

            RobotLogServisi.Yukle();

            // 🔹 Log penceresine sadece en son 50 kaydı getir
            var tumLoglar = RobotLogServisi.TumLoglar();
            foreach (var log in tumLoglar.Skip(Math.Max(0, tumLoglar.Count - 50)))
                LogEkle(log);

            // 🔹 Grid verilerini yükle ve durumları sabitle
            var botlar = BotManager.Yukle();
            foreach (var bot in botlar)
            {
                bot.Aktif = false; // Her zaman inaktif olarak başlat
                int pozSayisi = bot.AktifPozisyonlar?.Count ?? 0;
                bot.Durum = (pozSayisi > 0) ? "Beklemede" : "Hazır";
            }

            LoadBotsToGrid();

            foreach (var bot in botlar)
            {
                SetBotStatus(bot.Ad, bot.Durum);
            }
        }
        private void RobotControl_Loadeski(object sender, EventArgs e)
        {
            RobotLogServisi.YeniLogEklendi -= LogEkle;
            RobotLogServisi.YeniLogEklendi += LogEkle;

            RobotLogServisi.Yukle();

            var tumLoglar = RobotLogServisi.TumLoglar();
            foreach (var log in tumLoglar.Skip(Math.Max(0, tumLoglar.Count - 50)))
                LogEkle(log);

            var botlar = BotManager.Yukle();
            foreach (var bot in botlar)
            {
                // 1) Sembolleri normalize + tekrarları temizle
                if (bot.Semboller != null)
                {
                    bot.Semboller = bot.Semboller
                        .Where(s => !string.IsNullOrWhiteSpace(s))
                        .Select(s => s.Contains("'") ? s : SymbolUtil.AttachMarket(bot.Market?.Split(',')?.FirstOrDefault() ?? "IMKBH", s))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }

                // 2) Aktif pozisyonları normalize + tekrarları temizle
                if (bot.AktifPozisyonlar != null)
                {
                    bot.AktifPozisyonlar = new HashSet<string>(
                        bot.AktifPozisyonlar
                           .Where(s => !string.IsNullOrWhiteSpace(s))
                         .Select(s => s.Contains("'") ? s : SymbolUtil.AttachMarket(bot.Market?.Split(',')?.FirstOrDefault() ?? "IMKBH", s)), StringComparer.OrdinalIgnoreCase);
                }
                else
                {
                    bot.AktifPozisyonlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                }

                // 3) Tüm botları uygulamaya açıldığında kapalı olarak başlat
                bot.Aktif = false;
                bot.Durum = StatusFor(bot);

                // 4) Anında kalıcılaştır
                BotManager.KaydetYeni(bot);
            }

            // 5) Toplu kaydet & UI'ya yansıt
            BotManager.KaydetTum(botlar);
           
            foreach (var bot in botlar)
                SetBotStatus(bot.Ad, bot.Durum);
        }


        private void BuildUi()
        {
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(36, 39, 46);

            var table = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 65));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 35));
            Controls.Add(table);

            gridBots = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                ReadOnly = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.FromArgb(45, 48, 55),
                ForeColor = Color.White,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
            };
            table.Controls.Add(gridBots, 0, 0);
            gridBots.EnableHeadersVisualStyles = false;
            gridBots.GridColor = Color.FromArgb(60, 63, 70);
            gridBots.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(45, 48, 55);
            gridBots.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            gridBots.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            gridBots.DefaultCellStyle.BackColor = Color.FromArgb(30, 33, 40);
            gridBots.DefaultCellStyle.ForeColor = Color.WhiteSmoke;
            gridBots.DefaultCellStyle.SelectionBackColor = Color.FromArgb(70, 130, 180);
            gridBots.DefaultCellStyle.SelectionForeColor = Color.White;
            gridBots.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(40, 43, 50);
            gridBots.RowHeadersVisible = false;
            gridBots.BorderStyle = BorderStyle.None;
            gridBots.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;

            // 🔹 Yalnızca bir checkbox sütunu tanımla
            var colCheck = new DataGridViewCheckBoxColumn
            {
                Name = "Sec",
                HeaderText = "",
                Width = 35,
                FillWeight = 5f,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None
            };

          

            // 🔹 Detay butonu sütunu
            var colDetay = new DataGridViewButtonColumn
            {
                Text = "Detay",
                UseColumnTextForButtonValue = true,
                Name = "Detay",
                Width = 60
            };

            // 🔹 Sütunları gridView’e sırayla ekle
            gridBots.Columns.Add(colCheck);        // ✅ Tek checkbox
            
            gridBots.Columns.Add("Ad", "Bot Adı");
            gridBots.Columns.Add("Periyot", "Periyot");
            gridBots.Columns.Add("Hesap", "Hesap");
            gridBots.Columns.Add("ButceDurumu", "Bütçe/Kalan");
            gridBots.Columns.Add("Mod", "Mod");
            gridBots.Columns.Add("PozisyonSayisi", "Pozisyon");
            gridBots.Columns.Add("Durum", "Durum");
            gridBots.Columns.Add("KarZarar", "GKZ%");
            gridBots.Columns.Add(colDetay);

            var bottomTable = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2
            };
            bottomTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 50)); // butonlar
            bottomTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // log alanı
            table.Controls.Add(bottomTable, 0, 1);

            // --- Butonlar ---
            var panelButtons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 8, Padding = new Padding(5), BackColor = Color.FromArgb(28, 31, 38) };
            for (int i = 0; i < 8; i++)
                panelButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.6f));

            btnYeniBot = CreateButton("Yeni", "\uE710", Color.FromArgb(0, 150, 136));
            btnDuzenle = CreateButton("Düzenle", "\uE70F", Color.FromArgb(33, 150, 243)); // ✅
            btnSil = CreateButton("Sil", "\uE74D", Color.FromArgb(233, 30, 99)); // 🗑️ Bot Sil
            btnBaslat = CreateButton("Başlat", "\uE768", Color.FromArgb(76, 175, 80));
            btnDurdur = CreateButton("Durdur", "\uE71A", Color.FromArgb(220, 38, 38));
            btnLogTemizle = CreateButton("Log Temizle", "\uE74E", Color.FromArgb(60, 63, 70));
            btnSifirla = CreateButton("Sıfırla", "\uE72C", Color.FromArgb(255, 165, 0));

            panelButtons.Controls.Add(btnYeniBot, 0, 0);
            panelButtons.Controls.Add(btnDuzenle, 1, 0);
            panelButtons.Controls.Add(btnSil, 2, 0);   // ✅ n pozisyonda
            panelButtons.Controls.Add(btnBaslat, 3, 0);
            panelButtons.Controls.Add(btnDurdur, 4, 0);
            panelButtons.Controls.Add(btnLogTemizle, 5, 0);
            panelButtons.Controls.Add(btnSifirla, 6, 0);
            // --- Yardım (Eğitici Tur) button ---
            btnHelpTour = CreateButton("Tur", "\uE897", Color.FromArgb(0, 188, 212));
            btnHelpTour.Text = "\uE897 Kullanım Turu";
            panelButtons.Controls.Add(btnHelpTour, 7, 0);
            bottomTable.Controls.Add(panelButtons, 0, 0);
            btnHelpTour.Click += (s, e) => StartRobotControlTour();




            // --- Log penceresi ---
            var panelLog = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(24, 26, 30),
                Padding = new Padding(0),
                Margin = new Padding(0),
            };
            txtLog = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BackColor = Color.FromArgb(24, 26, 30),
                ForeColor = Color.LightGray,
            };
            txtLog.HandleCreated += (s, e) =>
            {
                txtLog.BackColor = Color.FromArgb(24, 26, 30);
                txtLog.ForeColor = Color.LightGray;
            };
            panelLog.Controls.Add(txtLog);
            bottomTable.Controls.Add(panelLog, 0, 1);


            // --- Buton olayları ---
            btnYeniBot.Click += (s, e) => YeniBotEkle();
            btnDuzenle.Click += (s, e) => BotDuzenle();
            btnSil.Click += (s, e) => BotSil();   // 🔴 ARTIK GERÇEK SİLME FONKSİYONUNU ÇAĞIRIYOR
            
            btnBaslat.Click += async (s, e) => await BaslatAsync();
            btnDurdur.Click += (s, e) => StopSelectedBot();
            btnLogTemizle.Click += (s, e) => txtLog.Clear();
            btnSifirla.Click += (s, e) => SifirlaSeciliBot();
            gridBots.CellContentClick += GridBots_CellContentClick;

            LoadBotsToGrid();

            RobotLogServisi.YeniLogEklendi += LogEkle;

           
        }

        private void StartRobotControlTour()
        {
            var form = FindForm();
            if (form == null) return;

            if (_tour == null)
            {
                var steps = new List<ideal.CoachMark.CoachTourStep>
                {
                    new ideal.CoachMark.CoachTourStep
                    {
                        Target = gridBots,
                        Title = "Bot Listesi",
                        Body = "Botları burada görürsün. Satır seçip butonlarla yönetebilirsin. 'Detay' ile işlem geçmişi/özet ekranı açılır."
                    },
                    new ideal.CoachMark.CoachTourStep
                    {
                        Target = btnYeniBot,
                        Title = "Yeni Bot",
                        Body = "Yeni bir bot oluşturur. Kriterleri RobotKriterForm üzerinden girersin."
                    },
                    new ideal.CoachMark.CoachTourStep
                    {
                        Target = btnDuzenle,
                        Title = "Düzenle",
                        Body = "Seçili botun kriterlerini günceller. Bot çalışıyorsa düzenleme engellenir."
                    },
                    new ideal.CoachMark.CoachTourStep
                    {
                        Target = btnSil,
                        Title = "Sil",
                        Body = "Seçili botu listeden siler (onay ister)."
                    },
                    new ideal.CoachMark.CoachTourStep
                    {
                        Target = btnBaslat,
                        Title = "Başlat",
                        Body = "Seçili botu çalıştırır. Gerçek modda yetki kontrolü + portföy kontrolü yapılır."
                    },
                    new ideal.CoachMark.CoachTourStep
                    {
                        Target = btnDurdur,
                        Title = "Durdur",
                        Body = "Seçili botu durdurur. Açık pozisyon varsa durum 'Beklemede' kalabilir."
                    },
                    new ideal.CoachMark.CoachTourStep
                    {
                        Target = btnSifirla,
                        Title = "Sıfırla",
                        Body = "Seçili botun geçmiş işlemlerini/pozisyonlarını/lot verilerini temizler ve sermayeyi başa alır. Bot çalışıyorken izin vermez."
                    },
                    new ideal.CoachMark.CoachTourStep
                    {
                        Target = btnLogTemizle,
                        Title = "Log Temizle",
                        Body = "Alttaki log alanını temizler."
                    },
                    new ideal.CoachMark.CoachTourStep
                    {
                        Target = txtLog,
                        Title = "Log Alanı",
                        Body = "Botlardan gelen emir/durum mesajları burada akar. Yeni log geldikçe gridde pozisyon, bütçe ve GKZ% de güncellenir."
                    },
                };

                // Null filter
                steps = steps.Where(x => x.Target != null || x.DynamicTarget != null).ToList();

                _tour = new ideal.CoachMark.CoachTour(form, steps);
            }

            form.BeginInvoke((Action)(() => _tour.Start()));
        }

        private async Task BaslatAsync()
        {
            if (gridBots.SelectedRows.Count == 0) { MessageBox.Show("Lütfen bir bot seçin."); return; }
            var ad = gridBots.SelectedRows[0].Cells["Ad"].Value?.ToString();
            if (string.IsNullOrEmpty(ad)) return;
            var bots = BotManager.Yukle();
            var bot = bots.FirstOrDefault(x => x.Ad == ad);
            if (bot == null) return;
            if (bot.BaslangicSermaye <= 0) { MessageBox.Show("Bütçe yok."); return; }
            if (_botTasks.ContainsKey(bot.Ad)) { MessageBox.Show("Zaten çalışıyor."); return; }

            if (bot.GercekMod)
            {
                // 🔐 Gerçek mod: await ile gerçek sonucu bekleyip karar ver
                var (allowed, reason) = await CheckRealTradePermissionAsync();
                if (!allowed)
                {
                    MessageBox.Show(
                        "Gerçek mod yetkiniz yoktur.\nDestek WhatsApp'dan iletişim kurunuz.",
                        "Yetki Hatası",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    RobotLogServisi.Ekle(new BotLogKaydi
                    {
                        Zaman = DateTime.Now,
                        BotAdi = bot.Ad,
                        Durum = "⛔ Gerçek mod engellendi: " + reason
                    });

                    return; // botu başlatma
                }
            }

            if (_botTasks.ContainsKey(bot.Ad)) { MessageBox.Show("Zaten çalışıyor."); return; }
            if (bot.GercekMod && !cxPortfolio.CheckLogin(bot.HesapAdi)) { MessageBox.Show("Portföy açık değil."); return; }

            RobotLogServisi.YeniLogEklendi -= LogEkle;
            RobotLogServisi.YeniLogEklendi += LogEkle;

          

            bot.ManuelDurduruldu = false; // 🔓 Manuel dur işaretini sıfırla
            PersistAndSetStatus(bot, "Çalışıyor", true);
            var cts = new CancellationTokenSource();
            _botTokens[bot.Ad] = cts;
            _aktifBotlar.Add(bot);
            _botTasks[bot.Ad] = Task.Run(() => RobotWorker.Calistir(bot, cts.Token));

            RobotLogServisi.Ekle(new BotLogKaydi
            {
                Zaman = DateTime.Now,
                BotAdi = bot.Ad,
                Durum = "Bot başlatıldı."
            });
        }

        private void LoadBotsToGrid()
        {
            gridBots.Rows.Clear();
            var bots = BotManager.Yukle();

            foreach (var b in bots)
            {
                int pozSayisi = b.AktifPozisyonlar?.Count ?? 0;

                var karZarar =
                    b.Islemler?
                        .Where(x => x.Yon == "SAT")
                        .Sum(x => x.NetKarZarar) ?? 0m;

                decimal yuzde = b.BaslangicSermaye > 0
                    ? karZarar / b.BaslangicSermaye * 100m
                    : 0m;

                string durum = b.Durum; // "Çalışıyor", "Beklemede", "Hazır", "Durduruldu", "Bağlantı bekleniyor"

                // "1000 / 998"
                var butceDurumu = $"{b.BaslangicSermaye:N0} / {b.MevcutSermaye:N0}";

                gridBots.Rows.Add(
                    false,                         // checkbox kolonunda işaretli değil
                    b.Ad,
                    b.Periyot,
                    b.HesapAdi,
                    butceDurumu,                   // "Bütçe/Kalan"
                    (b.GercekMod ? "Gerçek" : "Simülasyon"),
                    pozSayisi.ToString(),
                    durum,
                    $"{yuzde:N2}"
                );
            }
        }

        private void YeniBotEkle()
        {
            using var frm = new RobotKriterForm();
            if (frm.ShowDialog() == DialogResult.OK && frm.Sonuc != null)
            {
                BotManager.Flush();
                LoadBotsToGrid();
            }
        }

        private void Baslat()
        {
            if (gridBots.SelectedRows.Count == 0)
            {
                MessageBox.Show("Lütfen bir bot seçin.");
                return;
            }

            var ad = gridBots.SelectedRows[0].Cells["Ad"].Value?.ToString();
            if (string.IsNullOrEmpty(ad)) return;
            var bot = BotManager.Yukle().FirstOrDefault(x => x.Ad == ad);
            if (bot == null) return;
            if (bot.BaslangicSermaye <= 0) { MessageBox.Show("Bütçe yok."); return; }
            if (_botTasks.ContainsKey(bot.Ad)) { MessageBox.Show("Zaten çalışıyor."); return; }
            if (bot.GercekMod && !cxPortfolio.CheckLogin (bot.HesapAdi) ) { MessageBox.Show("Portföy açık değil."); return; }
            RobotLogServisi.YeniLogEklendi -= LogEkle;
            RobotLogServisi.YeniLogEklendi += LogEkle;

            
            

            bot.ManuelDurduruldu = false; // 🔓 Manuel dur işaretini sıfırla
            PersistAndSetStatus(bot, "Çalışıyor", true);
            var cts = new CancellationTokenSource();
            _botTokens[bot.Ad] = cts;
            _aktifBotlar.Add(bot);
            _botTasks[bot.Ad] = Task.Run(() => RobotWorker.Calistir(bot, cts.Token));


            RobotLogServisi.Ekle(new BotLogKaydi
            {
                Zaman = DateTime.Now,
                BotAdi = bot.Ad,
                Durum = "Bot başlatıldı."
            });
        }

        private void StopSelectedBot()
        {
            if (gridBots.SelectedRows.Count == 0) return;
            var ad = gridBots.SelectedRows[0].Cells["Ad"].Value?.ToString();
            if (string.IsNullOrEmpty(ad)) return;

            if (_botTokens.TryGetValue(ad, out var cts))
            {
                cts.Cancel();
                _botTokens.Remove(ad);
                _botTasks.Remove(ad);
            }

            _aktifBotlar.RemoveAll(x => x.Ad == ad);

            // Kalıcı/ram kaynaklarından botu al
            var diskBot = BotManager.Yukle().FirstOrDefault(x => x.Ad == ad);
            if (RobotWorker.CanliBotlar.TryGetValue(ad, out var liveBot))
                diskBot = liveBot;

            if (diskBot != null)
            {
                // Pozisyon varsa "Beklemede", yoksa "Hazır"
                string target = (diskBot.AktifPozisyonlar?.Count ?? 0) > 0 ? "Beklemede" : "Hazır";

                // Canlı listeden çıkar
                RobotWorker.CanliBotlar.Remove(ad);

                // Aktif=false + Durum=target + kaydet + gridi güncelle
                PersistAndSetStatus(diskBot, target, false);
            }

            // 🔹 Durduruldu log ekle
            RobotLogServisi.Ekle(new BotLogKaydi
            {
                Zaman = DateTime.Now,
                BotAdi = ad,
                Durum = "Bot durduruldu."
            });
        }

        public void StopAllBots()
        {
            foreach (var kvp in _botTokens) kvp.Value.Cancel();
            _botTasks.Clear(); _botTokens.Clear();

            var tum = BotManager.Yukle();
            foreach (var bot in tum)
            {
                string target = StatusFor(bot);
                PersistAndSetStatus(bot, target, false);
            }
            foreach (var bot in tum)
            {
               
                        bot.Durum = bot.AktifPozisyonlar.Count > 0 ? "Beklemede" : "Hazır";
                        BotManager.KaydetYeni(bot);
                    
             
            }
            // Bekleyen Emirler listesini temizle
            lock (typeof(RobotWorker))
            {
                var mi = typeof(RobotWorker).GetField("_bekleyenEmirler",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                var liste = mi?.GetValue(null) as System.Collections.IList;
                liste?.Clear();
            }

            // Disk yazmalarını garantile
            BotManager.Flush();
            
             

            LogEkle(new BotLogKaydi { Zaman = DateTime.Now, BotAdi = "-", Durum = "Tüm botlar durduruldu." });
        }

        private async Task<(bool allowed, string? errorMsg)> CheckRealTradePermissionAsync()
        {
            string? userName = null;
            try
            {
                cxMessenger.Deserialize();
                userName = cxMessenger.MySetting?.MyUserName?.Trim();
            }
            catch { /* yut */ }

            bool link = false, welrovio = false;
            try
            {
                var sistem = SistemCache.GetOrCreate();
                link = sistem != null && sistem.BaglantiVar;
                welrovio = sistem != null && sistem.WELROVIO;
            }
            catch { /* yut */ }

            if (!link) return (false, "Bağlantı yok.");
            if (string.IsNullOrWhiteSpace(userName)) return (false, "Kullanıcı bulunamadı.");

            var (online, expiresAtMasterLocal, bTek, reasonMaster) =
                await DemoLisans.CheckCachedAsync(userName, link);

            if (!bTek) return (false, "Bot Gerçek emir yetkisi yok ");

            bool hasValidLicense = online && expiresAtMasterLocal.HasValue;
            bool allowed = welrovio || hasValidLicense;

            if (!allowed) return (false, reasonMaster ?? "Gerçek mod yetkiniz yok.");
            return (true, null);
        }



        // İstersen kalsın diye: ad ile satır statüsünü güncelle
        private void GuncelleDurum(string ad, string durum)
        {
            foreach (DataGridViewRow row in gridBots.Rows)
            {
                var rowName = row.Cells["Ad"].Value?.ToString();
                if (string.Equals(rowName, ad, StringComparison.OrdinalIgnoreCase))
                {
                    row.Cells["Durum"].Value = durum;
                    break;
                }
            }
        }


        private void LogEkle(BotLogKaydi kayit)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => LogEkle(kayit)));
                return;
            }

            string extra = string.IsNullOrEmpty(kayit.Sembol) ? "" : " | " + kayit.Sembol;
            string yon = string.IsNullOrEmpty(kayit.Yon) ? "" : " | " + kayit.Yon;
            string satir = $"[{kayit.Zaman:HH:mm:ss}] {kayit.BotAdi}{extra}{yon} → {kayit.Durum}\n";

            txtLog.AppendText(satir);
            txtLog.ScrollToCaret();

            if (!string.IsNullOrEmpty(kayit.BotAdi))
            {
                var bot = RobotWorker.CanliBotlar.TryGetValue(kayit.BotAdi, out var canli)
                    ? canli
                    : BotManager.Yukle().FirstOrDefault(x => x.Ad == kayit.BotAdi);

                if (bot != null)
                {
                    int pozSayisi = bot.AktifPozisyonlar?.Count ?? 0;
                    var karZarar = bot.Islemler?.Where(x => x.Yon == "SAT").Sum(x => x.NetKarZarar) ?? 0m;
                    var yuzde = bot.BaslangicSermaye > 0
                        ? karZarar / bot.BaslangicSermaye * 100
                        : 0m;

                    foreach (DataGridViewRow row in gridBots.Rows)
                    {
                        if (row.Cells["Ad"].Value?.ToString() == bot.Ad)
                        {
                            row.Cells["PozisyonSayisi"].Value = pozSayisi.ToString();
                            row.Cells["ButceDurumu"].Value =
                                $"{bot.BaslangicSermaye:N0} / {bot.MevcutSermaye:N0}";
                            row.Cells["KarZarar"].Value = $"{yuzde:N2}";
                            row.Cells["Durum"].Value = bot.Durum;
                            break;
                        }
                    }
                }
            }
        }


        private Button CreateButton(string text, string icon, Color color)
        {
            return new Button
            {
                Text = $"{icon}  {text}",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                BackColor = color,
                ForeColor = Color.White,
                Font = new Font("Segoe MDL2 Assets", 12, FontStyle.Regular),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, -10, 10, 4),
                Margin = new Padding(4),
                FlatAppearance = { BorderSize = 0 }
            };
        }

        private void BotDuzenle()
        {
            if (gridBots.SelectedRows.Count == 0)
            {
                MessageBox.Show("Lütfen düzenlemek için bir bot seçin.", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var ad = gridBots.SelectedRows[0].Cells["Ad"].Value?.ToString();
            if (string.IsNullOrEmpty(ad)) return;

            var bot = BotManager.Yukle().FirstOrDefault(x => x.Ad == ad);
            if (bot == null)
            {
                MessageBox.Show("Seçilen bot bulunamadı.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // 🔒 Aktif mi? (örn. Çalışıyor)
            if (_botTasks.ContainsKey(bot.Ad))
            {
                MessageBox.Show(
                    $"“{bot.Ad}” şu anda çalışıyor.\n\nDüzenleme yapmak için önce botu durdurun.",
                    "Bot Aktif",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
                return; // 🔴 çalışıyorsa burada kes
            }

            // Grid’de seçili satır indexi
            var selectedIndex = gridBots.SelectedRows[0].Index;

            using var frm = new ideal.Robot.RobotKriterForm();
            frm.DuzenleModuYukle(bot);

            if (frm.ShowDialog() == DialogResult.OK && frm.Sonuc != null)
            {
                var guncel = frm.Sonuc;

                // Canlı nesneyi önceden ara (varsa runtime state'i aktaracağız)
                var inMemory = RobotWorker.CanliBotlar.ContainsKey(bot.Ad)
                    ? RobotWorker.CanliBotlar[bot.Ad]
                    : bot;

                // 🔁 Runtime state'i GUNCELLENMİŞ nesneye aktar
                guncel.Islemler = inMemory.Islemler;
                guncel.AktifPozisyonlar = inMemory.AktifPozisyonlar;
                guncel.BaslangicSermaye = inMemory.BaslangicSermaye;
                guncel.MevcutSermaye = inMemory.MevcutSermaye;
                guncel.Durum = inMemory.Durum;

                // Kaydı güncelle; the form's own save left a fresh copy in the file, so the queue is
                // written before the grid reads it back.
                BotManager.Guncelle(ad, guncel);
                BotManager.Flush();

                // Grid’i yenile ve seçiliyi koru
                LoadBotsToGrid();
                if (selectedIndex < gridBots.Rows.Count)
                    gridBots.Rows[selectedIndex].Selected = true;

                RobotLogServisi.Ekle(new BotLogKaydi
                {
                    BotAdi = guncel.Ad,
                    Zaman = DateTime.Now,
                    Durum = "🛠️ Bot kriterleri güncellendi."
                });
            }
        }

        // Sıfırla butonu
        private void SifirlaSeciliBot()
        {
            if (gridBots.SelectedRows.Count == 0)
            {
                MessageBox.Show("Lütfen sıfırlanacak botu seçin.", "Uyarı",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var ad = gridBots.SelectedRows[0].Cells["Ad"].Value?.ToString();
            var bots = BotManager.Yukle();
            var bot = bots.FirstOrDefault(x => x.Ad == ad);
            if (bot == null)
                return;

            // 🔒 Aktif bot kontrolü
            if (_botTasks.ContainsKey(bot.Ad))
            {
                MessageBox.Show("Bu bot şu anda çalışıyor.\nLütfen önce durdurun, sonra sıfırlayın.",
                    "Aktif Bot", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // 🔔 Onay sorusu
            var onay = MessageBox.Show(
                $"“{bot.Ad}” botunun tüm geçmişi, pozisyonları ve sermayesi sıfırlansın mı?",
                "Onay",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (onay != DialogResult.Yes)
                return;
            // 🧹 Bekleyen emirleri (statik kuyruk) temizle
            RobotWorker.TemizleBekleyenEmirler(bot.Ad);
            
            
            // 🔄 Tüm verileri sıfırla
            bot.AktifPozisyonlar.Clear();
            bot.Islemler.Clear();
            bot.KalanLotlar.Clear();
            bot.GeciciSatislar.Clear();
            bot.MevcutSermaye = bot.BaslangicSermaye;

            // 🟩 UI durumunu da düzelt
            PersistAndSetStatus(bot, "Hazır", false);

            // 💾 Kaydet
            var tumBotlar = BotManager.Yukle();
            var index = tumBotlar.FindIndex(b => b.Ad == bot.Ad);
            if (index >= 0)
                tumBotlar[index] = bot;
            else
                tumBotlar.Add(bot);

            BotManager.KaydetTum(tumBotlar);

            RobotLogServisi.Ekle(new BotLogKaydi
            {
                Zaman = DateTime.Now,
                BotAdi = bot.Ad,
                Durum = "🔄 Bot tamamen sıfırlandı (tüm pozisyon & lot verileri dahil)."
            });

            MessageBox.Show($"{bot.Ad} başarıyla sıfırlandı.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
            LoadBotsToGrid();
        }
        public void UpdateBotBasicCells(TradeBot bot)
        {
            foreach (DataGridViewRow row in gridBots.Rows)
            {
                if (string.Equals(row.Cells["Ad"].Value?.ToString(), bot.Ad, StringComparison.OrdinalIgnoreCase))
                {
                    // Pozisyon sayısı
                    var pozSayisi = bot.AktifPozisyonlar?.Count ?? 0;
                    row.Cells["PozisyonSayisi"].Value = pozSayisi.ToString();

                    // Bütçe/Kalan
                    row.Cells["ButceDurumu"].Value =
                        $"{bot.BaslangicSermaye:N0} / {bot.MevcutSermaye:N0}";

                    // KZ %
                    var karZarar = bot.Islemler?.Where(x => x.Yon == "SAT").Sum(x => x.NetKarZarar) ?? 0m;
                    var yuzde = bot.BaslangicSermaye > 0 ? karZarar / bot.BaslangicSermaye * 100 : 0;
                    row.Cells["KarZarar"].Value = $"{yuzde:N2}";

                    break;
                }
            }
        }
       
        
        private void GridBots_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;

            if (gridBots.Columns[e.ColumnIndex].Name == "Detay")
            {
                var ad = gridBots.Rows[e.RowIndex].Cells["Ad"].Value?.ToString();
                if (string.IsNullOrEmpty(ad)) return;

                var bot = BotManager.Yukle().FirstOrDefault(x => x.Ad == ad);
                if (bot != null)
                {
                    using var frm = new RobotDetayForm(bot);
                    frm.ShowDialog();
                }
            }
        }
        private void BotSil()
        {
            if (gridBots.SelectedRows.Count == 0) return;
            var ad = gridBots.SelectedRows[0].Cells["Ad"].Value?.ToString();
            if (ad != null && _botTasks.ContainsKey(ad))
            {
                MessageBox.Show("Bu bot şu anda çalışıyor.\nLütfen önce durdurun, sonra silin.",
                    "Aktif Bot", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (MessageBox.Show($"“{ad}” botu silinsin mi?", "Onay",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                BotManager.Sil(ad);
                LoadBotsToGrid();
            }
        }


        public void SetBotStatus(string botAdi, string durum)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => SetBotStatus(botAdi, durum)));
                return;
            }

            foreach (DataGridViewRow row in gridBots.Rows)
            {
                if (string.Equals(row.Cells["Ad"].Value?.ToString(), botAdi, StringComparison.OrdinalIgnoreCase))
                {
                    row.Cells["Durum"].Value = durum;

                    Color renk = durum switch
                    {
                        var d when d.Contains("Çalış") => Color.LimeGreen,
                        var d when d.Contains("Hazır") => Color.WhiteSmoke,
                        var d when d.Contains("Beklemede") => Color.MediumPurple,
                        var d when d.Contains("Bağlantı") => Color.Orange,
                        var d when d.Contains("Durdur") => Color.Gray,
                        _ => Color.White
                    };
                    row.Cells["Durum"].Style.ForeColor = renk;
                    break;
                }
            }
        }
        private void PersistAndSetStatus(TradeBot bot, string durum, bool aktif)
        {
            bot.Aktif = aktif;
            bot.Durum = durum;
            BotManager.KaydetYeni(bot);

            SafeInvoke(() =>
            {
                SetBotStatus(bot.Ad, bot.Durum);
                UpdateBotBasicCells(bot);
            });
        }
        public void ApplyStatus(TradeBot bot, string durum, bool aktif)
        {
            PersistAndSetStatus(bot, durum, aktif);
        }
        private static string StatusFor(TradeBot b)
        {
            if (b.Aktif) return "Çalışıyor";
            return (b.AktifPozisyonlar?.Count ?? 0) > 0 ? "Beklemede" : "Hazır";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                StopAllBots();  // Formu kapatırken botları durdur
                BotManager.Flush();
                // 🔴 Abonelikten çık
                RobotLogServisi.YeniLogEklendi -= LogEkle;               
            }
            base.Dispose(disposing);
        }
    }
}
