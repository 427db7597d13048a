// Stand-in for the host trading platform: a plain stand-in, not a rebuilt platform.
// cxMessenger gives the logged-in user of the stand-in's own settings (settings.json of
// the data folder, field MyUserName).
namespace ideal
{
    public static class cxMessenger
    {
        public class MessengerSetting
        {
            public string MyUserName { get; set; }
        }

        /// <summary>The settings read by the last Deserialize; null before it or without a settings file.</summary>
        public static MessengerSetting MySetting { get; private set; }

        /// <summary>Reads settings.json again, so a changed user name is seen.</summary>
        public static void Deserialize()
        {
            HostData.AyarDosyasi ayar = HostData.AyarlariOku();
            MySetting = ayar == null ? null : new MessengerSetting { MyUserName = ayar.MyUserName };
        }
    }
}
