/*
 * Fills the detail form's collapsible info sections and its candle chart for one symbol from
 * indicator results that were computed earlier. LoadSonBarBilgileri reads the last bar of the
 * chart data and of each indicator series. For each section it finds or creates a tagged
 * FlowLayoutPanel under pnlBilgiler and adds labelled rows through AddInfoLabel. It then cuts the
 * bars to a window that starts at the earlier of the third-to-last dip and the third-to-last top,
 * and shifts every pivot, marker, stop and target index into that window. Finally it loads price,
 * FTrend, TrendYön and Pivot1453 layers into a cached CandleChartControl and applies the panel
 * theme, using local helper functions that slice series and derive per-bar colours.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using ideal.Helpers;
using ideal.Indikatorler;
using ideal.Models;
using ideal.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ideal.Forms
{
 public partial class DetayForm : Form
 {
     /// <summary>
     /// Fills every info section and the chart for one symbol. The work runs in a fixed order:
     /// title and follow state, then the Sembol, Formasyon, FTrend, Pivot1453 and TrendYön
     /// sections, then the chart window and its layers. gv supplies the bars, and fpivot, ftrend,
     /// pivot1453 and trendYonDetay supply indicator series that are read at their last entry or at
     /// gv's last bar index.
     /// </summary>
     private void LoadSonBarBilgileri(ideal.Models.GrafikVerileri gv, ideal.Indikatorler.FpivotVerileri fpivot, ideal.Indikatorler.FtrendVerileri ftrend, ideal.Indikatorler.Pivot1453Verileri pivot1453, ideal.Indikatorler.TrendYonVerileriDetay trendYonDetay, string sembol)
     {
      // Every exception thrown in the body is caught and discarded by the empty handler at the
      // end. A failure partway through leaves the panels and the chart as they were updated up to
      // that point, and the theme and repaint steps at the end are skipped.
      try
      {
       // Derived from the ratio symbol field. The value is not used again in the rest of this
       // method.
       string paraBirimi = GetParaBirimiFromOranSembol(_oranSembol);

       // Takip durumu kontrolü ve Kalp ikonu
       var t = ideal.Services.TakipServisi.TakipEdilenler?.FirstOrDefault(k => k.Sembol == sembol);
       if (t != null)
       {
        _lblTakipKalp.Text = "♥";
        // A followed symbol gets a filled heart. It is LimeGreen only when the entry's direction
        // is exactly "LONG", and red for any other value.
        _lblTakipKalp.ForeColor = t.Yonu == "LONG" ? System.Drawing.Color.LimeGreen : System.Drawing.Color.Red;
       }
       else
       {
        _lblTakipKalp.Text = "♡";
        _lblTakipKalp.ForeColor = System.Drawing.Color.Gray;
       }

       // Title'a sembol adını (endeks adını) ekleme ve Pivot pencereleriyle aynı formata alma
       string endeks = GetSembolAciklama(sembol);
       // The source info is appended with a " | " separator only when it is non-empty. An example
       // title is "Sembol Detay Penceresi - X (desc) [G] | src".
       string kaynakBilgi = string.IsNullOrEmpty(_kaynakBilgi) ? "" : $" | {_kaynakBilgi}";
       this.Text = $"Sembol Detay Penceresi - {sembol} ({endeks}) [{_periyot}]{kaynakBilgi}";

       // FormasyonTrendi renklerini belirle
       string formasyonTrendi = fpivot.FormasyonTrendi != null && fpivot.FormasyonTrendi.Count > 0 ? 
           fpivot.FormasyonTrendi[fpivot.FormasyonTrendi.Count - 1] : "";
       Color formasyonColor = Color.Gray;
       // Green covers "BOĞA", "AYI(stop)" and "AYI(BozulmuşFormasyon)", and red covers their
       // mirror values. Any other text, such as the confirmed variants, keeps gray. The same
       // colour is reused for most Formasyon rows and is passed to the chart.
       if (formasyonTrendi == "BOĞA" || 
           formasyonTrendi == "AYI(stop)" || 
           (formasyonTrendi == "AYI(BozulmuşFormasyon)" && formasyonTrendi != "AYI"))
       {
           formasyonColor = Color.Green;
       }
       else if (formasyonTrendi == "AYI" || 
                formasyonTrendi == "BOĞA(stop)" || 
                (formasyonTrendi == "BOĞA(BozulmuşFormasyon)" && formasyonTrendi != "BOĞA"))
       {
           formasyonColor = Color.Red;
       }
       // "AYI(Onaylı)", "BOĞA(Onaylı)" -> Gri kalır.

       // ---------------------------------------------
       // "Sembol Bilgileri" Paneli Oluştur/Güncelle
       // ---------------------------------------------
       var genelBilgiPanel = pnlBilgiler.Controls.OfType<FlowLayoutPanel>()
           .SelectMany(p => p.Controls.OfType<FlowLayoutPanel>())
           .FirstOrDefault(p => (string)p.Tag == "GenelBilgiPanel");
       if (genelBilgiPanel == null)
       {
        genelBilgiPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Tag = "GenelBilgiPanel" };
        pnlBilgiler.Controls.Add(CreateCollapsibleSection("→ Sembol Bilgileri", genelBilgiPanel));
       }

       // Sektör Bilgisi
       string endeksSektoru = "";
       // Reading the surface data can throw; the error is swallowed and the sector stays empty.
       try { endeksSektoru = _sistem.YuzeyselVeriOku(_aktifSembol).Sector; } catch { }
       string sektor = "";
       // The raw sector is translated through sektorMap. An empty sector or a key the map does not
       // contain shows as "-".
       if (!string.IsNullOrEmpty(endeksSektoru) && sektorMap.TryGetValue(endeksSektoru, out string eSektor))
        sektor = eSektor;
       else
        sektor = "-";

       AddInfoLabel(genelBilgiPanel, "Sembol", "Sembol: ", Color.Black, sembol, Color.DodgerBlue);
       AddInfoLabel(genelBilgiPanel, "Periyot", "Periyot: ", Color.Black, _periyot, Color.DodgerBlue);
       AddInfoLabel(genelBilgiPanel, "Endeksi", "Endeks: ", Color.Black, sektor, Color.CadetBlue);

       // Index of the last bar, or -1 when gv is null or has no bars. A null gv makes the lifted
       // comparison false, so the price and percentage rows are skipped entirely.
       int barAdet = gv?.BarSayisi > 0 ? gv.BarSayisi - 1 : -1;
       if (barAdet >= 0)
       {
        // SafeGet reads each OHLCV series at the last bar. Volume is formatted by FormatVolume,
        // while prices use two decimals.
        float acilis = SafeGet(gv.O, barAdet);
        float kapanis = SafeGet(gv.C, barAdet);
        float yuksek = SafeGet(gv.H, barAdet);
        float dusuk = SafeGet(gv.L, barAdet);
        float hacim = SafeGet(gv.V, barAdet);

        AddInfoLabel(genelBilgiPanel, "Acilis", "Açılış: ", Color.Black, SafeNum(acilis, 2), Color.Gray);
        AddInfoLabel(genelBilgiPanel, "Kapanis", "Kapanış: ", Color.Black, SafeNum(kapanis, 2), Color.Gray);
        AddInfoLabel(genelBilgiPanel, "Yuksek", "Yüksek: ", Color.Black, SafeNum(yuksek, 2), Color.Green);
        AddInfoLabel(genelBilgiPanel, "Dusuk", "Düşük: ", Color.Black, SafeNum(dusuk, 2), Color.Red);
        AddInfoLabel(genelBilgiPanel, "Hacim", "Hacim: ", Color.Black, FormatVolume(hacim), Color.Gray);

        // Yüzdeler (Günlük, Önceki, Haftalık...)
        float clb = 0;     
        float prevgun = 0;        
        float weekThis = 0;    
        float weekPrev = 0;  
        float monthThis = 0;   
        float monthPrev = 0;   

        // A separate daily ("G") series is fetched, using the ratio overload when a ratio symbol
        // is set. Only its closes are used, to compute the previous day's change.
        ideal.Models.GrafikVerileri mainHigher = !string.IsNullOrEmpty(_oranSembol) ? 
            _grafikServisi.GrafikVerileriniAl(_sistem, sembol, _oranSembol, "G", 5, tarama: true) : 
            _grafikServisi.GrafikVerileriniAl(_sistem, sembol, "G", 5, tarama: true);
        
        // At least three closes are needed. With BarSayisi = 10, prevC is C[8] and prevPrevC is
        // C[7]. For closes 105 and 100 this gives (105 - 100) / 100 * 100 = 5.
        if (mainHigher.C.Count > 2)
        {
            int lastIdx = mainHigher.BarSayisi - 1;
            int prevIdx = mainHigher.BarSayisi - 2;
            float curC = mainHigher.C[lastIdx];
            float prevC = mainHigher.C[lastIdx - 1];
            float prevPrevC = mainHigher.C[prevIdx - 1];
            
            prevgun = (prevC - prevPrevC) / prevPrevC * 100;
        }

        // Günlük
        try { clb = _sistem.YuzdeGun(_aktifSembol); } catch { }
        // Bu Hafta
        try { weekThis = _sistem.YuzdeBuHafta(_aktifSembol); } catch { }
        // 1 Hafta
        try { weekPrev = _sistem.YuzeyselVeriOku(_aktifSembol).NetDifWeek1; } catch { }
        // Bu Ay
        try { monthThis = _sistem.YuzdeBuAy(_aktifSembol); } catch { }
        // 1 Ay
        try { monthPrev = _sistem.YuzdeBirAy(_aktifSembol); } catch { }

        // An exact zero is shown as "-". A value that failed to load is therefore shown the same
        // way as a real zero change. PctColor gives green above zero, red below zero and gray at
        // zero.
        AddInfoLabel(genelBilgiPanel, "YuzdeGun", "Gün %: ", Color.Black, clb != 0 ? clb.ToString("F2") : "-", PctColor(clb));
        AddInfoLabel(genelBilgiPanel, "YuzdeGunOnceki", "Önceki Gün %: ", Color.Black, prevgun != 0 ? prevgun.ToString("F2") : "-", PctColor(prevgun));
        AddInfoLabel(genelBilgiPanel, "YuzdeBuHafta", "Bu Hafta %: ", Color.Black, weekThis != 0 ? weekThis.ToString("F2") : "-", PctColor(weekThis));
        AddInfoLabel(genelBilgiPanel, "YuzdeBirHafta", "1 Hafta %: ", Color.Black, weekPrev != 0 ? weekPrev.ToString("F2") : "-", PctColor(weekPrev));
        AddInfoLabel(genelBilgiPanel, "YuzdeBuAy", "Bu Ay %: ", Color.Black, monthThis != 0 ? monthThis.ToString("F2") : "-", PctColor(monthThis));
        AddInfoLabel(genelBilgiPanel, "YuzdeBirAy", "1 Ay %: ", Color.Black, monthPrev != 0 ? monthPrev.ToString("F2") : "-", PctColor(monthPrev));
       }

        // Finds or creates the Formasyon section in the same way as the Sembol section, under the
        // "FormasyonPanel" tag. This block and every later section run even when barAdet is -1,
        // and they use gv directly.
        var formasyonPanel = pnlBilgiler.Controls.OfType<FlowLayoutPanel>()
            .SelectMany(p => p.Controls.OfType<FlowLayoutPanel>())
            .FirstOrDefault(p => (string)p.Tag == "FormasyonPanel");
        if (formasyonPanel == null)
        {
         formasyonPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Tag = "FormasyonPanel" };
         pnlBilgiler.Controls.Add(CreateCollapsibleSection("→ Formasyon ve Trendler Bilgileri", formasyonPanel));
        }

        // Each Formasyon row shows only the last element of its series and is skipped when that
        // list is null or empty.
        if (fpivot.FormasyonTrendi != null && fpivot.FormasyonTrendi.Count > 0)
        {
         AddInfoLabel(formasyonPanel, "FormasyonTrendi", "FormasyonTrendi: ", Color.Black, fpivot.FormasyonTrendi[fpivot.FormasyonTrendi.Count - 1], formasyonColor);
        }

        if (fpivot.FormasyonOnayBarSayisi != null && fpivot.FormasyonOnayBarSayisi.Count > 0)
        {
         AddInfoLabel(formasyonPanel, "Formasyon Onay Bar Sayısı", "Formasyon Onay Bar Sayısı: ", Color.Black, fpivot.FormasyonOnayBarSayisi[fpivot.FormasyonOnayBarSayisi.Count - 1].ToString(), formasyonColor);
        }

        if (fpivot.FormasyonOnayaUzaklik != null && fpivot.FormasyonOnayaUzaklik.Count > 0)
        {
         AddInfoLabel(formasyonPanel, "Formasyon Onaya Uzaklık", "Formasyon Onaya Uzaklık: %", Color.Black, fpivot.FormasyonOnayaUzaklik[fpivot.FormasyonOnayaUzaklik.Count - 1].ToString("F2"), formasyonColor);
        }

        // Hareketlilik Ortalaması Hesaplama ("-" Kuralı)
        string isaretEki = "";
        // The "(-)" suffix is added to the mobility average labels for the same three values that
        // turn formasyonColor red. The green and gray cases leave the suffix empty.
        if (formasyonTrendi == "BOĞA" || 
            formasyonTrendi == "AYI(stop)" || 
            (formasyonTrendi == "AYI(BozulmuşFormasyon)" && formasyonTrendi != "AYI"))
        {
            isaretEki = "";
        }
        else if (formasyonTrendi == "AYI" || 
                 formasyonTrendi == "BOĞA(stop)" || 
                 (formasyonTrendi == "BOĞA(BozulmuşFormasyon)" && formasyonTrendi != "BOĞA"))
        {
            isaretEki = "(-)";
        }

        if (fpivot.HareketlilikOrtalamasi != null && fpivot.HareketlilikOrtalamasi.Count > 0)
        {
         AddInfoLabel(formasyonPanel, "Hareketlilik Ort1", $"Hareketlilik Ortalaması_1: % {isaretEki}", Color.Black, fpivot.HareketlilikOrtalamasi[fpivot.HareketlilikOrtalamasi.Count - 1].ToString("F2"), formasyonColor);
        }
        if (fpivot.HareketlilikOrtalamasi2 != null && fpivot.HareketlilikOrtalamasi2.Count > 0)
        {
         AddInfoLabel(formasyonPanel, "Hareketlilik Ort2", $"Hareketlilik Ortalaması_2: % {isaretEki}", Color.Black, fpivot.HareketlilikOrtalamasi2[fpivot.HareketlilikOrtalamasi2.Count - 1].ToString("F2"), formasyonColor);
        }

        if (fpivot.KalanHareketliAlan != null && fpivot.KalanHareketliAlan.Count > 0)
        {
         // The tags "Hedefler" to "Hedefler3" map to these captions: the first two show the
         // remaining area to targets 1 and 2 from KalanHareketliAlan and KalanHareketliAlan2, and
         // the last two show the distance to targets 1 and 2 from KalanHareketliAlan3 and
         // KalanHareketliAlan4.
         AddInfoLabel(formasyonPanel, "Hedefler", "Hedef_1 Kalan: %", Color.Black, fpivot.KalanHareketliAlan[fpivot.KalanHareketliAlan.Count - 1].ToString("F2"), formasyonColor);
        }
        if (fpivot.KalanHareketliAlan2 != null && fpivot.KalanHareketliAlan2.Count > 0)
        {
         AddInfoLabel(formasyonPanel, "Hedefler1", "Hedef_2 Kalan: %", Color.Black, fpivot.KalanHareketliAlan2[fpivot.KalanHareketliAlan2.Count - 1].ToString("F2"), formasyonColor);
        }
        if (fpivot.KalanHareketliAlan3 != null && fpivot.KalanHareketliAlan3.Count > 0)
        {
         AddInfoLabel(formasyonPanel, "Hedefler2", "Hedef_1 Uzaklık: %", Color.Black, fpivot.KalanHareketliAlan3[fpivot.KalanHareketliAlan3.Count - 1].ToString("F2"), formasyonColor);
        }
        if (fpivot.KalanHareketliAlan4 != null && fpivot.KalanHareketliAlan4.Count > 0)
        {
         AddInfoLabel(formasyonPanel, "Hedefler3", "Hedef_2 Uzaklık: %", Color.Black, fpivot.KalanHareketliAlan4[fpivot.KalanHareketliAlan4.Count - 1].ToString("F2"), formasyonColor);
        }

        // Formasyon Modelleri
        if (fpivot.FormasyonBilgileri != null && fpivot.FormasyonBilgileri.Count > 0)
        {
            // One multi-line row is added for each formation entry, listing its ZigZag values. All
            // of these rows share the key "Formasyon Modelleri".
            foreach (var form in fpivot.FormasyonBilgileri)
            {
                string extra = $"   3 ZigZag: {form.Zigzag3}\n   4 ZigZag: {form.Zigzag4}\n   5 ZigZag {form.Zigzag5}\n   5 ZigZagNo {form.Zigzag5No}";
                AddInfoLabel(formasyonPanel, "Formasyon Modelleri", "Formasyon Modelleri →", Color.Black, extra, formasyonColor, FlowDirection.TopDown);
            }
        }

        // RsiBilgileri Gösterimi - Önce mevcuttakileri temizle
        var mevcutRsiLabeller = formasyonPanel.Controls.OfType<FlowLayoutPanel>()
            .Where(x => ((string)x.Tag)?.StartsWith("RSIUyumsuzluk") == true)
            .ToList();
        foreach (var rsiLabel in mevcutRsiLabeller)
        {
            formasyonPanel.Controls.Remove(rsiLabel);
            rsiLabel.Dispose();
        }
        
        if (fpivot.RsiBilgileri != null && fpivot.RsiBilgileri.Count > 0)
        {
            foreach (var rsiBilgi in fpivot.RsiBilgileri)
            {
                // Bar sayısı hesabı (Not-006: barsayisi - RsiPuNuBarNo)
                int barFarki = gv.BarSayisi - rsiBilgi.RsiPuNuBarNo;
                
                // Renk belirleme (Not-007: PU=yeşil, NU=kırmızı)
                Color renk = Color.Black;
                // The colour is green when the text contains "PU" and red when it contains "NU".
                // It stays black when the text is empty or contains neither.
                if (!string.IsNullOrEmpty(rsiBilgi.RsiPuNu))
                {
                    if (rsiBilgi.RsiPuNu.Contains("PU")) renk = Color.Green;
                    else if (rsiBilgi.RsiPuNu.Contains("NU")) renk = Color.Red;
                }
                
                // Format: "PU {barFarki} Bardır" veya "NU {barFarki} Bardır"; "RSI Uyumsuzluk Yok" ise sadece değer yazılır
                string displayValue = string.Equals(rsiBilgi.RsiPuNu, "RSI Uyumsuzluk Yok", StringComparison.OrdinalIgnoreCase)
                    ? rsiBilgi.RsiPuNu
                    : $"{rsiBilgi.RsiPuNu} {barFarki} Bardır";

                // The key includes the bar number, so two divergences on different bars become
                // separate rows.
                AddInfoLabel(formasyonPanel, $"RSIUyumsuzluk_{rsiBilgi.RsiPuNuBarNo}", "RSI Uyumsuzluk: ", Color.Black, displayValue, renk);
            }
        }

        // TrendBilgileri Gösterimi
        if (fpivot.TrendBilgileri != null && fpivot.TrendBilgileri.Count > 0)
        {
            foreach (var trend in fpivot.TrendBilgileri)
            {
                // Only the codes "T2T1" and "T3T1" are titled "Tepe" (top); every other code is
                // titled "Dip".
                string baslik = trend.Kod == "T2T1" || trend.Kod == "T3T1" ? "Tepe" : "Dip";
                AddInfoLabel(formasyonPanel, $"Trend_{trend.Kod}", $"{baslik} Trend {trend.Kod} →", Color.Black, $"   Değeri: {trend.TrendDeger:F2}\n   Eğimi: {trend.Egim}\n   EğimiAçısı %: {trend.EgimAci:F3}\n   Fiyat Nerde: {trend.Konum}\n   Fiyatın Uzaklığı %: {trend.UzaklikYuzde:F2}", formasyonColor, FlowDirection.TopDown);
            }

            // Fibonacci Bilgileri
            if (fpivot.FibonacciBilgileri != null && fpivot.FibonacciBilgileri.Count > 0)
            {
                // Son bardaki fiboyu al
                var fibo = fpivot.FibonacciBilgileri[fpivot.FibonacciBilgileri.Count - 1];
                // The ratios are read at fpivot's own last bar index, not gv's.
                int barsayisi = fpivot.BarSayisi;
                int i = barsayisi - 1;

                // One line per ratio at the last bar; empty when the ratio is missing or not shown.
                string FiboSatiri(string etiket, List<float> oranlar, bool negatifOlabilir) => FormatDegerSatiri(etiket, oranlar, i, negatifOlabilir);
                
                StringBuilder fiboTxt = new StringBuilder();
                
                // DIP başlayan modeller
                fiboTxt.Append(FiboSatiri("D3-T3-D2-X", fibo.D3T3D2Fibo, false));
                fiboTxt.Append(FiboSatiri("T3-D2-T2-A", fibo.T3D2T2Fibo, false));
                fiboTxt.Append(FiboSatiri("D2-T2-D1-B", fibo.D2T2D1Fibo, false));
                fiboTxt.Append(FiboSatiri("T2-D1-T1-C", fibo.T2D1T1Fibo, false));
                fiboTxt.Append(FiboSatiri("D1-T1-ENDip-D", fibo.D1T1EndipFibo, false));
                fiboTxt.Append(FiboSatiri("T3-D2-T1-0XC", fibo.T3D2T1Fibo, false));
                fiboTxt.Append(FiboSatiri("T3-D1-T1-0BC", fibo.T3D1T1Fibo, false));
                fiboTxt.Append(FiboSatiri("D2-T2-ENDip-XAD", fibo.D2T2EndipFibo, false));
                fiboTxt.Append(FiboSatiri("D2-T1-ENDip-XCD", fibo.D2T1EndipFibo, false));
                
                // TEPE başlayan modeller
                fiboTxt.Append(FiboSatiri("T3-D3-T2-X", fibo.T3D3T2Fibo, false));
                fiboTxt.Append(FiboSatiri("D3-T2-D2-A", fibo.D3T2D2Fibo, false));
                fiboTxt.Append(FiboSatiri("T2-D2-T1-B", fibo.T2D2T1Fibo, false));
                fiboTxt.Append(FiboSatiri("D2-T1-D1-C", fibo.D2T1D1Fibo, false));
                fiboTxt.Append(FiboSatiri("T1-D1-EnTepe-D", fibo.T1D1EnTepeFibo, false));
                fiboTxt.Append(FiboSatiri("D3-T2-D1-0XC", fibo.D3T2D1Fibo, false));
                fiboTxt.Append(FiboSatiri("D3-T1-D1-0BC", fibo.D3T1D1Fibo, false));
                fiboTxt.Append(FiboSatiri("T2-D2-EnTepe-XAD", fibo.T2D2EnTepeFibo, false));
                fiboTxt.Append(FiboSatiri("T2-D1-EnTepe-XCD", fibo.T2D1EnTepeFibo, false));
                
                // Özel
                fiboTxt.Append(FiboSatiri("T1EnDipSonFiyatFibo", fibo.T1EndipSonFiyatFibo, true));
                fiboTxt.Append(FiboSatiri("D1EnTepeSonFiyatFibo", fibo.D1EnTepeSonFiyatFibo, true));
                fiboTxt.Append(FiboSatiri("impulseABCD", fibo.impulseABCDFibo, false));
                
                // When no ratio produced a line, the string is empty and no Fibonacci row is
                // added. TrimEnd drops whitespace left after the last line.
                string fiboText = fiboTxt.ToString();
                if (!string.IsNullOrEmpty(fiboText))
                {
                    AddInfoLabel(formasyonPanel, "FibonacciOranlari", "Fibonacci Oranları →", Color.Black, fiboText.TrimEnd(), formasyonColor, FlowDirection.TopDown);
                }
            }
        }

        // ---------------------------------------------
        // "FTrend" Paneli Oluştur/Güncelle
        // ---------------------------------------------
        var ftrendPanel = pnlBilgiler.Controls.OfType<FlowLayoutPanel>()
            .SelectMany(p => p.Controls.OfType<FlowLayoutPanel>())
            .FirstOrDefault(p => (string)p.Tag == "FTrendPanel");
        if (ftrendPanel == null)
        {
         ftrendPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Tag = "FTrendPanel" };
         pnlBilgiler.Controls.Add(CreateCollapsibleSection("→ FTrend Bilgileri", ftrendPanel));
        }

        // Only ftrend and GriCizgi are checked here. The other series are read either at gv's last
        // bar index s or at their own last element, so each one is expected to be filled up to
        // that point.
        if (ftrend != null && ftrend.GriCizgi != null && ftrend.GriCizgi.Count > 0)
        {
         int s = gv.BarSayisi - 1;
         
         // Gri Cizgi
         AddInfoLabel(ftrendPanel, "Gri Çizgi", "Gri Çizgi: ", Color.Black, 
             $"   Değeri: {ftrend.GriCizgi[s]:F2}\n" +
             $"   Yönü: {ftrend.GriYon[s]}\n" +
             $"   Yön BarSayisi: {ftrend.GriSayac[s]}\n" +
             $"   Fiyat ÇizgiDurumu: {ftrend.FiyatGriCizgiDurum[s]}\n" +
             $"   Fiyat Değere Uzaklık%: {ftrend.FiyatGriCizgiYuzdeUzaklik[ftrend.FiyatGriCizgiYuzdeUzaklik.Count - 1]:F2}\n" +
             $"   Eğimi: {ftrend.GriCizgiEgim[ftrend.GriCizgiEgim.Count - 1]}\n" +
             $"   Eğim Sayısı: {ftrend.GriCizgiEgimSayac[ftrend.GriCizgiEgimSayac.Count - 1]:F2}", 
             Color.Gray, FlowDirection.TopDown);

         // Fusya Cizgi
         AddInfoLabel(ftrendPanel, "Fuşya Çizgi", "Fuşya Çizgi: ", Color.Black, 
             $"   Değeri: {ftrend.FusyaCizgi[s]:F2}\n" +
             $"   Yönü: {ftrend.FusyaYon[s]}\n" +
             $"   Yön BarSayisi: {ftrend.FusyaSayac[s]}\n" +
             $"   Fiyat ÇizgiDurumu: {ftrend.FiyatFusyaCizgiDurum[s]}\n" +
             $"   Fiyat Değere Uzaklık%: {ftrend.FiyatFusyaCizgiYuzdeUzaklik[ftrend.FiyatFusyaCizgiYuzdeUzaklik.Count - 1]:F2}\n" +
             $"   Eğimi: {ftrend.FusyaCizgiEgim[ftrend.FusyaCizgiEgim.Count - 1]}\n" +
             $"   Eğim Sayısı: {ftrend.FusyaCizgiEgimSayac[ftrend.FusyaCizgiEgimSayac.Count - 1]:F2}", 
             Color.Fuchsia, FlowDirection.TopDown);

         // Turkuaz Cizgi
         AddInfoLabel(ftrendPanel, "Turkuaz Çizgi", "Turkuaz Çizgi: ", Color.Black, 
             $"   Değeri: {ftrend.TurkuazCizgi[s]:F2}\n" +
             $"   Yönü: {ftrend.TurkuazYon[s]}\n" +
             $"   Yön BarSayisi: {ftrend.TurkuazSayac[s]}\n" +
             $"   Fiyat ÇizgiDurumu: {ftrend.FiyatTurkuazCizgiDurum[s]}\n" +
             $"   Fiyat Değere Uzaklık%: {ftrend.FiyatTurkuazCizgiYuzdeUzaklik[ftrend.FiyatTurkuazCizgiYuzdeUzaklik.Count - 1]:F2}\n" +
             $"   Eğimi: {ftrend.TurkuazCizgiEgim[ftrend.TurkuazCizgiEgim.Count - 1]}\n" +
             $"   Eğim Sayısı: {ftrend.TurkuazCizgiEgimSayac[ftrend.TurkuazCizgiEgimSayac.Count - 1]:F2}", 
             Color.FromArgb(0, 225, 225), FlowDirection.TopDown);

         // Gri Nokta
         AddInfoLabel(ftrendPanel, "Gri Nokta", "Gri Nokta: ", Color.Black, 
             $"   Değeri: {ftrend.GriNokta[s]:F2}\n" +
             $"   Fiyat NoktaDrurumu: {ftrend.FiyatGriNoktaDurum[s]}\n" +
             $"   Fiyat Değere Uzaklık%: {ftrend.FiyatGriNoktaYuzdeUzaklik[ftrend.FiyatGriNoktaYuzdeUzaklik.Count - 1]:F2}\n" +
             $"   Eğimi: {ftrend.GriNoktaEgim[ftrend.GriNoktaEgim.Count - 1]}\n" +
             $"   Eğim Sayısı: {ftrend.GriNoktaEgimSayac[ftrend.GriNoktaEgimSayac.Count - 1]:F2}", 
             Color.Gray, FlowDirection.TopDown);

         // Fusya Nokta
         AddInfoLabel(ftrendPanel, "Fuşya Nokta", "Fuşya Nokta: ", Color.Black, 
             $"   Değeri: {ftrend.FusyaNokta[s]:F2}\n" +
             $"   Fiyat NoktaDrurumu: {ftrend.FiyatFusyaNoktaDurum[s]}\n" +
             $"   Fiyat Değere Uzaklık%: {ftrend.FiyatFusyaNoktaYuzdeUzaklik[ftrend.FiyatFusyaNoktaYuzdeUzaklik.Count - 1]:F2}\n" +
             $"   Eğimi: {ftrend.FusyaNoktaEgim[ftrend.FusyaNoktaEgim.Count - 1]}\n" +
             $"   Eğim Sayısı: {ftrend.FusyaNoktaEgimSayac[ftrend.FusyaNoktaEgimSayac.Count - 1]:F2}", 
             Color.Fuchsia, FlowDirection.TopDown);

         // Turkuaz Nokta
         AddInfoLabel(ftrendPanel, "Turkuaz Nokta", "Turkuaz Nokta: ", Color.Black, 
             $"   Değeri: {ftrend.TurkuazNokta[s]:F2}\n" +
             $"   Fiyat NoktaDrurumu: {ftrend.FiyatTurkuazNoktaDurum[s]}\n" +
             $"   Fiyat Değere Uzaklık%: {ftrend.FiyatTurkuazNoktaYuzdeUzaklik[ftrend.FiyatTurkuazNoktaYuzdeUzaklik.Count - 1]:F2}\n" +
             $"   Eğimi: {ftrend.TurkuazNoktaEgim[ftrend.TurkuazNoktaEgim.Count - 1]}\n" +
             $"   Eğim Sayısı: {ftrend.TurkuazNoktaEgimSayac[ftrend.TurkuazNoktaEgimSayac.Count - 1]:F2}\n" +
             $"   ÖzelAyıSayacı: {ftrend.TurkuazNoktaAyiSayac[ftrend.TurkuazNoktaAyiSayac.Count - 1]:F2}\n" +
             $"   ÖzelBoğaSayacı: {ftrend.TurkuazNoktaBogaSayac[ftrend.TurkuazNoktaBogaSayac.Count - 1]:F2}", 
             Color.FromArgb(0, 225, 225), FlowDirection.TopDown);
        }

        // ---------------------------------------------
        // "Pivot1453" Paneli Oluştur/Güncelle
        // ---------------------------------------------
        var pivotPanel = pnlBilgiler.Controls.OfType<FlowLayoutPanel>()
            .SelectMany(p => p.Controls.OfType<FlowLayoutPanel>())
            .FirstOrDefault(p => (string)p.Tag == "Pivot1453Panel");
        if (pivotPanel == null)
        {
         pivotPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Tag = "Pivot1453Panel" };
         pnlBilgiler.Controls.Add(CreateCollapsibleSection("→ Pivot1453 Bilgileri", pivotPanel));
        }

        // Fills pivot1453.SonBarBilgileri for this symbol before its last entry is read. When the
        // list ends up empty, a single "Veri Yok" row is shown instead.
        Pivot1453.HesaplaSonBarBilgileri(pivot1453, sembol);
        var pivotBilgi = pivot1453.SonBarBilgileri.LastOrDefault();
        if (pivotBilgi != null)
        {
            // The status colour is green only for "BOĞA" and "Geçici BOĞA"; any other status,
            // including an empty one, is red. The level-related rows use the colour that
            // GetSeviyeRenk gives for the current level name.
            Color durumColor = (pivotBilgi.Durum == "BOĞA" || pivotBilgi.Durum == "Geçici BOĞA") ? Color.Green : Color.Red;
            Color seviyeColor = GetSeviyeRenk(pivotBilgi.HangiSeviye);
            
            AddInfoLabel(pivotPanel, "Durum", "Durum: ", Color.Black, pivotBilgi.Durum, durumColor);
            AddInfoLabel(pivotPanel, "Kaç Bar Oldu", "Kaç Bar Oldu: ", Color.Black, pivotBilgi.KacBarOldu.ToString(), durumColor);
            AddInfoLabel(pivotPanel, "Seviye1 Uzaklık", "Seviye1 Uzaklık %: ", Color.Black, pivotBilgi.Seviye1Uzaklik.ToString("F2"), seviyeColor);
            AddInfoLabel(pivotPanel, "Hangi Seviye", "Hangi Seviye: ", Color.Black, pivotBilgi.HangiSeviye, seviyeColor);
            AddInfoLabel(pivotPanel, "Ana Seviye Alt Uzaklık", "Ana Seviye Alt Uzaklık %: ", Color.Black, pivotBilgi.AnaSeviyeAltUzaklik.ToString("F2"), seviyeColor);
            AddInfoLabel(pivotPanel, "Ana Seviye Üst Uzaklık", "Ana Seviye Üst Uzaklık %: ", Color.Black, pivotBilgi.AnaSeviyeUstUzaklik.ToString("F2"), Color.DodgerBlue);
            AddInfoLabel(pivotPanel, "Pivot Break", "Pivot Kırılım: ", Color.Black, pivotBilgi.PivotBreak, seviyeColor);
            // The EMA and premium rows are coloured by GetRenk from their own value rather than by
            // the status.
            AddInfoLabel(pivotPanel, "EMA60", "EMA60 %: ", Color.Black, pivotBilgi.EMA60.ToString("F2"), GetRenk(pivotBilgi.EMA60));
            AddInfoLabel(pivotPanel, "EMA360", "EMA360 %: ", Color.Black, pivotBilgi.EMA360.ToString("F2"), GetRenk(pivotBilgi.EMA360));
            AddInfoLabel(pivotPanel, "Ara Seviye", "Ara Seviye: ", Color.Black, pivotBilgi.AraSeviyeler, seviyeColor);
            AddInfoLabel(pivotPanel, "Ara Seviye Alt Uzaklık", "Ara Seviye Alt Uzaklık %: ", Color.Black, pivotBilgi.AraSeviyeAltUzaklik.ToString("F2"), seviyeColor);
            AddInfoLabel(pivotPanel, "Ara Seviye Üst Uzaklık", "Ara Seviye Üst Uzaklık %: ", Color.Black, pivotBilgi.AraSeviyeUstUzaklik.ToString("F2"), seviyeColor);
            AddInfoLabel(pivotPanel, "Pivot Prim", "Pivot Prim %: ", Color.Black, pivotBilgi.PivotPrim.ToString("F2"), GetRenk(pivotBilgi.PivotPrim));
        }
        else
        {
            // Veri yoksa
             AddInfoLabel(pivotPanel, "Pivot1453", "Pivot1453:", Color.Black, "Veri Yok", Color.Gray);
        }

         // ---------------------------------------------
        // "TrendYön" Paneli Oluştur/Güncelle
        // ---------------------------------------------
        var trendYonPanel = pnlBilgiler.Controls.OfType<FlowLayoutPanel>()
            .SelectMany(p => p.Controls.OfType<FlowLayoutPanel>())
            .FirstOrDefault(p => (string)p.Tag == "TrendYonPanel");
        if (trendYonPanel == null)
        {
         trendYonPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Tag = "TrendYonPanel" };
         pnlBilgiler.Controls.Add(CreateCollapsibleSection("→ TrendYön Bilgileri", trendYonPanel));
        }

        // A null detail or an empty hh list shows a single "Veri Yok" row.
        if (trendYonDetay != null && trendYonDetay.hh.Count > 0)
        {
            // hh, cc, trendyonnedir, trendyonnedirnumber and sayac are read at the chart's last
            // bar index. Only kosul and modeller are length-checked and fall back to an empty
            // string.
            int lastIndex = gv.BarSayisi - 1;
            float hhValue = trendYonDetay.hh[lastIndex];       // Histogram
            float ccValue = trendYonDetay.cc[lastIndex];       // Çizgi
            string yon = trendYonDetay.trendyonnedir[lastIndex];
            int yonNo = trendYonDetay.trendyonnedirnumber[lastIndex];
            int yonSayac = trendYonDetay.sayac[lastIndex];
            // kosulValue is read but is not shown in any row. An empty model value is shown as
            // "-".
            string kosulValue = trendYonDetay.kosul != null && trendYonDetay.kosul.Count > lastIndex ? trendYonDetay.kosul[lastIndex] : "";
            string modelValue = trendYonDetay.modeller != null && trendYonDetay.modeller.Count > lastIndex ? trendYonDetay.modeller[lastIndex] : "";

            Color trendColor = Color.Gray;
            // The overbought and oversold texts are checked before plain "BOĞA" and "AYI" because
            // they contain those words. Without this order they would be coloured green or red.
            if (yon.Contains("BOĞA AŞIRI ALIŞ")) trendColor = Color.Orange;
            else if (yon.Contains("AYI AŞIRI SATIŞ")) trendColor = Color.Blue;
            else if (yon.Contains("BOĞA")) trendColor = Color.Green;
            else if (yon.Contains("AYI")) trendColor = Color.Red;
            else if (yon.Contains("KARARSIZ")) trendColor = Color.DodgerBlue;

            AddInfoLabel(trendYonPanel, "Çizgi Değeri", "Çizgi Değeri: ", Color.Black, ccValue.ToString("F2"), trendColor);
            AddInfoLabel(trendYonPanel, "Histogram Değeri", "Histogram Değeri: ", Color.Black, hhValue.ToString("F2"), trendColor);
            AddInfoLabel(trendYonPanel, "Yönü", "Yönü: ", Color.Black, yon, trendColor);
            AddInfoLabel(trendYonPanel, "Yön BarSayisi", "Yön BarSayisi: ", Color.Black, yonSayac.ToString(), trendColor);
            AddInfoLabel(trendYonPanel, "Model", "Model: ", Color.Black, string.IsNullOrEmpty(modelValue) ? "-" : modelValue, trendColor);
        }
        else
        {
            AddInfoLabel(trendYonPanel, "TrendYön", "TrendYön:", Color.Black, "Veri Yok", Color.Gray);
        }

        // ---------------------------------------------
        // Grafik Verileri
        // ---------------------------------------------
        int baslangicBar = 0;
        // The chart window starts at the earlier of the third-to-last dip and the third-to-last
        // top. For example, dips [10, 40, 70, 100] and tops [25, 55, 85] give min(40, 25) = 25.
        // With fewer than three of both, the window starts at bar 0.
        int? ucuncuDip = fpivot.DipBarlar.Count < 3 ? (int?)null : fpivot.DipBarlar[fpivot.DipBarlar.Count - 3];
        int? ucuncuTepe = fpivot.TepeBarlar.Count < 3 ? (int?)null : fpivot.TepeBarlar[fpivot.TepeBarlar.Count - 3];
        if (ucuncuDip.HasValue && ucuncuTepe.HasValue) baslangicBar = Math.Min(ucuncuDip.Value, ucuncuTepe.Value);
        else if (ucuncuDip.HasValue) baslangicBar = ucuncuDip.Value;
        else if (ucuncuTepe.HasValue) baslangicBar = ucuncuTepe.Value;

        var ohlcData = new List<(float O, float H, float L, float C)>();
        // Element 0 of ohlcData is bar baslangicBar. Every index passed to the chart below is
        // shifted by baslangicBar and bounds-checked against ohlcData.Count.
        for (int bar = baslangicBar; bar < gv.BarSayisi; bar++)
            ohlcData.Add((gv.O[bar], gv.H[bar], gv.L[bar], gv.C[bar]));

        // The chart control is created once, cached in _chart and added to grafikPanel if it is
        // not there yet. Later calls reload that same instance.
        var chart = _chart;
        if (chart == null)
        {
            chart = new CandleChartControl { Dock = DockStyle.Fill, ActiveTheme = _aktifTema };
            _chart = chart;
            if (grafikPanel != null && !grafikPanel.Controls.Contains(chart))
                grafikPanel.Controls.Add(chart);
        }

        // RSI uyumsuzluk işaretleri
        var rsiIsaretleri = new List<(int, string)>();
        if (fpivot.RsiBilgileri != null && fpivot.RsiBilgileri.Count > 0)
        {
            foreach (var rsiIsaret in fpivot.RsiBilgileri)
            {
                // RSI markers before the window or past its end are dropped.
                int rsiIdx = rsiIsaret.RsiPuNuBarNo - baslangicBar;
                if (rsiIdx >= 0 && rsiIdx < ohlcData.Count)
                    rsiIsaretleri.Add((rsiIdx, rsiIsaret.RsiPuNu));
            }
        }

        // Dip / Tepe etiketleri
        string sonTrend = fpivot.FormasyonTrendi != null && fpivot.FormasyonTrendi.Count > 0 ? fpivot.FormasyonTrendi[fpivot.FormasyonTrendi.Count - 1] : "";
        var pivotEtiketleri = new List<(int, string, bool)>();
        for (int dipSira = 0; dipSira < fpivot.DipBarlar.Count; dipSira++)
        {
            // Numbering counts back from the newest pivot. With 4 dips, the first dip is D4 and
            // the newest is D1. MapDipLabel and MapTepeLabel may rename each label according to
            // the latest trend.
            int dipNo = fpivot.DipBarlar.Count - dipSira;
            int dipIdx = fpivot.DipBarlar[dipSira] - baslangicBar;
            if (dipIdx >= 0 && dipIdx < ohlcData.Count)
            {
                string hamEtiket = $"D{dipNo}";
                string etiket = MapDipLabel(hamEtiket, dipNo, sonTrend);
                pivotEtiketleri.Add((dipIdx, etiket, true));
            }
        }
        for (int tepeSira = 0; tepeSira < fpivot.TepeBarlar.Count; tepeSira++)
        {
            int tepeNo = fpivot.TepeBarlar.Count - tepeSira;
            int tepeIdx = fpivot.TepeBarlar[tepeSira] - baslangicBar;
            if (tepeIdx >= 0 && tepeIdx < ohlcData.Count)
            {
                string hamEtiket = $"T{tepeNo}";
                string etiket = MapTepeLabel(hamEtiket, tepeNo, sonTrend);
                pivotEtiketleri.Add((tepeIdx, etiket, false));
            }
        }

        // Each flag requires one of the two words and the absence of the other, so a text
        // containing both words sets neither flag.
        bool bogaTrendi = sonTrend.Contains("BOĞA") && !sonTrend.Contains("AYI");
        bool ayiTrendi = sonTrend.Contains("AYI") && !sonTrend.Contains("BOĞA");
        if (bogaTrendi && fpivot.DipBarlar != null && fpivot.DipBarlar.Count > 0)
        {
            // In a bull trend, the highest high from the bar after the last dip to the end is
            // labelled "T-D". A bear trend labels the lowest low after the last top "D-D". Ties
            // keep the earliest bar, and nothing is added when the last pivot is the final bar.
            int aramaBas = fpivot.DipBarlar.Last() - baslangicBar + 1;
            if (aramaBas >= 0 && aramaBas < ohlcData.Count)
            {
                int enYuksekIdx = aramaBas;
                float enYuksek = ohlcData[aramaBas].H;
                for (int j = aramaBas + 1; j < ohlcData.Count; j++)
                {
                    if (ohlcData[j].H > enYuksek)
                    {
                        enYuksek = ohlcData[j].H;
                        enYuksekIdx = j;
                    }
                }
                pivotEtiketleri.Add((enYuksekIdx, "T-D", false));
            }
        }
        else if (ayiTrendi && fpivot.TepeBarlar != null && fpivot.TepeBarlar.Count > 0)
        {
            int aramaBas = fpivot.TepeBarlar.Last() - baslangicBar + 1;
            if (aramaBas >= 0 && aramaBas < ohlcData.Count)
            {
                int enDusukIdx = aramaBas;
                float enDusuk = ohlcData[aramaBas].L;
                for (int j = aramaBas + 1; j < ohlcData.Count; j++)
                {
                    if (ohlcData[j].L < enDusuk)
                    {
                        enDusuk = ohlcData[j].L;
                        enDusukIdx = j;
                    }
                }
                pivotEtiketleri.Add((enDusukIdx, "D-D", true));
            }
        }

        // The level series are cut by position from baslangicBar. The pivot bar numbers are
        // filtered and shifted, so that dips [10, 40, 70] with a start of 25 become [15, 45].
        var dip31 = Slice(fpivot.Dip31, baslangicBar);
        var dip21 = Slice(fpivot.Dip21, baslangicBar);
        var tepe31 = Slice(fpivot.Tepe31, baslangicBar);
        var tepe21 = Slice(fpivot.Tepe21, baslangicBar);

        var dipBarlar = SliceBars(fpivot.DipBarlar, baslangicBar);
        var tepeBarlar = SliceBars(fpivot.TepeBarlar, baslangicBar);

        // Onay işaretleri
        var onayIsaretleri = new List<(int, bool, bool, string, Color)>();
        if (fpivot.DipBarlar != null && fpivot.DipBarlar.Count > 0)
        {
            // The confirmation marker sits 6 bars after the last dip or top. It is omitted while
            // fewer than 6 bars have followed that pivot.
            int onayIdx = fpivot.DipBarlar.Last() - baslangicBar + 6;
            if (onayIdx >= 0 && onayIdx < ohlcData.Count)
                onayIsaretleri.Add((onayIdx, true, false, "onay", Color.LimeGreen));
        }
        if (fpivot.TepeBarlar != null && fpivot.TepeBarlar.Count > 0)
        {
            int onayIdx = fpivot.TepeBarlar.Last() - baslangicBar + 6;
            if (onayIdx >= 0 && onayIdx < ohlcData.Count)
                onayIsaretleri.Add((onayIdx, false, true, "onay", Color.Red));
        }

        // Stop çizgileri
        var stopCizgileri = new List<(int, float, Color, float, bool)>();
        if (sonTrend.Contains("AYI") && !sonTrend.Contains("BOĞA") && fpivot.TepeBarlar != null && fpivot.TepeBarlar.Count > 0)
        {
            // In a bear trend, the stop line starts 5 bars after the last top at that bar's high.
            // In a bull trend, it starts 5 bars after the last dip at that bar's low.
            int stopIdx = fpivot.TepeBarlar.Last() - baslangicBar + 5;
            if (stopIdx >= 0 && stopIdx < ohlcData.Count)
            {
                float stopFiyat = ohlcData[stopIdx].H;
                stopCizgileri.Add((stopIdx, stopFiyat, Color.Red, 1f, false));
            }
        }
        if (sonTrend.Contains("BOĞA") && !sonTrend.Contains("AYI") && fpivot.DipBarlar != null && fpivot.DipBarlar.Count > 0)
        {
            int stopIdx = fpivot.DipBarlar.Last() - baslangicBar + 5;
            if (stopIdx >= 0 && stopIdx < ohlcData.Count)
            {
                float stopFiyat = ohlcData[stopIdx].L;
                stopCizgileri.Add((stopIdx, stopFiyat, Color.LimeGreen, 1f, false));
            }
        }

        // Hedef (hareketlilik ortalaması) çizgileri
        var trendCizgiler = new List<CandleChartControl.TrendLineItem>();
        string formasyon = fpivot.FormasyonTrendi != null && fpivot.FormasyonTrendi.Count > 0 ? fpivot.FormasyonTrendi.Last() : "";
        // A missing mobility average counts as 0. Target lines are drawn only when at least one of
        // the two averages is non-zero.
        float ort1 = fpivot.HareketlilikOrtalamasi != null && fpivot.HareketlilikOrtalamasi.Count > 0 ? fpivot.HareketlilikOrtalamasi.Last() : 0f;
        float ort2 = fpivot.HareketlilikOrtalamasi2 != null && fpivot.HareketlilikOrtalamasi2.Count > 0 ? fpivot.HareketlilikOrtalamasi2.Last() : 0f;

        // Highest high / lowest low from the given chart bar to the last one, the earliest bar
        // on ties; -1 when the bar is outside the chart.
        int EnYuksekBarBul(int baslangic)
        {
            if (baslangic < 0 || baslangic >= ohlcData.Count) return -1;
            int enIdx = baslangic;
            for (int j = baslangic + 1; j < ohlcData.Count; j++)
                if (ohlcData[j].H > ohlcData[enIdx].H) enIdx = j;
            return enIdx;
        }

        int EnDusukBarBul(int baslangic)
        {
            if (baslangic < 0 || baslangic >= ohlcData.Count) return -1;
            int enIdx = baslangic;
            for (int j = baslangic + 1; j < ohlcData.Count; j++)
                if (ohlcData[j].L < ohlcData[enIdx].L) enIdx = j;
            return enIdx;
        }

        // Passes both averages and the shared trendCizgiler list to TrendCizgisiCiz, so each call
        // adds its lines to the list handed to LoadData.
        void HedefCizgileriEkle(int bar, float fiyat, bool yukari) => TrendCizgisiCiz(ohlcData, bar, fiyat, ort1, ort2, trendCizgiler, yukari);

        if (ort1 != 0f || ort2 != 0f)
        {
            // The last confirmation distance is read here without a length check. It decides
            // whether a damaged formation counts as a stopped one.
            float onayaUzaklik = fpivot.FormasyonOnayaUzaklik[fpivot.FormasyonOnayaUzaklik.Count - 1];
            if (formasyon != null && formasyon.Contains("BOĞA"))
            {
                // A stopped bull formation, or a damaged one with a positive distance, is anchored
                // at the highest high after the last dip with downward lines. Any other bull text
                // is anchored at the last dip's low with upward lines.
                if (formasyon == "BOĞA(stop)" || (onayaUzaklik > 0f && formasyon == "BOĞA(BozulmuşFormasyon)" && formasyon != "BOĞA"))
                {
                    if (fpivot.DipBarlar != null && fpivot.DipBarlar.Count > 0)
                    {
                        int sonDipIdx = fpivot.DipBarlar.Last() - baslangicBar;
                        int hedefIdx = EnYuksekBarBul(sonDipIdx);
                        if (hedefIdx >= 0)
                        {
                            float hedefFiyat = ohlcData[hedefIdx].H;
                            HedefCizgileriEkle(hedefIdx, hedefFiyat, false);
                        }
                    }
                }
                else if (fpivot.DipBarlar != null && fpivot.DipBarlar.Count > 0)
                {
                    int sonDipIdx = fpivot.DipBarlar.Last() - baslangicBar;
                    if (sonDipIdx >= 0 && sonDipIdx < ohlcData.Count)
                    {
                        float hedefFiyat = ohlcData[sonDipIdx].L;
                        HedefCizgileriEkle(sonDipIdx, hedefFiyat, true);
                    }
                }
            }
            if (formasyon != null && formasyon.Contains("AYI"))
            {
                // This mirrors the bull case. A stopped bear formation, or a damaged one with a
                // negative distance, is anchored at the lowest low after the last top with upward
                // lines. Otherwise the anchor is the last top's high with downward lines.
                if (formasyon == "AYI(stop)" || (onayaUzaklik < 0f && formasyon == "AYI(BozulmuşFormasyon)" && formasyon != "AYI"))
                {
                    if (fpivot.TepeBarlar != null && fpivot.TepeBarlar.Count > 0)
                    {
                        int sonTepeIdx = fpivot.TepeBarlar.Last() - baslangicBar;
                        int hedefIdx = EnDusukBarBul(sonTepeIdx);
                        if (hedefIdx >= 0)
                        {
                            float hedefFiyat = ohlcData[hedefIdx].L;
                            HedefCizgileriEkle(hedefIdx, hedefFiyat, true);
                        }
                    }
                }
                else if (fpivot.TepeBarlar != null && fpivot.TepeBarlar.Count > 0)
                {
                    int sonTepeIdx = fpivot.TepeBarlar.Last() - baslangicBar;
                    if (sonTepeIdx >= 0 && sonTepeIdx < ohlcData.Count)
                    {
                        float hedefFiyat = ohlcData[sonTepeIdx].H;
                        HedefCizgileriEkle(sonTepeIdx, hedefFiyat, false);
                    }
                }
            }
        }

        // Loads the price layer together with every overlay. All indexes are already relative to
        // the window, and fpivot.DipTrend and fpivot.TepeTrend are passed uncut.
        chart.LoadData(ohlcData, dip31, dip21, tepe31, tepe21, formasyonColor, fpivot.DipTrend, fpivot.TepeTrend, dipBarlar, tepeBarlar, rsiIsaretleri, pivotEtiketleri, onayIsaretleri, stopCizgileri, trendCizgiler);

        // FTrend çizgileri
        var griCizgi = SliceFtrend(ftrend?.GriCizgi, baslangicBar);
        var fusyaCizgi = SliceFtrend(ftrend?.FusyaCizgi, baslangicBar);
        var turkuazCizgi = SliceFtrend(ftrend?.TurkuazCizgi, baslangicBar);
        var griNokta = SliceFtrend(ftrend?.GriNokta, baslangicBar);
        var fusyaNokta = SliceFtrend(ftrend?.FusyaNokta, baslangicBar);
        var turkuazNokta = SliceFtrend(ftrend?.TurkuazNokta, baslangicBar);
        chart.LoadFtrendData(ohlcData, griCizgi, fusyaCizgi, turkuazCizgi, griNokta, fusyaNokta, turkuazNokta);

        // TrendYön verileri
        var ccDegerleri = SliceTrendYon(trendYonDetay?.cc, baslangicBar);
        var hhDegerleri = SliceTrendYon(trendYonDetay?.hh, baslangicBar);
        // The direction texts are capped at the number of chart bars, so barRenkleri never has
        // more entries than there are bars.
        var yonler = SliceTrendyonnedir(trendYonDetay?.trendyonnedir, baslangicBar, ohlcData.Count);
        var hhRenkleri = BuildHHRenk(hhDegerleri);
        // BuildCCRenk receives hhRenkleri as a list and can change its entries, so the histogram
        // colours are final only after this call.
        var ccRenkleri = BuildCCRenk(ccDegerleri, hhRenkleri);
        var barRenkleri = BuildBarRenkleri(yonler);
        // A bar where both values are exactly 100 is painted orange. Where both are exactly 0, the
        // histogram value is raised to 100 and both are painted blue, so that bar shows a
        // full-height blue bar.
        for (int j = 0; j < ccDegerleri.Count && j < hhDegerleri.Count; j++)
        {
            if (ccDegerleri[j] == 100f && hhDegerleri[j] == 100f)
            {
                ccRenkleri[j] = Color.Orange;
                hhRenkleri[j] = Color.Orange;
            }
            else if (ccDegerleri[j] == 0f && hhDegerleri[j] == 0f)
            {
                hhDegerleri[j] = 100f;
                ccRenkleri[j] = Color.Blue;
                hhRenkleri[j] = Color.Blue;
            }
        }
        chart.LoadTrendYonData(ohlcData, ccDegerleri, hhDegerleri, ccRenkleri, hhRenkleri, barRenkleri);

        // Runs the Pivot1453 last-bar calculation again before its latest entry is passed to the
        // chart. The entry may be null.
        Pivot1453.HesaplaSonBarBilgileri(pivot1453, sembol);
        var sonPivotBilgi = pivot1453.SonBarBilgileri.LastOrDefault();
        chart.LoadPivot1453Data(ohlcData, sonPivotBilgi);

        // Restores the display mode kept from earlier loads, then picks the panel colours for the
        // active theme: dark grey with light text for Dark, and system control colours with black
        // text otherwise.
        chart.ActiveMode = _lastActiveMode;
        Color panelArkaPlan = _aktifTema == CandleChartControl.ChartTheme.Dark ? Color.FromArgb(32, 35, 41) : SystemColors.Control;
        Color panelYazi = _aktifTema == CandleChartControl.ChartTheme.Dark ? Color.FromArgb(176, 182, 191) : Color.Black;
        ApplyInfoPanelTheme(panelArkaPlan, panelYazi);
        // Requests a repaint after all layers and the theme are in place.
        chart.Invalidate();
      }
      catch (Exception)
      {
      }

        // Copies the elements from position start onward. A null source or a start past the end
        // gives an empty list.
        List<float> Slice(List<float> source, int start)
        {
            var result = new List<float>();
            if (source == null) return result;
            for (int i = start; i < source.Count; i++) result.Add(source[i]);
            return result;
        }

        // Keeps only bar numbers at or after start and shifts them to window positions; the order
        // of the source is kept.
        List<int> SliceBars(List<int> source, int start)
        {
            var result = new List<int>(); if (source == null) return result;
            foreach (int v in source) { if (v >= start) result.Add(v - start); }
            return result;
        }

        List<float> SliceFtrend(List<float> source, int start)
        {
            var result = new List<float>(); if (source == null) return result;
            for (int i = start; i < source.Count; i++) result.Add(source[i]);
            return result;
        }

        // Maps each direction text to a bar colour. The overbought, oversold and "KARARSIZ" checks
        // come before plain "BOĞA" and "AYI", and anything unmatched is gray.
        List<Color> BuildBarRenkleri(List<string> trendyonnedir)
        {
            var result = new List<Color>();
            foreach (var yon in trendyonnedir)
            {
                if (yon.Contains("BOĞA AŞIRI ALIŞ")) result.Add(Color.Orange);
                else if (yon.Contains("AYI AŞIRI SATIŞ")) result.Add(Color.Blue);
                else if (yon.Contains("KARARSIZ")) result.Add(Color.DarkTurquoise);
                else if (yon.Contains("BOĞA")) result.Add(Color.LimeGreen);
                else if (yon.Contains("AYI")) result.Add(Color.Red);
                else result.Add(Color.Gray);
            }
            return result;
        }

        // Same as Slice, but stops once maxCount entries have been collected.
        List<string> SliceTrendyonnedir(List<string> source, int start, int maxCount)
        {
            var result = new List<string>();
            if (source == null) return result;
            for (int i = start; i < source.Count && result.Count < maxCount; i++)
                result.Add(source[i]);
            return result;
        }

        List<float> SliceTrendYon(List<float> source, int start)
        {
            var result = new List<float>();
            if (source == null) return result;
            for (int i = start; i < source.Count; i++) result.Add(source[i]);
            return result;
        }

        // Colours each bar by its change from the previous value: Lime for a rise, Red for a fall,
        // and the previous colour when equal. The first bar is Gray, so [1, 2, 2, 1] gives Gray,
        // Lime, Lime, Red.
        List<Color> BuildHHRenk(List<float> hhVals)
        {
            var result = Enumerable.Repeat(Color.Gray, hhVals.Count).ToList();
            for (int i = 1; i < hhVals.Count; i++)
            {
                if (hhVals[i] > hhVals[i - 1]) result[i] = Color.Lime;
                else if (hhVals[i] < hhVals[i - 1]) result[i] = Color.Red;
                else result[i] = result[i - 1];
            }
            return result;
        }

        // The line colours follow the same rise, fall and carry rule. A second pass marks
        // disagreements: when the histogram is red and the line lime, the line turns Turquoise;
        // when the histogram is lime and the line red, the histogram entry turns Turquoise.
        // hhRenkVals is expected to have an entry for each index of ccVals.
        List<Color> BuildCCRenk(List<float> ccVals, List<Color> hhRenkVals)
        {
            var result = Enumerable.Repeat(Color.Gray, ccVals.Count).ToList();
            for (int i = 1; i < ccVals.Count; i++)
            {
                if (ccVals[i] > ccVals[i - 1]) result[i] = Color.Lime;
                else if (ccVals[i] < ccVals[i - 1]) result[i] = Color.Red;
                else result[i] = result[i - 1];
            }
            for (int i = 1; i < ccVals.Count; i++)
            {
                if (hhRenkVals[i] == Color.Red && result[i] == Color.Lime) result[i] = Color.Turquoise;
                if (hhRenkVals[i] == Color.Lime && result[i] == Color.Red) hhRenkVals[i] = Color.Turquoise;
            }
            return result;
        }

        // Green for a positive percentage, red for a negative one and gray for exactly zero.
        Color PctColor(float p)
        {
            if (p > 0) return Color.Green;
            if (p < 0) return Color.Red;
            return Color.Gray;
        }
     }
 }
}
