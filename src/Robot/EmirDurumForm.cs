/*
 * Shows a read-only window that lists orders, positions and statements held in
 * cxPortfolio.PortfoyDictionary, writing each result as timestamped lines into a console-style
 * text box. Account names come from cxPortfolio.Setting.AccountDictionary, loaded on a background
 * task when the form loads. Each button starts its work with Task.Run, and all output goes through
 * Log, which marshals to the UI thread. Only the single-account path sends order and position
 * requests before reading; the three all-account listings read whatever the dictionary already
 * holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;  
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Net.Http;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Reflection;
using System.Net.WebSockets;
using System.Threading;
using System.Drawing;



namespace ideal.Robot
{
    public class EmirDurumForm : Form
    {
        private ComboBox boxHesaplar;
        private Button btnBekleyen, btnGerceklesen;
        private RichTextBox txtLog;

        /// <summary>
        /// Builds the layout in code; the buttons only start background tasks, so a slow lookup
        /// does not freeze the window.
        /// </summary>
        public EmirDurumForm()
        {
            Text = "BIST Emir Durum Görüntüleme";
            Width = 750;
            Height = 600;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(28, 30, 38);

            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 50,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(10),
                BackColor = Color.FromArgb(40, 42, 50)
            };

            panel.Controls.Add(new Label { Text = "Hesap:", ForeColor = Color.White, AutoSize = true, Padding = new Padding(0, 8, 5, 0) });
            boxHesaplar = new ComboBox { Width = 250, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(50, 50, 60), ForeColor = Color.White };
            panel.Controls.Add(boxHesaplar);

            btnBekleyen = new Button { Text = "Bekleyen Emirler", Width = 150, Height = 30, BackColor = Color.FromArgb(70, 130, 180), ForeColor = Color.White };
            btnBekleyen.Click += BtnBekleyen_Click;
            panel.Controls.Add(btnBekleyen);

            btnGerceklesen = new Button { Text = "Gerçekleşen Pozisyonlar", Width = 180, Height = 30, BackColor = Color.FromArgb(76, 175, 80), ForeColor = Color.White };
            // Runs the all-accounts statement listing and ignores the account chosen in the combo
            // box.
            btnGerceklesen.Click += (s, e) => Task.Run(() => TumGerceklesenEmirleriYazdir());
            panel.Controls.Add(btnGerceklesen);
            var btnTüm = new Button { Text = "Tüm Pozisyonlar", Width = 160, Height = 30, BackColor = Color.FromArgb(150, 80, 150), ForeColor = Color.White };
            btnTüm.Click += (s, e) => Task.Run(() => TumPozisyonlariYazdir());
            panel.Controls.Add(btnTüm);

            var btnTumBekleyen = new Button { Text = "Tüm Bekleyen Emirler", Width = 180, Height = 30, BackColor = Color.FromArgb(200, 100, 50), ForeColor = Color.White };
            btnTumBekleyen.Click += (s, e) => Task.Run(() => TumBekleyenEmirleriYazdir());
            panel.Controls.Add(btnTumBekleyen);

            txtLog = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.Black, ForeColor = Color.Lime, Font = new Font("Consolas", 10) };

            // The fill box is added before the top panel; WinForms docks from the last added
            // control to the first, so the panel takes the top 50 pixels and the log fills the
            // rest.
            Controls.Add(txtLog);
            Controls.Add(panel);
            this.Load += EmirDurumForm_Load;
        }

        private void EmirDurumForm_Load(object sender, EventArgs e)
        {
            // Account loading runs off the UI thread; HesaplariYukle hands its combo box update
            // back with Invoke.
            Task.Run(() => HesaplariYukle());
        }


        private void BtnBekleyen_Click(object sender, EventArgs e)
        {
            // Read on the UI thread before Task.Run, since the combo box must not be touched from
            // the background task; no selection, as when no account loaded, stops here with a
            // warning.
            string hesapSecim = boxHesaplar.SelectedItem?.ToString();

            if (string.IsNullOrEmpty(hesapSecim))
            {
                Log("⚠️ Lütfen bir hesap seçin.");
                return;
            }

            // false selects the pending-order listing in EmirleriYazdir; true prints positions
            // instead.
            Task.Run(() => EmirleriYazdir(hesapSecim, false));
        }
        private void BtnGerceklesen_Click(object sender, EventArgs e)
        {
            string hesapSecim = boxHesaplar.SelectedItem?.ToString();

            if (string.IsNullOrEmpty(hesapSecim))
            {
                Log("⚠️ Lütfen bir hesap seçin.");
                return;
            }


            Task.Run(() => EmirleriYazdir(hesapSecim, true));
        }



        /// <summary>
        /// Each combo item is written as key;ActiveAccountNo, and EmirleriYazdir keeps only the
        /// part before the first ';'. A null or empty AccountDictionary leaves the combo box empty.
        /// </summary>
        private void HesaplariYukle()
        {
            try
            {
                Log("⏳ Hesaplar yükleniyor...");

                var hesaplar = cxPortfolio.Setting?.AccountDictionary;
                if (hesaplar == null || hesaplar.Count == 0)
                {
                    Log("❌ Hiçbir hesap bulunamadı. Ideal bağlantısını kontrol edin.");
                    return;
                }

                // Invoke blocks until the UI thread has filled the combo box and selected the
                // first item, so the success line is logged only afterwards.
                this.Invoke(new Action(() =>
                {
                    boxHesaplar.Items.Clear();
                    foreach (var h in hesaplar)
                        boxHesaplar.Items.Add($"{h.Key};{h.Value.ActiveAccountNo}");

                    if (boxHesaplar.Items.Count > 0)
                        boxHesaplar.SelectedIndex = 0;
                }));

                Log($"✅ {hesaplar.Count} hesap yüklendi.");
            }
            catch (Exception ex)
            {
                Log("❌ Hata: " + ex.Message);
            }
        }



        /// <summary>
        /// Resolves the account name and number, requests orders and positions, waits for the
        /// portfolio entry, then prints either pending orders or positions for that one account.
        /// Every failure ends in a logged message rather than an exception.
        /// </summary>
        private void EmirleriYazdir(string hesapBilgi, bool gerceklesen)
        {
            try
            {
                // hesapBilgi = "HESAPADI;HESAPNO"  → içinden hesap adını AYIR
                string hesapAdiInput = hesapBilgi.Split(new[] { ';' })[0].Trim();
                // Fallbacks for when no dictionary entry matches. Example: the item ABC;123 gives
                // hesapAdiInput ABC; if no key's first segment is ABC, the calls below use (ABC,
                // 1).
                string idealAccountName = hesapAdiInput;                            // Varsayılan
                string aktifHesapNo = "1";

                // 🔥 AccountDictionary'den doğru hesabı bul
                var ad = cxPortfolio.Setting?.AccountDictionary;
                if (ad != null)
                {
                    // Keys are compared by their first ';' segment, ignoring case. When nothing
                    // matches, FirstOrDefault returns a default pair with a null Key, which the
                    // check below detects.
                    var hesapInfo = ad
                        .FirstOrDefault(kv =>
                            kv.Key.Split(new[] { ';' })[0].Trim()
                                .Equals(hesapAdiInput, StringComparison.OrdinalIgnoreCase));

                    if (!string.IsNullOrEmpty(hesapInfo.Key))
                    {
                        var acc = hesapInfo.Value;

                        // The requests use the entry's AccountName, not the dictionary key. An
                        // empty ActiveAccountNo falls back to the first number in AccountNoList.
                        idealAccountName = acc.AccountName;
                        aktifHesapNo = acc.ActiveAccountNo;

                        // Aktif hesap no boşsa listedeki ilk hesap no kullanılır
                        if (string.IsNullOrEmpty(aktifHesapNo) && acc.AccountNoList?.Count > 0)
                            aktifHesapNo = acc.AccountNoList[0];

                        // Hepsini logla
                        Log("✔ Hesap Adı (AccountName): " + idealAccountName);
                        Log("✔ Aktif Hesap No        : " + aktifHesapNo);
                    }
                    else
                    {
                        Log("⚠ AccountDictionary içinde " + hesapAdiInput + " bulunamadı → varsayılan kullanılacak.");
                    }
                }
                else
                {
                    Log("⚠ AccountDictionary NULL → varsayılan değerler kullanılacak.");
                }

                Log($"📡 CALL → _ImkbGetOrders(\"{idealAccountName}\", \"{aktifHesapNo}\")");

                // AccountName ile çağır, KEY ile değil
                cxPortfolio.Request._ImkbGetOrders(idealAccountName, aktifHesapNo);
                // Both requests are sent before any result is read; results are read only from
                // PortfoyDictionary, which the loop below polls.
                cxPortfolio.Request._ImkbGetPositions(idealAccountName, aktifHesapNo);

                // Portföy dolsun
                int deneme = 0;
                // Polls for an exact key up to 10 times, 300 ms apart, so for at most about 3
                // seconds, and blocks only the worker task. When time runs out the code goes on
                // with whatever the dictionary holds. A key like ABC,01 never matches exactly
                // here, so it waits the full time before the looser match below finds it.
                while (!cxPortfolio.PortfoyDictionary.ContainsKey(idealAccountName) && deneme < 10)
                {
                    System.Threading.Thread.Sleep(300);
                    deneme++;
                    Log($"⌛ Portföy bekleniyor... ({deneme})");
                }

                var portfolyo = cxPortfolio.PortfoyDictionary;

                if (portfolyo == null || portfolyo.Count == 0)
                {
                    Log("❌ Portföy sözlüğü boş.");
                    return;
                }

                // Artık doğru key'i burada bul
                string matchedKey = portfolyo.Keys
                    .FirstOrDefault(k =>
                        k.Equals(idealAccountName, StringComparison.OrdinalIgnoreCase) ||
                        k.StartsWith(idealAccountName + ",", StringComparison.OrdinalIgnoreCase) ||
                        k.StartsWith(idealAccountName + ";", StringComparison.OrdinalIgnoreCase)
                    );

                // matchedKey accepts the exact name or the name followed by ',' or ';', so ABC
                // matches ABC,01 but not ABCD. When nothing matches, every key present is logged
                // to show what was loaded.
                if (matchedKey == null)
                {
                    Log("❌ Portföy kaydı bulunamadı: " + idealAccountName);
                    foreach (var k in portfolyo.Keys)
                        Log("🔸 " + k);
                    return;
                }

                var pf = portfolyo[matchedKey];

                Log($"✅ Portföy bulundu → KEY = {matchedKey}");
                Log($"   Emir sayısı : {pf.ImkbOrderList?.Count ?? 0}");
                Log($"   Pozisyon sayısı : {pf.ImkbPositionList?.Count ?? 0}");

                // EMİRLERİ YAZDIR
                if (!gerceklesen)
                {
                    Log("\n=== BEKLEYEN EMİRLER ===");

                    // A null list is treated as empty. Padding the symbol to 10 characters and the
                    // side to 5, with prices at two decimals, keeps the rows aligned in Consolas.
                    var emirler = pf.ImkbOrderList ?? new List<cxPortfolio.ImkbOrderRecord>();
                    if (emirler.Count == 0)
                        Log("Bekleyen emir yok.");
                    else
                        foreach (var em in emirler)
                            Log($"{em.Symbol,-10} | {em.BuySell,-5} | {em.Amount,6} lot @ {em.Price,8:N2} | {em.Status}");
                }
                else
                {
                    Log("\n=== GERÇEKLEŞEN POZİSYONLAR ===");

                    var pozlar = pf.ImkbPositionList ?? new List<cxPortfolio.ImkbPositionRecord>();
                    if (pozlar.Count == 0)
                        Log("Pozisyon yok.");
                    else
                        foreach (var p in pozlar)
                            Log($"{p.Symbol,-10} | Lot={p.Lot,6:N0} | Maliyet={p.Cost,8:N2} | Son={p.LastPrice,8:N2} | K/Z={p.Profit,8:N2}");
                }

                Log("\n🏁 İşlem tamamlandı.");
            }
            catch (Exception ex)
            {
                Log("❌ Hata: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends no request and lists positions for every account PortfoyDictionary already holds,
        /// so an account that was never fetched does not appear.
        /// </summary>
        private void TumPozisyonlariYazdir()
        {
            try
            {
                var portfolyo = cxPortfolio.PortfoyDictionary;

                if (portfolyo == null || portfolyo.Count == 0)
                {
                    Log("❌ Portföy sözlüğü boş veya null.");
                    return;
                }

                Log($"📘 Toplam {portfolyo.Count} hesap bulundu.");

                foreach (var hesap in portfolyo)
                {
                    string key = hesap.Key;
                    var pozlar = hesap.Value.ImkbPositionList ?? new List<cxPortfolio.ImkbPositionRecord>();

                    Log($"--- {key} ({pozlar.Count} pozisyon) ---");

                    if (pozlar.Count == 0)
                    {
                        Log("Pozisyon yok.");
                        continue;
                    }

                    foreach (var p in pozlar)
                        Log($"{p.Symbol,-8} | Lot={p.Lot,6:N0} | Maliyet={p.Cost,8:N2} | Son={p.LastPrice,8:N2} | K/Z={p.Profit,8:N2}");
                }

                Log("🏁 Tüm pozisyonlar listelendi.");
            }
            catch (Exception ex)
            {
                Log("❌ Hata (TumPozisyonlariYazdir): " + ex.Message);
            }
        }

        /// <summary>
        /// Reads only what PortfoyDictionary holds, as TumPozisyonlariYazdir does, and lists each
        /// account's pending orders with order number, reference and source.
        /// </summary>
        private void TumBekleyenEmirleriYazdir()
        {
            try
            {
                var portfolyo = cxPortfolio.PortfoyDictionary;

                if (portfolyo == null || portfolyo.Count == 0)
                {
                    Log("❌ Portföy sözlüğü boş veya null.");
                    return;
                }

                Log($"📘 Toplam {portfolyo.Count} hesap bulundu.");

                foreach (var hesap in portfolyo)
                {
                    string key = hesap.Key;

                    var emirler = hesap.Value.ImkbOrderList ?? new List<cxPortfolio.ImkbOrderRecord>();
                    Log($"--- {key} ({emirler.Count} bekleyen emir) ---");

                    if (emirler.Count == 0)
                    {
                        Log("Bekleyen emir yok.");
                        continue;
                    }

                    // The source comes from RobotWorker.EmirTakipServisi.Bul, looked up by symbol
                    // and order number; a null result is shown as MANUEL.
                    foreach (var em in emirler)
                    {
                        // ⭐⭐ KAYNAK ÇÖZÜMLEME (EN ÖNEMLİ SATIR) ⭐⭐
                        string kaynak = ideal.Robot.RobotWorker.EmirTakipServisi.Bul(em.Symbol, em.OrderNo) ?? "MANUEL";

                        // Each order takes two lines: the embedded newline separates the summary
                        // fields from execution status, note, session permit, validity, date and
                        // order permit.
                        Log($"{em.Symbol,-8} | {em.BuySell,-3} | {em.Amount,6} lot @ {em.Price,8:N2} | " +
                            $"{em.Status,-12}  |ordderNo={em.OrderNo} | orderref={em.OrderRef} | Kaynak={kaynak},\n"+
                            $"{em.ExecutionStatus}" + em.Note + " ,"+em.OneSessionPermit+"," +em.Validity+", orderdate="+em.OrderDate+", orderpermit"+em.OrderPermit);
                    }
                }

                Log("🏁 Tüm bekleyen emirler listelendi.");
            }
            catch (Exception ex)
            {
                Log("❌ Hata (TumBekleyenEmirleriYazdir): " + ex.Message);
            }
        }

        /// <summary>
        /// Runs func and returns default(T) on any exception, for example null for a string or 0
        /// for an int, so one failing getter gives an empty value instead of stopping the caller.
        /// </summary>
        private T SafeGet<T>(Func<T> func)
        {
            try { return func(); }
            catch { return default; }
        }


        /// <summary>
        /// For each account, logs the property names of its first statement record, found by
        /// reflection, and then the statement count; the records' values are not printed.
        /// </summary>
        private void TumGerceklesenEmirleriYazdir()
        {
            try
            {
                var portfolyo = cxPortfolio.PortfoyDictionary;

                if (portfolyo == null || portfolyo.Count == 0)
                {
                    Log("❌ Portföy sözlüğü boş veya null.");
                    return;
                }

                Log($"📘 Toplam {portfolyo.Count} hesap bulundu.");

                foreach (var hesap in portfolyo)
                {
                    string key = hesap.Key;
                    var portfoy = hesap.Value;

                    foreach (var t in portfoy.ImkbStatementList ?? new List<cxPortfolio.ImkbStatementRecord>())
                    {
                        foreach (var prop in t.GetType().GetProperties())
                        {
                           Log(prop.Name);
                        }
                        // The break limits the name listing to the first record, and an account
                        // with no statements logs no names.
                        break;
                    }

                        var trades = portfoy.ImkbStatementList ?? new List<cxPortfolio.ImkbStatementRecord>();

                    Log($"--- {key} ({trades.Count} gerçekleşen işlem) ---");

                    if (trades.Count == 0)
                    {
                        Log("Gerçekleşen işlem yok.");
                        continue;
                    }
                }

                Log("🏁 Tüm gerçekleşen işlemler listelendi.");
            }
            catch (Exception ex)
            {
                Log("❌ Hata (TumGerceklesenEmirleriYazdir): " + ex.Message);
            }
        }



        /// <summary>
        /// Can be called from any thread. Off the UI thread it posts itself with BeginInvoke and
        /// returns at once, and the posted calls run in order, so lines keep their sequence.
        /// </summary>
        private void Log(string text)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(Log), new object[] { text });
                return;
            }

            txtLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {text}\n");
            txtLog.ScrollToCaret();
        }

    }
}
