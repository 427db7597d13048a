// Stand-in for the host trading platform: a plain stand-in, not a rebuilt platform.
// HostData finds the sample data folder (stubs/data, or the folder named by IDEAL_DATA_DIR)
// and reads the stand-in's own settings and depth files from it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace ideal
{
    public static class HostData
    {
        /// <summary>Environment variable that points the stand-in at another data folder.</summary>
        public const string OrtamDegiskeni = "IDEAL_DATA_DIR";

        private static readonly object _kilit = new object();
        private static string _bulunanKlasor;

        /// <summary>
        /// The data folder: IDEAL_DATA_DIR when set, otherwise the first stubs/data folder found
        /// walking up from the Host assembly's folder (then from the application's base folder and
        /// the current folder). The variable is read on every call, so a test may set it late.
        /// </summary>
        public static string Klasor
        {
            get
            {
                string env = Environment.GetEnvironmentVariable(OrtamDegiskeni);
                if (!string.IsNullOrWhiteSpace(env))
                    return Path.GetFullPath(env.Trim());

                lock (_kilit)
                {
                    if (_bulunanKlasor == null)
                        _bulunanKlasor = KlasorBul();
                    return _bulunanKlasor;
                }
            }
        }

        private static string KlasorBul()
        {
            var baslangiclar = new List<string>();
            Assembly asm = typeof(HostData).Assembly;
            try { baslangiclar.Add(Path.GetDirectoryName(asm.Location)); } catch { }
            // Test runners may shadow-copy the assembly; CodeBase still names where it was built.
            try { baslangiclar.Add(Path.GetDirectoryName(new Uri(asm.CodeBase).LocalPath)); } catch { }
            baslangiclar.Add(AppDomain.CurrentDomain.BaseDirectory);
            baslangiclar.Add(Directory.GetCurrentDirectory());

            foreach (string bas in baslangiclar)
            {
                if (string.IsNullOrEmpty(bas))
                    continue;
                for (DirectoryInfo d = new DirectoryInfo(bas); d != null; d = d.Parent)
                {
                    string aday = Path.Combine(d.FullName, "stubs", "data");
                    if (Directory.Exists(aday))
                        return aday;
                }
            }

            // Nothing found: every reader then finds no file and answers with empty data.
            string yok = Path.Combine(baslangiclar[0] ?? ".", "stubs", "data");
            Console.Error.WriteLine("HOST veri klasoru bulunamadi; " + OrtamDegiskeni + " ile verin. Bakilan: " + yok);
            return yok;
        }

        internal static string Dosya(params string[] parcalar)
        {
            var tum = new string[parcalar.Length + 1];
            tum[0] = Klasor;
            Array.Copy(parcalar, 0, tum, 1, parcalar.Length);
            return Path.Combine(tum);
        }

        /// <summary>bars/&lt;symbol, ' and unsafe characters as _&gt;_&lt;period&gt;.csv</summary>
        internal static string BarDosyasi(string sembol, string periyot)
        {
            char[] yasak = Path.GetInvalidFileNameChars();
            var ad = (sembol ?? "").Trim().ToCharArray();
            for (int i = 0; i < ad.Length; i++)
            {
                if (ad[i] == '\'' || Array.IndexOf(yasak, ad[i]) >= 0)
                    ad[i] = '_';
            }
            return Dosya("bars", new string(ad) + "_" + (periyot ?? "").Trim() + ".csv");
        }

        /// <summary>Reads a JSON file into T; a missing file gives null.</summary>
        internal static T JsonOku<T>(string dosya) where T : class
        {
            if (!File.Exists(dosya))
                return null;
            // Shared for writing, as the host reads its files while the user's tools may rewrite them.
            using (var fs = new FileStream(dosya, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                var ser = new DataContractJsonSerializer(typeof(T));
                return (T)ser.ReadObject(fs);
            }
        }

        /// <summary>settings.json: the stand-in's own user name and portfolio accounts.</summary>
        internal static AyarDosyasi AyarlariOku()
        {
            return JsonOku<AyarDosyasi>(Dosya("settings.json"));
        }

        [DataContract]
        internal class AyarDosyasi
        {
            [DataMember] public string MyUserName { get; set; }
            [DataMember] public List<HesapKaydi> Accounts { get; set; }
        }

        [DataContract]
        internal class HesapKaydi
        {
            [DataMember] public string AccountName { get; set; }
            [DataMember] public List<string> AccountNoList { get; set; }
            [DataMember] public string ActiveAccountNo { get; set; }
        }

        /// <summary>depth.json: an array of { Symbol, Bids: [{Price, Size}], Asks: [...] }.</summary>
        [DataContract]
        internal class DerinlikKaydi
        {
            [DataMember] public string Symbol { get; set; }
            [DataMember] public List<KademeKaydi> Bids { get; set; }
            [DataMember] public List<KademeKaydi> Asks { get; set; }
        }

        [DataContract]
        internal class KademeKaydi
        {
            [DataMember] public double Price { get; set; }
            [DataMember] public long Size { get; set; }
        }
    }
}
