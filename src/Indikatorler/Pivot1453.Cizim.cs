/*
 * Computes pivot data from the chart data and draws it onto the chart host. Settings decide which
 * optional layers are drawn, and they decide whether the first three lines show three moving
 * averages or are hidden. Any exception is swallowed, so a failure can leave the chart partly
 * drawn with no error raised.
 */
using ideal.Models;
using ideal.Properties;
using System;

namespace ideal.Indikatorler
{
    public static partial class Pivot1453
    {
        public static void Ciz(dynamic Sistem, GrafikVerileri gv)
        {
            try
            {
                // Computed once and shared by every drawing step below, so all layers draw from
                // the same data.
                Pivot1453Verileri pivotVerileri = Hesapla(gv);
                CizPivotAlanlar(Sistem, pivotVerileri);
                if (Settings.Default.Pivot1453_GecmisPivotlarGoster)
                    CizKrosGecmisi(Sistem, pivotVerileri);
                if (Settings.Default.Pivot1453_KisaPivotAcKapa)
                    CizKisaPivotlar(Sistem, pivotVerileri);
                if (Settings.Default.Pivot1453_KiyasAcKapa)
                    KiyaslamaCiz(Sistem, pivotVerileri);
                CizUyari(Sistem, pivotVerileri);
                // The first three lines are addressed by index, so this guard skips them when the
                // host has fewer lines.
                if(Sistem.Cizgiler.Count>=3)
                {
                    if (Settings.Default.Pivot1453_EmaAcKapa)
                    {
                        Sistem.Cizgiler[0].Deger = pivotVerileri.Mov60;
                        Sistem.Cizgiler[1].Deger = pivotVerileri.Mov270;
                        Sistem.Cizgiler[2].Deger = pivotVerileri.Mov360;
                        Sistem.Cizgiler[0].ActiveBool = true;
                        Sistem.Cizgiler[1].ActiveBool = true;
                        Sistem.Cizgiler[2].ActiveBool = true;
                    }
                    else
                    {
                        Sistem.Cizgiler[0].ActiveBool = false;
                        Sistem.Cizgiler[1].ActiveBool = false;
                        Sistem.Cizgiler[2].ActiveBool = false;
                    }
                }
            }
            catch (Exception)
            {

            }
        }
    }
}
