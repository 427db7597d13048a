/*
 * Holds the running version as a constant and a latest version set at runtime, and compares them
 * to decide whether the running version is older. Until SetGuncel is called, GuncelVersiyon is
 * null and EskiMi returns false.
 */
using System;

namespace ideal.Services
{
    public static class VersiyonBilgisi
    {
        // Kod içinde kullanılan sabit versiyon referansı.
        public static string KullanilanVersiyon { get { return "2026.0.0.4"; } }

        // Güncel versiyon: SetGuncel ile set ediliyor.
        public static string GuncelVersiyon { get; private set; }

        // Güncelleyici link
        public static string GuncellemeLinki { get; private set; }

        public static void SetGuncel(string guncelVersiyon, string link)
        {
            // Null inputs are stored as empty strings and surrounding whitespace is trimmed.
            GuncelVersiyon = (guncelVersiyon ?? "").Trim();
            GuncellemeLinki = (link ?? "").Trim();
        }

        // Kullanılan < Güncel ise true
        public static bool EskiMi()
        {
            Version kullanilan;
            // If either value fails to parse, the result is false rather than an exception.
            if (!TryParse(KullanilanVersiyon, out kullanilan)) return false;

            Version guncel;
            if (!TryParse(GuncelVersiyon, out guncel)) return false;

            // Version compares each component as a number, so 2026.0.0.4 < 2026.0.0.10.
            return kullanilan < guncel;
        }

        private static bool TryParse(string s, out Version v)
        {
            v = null;
            if (string.IsNullOrWhiteSpace(s)) return false;
            return Version.TryParse(s.Trim(), out v);
        }
    }
}
