/*
 * These tests drive TradeWorkspaceForm and its settings dialogs. They cover mode-3 scoring of
 * trend samples against a target with tolerances and AND/OR modes, and the mode-2 ledger that
 * turns AL/SAT/FLAT signals into rows and a balance. They also cover a private rate-symbol
 * resolver, the quick symbol search, and settings and UI state saved to files in WELROVIO. Each
 * form gets a new cxSistem, market IMKBH, symbol EREGL and period G, and is disposed in a using
 * block. Saved settings are checked after that block ends. Tests that tick saved controls set them
 * back in finally.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ideal.GrafikAyarlar;
using ideal.TradeWorkspace;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ideal.Tests
{
    /// <summary>
    /// This class shares the collection because it writes workspace and settings files into
    /// WELROVIO.
    /// </summary>
    [Collection("WELROVIO klasoru")]
    public class TradeWorkspaceTests
    {
        private static TradeWorkspaceForm YeniForm()
        {
            return new TradeWorkspaceForm(new cxSistem(), "IMKBH", "IMKBH'EREGL", "G");
        }

        /// <summary>
        /// The whole control tree is walked depth first, with each parent before its children.
        /// </summary>
        private static IEnumerable<Control> Tumu(Control kok)
        {
            foreach (Control c in kok.Controls)
            {
                yield return c;
                foreach (Control alt in Tumu(c))
                    yield return alt;
            }
        }

        /// <summary>
        /// First throws when no control has that exact text, so a lookup also works as an
        /// assertion.
        /// </summary>
        private static T Bul<T>(Control kok, string metin) where T : Control
        {
            return Tumu(kok).OfType<T>().First(x => x.Text == metin);
        }

        /// <summary>
        /// Only the TrendYön line value, direction and Ftrend grey-point distance are set, each in
        /// text and in numeric form.
        /// </summary>
        private static TradeWorkspaceForm.Mode3TrendYonSample Ornek(double cizgi, string yon, double griNoktaUzaklik)
        {
            return new TradeWorkspaceForm.Mode3TrendYonSample
            {
                Cizgi = cizgi.ToString(),
                CizgiValue = cizgi,
                Yonu = yon,
                GriNokta = new TradeWorkspaceForm.Mode3FtrendSeriesSample { DegereUzaklik = griNoktaUzaklik.ToString(), DegereUzaklikValue = griNoktaUzaklik }
            };
        }

        [Fact]
        public void BenzerlikDegerToleransiHedefinYuzdesidir()
        {
            using (var form = YeniForm())
            {
                var hedef = Ornek(50, "BOGA", 0);

                // 3 % of 50 is 1.5: 51.4 is a match, 51.6 a miss.
                Assert.True(form.TryScoreMode3TrendYonWithTolerance(hedef, Ornek(51.4, "AYI", 0), true, false, false, false, false, 3m, 0m, true, out int secilen, out int skor, out string detay));
                // The candidate's direction differs, but only the line-value criterion is
                // selected, giving one selected criterion and a score of one.
                Assert.Equal(1, secilen);
                Assert.Equal(1, skor);
                Assert.Contains("TrendYön_Çizgi Değeri", detay);
                // 51.6 lies outside 48.5..51.5.
                Assert.False(form.TryScoreMode3TrendYonWithTolerance(hedef, Ornek(51.6, "BOGA", 0), true, false, false, false, false, 3m, 0m, true, out _, out _, out _));
            }
        }

        [Fact]
        public void VeModuHerKriteriVeyaModuEnAzBirini()
        {
            using (var form = YeniForm())
            {
                var hedef = Ornek(50, "BOGA", 0);
                var aday = Ornek(50, "AYI", 0);

                // Two criteria are selected and only the equal line value matches. With the last
                // argument true (VE), the other miss makes it fail.
                Assert.False(form.TryScoreMode3TrendYonWithTolerance(hedef, aday, true, false, true, false, false, 0m, 0m, true, out _, out _, out _));
                Assert.True(form.TryScoreMode3TrendYonWithTolerance(hedef, aday, true, false, true, false, false, 0m, 0m, false, out int secilen, out int skor, out _));
                // In VEYA mode the result passes with 2 criteria selected and 1 met.
                Assert.Equal(2, secilen);
                Assert.Equal(1, skor);
                // Nothing shared at all is no result, even in VEYA.
                Assert.False(form.TryScoreMode3TrendYonWithTolerance(hedef, Ornek(90, "AYI", 0), true, false, true, false, false, 0m, 0m, false, out _, out _, out _));
            }
        }

        [Fact]
        public void FtrendUzakligiMutlakToleranslaKarsilastirilir()
        {
            using (var form = YeniForm())
            {
                // The criterion is ticked as the user ticks it, in the criteria popup; ticks are
                // saved with the workspace, so it is cleared again at the end.
                var kriter = Bul<CheckBox>(form, "Ftrend_GriNokta_DeğereUzaklık%");
                kriter.Checked = true;
                try
                {
                    var hedef = Ornek(50, "BOGA", 2.5);

                    // The distance is already a percentage: tolerance 0.3 accepts 2.2 to 2.8.
                    Assert.True(form.TryScoreMode3TrendYonWithTolerance(hedef, Ornek(50, "BOGA", 2.75), false, false, false, false, false, 0m, 0.3m, true, out int secilen, out int skor, out string detay));
                    // All five bool flags are false, so the ticked checkbox is the only selected
                    // criterion.
                    Assert.Equal(1, secilen);
                    Assert.Contains("Ftrend_GriNokta_DegereUzaklik", detay);
                    // 2.85 is 0.35 away from 2.5, which is beyond the 0.3 tolerance.
                    Assert.False(form.TryScoreMode3TrendYonWithTolerance(hedef, Ornek(50, "BOGA", 2.85), false, false, false, false, false, 0m, 0.3m, true, out _, out _, out _));
                    // A candidate without Ftrend data does not match a ticked Ftrend criterion.
                    Assert.False(form.TryScoreMode3TrendYonWithTolerance(hedef, new TradeWorkspaceForm.Mode3TrendYonSample(), false, false, false, false, false, 0m, 0.3m, false, out _, out _, out _));
                }
                finally
                {
                    kriter.Checked = false;
                }
            }
        }

        // Feeds the signals bar by bar (bar numbers 1, 2, ...) into a ledger that starts flat with
        // 100000 and a 0.04 % commission.
        private static (List<TradeWorkspaceForm.Mode2PerformanceRow> Satirlar, string Pozisyon, decimal Bakiye) Defter(
            TradeWorkspaceForm.Mode2PerformanceTradeModel model, params (decimal Fiyat, string Sinyal)[] sinyaller)
        {
            var satirlar = new List<TradeWorkspaceForm.Mode2PerformanceRow>();
            // The ledger state is passed by ref to each call. A girisBar of -1 means no open
            // position.
            decimal bakiye = 100000m, giris = 0m, adet = 0m;
            string pozisyon = "FLAT";
            int girisBar = -1;
            using (var form = YeniForm())
            {
                for (int i = 0; i < sinyaller.Length; i++)
                    form.ApplyMode2PerformanceSignal(satirlar, ref bakiye, ref pozisyon, ref giris, ref adet, ref girisBar, sinyaller[i].Fiyat, i + 1, 0.0004m, model, sinyaller[i].Sinyal);
            }
            return (satirlar, pozisyon, bakiye);
        }

        [Fact]
        public void DefterLongAcarSatIleTersineDonerFlatIleKapatir()
        {
            // The second AL adds no row because the position is already long. SAT at 55 closes the
            // long and opens a short, and FLAT at 45 closes it.
            var defter = Defter(TradeWorkspaceForm.Mode2PerformanceTradeModel.LongShortFlat, (50m, "AL"), (52m, "AL"), (55m, "SAT"), (45m, "FLAT"));

            Assert.Equal(new[] { "Long Aç", "Long Kapat", "Short Aç", "Short Kapat" }, defter.Satirlar.Select(x => x.Islem).ToArray());
            // 2000 units bought at 50 (commission 40) and sold at 55 (commission 44).
            Assert.Equal(109916m, defter.Satirlar[1].Bakiye);
            // A short opened at 55 and closed at 45 ends in profit.
            Assert.True(defter.Satirlar[3].NetKarZarar > 0m);
            Assert.Equal("FLAT", defter.Pozisyon);
        }

        [Fact]
        public void LongFlatModelindeSatShortAcmaz()
        {
            // SAT while flat opens nothing. AL at 50 opens a long, and SAT at 45 closes it at a
            // loss without going short.
            var defter = Defter(TradeWorkspaceForm.Mode2PerformanceTradeModel.LongFlat, (50m, "SAT"), (50m, "AL"), (45m, "SAT"));

            Assert.Equal(new[] { "Long Aç", "Long Kapat" }, defter.Satirlar.Select(x => x.Islem).ToArray());
            Assert.Equal("FLAT", defter.Pozisyon);
            Assert.True(defter.Bakiye < 100000m);
        }

        [Fact]
        public void ParaBirimiKendiOranSemboluyleBolunur()
        {
            // The method is private and static, so it is reached through reflection.
            var oran = typeof(TradeWorkspaceChartHost).GetMethod("ResolveOranSembol", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal("KIYM'GLD", oran.Invoke(null, new object[] { "ALTIN" }));
            Assert.Equal("KIYM'SLV", oran.Invoke(null, new object[] { "GÜMÜŞ" }));
        }

        [Fact]
        public void KatmanAyarPencereleriDegisikligiDosyayaYazar()
        {
            // The dialog starts from default Ftrend settings. Ticking the box is saved, and Load
            // reads it back.
            using (var dialog = new TradeWorkspaceFtrendSettingsForm(WorkspaceTheme.Dark, TradeWorkspaceFtrendSettings.CreateDefault()))
            {
                Bul<CheckBox>(dialog, "Fusya Cizgi Goster").Checked = true;
            }
            Assert.True(TradeWorkspaceFtrendSettingsStore.Load().FusyaCizgiAcik);

            // Taking the opposite of the current value proves a write happens whatever the
            // starting state.
            bool kisaPivotlar = !TradeWorkspacePivot1453SettingsStore.Current.KisaPivotlarGoster;
            using (var dialog = new TradeWorkspacePivot1453AyarlarForm(WorkspaceTheme.Light))
            {
                Bul<CheckBox>(dialog, "Kısa Pivotları Göster").Checked = kisaPivotlar;
            }
            Assert.Equal(kisaPivotlar, TradeWorkspacePivot1453SettingsStore.Load().KisaPivotlarGoster);
        }

        [Fact]
        public void HizliSembolAramasindanSonraPencereKapanir()
        {
            using (var form = YeniForm())
            {
                form.Show();
                // Typing on the workspace opens the quick symbol search; Enter in its box picks the
                // first match and hides the popup, which stays the form's until the form closes.
                var tusBasildi = typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance);
                foreach (char harf in "THY")
                    tusBasildi.Invoke(form, new object[] { new KeyPressEventArgs(harf) });
                // The search popup is the form's only owned form and has one TextBox.
                var kutu = Tumu(form.OwnedForms.Single()).OfType<TextBox>().Single();
                typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(kutu, new object[] { new KeyEventArgs(Keys.Enter) });
                // Bul throws if no THYAO label exists, so this line checks that the first match
                // was picked.
                Bul<Label>(form, "THYAO");

                form.Close();
                // Closing a shown form disposes it.
                Assert.True(form.IsDisposed);
            }
        }

        [Fact]
        public void ArayuzDurumuKaydedilirVeYeniPenceredeGeriGelir()
        {
            using (var form = YeniForm())
            {
                // These ticks are made on one form and are saved when it is disposed.
                Bul<CheckBox>(form, "TrendYön_Yönü").Checked = true;
                Bul<RadioButton>(form, "VEYA").Checked = true;
            }

            // The UI state file is read back to check the saved values.
            string dosya = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "WELROVIO", "tradeworkspace_ui_state.json");
            var kayit = JObject.Parse(File.ReadAllText(dosya));
            Assert.True((bool)kayit["Mode3Criteria"]["TrendYön_Yönü"]);
            // When Mode3ScanModeAnd is false, VEYA is the saved mode.
            Assert.False((bool)kayit["Mode3ScanModeAnd"]);

            using (var form = YeniForm())
            {
                try
                {
                    Assert.True(Bul<CheckBox>(form, "TrendYön_Yönü").Checked);
                    Assert.True(Bul<RadioButton>(form, "VEYA").Checked);
                }
                finally
                {
                    // VE and the unticked box are restored so the saved state returns to its
                    // defaults.
                    Bul<RadioButton>(form, "VE").Checked = true;
                    Bul<CheckBox>(form, "TrendYön_Yönü").Checked = false;
                }
            }
        }
    }
}
