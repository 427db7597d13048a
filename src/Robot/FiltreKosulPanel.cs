/*
 * Builds a WinForms editor where the user ticks criteria from a sorted list on the left, and a
 * condition box appears on the right for each ticked criterion. A criterion found in the static
 * value map gets a checked list of allowed values. The two Zigzag formation criteria get an
 * editable value list. Every other criterion gets Min/Max text boxes. Ticking and unticking drive
 * AddKosul and RemoveKosul, which keep GroupBoxes, tagged with the criterion name, in step with
 * the inputlar dictionary. DerleKosullar must then be called to turn what is on screen into the
 * Kosullar dictionary, which callers read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

using ideal.Services;

namespace ideal.Robot

{
    public class FiltreKosulPanel : Panel
    {
        // UI’de oluşturduğun kriter listesi ve koşul panel’i
        private CheckedListBox clbKriterler;
        /// <summary>
        /// Right-hand container holding one GroupBox per ticked criterion; each GroupBox's Tag
        /// carries the criterion name, which add, remove and compile all use to find it.
        /// </summary>
        private Panel panelKosullar;

        /// <summary>
        /// Recovers the condition panel when the field is null or disposed by taking the first
        /// Panel inside Panel2 of the first SplitContainer among this control's direct children. If
        /// no split exists, the field is left as it was and may still be null.
        /// </summary>
        public void EnsureInitialized()
        {
            if (panelKosullar == null || panelKosullar.IsDisposed)
            {
                var split = this.Controls.OfType<SplitContainer>().FirstOrDefault();
                if (split != null)
                {
                    panelKosullar = split.Panel2.Controls.OfType<Panel>().FirstOrDefault();
                }
            }
        }
        /// <summary>
        /// Returns the field as it stands, so it can be null or disposed unless EnsureInitialized
        /// has run first.
        /// </summary>
        public Panel PanelKosullar
        {
            get { return panelKosullar; }
        }

        // Hangi kriter için hangi koşul var?
        // Örnek: { "trendyon_trendyonnedir": ("BOĞA,BOĞA KARARSIZ", "") }
        public Dictionary<string, (string deger, string unused)> Kosullar = new Dictionary<string, (string, string)>();
        /// <summary>
        /// Maps each ticked criterion to its Min/Max boxes. For list and Zigzag criteria the
        /// entries are new TextBoxes never placed on the form, so their Text stays empty;
        /// DerleKosullar reads these boxes only for groups without a CheckedListBox.
        /// </summary>
        private Dictionary<string, (TextBox minInput, TextBox maxInput)> inputlar = new Dictionary<string, (TextBox, TextBox)>();
        /// <summary>
        /// Hands out the same dictionary instance rather than a copy, so callers see live entries
        /// and can change them.
        /// </summary>
        public Dictionary<string, (TextBox minInput, TextBox maxInput)> KosulInputlari => inputlar;




        // Tüm kriterler için item listeleri
        private static readonly Dictionary<string, List<string>> _kriterItemMap =
    new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase)
    {
        ["trendyon_trendyonnedir"] = new List<string> {
        "BOĞA", "BOĞA KARARSIZ", "AYI", "AYI KARARSIZ",
        "AYI AŞIRI SATIŞ", "BOĞA AŞIRI ALIŞ"
    },
        ["trendyon_Modeller"] = new List<string> {
        "Boğa Devam Trendi", "Boğa Uzamış Düşüş", "Ayı Devam Trendi",
        "Ayı Uzamış Yükseliş", "ModelYok"
    },

        ["ftrend_GriNoktaFiyatDurum"] = new List<string> {
        "Yukarı Kırdı", "Altında",  "Üstünde", "Aşağı Kırdı", "ÖncekiBar Yukarı Kırdı", "ÖncekiBar Aşağı Kırdı"
        },
        ["ftrend_FusyaNoktaFiyatDurum"] = new List<string> {
              "Yukarı Kırdı", "Altında",  "Üstünde", "Aşağı Kırdı","ÖncekiBar Yukarı Kırdı", "ÖncekiBar Aşağı Kırdı"
      },
        ["ftrend_TurkuazNoktaFiyatDurum"] = new List<string> {
            "Yukarı Kırdı", "Altında",  "Üstünde", "Aşağı Kırdı","ÖncekiBar Yukarı Kırdı", "ÖncekiBar Aşağı Kırdı" },
        ["ftrend_GriCizgiFiyatDurum"] = new List<string> {
               "Yukarı Kırdı", "Altında",  "Üstünde", "Aşağı Kırdı" ,"ÖncekiBar Yukarı Kırdı", "ÖncekiBar Aşağı Kırdı"},
        ["ftrend_FusyaCizgiFiyatDurum"] = new List<string> {
              "Yukarı Kırdı", "Altında",
            "Üstünde", "Aşağı Kırdı","ÖncekiBar Yukarı Kırdı", "ÖncekiBar Aşağı Kırdı"
              },
        ["ftrend_TurkuazCizgiFiyatDurum"] = new List<string> {
             "Yukarı Kırdı", "Altında",  "Üstünde", "Aşağı Kırdı","ÖncekiBar Yukarı Kırdı", "ÖncekiBar Aşağı Kırdı" },

        ["ftrend_GriNoktaEgim"] = new List<string> {
            "Yükselen", "Düşen", "Yatay" },
        ["ftrend_FusyaNoktaEgim"] = new List<string> {
            "Yükselen", "Düşen", "Yatay" },
        ["ftrend_TurkuazNoktaEgim"] = new List<string> {
            "Yükselen", "Düşen", "Yatay" },
        ["ftrend_GriCizgiEgim"] = new List<string> {
             "Yükselen", "Düşen", "Yatay" },
        ["ftrend_FusyaCizgiEgim"] = new List<string> {
             "Yükselen", "Düşen", "Yatay" },
        ["ftrend_TurkuazCizgiEgim"] = new List<string> {
             "Yükselen", "Düşen", "Yatay" },

        ["ftrend_GriYon"] = new List<string> { "BOĞA", "AYI" },
        ["ftrend_FusyaYon"] = new List<string> { "BOĞA", "AYI" },
        ["ftrend_TurkuazYon"] = new List<string> { "BOĞA", "AYI" },

        ["pivot1453_Yön"] = new List<string> { "BOĞA", "Geçici BOĞA", "AYI", "Geçici AYI" },

        ["pivot1453_HangiANASeviyede"] = new List<string>
        {
            "Boğa 1.ANA Mavi Seviye", "Boğa 2.ANA Yeşil Seviye", "Boğa 3.ANA Gri Seviye", "Boğa 4.ANA Fuşya Seviye",
            "Boğa 5.ANA Turkuaz Seviye", "Boğa 6.ANA Yeşil Seviye", "Boğa 7.ANA Gri Seviye", "Boğa 8.ANA Fuşya Seviye",
            "Boğa 9.ANA Turkuaz Seviye", "Boğa 10.ANA Yeşil Seviye", "Boğa 11.ANA Gri Seviye", "Boğa 12.ANA Fuşya Seviye",
            "Boğa 13.ANA Turkuaz Seviye", "Boğa 14.ANA Yeşil Seviye", "Boğa 15.ANA Gri Seviye", "Boğa 16.ANA Fuşya Seviye",
            "Boğa 17.ANA Turkuaz Seviye",
            "Ayı 1.ANA Kırmızı Seviye", "Ayı 2.ANA Yeşil Seviye", "Ayı 3.ANA Gri Seviye", "Ayı 4.ANA Fuşya Seviye",
            "Ayı 5.ANA Turkuaz Seviye", "Ayı 6.ANA Yeşil Seviye", "Ayı 7.ANA Gri Seviye", "Ayı 8.ANA Fuşya Seviye",
            "Ayı 9.ANA Turkuaz Seviye", "Ayı 10.ANA Yeşil Seviye", "Ayı 11.ANA Gri Seviye", "Ayı 12.ANA Fuşya Seviye",
            "Ayı 13.ANA Turkuaz Seviye", "Ayı 14.ANA Yeşil Seviye", "Ayı 15.ANA Gri Seviye", "Ayı 16.ANA Fuşya Seviye",
            "Ayı 17.ANA Turkuaz Seviye"
        },


        ["pivot1453_AraVeAnaSeviyeOncekiBarKıranlar"] = new List<string>
{
    "Ana Seviye Yukarı Kırdı", "1.AraSeviye Yukarı Kırdı", "2.AraSeviye Yukarı Kırdı", "3.AraSeviye Yukarı Kırdı",
    "Ana Seviye Aşağı Kırdı", "1.AraSeviye Aşağı Kırdı", "2.AraSeviye Aşağı Kırdı", "3.AraSeviye Aşağı Kırdı"
},
        ["pivot1453_AraVeAnaSeviyeKıranlar"] = new List<string>
{
    "Ana Seviye Yukarı Kırdı", "1.AraSeviye Yukarı Kırdı", "2.AraSeviye Yukarı Kırdı", "3.AraSeviye Yukarı Kırdı",
    "Ana Seviye Aşağı Kırdı", "1.AraSeviye Aşağı Kırdı", "2.AraSeviye Aşağı Kırdı", "3.AraSeviye Aşağı Kırdı"
},

        ["pivot1453_HangiARASeviyede"] = new List<string>
        {
            "0.AraSeviye", "1.AraSeviye", "2.AraSeviye", "3.AraSeviye"
        },


        ["formasyon_FormasyonTrendi"] = new List<string>
        {
            "BOĞA", "AYI(stop)", "BOĞA(stop)", "AYI", "BOĞA(BozulmuşFormasyon)", "AYI(BozulmuşFormasyon)"
        },
        ["formasyon_HighT1iliski"] = new List<string>
        {
        "Altında", "Üstünde", "Eşit", "Yukarı kırdı", "Önceki bar yukarı kırdı"
        },
        ["formasyon_SonFiyatT1iliski"] = new List<string>
        {
            "Altında", "Üstünde", "Eşit", "Yukarı kırdı", "Aşağı kırdı", "Önceki bar yukarı kırdı", "Önceki bar aşağı kırdı"
        },
        ["formasyon_LowD1iliski"] = new List<string>
        {
            "Altında", "Üstünde", "Eşit", "Aşağı kırdı", "Önceki bar aşağı kırdı"
        },
        ["formasyon_SonFiyatD1iliski"] = new List<string>
        {
            "Altında", "Üstünde", "Eşit", "Aşağı kırdı", "Yukarı kırdı", "Önceki bar yukarı kırdı", "Önceki bar aşağı kırdı"
        },

        ["formasyon_Zigzag3"] = new List<string> {
        "BOĞA SİMETRİK ÜÇGEN", "BOĞA GENİŞLEYEN ÜÇGEN", "BOĞA DÜŞEN DARALAN KANAL", "BOĞA DÜŞEN GENİŞLEYEN KANAL",
        "BOĞA DÜŞEN PARALEL KANAL", "BOĞA YÜKSELEN DARALAN KANAL", "BOĞA YÜKSELEN GENİŞLEYEN KANAL", "BOĞA YÜKSELEN PARALEL KANAL",
        "BOĞA İKİLİ DİP İKİLİ TEPE", "BOĞA İKİLİ DİP DARALAN", "BOĞA İKİLİ DİP GENİŞLEYEN", "BOĞA İKİLİ TEPE GENİŞLEYEN",
        "BOĞA İKİLİ TEPE DARALAN", "AYI SİMETRİK ÜÇGEN", "AYI GENİŞLEYEN ÜÇGEN", "AYI DÜŞEN DARALAN KANAL",
        "AYI DÜŞEN GENİŞLEYEN KANAL", "AYI DÜŞEN PARALEL KANAL", "AYI YÜKSELEN DARALAN KANAL", "AYI YÜKSELEN GENİŞLEYEN KANAL",
        "AYI YÜKSELEN PARALEL KANAL", "AYI İKİLİ DİP İKİLİ TEPE", "AYI İKİLİ DİP DARALAN", "AYI İKİLİ DİP GENİŞLEYEN",
        "AYI İKİLİ TEPE GENİŞLEYEN", "AYI İKİLİ TEPE DARALAN"
    },
        ["formasyon_Zigzag5"] = new List<string> {
        "BOĞA WOLF", "BOĞA ALTERNATİF WOLF", "BOĞA TOBO", "BOĞA ALTERNATİF TOBO",
        "BOĞA QM", "BOĞA ALTERNATİF QM", "AYI WOLF", "AYI ALTERNATİF WOLF",
        "AYI TOBO", "AYI ALTERNATİF TOBO", "AYI QM", "AYI ALTERNATİF QM"
    },

        ["trendçizgisi_D3D1Egim"] = new List<string> { "Düşen", "Yükselen", "Eşit" },
        ["trendçizgisi_D2D1Egim"] = new List<string> { "Düşen", "Yükselen", "Eşit" },

        ["trendçizgisi_D3D1Konum"] = new List<string>
        {
            "Fiyat Yukarı Kırdı", "Fiyat Aşağı Kırdı", "Fiyat Üstünde", "Fiyat Altında", "Fiyat eşit"
        },
        ["trendçizgisi_D3D1OncekiBarKonum"] = new List<string>
        {
              "Fiyat Yukarı Kırdı", "Fiyat Aşağı Kırdı", "Fiyat Üstünde", "Fiyat Altında", "Fiyat eşit"
        },
        ["trendçizgisi_D2D1Konum"] = new List<string>
        {
            "Fiyat Yukarı Kırdı", "Fiyat Aşağı Kırdı", "Fiyat Üstünde", "Fiyat Altında", "Fiyat eşit"
       },
        ["trendçizgisi_D2D1OncekiBarKonum"] = new List<string>
        {
            "Fiyat Yukarı Kırdı", "Fiyat Aşağı Kırdı", "Fiyat Üstünde", "Fiyat Altında", "Fiyat eşit"
       },

        ["trendçizgisi_T3T1Egim"] = new List<string> { "Düşen", "Yükselen", "Eşit" },
        ["trendçizgisi_T2T1Egim"] = new List<string> { "Düşen", "Yükselen", "Eşit" },

        ["trendçizgisi_T3T1Konum"] = new List<string>
        {
            "Fiyat Yukarı Kırdı", "Fiyat Aşağı Kırdı", "Fiyat Üstünde", "Fiyat Altında", "Fiyat eşit"
       },
        ["trendçizgisi_T3T1OncekiBarKonum"] = new List<string>
        {
            "Fiyat Yukarı Kırdı", "Fiyat Aşağı Kırdı", "Fiyat Üstünde", "Fiyat Altında", "Fiyat eşit"
       },
        ["trendçizgisi_T2T1Konum"] = new List<string>
        {
            "Fiyat Yukarı Kırdı", "Fiyat Aşağı Kırdı", "Fiyat Üstünde", "Fiyat Altında", "Fiyat eşit"
       },
        ["trendçizgisi_T2T1OncekiBarKonum"] = new List<string>
        {
            "Fiyat Yukarı Kırdı", "Fiyat Aşağı Kırdı", "Fiyat Üstünde", "Fiyat Altında", "Fiyat eşit"
       },



        ["RSI_RSIUyumsuzluk"] = new List<string>
        {
            "RSI-KPU", "RSI-GPU", "RSI-APU", "RSI-KNU", "RSI-GNU", "RSI-ANU", "RSI Uyumsuzluk Yok"
        }
    };

        /// <summary>
        /// The baslik text becomes a bold title label docked above the split area.
        /// </summary>
        public FiltreKosulPanel(string baslik)
        {
            this.Dock = DockStyle.Fill;
            // Lets the whole control scroll when its parent is smaller than the title plus split.
            this.AutoScroll = true;

            // Left pane holds the criteria list and right pane the condition boxes;
            // SplitterDistance sets the initial left width in pixels.
            var split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                SplitterDistance = 100
            };
            this.Controls.Add(split);

            var lblBaslik = new Label
            {
                Text = baslik,
                Dock = DockStyle.Top,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Height = 20
            };
            // Added after the split, so it sits later in the collection; WinForms docks in reverse
            // z-order, so the label takes the top 20 pixels first and the Fill split gets the
            // rest.
            this.Controls.Add(lblBaslik);

            clbKriterler = new CheckedListBox
            {
                Dock = DockStyle.Fill,
                CheckOnClick = true
            };

            // Names are sorted with the default string comparer and snapshotted with ToList before
            // filling the list.
            foreach (var k in IndikatorAdServisi.TumAdlar.OrderBy(x => x).ToList())
                clbKriterler.Items.Add(k);

            // ItemCheck fires before the check state changes, so e.NewValue is the state the item
            // is moving to; CheckedItems would still show the old state here.
            clbKriterler.ItemCheck += (s, e) =>
            {
                string kriter = clbKriterler.Items[e.Index].ToString();
                if (e.NewValue == CheckState.Checked)
                    AddKosul(kriter);
                else
                    RemoveKosul(kriter);
            };

            // AutoScroll lets many stacked condition boxes scroll vertically inside the right
            // pane.
            panelKosullar = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true
            };

            split.Panel1.Controls.Add(clbKriterler);
            split.Panel2.Controls.Add(panelKosullar);
        }

        /// <summary>
        /// Builds the condition box for one criterion in one of three shapes and registers it in
        /// inputlar; it returns early when a box for that name already exists.
        /// </summary>
        private void AddKosul(string kriter)
        {
            // Same recovery as EnsureInitialized; if the split cannot be found, the field stays
            // null and the duplicate check below would throw.
            if (panelKosullar == null || panelKosullar.IsDisposed)
            {
                var split = this.Controls.OfType<SplitContainer>().FirstOrDefault();
                if (split != null)
                {
                    panelKosullar = split.Panel2.Controls.OfType<Panel>().FirstOrDefault();
                }
            }
            // Eğer kriter zaten ekliyse, yeniden ekleme!
            if (panelKosullar.Controls.OfType<GroupBox>()
                .Any(g => string.Equals(g.Tag?.ToString(), kriter, StringComparison.OrdinalIgnoreCase)))
                return;

            // Height 100 is only a default; each branch below sets its own height.
            var groupBox = new GroupBox
            {
                Text = kriter,
                Dock = DockStyle.Top,
                Height = 100,
                Tag = kriter
            };

            // Zigzag5/4 özel bloğu
            if (kriter.Equals("formasyon_Zigzag5", StringComparison.OrdinalIgnoreCase)
                || kriter.Equals("formasyon_Zigzag4", StringComparison.OrdinalIgnoreCase))
            {
                // Zigzag criteria are handled before the value map is consulted, so this branch
                // decides their contents.
                groupBox.Height = 130;
                var lblF = new Label { Text = "Formasyon:", Left = 10, Top = 20 };
                // CharacterCasing.Upper makes typing show in capitals, matching the upper-case
                // seed values.
                var txtYeni = new TextBox { Left = 90, Top = 18, Width = 140, CharacterCasing = CharacterCasing.Upper };
                var btnEkle = new Button { Text = "Ekle", Left = 240, Top = 18, Width = 40 };
                var clb = new CheckedListBox { Left = 90, Top = 45, Width = 200, Height = 70, CheckOnClick = true };

                // Zigzag5 and Zigzag4 get different seed formations; either list can be extended
                // with the Ekle button.
                if (kriter.Equals("formasyon_Zigzag5", StringComparison.OrdinalIgnoreCase))
                    clb.Items.AddRange(new object[] { "BOĞA WOLF", "BOĞA TOBO", "BOĞA QM", "AYI WOLF", "AYI QM" });
                else
                    clb.Items.AddRange(new object[] { "BOĞA FLAMA", "BOĞA BAT", "AYI FLAMA", "AYI BAT" });

                // Adds a typed formation to the top of the list and ticks it. Blank input is
                // ignored. Contains compares the exact string, so an existing value leaves the
                // list and the typed text unchanged.
                btnEkle.Click += (s, e) =>
                {
                    // ToUpper uses the current culture; under a Turkish culture "i" becomes "İ",
                    // which matches the Turkish seed values.
                    var yeni = txtYeni.Text.Trim().ToUpper();
                    if (string.IsNullOrEmpty(yeni)) return;
                    if (!clb.Items.Contains(yeni))
                    {
                        clb.Items.Insert(0, yeni);
                        clb.SetItemChecked(0, true);
                        txtYeni.Clear();
                    }
                };

                groupBox.Controls.Add(lblF);
                groupBox.Controls.Add(txtYeni);
                groupBox.Controls.Add(btnEkle);
                groupBox.Controls.Add(clb);
                panelKosullar.Controls.Add(groupBox);
                // Index 0 is docked last among Top-docked siblings, so each new box lands below
                // the ones already shown, keeping them in the order ticked.
                panelKosullar.Controls.SetChildIndex(groupBox, 0);
                // Stores placeholder boxes only when none exist, so an existing entry is kept.
                if (!inputlar.ContainsKey(kriter)) inputlar[kriter] = (new TextBox(), new TextBox());
                // Returning here keeps the value-map and Min/Max branches from also running for
                // Zigzag criteria.
                return;
            }


            // CheckedListBox oluştur eğer _kriterItemMap içinde varsa
            if (_kriterItemMap.TryGetValue(kriter, out var items) && items.Count > 0)
            {
                // Shorter box because the list has a fixed 60 pixel height.
                groupBox.Height = 90;

                var label = new Label { Text = "Seçimler:", Left = 10, Top = 25, Width = 60 };

                var clb = new CheckedListBox
                {
                    Left = 80,
                    Top = 15,
                    Width = 220,
                    Height = 60,
                    CheckOnClick = true
                };
                // Fills the list with the map's values for this criterion, in map order and all
                // unticked.
                clb.Items.AddRange(items.Cast<object>().ToArray());

                groupBox.Controls.Add(label);
                groupBox.Controls.Add(clb);
                panelKosullar.Controls.Add(groupBox);
                panelKosullar.Controls.SetChildIndex(groupBox, 0);
                // The dummy pair overwrites any earlier entry; selections are read from the
                // CheckedListBox, not from these boxes.
                inputlar[kriter] = (new TextBox(), new TextBox()); // dummy

            }


            else
            {
                // Numeric min–max
                var tlp = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 4,
                    RowCount = 1,
                    Padding = new Padding(10)
                };
                // AutoSize columns fit the "Min:" and "Max:" labels; the two 50 percent columns
                // split the remaining width equally between the boxes.
                tlp.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                tlp.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

                var labelMin = new Label { Text = "Min:", Anchor = AnchorStyles.Left, AutoSize = true };
                // Dock Fill stretches the box to its table cell, so the cell width, not Width =
                // 80, governs its size.
                var inputMin = new TextBox { Dock = DockStyle.Fill, Width = 80 };
                var labelMax = new Label { Text = "Max:", Anchor = AnchorStyles.Left, AutoSize = true };
                var inputMax = new TextBox { Dock = DockStyle.Fill, Width = 80 };

                tlp.Controls.Add(labelMin, 0, 0);
                tlp.Controls.Add(inputMin, 1, 0);
                tlp.Controls.Add(labelMax, 2, 0);
                tlp.Controls.Add(inputMax, 3, 0);

                groupBox.Controls.Add(tlp);
                panelKosullar.Controls.Add(groupBox);
                panelKosullar.Controls.SetChildIndex(groupBox, 0);
                // Keeps the real on-screen boxes so DerleKosullar can read the typed limits later.
                inputlar[kriter] = (inputMin, inputMax);
            }
        }

        /// <summary>
        /// Removes the criterion's box and its inputlar entry; if no box matches, inputlar is left
        /// unchanged.
        /// </summary>
        private void RemoveKosul(string kriter)
        {
            // Match is exact and case-sensitive, unlike the case-insensitive duplicate check in
            // AddKosul.
            var gb = panelKosullar.Controls
                      .OfType<GroupBox>()
                      .FirstOrDefault(g => g.Tag?.ToString() == kriter);
            if (gb != null)
            {
                panelKosullar.Controls.Remove(gb);
                inputlar.Remove(kriter);
                // Disposing the box after detaching it also disposes its child list and text
                // boxes.
                gb.Dispose();
            }
        }

        /// <summary>
        /// Panel’den gelen min/max değerlerini okuyup Kosullar sözlüğünü doldurur.
        /// Eğer CheckedListBox seçilmişse sadece item; değilse numeric min-max.
        /// </summary>
        public void DerleKosullar()
        {
            // Clearing first means a criterion that was unticked, or has no value now, drops out
            // of the result instead of keeping an earlier one.
            Kosullar.Clear();

            // Walks the boxes in collection order, which is newest first because AddKosul moves
            // each new box to index 0.
            foreach (var gb in panelKosullar.Controls.OfType<GroupBox>())
            {
                // A box without a Tag is stored under the empty-string key.
                string key = gb.Tag?.ToString() ?? "";

                // Eğer CheckedListBox varsa
                var clb = gb.Controls.OfType<CheckedListBox>().FirstOrDefault();
                // Any box containing a CheckedListBox, including the Zigzag ones, is treated as a
                // value choice, and its Min/Max boxes are never checked.
                if (clb != null)
                {
                    // Cast to string works because every list item is added as a string, both from
                    // the map and from the Ekle button.
                    var seciliItems = clb.CheckedItems.Cast<string>().ToList();
                    // With nothing ticked, the criterion gets no entry at all rather than an empty
                    // string.
                    if (seciliItems.Count > 0)
                    {
                        // Joins the ticked values with commas and leaves the second slot empty;
                        // for example, ticking "BOĞA" and "AYI" gives ("BOĞA,AYI", "").
                        Kosullar[key] = (string.Join(",", seciliItems), "");
                    }
                }
                else if (inputlar.ContainsKey(key))
                {
                    var (inpMin, inpMax) = inputlar[key];
                    // An entry is made when at least one bound is non-blank; the text is trimmed
                    // but not parsed. For example, Min "30" with Max blank gives ("30", ""), and
                    // both blank gives no entry.
                    if (!string.IsNullOrWhiteSpace(inpMin.Text) || !string.IsNullOrWhiteSpace(inpMax.Text))
                    {
                        Kosullar[key] = (inpMin.Text.Trim(), inpMax.Text.Trim());
                    }
                }
            }
        }

    }
}
