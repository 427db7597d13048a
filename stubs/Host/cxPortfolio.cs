// Stand-in for the host trading platform: a plain stand-in, not a rebuilt platform.
// cxPortfolio keeps the accounts of the stand-in's settings (settings.json, "Accounts")
// and, in memory only, the orders, positions and trades of those accounts. No broker is
// reached: a market order ("Piyasa", "Piyasadan Limite") fills at once at the symbol's
// last daily close; any other order type waits, since nothing here moves a price to it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace ideal
{
    public static class cxPortfolio
    {
        public class AccountRecord
        {
            public string AccountName { get; set; }
            public string ActiveAccountNo { get; set; }
            public List<string> AccountNoList { get; set; }
        }

        public class PortfolioSetting
        {
            public Dictionary<string, AccountRecord> AccountDictionary { get; } =
                new Dictionary<string, AccountRecord>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>One account's books. The lists are replaced, never changed, so a reader may enumerate freely.</summary>
        public class PortfolioRecord
        {
            public List<ImkbOrderRecord> ImkbOrderList { get; set; } = new List<ImkbOrderRecord>();
            public List<ImkbPositionRecord> ImkbPositionList { get; set; } = new List<ImkbPositionRecord>();
            public List<ImkbStatementRecord> ImkbStatementList { get; set; } = new List<ImkbStatementRecord>();
        }

        public class ImkbOrderRecord
        {
            public string AccountName { get; set; }
            public string OrderNo { get; set; }
            public string OrderRef { get; set; }
            public string Symbol { get; set; }
            public string BuySell { get; set; }
            public int Amount { get; set; }
            /// <summary>Filled amount.</summary>
            public int GAmount { get; set; }
            /// <summary>Amount still open.</summary>
            public int Balance { get; set; }
            public double Price { get; set; }
            public string Status { get; set; }
            /// <summary>FILLED, WAITING, CANCELLED or FAILED.</summary>
            public string ExecutionStatus { get; set; }
            public string Note { get; set; }
            public bool OneSessionPermit { get; set; }
            public string Validity { get; set; }
            public DateTime OrderDate { get; set; }
            public bool OrderPermit { get; set; }
        }

        public class ImkbPositionRecord
        {
            public string Symbol { get; set; }
            public double Lot { get; set; }
            public double Cost { get; set; }
            public double LastPrice { get; set; }
            public double Profit { get; set; }
        }

        public class ImkbStatementRecord
        {
            public string Symbol { get; set; }
            public string OrderNo { get; set; }
            public string BuySell { get; set; }
            public int Amount { get; set; }
            public double TradePrice { get; set; }
            public DateTime TradeDate { get; set; }
        }

        public class BuySellRecord
        {
            public string AccountName { get; set; }
            public string AccountNo { get; set; }
            /// <summary>The symbol without its market prefix, e.g. EREGL.</summary>
            public string Symbol { get; set; }
            /// <summary>"Alış" or "Satış".</summary>
            public string Direction { get; set; }
            public int Amount { get; set; }
            public string OrderType { get; set; }
            public string LocalOrderKey { get; set; }
            public string Duration { get; set; }
        }

        private static readonly object _kilit = new object();
        private static PortfolioSetting _setting;
        private static int _sonEmirNo = 100000;

        /// <summary>The accounts of settings.json, by account name; read on first use.</summary>
        public static PortfolioSetting Setting
        {
            get
            {
                lock (_kilit)
                {
                    if (_setting == null)
                    {
                        var s = new PortfolioSetting();
                        HostData.AyarDosyasi ayar = HostData.AyarlariOku();
                        foreach (HostData.HesapKaydi h in ayar?.Accounts ?? new List<HostData.HesapKaydi>())
                        {
                            if (string.IsNullOrWhiteSpace(h?.AccountName))
                                continue;
                            s.AccountDictionary[h.AccountName.Trim()] = new AccountRecord
                            {
                                AccountName = h.AccountName.Trim(),
                                AccountNoList = h.AccountNoList ?? new List<string>(),
                                ActiveAccountNo = h.ActiveAccountNo ?? h.AccountNoList?.FirstOrDefault() ?? ""
                            };
                        }
                        _setting = s;
                    }
                    return _setting;
                }
            }
        }

        /// <summary>Books by account name; an account's entry appears when it is first asked for or traded.</summary>
        public static ConcurrentDictionary<string, PortfolioRecord> PortfoyDictionary { get; } =
            new ConcurrentDictionary<string, PortfolioRecord>(StringComparer.OrdinalIgnoreCase);

        /// <summary>True only for an account of the stand-in's settings.</summary>
        public static bool CheckLogin(string account)
        {
            return HesapBul(account) != null;
        }

        public static class Request
        {
            /// <summary>Makes the account's orders available in PortfoyDictionary.</summary>
            public static void _ImkbGetOrders(string accountName, string accountNo)
            {
                AccountRecord hesap = HesapBul(accountName);
                Console.WriteLine("PORTFOY _ImkbGetOrders hesap=" + accountName + " no=" + accountNo + (hesap == null ? " (hesap yok)" : ""));
                if (hesap != null)
                    Portfoy(hesap.AccountName);
            }

            /// <summary>Makes the account's positions available, valued at the last daily close.</summary>
            public static void _ImkbGetPositions(string accountName, string accountNo)
            {
                AccountRecord hesap = HesapBul(accountName);
                Console.WriteLine("PORTFOY _ImkbGetPositions hesap=" + accountName + " no=" + accountNo + (hesap == null ? " (hesap yok)" : ""));
                if (hesap == null)
                    return;
                PortfolioRecord pf = Portfoy(hesap.AccountName);
                lock (_kilit)
                {
                    pf.ImkbPositionList = pf.ImkbPositionList.Select(p =>
                    {
                        float son = SonFiyat(p.Symbol);
                        double fiyat = son > 0 ? son : p.LastPrice;
                        return new ImkbPositionRecord { Symbol = p.Symbol, Lot = p.Lot, Cost = p.Cost, LastPrice = fiyat, Profit = (fiyat - p.Cost) * p.Lot };
                    }).ToList();
                }
            }

            /// <summary>Records the order; a market order is filled at once at the last daily close.</summary>
            public static void ImkbSendOrder(BuySellRecord emir)
            {
                if (emir == null)
                    throw new ArgumentNullException(nameof(emir));
                AccountRecord hesap = HesapBul(emir.AccountName);
                if (hesap == null)
                    throw new InvalidOperationException("Hesap bulunamadı: " + emir.AccountName);
                if (string.IsNullOrWhiteSpace(emir.Symbol) || emir.Amount <= 0)
                    throw new ArgumentException("Emirde sembol ya da miktar eksik.");

                bool alis = (emir.Direction ?? "").Trim().StartsWith("A", StringComparison.OrdinalIgnoreCase);
                string sembol = emir.Symbol.Trim();
                float son = SonFiyat(sembol);
                bool piyasa = (emir.OrderType ?? "").IndexOf("Piyasa", StringComparison.OrdinalIgnoreCase) >= 0;

                var kayit = new ImkbOrderRecord
                {
                    AccountName = hesap.AccountName,
                    OrderNo = Interlocked.Increment(ref _sonEmirNo).ToString(CultureInfo.InvariantCulture),
                    OrderRef = emir.LocalOrderKey,
                    Symbol = sembol,
                    BuySell = alis ? "Alış" : "Satış",
                    Amount = emir.Amount,
                    Price = son,
                    Validity = emir.Duration,
                    Note = emir.OrderType,
                    OneSessionPermit = false,
                    OrderPermit = true,
                    OrderDate = DateTime.Now
                };

                PortfolioRecord pf = Portfoy(hesap.AccountName);
                lock (_kilit)
                {
                    ImkbPositionRecord poz = pf.ImkbPositionList.FirstOrDefault(p => string.Equals(p.Symbol, sembol, StringComparison.OrdinalIgnoreCase));
                    if (son <= 0)
                    {
                        Durum(kayit, "Reddedildi", "FAILED", 0);
                        kayit.Note = "Fiyat yok: " + sembol;
                    }
                    else if (!alis && (poz == null || poz.Lot < emir.Amount))
                    {
                        Durum(kayit, "Reddedildi", "FAILED", 0);
                        kayit.Note = "Yetersiz pozisyon: " + sembol;
                    }
                    else if (!piyasa)
                    {
                        Durum(kayit, "Bekliyor", "WAITING", 0);
                    }
                    else
                    {
                        Durum(kayit, "Gerçekleşti", "FILLED", emir.Amount);
                        pf.ImkbStatementList = new List<ImkbStatementRecord>(pf.ImkbStatementList)
                        {
                            new ImkbStatementRecord { Symbol = sembol, OrderNo = kayit.OrderNo, BuySell = kayit.BuySell, Amount = emir.Amount, TradePrice = son, TradeDate = kayit.OrderDate }
                        };
                        pf.ImkbPositionList = PozisyonIsle(pf.ImkbPositionList, poz, sembol, alis ? emir.Amount : -emir.Amount, son);
                    }
                    pf.ImkbOrderList = new List<ImkbOrderRecord>(pf.ImkbOrderList) { kayit };
                }

                Console.WriteLine("EMIR ImkbSendOrder hesap=" + hesap.AccountName + " no=" + emir.AccountNo + " emirNo=" + kayit.OrderNo
                    + " sembol=" + sembol + " yon=" + kayit.BuySell + " lot=" + emir.Amount + " tip=" + emir.OrderType
                    + " fiyat=" + son.ToString("0.####", CultureInfo.InvariantCulture) + " durum=" + kayit.ExecutionStatus);
            }
        }

        private static void Durum(ImkbOrderRecord kayit, string durum, string icra, int gerceklesen)
        {
            kayit.Status = durum;
            kayit.ExecutionStatus = icra;
            kayit.GAmount = gerceklesen;
            kayit.Balance = icra == "WAITING" ? kayit.Amount - gerceklesen : 0;
        }

        private static List<ImkbPositionRecord> PozisyonIsle(List<ImkbPositionRecord> liste, ImkbPositionRecord poz, string sembol, int lot, double fiyat)
        {
            var yeni = liste.Where(p => p != poz).ToList();
            double eskiLot = poz?.Lot ?? 0;
            double kalan = eskiLot + lot;
            if (kalan > 0)
            {
                // A buy moves the average cost; a sell keeps it.
                double maliyet = lot > 0 ? ((poz?.Cost ?? 0) * eskiLot + fiyat * lot) / kalan : poz.Cost;
                yeni.Add(new ImkbPositionRecord { Symbol = sembol, Lot = kalan, Cost = maliyet, LastPrice = fiyat, Profit = (fiyat - maliyet) * kalan });
            }
            return yeni;
        }

        private static PortfolioRecord Portfoy(string hesapAdi)
        {
            return PortfoyDictionary.GetOrAdd(hesapAdi, _ => new PortfolioRecord());
        }

        /// <summary>An account by its name; "NAME,anything" also names NAME.</summary>
        private static AccountRecord HesapBul(string hesap)
        {
            if (string.IsNullOrWhiteSpace(hesap))
                return null;
            Dictionary<string, AccountRecord> d = Setting.AccountDictionary;
            string ad = hesap.Trim();
            if (d.TryGetValue(ad, out AccountRecord r))
                return r;
            string kisa = ad.Split(',', ';')[0].Trim();
            return d.TryGetValue(kisa, out r) ? r : null;
        }

        /// <summary>Last daily close of a broker symbol (without prefix) or a full symbol; 0 without data.</summary>
        private static float SonFiyat(string sembol)
        {
            string tam = sembol.Contains("'") ? sembol : "IMKBH'" + sembol;
            List<cxBar> g = cxBar.Yukle(tam, "G");
            return g.Count > 0 ? g[g.Count - 1].Close : 0f;
        }
    }
}
