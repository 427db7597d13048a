/*
 * Adds or removes the current symbol, period and currency on the follow list kept by TakipServisi.
 * If no matching entry exists, a small modal dialog asks for LONG or SHORT. The latest close of
 * the asset and of a market series is then fetched and stored in a new entry stamped with the
 * current time. Otherwise the user confirms removal. The heart label then shows the new state:
 * filled and green or red while followed, hollow and gray after removal.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using ideal.Models;
using ideal.Services;

namespace ideal.Forms
{
    public partial class DetayForm : Form
    {
        private void ToggleTakipDurumu()
        {
            string sembol = _aktifSembol;
            string periyot = _periyot;
            // The same currency value is used for the lookup, for the new entry and for removal,
            // so all three refer to one entry.
            string paraBirimi = GetParaBirimiFromOranSembol(_oranSembol);

            // A stored entry with a null ParaBirimi is compared as "Orjinal", so such entries
            // still match when the derived currency is "Orjinal".
            if (!TakipServisi.TakipEdilenler.Any(x => x.Sembol == sembol && x.Periyot == periyot && (x.ParaBirimi ?? "Orjinal") == paraBirimi))
            {
                // Takip yönü seçimi
                using (Form frm = new Form())
                {
                    frm.Text = "Takip Yönü Seç";
                    frm.Size = new Size(260, 150);
                    frm.StartPosition = FormStartPosition.CenterParent;
                    frm.FormBorderStyle = FormBorderStyle.FixedDialog;
                    Label lbl = new Label() { Text = sembol + " (" + periyot + ") takip yönü:", AutoSize = true, Location = new Point(15, 15) };
                    Button btnLong = new Button() { Text = "LONG", Width = 70, Location = new Point(15, 50) };
                    Button btnShort = new Button() { Text = "SHORT", Width = 70, Location = new Point(95, 50) };
                    Button btnCancel = new Button() { Text = "Vazgeç", Width = 70, Location = new Point(175, 50) };
                    // Remains null unless LONG or SHORT is clicked; closing the window leaves the
                    // result other than OK, so nothing is added.
                    string secim = null;
                    // Setting DialogResult on a modal form closes it and makes ShowDialog return
                    // that value.
                    btnLong.Click += (ss, ee) => { secim = "LONG"; frm.DialogResult = DialogResult.OK; };
                    btnShort.Click += (ss, ee) => { secim = "SHORT"; frm.DialogResult = DialogResult.OK; };
                    btnCancel.Click += (ss, ee) => { frm.DialogResult = DialogResult.Cancel; };
                    frm.Controls.Add(lbl);
                    frm.Controls.Add(btnLong);
                    frm.Controls.Add(btnShort);
                    frm.Controls.Add(btnCancel);
                    if (frm.ShowDialog() == DialogResult.OK && !string.IsNullOrEmpty(secim))
                    {
                        decimal? marketFiyat = null;
                        decimal? sonFiyat = null;
                        // Varlık fiyatı
                        GrafikVerileri varlikVeri = null;
                        // When a ratio symbol is active, the overload taking _oranSembol is used,
                        // so the stored price belongs to that pairing.
                        if (!string.IsNullOrEmpty(_oranSembol))
                        {
                            varlikVeri = _grafikServisi.GrafikVerileriniAl(_sistem, sembol, _oranSembol, "G", 2, tarama: true);
                        }
                        else
                        {
                            varlikVeri = _grafikServisi.GrafikVerileriniAl(_sistem, sembol, "G", 2, tarama: true);
                        }
                        if (varlikVeri?.C != null && varlikVeri.C.Count > 0)
                        {
                            // The last element of C is taken as the latest close; with no data
                            // sonFiyat stays null and is stored as 0.
                            sonFiyat = Convert.ToDecimal(varlikVeri.C.Last());
                        }
                        // Market fiyatı (BIST100)
                        try
                        {
                            // A failure in this fetch is swallowed, leaving MarketFiyat null while
                            // the entry is still added.
                            var marketVeri = _grafikServisi.GrafikVerileriniAl(_sistem, "IMKBX'XU100", "G", 2, tarama: true);
                            if (marketVeri != null && marketVeri.C != null && marketVeri.C.Count > 0)
                                marketFiyat = Convert.ToDecimal(marketVeri.C[marketVeri.C.Count - 1]);
                        }
                        catch { }
                        TakipServisi.Ekle(new TakipKaydi
                        {
                            Sembol = sembol,
                            Periyot = periyot,
                            Yonu = secim,
                            SonFiyat = (decimal)(sonFiyat ?? 0),
                            Zaman = DateTime.Now,
                            Market = "IMKBX'XU100",
                            MarketFiyat = marketFiyat,
                            ParaBirimi = paraBirimi
                        });
                        _lblTakipKalp.Text = "♥";
                        // The heart colour encodes direction: LimeGreen for LONG, Red for SHORT.
                        _lblTakipKalp.ForeColor = secim == "LONG" ? Color.LimeGreen : Color.Red;
                    }
                }
            }
            else
            {
                var result = MessageBox.Show(sembol + " (" + periyot + ") takipten çıkarılsın mı?", "Onay", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result == DialogResult.Yes)
                {
                    // Removal uses the same symbol, period and currency key as the lookup above.
                    TakipServisi.Kaldir(sembol, periyot, paraBirimi);
                    _lblTakipKalp.Text = "♡";
                    _lblTakipKalp.ForeColor = Color.Gray;
                }
            }
        }
    }
}
