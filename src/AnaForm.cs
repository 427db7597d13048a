/*
 * Builds the main tabbed window and passes one shared data service to the main-page, market and
 * scan views, plus announcement and link panels that read from the portal address in settings.
 * Licence work waits for the Shown event. That handler records the username and the starting demo
 * state, starts a 30-second timer, sets the title from the cached licence check, and loads
 * announcements and links once each. Each tick compares the current username with the one captured
 * at start. For non-WELROVIO systems whose demo was active at start, it also rechecks the demo
 * expiry. Either finding leads to SecurityClose, which warns the user, notifies the views and
 * closes the form.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using WebBrowser = System.Windows.Forms.WebBrowser;
using ideal.Services;
using ideal.Views;

namespace ideal
{
    public class AnaForm : Form
    {

        #region UI
        private TabControl tabs;

        private TabPage tpAnaSayfa;
        /// <summary>
        /// Selecting this tab resumes the market control's top cycle, and selecting any other tab
        /// pauses it (see Tabs_SelectedIndexChanged).
        /// </summary>
        private TabPage tpPiyasalarModern;
        private TabPage tpSuperTarama;
        private TabPage tpTakipTablosu;
        private TabPage tpDuyurular;
        private TabPage tpLinkler;
        private TakipTablosuControl takipEdilenlerControl;
        private PiyasalarControl piyasalarControl;
        private SuperTaramaControl superTaramaControl;
        private AnaSayfaControl anaSayfaForm;
        /// <summary>
        /// Holds the same instance as piyasalarControl (assigned in AddViews); this is the
        /// reference that is paused, resumed and notified on a security close.
        /// </summary>
        private PiyasalarControl piyasalarModernControl;

        private DuyuruPanelControl duyuruPanel;
        private DuyuruServisi duyuruServisi;
        /// <summary>
        /// Set before the first fetch, so a later call to LoadDuyurularOnceAsync returns even when
        /// that fetch failed; nothing retries it.
        /// </summary>
        private bool _duyuruLoaded;
        private EgitimlinksPanel dashboardLinks;
        private LinkDuyuruServisi linkServisi;
        /// <summary>
        /// Set before fetching, with the same rule as _duyuruLoaded, for LoadLinklerOnceAsync.
        /// </summary>
        private bool _linkLoaded;

        
        /// <summary>
        /// Created once by StartUserWatchdog; stopped, unhooked, disposed and set to null in
        /// OnFormClosing.
        /// </summary>
        private System.Windows.Forms.Timer _userWatchTimer;
        /// <summary>
        /// Trimmed username captured in AnaForm_Shown, or null when it is blank or unreadable;
        /// every tick compares against it.
        /// </summary>
        private string _initialUsername;
        /// <summary>
        /// Set right before SecurityClose is called, so later ticks and expiry refreshes return at
        /// once.
        /// </summary>
        private bool _closingBySecurity;
        /// <summary>
        /// Guard inside SecurityClose so the message box and the close happen at most once.
        /// </summary>
        private bool _shutdownStarted;

        // Açılışta yakalanacak demo durumu
        private DateTime? _demoExpiresAtStart;
        /// <summary>
        /// True only when the demo, as read at start, still covers today. While it is false,
        /// neither the tick's expiry check nor RefreshDemoExpiryAndMaybeCloseAsync does anything.
        /// </summary>
        private bool _demoWasActiveAtStart;

       
        /// <summary>
        /// Stops RefreshDemoExpiryAndMaybeCloseAsync from running twice at once; its finally block
        /// resets it.
        /// </summary>
        private bool _licenseCheckRunning;
        /// <summary>
        /// Maps blank or whitespace-only names to null and trims the others, so a missing user and
        /// a blank one compare equal in the watchdog.
        /// </summary>
        private static string NormalizeUser(string s)
            => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        /// <summary>
        /// Sets the title from licence state. When WELROVIO is true no demo check is made and the
        /// user is shown as licensed. A demo counts as active through the whole of its expiry day.
        /// </summary>
        private async Task UpdateTitleAsync()
        {
            string username = null;
            // A failed settings read leaves username null, and that null is still passed to the
            // licence check and the links panel.
            try
            {
                cxMessenger.Deserialize();
                username = cxMessenger.MySetting?.MyUserName;
            }
            catch { }

            // When WELROVIO is true, isLic stays false and demoExpires stays null, and those
            // values are what the links panel receives.
            var welrovio = sistem?.WELROVIO == true;
            bool isLic = false;
            DateTime? demoExpires = null;

            if (!welrovio)
            {
                // Only reports whether some network interface is up; the value is passed on to the
                // cached check.
                bool online = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();

             
                (bool IsLicensed, DateTime? DemoExpiresAt, bool, string) lic = await DemoLisans.CheckCachedAsync(username, online);

                isLic = lic.IsLicensed;
                demoExpires = lic.DemoExpiresAt;

                // The title depends only on the expiry. IsLicensed reaches just the links panel,
                // so a result with no expiry gets the unlicensed title.
                if (demoExpires != null && DateTime.Today <= demoExpires.Value.Date)
                    this.Text = $"WELROVIO — Demo Lisanslı Kullanıcı (Bitiş: {demoExpires.Value:dd.MM.yyyy})";
                else if (demoExpires != null && DateTime.Today > demoExpires.Value.Date)
                    this.Text = $"WELROVIO — Demo Bitti (Bitiş: {demoExpires.Value:dd.MM.yyyy})";
                else
                    this.Text = "WELROVIO — Lisansız Kullanıcı";
            }
            else
            {
                this.Text = "WELROVIO — Lisanslı Kullanıcı";
            }

            // Linklere durumu ilet
            dashboardLinks?.SetUserStatus(username, welrovio, isLic, demoExpires);
        }
        #endregion

        private readonly cxSistem sistem;
        private ideal.Services.GrafikServisi _grafikServisi = new ideal.Services.GrafikServisi();
        private ideal.Services.VeriYonetimServisi _veriServisi;
        /// <summary>
        /// Order matters here: the tab pages must exist before AddViews fills them, and
        /// _veriServisi must be obtained before AddViews hands it to three of the views.
        /// </summary>
        public AnaForm()
        {
            // Returns the cached system unless the username has changed since the last call, in
            // which case a new one is made.
            sistem = SistemCache.GetOrCreate();
            this.Text = "WELROVIO — Lisans Kontrol ediliyor...";
            StartPosition = FormStartPosition.CenterScreen;
            this.Size = new System.Drawing.Size(1200, 700);
            this.Font = new System.Drawing.Font("Segoe UI", 9f);

            InitializeTabs();
            _veriServisi = VeriYonetimProvider.GetOrCreate(sistem, "IMKBH");
            
            AddViews();
            this.Shown += AnaForm_Shown;
        }
        /// <summary>
        /// This is an async void event handler, so everything is wrapped in one try. An exception
        /// in any step skips the remaining steps; for example, a throw from UpdateTitleAsync means
        /// announcements and links never load.
        /// </summary>
        private async void AnaForm_Shown(object sender, EventArgs e)
        {


            try
            {
                _initialUsername = NormalizeUser(GetCurrentUsername());

                // Runs before the watchdog starts, so the first tick already sees the demo flags.
                await CaptureInitialDemoStateAsync();
                // İzleme başlat (UI thread üstüne alıyoruz)
                StartUserWatchdog();



                await UpdateTitleAsync();
                await LoadDuyurularOnceAsync();
                await LoadLinklerOnceAsync();
            }
            catch { }
        }

        /// <summary>
        /// The tab order follows the AddRange array, so the links tab comes first and is the one
        /// selected when the form opens.
        /// </summary>
        private void InitializeTabs()
        {
            tabs = new TabControl { Dock = DockStyle.Fill, Alignment = TabAlignment.Top };

            tpAnaSayfa = new TabPage("Modeller");
            tpSuperTarama = new TabPage("Süper Tarama");
            tpTakipTablosu = new TabPage("Takip Listem");
            tpDuyurular = new TabPage("Duyurular");
            tpLinkler = new TabPage("Kullanıcı/Eğitim");
            tpPiyasalarModern = new TabPage("Piyasalar");
            tabs.TabPages.AddRange(new TabPage[] { tpLinkler, tpAnaSayfa, tpPiyasalarModern, tpSuperTarama, tpTakipTablosu, tpDuyurular});

            Controls.Add(tabs);
        }
        /// <summary>
        /// Creates and places the views, creates the portal services, and hooks tab switching. It
        /// must run after InitializeTabs and after _veriServisi is set.
        /// </summary>
        private void AddViews()
        {
            piyasalarControl = new PiyasalarControl(_veriServisi);
            superTaramaControl = new SuperTaramaControl(_veriServisi);
            takipEdilenlerControl = new TakipTablosuControl();
            anaSayfaForm = new AnaSayfaControl(_veriServisi);
            duyuruPanel = new DuyuruPanelControl();

            tpAnaSayfa.Controls.Add(anaSayfaForm);
            tpSuperTarama.Controls.Add(superTaramaControl);
            tpTakipTablosu.Controls.Add(takipEdilenlerControl);
            tpDuyurular.Controls.Add(duyuruPanel);
            duyuruServisi = new DuyuruServisi(Properties.Settings.Default.PortalBaseUrl, 100);
            dashboardLinks = new EgitimlinksPanel(Properties.Settings.Default.PortalBaseUrl);

             dashboardLinks.SetSistem(sistem);
            tpLinkler.Controls.Add(dashboardLinks);
            linkServisi = new LinkDuyuruServisi(Properties.Settings.Default.PortalBaseUrl);
            // Puts the same control on the market tab; no second instance is created.
            piyasalarModernControl = piyasalarControl;
            tpPiyasalarModern.Controls.Add(piyasalarModernControl);

            // Removing the handler before adding it keeps exactly one subscription even if
            // AddViews runs again.
            tabs.SelectedIndexChanged -= Tabs_SelectedIndexChanged;
            tabs.SelectedIndexChanged += Tabs_SelectedIndexChanged;

            // Called by hand once, so the market cycle is paused immediately, because the first
            // selected tab is not the market tab.
            Tabs_SelectedIndexChanged(this, EventArgs.Empty);

            var button = new Button { Text = "Pivot1453 Ayarları Değiştir", Dock = DockStyle.Top, Height = 40 };
            button.Click += (s, e) =>
            {
                using (var form = new ideal.GrafikAyarlar.Pivot1453ParametreForm())
                {
                    form.ShowDialog();
                }
            };
        }
        /// <summary>
        /// Resumes the market control's top cycle only while its tab is selected and pauses it
        /// otherwise; the null checks let this run before the controls exist.
        /// </summary>
        private void Tabs_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (tabs?.SelectedTab == tpPiyasalarModern)
            {
                piyasalarModernControl?.ResumeTopCycle();
            }
            else
            {
                piyasalarModernControl?.PauseTopCycle();
            }


        }
        /// <summary>
        /// Because of ConfigureAwait(false), the code after the await may run off the UI thread, so
        /// the panel is updated through BeginInvoke. When the fetch fails, the panel gets a single
        /// placeholder item with an empty link instead.
        /// </summary>
        private async Task LoadLinklerOnceAsync()
        {
            if (_linkLoaded) return;
            _linkLoaded = true;

            try
            {
                var items = await linkServisi.GetAllAsync().ConfigureAwait(false);
                // BeginInvoke throws when the form has no window handle, so in that case the
                // result is dropped.
                if (!this.IsHandleCreated) return;
                this.BeginInvoke(new Action(() => dashboardLinks.SetItems(items)));
            }
            catch (Exception)
            {
                if (!this.IsHandleCreated) return;
                this.BeginInvoke(new Action(() => dashboardLinks.SetItems(
                    new List<LinkDuyuruItem>{
                    new LinkDuyuruItem { sistem="Genel", konu="Eğitim Linkleri / Bağlantı Kurulamadı", link="" }
                })));
            }
        }
        /// <summary>
        /// Re-reads the settings through cxMessenger.Deserialize on every call. Any exception
        /// yields null, and the name is not trimmed here; callers apply NormalizeUser.
        /// </summary>
        private string GetCurrentUsername()
        {
            try
            {
                cxMessenger.Deserialize();
                return cxMessenger.MySetting?.MyUserName;
            }
            catch { return null; }
        }

        /// <summary>
        /// WELROVIO, a missing expiry, an expiry already before today, or any exception all leave
        /// the demo marked inactive, which turns off the later expiry checks. When the demo is
        /// active, only the date part of the expiry is stored.
        /// </summary>
        private async Task CaptureInitialDemoStateAsync()
        {
            try
            {
                if (sistem?.WELROVIO == true)
                {
                    _demoWasActiveAtStart = false;
                    _demoExpiresAtStart = null;
                    return;
                }

                string username = NormalizeUser(GetCurrentUsername());
                bool online = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();

                (bool IsLicensed, DateTime? DemoExpiresAt, bool, string) lic = await DemoLisans.CheckCachedAsync(username, online);

                // Demo varsa ve bugüne kadar geçerliyse "aktif" say
                if (lic.DemoExpiresAt != null && DateTime.Today <= lic.DemoExpiresAt.Value.Date)
                {
                    _demoWasActiveAtStart = true;
                    _demoExpiresAtStart = lic.DemoExpiresAt.Value.Date;
                }
                else
                {
                    _demoWasActiveAtStart = false;
                    _demoExpiresAtStart = null;
                }
            }
            catch
            {
                _demoWasActiveAtStart = false;
                _demoExpiresAtStart = null;
            }
        }
        /// <summary>
        /// A second call does nothing. A Windows Forms timer raises Tick on the UI thread, so the
        /// handler can use form state directly.
        /// </summary>
        private void StartUserWatchdog()
        {
            if (_userWatchTimer != null) return;

            _userWatchTimer = new System.Windows.Forms.Timer
            {
                Interval = 30000 // 30 saniye
            };
            _userWatchTimer.Tick += UserWatchTimer_Tick;
            _userWatchTimer.Start();
        }

        /// <summary>
        /// The refresh calls are not awaited. Because _licenseCheckRunning is set before the first
        /// await, a call made while another is still pending returns at once. After that comes a
        /// local check against the last known expiry, then a user-change check, which also runs for
        /// WELROVIO systems.
        /// </summary>
        private void UserWatchTimer_Tick(object sender, EventArgs e)
        {
        
            if (_closingBySecurity) return;


            RefreshDemoExpiryAndMaybeCloseAsync();



            // 1) Demo süresi geçti mi?
            if (sistem?.WELROVIO != true)
            {
               
                    RefreshDemoExpiryAndMaybeCloseAsync();



     

                // Uses whatever expiry the latest finished refresh stored there; a null from the
                // cache skips this check until a date comes back.
                if (_demoWasActiveAtStart && _demoExpiresAtStart != null)
                {
                    // Uses a strict comparison, so the expiry day itself still passes and the
                    // close comes on the next day.
                    if (DateTime.Today > _demoExpiresAtStart.Value)
                    {
                        _closingBySecurity = true;
                        SecurityClose($"Demo süresi bitti (Bitiş: {_demoExpiresAtStart.Value:dd.MM.yyyy}).\nUygulama kapatılıyor.");
                        return;
                    }
                }
            }



            // 2) Kullanıcı değişti mi?
            string currentUser = NormalizeUser(GetCurrentUsername());

            // Compares normalized names ordinally and ignoring case, so a change of letter case
            // alone does not close the app. A switch between a name and null (for example,
            // unreadable settings) does close it.
            if (!string.Equals(_initialUsername, currentUser, StringComparison.OrdinalIgnoreCase))
            {
                _closingBySecurity = true;
                SecurityClose("Kullanıcı değişikliği tespit edildi.\nUygulama güvenlik nedeniyle kapatılıyor.");
                return;
            }
        }
        /// <summary>
        /// Returns early when a close is under way, a check is already running, or no demo was
        /// active at start. Otherwise it reloads the expiry from the cached check and closes if
        /// today is after it.
        /// </summary>
        private async Task RefreshDemoExpiryAndMaybeCloseAsync()
        {

            if (_closingBySecurity) return;
            if (_licenseCheckRunning) return;
            if (!_demoWasActiveAtStart) return;


            // Set before the first await, so an overlapping call made from the same tick sees it.
            _licenseCheckRunning = true;
            try
            {
                // This return is inside the try, so the finally block still clears the running
                // flag.
                if (sistem?.WELROVIO == true) return;




                string username = NormalizeUser(GetCurrentUsername());

                // Online yoksa hiçbir şeye dokunma  sadece cache kullanıyoruz zaten
                bool online = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();

                (bool IsLicensed, DateTime? DemoExpiresAt, bool, string) lic = await DemoLisans.CheckCachedAsync(username, online);

                // Demo bitiş tarihi güncel al
                _demoExpiresAtStart = lic.DemoExpiresAt;

                // Eğer bugün bitiş tarihini geçtiyse kapat
                if (lic.DemoExpiresAt != null && DateTime.Today > lic.DemoExpiresAt.Value.Date)
                {
                    _closingBySecurity = true;
                    SecurityClose($"Demo süresi bitti (Bitiş: {lic.DemoExpiresAt.Value:dd.MM.yyyy}).\nUygulama kapatılıyor.");
                }
            }
            catch { }
            finally
            {
                _licenseCheckRunning = false;
            }
        }
        /// <summary>
        /// Runs at most once. It stops the timer, shows a modal warning, tells the views to stop,
        /// then closes the form. If Close throws, the whole application is exited instead.
        /// </summary>
        private void SecurityClose(string reason)
        {
            if (_shutdownStarted) return;
            _shutdownStarted = true;

            // Stopped before the modal message box, because that box runs a message loop in which
            // a running UI timer would keep ticking.
            try { _userWatchTimer?.Stop(); } catch { }

            try
            {
                System.Windows.Forms.MessageBox.Show(
                    reason,
                    "WELROVIO Güvenlik",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
            }
            catch { }

            // Home/grafikleri içten durdur
            try { anaSayfaForm?.NotifyClosing(); } catch { }
            // This is the same object as piyasalarControl, so it covers the market tab.
            try { piyasalarModernControl?.NotifyClosing(); } catch { }

            try
            {
                // Close raises OnFormClosing, which disposes the timer and calls
                // anaSayfaForm.NotifyClosing a second time.
                this.Close();
            }
            catch
            {
                System.Windows.Forms.Application.Exit();
            }
        }
        /// <summary>
        /// Uses the same load-once and BeginInvoke pattern as LoadLinklerOnceAsync. On failure, the
        /// panel shows one "warn" item stamped with the current local time as text.
        /// </summary>
        private async Task LoadDuyurularOnceAsync()
        {
            if (_duyuruLoaded) return;
            _duyuruLoaded = true;

            try
            {
                var items = await duyuruServisi.GetDuyurularAsync().ConfigureAwait(false);

                if (!this.IsHandleCreated) return;
                this.BeginInvoke(new Action(() => duyuruPanel.SetItems(items)));
            }
            catch (Exception)
            {
                if (!this.IsHandleCreated) return;
                this.BeginInvoke(new Action(() =>
                {
                    duyuruPanel.SetItems(new[]
                    {
                    new DuyuruServisi.DuyuruItem
                    {
                        gonderi_zamani = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        mesaj = "Duyurular alınamadı:\r\n",
                        mesaj_tipi = "warn"
                    }
                });
                }));
            }
        }
        /// <summary>
        /// Builds a label that fills its parent, with centred text in an italic version of the
        /// form's font.
        /// </summary>
        private Control MakePlaceholder(string text)
        {
            return new Label
            {
                Dock = DockStyle.Fill,
                Text = text,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new System.Drawing.Font(this.Font, System.Drawing.FontStyle.Italic)
            };
        }
        #region Data Loading
        private async Task LoadInitialAsync()
        {
        }
        #endregion
        /// <summary>
        /// The base call runs first, so FormClosing subscribers are raised before cleanup. Setting
        /// the timer to null means a later StartUserWatchdog would build a new one.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);

            // Formdan bağımsız AnaSayfa timerlarını durdur
            try { anaSayfaForm?.NotifyClosing(); } catch { }

           
            try
            {
                if (_userWatchTimer != null)
                {
                    _userWatchTimer.Stop();
                    _userWatchTimer.Tick -= UserWatchTimer_Tick;
                    _userWatchTimer.Dispose();
                    _userWatchTimer = null;
                }
            }
            catch { }
        }
    }

}
