using ideal.Helpers;
using ideal.Models;
using ideal.Properties;
using ideal.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ideal.Indikatorler
{
    public static partial class Ftrend
    {
        /// <summary>
        /// Draws the three trend lines on the chart's lines (0 gray, 1 fuchsia, 2 turquoise, each
        /// shown by its setting), their points, the last point values, the lines' state and, when
        /// asked, the past bars that stood in the same state as the last one.
        /// </summary>
        public static void Ciz(dynamic Sistem, GrafikVerileri gv)
        {
            FtrendVerileri f = Hesapla(Sistem, gv);
            int n = gv.BarSayisi, son = n - 1;
            if (n == 0) return;

            var s = Settings.Default;
            var renkler = new[]
            {
                (Ad: "Gri", Cizgi: f.GriCizgi, Nokta: f.GriNokta, Yon: f.GriYon, Sayac: f.GriSayac, Durum: f.FiyatGriCizgiDurum, Renk: Color.Gray, CizgiAcik: s.Ftrend_GriCizgiGoster, NoktaAcik: s.Ftrend_GriNoktaGoster),
                (Ad: "Fuşya", Cizgi: f.FusyaCizgi, Nokta: f.FusyaNokta, Yon: f.FusyaYon, Sayac: f.FusyaSayac, Durum: f.FiyatFusyaCizgiDurum, Renk: Color.Fuchsia, CizgiAcik: s.Ftrend_FusyaCizgiGoster, NoktaAcik: s.Ftrend_FusyaNoktaGoster),
                (Ad: "Turkuaz", Cizgi: f.TurkuazCizgi, Nokta: f.TurkuazNokta, Yon: f.TurkuazYon, Sayac: f.TurkuazSayac, Durum: f.FiyatTurkuazCizgiDurum, Renk: Color.Turquoise, CizgiAcik: s.Ftrend_TurkuazCizgiGoster, NoktaAcik: s.Ftrend_TurkuazNoktaGoster)
            };

            for (int k = 0; k < renkler.Length && k < Sistem.Cizgiler.Count; k++)
            {
                Sistem.Cizgiler[k].Aciklama = renkler[k].Ad + ":";
                Sistem.Cizgiler[k].Renk = renkler[k].Renk;
                Sistem.Cizgiler[k].Deger = renkler[k].Cizgi;
                Sistem.Cizgiler[k].ActiveBool = renkler[k].CizgiAcik;
            }

            foreach (var r in renkler)
            {
                if (s.Ftrend_NoktalarıAcKapa && r.NoktaAcik)
                {
                    // The last bar's point only, or every point with "Geçmiş Noktalarıda Göster".
                    for (int i = s.Ftrend_NoktalariCizgiOlarakAcKapa ? 0 : son; i <= son; i++)
                    {
                        if (!MathEx.IsNum(r.Nokta[i])) continue;
                        // The gray point may take the close's side: lime above it, red below.
                        Color renk = r.Ad == "Gri" && s.Ftrend_GriNoktaYukselenDusenRenk
                            ? (gv.C[i] > r.Nokta[i] ? Color.Lime : gv.C[i] < r.Nokta[i] ? Color.Red : r.Renk)
                            : r.Renk;
                        Sistem.YaziEkle("•", 1, i, r.Nokta[i], renk, "Bold", 8);
                    }
                }
                if (s.Ftrend_NoktaDegeriAcKApa && MathEx.IsNum(r.Nokta[son]))
                    Sistem.YaziEkle($"{r.Ad} Nokta: {r.Nokta[son]:0.##}", 1, n + 1, r.Nokta[son], r.Renk, "Tahoma", 8);
                if (s.Ftrend_CizgilerinDurumuAcKapa && r.CizgiAcik && MathEx.IsNum(r.Cizgi[son]))
                    Sistem.YaziEkle($"{r.Ad}: {r.Yon[son]} {r.Sayac[son]} bar, fiyat {r.Durum[son]}", 1, n + 1, r.Cizgi[son], r.Renk, "Tahoma", 8);
            }

            if (s.Ftrend_BenzerlikAcKapa)
            {
                // Past bars with the same three directions and the same place of the close against
                // the three lines; the arrow tells how the next two closes went from there.
                for (int b = 0; b < n - 3; b++)
                {
                    if (renkler.Any(r => r.Yon[b] == "" || r.Yon[b] != r.Yon[son] || r.Durum[b] != r.Durum[son])) continue;
                    float degisim = (gv.C[b + 1] + gv.C[b + 2]) / 2f - gv.C[b];
                    if (degisim > 0) Sistem.YaziEkle("▲", 1, b, gv.L[b], Color.Lime, "Bold", 10);
                    else if (degisim < 0) Sistem.YaziEkle("▼", 1, b, gv.H[b], Color.Red, "Bold", 10);
                }
            }
        }

        /// <summary>
        /// Draws one mini chart per entry in periyotlar, each at a vertical slot given by its
        /// position in the list. When automatic mode is on, the passed periods are replaced by the
        /// set derived from Sistem.Periyot.
        /// </summary>
        public static void CizMiniChartOverlay(dynamic Sistem, GrafikVerileri gvAna, GrafikServisi servis, params string[] periyotlar)
        {
            try
            {
                if (Settings.Default.Ftrend_OtoPeriyotAcKapa)
                {
                    // Drawn from the oldest to the newest; the saved selections keep the set's
                    // own order.
                    var otoSet = PeriyotHelper.GetOtoSet(Sistem.Periyot);
                    periyotlar = ((string[])otoSet).Reverse().ToArray();
                    Settings.Default.Ftrend_MultiPeriyot1Secimi = (string)otoSet[0];
                    Settings.Default.Ftrend_MultiPeriyot2Secimi = (string)otoSet[1];
                    Settings.Default.Ftrend_MultiPeriyot3Secimi = (string)otoSet[2];
                    Settings.Default.Ftrend_MultiPeriyot4Secimi = (string)otoSet[3];
                    Settings.Default.Save();
                }

                int yCounter = 0; // 0 = En eski kutu, 3 = En yeni kutu
                foreach (string p in periyotlar)
                {
                    CizMiniChartPeriyotOverlay(Sistem, gvAna, servis, p, yCounter);
                    yCounter++;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Draws one period's Ftrend in its quarter of the indicator panel: the close and the
        /// shown lines of its newest bars on one scale (their lowest to highest value), the close
        /// coloured by TrendYön when "Bar Renk Trend Yön" is on, and the three directions at the
        /// right.
        /// </summary>
        private static void CizMiniChartPeriyotOverlay(dynamic Sistem, GrafikVerileri gvAna, GrafikServisi servis, string periyot, int yCounter)
        {
            GrafikVerileri gv = servis.GrafikVerileriniAl(Sistem, Sistem.Sembol, periyot, 500);
            FtrendVerileri f = Hesapla(Sistem, gv);
            int adet = Math.Min(TrendYon.MiniBarSayisi, Math.Min(gv.BarSayisi, gvAna.BarSayisi));
            if (adet < 2) return;

            var s = Settings.Default;
            int panel = TrendYon.GostergePaneli();
            TrendYon.MiniPanelOlcegi(Sistem, gvAna.BarSayisi);
            float alt = TrendYon.MiniKutuAlt(yCounter);
            int x0 = gvAna.BarSayisi - adet, i0 = gv.BarSayisi - adet, sonX = gvAna.BarSayisi - 1, son = gv.BarSayisi - 1;
            var seriler = new[] { (gv.C, Color.White, true), (f.GriCizgi, Color.Gray, s.Ftrend_GriCizgiGoster), (f.FusyaCizgi, Color.Fuchsia, s.Ftrend_FusyaCizgiGoster), (f.TurkuazCizgi, Color.Turquoise, s.Ftrend_TurkuazCizgiGoster) };
            var degerler = seriler.Where(x => x.Item3).SelectMany(x => x.Item1.Skip(i0)).Where(MathEx.IsNum).ToList();
            float min = degerler.Min(), aralik = Math.Max(degerler.Max() - min, float.Epsilon);
            float Y(float deger) => alt + (deger - min) / aralik * TrendYon.MiniKutuYuksekligi;
            List<string> trendYon = s.Ftrend_BarRenkTrendYonOlsunMU ? TrendYon.HesaplaDetay(Sistem, gv).trendyonnedir : null;

            Sistem.DortgenCiz(panel, x0, alt, x0, alt + TrendYon.MiniKutuYuksekligi, sonX, alt + TrendYon.MiniKutuYuksekligi, sonX, alt, Color.DimGray, 1, 1, Color.FromArgb(25, Color.DimGray), 0, Color.DimGray);
            foreach (var (seri, renk, acik) in seriler)
            {
                if (!acik) continue;
                for (int k = 1; k < adet; k++)
                {
                    float once = seri[i0 + k - 1], simdi = seri[i0 + k];
                    if (!MathEx.IsNum(once) || !MathEx.IsNum(simdi)) continue;
                    Color cizgiRengi = seri == gv.C && trendYon != null ? TrendYon.DurumRengi(trendYon[i0 + k]) : renk;
                    Sistem.CizgiCiz(panel, x0 + k - 1, Y(once), x0 + k, Y(simdi), cizgiRengi, seri == gv.C ? 2 : 1, 1);
                }
            }
            Color yonRengi = f.GriYon[son] == "BOĞA" ? Color.Lime : f.GriYon[son] == "AYI" ? Color.Red : Color.Gray;
            Sistem.YaziEkle($"{periyot}: Gri {f.GriYon[son]} / Fuşya {f.FusyaYon[son]} / Turkuaz {f.TurkuazYon[son]}", panel, gvAna.BarSayisi, alt + TrendYon.MiniKutuYuksekligi / 2f, yonRengi, "Bold", 8);
        }
    }
}
