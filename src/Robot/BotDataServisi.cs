/*
 * Collects the latest values for one symbol and period. Chart data is fetched first only as a
 * guard, and an empty list is returned when there are no closes. Otherwise the standard indicator
 * values come from IndikatorDataServis. When the filter's condition JSON holds a BASIC_SISTEMGETIR
 * entry, the last value of each requested system line is appended, plus one combined summary
 * entry. Any failure while reading the filter is swallowed, so entries already added stay in the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ideal.Services;
using ideal.Models;
using ideal.Domain; // Filtre modeli için

namespace ideal.Robot
{
    public static class BotDataServisi
    {
        public static List<SistemSonDeger> CanliDegerleriGetir(dynamic sistem, string sembol, string periyot, GrafikServisi grafikServisi, Filtre filtre = null)
        {
            var veriler = grafikServisi.GrafikVerileriniAl(sistem, sembol, periyot, 2, tarama: true);
            // Without close data nothing else is computed, so callers get an empty list rather
            // than null.
            if (veriler == null || veriler.C == null || veriler.C.Count == 0) return new List<SistemSonDeger>();

            // 1. Normal İndikatörleri Hesapla
            var sonuclar = IndikatorDataServis.HesaplaDegerler(
                sistem, sembol, periyot, grafikServisi, barOffset: 0, boolfiyat: true, booltrendyon: true, boolformasyon: true, boolftrend: true, boolpivot1453: true, boolbasic: true) ?? new List<SistemSonDeger>();

            // 2. Filtredeki SISTEMGETIR tanımlarının son değerlerini ekle
            if (filtre != null && !string.IsNullOrWhiteSpace(filtre.Kosul))
            {
                try 
                {
                    var hamData = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(filtre.Kosul);
                    // The key match ignores spaces and case, so "Basic_ SistemGetir" is also
                    // found.
                    var key = hamData?.Keys.FirstOrDefault(k => (k ?? "").Replace(" ", "").Equals("BASIC_SISTEMGETIR", StringComparison.OrdinalIgnoreCase));
                    
                    if (key != null) 
                    {
                        var par = "";
                        // Item1 carries the requested systems as a JSON array inside a string.
                        if (hamData[key].TryGetValue("Item1", out var v0)) { par = v0; }

                        var inputItems = JsonConvert.DeserializeObject<List<object>>(par ?? "[]") ?? new List<object>();
                        var bulunanlar = new List<string>();

                        foreach (dynamic item in inputItems)
                        {
                            string strDeger = Convert.ToString(item.Sistem)?.Trim(); 
                            if (string.IsNullOrWhiteSpace(strDeger)) continue;

                            int cizgiNo = 0;
                            try { cizgiNo = Convert.ToInt32(item.CizgiNo); } catch { cizgiNo = 0; }

                            var val = IndikatorDataServis.SistemGetir(sistem, strDeger, sembol, periyot);
                            if (val?.Cizgiler == null || val.Cizgiler.Count == 0) continue;
                            // An out-of-range line index skips the item without an error.
                            if (cizgiNo < 0 || cizgiNo >= val.Cizgiler.Count) continue;

                            var seri = val.Cizgiler[cizgiNo].Deger;
                            if (seri == null || seri.Count == 0) continue;

                            decimal tmpVal;
                            // Only the final point of the series is used, and a value that cannot
                            // become a decimal skips the item.
                            try { tmpVal = Convert.ToDecimal(seri[seri.Count - 1]); } catch { continue; }
                                    
                            sonuclar.Add(new SistemSonDeger {
                                SistemAdi = "SISTEMGETIR",
                                DegerAdi = $"{strDeger}_C{cizgiNo}",
                                Deger = tmpVal,
                                Periyot = periyot
                            });
                            // With values 1.5 and 2, the summary string becomes "(1.5),(2)".
                            bulunanlar.Add($"({tmpVal})");
                        }
                        if (bulunanlar.Count > 0)
                        {
                            sonuclar.Add(new SistemSonDeger {
                                SistemAdi = "BASIC",
                                DegerAdi = "SISTEMGETIR",
                                Deger = string.Join(",", bulunanlar), // Multi-signal string
                                Periyot = periyot
                            });
                        }
                    }
                } catch { }
            }

            // The result is never null.
            return sonuclar;
        }
    }
}
