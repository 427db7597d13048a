// Stand-in for the host trading platform: a plain stand-in, not a rebuilt platform.
// The chart lines and drawing calls of cxSistem. Nothing is painted: each call, and each
// assignment of a line's values, is recorded in Cizimler and printed as one line on
// standard output, e.g.
//   CIZIM YaziEkle sembol=IMKBH'EREGL periyot=G panel=1 bar=379 fiyat=87.5 renk=Lime stil=Tahoma boyut=8 yazi="..."
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;

namespace ideal
{
    public partial class cxSistem
    {
        /// <summary>The system's chart lines (50 of them), filled by the system through Deger.</summary>
        public List<Cizgi> Cizgiler { get; }

        /// <summary>Every drawing recorded on this instance, in order, as printed.</summary>
        public List<string> Cizimler { get; } = new List<string>();

        public class Cizgi
        {
            private readonly cxSistem _sistem;
            private readonly int _no;
            private IList<float> _deger;

            internal Cizgi(cxSistem sistem, int no)
            {
                _sistem = sistem;
                _no = no;
            }

            /// <summary>One value per bar. Assigning it records the line.</summary>
            public IList<float> Deger
            {
                get { return _deger; }
                set
                {
                    _deger = value;
                    var sb = _sistem.Baslat("Cizgi");
                    Ek(sb, "no", _no);
                    Ek(sb, "aciklama", "\"" + Tek(Aciklama) + "\"");
                    Ek(sb, "adet", value?.Count ?? 0);
                    if (value != null && value.Count > 0)
                        Ek(sb, "son", value[value.Count - 1]);
                    _sistem.Kaydet(sb);
                }
            }

            public bool ActiveBool { get; set; }
            public Color Renk { get; set; }
            public List<Color> RenkListesi { get; set; }
            public string Aciklama { get; set; } = "";
            public int Stil { get; set; }
            public int Kalinlik { get; set; } = 1;
        }

        /// <summary>Text at a bar and price of a panel.</summary>
        public void YaziEkle(string yazi, int panel, int bar, double fiyat, Color renk, string yaziStili, int boyut)
        {
            var sb = Baslat("YaziEkle");
            Ek(sb, "panel", panel);
            Ek(sb, "bar", bar);
            Ek(sb, "fiyat", fiyat);
            Ek(sb, "renk", Ad(renk));
            Ek(sb, "stil", yaziStili);
            Ek(sb, "boyut", boyut);
            Ek(sb, "yazi", "\"" + Tek(yazi) + "\"");
            Kaydet(sb);
        }

        /// <summary>A line from (bar1, fiyat1) to (bar2, fiyat2) on a panel.</summary>
        public void CizgiCiz(int panel, int bar1, double fiyat1, int bar2, double fiyat2, Color renk, int kalinlik, int stil)
        {
            var sb = Baslat("CizgiCiz");
            Ek(sb, "panel", panel);
            Ek(sb, "bar1", bar1);
            Ek(sb, "fiyat1", fiyat1);
            Ek(sb, "bar2", bar2);
            Ek(sb, "fiyat2", fiyat2);
            Ek(sb, "renk", Ad(renk));
            Ek(sb, "kalinlik", kalinlik);
            Ek(sb, "stil", stil);
            Kaydet(sb);
        }

        /// <summary>A four-cornered shape through four (bar, price) points, with its fill.</summary>
        public void DortgenCiz(int panel, int bar1, double fiyat1, int bar2, double fiyat2, int bar3, double fiyat3, int bar4, double fiyat4,
            Color cizgiRenk, int kalinlik, int stil, Color dolguRenk, int dolguStil, Color kenarRenk)
        {
            var sb = Baslat("DortgenCiz");
            Ek(sb, "panel", panel);
            Ek(sb, "bar1", bar1);
            Ek(sb, "fiyat1", fiyat1);
            Ek(sb, "bar2", bar2);
            Ek(sb, "fiyat2", fiyat2);
            Ek(sb, "bar3", bar3);
            Ek(sb, "fiyat3", fiyat3);
            Ek(sb, "bar4", bar4);
            Ek(sb, "fiyat4", fiyat4);
            Ek(sb, "renk", Ad(cizgiRenk));
            Ek(sb, "kalinlik", kalinlik);
            Ek(sb, "stil", stil);
            Ek(sb, "dolgu", Ad(dolguRenk));
            Ek(sb, "dolguStil", dolguStil);
            Ek(sb, "kenar", Ad(kenarRenk));
            Kaydet(sb);
        }

        /// <summary>A vertical line at a bar.</summary>
        public void DikeyCizgiEkle(int bar, Color renk, int kalinlik, int stil)
        {
            var sb = Baslat("DikeyCizgiEkle");
            Ek(sb, "bar", bar);
            Ek(sb, "renk", Ad(renk));
            Ek(sb, "kalinlik", kalinlik);
            Ek(sb, "stil", stil);
            Kaydet(sb);
        }

        private void Kaydet(StringBuilder sb)
        {
            string satir = sb.ToString();
            lock (Cizimler)
                Cizimler.Add(satir);
            Console.WriteLine(satir);
        }

        private StringBuilder Baslat(string cagri)
        {
            return new StringBuilder("CIZIM ").Append(cagri).Append(" sembol=").Append(_sembol).Append(" periyot=").Append(_periyot);
        }

        private static void Ek(StringBuilder sb, string ad, object deger)
        {
            string metin;
            if (deger is double d)
                metin = d.ToString("0.####", CultureInfo.InvariantCulture);
            else if (deger is float f)
                metin = f.ToString("0.####", CultureInfo.InvariantCulture);
            else
                metin = Convert.ToString(deger, CultureInfo.InvariantCulture);
            sb.Append(' ').Append(ad).Append('=').Append(metin);
        }

        private static string Ad(Color c)
        {
            return c.IsNamedColor ? c.Name : "#" + c.ToArgb().ToString("X8", CultureInfo.InvariantCulture);
        }
    }
}
