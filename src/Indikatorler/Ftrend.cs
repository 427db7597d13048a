/*
 * Builds a three-level trend indicator from bar data. Averaged and smoothed price series are
 * combined with an ATR series at three multipliers, which produces a gray, a fuchsia and a
 * turquoise line, each with point, direction and counter series. A per-bar pass then records where
 * the close sits against each line and point, and how far away it is in percent. The latest-bar
 * states and the slope counters are read from those lists. Every intermediate list has one entry
 * per bar, so index i means the same bar in every series.
 */
using System.Collections.Generic;
using System.Linq;
using ideal.Models;

namespace ideal.Indikatorler
{
    public static partial class Ftrend
    {
        /// <summary>
        /// a is the smoothing length used for every EmaPine call. atrLen feeds AtrPine. The three
        /// multipliers feed the gray, fuchsia and turquoise outputs in that order. Sistem is only
        /// passed on to FunCore.
        /// </summary>
        public static FtrendVerileri Hesapla(dynamic Sistem, GrafikVerileri gv,
            int a = 8, int atrLen = 115, float atrmulti1 = 1f, float atrmulti2 = 2.5f, float atrmulti3 = 4.5f)
        {
            int count = gv.BarSayisi;
            FtrendVerileri sonuc = new FtrendVerileri();
            // With zero bars the result comes back with nothing filled in. Without this guard, the
            // lastIdx reads further down would index -1.
            if (count == 0) return sonuc;

            // These lists are pre-filled with zeros so the loops below can assign by index; a List
            // indexer throws when the list has no element at that position.
            List<float> ohlc4 = Enumerable.Repeat(0f, count).ToList();
            List<float> oncekiHaOpen = Enumerable.Repeat(0f, count).ToList();
            List<float> oncekiEma1 = Enumerable.Repeat(0f, count).ToList();
            List<float> ortaDeger = Enumerable.Repeat(0f, count).ToList();
            List<float> ustGirdi = Enumerable.Repeat(0f, count).ToList();
            List<float> altGirdi = Enumerable.Repeat(0f, count).ToList();

            for (int i = 0; i < count; i++)
            {
                // For example, O=10, H=12, L=9 and C=11 give 42/4 = 10.5.
                ohlc4[i] = (gv.O[i] + gv.H[i] + gv.L[i] + gv.C[i]) / 4f;
            }
            List<float> ema1 = EmaPine(ohlc4, a);
            List<float> haOpen = EmaPine(gv.O, a);
            for (int i = 0; i < count; i++)
            {
                // Bar 0 has no previous bar, so it takes its own value. Later bars pass the
                // previous and current values to Safe.
                oncekiHaOpen[i] = i > 0 ? Safe(haOpen[i - 1], haOpen[i]) : haOpen[i];
                oncekiEma1[i] = i > 0 ? Safe(ema1[i - 1], ema1[i]) : ema1[i];
            }
            for (int i = 0; i < count; i++)
                ortaDeger[i] = (oncekiHaOpen[i] + oncekiEma1[i]) / 2f;
            List<float> esmavg = EmaPine(ortaDeger, a);
            for (int i = 0; i < count; i++)
            {
                // The upper input is the largest of high, esmavg and ema1. For example, H=12,
                // esmavg=11 and ema1=13 give 13.
                float hMax = gv.H[i] > esmavg[i] ? gv.H[i] : esmavg[i];
                ustGirdi[i] = hMax > ema1[i] ? hMax : ema1[i];
            }
            List<float> upin = EmaPine(ustGirdi, a);
            for (int i = 0; i < count; i++)
            {
                // The mirror of the upper input: the smallest of low, esmavg and ema1.
                float lMin = gv.L[i] < esmavg[i] ? gv.L[i] : esmavg[i];
                altGirdi[i] = lMin < ema1[i] ? lMin : ema1[i];
            }
            List<float> dnin = EmaPine(altGirdi, a);
            List<float> atrHesap = AtrPine(gv.H, gv.L, gv.C, atrLen);

            // All three calls get identical series and differ only in the multiplier.
            var b1 = FunCore(Sistem, esmavg, ema1, upin, dnin, atrHesap, atrmulti1);
            var b2 = FunCore(Sistem, esmavg, ema1, upin, dnin, atrHesap, atrmulti2);
            var b3 = FunCore(Sistem, esmavg, ema1, upin, dnin, atrHesap, atrmulti3);
            sonuc.GriCizgi = b1.Supt;
            sonuc.FusyaCizgi = b2.Supt;
            sonuc.TurkuazCizgi = b3.Supt;

            sonuc.ShortBand1 = b1.ShortBand;
            sonuc.LongBand1 = b1.LongBand;
            sonuc.NewShortBand1 = b1.NewShort;
            sonuc.NewLongBand1 = b1.NewLong;
            sonuc.ShortBand2 = b2.ShortBand;
            sonuc.LongBand2 = b2.LongBand;
            sonuc.NewShortBand2 = b2.NewShort;
            sonuc.NewLongBand2 = b2.NewLong;
            sonuc.ShortBand3 = b3.ShortBand;
            sonuc.LongBand3 = b3.LongBand;
            sonuc.NewShortBand3 = b3.NewShort;
            sonuc.NewLongBand3 = b3.NewLong;

            // t, u and v hold the gray, fuchsia and turquoise point and direction results. Each
            // direction series also drives its own counter.
            var t = HesaplaNoktaYon(b1.ShortBand, b1.LongBand, b1.Supt);
            sonuc.GriNokta = t.Nokta;
            sonuc.GriYon = t.Yon;
            sonuc.GriSayac = HesaplaSuptSayac(t.Yon);

            var u = HesaplaNoktaYon(b2.ShortBand, b2.LongBand, b2.Supt);
            sonuc.FusyaNokta = u.Nokta;
            sonuc.FusyaYon = u.Yon;
            sonuc.FusyaSayac = HesaplaSuptSayac(u.Yon);

            var v = HesaplaNoktaYon(b3.ShortBand, b3.LongBand, b3.Supt);
            sonuc.TurkuazNokta = v.Nokta;
            sonuc.TurkuazYon = v.Yon;
            sonuc.TurkuazSayac = HesaplaSuptSayac(v.Yon);

            sonuc.GriNoktaBogaSayac = HesaplaNoktaBogaSayac(t.Nokta, t.Yon);
            sonuc.GriNoktaAyiSayac = HesaplaNoktaAyiSayac(t.Nokta, t.Yon);
            sonuc.FusyaNoktaBogaSayac = HesaplaNoktaBogaSayac(u.Nokta, u.Yon);
            sonuc.FusyaNoktaAyiSayac = HesaplaNoktaAyiSayac(u.Nokta, u.Yon);
            sonuc.TurkuazNoktaBogaSayac = HesaplaNoktaBogaSayac(v.Nokta, v.Yon);
            sonuc.TurkuazNoktaAyiSayac = HesaplaNoktaAyiSayac(v.Nokta, v.Yon);

            // Fiyat cizgi/nokta durumu
            sonuc.FiyatGriNoktaDurum.Clear();
            sonuc.FiyatFusyaNoktaDurum.Clear();
            sonuc.FiyatTurkuazNoktaDurum.Clear();
            sonuc.FiyatGriCizgiDurum.Clear();
            sonuc.FiyatFusyaCizgiDurum.Clear();
            sonuc.FiyatTurkuazCizgiDurum.Clear();
            // Yuzde uzaklik listeleri
            sonuc.FiyatGriCizgiYuzdeUzaklik.Clear();
            sonuc.FiyatFusyaCizgiYuzdeUzaklik.Clear();
            sonuc.FiyatTurkuazCizgiYuzdeUzaklik.Clear();
            sonuc.FiyatGriNoktaYuzdeUzaklik.Clear();
            sonuc.FiyatFusyaNoktaYuzdeUzaklik.Clear();
            sonuc.FiyatTurkuazNoktaYuzdeUzaklik.Clear();
            for (int i = 0; i < count; i++)
            {
                sonuc.FiyatGriNoktaDurum.Add(HesaplaFiyatNoktaNeresindeBar(gv.C, t.Nokta, i));
                sonuc.FiyatFusyaNoktaDurum.Add(HesaplaFiyatNoktaNeresindeBar(gv.C, u.Nokta, i));
                sonuc.FiyatTurkuazNoktaDurum.Add(HesaplaFiyatNoktaNeresindeBar(gv.C, v.Nokta, i));
                sonuc.FiyatGriCizgiDurum.Add(HesaplaFiyatCizgiNeresindeBar(gv.C, sonuc.GriCizgi, i));
                sonuc.FiyatFusyaCizgiDurum.Add(HesaplaFiyatCizgiNeresindeBar(gv.C, sonuc.FusyaCizgi, i));
                sonuc.FiyatTurkuazCizgiDurum.Add(HesaplaFiyatCizgiNeresindeBar(gv.C, sonuc.TurkuazCizgi, i));

                float kap = gv.C[i];
                // Signed percent distance of the line from the close. A line at 105 with a close
                // of 100 gives +5, and a line below the close gives a negative value. A zero close
                // yields 0 instead of dividing by zero.
                sonuc.FiyatGriCizgiYuzdeUzaklik.Add(kap != 0 ? (sonuc.GriCizgi[i] - kap) / kap * 100f : 0f);
                sonuc.FiyatFusyaCizgiYuzdeUzaklik.Add(kap != 0 ? (sonuc.FusyaCizgi[i] - kap) / kap * 100f : 0f);
                sonuc.FiyatTurkuazCizgiYuzdeUzaklik.Add(kap != 0 ? (sonuc.TurkuazCizgi[i] - kap) / kap * 100f : 0f);
                sonuc.FiyatGriNoktaYuzdeUzaklik.Add(kap != 0 ? (sonuc.GriNokta[i] - kap) / kap * 100f : 0f);
                sonuc.FiyatFusyaNoktaYuzdeUzaklik.Add(kap != 0 ? (sonuc.FusyaNokta[i] - kap) / kap * 100f : 0f);
                sonuc.FiyatTurkuazNoktaYuzdeUzaklik.Add(kap != 0 ? (sonuc.TurkuazNokta[i] - kap) / kap * 100f : 0f);
            }

            // This index is valid because the empty case returned early. The latest-bar fields
            // copy the last entry of each per-bar list.
            int lastIdx = count - 1;
            sonuc.FiyatGriNoktaNeresinde = sonuc.FiyatGriNoktaDurum[lastIdx];
            sonuc.FiyatFusyaNoktaNeresinde = sonuc.FiyatFusyaNoktaDurum[lastIdx];
            sonuc.FiyatTurkuazNoktaNeresinde = sonuc.FiyatTurkuazNoktaDurum[lastIdx];
            sonuc.FiyatGriCizgiNeresinde = sonuc.FiyatGriCizgiDurum[lastIdx];
            sonuc.FiyatFusyaCizgiNeresinde = sonuc.FiyatFusyaCizgiDurum[lastIdx];
            sonuc.FiyatTurkuazCizgiNeresinde = sonuc.FiyatTurkuazCizgiDurum[lastIdx];

            // Each line goes through TrendVeSayac_OncekiBar with false. Each point series goes
            // through a separate helper, TrendVeSayac_NoktaSonGecerli. The helper returns a tuple
            // whose first item is stored as the slope and whose second item is stored as its
            // counter.
            var grEg = TrendVeSayac_OncekiBar(sonuc.GriCizgi, false);
            sonuc.GriCizgiEgim = grEg.Item1;
            sonuc.GriCizgiEgimSayac = grEg.Item2;
            var fuEg = TrendVeSayac_OncekiBar(sonuc.FusyaCizgi, false);
            sonuc.FusyaCizgiEgim = fuEg.Item1;
            sonuc.FusyaCizgiEgimSayac = fuEg.Item2;
            var tuEg = TrendVeSayac_OncekiBar(sonuc.TurkuazCizgi, false);
            sonuc.TurkuazCizgiEgim = tuEg.Item1;
            sonuc.TurkuazCizgiEgimSayac = tuEg.Item2;
            var gnEg = TrendVeSayac_NoktaSonGecerli(sonuc.GriNokta);
            sonuc.GriNoktaEgim = gnEg.Item1;
            sonuc.GriNoktaEgimSayac = gnEg.Item2;
            var fnEg = TrendVeSayac_NoktaSonGecerli(sonuc.FusyaNokta);
            sonuc.FusyaNoktaEgim = fnEg.Item1;
            sonuc.FusyaNoktaEgimSayac = fnEg.Item2;
            var tnEg = TrendVeSayac_NoktaSonGecerli(sonuc.TurkuazNokta);
            sonuc.TurkuazNoktaEgim = tnEg.Item1;
            sonuc.TurkuazNoktaEgimSayac = tnEg.Item2;

            return sonuc;
        }
    }
}
