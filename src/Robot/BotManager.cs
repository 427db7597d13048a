using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Newtonsoft.Json;

namespace ideal.Robot
{
    /// <summary>
    /// Robotların diskteki tüm verisini (VOB, fiyatAL, fiyatSAT dahil)
    /// TEK dosya altında toplar, runtime bağımlılığı olmadan okur/yazar.
    /// Dosya Yolu: Bu klasörde /WELROVIO/robotlar.json
    /// </summary>
    public static class BotManager
    {
        // -----------------------------------------
        // JSON dosyası (EXE'nin çalıştığı dizinde)
        // -----------------------------------------
        private static readonly string DosyaYolu = Path.Combine(
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WELROVIO")).FullName,
            "robotlar.json"
        );

        // Thread-safe yazma kuyruğu
        private static readonly ConcurrentQueue<TradeBot> _yazmaKuyrugu = new ConcurrentQueue<TradeBot>();
        /// <summary>
        /// Single-slot lock shared by the background writer and the delete methods, so only one of
        /// them reads and rewrites the file at a time.
        /// </summary>
        private static readonly SemaphoreSlim _yazmaKilidi = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Plain flag, not interlocked: two callers checking it together can both start a writer
        /// loop.
        /// </summary>
        private static bool _yaziciAktif = false;

        /// <summary>
        /// Returns an empty list when the file is absent or unreadable, so callers never receive
        /// null. With hataFirlat, an unreadable file throws instead, so that a writer does not
        /// overwrite it.
        /// </summary>
        public static List<TradeBot> Yukle(bool hataFirlat = false)
        {
            try
            {
                if (!File.Exists(DosyaYolu))
                    return new List<TradeBot>();

                var json = File.ReadAllText(DosyaYolu);
                var list = JsonConvert.DeserializeObject<List<TradeBot>>(json) ?? new List<TradeBot>();

                // Eski formatlardan gelenler için güvenlik:
                foreach (var b in list)
                {
                    // Older files may lack Durum; normalizing to empty keeps later string use from
                    // hitting null.
                    if (b.Durum == null) b.Durum = "";
                }

                return list;
            }
            catch when (!hataFirlat)
            {
                // Readers get an empty list on a read or parse failure; writers read with
                // hataFirlat and leave the file as it is.
                return new List<TradeBot>();
            }
        }

        // -----------------------------------------
        // JSON'a yazma
        // -----------------------------------------

        private static void Kaydet(List<TradeBot> botlar)
        {
            // Write errors are only printed to the console; the caller gets no signal that the
            // save failed.
            try
            {
                var json = JsonConvert.SerializeObject(botlar, Formatting.Indented);
                File.WriteAllText(DosyaYolu, json, System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Yazma hatası: " + ex.Message);
            }
        }

        /// <summary>
        /// Ignores null bots and bots without a name, since the name is the key used to match
        /// existing entries.
        /// </summary>
        public static void KaydetYeni(TradeBot bot)
        {
            if (bot == null || string.IsNullOrWhiteSpace(bot.Ad))
                return;

            _yazmaKuyrugu.Enqueue(bot);
            BaslatYazici();
        }

        /// <summary>
        /// Starts at most one drain loop while the flag is set; the loop clears the flag itself
        /// once the queue is empty.
        /// </summary>
        private static void BaslatYazici()
        {
            if (_yaziciAktif)
                return;

            _yaziciAktif = true;

            Task.Run(async () =>
            {
                while (!_yazmaKuyrugu.IsEmpty)
                {
                    try
                    {
                        // Each queued bot does its own full read-modify-write of the file, held
                        // under the lock.
                        await _yazmaKilidi.WaitAsync();
                        // Read before the dequeue, so a file that can't be read keeps the bot
                        // queued for the next pass.
                        var mevcutBotlar = Yukle(true);
                        // Taken under the lock, so Flush never finds a bot out of the queue and not
                        // yet on disk.
                        if (!_yazmaKuyrugu.TryDequeue(out var bot))
                            continue;
                        // Match is by name ignoring case, so "Bot1" replaces "BOT1" rather than
                        // adding a second entry.
                        int i = mevcutBotlar.FindIndex(x => x.Ad.Equals(bot.Ad, StringComparison.OrdinalIgnoreCase));

                        if (i >= 0)
                            mevcutBotlar[i] = bot;
                        else
                            mevcutBotlar.Add(bot);

                        Kaydet(mevcutBotlar);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Bot yazma hatası: " + ex.Message);
                    }
                    finally
                    {
                        _yazmaKilidi.Release();
                    }

                    // Paces writes at roughly ten per second while the queue drains.
                    await Task.Delay(100); // Diske asla aşırı yüklenme
                }

                // kuyruk boşaldı → kendini kapat
                await _yazmaKilidi.WaitAsync();
                // Cleared under the lock so it does not overlap a delete; a bot queued after the
                // last dequeue but before this line waits until the next enqueue restarts the
                // writer.
                _yaziciAktif = false;
                _yazmaKilidi.Release();
            });
        }

        /// <summary>
        /// Drains the queue synchronously with a single read and a single write, and skips null or
        /// unnamed bots.
        /// </summary>
        public static void Flush()
        {
            // Under the background writer's lock, so a bot the writer has already taken is on disk
            // before the queue is read.
            _yazmaKilidi.Wait();
            try
            {
                if (_yazmaKuyrugu.IsEmpty)
                    return;

                // dosyayı BİR kere oku. A file that can't be read is left as it is, and the queue
                // stays.
                List<TradeBot> mevcutBotlar;
                try { mevcutBotlar = Yukle(true); }
                catch (Exception ex) { Console.WriteLine("Okuma hatası: " + ex.Message); return; }

                // Later entries for the same name overwrite earlier ones, so the last queued state
                // is kept.
                while (_yazmaKuyrugu.TryDequeue(out var bot))
                {
                    // Null koruması
                    if (bot == null)
                        continue;

                    // Bot nesnesi var ama içindeki property null olabilir → korumalı erişim
                    string botAd = bot.Ad; // Null olabilir
                    if (string.IsNullOrWhiteSpace(botAd))
                        continue;

                    int i = mevcutBotlar.FindIndex(x =>
                        x.Ad.Equals(botAd, StringComparison.OrdinalIgnoreCase));

                    if (i >= 0)
                        mevcutBotlar[i] = bot;
                    else
                        mevcutBotlar.Add(bot);
                }

                // robot durumu değiştiği anda kaydet
                Kaydet(mevcutBotlar);
            }
            finally
            {
                _yazmaKilidi.Release();
            }
        }


        // -----------------------------------------
        // Mevcut botu günceller
        // -----------------------------------------
        public static void Guncelle(string eskiAd, TradeBot yeniBot)
        {
            // eskiAd artık gerekli değil çünkü yeni isim ile overwrite ediyoruz
            // ama senin orijinal imzan bozulmasın diye parametre duruyor.

            if (string.IsNullOrWhiteSpace(yeniBot?.Ad))
                return;

            // eskiAd is not used: the bot is matched by its new name, so a rename leaves the
            // old-name entry in the file.
            _yazmaKuyrugu.Enqueue(yeniBot);
            BaslatYazici();
        }

        // -----------------------------------------
        // Bot silme
        // -----------------------------------------
        public static void Sil(string ad)
        {
            // Blocks the calling thread until the lock is free, including while the background
            // writer holds it.
            if (string.IsNullOrWhiteSpace(ad))
                return;

            try
            {
                _yazmaKilidi.Wait();

                List<TradeBot> botlar;
                try { botlar = Yukle(true); }
                catch (Exception ex) { Console.WriteLine("Okuma hatası: " + ex.Message); return; }
                botlar.RemoveAll(x => x.Ad.Equals(ad, StringComparison.OrdinalIgnoreCase));

                Kaydet(botlar);
            }
            finally
            {
                _yazmaKilidi.Release();
            }
        }
        
        // -----------------------------------------
        // Bot silme (arka planda)
        // -----------------------------------------
        public static void Sileski(string ad)
        {
            // Same removal as Sil but returns at once; the file is not updated yet when the call
            // returns.
            if (string.IsNullOrWhiteSpace(ad))
                return;

            _ = Task.Run(async () =>
            {
                await _yazmaKilidi.WaitAsync();
                try
                {
                    var botlar = Yukle(true);
                    botlar.RemoveAll(x => x.Ad.Equals(ad, StringComparison.OrdinalIgnoreCase));
                    Kaydet(botlar);
                }
                finally
                {
                    _yazmaKilidi.Release();
                }
            });
        }

        // -----------------------------------------
        // Tüm botları kaydet (yüklerken kullanılan)
        // -----------------------------------------
        public static void KaydetTum(List<TradeBot> bots)
        {
            // An empty or null list queues nothing; this never clears the file.
            if (bots == null || bots.Count == 0)
                return;

            foreach (var b in bots)
                _yazmaKuyrugu.Enqueue(b);

            BaslatYazici();
        }



    }
}
