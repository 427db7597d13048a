/*
 * Ranks the stocks of one sector by how far each trades from a price derived from its own and its
 * sector index's moving-average crossovers. HesaplaKiyaslama turns the index symbol into a sector
 * code through EndeksToSectorMap and gathers that sector's stocks from cxBasic.Dictionary. It then
 * loads 500 bars of period "G" for each stock and for the index and runs Hesapla on both. The two
 * maps are inverses of each other and must stay in step.
 */
using ideal.Models;
using ideal.Services;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ideal.Indikatorler
{
    public class SektörEndeksKarsilastirmaSonucu
    {
        public string ZamanDilimi { get; set; }
        public string Kiyaslanan { get; set; }
        public string mesaj { get; set; }
    }

    public static partial class Pivot1453
    {
        /// <summary>
        /// Draws text only when Hesapla found no crossover of either kind; the count shown is 360 -
        /// BarSayisi + 1, so 300 bars prints 61, placed at the last bar and the last L value.
        /// </summary>
        private static void CizUyari(dynamic Sistem, Pivot1453Verileri d)
        {
            if (d.PozitifKrosBar.Count == 0 && d.NegatifKrosBar.Count == 0)
                Sistem.YaziEkle(
                    $"\r\n Pivot çizimi için en az\r\n 360 bar olması gerekir\r\n Son {360 - d.BarSayisi + 1} bar"
                    , 1, d.BarSayisi - 1, d.L.Last(), Color.Fuchsia, "Tahoma", 10);
        }
        /// <summary>
        /// Sector code to index symbol, the reverse of EndeksToSectorMap.
        /// </summary>
        private static readonly Dictionary<string, string> SektorKiyasMap = new Dictionary<string, string>
        {
            { "S_00010", "IMKBX'XGIDA" }, //Gıda
            { "S_00020", "IMKBX'XTEKS" }, //Tekstil
            { "S_00040", "IMKBX'XKAGT" }, //Ağaç
            { "S_00050", "IMKBX'XKMYA" }, //Kimya
            { "S_00060", "IMKBX'XTAST" }, //Taş Toprak
            { "S_00070", "IMKBX'XMANA" }, //Ana Metal
            { "S_00080", "IMKBX'XMESY" }, //Metal Eşya
            { "S_00090", "IMKBX'XELKT" }, //Elektrik
            { "S_00110", "IMKBX'XTCRT" }, //Toptan Ticaret
            { "S_00120", "IMKBX'XTRZM" }, // Turizm
            { "S_00130", "IMKBX'XULAS" }, // Ulaşım
            { "S_00150", "IMKBX'XBANK" }, // Banka
            { "S_00160", "IMKBX'XSGRT" }, // Sigorta
            { "S_00170", "IMKBX'XFINK" }, // Faktoring
            { "S_00180", "IMKBX'XHOLD" }, // Holding
            { "S_00190", "IMKBX'XYORT" }, //Yatırım Ortaklığı
            { "S_00210", "IMKBX'XGMYO" }, // Gayrımenkul Yatırım Ortaklığı
            { "S_00200", "IMKBX'XARKU" }, // Ark.Değer Ortaklığı
            { "S_00220", "IMKBX'XBLSM" }, // Bilgi ve Teknoloji
            { "S_00230", "IMKBX'XSPOR" }, // Spor
            { "S_01000", "IMKBX'XMADN" }, // Maden

        };

        public static readonly Dictionary<string, string> EndeksToSectorMap = new Dictionary<string, string>
        {

            { "IMKBX'XGIDA", "S_00010" },
            { "IMKBX'XTEKS", "S_00020" },
            { "IMKBX'XKAGT", "S_00040" },
            { "IMKBX'XKMYA", "S_00050" },
            { "IMKBX'XTAST", "S_00060" },
            { "IMKBX'XMANA", "S_00070" },
            { "IMKBX'XMESY", "S_00080" },
            { "IMKBX'XELKT", "S_00090" },
            { "IMKBX'XTCRT", "S_00110" },
            { "IMKBX'XTRZM", "S_00120" },
            { "IMKBX'XULAS", "S_00130" },
            { "IMKBX'XBANK", "S_00150" },
            { "IMKBX'XSGRT", "S_00160" },
            { "IMKBX'XFINK", "S_00170" },
            { "IMKBX'XHOLD", "S_00180" },
            { "IMKBX'XYORT", "S_00190" },
            { "IMKBX'XGMYO", "S_00210" },
            { "IMKBX'XARKU", "S_00200" },
            { "IMKBX'XBLSM", "S_00220" },
            { "IMKBX'XSPOR", "S_00230" },
            { "IMKBX'XMADN", "S_01000" }
        };


        public static List<(float Fark, string Mesaj)> HesaplaKiyaslama(string endeksSembol)
        {
            var sonuclar = new List<(float Fark, string Mesaj)>();

            // An index symbol not in the map yields an empty list rather than an error.
            if (!EndeksToSectorMap.TryGetValue(endeksSembol, out var sectorKey))
                return sonuclar;

            var hisseler = cxBasic.Dictionary;
            var sektorHisseleri = new List<string>();

            foreach (var kvp in hisseler)
            {
                // Only entries whose Prefix is "IMKBH" and whose sector code matches are kept; the
                // chart symbol is rebuilt from that prefix and Root.
                if (kvp.Value.Sector == sectorKey && kvp.Value.Prefix == "IMKBH")
                {
                    sektorHisseleri.Add($"IMKBH'{kvp.Value.Root}");
                }
            }

            var grafikServisi = new GrafikServisi();
            var sistem = SistemCache.GetOrCreate();

            foreach (var sembol in sektorHisseleri)
            {
                var grafikSektör = grafikServisi.GrafikVerileriniAl(sistem, sembol, "G", 500);
                // The index chart is loaded again on each pass with the same arguments.
                var grafikEndeks = grafikServisi.GrafikVerileriniAl(sistem, endeksSembol, "G", 500);

                // Either series under 360 bars skips the stock, so it never appears in the
                // results.
                if (grafikSektör.BarSayisi < 360 || grafikEndeks.BarSayisi < 360)
                    continue;

                var p1 = Hesapla(grafikSektör);
                var p2 = Hesapla(grafikEndeks);

                float fiyat1 = p1.C.Last();
                float fiyat2 = p2.C.Last();

                // A series counts as rising only if it has at least one positive crossover and its
                // last Mov270 is above its last Mov360.
                bool s1 = p1.PozitifKrosBar.Count > 0 && p1.Mov270.Last() > p1.Mov360.Last();
                bool s2 = p2.PozitifKrosBar.Count > 0 && p2.Mov270.Last() > p2.Mov360.Last();

                float fiyatS1 = fiyat1;
                float fiyatS2 = fiyat2;

                // The reference price is the last crossover price matching the current state; with
                // no such crossover it stays at the last close.
                if (s1 && p1.PozitifKrosFiyat.Count > 0)
                    fiyatS1 = p1.PozitifKrosFiyat.Last();
                else if (!s1 && p1.NegatifKrosFiyat.Count > 0)
                    fiyatS1 = p1.NegatifKrosFiyat.Last();

                if (s2 && p2.PozitifKrosFiyat.Count > 0)
                    fiyatS2 = p2.PozitifKrosFiyat.Last();
                else if (!s2 && p2.NegatifKrosFiyat.Count > 0)
                    fiyatS2 = p2.NegatifKrosFiyat.Last();

                float basis;

                float hisseMov360 = p1.Mov360.Last();
                // The index's move since its own reference (fiyat2 / fiyatS2) scales the stock's
                // reference: fiyatS1 when both series share a state, Mov360 when they differ.
                // Example: fiyatS1 10, fiyat2 110, fiyatS2 100 gives basis 11.
                if (s2 && s1)
                {
                    basis = fiyatS1 * (fiyat2 / fiyatS2);
                }
                else if (s2 && !s1)
                {
                    basis = hisseMov360 * (fiyat2 / fiyatS2);
                }
                else if (!s2 && !s1)
                {
                    basis = fiyatS1 * (fiyat2 / fiyatS2);
                }
                else
                {
                    basis = hisseMov360 * (fiyat2 / fiyatS2);
                }

                // Percentage of basis over the last close: basis 11 and fiyat1 10 give 10; a
                // negative value means the stock trades above basis.
                float fark = ((basis / fiyat1) - 1) * 100f;


                string mesaj = $"{sembol} | Fark={fark:F2}%";
                sonuclar.Add((fark, mesaj));
            }

            // Largest gap first.
            return sonuclar.OrderByDescending(x => x.Fark).ToList();
        }
    }
}
