/*
 * Builds and recolors the key/value rows of the info panel, maps period codes to bar counts,
 * refreshes the price header from Binance candles, and runs this form's guided tour. AddInfoLabel
 * creates one tagged FlowLayoutPanel per key, holding a key label and a value label.
 * ApplyInfoPanelThemeRecursive later reads those label tags to decide which colors follow the
 * theme. LoadSonBarBilgileri rebuilds the views synchronously through VeriYenile. A background
 * task then probes the Binance spot API, fetches recent candles and hands them to
 * RefreshCombo_SembolFiyatlari, which posts the header text back to the UI thread. The
 * _isRefreshing flag and the _cts token are shared between the caller and that task, and
 * _aktifTema picks dark or light colors throughout.
 */
using ideal.CoachMark;
using ideal.Forms;
using ideal.Helpers;
using ideal.Models;
using ideal.Services;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static ideal.Helpers.CandleChartControl;
using static System.Net.WebRequestMethods;
using Label = System.Windows.Forms.Label;
using Timer = System.Windows.Forms.Timer;
using Formatting = Newtonsoft.Json.Formatting;

namespace ideal.Forms
{
    public partial class DetayForm : Form
    {
        /// <summary>
        /// Paints every descendant of parent with one back color and recolors labels by kind. Arrow
        /// rows ("→ ...") take a fixed theme color, INFO_KEY labels always take textColor, and any
        /// other label takes textColor only while it is black. Black is tested by ToArgb value, so
        /// Color.Black and FromArgb(0,0,0) both count. A value label added with a non-black color
        /// therefore keeps it.
        /// </summary>
        private void ApplyInfoPanelThemeRecursive(Control parent, Color panelBack, Color textColor)
        {
            foreach (Control c in parent.Controls)
            {
                // tüm container + flow
                c.BackColor = panelBack;

                // label renkleri
                if (c is Label lb)
                {
                    // "→ xxx" satırları
                    if ((lb.Text ?? string.Empty).StartsWith("→"))
                    {
                        // The arrow check runs before the tag check, so even an INFO_KEY label
                        // whose text starts with "→" gets the arrow color instead of textColor.
                        lb.ForeColor = (_aktifTema == CandleChartControl.ChartTheme.Dark)? Color.FromArgb(222, 226, 235): Color.Blue;
                    }
                    else if (lb.Tag as string == "INFO_KEY")
                    {
                        // ♦ Key ne her zaman siyah / beyaz
                        lb.ForeColor = textColor;
                    }
                    else
                    {
                        // Eğer bu tip label zaten başka yerde özel renkle eklendiyse dokunma,
                        // ama bazıları hâlâ eski textColor ile geldiyse siyahı beyaz yapmak istiyorsan:
                        if (lb.ForeColor.ToArgb() == Color.Black.ToArgb())
                            lb.ForeColor = textColor;   // sadece siyah → temaya göre siyah/beyaz
                                                        // ELSE yazma, override etme
                    }
                }

                // Recursing after each child is recolored reaches nested containers at any depth;
                // parent itself is never recolored, only its descendants.
                ApplyInfoPanelThemeRecursive(c, panelBack, textColor);
            }
        }

        /// <summary>
        /// Returns true when control is pnlBilgiler itself or sits anywhere beneath it, found by
        /// walking the Parent chain up to the top; a null control or a null pnlBilgiler gives
        /// false.
        /// </summary>
        private bool IsInsideInfoPanel(Control control)
        {
            if (control == null || pnlBilgiler == null)
                return false;

            // Control → parent'larına doğru çık, eğer pnlBilgiler'e ulaşırsak true
            Control walker = control;
            while (walker != null)
            {
                // Reference comparison, so only that exact panel instance counts, not another
                // panel that merely looks the same.
                if (ReferenceEquals(walker, pnlBilgiler))
                    return true;

                walker = walker.Parent;
            }

            return false;
        }

        /// <summary>
        /// Exact, case-sensitive match of the button text against thirteen fixed codes. Anything
        /// else returns false, including lower-case letters, surrounding spaces or null text, which
        /// falls to the default branch.
        /// </summary>
        private static bool _tumPeriyotButonuMu(string text)
        {
            switch (text)
            {
                case "15":
                case "30":
                case "60":
                case "120":
                case "240":
                case "1":
                case "2":
                case "4":
                case "5":
                case "8":
                case "A":
                case "G":
                case "H":
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Adds or updates one key/value row in targetPanel, identified by the key string stored in
        /// the row's Tag. On a repeat call for the same key, only the value text and value color
        /// change. The text, colortext and flow arguments are ignored then, so a row's caption and
        /// direction are fixed by its first call.
        /// </summary>
        private void AddInfoLabel(
    Control targetPanel,
    string key,
    string text,
    Color colortext,
    string value,
    Color colorvalue,
    FlowDirection flow = FlowDirection.LeftToRight)
        {
            // Aynı key için daha önce eklenmiş mi kontrol et
            var existingFlow = targetPanel.Controls
                .OfType<FlowLayoutPanel>()
                .FirstOrDefault(p => (string)p.Tag == key);

            // The search above covers only direct children of targetPanel, so a row with the same
            // key nested deeper is not found and a second row is created.
            if (existingFlow != null)
            {
                // The value label is the last label because it is added after the key label below;
                // any label added after it in the row would become the one updated.
                var valueLabelExisting = existingFlow.Controls.OfType<Label>().LastOrDefault();
                if (valueLabelExisting != null)
                {
                    valueLabelExisting.Text = value;
                    valueLabelExisting.ForeColor = colorvalue;
                }
                return;
            }

            // New rows take (32,35,41) in dark theme and SystemColors.Control otherwise, and both
            // labels copy that color; a later ApplyInfoPanelThemeRecursive call replaces it with
            // its own panelBack.
            var flowPanel = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = flow,
                WrapContents = false,
                Margin = new Padding(3),
                Tag = key,
                BackColor = (_aktifTema == CandleChartControl.ChartTheme.Dark)
? Color.FromArgb(32, 35, 41)
: SystemColors.Control
            };

            // The INFO_KEY tag makes this label always follow textColor in
            // ApplyInfoPanelThemeRecursive.
            var keyLabel = new Label
            {
                Text = text,
                AutoSize = true,
                Margin = new Padding(0),
                Font = new Font("Segoe UI", 10, FontStyle.Regular),
                ForeColor = colortext,
                BackColor = flowPanel.BackColor,
                Tag = "INFO_KEY",
            };

            // INFO_VALUE is not tested by the theme pass, so this label falls under its black-only
            // rule and keeps any non-black colorvalue.
            var valueLabel = new Label
            {
                Text = value,
                AutoSize = true,
                Margin = new Padding(0),
                Font = new Font("Segoe UI", 10, FontStyle.Regular),
                ForeColor = colorvalue,
                BackColor = flowPanel.BackColor,
                Tag = "INFO_VALUE"
            };

            flowPanel.Controls.Add(keyLabel);
            flowPanel.Controls.Add(valueLabel);

            targetPanel.Controls.Add(flowPanel);
        }

        /// <summary>
        /// Maps a period code to a bar count after trimming and upper-casing it. For example, " h "
        /// resolves as "H" and gets 25000. Null becomes an empty string and falls to the default of
        /// 5000, as does any unlisted code such as "60" or "G".
        /// </summary>
        private int GetBarCountByPeriyotPivot(string periyot)
        {
            switch ((periyot ?? "").Trim().ToUpperInvariant())
            {


                case "2":   return 10000;
                case "4":   return 20000;
                case "8":   return 40000;
                case "15":  return 15000;
                case "30":  return 30000;
                case "120": return 10000;
                case "240": return 20000;
                case "H":   return 25000;
                case "A":   return 105000;
                default:    return 5000;
            }
        }
        /// <summary>
        /// Uses the same normalization as GetBarCountByPeriyotPivot, and every count here is one
        /// fifth of the pivot table's. For example, "A" gives 105000 there and 21000 here, and the
        /// defaults are 5000 against 1000.
        /// </summary>
        private int GetBarCountByPeriyot(string periyot)
        {
            switch ((periyot ?? "").Trim().ToUpperInvariant())
            {
                //Çabuk UI acilması için secile bütün periyotlara bakıp , 
                // veriyi ByPeriyotPivot ile yükleyip ,Inteval persentile göre göstericez. 
                case "2": return 2000;
                case "4": return 4000;
                case "8": return 8000;
                case "15": return 3000;
                case "30": return 6000;
                case "120": return 2000;
                case "240": return 4000;
                case "H": return 5000;
                case "A": return 21000;
                default: return 1000;
            }
        }

        /// <summary>
        /// Refreshes the views for the active symbol: VeriYenile runs on the calling thread, then a
        /// fire-and-forget task checks Binance and updates the price header. While _isRefreshing is
        /// set, further calls return at once. The flag is cleared only in the task's finally block,
        /// so calls made during the whole probe and candle fetch are dropped.
        /// </summary>
        private void LoadSonBarBilgileri()
        {
            if (_isRefreshing)
                return;

            _isRefreshing = true;

            // Charts and info panels are rebuilt by VeriYenile; the task below checks Binance and
            // refreshes the price header from its candles.
            VeriYenile();

            // ♦ En kritik kısım:
            // _aktifSembol ve timer thread'inde değişmesin diye yerel kopya al
            string sembol = _aktifSembol;

            // Sembol değişirken latest response REDDEDİLSİN
            var token = _cts.Token;
            // The task is not awaited, so its results reach the UI only through BeginInvoke, and
            // its errors end in the catch blocks below rather than at the caller.
            _ = Task.Run(async () =>
            {

                try
                {
                    // Zaten iptal edilmişse hiç uğraşma
                    token.ThrowIfCancellationRequested();

                    // Read on the background thread, so this is the period as of when the task
                    // runs, not when the refresh was requested.
                    string periyot = _periyot;



                    // ==================================================
                    // 2) BINANCE AKTIFLIK KONTROLU (THREAD-SAFE)
                    // ==================================================
                    string hedefAdres =
        Properties.Settings.Default.BinanceSpotBaseUrl.TrimEnd('/') + "/api/v3/trades?symbol=ETHUSDT&limit=1";

                    HttpResponseMessage response;

                    bool aktifMi = false; // 🔑 asla null kalmasın

                    // The probe always asks for one ETHUSDT trade, whatever symbol is active, so
                    // it tests whether the configured spot endpoint answers, not the symbol.
                    // Trimming '/' from the base URL keeps a single slash before the path.
                    try
                    {
                        // A network error and a non-success status, turned into an exception just
                        // below, both end in the catch, so aktifMi is always a definite true or
                        // false.
                        response = await _http.GetAsync(hedefAdres);

                        if (!response.IsSuccessStatusCode)
                            throw new Exception("HTTP başarısız");

                        aktifMi = true;
                    }
                    catch
                    {
                        aktifMi = false;
                    }
                    // ==================================================
                    // 3) UI’Yİ GÜVENLİ GÜNCELLE (SADECE BİR KEZ)
                    // ==================================================
                    if (token.IsCancellationRequested)
                        return;

                    // Controls are touched only through BeginInvoke because this code runs on a
                    // pool thread; the call is queued, not waited on, so the candle fetch starts
                    // right away.
                    BeginInvoke((Action)(() =>
                    {
                        _btnSembolPozitif.Visible = aktifMi;

                        // Visible was just set to aktifMi, so the maroon and dark red colors are
                        // applied to a button that is hidden at that moment.
                        _btnSembolPozitif.BackColor = aktifMi
                            ? ((_aktifTema == CandleChartControl.ChartTheme.Dark)
                                ? Color.FromArgb(0, 112, 50)
                                : Color.Green)
                            : ((_aktifTema == CandleChartControl.ChartTheme.Dark)
                                ? Color.Maroon
                                : Color.DarkRed);
                    }));


                    // 500 bars are requested for every period, independent of
                    // GetBarCountByPeriyot, since these candles feed only the header price and
                    // change.
                    const int fixedBarCount = 500;

                    // JSON → Candle listesi (async)
                    List<BinanceCandle> mumlar =
                        await new BinanceRestService().GetCandlesAsync(
                            sembol,
                            BinanceRestService.MapPeriyotToBinanceInterval(periyot),
                             fixedBarCount
                        );

                    // Eğer iptal edildiyse kes
                    if (token.IsCancellationRequested)
                        return;

                    // A null list skips the header update, while an empty list is passed on and
                    // rejected by RefreshCombo_SembolFiyatlari's own guard.
                    if (mumlar != null )
                    {                       

                        RefreshCombo_SembolFiyatlari(
                            _aktifSembol,
                            _periyot,
                            _marketKod,
                            mumlar);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Beklenen durum → sessizce çık
                    return;
                }
                catch (Exception ex)
                {
                    // Debug.WriteLine is compiled only when DEBUG is defined, so in other builds
                    // these errors are silent and the header keeps its previous text.
                    Debug.WriteLine("LoadSonBarBilgileri hata: " + ex.Message);
                }
                finally
                {
                    // Bayrağı burada bırak
                    _isRefreshing = false;
                }
            });
        }


        /// <summary>
        /// Shows the last candle's close and its change against the previous candle's close in the
        /// symbol header. Runs on the refresh task, so the label is set through BeginInvoke.
        /// </summary>
        private void RefreshCombo_SembolFiyatlari(string sembol, string periyot, string market, List<BinanceCandle> mumlar)
        {
            // Returns early when there is nothing to show, or when the form is closing, disposed
            // or has no handle, since BeginInvoke below needs a live window handle.
            if (mumlar == null || mumlar.Count == 0 || _isClosing || IsDisposed || !IsHandleCreated)
                return;

            float sonFiyat = mumlar[mumlar.Count - 1].Close;
            // With a single candle, the change is measured against that candle's own open instead
            // of a previous close.
            float oncekiKapanis = mumlar.Count > 1 ? mumlar[mumlar.Count - 2].Close : mumlar[0].Open;
            // Example: previous close 100 and last close 103 give (103 - 100) / 100 * 100 = 3,
            // shown as %3.00; a previous value of 0 yields 0 instead of dividing by zero.
            float yuzde = oncekiKapanis != 0 ? (sonFiyat - oncekiKapanis) / oncekiKapanis * 100f : 0f;
            // Keeps only the text after the last apostrophe, so "X'ABC" shows as "ABC", a symbol
            // without one shows whole, and a null symbol stays null.
            string sadeceSembol = sembol?.Split('\'').LastOrDefault() ?? sembol;

            BeginInvoke((Action)(() =>
            {
                // Example: symbol ETHUSDT, price 2500, period H and change 1.234 give "ETHUSDT
                // (2500)  (H) %1.23", using the current culture's decimal separator.
                _lblSembolPeriyot.Text = $"{sadeceSembol}   ({sonFiyat})  ({periyot}) %{yuzde:F2}";
            }));
        }

        /// <summary>
        /// Builds the tour once and caches it in _tour, so later calls restart the same step list.
        /// Steps with Target hold the control reference read when the list is built on the first
        /// call. Steps with DynamicTarget hold a lambda that looks the control up through a getter
        /// or FindBilgiLabel instead.
        /// </summary>
        private void StartDetayTour()
        {
            var parent = this.FindForm();
            // The tour is attached to the form found here; if none is found, nothing is built or
            // started.
            if (parent == null) return;

            if (_tour == null)
            {
                var steps = new List<CoachTourStep>
    {
        new CoachTourStep
{
     Target = pnlPeriyot,   // dinamik oluşturuluyor, serializer'a yazmayacağız
    Title  = "Periyot ve Gezinme",
    Body   = "Üstteki periyot butonlarıyla grafiği değiştirirsin. Oklarla sembol listesinde ileri/geri gidersin."
},

new CoachTourStep
{
    Target = _lblTakipKalp,     // dinamik oluşturuluyor, serializer'a yazmayacağız
    Title  = "Takip (Kalp)",
    Body   = "Kalbe tıklayıp bu sembol+periyot için LONG/SHORT Takip Listem e, takip kaydı açabilirsin."
},

new CoachTourStep
{
    Target = btnPrev,           // dinamik oluşturuluyor, serializer'a yazmayacağız
    Title  = "Sembol Değiştir",
    Body   = "← / → ile aynı market listesindeki semboller arasında hızlı dolaşırsın."
},

        new CoachTourStep
    {
        DynamicTarget = () => GetCmbMarket(),
        Title = "Market Seçimi",
        Body = "Market değiştirince sembol listesi yenilenir ve ilk sembol yüklenir."
    },

    new CoachTourStep
    {
        DynamicTarget = () => GetTxtSembolAra(),
        Title = "Sembol Arama",
         Body = "ilk 2  Sembol kodunu yaz ,soldaki markete gore eşleşenler gelir. seçili üzerinde ise Enter’a basabilir veya 'Sembol Getir' ile geçebilirsin."
    },

    new CoachTourStep
    {
        DynamicTarget = () => GetBtnSembolGetir(),
            Title = "Sembol Getir",
  Body = "Yazdığın sembol soldaki seçili markette bulunursa yükler. Bulunamazsa seçili marketten listeyi tazeler ve tekrar dener."
    },

        new CoachTourStep
    {
        Target = _numInterval,
        Title = "Oto Güncelleme Aralığı",
        Body = "Oto güncelleme açıksa kaç saniyede bir yenileneceğini buradan ayarlarsın."
    },
        new CoachTourStep
    {
        DynamicTarget = () => GetChkAutoRefresh(),
        Title = "Oto Güncelle",
           Body = "Seçili ise ,yazılı zaman aralığı kadar otomatik bilgileri günceller, Güncelle butonu devre dışı kalır."
    },

             new CoachTourStep
    {
        DynamicTarget = () => GetBtnGuncelle(),   // gerçek güncelle butonu
        Title = "Manuel Güncelle",
        Body = "Oto kapalıyken tek sefer veri yenilersin."
    },

         new CoachTourStep
    {
        Target = cmbOranSembol,
        Title = "Para Birimi / Oranlı Grafik",
        Body = "Orjinal: normal fiyat. USD/EUR/ALTIN/GÜMÜŞ/ENDEKS seçilirse , sembol oranlı hesapla görüntülenir.\n!Oranbazlı bakmak için ilgili sembollerin verisi tam olmalıdır. \nUSDTRY , EURTRY , GLD , SLV ,XU100 verileri güncel olmalıdır."
    },

     new CoachTourStep
    {
        DynamicTarget = () => GetLblSembolPeriyot(),
        Title = "Sembol + Son Fiyat Bilgisi + Periyot + Gün %Primi",
        Body = "Anlık seçili sembol/fiyat + periyot ve gün yüzdesi burada gösterilir."
    },

        new CoachTourStep
    {
        Target = pnlBilgiler,   // katlanır alan
        Title = "Bilgi Panelleri (Katlanır)",
        Body = "Soldaki başlıklara tıklayınca içerik açılır/kapanır. Açılan başlığa göre sağ grafikte mod otomatik değişir."
    },

    new CoachTourStep
    {
        DynamicTarget = () => FindBilgiLabel("Formasyon"),
        Title = "Formasyon Modu",
        Body = "Bu başlığa tıklayınca grafik Formasyon görünümüne geçer ve Formasyon bilgi paneli açılır."
    },

    new CoachTourStep
    {
        DynamicTarget = () => FindBilgiLabel("FTrend"),
        Title = "FTrend Modu",
        Body = "Bu başlığa tıklayınca grafik FTrend (çizgi/nokta) görünümüne geçer ve Ftrend bilgi paneli açılır"
    },

         new CoachTourStep
    {
        DynamicTarget = () => FindBilgiLabel("Pivot1453"),
        Title = "Pivot1453 Modu",
        Body = "Bu başlığa tıklayınca grafik Pivot1453 görünümüne geçer ve Pivot bilgi paneli açılır"
    },

    new CoachTourStep
    {
        DynamicTarget = () => FindBilgiLabel("TrendYön"),
        Title = "TrendYön Modu",
        Body = "Bu başlığa tıklayınca grafik TrendYön (cc/hh/bar renkleri) görünümüne geçer ve Trend Yön bilgi paneli açılır."
    },

    new CoachTourStep
    {
        Target = grafikPanel,   // grafik çizildiği panel
        Title = "Grafik Alanı",
        Body = "Sağ tarafta mum grafiği + etiketler + çizgiler + seçili moda göre overlay’ler görünür.\nilgi bara tıklarsanız sol üst köşede o barın Açılış,Kapanış,Yüksek,Düşük Fiyat Bilgileri Gelir."
    },

 };

                _tour = new CoachTour(parent, steps);
            }

            // Start runs on every call, whether the tour was just built or reused from an earlier
            // call.
            _tour.Start();
        }


    }
}
