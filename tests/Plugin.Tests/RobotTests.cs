using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ideal.Domain;
using ideal.Models;
using ideal.Robot;
using Xunit;

namespace ideal.Tests
{
    public class RobotEvaluatorTests
    {
        private static List<Filtre> Filtreler(params string[] kosullar)
            => kosullar.Select((k, i) => new Filtre { Ad = "f" + i, Kosul = k }).ToList();

        private static List<SistemSonDeger> Degerler(params (string sistem, string ad, object deger)[] x)
            => x.Select(d => new SistemSonDeger { SistemAdi = d.sistem, DegerAdi = d.ad, Deger = d.deger, Periyot = "G" }).ToList();

        [Fact]
        public void AraliktakiDegerSinyalVerir()
        {
            var filtre = Filtreler("{\"fiyat_Kapanis\":{\"Item1\":\"10\",\"Item2\":\"20,5\"}}");

            Assert.True(RobotEvaluator.UyarMiFiltreBazli(null, "IMKBH'EREGL", filtre, Degerler(("fiyat", "Kapanis", 20.5m)), true, false));
            Assert.False(RobotEvaluator.UyarMiFiltreBazli(null, "IMKBH'EREGL", filtre, Degerler(("fiyat", "Kapanis", 20.6m)), true, false));
        }

        [Fact]
        public void DegerYoksaSinyalYok()
        {
            var filtre = Filtreler("{\"fiyat_Kapanis\":{\"Item1\":\"10\",\"Item2\":\"\"}}");

            Assert.False(RobotEvaluator.UyarMiFiltreBazli(null, "IMKBH'EREGL", filtre, Degerler(("fiyat", "Acilis", 12m)), true, false));
        }

        [Fact]
        public void KosullarFiltreIcindeVeYaDaVeyaIleBaglanir()
        {
            var filtre = Filtreler("{\"fiyat_Kapanis\":{\"Item1\":\"10\",\"Item2\":\"\"},\"trendyon_trendyonnedir\":{\"Item1\":\"AYI,AYI KARARSIZ\",\"Item2\":\"\"}}");
            var degerler = Degerler(("fiyat", "Kapanis", 15m), ("trendyon", "trendyonnedir", "BOĞA"));

            Assert.False(RobotEvaluator.UyarMiFiltreBazli(null, "IMKBH'EREGL", filtre, degerler, true, false));
            Assert.True(RobotEvaluator.UyarMiFiltreBazli(null, "IMKBH'EREGL", filtre, degerler, false, false));
        }

        [Fact]
        public void BozukKriterAtlanirDigerFiltreKararVerir()
        {
            var filtreler = Filtreler("{bozuk", "{\"fiyat_Kapanis\":{\"Item1\":\"10\",\"Item2\":\"\"}}");
            var degerler = Degerler(("fiyat", "Kapanis", 15m));

            Assert.True(RobotEvaluator.UyarMiFiltreBazli(null, "IMKBH'EREGL", filtreler, degerler, true, false));
            Assert.False(RobotEvaluator.UyarMiFiltreBazli(null, "IMKBH'EREGL", Filtreler("{bozuk"), degerler, true, false));
        }

        [Fact]
        public void BozukSistemGetirListesiSinyalVermez()
        {
            var filtre = Filtreler("{\"BASIC_SISTEMGETIR\":{\"Item1\":\"[{bozuk\",\"Item2\":\"\"}}");
            var degerler = Degerler(("SISTEMGETIR", "X_C0", 5m));

            Assert.False(RobotEvaluator.UyarMiFiltreBazli(null, "IMKBH'EREGL", filtre, degerler, true, false));
        }
    }
}
