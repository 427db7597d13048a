/*
 * Draws the trend-direction indicator from the detail series returned by HesaplaDetay. It colours
 * the histogram (hh) and the line (cc) bar by bar according to whether each value rose, fell or
 * held, and marks in Turquoise the bars where the two disagree. When multi is false or the overlay
 * setting is off, it fills six chart lines of Sistem and writes the last bar's state with its bar
 * count. When the marker setting is on, it labels the last 60 bars and adds an arrow to each. Both
 * outputs use the frame index from GostergePaneli.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;
using ideal.Models;
using System.Data;
using Newtonsoft.Json.Linq;
using System.Web;
using Newtonsoft.Json;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ideal.Indikatorler
{
    public static partial class TrendYon
	{
		public static void Ciz(dynamic Sistem, GrafikVerileri veri, bool multi = true)
		{
			dynamic sonuc = TrendYon.HesaplaDetay(Sistem, veri);
			// Frame index for the labels and markers (see GostergePaneli).
			int num = GostergePaneli();
			// Nothing is drawn when hh is null or empty, so cc, Buy, Sell, trendyonnedir and sayac
			// are never read in that case.
			if (sonuc.hh != null && sonuc.hh.Count != 0)
			{
				// Index 0 stays Gray. Each later bar is Lime if hh rose, Red if it fell, and keeps
				// the previous colour on a tie. For example, 1,3,3,2 gives Gray, Lime, Lime, Red.
				List<Color> list2 = new List<Color>();
				for (int i = 0; i < sonuc.hh.Count; i++)
				{
					list2.Add(Color.Gray);
				}
				if (sonuc.hh.Count > 1)
				{
					for (int j = 1; j < sonuc.hh.Count; j++)
					{
						if (sonuc.hh[j] > sonuc.hh[j - 1])
						{
							list2[j] = Color.Lime;
						}
						else if (sonuc.hh[j] < sonuc.hh[j - 1])
						{
							list2[j] = Color.Red;
						}
						else
						{
							list2[j] = list2[j - 1];
						}
					}
				}
				List<Color> list3 = new List<Color>();
				for (int k = 0; k < sonuc.cc.Count; k++)
				{
					list3.Add(Color.Gray);
				}
				if (sonuc.cc.Count > 1)
				{
					for (int l = 1; l < sonuc.cc.Count; l++)
					{
						if (sonuc.cc[l] > sonuc.cc[l - 1])
						{
							list3[l] = Color.Lime;
						}
						else if (sonuc.cc[l] < sonuc.cc[l - 1])
						{
							list3[l] = Color.Red;
						}
						else
						{
							list3[l] = list3[l - 1];
						}
					}
				}
				// The loop runs over hh's length but also indexes list3, so cc needs at least as
				// many entries as hh. A Red histogram bar with a Lime line bar turns the line bar
				// Turquoise, and the reverse turns the histogram bar Turquoise. Colours already
				// carried forward on ties are not recoloured.
				for (int m = 1; m < sonuc.hh.Count; m++)
				{
					if (list2[m] == Color.Red && list3[m] == Color.Lime)
					{
						list3[m] = Color.Turquoise;
					}
					if (list2[m] == Color.Lime && list3[m] == Color.Red)
					{
						list2[m] = Color.Turquoise;
					}
				}
				if (!multi || !ideal.Properties.Settings.Default.TrendYon_OverlayAcKapa)
				{
					List<float> list4 = Enumerable.ToList<float>(Enumerable.Repeat<float>(0f, veri.BarSayisi));
					List<float> list5 = Enumerable.ToList<float>(Enumerable.Repeat<float>(100f, veri.BarSayisi));
					Sistem.Cizgiler[0].ActiveBool = true;
					Sistem.Cizgiler[1].ActiveBool = true;
					Sistem.Cizgiler[2].ActiveBool = true;
					Sistem.Cizgiler[3].ActiveBool = true;
					Sistem.Cizgiler[4].ActiveBool = true;
					Sistem.Cizgiler[5].ActiveBool = true;
					Sistem.Cizgiler[0].RenkListesi = list3;
					Sistem.Cizgiler[0].Deger = sonuc.cc;
					Sistem.Cizgiler[0].Aciklama = "Çizgi:";
					Sistem.Cizgiler[0].Stil = 1;
					Sistem.Cizgiler[1].RenkListesi = list2;
					Sistem.Cizgiler[1].Deger = sonuc.hh;
					Sistem.Cizgiler[1].Aciklama = "Histogram:";
					Sistem.Cizgiler[1].Stil = 5;
					Sistem.Cizgiler[2].Renk = Color.Blue;
					Sistem.Cizgiler[2].Deger = sonuc.Buy;
					Sistem.Cizgiler[2].Aciklama = "AşırıSatış:";
					Sistem.Cizgiler[2].Stil = 5;
					Sistem.Cizgiler[2].Kalinlik = 4;
					Sistem.Cizgiler[3].Renk = Color.Orange;
					Sistem.Cizgiler[3].Deger = sonuc.Sell;
					Sistem.Cizgiler[3].Aciklama = "AşırıAlış:";
					Sistem.Cizgiler[3].Stil = 5;
					Sistem.Cizgiler[3].Kalinlik = 4;
					// Cizgiler[4] and Cizgiler[5] hold 0 and 100 on every bar in Transparent, so
					// they add those values to the panel without a visible stroke.
					Sistem.Cizgiler[4].Deger = list4;
					Sistem.Cizgiler[4].Renk = Color.Transparent;
					Sistem.Cizgiler[5].Deger = list5;
					Sistem.Cizgiler[5].Renk = Color.Transparent;
					// Reads the last bar, so BarSayisi must be at least 1 and trendyonnedir and
					// sayac must cover that index. A state outside the six listed keeps Gray. For
					// example, sayac 7 with "AYI" writes "7 Bardır AYI" in Red at x BarSayisi.
					int index = veri.BarSayisi - 1;
					string str = sonuc.trendyonnedir[index];
					int num2 = sonuc.sayac[index];
					Color gray = Color.Gray;
					if (str == "BOĞA" || str == "Yeni BOĞA")
					{
						gray = Color.Lime;
					}
					else if (str == "AYI" || str == "Yeni AYI")
					{
						gray = Color.Red;
					}
					else if (str == "AYI KARARSIZ")
					{
						gray = Color.Aqua;
					}
					else if (str == "BOĞA KARARSIZ")
					{
						gray = Color.Aqua;
					}
					else if (str == "BOĞA AŞIRI ALIŞ")
					{
						gray = Color.Orange;
					}
					else if (str == "AYI AŞIRI SATIŞ")
					{
						gray = Color.Blue;
					}
					Sistem.YaziEkle(num2.ToString() + " Bardır " + str, num, veri.BarSayisi, 0, gray, "Bold", 8);
				}
				if (ideal.Properties.Settings.Default.TrendYon_isaretAcKapa)
				{
					// Covers at most the last 60 bars: with 100 bars, n runs from 40 to 99, and
					// with 30 bars, from 0 to 29.
					for (int n = Math.Max(0, veri.BarSayisi - 60); n < veri.BarSayisi; n++)
					{
						string str2 = sonuc.trendyonnedir[n];
						int num3 = sonuc.sayac[n];
						// The gold state label goes on frame 0 at y 50. Arrows go on frame num one
						// bar earlier, at y 0 for the BOĞA, BOĞA KARARSIZ and AYI AŞIRI SATIŞ
						// states and at y 100 for the AYI, AYI KARARSIZ and BOĞA AŞIRI ALIŞ
						// states.
						Sistem.YaziEkle($"{str2} ({num3})", 0, n, 50, Color.Gold, "Bold", 9);
						if (str2 == "BOĞA" || str2 == "Yeni BOĞA")
						{
							Sistem.YaziEkle("▲", num, n - 1, 0, Color.Lime, "Bold", 6);
						}
						else if (str2 == "AYI" || str2 == "Yeni AYI")
						{
							Sistem.YaziEkle("▼", num, n - 1, 100, Color.Red, "Bold", 6);
						}
						else if (str2 == "AYI KARARSIZ")
						{
							Sistem.YaziEkle("⤴", num, n - 1, 100, Color.Aqua, "Bold", 10);
						}
						else if (str2 == "BOĞA KARARSIZ")
						{
							Sistem.YaziEkle("⤵", num, n - 1, 0, Color.Aqua, "Bold", 10);
						}
						else if (str2 == "BOĞA AŞIRI ALIŞ")
						{
							Sistem.YaziEkle("▲", num, n - 1, 100, Color.Orange, "Bold", 6);
						}
						else if (str2 == "AYI AŞIRI SATIŞ")
						{
							Sistem.YaziEkle("▼", num, n - 1, 0, Color.Blue, "Bold", 7);
						}
					}
				}
			}
		}
	}
}
