// Stand-in for the host trading platform: a plain stand-in, not a rebuilt platform.
// The start: it loads the built plug-in, opens a chart window for the symbol and period on the
// command line and calls User3.ChartTopButtonsEkle, so the plug-in's label and menu appear on it.
// An indicator the menu inserts runs the User3 entry its key names, on the chart's symbol and period.
//
//   Host.exe [sembol] [periyot] [giris]
//   giris: a User3 entry (trendyonciz, pivot1453ciz, semboltani, DerinlikOku, WELROVIOAPP, …)
//          or IdealHost.OpenForm, called once the chart window is shown.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace ideal
{
    static class Program
    {
        /// <summary>The host's table of indicator keys to the plug-in's User3 entries.</summary>
        internal static readonly Dictionary<string, string> IndikatorGirisleri = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Welrovio_TrendYon", "trendyonciz" },
            { "Welrovio_TrendYon_Sade", "trendyonciztekperiyot" },
            { "Welrovio_Ftrend", "ftrendciz" },
            { "Welrovio_FormasyonVeTrendler", "formasyonvetrendlerciz" },
            { "Welrovio_Pivot1453", "pivot1453ciz" },
        };

        [STAThread]
        static int Main(string[] args)
        {
            string sembol = args.Length > 0 ? args[0] : "IMKBH'EREGL";
            string periyot = args.Length > 1 ? args[1] : "G";
            string giris = args.Length > 2 ? args[2] : null;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string eklentiYolu = EklentiyiBul();
            if (eklentiYolu == null)
            {
                Console.Error.WriteLine("HATA eklenti bulunamadi (ideal.Plugin.dll); IDEAL_PLUGIN ile gosterin.");
                return 1;
            }
            Console.WriteLine("HOST eklenti=" + eklentiYolu);
            Assembly eklenti = Assembly.LoadFrom(eklentiYolu);
            Type user3Tipi = eklenti.GetType("ideal.User3", true);
            object user3 = Activator.CreateInstance(user3Tipi);

            foreach (var kv in IndikatorGirisleri)
            {
                string metod = kv.Value;
                cxSistem.Dictionary[kv.Key] = s => Cagir(user3, metod, s);
            }

            var sistem = new cxSistem(sembol, periyot);
            var grafik = new formChart(sembol, periyot);
            grafik.ChartControl.IndicatorInserted += (chart, ind) =>
            {
                if (ind?.LongName == null || !IndikatorGirisleri.TryGetValue(ind.LongName, out string metod))
                    return;
                Console.WriteLine("HOST indikator " + ind.LongName + " -> User3." + metod);
                Cagir(user3, metod, new cxSistem(grafik.ActiveSymbol, grafik.ActivePeriod));
            };
            grafik.Shown += (s, e) =>
            {
                user3Tipi.GetMethod("ChartTopButtonsEkle").Invoke(user3, new object[] { sistem });
                if (!string.IsNullOrWhiteSpace(giris))
                    GirisCagir(eklenti, user3, giris, sistem);
            };

            Application.Run(grafik);
            return 0;
        }

        private static void GirisCagir(Assembly eklenti, object user3, string giris, cxSistem sistem)
        {
            if (giris.Equals("IdealHost.OpenForm", StringComparison.OrdinalIgnoreCase))
            {
                eklenti.GetType("ideal.IdealHost", true).GetMethod("OpenForm").Invoke(null, new object[] { sistem });
                return;
            }
            if (giris.Equals("DerinlikOku", StringComparison.OrdinalIgnoreCase))
            {
                user3.GetType().GetMethod("DerinlikOku").Invoke(user3, new object[] { sistem.Sembol });
                return;
            }
            Cagir(user3, giris, sistem);
        }

        private static void Cagir(object user3, string metod, cxSistem sistem)
        {
            MethodInfo m = user3.GetType().GetMethods().FirstOrDefault(x => x.Name.Equals(metod, StringComparison.OrdinalIgnoreCase) && x.GetParameters().Length == 1);
            if (m == null)
            {
                Console.Error.WriteLine("HATA User3." + metod + " yok");
                return;
            }
            try
            {
                m.Invoke(user3, new object[] { sistem });
            }
            catch (TargetInvocationException ex)
            {
                Console.Error.WriteLine("HATA User3." + metod + ": " + ex.InnerException);
            }
        }

        /// <summary>IDEAL_PLUGIN, else the plug-in's build output beside this folder tree.</summary>
        private static string EklentiyiBul()
        {
            string yol = Environment.GetEnvironmentVariable("IDEAL_PLUGIN");
            if (!string.IsNullOrWhiteSpace(yol))
                return File.Exists(yol) ? Path.GetFullPath(yol) : null;

            var dizin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            for (; dizin != null; dizin = dizin.Parent)
            {
                string src = Path.Combine(dizin.FullName, "src", "bin");
                if (!Directory.Exists(src))
                    continue;
                return Directory.GetFiles(src, "ideal.Plugin.dll", SearchOption.AllDirectories)
                    .OrderByDescending(File.GetLastWriteTimeUtc)
                    .FirstOrDefault();
            }
            return null;
        }
    }
}
