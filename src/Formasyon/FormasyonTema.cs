using System;
using System.Drawing;

namespace ideal.Formasyon
{
    /// <summary>
    /// Colours of the formation panel. A card takes the colour of its direction: the same green and
    /// red as the panel's Boğa and Ayı buttons, gray for anything else.
    /// </summary>
    public static class FormasyonTema
    {
        public static readonly Color ArkaPlan = Color.FromArgb(20, 22, 26);
        public static readonly Color Toolbar = Color.FromArgb(32, 35, 41);
        public static readonly Color KartYazi = Color.White;
        public static readonly Color KartAltYazi = Color.Gainsboro;

        public static Color DurumRengi(FormasyonKartVeri veri)
        {
            if (veri != null && string.Equals(veri.Yonu, "BOĞA", StringComparison.OrdinalIgnoreCase))
                return Color.FromArgb(30, 150, 70);

            if (veri != null && string.Equals(veri.Yonu, "AYI", StringComparison.OrdinalIgnoreCase))
                return Color.FromArgb(185, 35, 35);

            return Color.FromArgb(70, 70, 70);
        }
    }
}
