using System;

namespace ideal
{
    /// <summary>
    /// One cached instance per user. Names are trimmed and compared ignoring case.
    /// </summary>
    internal class SistemCache
    {
        private static readonly object _lock = new object();

        private static cxSistem _aktifSistem;
        private static cxDepth.Line _aktifcxDepthSistem;

        private static string _lastUsername;

        private static string GetCurrentUsernameSafe()
        {
            try
            {
                cxMessenger.Deserialize();
                return cxMessenger.MySetting?.MyUserName?.Trim();
            }
            catch { return null; }
        }

        public static cxSistem GetOrCreate()
        {
            lock (_lock)
            {
                string current = GetCurrentUsernameSafe();

                // Kullanıcı değiştiyse cache'i sıfırla
                if (_aktifSistem == null || !string.Equals(_lastUsername, current, StringComparison.OrdinalIgnoreCase))
                {
                    _aktifSistem = new cxSistem();
                    _lastUsername = current;
                }

                return _aktifSistem;
            }
        }
        /// <summary>
        /// Does not lock and does not check the user; it returns whatever is already cached.
        /// </summary>
        public static cxSistem GetOrCreate2()
        {
            if (_aktifSistem == null)
            {
                _aktifSistem = new cxSistem();
            }
            return _aktifSistem;
        }
        
    }
}
