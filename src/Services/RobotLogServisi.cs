/*
 * Keeps bot log records in an in-memory list capped at 1000 entries and writes each one to disk in
 * the background. Ekle appends a record under the lock, trims the oldest entry, queues the record
 * for writing and raises YeniLogEklendi. The static constructor starts ProcessLogQueue, which
 * takes one queued record at a time and hands it to WriteToDisk. WriteToDisk writes a daily
 * per-bot text line, a JSON history line and, for error states, a line in error.log. Yukle
 * rebuilds the in-memory list from the JSON history file.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ideal.Robot;

namespace ideal.Services
{
    public static class RobotLogServisi
    {
        // ========================================
        // IN-MEMORY CACHE - Yüksek performans için
        // ========================================
        private const int MaxMemoryLog = 1000;
        /// <summary>
        /// This one lock guards both the queue and the list. The writer loop holds it only while
        /// dequeuing, so file I/O happens outside the lock.
        /// </summary>
        private static readonly object _lock = new object();
        private static readonly Queue<BotLogKaydi> _pendingLogs = new Queue<BotLogKaydi>();

        // Tüm botların logları (hafızada)
        private static readonly List<BotLogKaydi> _tumLoglar = new List<BotLogKaydi>();

        // Ana klasör
        private static readonly string LogRootFolder;

        // Dosya yolları
        private static readonly string HistoryFile;

        // Event - Canlı loglar için
        public static event Action<BotLogKaydi> YeniLogEklendi;

        /// <summary>
        /// Runs once, on first use of the class. It creates the Logs folder and starts the writer
        /// loop, which runs for the life of the process.
        /// </summary>
        static RobotLogServisi()
        {
            LogRootFolder = Directory.CreateDirectory(
                            Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                            "WELROVIO", "Logs")).FullName;
            HistoryFile = System.IO.Path.Combine(LogRootFolder, "robot_history.jsonl");

            // Async log yazma görevi
            Task.Run(() => ProcessLogQueue());
        }

        // Uygulama başlarken çağır
        public static void Yukle()
        {
            try
            {
                if (!File.Exists(HistoryFile)) return;

                // Each line is parsed separately, so a malformed line is skipped without losing
                // the others.
                var lines = File.ReadAllLines(HistoryFile);
                var loglar = new List<BotLogKaydi>();

                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    try
                    {
                        var kayit = JsonConvert.DeserializeObject<BotLogKaydi>(line);
                        if (kayit != null)
                            loglar.Add(kayit);
                    }
                    catch { }
                }

                // The list is replaced, not merged, so records that Ekle added to memory before
                // this call are dropped from the list, though they stay queued for disk.
                lock (_lock)
                {
                    _tumLoglar.Clear();
                    _tumLoglar.AddRange(loglar);

                    // 1000 satırın üzerindeyse temizle
                    if (_tumLoglar.Count > MaxMemoryLog)
                    {
                        // For example, a 1500-line history removes the first 500 entries, keeping
                        // the last 1000 in file order.
                        int silinecek = _tumLoglar.Count - MaxMemoryLog;
                        _tumLoglar.RemoveRange(0, silinecek);
                    }
                }
            }
            catch { }
        }

        public static List<BotLogKaydi> TumLoglar()
        {
            lock (_lock)
            {
                // Returns a copy, so callers can enumerate it while Ekle keeps changing the list.
                return _tumLoglar.ToList();
            }
        }

        // Yeni log ekle
        public static void Ekle(BotLogKaydi kayit)
        {
            // A null record is neither stored, queued nor announced.
            if (kayit == null) return;

            lock (_lock)
            {
                // Memory'e ekle
                _tumLoglar.Add(kayit);

                // Limiti aşıyorsa en eskisini sil
                if (_tumLoglar.Count > MaxMemoryLog)
                {
                    // Each call adds one entry, so removing one keeps the count at 1000 or fewer
                    // once Yukle has trimmed.
                    _tumLoglar.RemoveAt(0);
                }

                // Disk'e yazmak için kuyruğa al
                _pendingLogs.Enqueue(kayit);
            }

            // Event gönder
            try { YeniLogEklendi?.Invoke(kayit); } catch { }
        }

        // Async dosya yazma işlemi
        private static async Task ProcessLogQueue()
        {
            // Each pass writes at most one record and then waits at least 10 ms, which caps
            // writing at roughly 100 records per second.
            while (true)
            {
                BotLogKaydi kayit = null;
                
                lock (_lock)
                {
                    if (_pendingLogs.Count > 0)
                    {
                        kayit = _pendingLogs.Dequeue();
                    }
                }

                if (kayit != null)
                {
                    WriteToDisk(kayit);
                }

                // Kısa bekleme - rate limiting için
                await Task.Delay(10);
            }
        }

        // Diske yaz
        private static void WriteToDisk(BotLogKaydi kayit)
        {
            // Any failure here is swallowed and the record is not retried. Files written before
            // the failure keep their line.
            try
            {
                // 1. BOT BAZLI TXT LOG
                var today = System.IO.Path.Combine(LogRootFolder,
                            DateTime.Now.ToString("yyyy-MM-dd"));
                // The folder name uses the date at write time, not the record's Zaman.
                Directory.CreateDirectory(today);

                // An empty bot name goes to GENEL.log, but the written line still shows the
                // original BotAdi.
                var botAdi = string.IsNullOrWhiteSpace(kayit.BotAdi) ? "GENEL" : kayit.BotAdi;
                var logFile = System.IO.Path.Combine(today, $"{botAdi}.log");

                var satir = $"[{kayit.Zaman:HH:mm:ss}] {kayit.BotAdi} | {kayit.Sembol} | {kayit.Yon} → {kayit.Durum}{Environment.NewLine}";
                File.AppendAllText(logFile, satir);

                // 2. JSONL HISTORY
                Directory.CreateDirectory(LogRootFolder);
                // One JSON object per line is the format Yukle reads back.
                var json = JsonConvert.SerializeObject(kayit);
                File.AppendAllText(HistoryFile, json + Environment.NewLine);

                // 3. SADECE HATALARI ANA DOSYAYA
                if (kayit.Durum != null &&
                    (kayit.Durum.StartsWith("HATA") ||
                    kayit.Durum.StartsWith("⚠\uFE0F")))
                {
                    // Records whose Durum starts with "HATA" or the warning sign get the same text
                    // line copied here.
                    var errorFile = System.IO.Path.Combine(LogRootFolder, "error.log");
                    File.AppendAllText(errorFile, satir);
                }
            }
            catch
            {
                // Dosya yazma hatası - sessiz geç
            }
        }
    }
}
