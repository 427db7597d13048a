/*
 * Tests the demo licence check's rejections and the JSON storage of filters and preset filters in
 * a WELROVIO folder under the base directory. The filter tests write real files there, so the
 * collection keeps them from running alongside each other.
 */
using System.Collections.Generic;
using System.IO;
using ideal.Domain;
using Xunit;

namespace ideal.Tests
{
    public class DemoLisansTests
    {
        [Fact]
        public async System.Threading.Tasks.Task BosKullaniciAdiReddedilir()
        {
            // A username of only spaces counts as empty.
            var r = await DemoLisans.CheckCachedAsync("  ", true);
            Assert.False(r.allowed);
            Assert.Equal("username empty", r.error);
        }

        [Fact]
        public async System.Threading.Tasks.Task BaglantiYokVeGraceYoksaReddedilir()
        {
            // Emptying the cache first stops an earlier cached answer from deciding this call.
            DemoLisans.ClearCache();
            var r = await DemoLisans.CheckCachedAsync("demo", false);
            Assert.False(r.allowed);
            Assert.Null(r.expires);
            Assert.Equal("no connection", r.error);
        }
    }

    [Collection("WELROVIO klasoru")]
    public class FiltreManagerTests
    {
        [Fact]
        public void FiltrelerKaydedilipOkunur()
        {
            var filtre = new Filtre { Ad = "Trend", Kosul = "TrendYon > 0", SembollerJson = "[\"IMKBH'EREGL\"]", PeriyotlarJson = "[\"G\"]" };
            FiltreManager.Kaydet(new List<Filtre> { filtre });

            var okunan = FiltreManager.Yukle();

            Assert.Single(okunan);
            Assert.Equal("TrendYon > 0", okunan[0].Kosul);
            Assert.Equal("[\"G\"]", okunan[0].PeriyotlarJson);
        }

        [Fact]
        public void HazirFiltreGuncelleAdaGoreYerindeDegistirir()
        {
            HazirFiltreManager.Kaydet(new List<Filtre> { new Filtre { Ad = "Boga", Kosul = "eski" }, new Filtre { Ad = "Ayi", Kosul = "x" } });

            // "BOGA" matches "Boga" regardless of case and replaces it at index 0, name included.
            // "Yatay" matches nothing, so it is appended after "Ayi".
            HazirFiltreManager.Guncelle(new Filtre { Ad = "BOGA", Kosul = "yeni" });
            HazirFiltreManager.Guncelle(new Filtre { Ad = "Yatay", Kosul = "z" });

            var liste = HazirFiltreManager.GetHazirFiltreler();
            Assert.Equal(new[] { "BOGA", "Ayi", "Yatay" }, liste.ConvertAll(f => f.Ad).ToArray());
            Assert.Equal("yeni", liste[0].Kosul);
        }

        [Fact]
        public void BozukDosyaBosListeVerir()
        {
            var yol = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "WELROVIO", "hazir_filtreler.json");
            // Saving an empty list first makes sure the folder exists, which File.WriteAllText
            // needs.
            HazirFiltreManager.Kaydet(new List<Filtre>());
            File.WriteAllText(yol, "{bozuk");
            // Unparseable JSON reads as an empty list rather than an exception.
            Assert.Empty(HazirFiltreManager.GetHazirFiltreler());
            // Updating a preset over an unreadable file fails and leaves the file as it was.
            Assert.ThrowsAny<System.Exception>(() => HazirFiltreManager.Guncelle(new Filtre { Ad = "Yeni" }));
            Assert.Equal("{bozuk", File.ReadAllText(yol));
        }
    }
}
