/*
 * Supplies chart bar series (high, open, low, close and volume lists) and lists of symbol names.
 * Each public bar read first asks IsAllowed, which yields placeholder bars whenever it refuses.
 * The public overloads follow one of three paths after that check: they copy the series the Sistem
 * object already holds, read one symbol through cxBar and convert it with ToGrafikVerileri, or
 * divide two symbols in OranVerileriniOku. The only shared state is the static last-user name,
 * which decides whether the quick path through IsAllowed may be taken. Failures come back as
 * placeholder bars or as shorter or empty symbol arrays, not as exceptions.
 */
using ideal.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ideal.Services
{
    /// <summary>
    /// Holds no instance state, so every instance shares the static last-user record below.
    /// </summary>
    public class GrafikServisi
    {
        /// <summary>
        /// Starts null, so the first check with any non-empty user name always counts as a user
        /// change and runs the full date and cache checks.
        /// </summary>
        private static string _lastUser;
        /// <summary>
        /// Makes the compare and the assignment of _lastUser one step, so two threads cannot both
        /// see the same change.
        /// </summary>
        private static readonly object _userLock = new object();

        /// <summary>
        /// Trims the input and then needs an exact match to one of the listed patterns under the
        /// invariant culture. For example, a value in the form "dd.MM.yyyy HH:mm" with no seconds
        /// fails, and so does a year-first value that uses slashes.
        /// </summary>
        private static bool TryParseSistemTarih(string sistemTarih, out DateTime dt)
        {
            dt = default(DateTime);
            if (string.IsNullOrWhiteSpace(sistemTarih))
                return false;

            sistemTarih = sistemTarih.Trim();

            string[] fmts =
            {
        "yyyy.MM.dd",
        "yyyy-MM-dd",
        "yyyy-MM-dd HH:mm:ss",
        "dd.MM.yyyy",
        "dd.MM.yyyy HH:mm:ss",
        "dd/MM/yyyy",
        "dd/MM/yyyy HH:mm:ss"
    };

            // DateTimeStyles.None rejects surrounding whitespace, which is why the value is
            // trimmed first. A failed parse returns false and leaves dt at its default.
            return DateTime.TryParseExact(
                sistemTarih,
                fmts,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out dt
            );
        }

        /// <summary>
        /// Returns true when bars may be read, and dummyIfDenied then stays null. On false it holds
        /// placeholder bars sized from okunacakBarSayisi. The checks run in this order: user name,
        /// user change, quick path, system date, connection, cached licence date.
        /// </summary>
        private static bool IsAllowed(cxSistem sistem, int okunacakBarSayisi, out GrafikVerileri dummyIfDenied)
        {
            dummyIfDenied = null;

            string currentUser = null;
            try
            {
                // Any exception while loading the settings leaves currentUser null, and the
                // request is then refused.
                cxMessenger.Deserialize();
                currentUser = cxMessenger.MySetting?.MyUserName;
            }
            catch { }

            if (string.IsNullOrWhiteSpace(currentUser))
            {
                dummyIfDenied = CreateDummyBars(okunacakBarSayisi);
                return false;
            }

            bool shouldRevalidate;
            lock (_userLock)
            {
                // The match ignores case. _lastUser is updated here, before the checks below
                // finish, so later calls by the same user count as unchanged even if this call
                // ends in refusal.
                shouldRevalidate = !string.Equals(_lastUser, currentUser, StringComparison.OrdinalIgnoreCase);
                if (shouldRevalidate)
                    _lastUser = currentUser;
            }

            bool hasConnection = false;
            bool welroVioFree = false;

            try
            {
                // A throw from either property read leaves both flags false.
                hasConnection = sistem != null && sistem.BaglantiVar;
                welroVioFree = sistem != null && sistem.WELROVIO;
            }
            catch { }

            // Fast path: the same user as before, a live connection and WELROVIO set skip the date
            // and cache checks entirely.
            if (!shouldRevalidate && hasConnection && welroVioFree)
                return true;

            // Parse system date
            string sistemTarihRaw = null;
            try { sistemTarihRaw = sistem?.Tarih; } catch { }

            // A missing or unparseable system date refuses the request before the connection is
            // checked.
            if (!TryParseSistemTarih(sistemTarihRaw, out var okunanTarih))
            {
                dummyIfDenied = CreateDummyBars(okunacakBarSayisi);
                return false;
            }

            try
            {
                // The quick path above needs a connection too, so reaching this point without one
                // always ends in refusal.
                if (!hasConnection)
                {
                    dummyIfDenied = CreateDummyBars(okunacakBarSayisi);
                    return false;
                }

                // Blocks the calling thread until the async lookup ends. GetResult rethrows the
                // task's own exception, which the catch below turns into refusal.
                var cache = DemoLisans.CheckCachedAsync(
                    currentUser,
                    hasConnection,
                    System.Threading.CancellationToken.None
                ).GetAwaiter().GetResult();

                var tarih = cache.Item2; // Nullable<DateTime>

                // If cached date is null → treat as expired
                if (tarih == null)
                {
                    // With no cached date, only the WELROVIO flag lets the request through.
                    if (!welroVioFree)
                    {
                        dummyIfDenied = CreateDummyBars(okunacakBarSayisi);
                        return false;
                    }
                    return true;
                }

                // Compares calendar days only. A system date on the same day as the cached date is
                // not expired, while the following day is.
                bool expired = okunanTarih.Date > tarih.Value.Date;

                // WELROVIO overrides an expired licence. Without it an expired licence gets
                // placeholder bars.
                if (expired && welroVioFree)
                    return true;

                // A licence that has not expired is allowed whatever the WELROVIO flag says.
                if (expired)
                {
                    dummyIfDenied = CreateDummyBars(okunacakBarSayisi);
                    return false;
                }

                return true;
            }
            catch
            {
                dummyIfDenied = CreateDummyBars(okunacakBarSayisi);
                return false;
            }
        }

        /// <summary>
        /// Builds at least two bars, so a request for 0 or a negative count gives 2. Even indexes
        /// use a base of 1.0005 and odd ones 1.0010. For i=1, open and close are 1.0010, high is
        /// 1.0015, low is 1.0005 and volume is 0. No entries are added to T.
        /// </summary>
        private static GrafikVerileri CreateDummyBars(int requestedBars)
        {
            int n = Math.Max(2, requestedBars);

            var dummyModel = new GrafikVerileri
            {
                BarSayisi = n,
                H = new List<float>(n),
                O = new List<float>(n),
                L = new List<float>(n),
                C = new List<float>(n),
                V = new List<float>(n)
            };

            for (int i = 0; i < n; i++)
            {
                // Slight variation to avoid perfectly flat lines
                float baseVal = 1.0f + (i % 2 == 0 ? 0.0005f : 0.0010f);

                float open = baseVal;
                float close = baseVal;
                float high = baseVal + 0.0005f;
                float low = baseVal - 0.0005f;

                dummyModel.C.Add(close);
                dummyModel.O.Add(open);
                dummyModel.H.Add(high);
                dummyModel.L.Add(low);
                dummyModel.V.Add(0);
            }

            return dummyModel;
        }

        /// <summary>
        /// Returns the trimmed, upper-cased text before the first apostrophe, so "imkbh'ABC" gives
        /// "IMKBH". A symbol with no apostrophe gives an empty string.
        /// </summary>
        private static string GetMarketFromSymbol(string sembol)
        {
            if (string.IsNullOrWhiteSpace(sembol))
                return string.Empty;

            if (sembol.Contains("'"))
                return sembol.Split('\'')[0].Trim().ToUpperInvariant();

            return string.Empty;
        }

        /// <summary>
        /// The form the chart entries of User3 call: the plug-in's own Sistem stands in for the
        /// one they do not pass.
        /// </summary>
        public GrafikVerileri GrafikVerileriniAl(string sembol, string periyot, int okunacakBarSayisi, bool kompozit = false)
        {
            // Binds to the overload below with barSayisi null, so okunacakBarSayisi is kept and
            // tarama stays false.
            return GrafikVerileriniAl(SistemCache.GetOrCreate(), sembol, periyot, okunacakBarSayisi, kompozit);
        }

        /// <summary>
        /// After the licence check, kompozit copies the series the Sistem object already holds.
        /// Otherwise bars are read through cxBar. Any exception returns placeholder bars sized from
        /// the requested count.
        /// </summary>
        public GrafikVerileri GrafikVerileriniAl(
    object Sistem,
    string sembol,
    string periyot,
    int okunacakBarSayisi = 0,
    bool kompozit = false,
    bool tarama = false,
    int? barSayisi = null, bool useCache = false, bool oranOlmasin = false, bool kapanisaGoreHesapla = false, bool altKirilimHesapla = false)
        {
            // Dashboard callers name the count barSayisi; their other named flags change nothing in
            // a bar read.
            okunacakBarSayisi = barSayisi ?? okunacakBarSayisi;
            // A Sistem that is not a cxSistem becomes null. IsAllowed then has no connection and
            // no date, so the caller always gets placeholder bars.
            if (!IsAllowed(Sistem as cxSistem, okunacakBarSayisi, out var dummy))
                return dummy;

            try
            {
                var _ = GetMarketFromSymbol(sembol) == "CRP";

                if (kompozit)
                {
                    // Members are bound at run time. A missing member, or a result that cannot be
                    // assigned to the model's lists, throws inside the try and ends in placeholder
                    // bars.
                    dynamic sistemDyn = Sistem;
                    dynamic gv = sistemDyn.GrafikVerileri;

                    // BarSayisi comes from the system's own series count, so the requested count
                    // is not applied on this path. T is not set here either.
                    int gvBarSayisi = gv.Count;

                    dynamic hList = sistemDyn.GrafikFiyatSec("Yuksek");
                    dynamic oList = sistemDyn.GrafikFiyatSec("Acilis");
                    dynamic lList = sistemDyn.GrafikFiyatSec("Dusuk");
                    dynamic cList = sistemDyn.GrafikFiyatSec("Kapanis");
                    dynamic vList = sistemDyn.GrafikFiyatSec("Hacim");

                    return new GrafikVerileri
                    {
                        BarSayisi = gvBarSayisi,
                        H = hList,
                        O = oList,
                        L = lList,
                        C = cList,
                        V = vList
                    };
                }

                var veriler = new List<cxBar>();
                // Only the tarama path limits the read to okunacakBarSayisi. Read takes every
                // stored bar, so the count then only sizes placeholder bars.
                if (tarama)
                    cxBar.ReadBarCount(sembol, periyot, veriler, okunacakBarSayisi);
                else
                    cxBar.Read(sembol, periyot, veriler);

                return ToGrafikVerileri(veriler);
            }
            catch
            {
                return CreateDummyBars(okunacakBarSayisi);
            }
        }

        public GrafikVerileri GrafikVerileriniAl(
        object Sistem,
        string sembol1,
        string sembol2,
        string periyot,
        int okunacakBarSayisi,
        bool tarama = false, bool useCache = false)
        {
            // After the same licence check as the single-symbol overload, the work passes to
            // OranVerileriniOku.
            if (!IsAllowed(Sistem as cxSistem, okunacakBarSayisi, out var dummy))
                return dummy;

            return OranVerileriniOku(sembol1, sembol2, periyot, okunacakBarSayisi, tarama);
        }

        /// <summary>
        /// Reads both symbols and divides the first by the second on the dates they share; called
        /// once the licence check has let the request through.
        /// </summary>
        internal GrafikVerileri OranVerileriniOku(string sembol1, string sembol2, string periyot, int okunacakBarSayisi, bool tarama)
        {
            try
            {
                var _1 = GetMarketFromSymbol(sembol1);
                var _2 = GetMarketFromSymbol(sembol2);

                var veriler1 = new List<cxBar>();
                var veriler2 = new List<cxBar>();

                if (tarama)
                {
                    cxBar.ReadBarCount(sembol1, periyot, veriler1, okunacakBarSayisi);
                    cxBar.ReadBarCount(sembol2, periyot, veriler2, okunacakBarSayisi);
                }
                else
                {
                    cxBar.Read(sembol1, periyot, veriler1);
                    cxBar.Read(sembol2, periyot, veriler2);
                }

                var grafikVerileri = new GrafikVerileri();

                // If either symbol has no bars, the result is a model with empty lists and its
                // default BarSayisi.
                if (veriler1.Count == 0 || veriler2.Count == 0)
                    return grafikVerileri;

                // Grouping before ToDictionary keeps the first bar of each date and avoids the
                // exception that duplicate keys would raise.
                var dict2 = veriler2
                    .GroupBy(v => v.Date)
                    .ToDictionary(g => g.Key, g => g.First());

                // Output follows the order of the first symbol. Its bars with no matching date are
                // dropped, and duplicate dates in it each give a point.
                foreach (var bar1 in veriler1)
                {
                    if (!dict2.TryGetValue(bar1.Date, out var bar2))
                        continue;

                    // Skips any date where a divisor price is zero, so no infinite or NaN values
                    // reach the series.
                    if (bar2.High == 0 || bar2.Open == 0 || bar2.Low == 0 || bar2.Close == 0)
                        continue;

                    // For example, a close of 50 over a close of 25 gives 2. Volume is taken from
                    // the first symbol alone and is not divided. T gets no entries.
                    grafikVerileri.H.Add(bar1.High / bar2.High);
                    grafikVerileri.O.Add(bar1.Open / bar2.Open);
                    grafikVerileri.L.Add(bar1.Low / bar2.Low);
                    grafikVerileri.C.Add(bar1.Close / bar2.Close);
                    grafikVerileri.V.Add(bar1.Vol);
                }

                // Counts only the matched bars, so it can be smaller than either input.
                grafikVerileri.BarSayisi = grafikVerileri.C.Count;
                return grafikVerileri;
            }
            catch
            {
                return CreateDummyBars(okunacakBarSayisi);
            }
        }

        /// <summary>
        /// Copies each bar in input order into parallel lists, with dates going to T. It calls Add
        /// on lists it never creates, so it relies on GrafikVerileri creating them.
        /// </summary>
        private GrafikVerileri ToGrafikVerileri(List<cxBar> veriler)
        {
            var grafikVerileri = new GrafikVerileri
            {
                BarSayisi = veriler.Count
            };

            foreach (var veri in veriler)
            {
                grafikVerileri.T.Add(veri.Date);
                grafikVerileri.H.Add(veri.High);
                grafikVerileri.O.Add(veri.Open);
                grafikVerileri.L.Add(veri.Low);
                grafikVerileri.C.Add(veri.Close);
                grafikVerileri.V.Add(veri.Vol);
            }

            return grafikVerileri;
        }

        /// <summary>
        /// Keeps IMKBH entries with Seri "E" and Grup A, Y or ALT, and returns each in the
        /// "IMKBH'root" form that GetMarketFromSymbol splits. An exception partway through still
        /// returns the symbols gathered so far.
        /// </summary>
        public static string[] GetAllHisseSembolleriIMKBH()
        {
            var imkbhSymbols = new List<string>();
            try
            {
                foreach (var item in cxBasic.Dictionary)
                {
                    if (item.Value.Prefix == "IMKBH" && item.Value.Seri == "E")
                    {
                        if ((item.Value.Grup == "A" || item.Value.Grup == "Y" || item.Value.Grup == "ALT"))
                        {
                            string sembol = $"IMKBH'{item.Value.Root}";
                            imkbhSymbols.Add(sembol);
                        }
                    }
                }
            }
            catch
            {
            }
            return imkbhSymbols.ToArray();
        }

        /// <summary>
        /// Returns bare roots with no market prefix, using different rules for each market. An
        /// exception partway through returns what has been gathered so far.
        /// </summary>
        public static string[] GetAllHisseSembolleri(string seciliMarket, string binanceMarket = "")
        {
            List<string> hisseler = new List<string>();

            try
            {
                foreach (var pair in cxBasic.Dictionary)
                {
                    if (seciliMarket == "IMKBH")
                    {
                        // Unlike GetAllHisseSembolleriIMKBH, this branch leaves out Grup ALT and
                        // requires a non-empty Date.
                        if (pair.Value.Prefix == seciliMarket &&
                            pair.Value.Seri == "E" &&
                            (pair.Value.Grup == "A" || pair.Value.Grup == "Y") &&
                            pair.Value.Date != "")
                        {
                            string sembol = pair.Value.Root.ToString();
                            hisseler.Add(sembol);
                        }
                    }

                    else if (seciliMarket == "IMKBX")
                    {
                        if (pair.Value.Prefix == seciliMarket)
                        {
                            string sembol = pair.Value.Root.ToString();

                            if (sembol.StartsWith("X") && !sembol.Contains("_") && pair.Value.Description != "")
                            {
                                hisseler.Add(sembol);
                            }
                        }
                    }

                    else if (seciliMarket == "CRP")
                    {
                        if (pair.Value.Prefix == seciliMarket)
                        {
                            string sembol = pair.Value.Root.ToString();

                            if (binanceMarket == "Future")
                            {
                                // "_FBNC" does not contain "_BNC", so the Spot branch never picks
                                // up futures symbols. Any other binanceMarket value accepts both
                                // kinds.
                                if (sembol.Contains("_FBNC") && sembol.Contains("USDT"))
                                {
                                    hisseler.Add(sembol);
                                }
                            }
                            else if (binanceMarket == "Spot")
                            {
                                if (sembol.Contains("_BNC") && sembol.Contains("USDT"))
                                {
                                    hisseler.Add(sembol);
                                }
                            }
                            else
                            {
                                if ((sembol.Contains("_BNC") || sembol.Contains("_FBNC")) &&
                                    sembol.Contains("USDT"))
                                {
                                    hisseler.Add(sembol);
                                }
                            }
                        }
                    }

                    else
                    {
                        if (pair.Value.Prefix == seciliMarket)
                        {
                            string sembol = pair.Value.Root.ToString();
                            // Markets without their own branch need a non-empty Date and
                            // WebUpdateBool set.
                            if (pair.Value.Date != "" && pair.Value.WebUpdateBool)
                                hisseler.Add(sembol);
                        }
                    }
                }
            }
            catch
            {
            }

            return hisseler.ToArray();
        }
    }
}
