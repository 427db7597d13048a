using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using ideal.CoachMark;
using ideal.Domain;
using ideal.Models;
using ideal.Services;
using Newtonsoft.Json;

namespace ideal.Views
{
    public class FiltreForm : Form
    {
        TextBox txtAd;
        CheckedListBox clbMarketler, clbSemboller, clbPeriyot, clbKriterler;
        Panel panelKosullar;
        Button btnKaydet, btnIptal;
        string _orijinalAd;
        TextBox txtKriterAra;
        bool _rebuildingKriterler;
        TextBox txtSembolAra;
        Button btnSembolTemizle;
        bool _rebuildingSemboller;
        Panel _sembolSearchBar;              // Arama kutusu panel'i (Sembol Seçimi altında)
        CheckBox chkKisisel;
        CoachTour _tour;
        Button btnTur;
        bool _isLoadingSemboller;

        List<string> seciliMarketler = new List<string>();
        List<string> seciliSemboller = new List<string>();
        public Filtre Sonuc { get; private set; }

        private Dictionary<string, (TextBox min, TextBox max)> kriterInputlar = new Dictionary<string, (TextBox, TextBox)>();

        // ====== KRİTERLER YÖNETİMİ ======
        private List<string> _allKriterler = new List<string>();
        private readonly HashSet<string> _seciliKriterSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // ====== SEMBOLLER YÖNETİMİ ======
        private readonly HashSet<string> _seciliSembolSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private List<string> _allSemboller = new List<string>();

        private void ClbKriterler_MouseMove(object sender, MouseEventArgs e)
        {
            int idx = clbKriterler.IndexFromPoint(e.Location);

            // Boş alana gelince tooltip'i gizle
            if (idx < 0)
            {
                _lastTipIndex = -1;
                _tt.Hide(clbKriterler);
                return;
            }

            // Aynı item üzerinde hareket ediyorsak tekrar SetToolTip yapma (flicker yapar)
            if (idx == _lastTipIndex) return;
            _lastTipIndex = idx;

            var text = clbKriterler.Items[idx]?.ToString() ?? "";
            var tip = GetKriterTooltipText(text);

            if (string.IsNullOrWhiteSpace(tip))
            {
                _tt.Hide(clbKriterler);
                return;
            }

            _tt.SetToolTip(clbKriterler, tip);
        }

        private string GetKriterTooltipText(string kriterAdi)
        {
            if (string.IsNullOrWhiteSpace(kriterAdi)) return "";

            if (_kriterTooltip.TryGetValue(kriterAdi, out var tip))
                return tip;

            return kriterAdi; // yoksa adı göster
        }

        private static readonly Dictionary<string, string> _kriterTooltip = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // Basic
            ["basic_SistemGetir"] = "kendi sistemini ekliyorsun ,hangi çizgi değeri(0,1,2..) filtre edecek seçiyorsun\n1 den fazla sistem ekleyebilrsin.",
            ["basic_idealRsi"] = "Klasik RSI 14 Kapanış Değer aralığını filtre eder .\nMin 0 Max 30 seçiminde 0 ile 30 arasındakileri getirir.",
            ["fiyat_Acilis"] = "Belirli Açılış Fiyat Aralığındakileri seçme (1-10..)",
            ["fiyat_Kapanis"] = "Belirli Kapanış/Son Fiyat Aralığındakileri seçme (1-10..)",
            ["fiyat_Yuksek"] = "Belirli Yüksek Fiyat Aralığındakileri seçme (1-10..)",
            ["fiyat_Dusuk"] = "Belirli Dusuk Fiyat Aralığındakileri seçme (1-10..)",
            ["fiyat_Hacim"] = "Belirli Hacim Aralığındakileri seçme (1-10..)",
            ["fiyat_YuzdeGun"] = "Son Gün % Primi Aralığındakileri seçme (1-10..) ",
            ["fiyat_YuzdeGunOnceki"] = "Önceki Gün % Primi Aralığındakileri seçme (1-10..) ",
            ["fiyat_YuzdeBuHafta"] = "Bu Hafta % Primi Aralığındakileri seçme (1-10..) ",
            ["fiyat_YuzdeBirHafta"] = "Son 7 Gün % Primi Aralığındakileri seçme (1-10..) ",
            ["fiyat_YuzdeBuAy"] = "Bu Ay % Primi Aralığındakileri seçme (1-20..) ",
            ["fiyat_YuzdeBirAy"] = "Son 30 Gün % Primi Aralığındakileri seçme (1-20..) ",

            // TrendYon
            ["trendyon_Histogram"] = "TrendYön histogram (Dikey Çizgi) değeri Kaç Olsun (0-100 gibi)",
            ["trendyon_Cizgi"] = "TrendYön Çizgi değeri Kaç Olsun (0-100 gibi)",
            ["trendyon_YonKacBar"] = "TrendYön  BOĞA/AYI vs. Kaçbar Olsun? (1-10 gibi)",
            ["trendyon_TrendYonNedir"] = "TrendYön sınıflandırması: BOĞA/AYI vs.",
            ["trendyon_Modeller"] = "TrendYön Hangi Modelde Olsun? Boğa Uzamış Düşüş/Boğa Devam Trendi/Modelsiz... ",

            // Global Trend
            ["ftrend_GriYon"] = "Gri Yön sınıflandırması: BOĞA/AYI vs.",
            ["ftrend_FusyaYon"] = "Fusya Yön sınıflandırması: BOĞA/AYI vs.",
            ["ftrend_TurkuazYon"] = "Turkuaz Yön sınıflandırması: BOĞA/AYI vs.",
            ["ftrend_GriYonSayac"] = "Gri Yön BOĞA/AYI vs. Kaçbar Olsun? (1-10.. gibi)",
            ["ftrend_FusyaYonSayac"] = "Fuşya Yön BOĞA/AYI vs. Kaçbar Olsun? (1-10.. gibi)",
            ["ftrend_TurkuazYonSayac"] = "Turkuaz Yön BOĞA/AYI vs. Kaçbar Olsun? (1-10.. gibi)",
            ["ftrend_GriNoktaFiyatDurum"] = "Son Fiyat Gri Noktanın Neresinde Olsun ? Üstünde/Altında/Kırdı... ",
            ["ftrend_FusyaNoktaFiyatDurum"] = "Son Fiyat Fuşya Noktanın  Neresinde Olsun ? Üstünde/Altında/Kırdı... ",
            ["ftrend_TurkuazNoktaFiyatDurum"] = "Son Fiyat Turkuaz Noktanın  Neresinde Olsun ? Üstünde/Altında/Kırdı... ",
            ["ftrend_FusyaCizgiFiyatDurum"] = "Son Fiyat Fuşya Çizginin Neresinde Olsun ? Üstünde/Altında/Kırdı... ",
            ["ftrend_TurkuazCizgiFiyatDurum"] = "Son Fiyat Turkuaz Çizginin Neresinde Olsun ? Üstünde/Altında/Kırdı... ",
            ["ftrend_GriCizgiFiyatDurum"] = "Son Fiyat Gri Çizginin Neresinde Olsun ? Üstünde/Altında/Kırdı... ",
            ["ftrend_GriCizgiEgim"] = "Gri Çizginin Eğimi Nasıl Olsun ? Yatay/Yükselen/Düşen",
            ["ftrend_FusyaCizgiEgim"] = "Fuşya Çizginin Eğimi Nasıl Olsun ? Yatay/Yükselen/Düşen",
            ["ftrend_TurkuazCizgiEgim"] = "Turkuaz Çizginin Eğimi Nasıl Olsun ? Yatay/Yükselen/Düşen",
            ["ftrend_GriCizgiEgimSayac"] = "Gri Çizginin Yatay/Yükselen/Düşen Eğimi Kaçbar Olsun? (1-10.. gibi)",
            ["ftrend_FusyaCizgiEgimSayac"] = "Fuşya Çizginin Yatay/Yükselen/Düşen Eğimi Kaçbar Olsun? (1-10.. gibi)",
            ["ftrend_TurkuazCizgiEgimSayac"] = "Turkuaz Çizginin Yatay/Yükselen/Düşen Eğimi Kaçbar Olsun? (1-10.. gibi)",
            ["ftrend_GriNoktaEgim"] = "Gri Noktanın Eğimi Nasıl Olsun ? Yatay/Yükselen/Düşen",
            ["ftrend_FusyaNoktaEgim"] = "Fuşya Noktanın Eğimi Nasıl Olsun ? Yatay/Yükselen/Düşen",
            ["ftrend_TurkuazNoktaEgim"] = "Turkuaz Noktanın Eğimi Nasıl Olsun ? Yatay/Yükselen/Düşen",
            ["ftrend_GriNoktaEgimSayac"] = "Gri Noktanın Yatay/Yükselen/Düşen Eğimi Kaçbar Olsun? (1-10.. gibi)",
            ["ftrend_FusyaNoktaEgimSayac"] = "Fuşya Noktanın Yatay/Yükselen/Düşen Eğimi Kaçbar Olsun? (1-10.. gibi)",
            ["ftrend_TurkuazNoktaEgimSayac"] = "Turkuaz Noktanın Yatay/Yükselen/Düşen Eğimi Kaçbar Olsun? (1-10.. gibi)",
            ["ftrend_TurkuazNoktaOzelAyiSayac"] = "Turkuaz Yön Ayı Olduktan Sonraki Turkuaz Noktaların \nAşağı Merdiven Basamak Sayısı (1-10.. gibi)",
            ["ftrend_TurkuazNoktaOzelBogaSayac"] = "Turkuaz Yön Boğa Olduktan Sonraki Turkuaz Noktaların \nYukarı Merdiven Basamak Sayısı Seçimi (1-10.. gibi)",
            ["ftrend_GriNoktaFiyataUzaklik"] = "Fiyatın Gri noktaya % mesafesini filtre eder \nfiyat gri noktanın %2  üstünde olsun istiyorsak min -2 max 0 ( -2 ,0 aralığındakileri getirir)\nfiyat gri noktanın %2  altında olsun istiyorsak min 0 max 2 (0 ,2 aralığındakileri getirir)",
            ["ftrend_FusyaNoktaFiyataUzaklik"] = "Fiyatın Fuşya noktaya % mesafesini filtre eder \nfiyat Fuşya noktanın %2  üstünde olsun istiyorsak min -2 max 0 ( -2 ,0 aralığındakileri getirir)\nfiyat Fuşya noktanın %2  altında olsun istiyorsak min 0 max 2 (0 ,2 aralığındakileri getirir)",
            ["ftrend_TurkuazNoktaFiyataUzaklik"] = "Fiyatın Turkuaz noktaya % mesafesini filtre eder \nfiyat Turkuaz noktanın %2  üstünde olsun istiyorsak min -2 max 0 ( -2 ,0 aralığındakileri getirir)\nfiyat Turkuaz noktanın %2  altında olsun istiyorsak min 0 max 2 (0 ,2 aralığındakileri getirir)",
            ["ftrend_GriCizgiFiyataUzaklik"] = "Fiyatın Gri Çizgiye % mesafesini filtre eder \nfiyat Gri çizginin %2  üstünde olsun istiyorsak min -2 max 0 ( -2 ,0 aralığındakileri getirir)\nfiyat Gri çizginin %2  altında olsun istiyorsak min 0 max 2 (0 ,2 aralığındakileri getirir)",
            ["ftrend_FusyaCizgiFiyataUzaklik"] = "Fiyatın Fuşya Çizgiye % mesafesini filtre eder \nfiyat Fuşya çizginin %2  üstünde olsun istiyorsak min -2 max 0 ( -2 ,0 aralığındakileri getirir)\nfiyat Fuşya çizginin %2  altında olsun istiyorsak min 0 max 2 (0 ,2 aralığındakileri getirir)",
            ["ftrend_TurkuazCizgiFiyataUzaklik"] = "Fiyatın Turkuaz Çizgiye % mesafesini filtre eder \nfiyat Turkuaz çizginin %2  üstünde olsun istiyorsak min -2 max 0 ( -2 ,0 aralığındakileri getirir)\nfiyat Turkuaz çizginin %2  altında olsun istiyorsak min 0 max 2 (0 ,2 aralığındakileri getirir)",

            // Pivot1453
            ["pivot1453_Yön"] = "Pivotun Yön sınıflandırması: BOĞA/AYI/Geçici... vs.",
            ["pivot1453_YönSayac"] = "Pivotun Yön BOĞA/AYI vs. Kaçbar Olsun? (1-10.. gibi)",
            ["pivot1453_1.ANASeviyeyeUzaklik%"] = "Fiyatın Pivot Yönün İlk Seviyesine göre % uzaklık aralığı berlirleme\nfiyat  çizginin %2  üstünde olsun istiyorsak min -2 max -1 ( -2 ,-1 aralığındakileri getirir)\nfiyat  çizginin %50 -60 altında olsun istiyorsak min 0 max 2 (50 ,60 aralığındakileri getirir)",
            ["pivot1453_HangiANASeviyede"] = "Fiyatın Hangi Ana Seviyede Olsun? 1.2.....",
            ["pivot1453_AnaSeviyeAltUzaklik%"] = "Fiyatın Şuanki Alt  ANA Seviyesine % uzaklık aralığı berlirleme  \nfiyat ANA Alt çizginin %2  üstünde olsun istiyorsak min -2 max -1 ( -2 ,-1 aralığındakileri getirir)\nfiyat ANA Alt çizginin %2  altında olsun istiyorsak min 0 max 2 (0 ,2 aralığındakileri getirir)",
            ["pivot1453_AnaSeviyeUstUzaklik%"] = "Fiyatın Şuanki Üst  ANA Seviyesine % uzaklık aralığı berlirleme  \nfiyat ANA Üst çizginin %2  üstünde olsun istiyorsak min -2 max -1 ( -2 ,-1 aralığındakileri getirir)\nfiyat ANA Üst çizginin %2  altında olsun istiyorsak min 0 max 2 (0 ,2 aralığındakileri getirir)",
            ["pivot1453_AraVeAnaSeviyeKıranlar"] = "Fiyatın şuanki barda ANA veya Ara Seviyeyi Yukarı Kıranlar seçimi ",
            ["pivot1453_AraVeAnaSeviyeOncekiBarKıranlar"] = "Fiyatın Önceki barda ANA veya Ara Seviyeyi Yukarı Kıranlar seçimi ",
            ["pivot1453_FiyatEMA60Uzaklik%"] = "Fiyatın 60 Ema rakamına % uzaklığı belirleme \nfiyat emanın %2  üstünde olsun istiyorsak min -2 max -1 ( -2 ,-1 aralığındakileri getirir)\nfiyat emanın %2  altında olsun istiyorsak min 0 max 2 (0 ,2 aralığındakileri getirir)",
            ["pivot1453_FiyatEMA360Uzaklik%"] = "Fiyatın 360 Ema rakamına % uzaklığı belirleme \nfiyat emanın %2  üstünde olsun istiyorsak min -2 max -1 ( -2 ,-1 aralığındakileri getirir)\nfiyat emanın %2  altında olsun istiyorsak min 0 max 2 (0 ,2 aralığındakileri getirir)",
            ["pivot1453_HangiARASeviyede"] = "Fiyatın ANA seviyenin Hangi Ara Seviye Bölgesinde Olanları Filtreler\n0.seviye seçimi :ana seviye ile ilk ara seviye arasındakileri getir,1.seviye seçimi : 1.ve 2. ara çizgi arasındakileri getirir...",
            ["pivot1453_AraSeviyeAltUzaklik%"] = "Fiyatın Şuanki Alt  Ara Seviyesine % uzaklık aralığı berlirleme \nfiyat ara Alt çizginin %2  üstünde olsun istiyorsak min -2 max -1 ( -2 ,-1 aralığındakileri getirir)\nfiyat ara Alt çizginin %2  altında olsun istiyorsak min 0 max 2 (0 ,2 aralığındakileri getirir)",
            ["pivot1453_AraSeviyeUstUzaklik%"] = "Fiyatın Şuanki Üst  Ara Seviyesine % uzaklık aralığı berlirleme \nfiyat ara Üst çizginin %2  üstünde olsun istiyorsak min -2 max -1 ( -2 ,-1 aralığındakileri getirir)\nfiyat ara Üst çizginin %2  altında olsun istiyorsak min 0 max 2 (0 ,2 aralığındakileri getirir)",
            ["pivot1453_YönPrimiNeKadarYaptı"] = "Yön Değişiminden sonra nekadarlık prim yaptığını filtre eder\nfiyat  %50-60 aralığında prim yapmış olsun istiyorsak min 50 max 60 ( 50 ,60 aralığındakileri getirir)",

            // Formasyon
            ["formasyon_HighT1iliski"] = "Sonbarda Enyüksek Fiyat ,T1 Tepe ilişkisini filtreler .Üstünde/Altında/Kırdı...",
            ["formasyon_SonFiyatT1iliski"] = "Sonbarda SON Fiyat ,T1 Tepe ilişkisini filtreler .Üstünde/Altında/Kırdı...",
            ["formasyon_LowD1iliski"] = "Sonbarda Endüşük Fiyat ,D1 Dip ilişkisini filtreler .Üstünde/Altında/Kırdı...",
            ["formasyon_SonFiyatD1iliski"] = "Sonbarda SON Fiyat ,D1 Dip ilişkisini filtreler .Üstünde/Altında/Kırdı...",
            ["formasyon_FormasyonTrendi"] = "Formasyon Yön sınıflandırması: BOĞA/AYI vs.",
            ["formasyon_FormasyonOnayaUzaklik"] = "Fiyatın Onay çizgisine uzaklık aralığını filtreler\nfiyat Onay çizginin %2  üstünde olsun istiyorsak min -2 max -1 ( -2 ,-1 aralığındakileri getirir)\nfiyat Onay çizginin %2  altında olsun istiyorsak min 0 max 2 (0 ,2 aralığındakileri getirir)",
            ["formasyon_Zigzag3"] = "3 Zigzag Dalgalı Formasyonları filtre eder .Ayı yada Boğa Formasyon Modelleri Seçilebilir.",
            ["formasyon_Zigzag4"] = "4 Zigzag Dalgalı Formasyonları filtre eder .Ayı yada Boğa Formasyon Modelleri Seçilebilir.",
            ["formasyon_Zigzag5"] = "5 Zigzag Dalgalı Formasyonları filtre eder .Ayı yada Boğa Formasyon Modelleri Seçilebilir.",
            ["formasyon_Zigzag5No"] = "5 Zigzag Dalgalı No ya göre filtre eder.Numara kutuya yazılıp Ekle basılır ,birden çok eklenebilir",

            // ZigZag
            ["ZigZag_DalgaOrtalamasi1"] = "Zigzag dalgaların ortalamasını baz alarak olası yüseliş yada düşüş % oran rakamını filtre etmeye yarar \nkullanım amacı ilgili periyotta olası geniş alan bulabilmektir.  0-10 gibi aralık belirtme 0 ile 10 arasındakileri getir demektir.",
            ["ZigZag_DalgaOrtalamasi2"] = "Zigzag dalgaların farklı yüksek ortalamasını baz alarak olası yüseliş yada düşüş % oran rakamını filtre etmeye yarar \nkullanım amacı ilgili periyotta olası geniş alan bulabilmektir.  0-10 gibi aralık belirtme 0 ile 10 arasındakileri getir demektir.",
            ["ZigZag_Hedef1Kalan%"] = "Son gördüğü yüksek fiyatın hedef1 e KALAN % uzaklığı.örnek 8-10 gibi aralık seçilebilir",
            ["ZigZag_Hedef2Kalan%"] = "Son gördüğü yüksek fiyatın hedef2 e KALAN % uzaklığı.örnek 8-10 gibi aralık seçilebilir",
            ["ZigZag_Hedef1SonFiyatUzaklik%"] = "Son fiyatın hedef1 e KALAN % uzaklığı.örnek 8-10 gibi aralık seçilebilir",
            ["ZigZag_Hedef2SonFiyatUzaklik%"] = "Son fiyatın hedef2 e KALAN % uzaklığı.örnek 8-10 gibi aralık seçilebilir",

            // Trend Çizgisi
            ["trendçizgisi_T3T1Egim"] = "T3-T1 Tepe Trend Çizgisinin Eğim Açısını Filtre Eder.Yükselen/Düşen/Yatay...",
            ["trendçizgisi_T3T1UzaklikYuzde"] = "Fiyatın T3-T1 Tepe Trend Çizgisinin % mesafesini filtre eder \nfiyatT3-T1 Tepe Trend Çizgisinin %2  üstünde olsun istiyorsak min -2 max 0 ( -2 ,0 aralığındakileri getirir)\nfiyat T3-T1 Tepe Trend Çizgisinin %2  altında olsun istiyorsak min 0 max 2 (0 ,2 aralığındakileri getirir)",
            ["trendçizgisi_T3T1Konum"] = "Fiyat T3-T1 Tepe Trend Çizgisinin Neresinde Olsun Seçimi...",
            ["trendçizgisi_T3T1OncekiBarKonum"] = "Önceki bar Fiyat T3-T1 Tepe Trend Çizgisinin Neresinde Olsun Seçimi...",
            ["trendçizgisi_T3T1EgimAçısı"] = "T3-T1 Tepe Trend Çizgisinin Eğim Açısını Rakamsal Filtre Eder\nDüşen Trend için - değer ,Yükselen Trend için + değer aralığı verilir,Rakam aralıkları-2 +2 civarıdır\nÖrnek Düşen Trend eğimi çok dikey olsun isterseniz eksi değerli ,min -2  max -1 verebilrsiniz. daha az eğim için -1 ,0 arası olabilir \nÖrnek Yükselen Trend eğimi çok dikey olsun isterseniz artı değerli ,min 2  max 1 verebilrsiniz. daha az eğim için -1 ,0 arası olabilir ",
            ["trendçizgisi_T2T1Egim"] = "T2-T1 Tepe Trend Çizgisinin Eğim Açısını Filtre Eder.Yükselen/Düşen/Yatay...",
            ["trendçizgisi_T2T1UzaklikYuzde"] = "Fiyatın T2-T1 Tepe Trend Çizgisinin % mesafesini filtre eder \nfiyatT2-T1 Tepe Trend Çizgisinin %2  üstünde olsun istiyorsak min -2 max 0 ( -2 ,0 aralığındakileri getirir)\nfiyat T2-T1 Tepe Trend Çizgisinin %2  altında olsun istiyorsak min 0 max 2 (0 ,2 aralığındakileri getirir)",
            ["trendçizgisi_T2T1Konum"] = "Fiyat T2-T1 Tepe Trend Çizgisinin Neresinde Olsun Seçimi...",
            ["trendçizgisi_T2T1OncekiBarKonum"] = "Önceki Bar Fiyat T2-T1 Tepe Trend Çizgisinin Neresinde Olsun Seçimi...",
            ["trendçizgisi_T2T1EgimAçısı"] = "T2-T1 Tepe Trend Çizgisinin Eğim Açısını Rakamsal Filtre Eder\nDüşen Trend için - değer ,Yükselen Trend için + değer aralığı verilir,Rakam aralıkları-2 +2 civarıdır\nÖrnek Düşen Trend eğimi çok dikey olsun isterseniz eksi değerli ,min -2  max -1 verebilrsiniz. daha az eğim için -1 ,0 arası olabilir \nÖrnek Yükselen Trend eğimi çok dikey olsun isterseniz artı değerli ,min 2  max 1 verebilrsiniz. daha az eğim için -1 ,0 arası olabilir ",
            ["trendçizgisi_D3D1Egim"] = "D3-D1 Dip Trend Çizgisinin Eğim Açısını Filtre Eder.Yükselen/Düşen/Yatay...",
            ["trendçizgisi_D3D1UzaklikYuzde"] = "Fiyatın D3-D1 Dip Trend Çizgisinin % mesafesini filtre eder \nfiyat D3-D1 Dip Trend Çizgisinin%2  üstünde olsun istiyorsak min -2 max 0 ( -2 ,0 aralığındakileri getirir)\nfiyat D3-D1 Dip Trend Çizgisinin %2  altında olsun istiyorsak min 0 max 2 (0 ,2 aralığındakileri getirir)",
            ["trendçizgisi_D3D1Konum"] = "Fiyat D3-D1 Dip Trend Çizgisinin Neresinde Olsun Seçimi...",
            ["trendçizgisi_D3D1OncekiBarKonum"] = "Önceki Bar Fiyat D3-D1 Dip Trend Çizgisinin Neresinde Olsun Seçimi...",
            ["trendçizgisi_D3D1EgimAçısı"] = "D3-D1 Dip Trend Çizgisinin Eğim Açısını Rakamsal Filtre Eder\nDüşen Trend için - değer ,Yükselen Trend için + değer aralığı verilir,Rakam aralıkları-2 +2 civarıdır\nÖrnek Düşen Trend eğimi çok dikey olsun isterseniz eksi değerli ,min -2  max -1 verebilrsiniz. daha az eğim için -1 ,0 arası olabilir \nÖrnek Yükselen Trend eğimi çok dikey olsun isterseniz artı değerli ,min 2  max 1 verebilrsiniz. daha az eğim için -1 ,0 arası olabilir ",
            ["trendçizgisi_D2D1Egim"] = "D2-D1 Dip Trend Çizgisinin Eğim Açısını Filtre Eder.Yükselen/Düşen/Yatay...",
            ["trendçizgisi_D2D1UzaklikYuzde"] = "Fiyatın D2-D1 Dip Trend Çizgisinin % mesafesini filtre eder \nfiyat D2-D1 Dip Trend Çizgisinin%2  üstünde olsun istiyorsak min -2 max 0 ( -2 ,0 aralığındakileri getirir)\nfiyat D2-D1 Dip Trend Çizgisinin %2  altında olsun istiyorsak min 0 max 2 (0 ,2 aralığındakileri getirir)",
            ["trendçizgisi_D2D1Konum"] = "Fiyat D2-D1 Dip Trend Çizgisinin Neresinde Olsun Seçimi...",
            ["trendçizgisi_D2D1OncekiBarKonum"] = "Önceki Bar Fiyat D2-D1 Dip Trend Çizgisinin Neresinde Olsun Seçimi...",
            ["trendçizgisi_D2D1EgimAçısı"] = "D2-D1 Dip Trend Çizgisinin Eğim Açısını Rakamsal Filtre Eder\nDüşen Trend için - değer ,Yükselen Trend için + değer aralığı verilir,Rakam aralıkları-2 +2 civarıdır\nÖrnek Düşen Trend eğimi çok dikey olsun isterseniz eksi değerli ,min -2  max -1 verebilrsiniz. daha az eğim için -1 ,0 arası olabilir \nÖrnek Yükselen Trend eğimi çok dikey olsun isterseniz artı değerli ,min 2  max 1 verebilrsiniz. daha az eğim için -1 ,0 arası olabilir ",
            ["trendçizgisi_T2T1D2D1Sıkısma%"] = " T2 den uç trende 2 trendin uç kısım daralma oranını filtre eder 99 civarı en dar olandır - değerlerde genişleyendir...",
            ["trendçizgisi_T3T1D3D1Sıkısma%"] = "T3 ten uç trende 2 trendin uç kısım daralma oranını filtre eder 99 civarı en dar olandır - değerlerde genişleyendir...",
            
            // RSI
            ["RSI_RSIUyumsuzluk"] = "RSI Uyumsuzlul Seçimini filtrelemek içindir.\nAPU Aşırı Pozitif Uyumsuzluk ,KPU Klasik Pozitif Uyumsuzluk , GPU gizli Pozitif Uyumsuzluktur.Dipten Yükseliş arama amaçlıdır\nANU Aşırı Negatif Uyumsuzluk ,KNU Klasik Negatif Uyumsuzluk , GNU gizli Negatif Uyumsuzluktur.Tepeden Düşüş arama amaçlıdır",
            ["RSI_RSIUyumsuzlukBarNo"] = "RSI Uyumsuzluk Kaçıncı barında olduğunu burdan filtre edebilirsiniz ,yönü RSI_RSIUyumsuzluk seçin. \nÖrnek :Min 1 Max 2 seçilirse   son 1 ve 2 bardakiler gelir ",

            // Fibonacci
            ["fibonacci_AyıD3T3(D2)Fibo-X"] = "Formasyon Ayıda iken D3-T3-D2 dip ve tepe noktalarının fibonacci ORAN aralığını filtre eder\nörnek 61.8 oranındakileri aramak istiyorsak min: 60   max : 62 yazarsak 60-62 aralıgındakileri getirir",
            ["fibonacci_AyıT3D2(T2)Fibo-A"] = "Formasyon Ayıda iken T3-D2-T2 dip ve tepe noktalarının fibonacci ORAN aralığını filtre eder\nörnek 61.8 oranındakileri aramak istiyorsak min: 60   max : 62 yazarsak 60-62 aralıgındakileri getirir",
            ["fibonacci_AyıD2T2(D1)Fibo-B"] = "Formasyon Ayıda iken D2-T2-D1 dip ve tepe noktalarının fibonacci ORAN aralığını filtre eder\nörnek 61.8 oranındakileri aramak istiyorsak min: 60   max : 62 yazarsak 60-62 aralıgındakileri getirir",
            ["fibonacci_AyıT2D1(T1)Fibo-C"] = "Formasyon Ayıda iken T2-D1-T1 dip ve tepe noktalarının fibonacci ORAN aralığını filtre eder\nörnek 61.8 oranındakileri aramak istiyorsak min: 60   max : 62 yazarsak 60-62 aralıgındakileri getirir",
            ["fibonacci_AyıD1T1(Endip)Fibo-D"] = "Formasyon Ayıda iken D1-T1-T1Den sonraki dip,  dip ve tepe noktalarının fibonacci ORAN aralığını filtre eder\nörnek 61.8 oranındakileri aramak istiyorsak min: 60   max : 62 yazarsak 60-62 aralıgındakileri getirir",
            ["fibonacci_AyıD2T2(Endip)Fibo-XAD"] = "Formasyon Ayıda iken D2-T2-T1 den sonraki dip, dip ve tepe noktalarının fibonacci ORAN aralığını filtre eder\nörnek 61.8 oranındakileri aramak istiyorsak min: 60   max : 62 yazarsak 60-62 aralıgındakileri getirir",
            ["fibonacci_AyıD2T1(Endip)Fibo-XCD"] = "Formasyon Ayıda iken D2-T1-T1den sonraki dip, dip ve tepe noktalarının fibonacci ORAN aralığını filtre eder\nörnek 61.8 oranındakileri aramak istiyorsak min: 60   max : 62 yazarsak 60-62 aralıgındakileri getirir",
            ["fibonacci_AyıT1EnDipSonFiyatFibo"] = "Formasyon Ayıda iken T1-T1 den sonraki dip VE bu dipten sonraki son fiyat, dip ve tepe noktalarının fibonacci ORAN aralığını filtre eder\nörnek 61.8 oranındakileri aramak istiyorsak min: 60   max : 62 yazarsak 60-62 aralıgındakileri getirir",
            ["fibonacci_BoğaT3D3(T2)Fibo-X"] = "Formasyon Boğada iken T3-D3-T2 dip ve tepe noktalarının fibonacci ORAN aralığını filtre eder\nörnek 61.8 oranındakileri aramak istiyorsak min: 60   max : 62 yazarsak 60-62 aralıgındakileri getirir",
            ["fibonacci_BoğaD3T2(D2)Fibo-A"] = "Formasyon Boğada iken D3-T3-D2 dip ve tepe noktalarının fibonacci ORAN aralığını filtre eder\nörnek 61.8 oranındakileri aramak istiyorsak min: 60   max : 62 yazarsak 60-62 aralıgındakileri getirir",
            ["fibonacci_BoğaT2D2(T1)Fibo-B"] = "Formasyon Boğada iken T2-D2-T1 dip ve tepe noktalarının fibonacci ORAN aralığını filtre eder\nörnek 61.8 oranındakileri aramak istiyorsak min: 60   max : 62 yazarsak 60-62 aralıgındakileri getirir",
            ["fibonacci_BoğaD2T1(D1)Fibo-C"] = "Formasyon Boğada iken D2-T1-D1 dip ve tepe noktalarının fibonacci ORAN aralığını filtre eder\nörnek 61.8 oranındakileri aramak istiyorsak min: 60   max : 62 yazarsak 60-62 aralıgındakileri getirir",
            ["fibonacci_BoğaT1D1EnTepeFibo-D"] = "Formasyon Boğada iken T1-D1-D1 den sonraki en yüksek tepe, dip ve tepe noktalarının fibonacci ORAN aralığını filtre eder\nörnek 61.8 oranındakileri aramak istiyorsak min: 60   max : 62 yazarsak 60-62 aralıgındakileri getirir",
            ["fibonacci_BoğaT2D2EnTepeFibo-XAD"] = "Formasyon Boğada iken T2-D2-D1 den sonraki en yüksek tepe, dip ve tepe noktalarının fibonacci ORAN aralığını filtre eder\nörnek 61.8 oranındakileri aramak istiyorsak min: 60   max : 62 yazarsak 60-62 aralıgındakileri getirir",
            ["fibonacci_BoğaT2D1EnTepeFibo-XCD"] = "Formasyon Boğada iken T2-D1-D1den sonraki en yüksek tepe, dip ve tepe noktalarının fibonacci ORAN aralığını filtre eder\nörnek 61.8 oranındakileri aramak istiyorsak min: 60   max : 62 yazarsak 60-62 aralıgındakileri getirir",
            ["fibonacci_BoğaD1EnTepeSonFiyatFibo"] = "Formasyon Boğada iken D1-D1den sonraki en yüksek tepe-bu tepden sonraki son fiyat, dip ve tepe noktalarının fibonacci ORAN aralığını filtre eder\nörnek 61.8 oranındakileri aramak istiyorsak min: 60   max : 62 yazarsak 60-62 aralıgındakileri getirir",
            ["fibonacci_impulseABCDFibo"] = "son 2 tepe 2 dip noktasının fibonacci impulse  ORAN aralığını filtre eder\nFormasyon Yön seçimine gore + filtre yapabilrsiniz aradığınız yönü,seçmezseniz 2 yön içinde oranlar gelir\nörnek 161.8 oranındakileri aramak istiyorsak min: 160   max : 162 yazarsak 60-62 aralıgındakileri getirir"
        };

        private readonly System.Windows.Forms.ToolTip _tt = new System.Windows.Forms.ToolTip
        {
            AutoPopDelay = 20000, // 20sn gösterim
            InitialDelay = 300,   // hover gecikmesi
            ReshowDelay = 100,
            ShowAlways = true
        };

        private static readonly Dictionary<string, List<string>> _kriterItemMap = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["trendyon_trendyonnedir"] = new List<string>
            {
                "BOĞA", "BOĞA KARARSIZ", "AYI", "AYI KARARSIZ", "AYI AŞIRI SATIŞ", "BOĞA AŞIRI ALIŞ"
            },
            ["trendyon_Modeller"] = new List<string>
            {
                "Boğa Devam Trendi", "Boğa Uzamış Düşüş", "Ayı Devam Trendi", "Ayı Uzamış Yükseliş", "ModelYok"
            },
            ["ftrend_GriNoktaFiyatDurum"] = new List<string>
            {
                "Yukarı Kırdı", "Altında", "Üstünde", "Aşağı Kırdı", "ÖncekiBar Yukarı Kırdı", "ÖncekiBar Aşağı Kırdı"
            },
            ["ftrend_FusyaNoktaFiyatDurum"] = new List<string>
            {
                "Yukarı Kırdı", "Altında", "Üstünde", "Aşağı Kırdı", "ÖncekiBar Yukarı Kırdı", "ÖncekiBar Aşağı Kırdı"
            },
            ["ftrend_TurkuazNoktaFiyatDurum"] = new List<string>
            {
                "Yukarı Kırdı", "Altında", "Üstünde", "Aşağı Kırdı", "ÖncekiBar Yukarı Kırdı", "ÖncekiBar Aşağı Kırdı"
            },
            ["ftrend_GriCizgiFiyatDurum"] = new List<string>
            {
                "Yukarı Kırdı", "Altında", "Üstünde", "Aşağı Kırdı", "ÖncekiBar Yukarı Kırdı", "ÖncekiBar Aşağı Kırdı"
            },
            ["ftrend_FusyaCizgiFiyatDurum"] = new List<string>
            {
                "Yukarı Kırdı", "Altında", "Üstünde", "Aşağı Kırdı", "ÖncekiBar Yukarı Kırdı", "ÖncekiBar Aşağı Kırdı"
            },
            ["ftrend_TurkuazCizgiFiyatDurum"] = new List<string>
            {
                "Yukarı Kırdı", "Altında", "Üstünde", "Aşağı Kırdı", "ÖncekiBar Yukarı Kırdı", "ÖncekiBar Aşağı Kırdı"
            },
            ["ftrend_GriNoktaEgim"] = new List<string>
            {
                "Yükselen", "Düşen", "Yatay"
            },
            ["ftrend_FusyaNoktaEgim"] = new List<string>
            {
                "Yükselen", "Düşen", "Yatay"
            },
            ["ftrend_TurkuazNoktaEgim"] = new List<string>
            {
                "Yükselen", "Düşen", "Yatay"
            },
            ["ftrend_GriCizgiEgim"] = new List<string>
            {
                "Yükselen", "Düşen", "Yatay"
            },
            ["ftrend_FusyaCizgiEgim"] = new List<string>
            {
                "Yükselen", "Düşen", "Yatay"
            },
            ["ftrend_TurkuazCizgiEgim"] = new List<string>
            {
                "Yükselen", "Düşen", "Yatay"
            },
            ["ftrend_GriYon"] = new List<string>
            {
                "BOĞA", "AYI"
            },
            ["ftrend_FusyaYon"] = new List<string>
            {
                "BOĞA", "AYI"
            },
            ["ftrend_TurkuazYon"] = new List<string>
            {
                "BOĞA", "AYI"
            },
            ["pivot1453_Yön"] = new List<string>
            {
                "BOĞA", "Geçici BOĞA", "AYI", "Geçici AYI"
            },
            ["pivot1453_HangiANASeviyede"] = new List<string>
            {
                "Boğa 1.ANA Mavi Seviye", "Boğa 2.ANA Yeşil Seviye", "Boğa 3.ANA Gri Seviye", "Boğa 4.ANA Fuşya Seviye", "Boğa 5.ANA Turkuaz Seviye", "Boğa 6.ANA Yeşil Seviye", "Boğa 7.ANA Gri Seviye", "Boğa 8.ANA Fuşya Seviye", "Boğa 9.ANA Turkuaz Seviye", "Boğa 10.ANA Yeşil Seviye", "Boğa 11.ANA Gri Seviye", "Boğa 12.ANA Fuşya Seviye", "Boğa 13.ANA Turkuaz Seviye", "Boğa 14.ANA Yeşil Seviye", "Boğa 15.ANA Gri Seviye", "Boğa 16.ANA Fuşya Seviye", "Boğa 17.ANA Turkuaz Seviye", "Ayı 1.ANA Kırmızı Seviye", "Ayı 2.ANA Yeşil Seviye", "Ayı 3.ANA Gri Seviye", "Ayı 4.ANA Fuşya Seviye", "Ayı 5.ANA Turkuaz Seviye", "Ayı 6.ANA Yeşil Seviye", "Ayı 7.ANA Gri Seviye", "Ayı 8.ANA Fuşya Seviye", "Ayı 9.ANA Turkuaz Seviye", "Ayı 10.ANA Yeşil Seviye", "Ayı 11.ANA Gri Seviye", "Ayı 12.ANA Fuşya Seviye", "Ayı 13.ANA Turkuaz Seviye", "Ayı 14.ANA Yeşil Seviye", "Ayı 15.ANA Gri Seviye", "Ayı 16.ANA Fuşya Seviye", "Ayı 17.ANA Turkuaz Seviye"
            },
            ["pivot1453_AraVeAnaSeviyeOncekiBarKıranlar"] = new List<string>
            {
                "Ana Seviye Yukarı Kırdı", "1.AraSeviye Yukarı Kırdı", "2.AraSeviye Yukarı Kırdı", "3.AraSeviye Yukarı Kırdı", "Ana Seviye Aşağı Kırdı", "1.AraSeviye Aşağı Kırdı", "2.AraSeviye Aşağı Kırdı", "3.AraSeviye Aşağı Kırdı"
            },
            ["pivot1453_AraVeAnaSeviyeKıranlar"] = new List<string>
            {
                "Ana Seviye Yukarı Kırdı", "1.AraSeviye Yukarı Kırdı", "2.AraSeviye Yukarı Kırdı", "3.AraSeviye Yukarı Kırdı", "Ana Seviye Aşağı Kırdı", "1.AraSeviye Aşağı Kırdı", "2.AraSeviye Aşağı Kırdı", "3.AraSeviye Aşağı Kırdı"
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
            ["formasyon_Zigzag3"] = new List<string>
            {
                "BOĞA SİMETRİK ÜÇGEN", "BOĞA GENİŞLEYEN ÜÇGEN", "BOĞA DÜŞEN DARALAN KANAL", "BOĞA DÜŞEN GENİŞLEYEN KANAL", "BOĞA DÜŞEN PARALEL KANAL", "BOĞA YÜKSELEN DARALAN KANAL", "BOĞA YÜKSELEN GENİŞLEYEN KANAL", "BOĞA YÜKSELEN PARALEL KANAL", "BOĞA İKİLİ DİP İKİLİ TEPE", "BOĞA İKİLİ DİP DARALAN", "BOĞA İKİLİ DİP GENİŞLEYEN", "BOĞA İKİLİ TEPE GENİŞLEYEN", "BOĞA İKİLİ TEPE DARALAN", "AYI SİMETRİK ÜÇGEN", "AYI GENİŞLEYEN ÜÇGEN", "AYI DÜŞEN DARALAN KANAL", "AYI DÜŞEN GENİŞLEYEN KANAL", "AYI DÜŞEN PARALEL KANAL", "AYI YÜKSELEN DARALAN KANAL", "AYI YÜKSELEN GENİŞLEYEN KANAL", "AYI YÜKSELEN PARALEL KANAL", "AYI İKİLİ DİP İKİLİ TEPE", "AYI İKİLİ DİP DARALAN", "AYI İKİLİ DİP GENİŞLEYEN", "AYI İKİLİ TEPE GENİŞLEYEN", "AYI İKİLİ TEPE DARALAN"
            },
            ["formasyon_Zigzag5"] = new List<string>
            {
                "BOĞA WOLF", "BOĞA ALTERNATİF WOLF", "BOĞA TOBO", "BOĞA ALTERNATİF TOBO", "BOĞA QM", "BOĞA ALTERNATİF QM", "AYI WOLF", "AYI ALTERNATİF WOLF", "AYI TOBO", "AYI ALTERNATİF TOBO", "AYI QM", "AYI ALTERNATİF QM"
            },
            ["trendçizgisi_D3D1Egim"] = new List<string>
            {
                "Düşen", "Yükselen", "Eşit"
            },
            ["trendçizgisi_D2D1Egim"] = new List<string>
            {
                "Düşen", "Yükselen", "Eşit"
            },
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
            ["trendçizgisi_T3T1Egim"] = new List<string>
            {
                "Düşen", "Yükselen", "Eşit"
            },
            ["trendçizgisi_T2T1Egim"] = new List<string>
            {
                "Düşen", "Yükselen", "Eşit"
            },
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

        public FiltreForm(Filtre mevcut = null)
        {
            Text = "Filtre Oluşturma";
            Size = new Size(700, 800);
            this.StartPosition = FormStartPosition.CenterParent;

            BuildUi();
            if (mevcut != null)
            {
                LoadFromExisting(mevcut);
            }
        }

        private int _lastTipIndex = -1;
        #region BuildUi

        private void StartFiltreTour()
        {
            if (this.IsDisposed || !this.Visible) return;

            if (_tour == null)
            {
                var steps = new List<CoachTourStep>
                    {
                                 new CoachTourStep
                                 {
                                     Target = txtAd,
                                     Title = "Filtre Adı",
                                     Body = "Filtrene benzersiz bir isim ver. Aynı isim varsa kaydetmez.",
                                     OnEnter = () => { txtAd.Focus(); txtAd.SelectAll(); }
                                 },
                                 new CoachTourStep
                                 {
                                     Target = chkKisisel,
                                     Title = "Kişisel Liste Modu",
                                     Body = "bratadex içinde kayıt(lı) etmiş olduğunuz  sembolleri getirmek için burayı seçiniz ,işaretlerseniz kayıtlı listeleriniz market kısımda görünür,herhangibir listeyi seçerseniz sağ tarafta ilgili semboller gelir,eğer ilgili listenin tüm sembollerini seçecekseniz herhangi sembol seçmeyin.Boş şekilde kalırsa hepsini seçilmiş sayar.",
                                     OnEnter = () => { chkKisisel.Focus(); },
                                     
                                 },
                                 new CoachTourStep
                                 {
                                     Target = clbMarketler,
                                     Title = "Market / Liste Seçimi",
                                     Body = "Seçmek istediğiniz Sembollerin marketlerini burdan seçiniz\n-Bist hisseleri için IMKBH\n-Endeksler için IMKBX\n-Pariteler ,para birimleri FX\n-ideal CRP marketi için CRP\n-Binance verisi için BIN \n-VIOP için VIP\n-EMTIA için KIYM\n-Diğer DFN",
                                     OnEnter = () => { clbMarketler.Focus(); clbMarketler.Invalidate(); }
                                 },
                                 new CoachTourStep
                                 {
                                     Target = _sembolSearchBar,
                                     Title = "Sembol Arama",
                                     Body = "Market seçince sembol arama aktif olur. Buradan Sembol ismini yazarak seçebilirsin.",
                                     OnEnter = () =>
                                     {
                                         if (_sembolSearchBar.Visible)
                                         {
                                             txtSembolAra.Focus();
                                             txtSembolAra.SelectAll();
                                         }
                                     }
                                 },
                                 new CoachTourStep
                                 {
                                     Target = clbSemboller,
                                     Title = "Sembol Seçimi",
                                     Body = "Hiç sembol seçmezsen, seçtiğin marketlerin tüm sembolleri taranır yada sadece belirli sembolleri seçebilirsin",
                                     OnEnter = () => clbSemboller.Focus()
                                 },
                                 new CoachTourStep
                                 {
                                     Target = clbPeriyot,
                                     Title = "Periyot Seçimi",
                                     Body = "Seçeceğin kriterlerin hangi periyotlar için bakmasını  istiyorsan onları seçmelisin. En az 1 periyot seçmek zorunlu.Birden fazla seçim yapılınca her periyotun kriter sonuçları ayrı filtre edilir.",
                                     OnEnter = () => clbPeriyot.Focus()
                                 },
                                 new CoachTourStep
                                 {
                                     Target = txtKriterAra,
                                     Title = "Kriter Arama",
                                     Body = "Aradığınız kriter isimlerini sadece gösterir.",
                                     OnEnter = () => { txtKriterAra.Focus(); txtKriterAra.SelectAll(); }
                                 },
                                 new CoachTourStep
                                 {
                                     Target = clbKriterler,
                                     Title = "Kriter Listesi",
                                     Body = "Kriteri işaretleyince sağda şart paneli oluşur.\nsolda kriter üzerine gelince açıklama tooltip’i görünür.\nseçim yapılınca sağda açılan panelde minumum ve maximum değer arası filtreleme,yada belirli isimleri seçerek filtre edersiniz.",
                                     OnEnter = () => clbKriterler.Focus()
                                 },
                                 new CoachTourStep
                                 {
                                     Target = panelKosullar,
                                     Title = "Şartlar Paneli",
                                     Body = "Seçtiğin kriterlerin Min/Max veya çoklu seçim alanları burada oluşur.\nÖzel kriterler (basic_SistemGetir, Zigzag...) burada yönetilir.\nMin Max kritelerinde aranan değerin en düşük ve en yüksek aralığını filtre etmek için kullanırız.\n1 den fazla seçimler olanlarda hangilerini istiyorsak o seçimleri işaretleriz...",
                                     OnEnter = () =>
                                     {
                                         panelKosullar.Focus();
                                         // varsa ilk şart paneline scrolla
                                         if (panelKosullar.Controls.Count > 0)
                                             panelKosullar.ScrollControlIntoView(panelKosullar.Controls[0]);
                                     }
                                 },
                                 new CoachTourStep
                                 {
                                     Target = btnKaydet,
                                     Title = "Kaydet",
                                     Body = "Kaydet ile filtreyi oluşturursun.\nMarket seçmeden veya periyot seçmeden kaydetmez.",
                                     OnEnter = () => btnKaydet.Focus()
                                 }
                        };

                _tour = new CoachTour(this, steps);
            }

            _tour.Start();
        }
        private void BuildUi()
        {
            // Ana layout
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 3
            };

            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));

            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 180));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            Controls.Add(layout);

            // TxtAd
            var lblAd = new Label { Text = "Filtre Adı:", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight };
            txtAd = new TextBox { Dock = DockStyle.Fill, Name = "txtAd" };
            layout.Controls.Add(lblAd, 0, 0);
            layout.Controls.Add(txtAd, 1, 0);

            // 🎯 SOL ÜST PANEL (Marketler + Semboller + Periyotlar)
            var topLeftPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(5),
                BorderStyle = BorderStyle.FixedSingle
            };

            // Başlık
            var lblTopLeft = new Label
            {
                Text = "Sembol Seçimi",
                Dock = DockStyle.Top,
                Height = 20,
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            topLeftPanel.Controls.Add(lblTopLeft);
            var lblM = new Label { Text = "Marketler:", Left = 10, Top = 40 };
            clbMarketler = new CheckedListBox { Left = 10, Top = 60, Width = 150, Height = 110, CheckOnClick = true };

            chkKisisel = new CheckBox
            {
                Text = "BenimListemiGetir",
                Left = 12,
                Top = 25,
                AutoSize = true
            };
            chkKisisel.CheckedChanged += async (s, e) =>
            {
                FillMarketList();
                _seciliSembolSet.Clear();
                clbSemboller.Items.Clear();
                _allSemboller.Clear();
                txtSembolAra.Text = "";
                await LoadSemboller();
            };
            topLeftPanel.Controls.Add(chkKisisel);

            clbMarketler.ItemCheck += async (s, e) =>
            {
                var yeni = clbMarketler.CheckedItems.Cast<string>().ToList();
                var marketAdi = clbMarketler.Items[e.Index]?.ToString();

                if (!string.IsNullOrWhiteSpace(marketAdi))
                {
                    if (e.NewValue == CheckState.Checked)
                    {
                        if (!yeni.Contains(marketAdi))
                            yeni.Add(marketAdi);
                    }
                    else
                    {
                        yeni.Remove(marketAdi);
                    }
                }

                seciliMarketler = yeni;

                await LoadSemboller();
            };
            topLeftPanel.Controls.Add(clbMarketler);
            topLeftPanel.Controls.Add(lblM);

            // ---- 'Sembol Ara' satırı (Sembol Seçimi başlığının altında) ----
            // Label
            var lblSA = new Label
            {
                Text = "Sembol Ara:",
                Left = 0,      // container içinde 0'dan başla
                Top = 4,       // biraz aşağı al daha düzgün görünür
                AutoSize = true
            };

            // Arama kutusunun Left/Top/Width değerlerini container ile uyumlu yapıyoruz.
            // _sembolSearchBar zaten clbSemboller ile aynı Left = 180.
            _sembolSearchBar = new Panel
            {
                Left = 180,
                Top = 30,
                Width = 250,
                Height = 22,
                Visible = false
            };

            // TextBox + Temizle
            txtSembolAra = new TextBox
            {
                Left = 70,   // label genişliğine göre sağa kaydırdık
                Top = 0,
                Width = 150,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            btnSembolTemizle = new Button
            {
                Text = "X",
                Left = 220,
                Top = -1,
                Width = 28,
                Height = 22,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };

            btnSembolTemizle.Click += (s, e) =>
            {
                txtSembolAra.Text = "";
                txtSembolAra.Focus();
            };

            _sembolSearchBar.Controls.Add(lblSA);
            _sembolSearchBar.Controls.Add(txtSembolAra);
            _sembolSearchBar.Controls.Add(btnSembolTemizle);
            topLeftPanel.Controls.Add(_sembolSearchBar);

            // ---- Filtreleme Eventi ----
            txtSembolAra.TextChanged += (s, e) =>
            {
                var q = (txtSembolAra.Text ?? "").Trim();

                IEnumerable<string> filtered = _allSemboller;

                if (!string.IsNullOrWhiteSpace(q))
                {
                    filtered = _allSemboller.Where(x =>
                        x.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
                }

                RebuildSembolListesi(filtered);
            };

            // Semboller listesi
            var lblS = new Label { Text = "Semboller:", Left = 180, Top = 40 };

            clbSemboller = new CheckedListBox
            {
                Left = 180,
                Top = 60,
                Width = 250,
                Height = 110,
                CheckOnClick = true
            };

            topLeftPanel.Controls.Add(clbSemboller);
            topLeftPanel.Controls.Add(lblS);

            layout.Controls.Add(topLeftPanel, 0, 1);
            layout.SetColumnSpan(topLeftPanel, 2);

            clbSemboller.ItemCheck += (s, e) =>
            {
                if (_rebuildingSemboller) return; // rebuild sırasında toggle yapma

                var item = clbSemboller.Items[e.Index]?.ToString();
                if (string.IsNullOrWhiteSpace(item)) return;

                if (e.NewValue == CheckState.Checked)
                    _seciliSembolSet.Add(item);
                else
                    _seciliSembolSet.Remove(item);
            };

            // ---- Periyotlar (sağ tarafta durur) ----
            var lblP = new Label { Text = "Periyotlar:", Left = 450, Top = 40 };
            clbPeriyot = new CheckedListBox { Left = 450, Top = 60, Width = 200, Height = 110, CheckOnClick = true };

            clbPeriyot.Items.AddRange(new object[] { "1", "2", "4", "5", "8", "15", "30", "60", "120", "240", "G", "H", "W", "A" });

            // Bunları topLeftPanel'a koyarsan sağda görünürler:
            topLeftPanel.Controls.Add(clbPeriyot);
            topLeftPanel.Controls.Add(lblP);
            _tt.SetToolTip(chkKisisel, "İdealdeki Kayıtlı Listelerinizi ve Sembollerinizi getirmek için burayı işaretleyiniz");
            _tt.SetToolTip(lblM, "Hisseler için IMKBH seçiniz\nİşlem yapılacak piyasaları seçin. Seçim sembol listesini günceller.");
            _tt.SetToolTip(lblS, "Kutu Boş ise Önce Solda Market Seçiniz\nTaramaya dahil edilecek sembolleri seçin. \nSeçmezseniz seçilen marketteki tüm semboller alınır.");
            _tt.SetToolTip(lblP, "Taranacak periyotları seçin. En az 1 periyot seçilmelidir.");

            // 🎯 SOL ALT PANEL (Kriterler)
            var leftPanel = new Panel { Dock = DockStyle.Fill };

            // Arama başlığı
            var panelSearch = new Panel { Dock = DockStyle.Top, Height = 32 };
            var lblAra = new Label { Text = "Ara:", AutoSize = true, Left = 6, Top = 8 };
            txtKriterAra = new TextBox
            {
                Left = 35,
                Top = 5,
                Width = 120,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            var btnTemizle = new Button
            {
                Text = "X",
                Width = 28,
                Height = 22,
                Left = 160,
                Top = 5,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };

            btnTemizle.Click += (s, e) =>
            {
                txtKriterAra.Text = "";
                txtKriterAra.Focus();
            };

            panelSearch.Controls.Add(lblAra);
            panelSearch.Controls.Add(txtKriterAra);
            panelSearch.Controls.Add(btnTemizle);

            // CLB Kriterler
            clbKriterler = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };

            _allKriterler = GetDynamicDegerAdlari() ?? new List<string>();
            RebuildKriterListesi(_allKriterler);

            clbKriterler.ItemCheck += (s, e) =>
            {
                if (_rebuildingKriterler) return;

                var item = clbKriterler.Items[e.Index]?.ToString();
                if (string.IsNullOrWhiteSpace(item))
                    return;

                if (e.NewValue == CheckState.Checked)
                    _seciliKriterSet.Add(item);
                else
                    _seciliKriterSet.Remove(item);

                if (e.NewValue == CheckState.Checked)
                    AddKosulPanel(item);
                else
                    RemoveKosulPanel(item);
            };
            clbKriterler.MouseMove += ClbKriterler_MouseMove;
            clbKriterler.MouseLeave += (s, e) => _tt.Hide(clbKriterler);

            // Filtre Text Değişince yeniden render
            txtKriterAra.TextChanged += (s, e) =>
            {
                var q = (txtKriterAra.Text ?? "").Trim();

                IEnumerable<string> list = _allKriterler;

                if (!string.IsNullOrWhiteSpace(q))
                {
                    list = _allKriterler.Where(x =>
                        x.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
                }

                RebuildKriterListesi(list);
            };


            // Left panele ekle
            leftPanel.Controls.Add(clbKriterler);
            leftPanel.Controls.Add(panelSearch);
            layout.Controls.Add(leftPanel, 0, 2);
            clbKriterler.MouseMove += ClbKriterler_MouseMove;
            clbKriterler.MouseLeave += (s, e) => _tt.Hide(clbKriterler);

            // 🎯 SAĞ ALT PANEL — Şartlar (başlangıçta boş)
            panelKosullar = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            layout.Controls.Add(panelKosullar, 1, 2);

            // Bottom panel
            var bottom = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                Height = 40
            };

            btnKaydet = new Button { Text = "Kaydet", AutoSize = true };
            btnIptal = new Button { Text = "İptal", AutoSize = true };
            btnTur = new Button
            {
                Text = "?",          // yapay zeka görünümü için soru işareti
                AutoSize = true,
                BackColor = System.Drawing.Color.FromArgb(0, 188, 212), // turkuaz
                ForeColor = System.Drawing.Color.White
            };
            btnTur.FlatAppearance.BorderSize = 0;
            btnTur.Click += (s, e) => StartFiltreTour();

            btnKaydet.Click += (s, e) => Kaydet();
            btnIptal.Click += (s, e) => DialogResult = DialogResult.Cancel;

            bottom.Controls.Add(btnKaydet);
            bottom.Controls.Add(btnIptal);
            bottom.Controls.Add(btnTur);

            Controls.Add(bottom);

            // Başlangıçta market listesini doldur
            FillMarketList();
        }
        #endregion

        #region Piyasalar
        private string ResolvePersonalListPath(string listName)
        {
            if (string.IsNullOrWhiteSpace(listName)) return null;

            // 1) Önce base adıyla var mı?
            string dir = GetSembolListeleriDir();
            string p1 = Path.Combine(dir, listName);
            if (File.Exists(p1)) return p1;

            // 2) Yoksa "LİSTEADI" + ".txt" dene
            string p2 = Path.Combine(dir, listName + ".txt");
            if (File.Exists(p2)) return p2;

            string first = Directory.GetFiles(dir, listName + ".*").FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(first) && File.Exists(first)) return first;

            return null;
        }

        private string GetSembolListeleriDir()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SembolListeleri");
        }

        private IEnumerable<string> GetPersonalListNames()
        {
            string dir = GetSembolListeleriDir();
            if (!Directory.Exists(dir))
                yield break;

            foreach (var f in Directory.GetFiles(dir))
            {
                if (Directory.Exists(f)) continue; // emin olmak için

                string name = Path.GetFileName(f);
                if (string.IsNullOrWhiteSpace(name)) continue;

                // desktop.ini gibi şeyleri azdan dışarıda bırak
                if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;

                // İsim dosyanın kendisi (uzantısız olabilir)
                yield return name;
            }
        }

        /// <summary>
        /// Market listesini doldurur:
        /// - Personal kapalı: sabit market kodları
        /// - Personal açık: SembolListeleri dosya adları
        /// </summary>
        private void FillMarketList()
        {
            clbMarketler.Items.Clear();
            seciliMarketler.Clear();

            if (chkKisisel == null || !chkKisisel.Checked)
            {
                clbMarketler.Items.AddRange(new object[] { "IMKBH", "IMKBX", "FX", "CRP" , "BIN", "DFN", "VIP" , "KIYM" });
                return;
            }

            var names = GetPersonalListNames();
            foreach (var n in names)
                clbMarketler.Items.Add(n);
        }

        /// <summary>
        /// SembolListeleri/{listName} içeriğini okur ve sembol adlarını döndürür.
        /// 
        /// NOT: Bu metot UI listeye basmaz. Sadece veri döndürür.
        /// </summary>
        private IEnumerable<string> ReadPersonalListSymbols(string listName)
        {
            string fullPath = ResolvePersonalListPath(listName);
            if (string.IsNullOrWhiteSpace(fullPath)) yield break;
            if (!File.Exists(fullPath)) yield break;

            foreach (var raw in File.ReadLines(fullPath))
            {
                var line = (raw ?? "").Trim();
                if (line.Length == 0) continue;

                // "MARKET'THYAO" -> "THYAO"
                int idx = line.IndexOf('\'');
                if (idx > 0 && idx < line.Length - 1)
                    yield return line.Substring(idx + 1).Trim();
                else
                    yield return line;
            }
        }
        private IEnumerable<string> ReadPersonalListFullKeys(string listName)
        {
            string fullPath = ResolvePersonalListPath(listName);
            if (string.IsNullOrWhiteSpace(fullPath)) yield break;
            if (!File.Exists(fullPath)) yield break;

            foreach (var raw in File.ReadLines(fullPath))
            {
                var line = (raw ?? "").Trim();
                if (line.Length == 0) continue;

                // Sadece "MARKET'KEY" formatındaki satırları al
                if (line.Contains("'"))
                    yield return line;
            }
        }
        /// <summary>
        /// Silent-rebuild ile CheckedListBox içini yeniden doldurur.
        /// items: null ise boş liste kullanılır.
        /// </summary>
        private void RebuildSembolListesi(IEnumerable<string> items)
        {
            if (items == null) items = Enumerable.Empty<string>();

            _rebuildingSemboller = true;
            try
            {
                clbSemboller.BeginUpdate();
                clbSemboller.Items.Clear();

                foreach (var x in items)
                {
                    int idx = clbSemboller.Items.Add(x);

                    // ✅ Seçim geri bas
                    if (_seciliSembolSet.Contains(x))
                        clbSemboller.SetItemChecked(idx, true);
                }
            }
            finally
            {
                clbSemboller.EndUpdate();
                _rebuildingSemboller = false;
            }
        }
        private void RebuildKriterListesi(IEnumerable<string> items)
        {
            if (items == null) items = Enumerable.Empty<string>();

            _rebuildingKriterler = true;
            try
            {
                clbKriterler.BeginUpdate();
                clbKriterler.Items.Clear();

                foreach (var x in items)
                {
                    int idx = clbKriterler.Items.Add(x);

                    // ✅ Seçim bagladıktan sonra geri bas
                    if (_seciliKriterSet.Contains(x))
                        clbKriterler.SetItemChecked(idx, true);
                }
            }
            finally
            {
                clbKriterler.EndUpdate();
                _rebuildingKriterler = false;
            }
        }

        private List<string> GetDynamicDegerAdlari()
        {
            try
            {
                return IndikatorAdServisi.TumAdlar
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch
            {
                return new List<string>();
            }
        }


        /// <summary>
        /// Kriter adı için UI'da gösterilecek adı üretir.
        /// </summary>
        private string TranslateName(string name)
        {
            var mapping = new Dictionary<string, string>
            {
                { "Acilis", "Açılış Fiyatı" },
                { "Kapanis", "Kapanış Fiyatı" },
                { "Hacim", "Hacim" },
                { "FormasyonTrendi", "Formasyon Trendi" },
                { "FiyatFusyaCizgiDurum", "Fuşya Çizgi Durumu" },
                { "FiyatTurkuazCizgiDurum", "Turkuaz Çizgi Durumu" },
                { "FiyatGriNoktaDurum", "Gri Nokta Durumu" }
            };

            return mapping.TryGetValue(name, out var diTanim) ? diTanim : name;
        }



        // ---------------------------
        // Semboller
        // ---------------------------
        private async Task LoadSemboller()
        {
            if (_isLoadingSemboller) return; // aynı anda 2 load olmasın
            _isLoadingSemboller = true;
            try
            {
                bool marketVar = (seciliMarketler != null && seciliMarketler.Count > 0);

                var yeniSemboller = new List<string>();

                if (marketVar)
                {
                    var marketler = seciliMarketler.ToList();
                    await Task.Run(() =>
                    {
                        foreach (var m in marketler)
                        {
                            try
                            {
                                if (chkKisisel != null && chkKisisel.Checked)
                                    yeniSemboller.AddRange(ReadPersonalListSymbols(m));
                                else
                                    yeniSemboller.AddRange(GrafikServisi.GetAllHisseSembolleri(m, ""));
                            }
                            catch { }
                        }
                    });
                }

                // Dedup + sort (case-sensitive kalsın)
                yeniSemboller = yeniSemboller.Distinct().OrderBy(x => x).ToList();

                _allSemboller = yeniSemboller;

                // UI: paneli göster/gizle + listeyi doldur
                var ui = new Action(() =>
                {
                    _sembolSearchBar.Visible = marketVar;

                    clbSemboller.Enabled = marketVar;
                    txtSembolAra.Enabled = marketVar;
                    btnSembolTemizle.Enabled = marketVar;

                    if (!marketVar)
                    {
                        clbSemboller.Items.Clear();
                        txtSembolAra.Text = "";
                        _allSemboller.Clear();
                        _seciliSembolSet.Clear();
                        return;
                    }

                    // filtre metnine göre yeniden render
                    var q = (txtSembolAra.Text ?? "").Trim();

                    IEnumerable<string> filtered = _allSemboller;
                    if (!string.IsNullOrWhiteSpace(q))
                    {
                        filtered = _allSemboller.Where(x =>
                            x.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
                    }

                    RebuildSembolListesi(filtered);
                });

                if (clbSemboller.IsHandleCreated && clbSemboller.InvokeRequired)
                    clbSemboller.Invoke(ui);
                else
                    ui();
            }
            finally
            {
                _isLoadingSemboller = false;
            }
        }


        private Panel CreateSistemGetirRow()
        {
            var row = new Panel { Height = 26, Dock = DockStyle.Top, Tag = "row" };

            var cmb = new ComboBox
            {
                Left = 0,
                Top = 2,
                Width = 180,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Name = "cmbSistem"
            };

            // İsimleri ekle ve sırala
            var sistemIsimleri = cxSistem.Dictionary.Keys.ToList();
            sistemIsimleri.Sort(StringComparer.OrdinalIgnoreCase);
            cmb.Items.AddRange(sistemIsimleri.Cast<object>().ToArray());

            var cmbCizgi = new ComboBox
            {
                Left = 180,
                Top = 2,
                Width = 40,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Name = "cmbCizgiNo"
            };
            for (int i = 0; i <= 49; i++) cmbCizgi.Items.Add(i.ToString());
            cmbCizgi.SelectedIndex = 0;

            var txtMin = new TextBox { Left = 220, Top = 2, Width = 50, Name = "txtMin" };
            var txtMax = new TextBox { Left = 270, Top = 2, Width = 50, Name = "txtMax" };

            var btnSil = new Button
            {
                Text = "Sil",
                Left = 330,
                Top = 1,
                Width = 45,
                Height = 20,
                Name = "btnSil",
                FlatStyle = FlatStyle.Popup
            };

            // ✅ Silinen satır belleği/handle’ı şişirmesin diye temiz dispose
            btnSil.Click += (s, e) =>
            {
                var parent = row.Parent;
                if (parent != null)
                {
                    parent.Controls.Remove(row);
                    row.Dispose();
                }
            };

            row.Controls.Add(cmb);
            row.Controls.Add(txtMin);
            row.Controls.Add(txtMax);
            row.Controls.Add(btnSil);
            row.Controls.Add(cmbCizgi);

            return row;
        }

        private List<(string sistem, int cizgiNo, string min, string max)> ReadSistemGetirRows(GroupBox grp)
        {
            var pnlRows = grp.Controls.OfType<Panel>().FirstOrDefault(x => x.Name == "pnlSistemRows");
            var list = new List<(string, int, string, string)>();
            if (pnlRows == null) return list;

            foreach (var row in pnlRows.Controls.OfType<Panel>().Where(x => (x.Tag as string) == "row"))
            {
                var cmb = row.Controls.OfType<ComboBox>().FirstOrDefault(x => x.Name == "cmbSistem");
                var cmbCizgi = row.Controls.OfType<ComboBox>().FirstOrDefault(x => x.Name == "cmbCizgiNo");
                var txtMin = row.Controls.OfType<TextBox>().FirstOrDefault(x => x.Name == "txtMin");
                var txtMax = row.Controls.OfType<TextBox>().FirstOrDefault(x => x.Name == "txtMax");

                string sistem = cmb?.SelectedItem?.ToString() ?? "";
                int cizgi = 0;
                int.TryParse(cmbCizgi?.SelectedItem?.ToString() ?? "0", out cizgi);

                string k = NormalizeInput(txtMin?.Text ?? "");
                string l = NormalizeInput(txtMax?.Text ?? "");

                if (!string.IsNullOrWhiteSpace(sistem))
                    list.Add((sistem, cizgi, k, l));
            }

            return list;
        }

        // ---------------------------
        // Kriter Panelleri --ŞARTLAR PANELİ
        // ---------------------------
        void AddKosulPanel(string kriter)
        {
            var grp = new GroupBox
            {
                Text = kriter + " Şartı",
                Dock = DockStyle.Top,
                Height = 90,
                Tag = kriter
            };

            var items = GetCheckedListItemsFor(kriter);

            // ✅ Özel durum: basic_SistemGetir → sistem satırları (sistem + çizgi no + min/max)
            if (string.Equals(kriter, "basic_SistemGetir", StringComparison.OrdinalIgnoreCase))
            {
                grp.Height = 220; // minik bir alan daha çok olsun (scroll yerine)

                var btnAdd = new Button
                {
                    Text = "Ekle",
                    Left = 10,
                    Top = 20,
                    Width = 60,
                    Height = 24,
                    FlatStyle = FlatStyle.Popup,
                    Name = "btnSistemEkle"
                };

                var lblH = new Label { Text = "Sistem", Left = 80, Top = 25, Width = 80 };
                var lblCizgi = new Label { Text = "Ç-No", Left = 190, Top = 25, Width = 45 };
                var lblMin = new Label { Text = "Min", Left = 240, Top = 25, Width = 40 };
                var lblMax = new Label { Text = "Max", Left = 285, Top = 25, Width = 40 };

                grp.Controls.Add(lblCizgi);
                
                var pnlRows = new Panel
                {
                    Left = 10,
                    Top = 50,
                    Width = 380,
                    Height = 150,
                    AutoScroll = true,
                    BorderStyle = BorderStyle.FixedSingle,
                    Name = "pnlSistemRows"
                };

                btnAdd.Click += (s, e) =>
                {
                    var row = CreateSistemGetirRow();
                    pnlRows.Controls.Add(row);
                    row.Dock = DockStyle.Top;

                    // ✅ Yeni satırı en üste ekle (ilk satır gibi davransın)
                    pnlRows.Controls.SetChildIndex(row, 0);
                };

                // İlk satırı bir kere ekle (form açılırken dolu görünsün)
                var first = CreateSistemGetirRow();
                pnlRows.Controls.Add(first);
                first.Dock = DockStyle.Top;

                grp.Controls.Add(btnAdd);
                grp.Controls.Add(lblH);
                grp.Controls.Add(lblMin);
                grp.Controls.Add(lblMax);
                grp.Controls.Add(pnlRows);

                panelKosullar.Controls.Add(grp);
                panelKosullar.Controls.SetChildIndex(grp, 0);

                return;
            }

            // ✅ Özel durum: formasyon_Zigzag4 → Seçimler panelinden ekleme
            if (string.Equals(kriter, "formasyon_Zigzag4", StringComparison.OrdinalIgnoreCase))
            {
                grp.Height = 120;

                var lbl = new Label { Text = "Seçimler:", Left = 10, Top = 50, Width = 60 };

                var txtYeni = new TextBox
                {
                    Left = 80,
                    Top = 15,
                    Width = 150,
                    CharacterCasing = CharacterCasing.Upper,
                    ForeColor = System.Drawing.Color.Gray,
                    Text = "Formasyon No ile Ekle"
                };

                txtYeni.GotFocus += (s, e) =>
                {
                    if (txtYeni.ForeColor == System.Drawing.Color.Gray)
                    {
                        txtYeni.Text = "";
                        txtYeni.ForeColor = System.Drawing.Color.Black;
                    }
                };

                txtYeni.LostFocus += (s, e) =>
                {
                    if (string.IsNullOrWhiteSpace(txtYeni.Text))
                    {
                        txtYeni.Text = "Formasyon No ile Ekle";
                        txtYeni.ForeColor = System.Drawing.Color.Gray;
                    }
                };

                var btnEkle = new Button
                {
                    Text = "Ekle",
                    Left = 240,
                    Top = 15,
                    Width = 40,
                    Height = txtYeni.Height,
                    FlatStyle = FlatStyle.Popup
                };

                var clb = new CheckedListBox
                {
                    Left = 80,
                    Top = 45,
                    Width = 220,
                    Height = 70,
                    CheckOnClick = true
                };

                clb.Items.AddRange(new object[]
                {
                    "BOĞA FLAMA","BOĞA BAYRAK","BOĞA BAT","BOĞA BUTTERFLY","BOĞA CRAB",
                    "BOĞA DEEPCRAB","BOĞA GARTLEY","BOĞA SHARK","BOĞA CYPHER","BOĞA M",
                    "AYI FLAMA","AYI BAYRAK","AYI BAT","AYI BUTTERFLY","AYI CRAB",
                    "AYI DEEPCRAB","AYI GARTLEY","AYI SHARK","AYI CYPHER","AYI M"
                });

                btnEkle.Click += (s, e) =>
                {
                    string val = txtYeni.Text.Trim().ToUpper();
                    if (string.IsNullOrWhiteSpace(val) || txtYeni.ForeColor == System.Drawing.Color.Gray)
                        return;

                    if (!clb.Items.Contains(val))
                    {
                        clb.Items.Insert(0, val);
                        clb.SetItemChecked(0, true);

                        txtYeni.Text = "Formasyon No ile Ekle";
                        txtYeni.ForeColor = System.Drawing.Color.Gray;
                    }
                    else
                    {
                        int idx = clb.Items.IndexOf(val);
                        if (idx >= 0) clb.SetItemChecked(idx, true);
                    }
                };

                grp.Controls.Add(lbl);
                grp.Controls.Add(txtYeni);
                grp.Controls.Add(btnEkle);
                grp.Controls.Add(clb);

                kriterInputlar[kriter] = (new TextBox(), new TextBox()); // (taşıyıcı)

                panelKosullar.Controls.Add(grp);
                panelKosullar.Controls.SetChildIndex(grp, 0);

                return;
            }
            // ✅ Özel durum: formasyon_Zigzag5No → Seçimler panelinden ekleme
            if (string.Equals(kriter, "formasyon_Zigzag5No", StringComparison.OrdinalIgnoreCase))
            {
                grp.Height = 120;

                var lbl = new Label { Text = "Seçimler:", Left = 10, Top = 50, Width = 60 };

                var txtYeni = new TextBox
                {
                    Left = 80,
                    Top = 15,
                    Width = 150,
                    CharacterCasing = CharacterCasing.Upper,
                    ForeColor = System.Drawing.Color.Gray,
                    Text = "Formasyon No ile Ekle"
                };

                txtYeni.GotFocus += (s, e) =>
                {
                    if (txtYeni.ForeColor == System.Drawing.Color.Gray)
                    {
                        txtYeni.Text = "";
                        txtYeni.ForeColor = System.Drawing.Color.Black;
                    }
                };

                txtYeni.LostFocus += (s, e) =>
                {
                    if (string.IsNullOrWhiteSpace(txtYeni.Text))
                    {
                        txtYeni.Text = "Formasyon No ile Ekle";
                        txtYeni.ForeColor = System.Drawing.Color.Gray;
                    }
                };

                var btnEkle = new Button
                {
                    Text = "Ekle",
                    Left = 240,
                    Top = 15,
                    Width = 40,
                    Height = txtYeni.Height,
                    FlatStyle = FlatStyle.Popup
                };

                var clb = new CheckedListBox
                {
                    Left = 80,
                    Top = 45,
                    Width = 220,
                    Height = 70,
                    CheckOnClick = true
                };

                clb.Items.AddRange(new object[] {});

                btnEkle.Click += (s, e) =>
                {
                    string val = txtYeni.Text.Trim().ToUpper();
                    if (string.IsNullOrWhiteSpace(val) || txtYeni.ForeColor == System.Drawing.Color.Gray)
                        return;

                    if (!clb.Items.Contains(val))
                    {
                        clb.Items.Insert(0, val);
                        clb.SetItemChecked(0, true);

                        txtYeni.Text = "Formasyon No ile Ekle";
                        txtYeni.ForeColor = System.Drawing.Color.Gray;
                    }
                    else
                    {
                        int idx = clb.Items.IndexOf(val);
                        if (idx >= 0) clb.SetItemChecked(idx, true);
                    }
                };

                grp.Controls.Add(lbl);
                grp.Controls.Add(txtYeni);
                grp.Controls.Add(btnEkle);
                grp.Controls.Add(clb);

                kriterInputlar[kriter] = (new TextBox(), new TextBox()); // (taşıyıcı)

                panelKosullar.Controls.Add(grp);
                panelKosullar.Controls.SetChildIndex(grp, 0);

                return;
            }
            if (items.Count > 0)
            {
                var lbl = new Label { Text = "Seçimler:", Left = 10, Top = 20, Width = 60 };

                var clb = new CheckedListBox { Left = 80, Top = 15, Width = 220, Height = 70, CheckOnClick = true };
                clb.Items.AddRange(items.Cast<object>().ToArray());

                grp.Controls.Add(lbl);
                grp.Controls.Add(clb);

                kriterInputlar[kriter] = (new TextBox(), new TextBox());
            }
            else
            {
                var lblMin = new Label { Text = "Min:", Left = 10, Top = 25, Width = 40 };
                var txtMin = new TextBox { Left = 50, Top = 22, Width = 80 };

                var lblMax = new Label { Text = "Max:", Left = 150, Top = 25, Width = 40 };
                var txtMax = new TextBox { Left = 190, Top = 22, Width = 80 };

                if (kriter.Equals("trendyon_sayac", StringComparison.OrdinalIgnoreCase))
                {
                    txtMin.KeyPress += (s, e) =>
                    {
                        e.Handled = !char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar);
                    };
                    txtMax.KeyPress += (s, e) =>
                    {
                        e.Handled = !char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar);
                    };
                }

                grp.Controls.Add(lblMin);
                grp.Controls.Add(txtMin);
                grp.Controls.Add(lblMax);
                grp.Controls.Add(txtMax);

                kriterInputlar[kriter] = (txtMin, txtMax);
            }

            panelKosullar.Controls.Add(grp);
            panelKosullar.Controls.SetChildIndex(grp, 0);
        }

        void RemoveKosulPanel(string kriter)
        {
            GroupBox target = null;

            foreach (Control c in panelKosullar.Controls)
            {
                var grp = c as GroupBox;
                if (grp != null && grp.Tag != null && grp.Tag.ToString() == kriter)
                {
                    target = grp;
                    break;
                }
            }

            if (target != null)
            {
                panelKosullar.Controls.Remove(target);
                kriterInputlar.Remove(kriter);
                target.Dispose(); // ✅ handle leak önleme
            }
        }

        string NormalizeInput(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return input;

            input = input.Trim();

            // Virgüllü format var mı? (1.234,56 gibi)
            if (input.Contains(".") && !input.Contains(","))
            {
                // Sadece nokta varsa büyük ihtimal Old format (0.5 gibi)
                input = input.Replace('.', ',');
            }

            return input;
        }

        // Kaydet 
        private void Kaydet()
        {
            // 1) Marketler
            seciliMarketler = clbMarketler.CheckedItems.Cast<string>().ToList();
            if (seciliMarketler.Count == 0)
            {
                MessageBox.Show("Lütfen en az bir market seçin.", "Uyarı",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // 2) Semboller
            seciliSemboller = _seciliSembolSet.OrderBy(x => x).ToList();

            string yeniAd = txtAd.Text.Trim();

            if (string.IsNullOrWhiteSpace(yeniAd))
            {
                MessageBox.Show("Lütfen filtreye bir ad girin.", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtAd.Focus();
                return;
            }

            try
            {
                var mevcutListe = FiltreManager.Yukle() ?? new List<Filtre>();

                if (mevcutListe.Any(x =>
                        string.Equals((x.Ad ?? "").Trim(), yeniAd, StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals((x.Ad ?? "").Trim(), (_orijinalAd ?? "").Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    MessageBox.Show(
                        $"“{yeniAd}” adlı başka bir filtre zaten kayıtlı.\nLütfen farklı bir ad girin.",
                        "Aynı İsim Uyarısı",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    txtAd.Focus();
                    txtAd.SelectAll();
                    return;
                }
            }
            catch (Exception)
            {
            }

            // 3) Full semboller (MEM_KH)
            var fullSemboller = new List<string>();

            if (chkKisisel != null && chkKisisel.Checked)
            {
                // Personal açık: seçilen market = liste adı
                foreach (var market in seciliMarketler)
                {
                    var ozel = ReadPersonalListFullKeys(market).ToList();
                    var kesisim = ozel.Where(x => seciliSemboller.Contains(x.Substring(x.IndexOf('\'') + 1).Trim())).ToList();
                    fullSemboller.AddRange(kesisim.Count > 0 ? kesisim : ozel);
                }
            }
            else
            {
                // Personal kapalı: seçili semboller ile market sembollerinin kesişimi (yoksa tümü)
                foreach (var market in seciliMarketler)
                {
                    var marketSembolleri = GrafikServisi.GetAllHisseSembolleri(market, "").ToList();

                    var kesisim = seciliSemboller.Where(s => marketSembolleri.Contains(s)).ToList();

                    if (kesisim.Count > 0)
                    {
                        foreach (var s in kesisim) fullSemboller.Add(market + "'" + s);
                    }
                    else
                    {
                        foreach (var s in marketSembolleri) fullSemboller.Add(market + "'" + s);
                    }
                }
            }

            // Dedup (aynı sembol iki kez gelmesin diye)
            fullSemboller = fullSemboller.Distinct().ToList();

            var filtre = new Filtre
            {
                Ad = txtAd.Text.Trim(),
                SembollerJson = JsonConvert.SerializeObject(fullSemboller)
            };

            // ---- PERİYOT ZORUNLULUĞU ----
            var secilenPeriyotlar = clbPeriyot.CheckedItems.Cast<string>().ToList();

            if (secilenPeriyotlar.Count == 0)
            {
                MessageBox.Show(
                    "Lütfen en az bir periyot seçin.",
                    "Uyarı",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
                return;
            }

            filtre.PeriyotlarJson = JsonConvert.SerializeObject(secilenPeriyotlar);

            // ---- KOŞULLAR ----
            var kosullar = new Dictionary<string, (string min, string max)>();

            foreach (Control ctrl in panelKosullar.Controls)
            {
                if (ctrl is GroupBox grp)
                {
                    string k = grp.Tag?.ToString() ?? "";

                    // ✅ basic_SistemGetir: satırları oku
                    if (string.Equals(k, "basic_SistemGetir", StringComparison.OrdinalIgnoreCase))
                    {
                        var rows = ReadSistemGetirRows(grp);
                        if (rows.Count > 0)
                        {
                            var payload = JsonConvert.SerializeObject(
                                rows.Select(r => new
                                {
                                    Sistem = r.sistem,
                                    CizgiNo = r.cizgiNo,
                                    Min = r.min,
                                    Max = r.max
                                }).ToList()
                            );

                            kosullar[k] = (payload, "");
                        }
                        continue;
                    }

                    // ✅ Default davranış (checkbox kriterler + min/max)
                    var clb = grp.Controls.OfType<CheckedListBox>().FirstOrDefault();
                    if (clb != null)
                    {
                        var seciliListe = clb.CheckedItems.Cast<string>().ToList();
                        if (seciliListe.Count > 0)
                        {
                            string secili = string.Join(",", seciliListe);
                            kosullar[k] = (secili, "");
                        }
                    }
                    else
                    {
                        var combo = grp.Controls.OfType<ComboBox>().FirstOrDefault();
                        if (combo != null)
                        {
                            var secili = combo.SelectedItem?.ToString() ?? "";
                            if (string.IsNullOrWhiteSpace(secili))
                                continue;

                            kosullar[k] = (secili, "");
                        }

                        if (kriterInputlar.ContainsKey(k))
                        {
                            var inputlar = kriterInputlar[k];
                            string min = NormalizeInput(inputlar.min.Text);
                            string max = NormalizeInput(inputlar.max.Text);

                            if (!string.IsNullOrWhiteSpace(min) || !string.IsNullOrWhiteSpace(max))
                                kosullar[k] = (min, max);
                        }
                    }
                }
            }

            filtre.Kosul = JsonConvert.SerializeObject(kosullar, Formatting.Indented);

            Sonuc = filtre;

            DialogResult = DialogResult.OK;
        }
        private async void LoadFromExisting(Filtre mevcut)
        {
            if (mevcut == null)
                return;

            _orijinalAd = mevcut.Ad?.Trim();

            // Ad
            txtAd.Text = mevcut.Ad ?? "";

            // ------------------
            // Sembol & Market Seçimleri
            // ------------------
            if (!string.IsNullOrEmpty(mevcut.SembollerJson))
            {
                try
                {
                    var sembolListesi = JsonConvert.DeserializeObject<List<string>>(mevcut.SembollerJson) ?? new List<string>();

                    // ✅ UI'da gösterilecek sembol ADLARI: THYAO, AKBNK...
                    var sembolKisalar = sembolListesi
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Select(x => x.Contains("'") ? x.Split('\'')[1] : x) // MARKET'THYAO -> THYAO
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // Seçilen semboller set'i (arama yapsa bile korunur)
                    _seciliSembolSet.Clear();
                    foreach (var s in sembolKisalar) _seciliSembolSet.Add(s);
                    // Market listesini seçili hale getir
                    seciliMarketler = sembolListesi
                        .Where(x => x.Contains("'"))
                        .Select(x => x.Split('\'')[0])
                        .Distinct()
                        .ToList();

                    foreach (var m in seciliMarketler)
                    {
                        var idx = clbMarketler.Items.IndexOf(m);
                        if (idx >= 0)
                            clbMarketler.SetItemChecked(idx, true);
                    }

                    await LoadSemboller();
                    // Sembolleri seç
                    foreach (var s in sembolKisalar)
                    {
                        int idx = clbSemboller.Items.IndexOf(s);
                        if (idx >= 0)
                            clbSemboller.SetItemChecked(idx, true);
                    }
                }
                catch (Exception)
                {
                }
            }

            // ------------------
            // PERIYOTLAR
            // ------------------
            if (!string.IsNullOrEmpty(mevcut.PeriyotlarJson))
            {
                try
                {
                    var periyotListe = JsonConvert.DeserializeObject<List<string>>(mevcut.PeriyotlarJson);
                    foreach (var per in periyotListe)
                    {
                        int idx = clbPeriyot.Items.IndexOf(per);
                        if (idx >= 0)
                            clbPeriyot.SetItemChecked(idx, true);
                    }
                }
                catch (Exception)
                {
                }
            }
            else
            {
                for (int i = 0; i < clbPeriyot.Items.Count; i++)
                    clbPeriyot.SetItemChecked(i, true);
            }

            // ------------------
            // KOŞULLAR
            // ------------------
            if (!string.IsNullOrWhiteSpace(mevcut.Kosul))
            {
                try
                {
                    var kosullar = JsonConvert.DeserializeObject<Dictionary<string, (string min, string max)>>(
                                       mevcut.Kosul)
                                   ?? new Dictionary<string, (string, string)>();

                    foreach (var kosul in kosullar)
                    {
                        string kriter = kosul.Key;
                        string minVal = kosul.Value.min?.Trim();
                        string maxVal = kosul.Value.max?.Trim();

                        if (!string.IsNullOrWhiteSpace(minVal) ||
                            !string.IsNullOrWhiteSpace(maxVal))
                        {
                            int idx = clbKriterler.Items.IndexOf(kriter);
                            _seciliKriterSet.Add(kriter);

                            if (idx >= 0)
                                clbKriterler.SetItemChecked(idx, true);

                            if (kriterInputlar.ContainsKey(kriter))
                            {
                                kriterInputlar[kriter].min.Text = minVal;
                                kriterInputlar[kriter].max.Text = maxVal;
                            }

                            foreach (Control c in panelKosullar.Controls)
                            {
                                if (c is GroupBox grp && grp.Tag?.ToString() == kriter)
                                {
                                    // ✅ basic_SistemGetir: dropdown'ları da set et
                                    if (string.Equals(kriter, "basic_SistemGetir", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // 1) JSON: [{Sistem, CizgiNo, Min, Max}, ...]
                                        var pnlRows = grp.Controls
                                            .OfType<Panel>()
                                            .FirstOrDefault(x => x.Name == "pnlSistemRows");

                                        if (pnlRows != null)
                                        {
                                            pnlRows.Controls.Clear();

                                            try
                                            {
                                                var rows =
                                                    JsonConvert.DeserializeObject<List<object>>(minVal ?? "")
                                                    ?? new List<object>();

                                                foreach (dynamic r in rows)
                                                {
                                                    var row = CreateSistemGetirRow();

                                                    // JSON'dan dinamik okunduğu için Convert ile string/int'e çevir
                                                    string sistem = Convert.ToString(r.Sistem);
                                                    string min = Convert.ToString(r.Min);
                                                    string max = Convert.ToString(r.Max);
                                                    int cizgiNo = 0;
                                                    try
                                                    {
                                                        cizgiNo = Convert.ToInt32(r.CizgiNo);
                                                    }
                                                    catch
                                                    {
                                                        cizgiNo = 0;
                                                    }

                                                    var cmbSistem = row.Controls
                                                        .OfType<ComboBox>()
                                                        .FirstOrDefault(x => x.Name == "cmbSistem");

                                                    var cmbCizgi = row.Controls
                                                        .OfType<ComboBox>()
                                                        .FirstOrDefault(x => x.Name == "cmbCizgiNo");

                                                    var txtMin = row.Controls
                                                        .OfType<TextBox>()
                                                        .FirstOrDefault(x => x.Name == "txtMin");

                                                    var txtMax = row.Controls
                                                        .OfType<TextBox>()
                                                        .FirstOrDefault(x => x.Name == "txtMax");

                                                    if (cmbSistem != null) cmbSistem.SelectedItem = sistem;

                                                    if (cmbCizgi != null)
                                                    {
                                                        var cizgiStr = cizgiNo.ToString();
                                                        if (!cmbCizgi.Items.Contains(cizgiStr))
                                                            cmbCizgi.Items.Add(cizgiStr);
                                                        cmbCizgi.SelectedItem = cizgiStr;
                                                    }

                                                    if (txtMin != null) txtMin.Text = min;
                                                    if (txtMax != null) txtMax.Text = max;

                                                    pnlRows.Controls.Add(row);
                                                    row.Dock = DockStyle.Top;
                                                    pnlRows.Controls.SetChildIndex(row, 0);
                                                }
                                            }
                                            catch
                                            {
                                                var row = CreateSistemGetirRow();
                                                pnlRows.Controls.Add(row);
                                                row.Dock = DockStyle.Top;
                                            }
                                        }

                                        continue;
                                    }

                                    // Checklist seçimlerini geri işaretle
                                    var clb = grp.Controls.OfType<CheckedListBox>().FirstOrDefault();
                                    if (clb != null)
                                    {
                                        var seciliList = minVal?.Split(',')
                                                                .Select(x => x.Trim())
                                                                .Where(x => !string.IsNullOrEmpty(x))
                                                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                                                .ToList();
                                        if (seciliList != null)
                                        {
                                            foreach (var item in seciliList)
                                            {
                                                var itemIdx = clb.Items.IndexOf(item);
                                                if (itemIdx >= 0)
                                                    clb.SetItemChecked(itemIdx, true);
                                            }
                                        }
                                    }

                                    var cmb = grp.Controls.OfType<ComboBox>().FirstOrDefault();
                                    if (cmb != null)
                                        cmb.SelectedItem = minVal;

                                    // ✅ formasyon_Zigzag4: kaydedilmiş sonucu Items'a geri bas ve işaretle
                                    if (clb != null)
                                    {
                                        if (string.Equals(kriter, "formasyon_Zigzag4", StringComparison.OrdinalIgnoreCase) ||
                                            string.Equals(kriter, "formasyon_Zigzag5No", StringComparison.OrdinalIgnoreCase))
                                        {
                                            var seciliList = (minVal ?? "")
                                                .Split(',')
                                                .Select(x => x.Trim())
                                                .Where(x => !string.IsNullOrEmpty(x))
                                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                                .ToList();

                                            foreach (var item in seciliList)
                                            {
                                                if (!clb.Items.Contains(item))
                                                {
                                                    clb.Items.Insert(0, item);
                                                    clb.SetItemChecked(0, true);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        #endregion

        #region Kriter İşaretlenince Panel Açar
        private List<string> GetCheckedListItemsFor(string kriter)
        {
            if (_kriterItemMap.TryGetValue(kriter, out var items))
                return items;

            return new List<string>();
        }
        #endregion
    }
}
