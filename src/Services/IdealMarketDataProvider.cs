/*
 * Supplies chart bars and symbol lists through IMarketDataProvider. Bars come either from the
 * chart already loaded in the host system object (composite mode) or from cxBar reads of one
 * symbol or a symbol pair, where the pair is turned into per-date ratio bars. Symbol lists are
 * built by filtering the shared cxBasic.Dictionary by prefix, series, group and other fields.
 * Exceptions are swallowed: bar methods return an empty GrafikVerileri, and symbol methods return
 * whatever they collected before the failure.
 */
using ideal.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ideal.Services
{
    public class IdealMarketDataProvider : IMarketDataProvider
    {
        /// <summary>
        /// Returns true for every input, so this provider accepts any market and symbol.
        /// </summary>
        public bool CanHandle(string market, string sembol) => true;

        public GrafikVerileri GetGrafikVerileri(object sistem, string sembol, string periyot, int barCount, bool kompozit, bool tarama)
        {
            try
            {
                // Composite mode ignores sembol, periyot and barCount and takes the series from
                // sistem through dynamic binding, so a missing member throws at runtime and ends
                // in the catch; only the five series and BarSayisi are filled here.
                if (kompozit)
                {
                    dynamic s = sistem;
                    dynamic bars = s.GrafikVerileri;
                    int count = bars.Count;
                    // Grafikteki verilerden 
                    dynamic h = s.GrafikFiyatSec("Yuksek");
                    dynamic o = s.GrafikFiyatSec("Acilis");
                    dynamic l = s.GrafikFiyatSec("Dusuk");
                    dynamic c = s.GrafikFiyatSec("Kapanis");
                    dynamic v = s.GrafikFiyatSec("Hacim");
                    GrafikVerileri g = new GrafikVerileri { BarSayisi = count };
                    g.H = h;
                    g.O = o;
                    g.L = l;
                    g.C = c;
                    g.V = v;

                    return g;
                }

                List<cxBar> result = new List<cxBar>();
                // In scan mode the read is limited to barCount bars; otherwise the full history is
                // read.
                if (tarama)
                    cxBar.ReadBarCount(sembol, periyot, result, barCount);
                else
                    cxBar.Read(sembol, periyot, result);

                return ToGrafikVerileri(result, sembol);
            }
            catch
            {
                return new GrafikVerileri();
            }
        }




        /// <summary>
        /// Builds a ratio chart: each output bar is sembol1 divided by sembol2 on the same date,
        /// and volume is sembol1's own.
        /// </summary>
        public GrafikVerileri GetGrafikVerileri(object sistem, string sembol1, string sembol2, string periyot, int barCount, bool tarama)
        {
            try
            {
                List<cxBar> l1 = new List<cxBar>();
                List<cxBar> l2 = new List<cxBar>();
                if (tarama)
                {
                    cxBar.ReadBarCount(sembol1, periyot, l1, barCount);
                    cxBar.ReadBarCount(sembol2, periyot, l2, barCount);
                }
                else
                {
                    cxBar.Read(sembol1, periyot, l1);
                    cxBar.Read(sembol2, periyot, l2);
                }

                GrafikVerileri result = new GrafikVerileri();
                // If either symbol has no bars, an empty result is returned with BarSayisi left at
                // its default.
                if (l1.Count == 0 || l2.Count == 0) return result;

                // Faster lookup of l2 by Date
                var l2Dict = l2.GroupBy(v => v.Date).ToDictionary(g => g.Key, g => g.First());

                // Duplicate dates in l2 collapse to their first bar, and dates missing from either
                // list are dropped, so output follows l1's order. For example, l1 dates d1,d2,d3
                // and l2 dates d2,d3 give two bars.
                foreach (cxBar v1 in l1)
                {
                    if (l2Dict.TryGetValue(v1.Date, out cxBar v2))
                    {
                        // A date is skipped if any sembol2 price is zero, so no price is divided
                        // by zero; for example, a close of 50 over 25 gives 2.
                        if (v2.High != 0 && v2.Open != 0 && v2.Low != 0 && v2.Close != 0)
                        {
                            result.H.Add(v1.High / v2.High);
                            result.O.Add(v1.Open / v2.Open);
                            result.L.Add(v1.Low / v2.Low);
                            result.C.Add(v1.Close / v2.Close);
                            result.V.Add(v1.Vol);
                        }
                    }
                }
                // The bar count comes from the matched bars; T is not filled in this overload.
                result.BarSayisi = result.C.Count;
                return result;
            }
            catch
            {
                return new GrafikVerileri();
            }
        }

        /// <summary>
        /// The IMKBH check ignores case, but other market names are passed on unchanged and
        /// compared exactly.
        /// </summary>
        public string[] GetAllSymbols(string market)
        {
            // IMKBH piyasasında sembollerin başına "IMKBH'" ekleniyor
            if (string.Equals(market, "IMKBH", StringComparison.OrdinalIgnoreCase))
                return GetAllHisseSembolleriIMKBH();

            return GetAllHisseSembolleri(market);
        }

        /// <summary>
        /// Copies each bar into parallel lists in input order, so index i in T, H, O, L, C and V
        /// refers to the same bar.
        /// </summary>
        static GrafikVerileri ToGrafikVerileri(List<cxBar> veriler, string sembol) {
            GrafikVerileri g = new GrafikVerileri {
                Sembol = sembol,
                BarSayisi = veriler.Count
            };
            foreach (cxBar v in veriler) {
                g.T.Add(v.Date);
                g.H.Add(v.High); g.O.Add(v.Open); g.L.Add(v.Low); g.C.Add(v.Close); g.V.Add(v.Vol);
            }
            return g;
        }



        // IMKBH piyasasındaki cxBasic'leri bul ve listele (Prefix Root'un başına eklenmiş olarak)
        // Tarayan fonksiyon
        private static string[] GetAllHisseSembolleriIMKBH()
        {
            List<string> symbols = new List<string>();

            try
            {
                // Keeps series E entries in group A, Y or ALT and adds the prefix to the root, so
                // a root ABC becomes IMKBH'ABC.
                foreach (var kv in cxBasic.Dictionary)
                {
                    // Prefix bilgisi Root'ta olmadığı için Root'a ekleyip döndür.
                    if (kv.Value.Prefix == "IMKBH" && kv.Value.Seri == "E")
                    {
                        if (kv.Value.Grup == "A" || kv.Value.Grup == "Y" || kv.Value.Grup == "ALT")
                        {
                            string sembol = "IMKBH'" + kv.Value.Root;
                            symbols.Add(sembol);
                        }
                    }
                }
            }
            catch { }

            // After an exception, the symbols found so far are still returned.
            return symbols.ToArray();
        }

        private static string[] GetAllHisseSembolleri(string seciliMarket)
        {
            List<string> symbols = new List<string>();

            try
            {
                foreach (KeyValuePair<string, cxBasic> pair in cxBasic.Dictionary)
                {
                    // Each market has its own filter. IMKBH needs series E, group A or Y and a
                    // non-empty Date. IMKBX keeps roots that start with X, have no underscore and
                    // have a description. Other markets need a non-empty Date and WebUpdateBool.
                    if (seciliMarket == "IMKBH")
                    {
                        // A ve Y gruplarındaki, tarihi olan hisseler ekleniyor.
                        if (pair.Value.Prefix == seciliMarket && pair.Value.Seri == "E" && (pair.Value.Grup == "A" || pair.Value.Grup == "Y") && pair.Value.Date != "")
                            symbols.Add(pair.Value.Root.ToString());
                    }
                    else if (seciliMarket == "IMKBX")
                    {

                        if (pair.Value.Prefix == seciliMarket)
                        {
                            string root = pair.Value.Root.ToString();
                            if (root.StartsWith("X") && !root.Contains("_") && pair.Value.Description != "")
                                symbols.Add(root);
                        }
                    }
                    else
                    {
                        if (pair.Value.Prefix == seciliMarket)
                        {
                            string root = pair.Value.Root.ToString();
                            if (pair.Value.Date != "" && pair.Value.WebUpdateBool)
                                symbols.Add(root);
                        }
                    }
                }
            }
            catch { }

            return symbols.ToArray();
        }


    }
}
