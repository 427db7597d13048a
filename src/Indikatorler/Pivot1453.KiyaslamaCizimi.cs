/*
 * Projects a comparison price level for the current symbol from a related symbol's pivot data, and
 * draws it as a short horizontal line with a text label just right of the last bar. For a symbol
 * with the "IMKBH" prefix, one comparison symbol comes from SektorKiyasMap by sector. For "IMKBX",
 * every "IMKBH" symbol sharing the mapped sector is found in cxBasic.Dictionary and each gets its
 * own projection. Each comparison symbol's bars are fetched through GrafikServisi and passed
 * through Pivot1453.Hesapla, while d supplies the current symbol's already computed closes, moving
 * averages and cross prices. Any exception is swallowed, so a failure simply draws nothing more.
 */
using ideal.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ideal.Indikatorler
{
    public static partial class Pivot1453
    {
        /// <summary>
        /// d must hold at least one value in C, Mov270 and Mov360; an empty list makes the index
        /// Count - 1 throw, which the catch below silences.
        /// </summary>
        private static void KiyaslamaCiz(dynamic Sistem, Pivot1453Verileri d)
        {
            try
            {
                dynamic sembol = Sistem.YuzeyselVeriOku(Sistem.Sembol);
                string aktifSembol = sembol.Prefix;
                // Only the "IMKBH" and "IMKBX" prefixes are handled; any other prefix draws
                // nothing.
                if (aktifSembol == "IMKBH")
                {
                    string sektor = sembol.Sector;
                    // A sector missing from SektorKiyasMap leaves the chart unchanged.
                    if (SektorKiyasMap.TryGetValue(sektor, out string kiyasSembolu))
                    {
                        GrafikServisi grafikServisisektor = new GrafikServisi();
                        dynamic grafik1 = grafikServisisektor.GrafikVerileriniAl(Sistem, kiyasSembolu, "G", 500);
                        // Comparison data with fewer than 360 bars is skipped without drawing.
                        if (grafik1.BarSayisi >= 360)
                        {
                            Pivot1453Verileri Pivot = Pivot1453.Hesapla(grafik1);
                            float sonkapanis = d.C[d.C.Count - 1];
                            float sektorKapanis = Pivot.C[Pivot.C.Count - 1];
                            // welch is true only when d has at least one positive cross and its
                            // last Mov270 value is above its last Mov360 value; sector applies the
                            // same test to the comparison symbol.
                            bool welch = d.PozitifKrosBar.Count > 0 && d.Mov270[d.Mov270.Count - 1] > d.Mov360[d.Mov360.Count - 1];
                            bool sector = Pivot.PozitifKrosBar.Count > 0 && Pivot.Mov270[Pivot.Mov270.Count - 1] > Pivot.Mov360[Pivot.Mov360.Count - 1];
                            float _fiyat = sonkapanis;
                            float _skapanis = sektorKapanis;
                            // The base price is the latest positive cross price when welch holds,
                            // otherwise the latest negative cross price, falling back to the last
                            // close when the chosen list is empty; _skapanis is picked the same
                            // way below.
                            if (welch && d.PozitifKrosFiyat.Count > 0)
                            {
                                _fiyat = d.PozitifKrosFiyat[d.PozitifKrosFiyat.Count - 1];
                            }
                            else if (!welch && d.NegatifKrosFiyat.Count > 0)
                            {
                                _fiyat = d.NegatifKrosFiyat[d.NegatifKrosFiyat.Count - 1];
                            }
                            if (sector && Pivot.PozitifKrosFiyat.Count > 0)
                            {
                                _skapanis = Pivot.PozitifKrosFiyat[Pivot.PozitifKrosFiyat.Count - 1];
                            }
                            else if (!sector && Pivot.NegatifKrosFiyat.Count > 0)
                            {
                                _skapanis = Pivot.NegatifKrosFiyat[Pivot.NegatifKrosFiyat.Count - 1];
                            }
                            float hesaplanacaknokta = d.Mov360[d.Mov360.Count - 1];
                            float bitis = 0f;
                            // The four branches reduce to two outcomes: when welch and sector
                            // agree, the base is _fiyat, and when they differ it is d's last
                            // Mov360. Either base is then scaled by sektorKapanis / _skapanis.
                            // Example: base 100, sektorKapanis 55, _skapanis 50 gives bitis 110.
                            if (welch && sector)
                            {
                                bitis = _fiyat * (sektorKapanis / _skapanis);
                            }
                            else if (welch && !sector)
                            {
                                bitis = hesaplanacaknokta * (sektorKapanis / _skapanis);
                            }
                            else if (!welch && !sector)
                            {
                                bitis = _fiyat * (sektorKapanis / _skapanis);
                            }
                            else
                            {
                                bitis = hesaplanacaknokta * (sektorKapanis / _skapanis);
                            }
                            // Measures the projection against the last close: bitis 110 and
                            // sonkapanis 100 give +10.00, drawn in Lime; a negative value is drawn
                            // in Red.
                            float percentDiff = (bitis / sonkapanis - 1) * 100;
                            Color color = percentDiff >= 0 ? Color.Lime : Color.Red;
                            // The line runs from the last bar index to nine bars beyond it at
                            // height bitis, and the label starts at that far end.
                            Sistem.CizgiCiz(1, d.BarSayisi - 1, bitis, d.BarSayisi + 9, bitis, color, 1, 3);
                            Sistem.YaziEkle($"{kiyasSembolu} göre fiyat--> {Math.Round(bitis, 2)} <-- % {percentDiff:F2} fark", 1, d.BarSayisi - 1 + 10, bitis, color, "Tahoma", 9);
                        }
                    }
                }
                else if (aktifSembol == "IMKBX")
                {
                    // Without the map, or without an entry for the current symbol, the method
                    // returns before anything is drawn.
                    if (EndeksToSectorMap == null) return;
                    if (!(EndeksToSectorMap.TryGetValue(Sistem.Sembol, out string hedefSektor))) return;
                    // Builds the sibling list by taking every entry whose Sector matches
                    // hedefSektor and whose Prefix is "IMKBH", and forming its symbol name as
                    // "IMKBH'" plus Root.
                    Dictionary<string, cxBasic> sdc = cxBasic.Dictionary;
                    List<string> kardesSemboller = new List<string>();
                    foreach (var kvp in sdc)
                    {
                        var bilgi = kvp.Value;
                        if (bilgi.Sector == hedefSektor && bilgi.Prefix == "IMKBH")
                        {
                            kardesSemboller.Add("IMKBH'" + bilgi.Root);
                        }
                    }
                    // Each sibling is fetched, computed and drawn independently, so one chart can
                    // receive several lines and labels stacked at their own bitis heights.
                    foreach (var sırkardesisembol in kardesSemboller)
                    {
                        GrafikServisi grafikServisisektor = new GrafikServisi();
                        dynamic grafik1 = grafikServisisektor.GrafikVerileriniAl(Sistem, sırkardesisembol, "G", 500);
                        if (grafik1.BarSayisi >= 360)
                        {
                            Pivot1453Verileri Pivot = Pivot1453.Hesapla(grafik1);
                            float sonkapanis = d.C[d.C.Count - 1]; //değerlendirilen ilk fiyat (burası sabit)
                            float sektorKapanis = Pivot.C[Pivot.C.Count - 1]; //pivot hesaplanan ikinci sembol

                            bool welch = d.PozitifKrosBar.Count > 0 && d.Mov270[d.Mov270.Count - 1] > d.Mov360[d.Mov360.Count - 1];
                            bool sector = Pivot.PozitifKrosBar.Count > 0 && Pivot.Mov270[Pivot.Mov270.Count - 1] > Pivot.Mov360[Pivot.Mov360.Count - 1];
                            //pozitifkros bar 0 dan büyükse ve 270 mov sondaki noktası 360 movun sondaki noktasından büyükse
                            float _fiyat = sonkapanis;
                            float _skapanis = sektorKapanis;
                            if (welch && d.PozitifKrosFiyat.Count > 0)
                            {
                                _fiyat = d.PozitifKrosFiyat[d.PozitifKrosFiyat.Count - 1];
                            }
                            else if (!welch && d.NegatifKrosFiyat.Count > 0)
                            {
                                _fiyat = d.NegatifKrosFiyat[d.NegatifKrosFiyat.Count - 1];
                            }

                            if (sector && Pivot.PozitifKrosFiyat.Count > 0)
                            {
                                _skapanis = Pivot.PozitifKrosFiyat[Pivot.PozitifKrosFiyat.Count - 1];
                            }
                            else if (!sector && Pivot.NegatifKrosFiyat.Count > 0)
                            {
                                _skapanis = Pivot.NegatifKrosFiyat[Pivot.NegatifKrosFiyat.Count - 1];
                            }


                            float hesaplanacaknokta = d.Mov360[d.Mov360.Count - 1];
                            float bitis = 0f;
                            if (welch && sector)
                            {
                                bitis = _fiyat * (sektorKapanis / _skapanis);
                            }
                            else if (welch && !sector)
                            {
                                bitis = hesaplanacaknokta * (sektorKapanis / _skapanis);
                            }
                            else if (!welch && !sector)
                            {
                                bitis = _fiyat * (sektorKapanis / _skapanis);
                            }
                            else
                            {
                                bitis = hesaplanacaknokta * (sektorKapanis / _skapanis);
                            }
                            // Unlike the "IMKBH" branch, this ratio puts the last close over the
                            // projection: bitis 110 and sonkapanis 100 give -9.09, drawn in Red.
                            float percentDiff = (sonkapanis / bitis - 1) * 100;
                            Color color = percentDiff >= 0 ? Color.Lime : Color.Red;
                            Sistem.CizgiCiz(1, d.BarSayisi - 1, bitis, d.BarSayisi + 9, bitis, color, 1, 3);
                            // The leading ">" sets these sibling labels apart from the
                            // single-symbol label above.
                            Sistem.YaziEkle($">{sırkardesisembol} göre fiyat--> {Math.Round(bitis, 2)} <-- % {percentDiff:F2} fark", 1, d.BarSayisi - 1 + 10, bitis, color, "Tahoma", 9);
                        }

                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
