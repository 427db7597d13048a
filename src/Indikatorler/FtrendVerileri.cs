using System.Collections.Generic;

namespace ideal.Indikatorler
{
    /// <summary>
    /// Plain result container for one trend computation; every list starts empty, never null, so
    /// readers can enumerate it before anything is filled.
    /// </summary>
    public class FtrendVerileri
    {
        //yeniShortBand1,yeniLongBand1 kendi fonsiyonumuz yeniShortBand2,yeniLongBand2 tradingview fonsiyonu yeniShortBand3,yeniLongBand3 (AYNI mantık)tradingview kodumuz galiba.
        //shortband1 ve longband1 borsaya uygun olan,kullanacağımız fonsiyon. 
        public List<float> ShortBand1 { get; set; } = new List<float>();
        /// <summary>
        /// LongBand1 pairs with ShortBand1; nothing here ties the lengths of the band lists
        /// together, so any index alignment is kept by whatever code fills them.
        /// </summary>
        public List<float> LongBand1 { get; set; } = new List<float>();
        public List<float> NewShortBand1 { get; set; } = new List<float>();
        public List<float> NewLongBand1 { get; set; } = new List<float>();

        /// <summary>
        /// The second band set is held separately so its values can be compared with set 1 without
        /// overwriting it.
        /// </summary>
        public List<float> ShortBand2 { get; set; } = new List<float>();
        public List<float> LongBand2 { get; set; } = new List<float>();
        public List<float> NewShortBand2 { get; set; } = new List<float>();
        public List<float> NewLongBand2 { get; set; } = new List<float>();

        /// <summary>
        /// Set 3 is kept alongside sets 1 and 2 as a third variant with the same layout.
        /// </summary>
        public List<float> ShortBand3 { get; set; } = new List<float>();
        public List<float> LongBand3 { get; set; } = new List<float>();
        public List<float> NewShortBand3 { get; set; } = new List<float>();
        public List<float> NewLongBand3 { get; set; } = new List<float>();



        //Gri Fusya Turkuaz

        public List<float> GriCizgi { get; set; } = new List<float>();

        /// <summary>
        /// Each colour line list is read with the matching Nokta, Yon and Sayac list of the same
        /// colour, so filling code should add to them together.
        /// </summary>
        public List<float> FusyaCizgi { get; set; } = new List<float>();
        public List<float> TurkuazCizgi { get; set; } = new List<float>();

        public List<float> GriNokta { get; set; } = new List<float>();

        public List<float> FusyaNokta { get; set; } = new List<float>();
        public List<float> TurkuazNokta { get; set; } = new List<float>();
        //Çizginin ve Noktanın Yön hangi taraftan geldiğini söyler
        public List<string> GriYon { get; set; } = new List<string>();
        /// <summary>
        /// Directions are free text strings; any reader comparing them must use exactly the
        /// spellings the filler writes.
        /// </summary>
        public List<string> FusyaYon { get; set; } = new List<string>();
        public List<string> TurkuazYon { get; set; } = new List<string>();
        //Üstünde gerisi veya gerinde olduğu sayılar kaç tane olduğu
        public List<int> GriSayac { get; set; } = new List<int>();
        /// <summary>
        /// Counters are plain ints with no upper bound enforced here.
        /// </summary>
        public List<int> FusyaSayac { get; set; } = new List<int>();
        public List<int> TurkuazSayac { get; set; } = new List<int>();
        //Noktanın neresinde fiyat? indexleriyle aynı sadece yön string


        public string FiyatGriNoktaNeresinde { get; set; }  
        /// <summary>
        /// Unlike the lists around it, these position strings are single values, not per-bar
        /// series, and are null until assigned.
        /// </summary>
        public string FiyatFusyaNoktaNeresinde { get; set; }  
        public string FiyatTurkuazNoktaNeresinde { get; set; }

        //Çizginin neresinde fiyat? indexleriyle aynı sadece yön string

        public string FiyatGriCizgiNeresinde { get; set; }
        public string FiyatFusyaCizgiNeresinde { get; set; }
        public string FiyatTurkuazCizgiNeresinde { get; set; }



        //Nokta yatay yollarda fiyatın neredeyse çizginin üstündeyse ve 5 tane olduysa ayı sinyali
        public List<int> GriNoktaAyiSayac { get; set; } = new List<int>();
        //Nokta yatay yollarda fiyatın neredeyse çizginin altındaysa ve 5 tane olduysa boğa sinyali
        public List<int> GriNoktaBogaSayac { get; set; } = new List<int>();

        /// <summary>
        /// Bear and bull counters are separate lists per colour; the five-count signal rule in the
        /// comment above is not enforced by this class.
        /// </summary>
        public List<int> FusyaNoktaAyiSayac { get; set; } = new List<int>();
        public List<int> FusyaNoktaBogaSayac { get; set; } = new List<int>();
        public List<int> TurkuazNoktaAyiSayac { get; set; } = new List<int>();
        public List<int> TurkuazNoktaBogaSayac { get; set; } = new List<int>();




        //Nokta ve Çizginin Durum 3 olursa kırılma Kırıldıysa alındı işaretleri vardır.
        public List<string> FiyatGriNoktaDurum { get; set; } = new List<string>();
        /// <summary>
        /// Status strings are stored as given; the break meaning of state 3 depends on the code
        /// that writes them.
        /// </summary>
        public List<string> FiyatFusyaNoktaDurum { get; set; } = new List<string>();
        public List<string> FiyatTurkuazNoktaDurum { get; set; } = new List<string>();

        public List<string> FiyatGriCizgiDurum { get; set; } = new List<string>();
        public List<string> FiyatFusyaCizgiDurum { get; set; } = new List<string>();
        public List<string> FiyatTurkuazCizgiDurum { get; set; } = new List<string>();



        //Tüm OBjectlerin fiyata olan uzaklığının yüzdesi


        //Çizgiye olan uzaklık yüzdesi
        public List<float> FiyatGriCizgiYuzdeUzaklik { get; set; } = new List<float>();
        /// <summary>
        /// Percentage distances are stored as float, so tiny differences near zero may lose
        /// precision.
        /// </summary>
        public List<float> FiyatFusyaCizgiYuzdeUzaklik { get; set; } = new List<float>();
        public List<float> FiyatTurkuazCizgiYuzdeUzaklik { get; set; } = new List<float>();



        //Noktaya olan uzaklık yüzdesi
        public List<float> FiyatGriNoktaYuzdeUzaklik { get; set; } = new List<float>();
        public List<float> FiyatFusyaNoktaYuzdeUzaklik { get; set; } = new List<float>();
        public List<float> FiyatTurkuazNoktaYuzdeUzaklik { get; set; } = new List<float>();



        //Çizginin hangi taraftan geldiğine bakıp Açısına göre sayalım
        public List<string> GriCizgiEgim { get; set; } = new List<string>();
        public List<string> FusyaCizgiEgim { get; set; } = new List<string>();
        public List<string> TurkuazCizgiEgim { get; set; } = new List<string>();
        //Çizginin hangi taraftan geldiğine bakıp Açısına göre sayaç

        public List<int> GriCizgiEgimSayac { get; set; } = new List<int>();
        /// <summary>
        /// Slope counters are kept apart from the plain Sayac lists, so resetting one does not
        /// touch the other.
        /// </summary>
        public List<int> FusyaCizgiEgimSayac { get; set; } = new List<int>();
        public List<int> TurkuazCizgiEgimSayac { get; set; } = new List<int>();

        //Noktanın hangi taraftan geldiğine bakıp açına göre saalım
        public List<string> GriNoktaEgim { get; set; } = new List<string>();
        public List<string> FusyaNoktaEgim { get; set; } = new List<string>();
        public List<string> TurkuazNoktaEgim { get; set; } = new List<string>();



        //Noktanın hangi taraftan geldiğine bakıp Sayaç verelim
        public List<int> GriNoktaEgimSayac { get; set; } = new List<int>();
        /// <summary>
        /// Point slope counters mirror the line slope counters for each colour.
        /// </summary>
        public List<int> FusyaNoktaEgimSayac { get; set; } = new List<int>();
        public List<int> TurkuazNoktaEgimSayac { get; set; } = new List<int>();


    }
}
