/*
 * A dark WinForms panel with two areas: a left column of account, version, search and data tools,
 * and a scrolling list of link rows on the right. The host calls SetItems with all items. That
 * call takes the first "Versiyon" row, pushes it into VersiyonBilgisi, refreshes the version
 * labels, removes that row and renders the rest through ApplyFilterAndRender. Search keystrokes
 * (after a 200 ms pause) and radio changes re-run the same filter and sort pass. SetUserStatus
 * sets the license text and which single handler the primary button runs. SetSistem must be called
 * before the period buttons start a background download loop, which reports progress to the UI
 * thread through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using ideal;
using ideal.Services;
using System.Linq;
using ideal.CoachMark;


/// <summary>
/// All child controls are created in the constructor, which is why most of the fields below are
/// readonly.
/// </summary>
public sealed class EgitimlinksPanel : UserControl
{
    private readonly Panel _leftPanel;
    private readonly Label _lblUsername;
    private readonly Label _lblLicense;
    private readonly Button _btnPrimary;
	private readonly Button _btnSupport;

	/// <summary>
	/// First item whose sistem is "Versiyon" from the latest SetItems call, or null if there is
	/// none.
	/// </summary>
	private LinkDuyuruItem _versionItem;
	private string _usedVersion = "0.0.0.0";

	private readonly Label _lblDataTitle;
	private readonly FlowLayoutPanel _pnlDataButtons;
	private readonly Button _btn1;
	private readonly Button _btn5;
	private readonly Button _btn60;
	private readonly Button _btnG;
	private readonly Label _lblDataStatus;
	private readonly Label _lblTodayDuyuru;
	private readonly DuyuruServisi _duyuruServisi;


	/// <summary>
	/// Null until SetSistem is called; while it is null, the period buttons do nothing.
	/// </summary>
	private ideal.cxSistem _sistem;
	/// <summary>
	/// Read on the UI thread, but it can also be cleared on the worker thread in the completion
	/// catch path, so it is volatile.
	/// </summary>
	private volatile bool _dataDownloadRunning;

	private readonly Label _lblUsedVer;
	private readonly Label _lblCurrentVer;
	private readonly Label _lblVerStatus;
	private readonly LinkLabel _lnkVerUpdate;
	private readonly Label _lblVerTitle;

	private readonly FlowLayoutPanel _list;

    private readonly Label _lblSearchTitle;
    private readonly TextBox _txtSearch;
    /// <summary>
    /// Debounce timer that turns a burst of keystrokes into a single render.
    /// </summary>
    private readonly System.Windows.Forms.Timer _searchTimer;

    private readonly RadioButton _rbAll;
    private readonly RadioButton _rbKonu;
    private readonly RadioButton _rbMesaj;

    private readonly Button _btnHelpTour;     
	private readonly Panel _bottomHost;
	private CoachTour _tour;                  

	
	

    /// <summary>
    /// Non-null items from the last SetItems call, minus the version row; every render is built
    /// from this list.
    /// </summary>
    private List<LinkDuyuruItem> _allItems = new List<LinkDuyuruItem>();

    public EgitimlinksPanel(string duyuruBaseUrl)
    {
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(20, 20, 20);

		// Used only by CheckTodayDuyuru, which asks it for announcements once when the control
		// loads.
		_duyuruServisi = new DuyuruServisi(duyuruBaseUrl, 50);


		_leftPanel = new Panel
        {
            Dock = DockStyle.Left,
            Width = 260,
            BackColor = Color.FromArgb(24, 24, 24),
            Padding = new Padding(12)
        };

        _list = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(10),
            BackColor = Color.FromArgb(20, 20, 20)
        };

        // The Fill list is added before the left panel on purpose. A dock pass handles later-added
        // controls first, so the left panel takes its strip and the list fills only what is left.
        Controls.Add(_list);
        Controls.Add(_leftPanel);

		// UserControl boyutu değişince satırları kullanılabilir genişliğe göre güncelle
		_list.SizeChanged += (s, e) => FixRowWidths();

		_lblUsername = new Label
        {
            AutoSize = false,
            Height = 26,
            Dock = DockStyle.Top,
            ForeColor = Color.Gainsboro,
            Font = new Font("Segoe UI", 11, FontStyle.Bold),
            Text = "Kullanıcı adı: -"
        };

        _lblLicense = new Label
        {
            AutoSize = false,
            Height = 50,
            Dock = DockStyle.Top,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 10, FontStyle.Regular),
            Text = "Lisans: -"
        };

        _btnPrimary = new Button
        {
            Dock = DockStyle.Top,
            Height = 38,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = Color.FromArgb(0, 140, 255),
            Font = new Font("Segoe UI", 10),
			Text = "Demo Talep Et",
			Visible = false,
			TabStop = false
        };
        _btnPrimary.FlatAppearance.BorderSize = 0;

        _btnSupport = new Button
		{
			Dock = DockStyle.Top,
			Height = 38,
			FlatStyle = FlatStyle.Flat,
			ForeColor = Color.White,
			BackColor = Color.FromArgb(30, 160, 90),
			Font = new Font("Segoe UI", 10),
			Text = "Destek WhatsApp",
			TabStop = false
		};

		_btnSupport.FlatAppearance.BorderSize = 0;
		// The link goes through OpenUrlSafe, so a failure to start a browser is silently ignored.
		_btnSupport.Click += (_, __) => { OpenUrlSafe("https://wa.me/900000000000"); };

		// Bottom-docked host for the tour button, which fills it. BringToFront below moves it to
		// the front of the left panel's collection.
		_bottomHost = new Panel
		{
			Dock = DockStyle.Bottom,
			Height = 54,
			BackColor = _leftPanel.BackColor,
			Padding = new Padding(0)
		};

		_btnHelpTour = new Button
		{
			Dock = DockStyle.Fill,
			Height = 38,
			FlatStyle = FlatStyle.Flat,
			ForeColor = Color.White,
			BackColor = Color.FromArgb(0, 188, 212),
			Font = new Font("Segoe UI", 10),
			Text = "Kullanım Turu",
			TabStop = false
		};
		_btnHelpTour.FlatAppearance.BorderSize = 0;

		// Each call creates a new button with its own Font. The 6-pixel right margin spaces the
		// buttons inside the left-to-right flow panel.
		Button MakeMini(string t) => new Button
		{
			Text = t,
			Width = 48,
			Height = 28,
			FlatStyle = FlatStyle.Flat,
			ForeColor = Color.White,
			BackColor = Color.FromArgb(60, 60, 60),
			Font = new Font("Segoe UI", 9, FontStyle.Bold),
			TabStop = false,
			Margin = new Padding(0, 0, 6, 0)
		};

			  _lblDataTitle = new Label
			{
				AutoSize = false,
				Height = 22,
				Dock = DockStyle.Top,
				ForeColor = Color.Gainsboro,
				Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
				Text = "Veri Tamamlama"
			};

			_pnlDataButtons = new FlowLayoutPanel
			{
				Dock = DockStyle.Top,
				Height = 32,
				FlowDirection = FlowDirection.LeftToRight,
				WrapContents = false,
				Margin = new Padding(0),
				Padding = new Padding(0)
			};

			// Each button's text is also the period code it passes to StartVeriTamamlama.
			_btn1 = MakeMini("1");
			_btn5 = MakeMini("5");
			_btn60 = MakeMini("60");
			_btnG = MakeMini("G");

			_btn1.FlatAppearance.BorderSize = 0;
			_btn5.FlatAppearance.BorderSize = 0;
			_btn60.FlatAppearance.BorderSize = 0;
			_btnG.FlatAppearance.BorderSize = 0;

			_btn1.Click += (_, __) => StartVeriTamamlama("1");
			_btn5.Click += (_, __) => StartVeriTamamlama("5");
			_btn60.Click += (_, __) => StartVeriTamamlama("60");
			_btnG.Click += (_, __) => StartVeriTamamlama("G");

			_pnlDataButtons.Controls.Add(_btn1);
			_pnlDataButtons.Controls.Add(_btn5);
			_pnlDataButtons.Controls.Add(_btn60);
			_pnlDataButtons.Controls.Add(_btnG);

			// Stays hidden until a download starts; then it shows progress and the final counts.
			_lblDataStatus = new Label
			{
				AutoSize = false,
				Height = 46,
				Dock = DockStyle.Top,
				ForeColor = Color.Gainsboro,
				Font = new Font("Segoe UI", 9, FontStyle.Regular),
				Text = "",
				Visible = false
			};

		  
		    _lblUsedVer = new Label
			{
				AutoSize = false,
                Height = 20,
				Dock = DockStyle.Top,
				ForeColor = Color.Gainsboro,
				Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
				Text = "Kullanılan Versiyon: -"
			};

			_lblCurrentVer = new Label
			{
				AutoSize = false,
                Height = 20,
				Dock = DockStyle.Top,
				ForeColor = Color.Gainsboro,
				Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
				Text = "Güncel Versiyon: -"
			};

			  // AutoSize with a maximum width and zero maximum height lets the status text wrap
			  // onto as many lines as it needs.
			  _lblVerStatus = new Label
				{
					AutoSize = true,
					Dock = DockStyle.Top,
					ForeColor = Color.Gainsboro,
					Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
					Text = ""
				};
			// Width minus 24 matches the left panel's padding of 12 on each side. ApplyLeftWidth
			// recomputes it whenever the panel width changes.
			_lblVerStatus.MaximumSize = new Size(_leftPanel.Width - 24, 0);				

			_lnkVerUpdate = new LinkLabel
			{
				AutoSize = false,
				Height = 18,
				Dock = DockStyle.Top,
				LinkColor = Color.DeepSkyBlue,
				ActiveLinkColor = Color.Cyan,
				VisitedLinkColor = Color.DeepSkyBlue,
				Text = "",
				Visible = false
			};

			// The full URL is read from Tag, because the visible Text may be cut short by
			// ShortLink.
			_lnkVerUpdate.LinkClicked += (_, __) => OpenUrlSafe(_lnkVerUpdate.Tag as string);			


		_lblSearchTitle = new Label
        {
            AutoSize = false,
            Height = 22,
            Dock = DockStyle.Top,
            ForeColor = Color.FromArgb(220, 60, 60),
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            Text = "Arama"
        };

        _txtSearch = new TextBox
        {
            Dock = DockStyle.Top,
            Height = 30,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 10),
            ForeColor = Color.Gainsboro,
            BackColor = Color.FromArgb(18, 18, 18)
        };

        // Each TextChanged restarts this 200 ms timer; the Tick handler stops it and renders once.
        // For example, three letters typed within 200 ms of each other cause one render, not
        // three.
        _searchTimer = new System.Windows.Forms.Timer { Interval = 200 };
        _searchTimer.Tick += (s, e) =>
        {
            _searchTimer.Stop();
            ApplyFilterAndRender();
        };

        _txtSearch.TextChanged += (s, e) =>
        {
            _searchTimer.Stop();
            _searchTimer.Start();
        };

        // "Hepsi" starts checked. All three buttons share the left panel as parent, so only one
        // can be checked at a time.
        _rbAll = new RadioButton { Text = "Hepsi", ForeColor = Color.Gainsboro, Checked = true, Dock = DockStyle.Top };
        _rbKonu = new RadioButton { Text = "Konu", ForeColor = Color.Gainsboro, Dock = DockStyle.Top };
        _rbMesaj = new RadioButton { Text = "Sistem", ForeColor = Color.Gainsboro, Dock = DockStyle.Top };

		// Hidden until CheckTodayDuyuru finds at least one announcement dated today.
		_lblTodayDuyuru = new Label
		{
			AutoSize = false,
			Height = 38,
			Dock = DockStyle.Top,
			TextAlign = ContentAlignment.MiddleLeft,
			BackColor = Color.FromArgb(80, 60, 0),
			ForeColor = Color.Gold,
			Padding = new Padding(10, 0, 10, 0),
			Visible = false
		};
        
		_bottomHost.Controls.Add(_btnHelpTour);
		_leftPanel.Controls.Add(_bottomHost);
		_bottomHost.BringToFront();

		// Top-docked controls added later end up higher on screen. The adds below therefore run
		// bottom-to-top, and the user name (added last) appears first.
		_leftPanel.Controls.Add(_lblDataStatus);
		_leftPanel.Controls.Add(Spacer(10));
		_leftPanel.Controls.Add(_pnlDataButtons);
		_leftPanel.Controls.Add(_lblDataTitle);
		_leftPanel.Controls.Add(Spacer(14));
				
		_leftPanel.Controls.Add(_rbMesaj);
        _leftPanel.Controls.Add(_rbKonu);
        _leftPanel.Controls.Add(_rbAll);
        _leftPanel.Controls.Add(Spacer(6));
        _leftPanel.Controls.Add(_txtSearch);
        _leftPanel.Controls.Add(_lblSearchTitle);
				
		_leftPanel.Controls.Add(_lblTodayDuyuru);
        _leftPanel.Controls.Add(Spacer(12));
				
		_leftPanel.Controls.Add(_lnkVerUpdate);    
		_leftPanel.Controls.Add(_lblVerStatus);    
		_leftPanel.Controls.Add(_lblCurrentVer);   
		_leftPanel.Controls.Add(_lblUsedVer);      
		_leftPanel.Controls.Add(_lblVerTitle);     
				
		_leftPanel.Controls.Add(Spacer(14));			
		_leftPanel.Controls.Add(_btnSupport);
        _leftPanel.Controls.Add(Spacer(8));
        _leftPanel.Controls.Add(_btnPrimary);
        _leftPanel.Controls.Add(Spacer(12));
        _leftPanel.Controls.Add(_lblLicense);
        _leftPanel.Controls.Add(_lblUsername);


        // CheckedChanged fires on both the button being unchecked and the one being checked, so
        // switching modes renders twice.
        _rbAll.CheckedChanged += (_, __) => ApplyFilterAndRender();
        _rbKonu.CheckedChanged += (_, __) => ApplyFilterAndRender();
        _rbMesaj.CheckedChanged += (_, __) => ApplyFilterAndRender();

		_btnHelpTour.Click += (s, e) => StartEgitimLinksTour();

		// Both events recompute the left width, so it is correct when the control first appears
		// and after every resize.
		this.HandleCreated += (s, e) => ApplyLeftWidth();
		this.Resize += (s, e) => ApplyLeftWidth();

		// Runs once on first load; the today-announcement banner is not refreshed afterwards.
		Load += (s, e) => CheckTodayDuyuru();

	}
		/// <summary>
		/// Needs a parent form, because the tour is attached to the form. The tour is built on the
		/// first click and reused on later clicks.
		/// </summary>
		private void StartEgitimLinksTour()
		{
			var form = this.FindForm();
			if (form == null) return;

			if (_tour == null)
			{
				var stepsAll = new List<CoachTourStep>
				{
					new CoachTourStep
					{
						Target = _lblUsername,
						Title = "Kullanıcı Bilgisi",
						Body = "Burada kullanıcı adını ve lisans durumunu görürsün."
					},
					new CoachTourStep
					{
						Target = _btnPrimary,
						Title = "Demo / Satın Al",
						Body = "Lisans durumuna göre demo talep edebilir veya ideal datanın satın alma sayfasına gidebilirsin."
					},
					new CoachTourStep
					{
						Target = _btnSupport,
						Title = "Destek",
						Body = "Welrovio Geliştiricisi , WhatsApp destek hattına hızlıca ulaşabilir, kullanım ile ilgili sorularınızı burdan sorabilirsiniz."
					},
					new CoachTourStep
					{
						Target = _lblUsedVer,
						Title = "Versiyon Bilgisi",
						Body = "Kullandığın versiyon ve güncel versiyon burada görünür. Eski versiyon kullanımında yeni versiyon için güncelleme linki çıkar."
					},
			new CoachTourStep
					{
						Target = _lnkVerUpdate,
						Title = "Güncelleme Linki",
						Body = "Versiyon eskiyse buradan indirip kurabilirsin (ideal kapalıyken)."
					},
					new CoachTourStep
					{
						Target = _txtSearch,
						Title = "Arama",
						Body = "Konu/Sistem/Hepsi seçeneklerine göre listede arama yapar."
					},
					new CoachTourStep
					{
						Target = _rbAll,
						Title = "Arama Modu",
						Body = "Hepsi: sistem+konu(+link). Konu: sadece konu. Sistem: sadece sistem alanında arar."
					},
					new CoachTourStep
					{
						Target = _pnlDataButtons,
						Title = "Veri Tamamlama",
						Body = "1 / 5 / 60 / G periyotlarında eksik verileri indirir ve tamamlar. Dikkat bitti yazısı ile hemen yüklenmez,yükleme arka planda yapılır. "
					},
					new CoachTourStep
					{
						Target = _list,
						Title = "Eğitim & Duyuru Listesi",
						Body = "Buradan eğitim ve diğer  içerikleri görürsün. Linke tıklayıp açabilir, sağdaki sistem etiketiyle konu/ilişki mantığını anlayabilirsin."
					}
				};

				// Keeps only steps that have a target and whose fixed target is visible right now.
				// Because _tour is cached, this check happens only once. A primary button that
				// SetUserStatus shows later is not added to an existing tour.
				var steps = stepsAll
					.Where(x => (x.Target != null || x.DynamicTarget != null) &&
								(x.Target == null || x.Target.Visible))
					.ToList();
				_tour = new CoachTour(form, steps);
			}

			// BeginInvoke delays the start until the current click has finished being handled.
			form.BeginInvoke((Action)(() => _tour.Start()));
		}

		
        /// <summary>
        /// An async void handler, so every exception is caught here. The continuation after await
        /// runs back on the UI thread that raised Load. It counts only items whose GonderiZamani
        /// date equals today's local date.
        /// </summary>
        private async void CheckTodayDuyuru()
		{
			try
			{
				var items = await _duyuruServisi.GetDuyurularAsync(default(CancellationToken));
				int n = items.Count(x => x.GonderiZamani.Date == DateTime.Today);

				if (n > 0)
				{
					_lblTodayDuyuru.Text = $"Bugün {n} duyurunuz var. Duyurular panelini kontrol ediniz.";
					_lblTodayDuyuru.Visible = true;
				}
				else
				{
					_lblTodayDuyuru.Visible = false;
				}
			}
			catch
			{
				// Any failure just hides the banner; no error is shown.
				_lblTodayDuyuru.Visible = false; // sessiz
			}
		}



		/// <summary>
		/// An empty top-docked panel, used only as vertical space between groups.
		/// </summary>
		private static Control Spacer(int h)
    {
        return new Panel { Dock = DockStyle.Top, Height = h };
    }

	public void SetSistem(ideal.cxSistem sistem)
	{
		_sistem = sistem;
	}

	/// <summary>
	/// Returns at once if a download is already running or SetSistem has not been called. The flag
	/// is set on the UI thread before the task starts, so a second click cannot start another run.
	/// </summary>
	private void StartVeriTamamlama(string periyot)
	{
		if (_dataDownloadRunning) return;
		if (_sistem == null) return;

		_dataDownloadRunning = true;

		void SetBtns(bool en)
		{
			_btn1.Enabled = en;
			_btn5.Enabled = en;
			_btn60.Enabled = en;
			_btnG.Enabled = en;
		}

		SetBtns(false);

		_lblDataStatus.Visible = true;
		_lblDataStatus.Text = "Başladı... (Periyot: " + periyot + ")";
		_lblDataStatus.Refresh();

		// The symbol list is fetched on the UI thread before the worker starts; the worker only
		// loops over this array.
		var symbols = GrafikServisi.GetAllHisseSembolleriIMKBH();

		Task.Run(() =>
		{
			int ok = 0, fail = 0;

			var sw = System.Diagnostics.Stopwatch.StartNew();
			long lastUi = 0;

			for (int i = 0; i < symbols.Length; i++)
			{
				var sym = symbols[i];

				// Progress is posted at every 25th symbol, or when more than 150 ms have passed
				// since the last post. For example, with 100 quick symbols, only indexes 0, 25, 50
				// and 75 post updates.
				if (i % 25 == 0 || (sw.ElapsedMilliseconds - lastUi) > 150)
				{
					lastUi = sw.ElapsedMilliseconds;

					try
					{
						// Posts only while the control still has a live window handle; posting
						// exceptions are swallowed so the loop keeps going.
						if (!IsDisposed && IsHandleCreated)
						{
							BeginInvoke(new Action(() =>
							{
								_lblDataStatus.Text = "Yükleniyor: " + sym + " | Periyot: " + periyot + "  (" + (i + 1) + "/" + symbols.Length + ")";
								_lblDataStatus.Refresh();
							}));
						}
					}
					catch { }
				}

				// Each symbol has its own try, so one failed download adds to fail and the loop
				// moves on to the next symbol.
				try { _sistem.GrafikVerisiIndir(sym, periyot); ok++; }
				catch { fail++; }
			}

			try
			{
				if (!IsDisposed && IsHandleCreated)
				{
					// On the UI thread, this shows the totals, re-enables the four buttons and
					// clears the running flag so a new run can start.
					BeginInvoke(new Action(() =>
					{
						_lblDataStatus.Text = "Bitti. Başarılı: " + ok + "  Hata: " + fail + "  |  Periyot: " + periyot;
						_lblDataStatus.Refresh();
						SetBtns(true);
						_dataDownloadRunning = false;
					}));
				}
			}
			catch
			{
				// If posting the completion fails, the flag is still cleared here so that later
				// clicks are not blocked.
				_dataDownloadRunning = false;
			}
		});
	}


    /// <summary>
    /// Sets the left column to 20% of the control width, with a floor of 220. It also leaves at
    /// least 300 for the list, unless that would push the column below 220. Examples: w=1000 gives
    /// 200, raised to 220; w=2000 gives 400; w=480 gives 220, cut to 180, then raised back to 220.
    /// </summary>
    private void ApplyLeftWidth()
    {
        int w = this.ClientSize.Width;
        if (w <= 0) return;

        int target = (int)(w * 0.20);
        if (target < 220) target = 220;

        if (target > (w - 300))
            target = w - 300;

        if (target < 220) target = 220;

        _leftPanel.Width = target;
		_lblVerStatus.MaximumSize = new Size(_leftPanel.Width - 24, 0);
	}



	/// <summary>
	/// Shows the masked user name. It then resets the primary button by hiding it and removing both
	/// handlers, so repeated calls never stack click handlers. The licensed flag is checked first;
	/// after that, the demo expiry date decides the state.
	/// </summary>
	public void SetUserStatus(
    string username,
    bool welrovio,
    bool demoAllowed,
    DateTime? demoExpires
)
{
    username = (username ?? "").Trim();
	_lblUsername.Text = "Kullanıcı adı: " + (string.IsNullOrWhiteSpace(username) ? "-" : MaskUsername(username));		

    _btnPrimary.Visible = false;
    _btnPrimary.Click -= Primary_DemoRequest;
    _btnPrimary.Click -= Primary_Buy;

    if (welrovio)
    {
        _lblLicense.Text = "Lisans: Welrovio Lisanslı";
        return;
    }

    // Only the date part is compared, so the expiry day itself still counts as an active demo. An
    // expired demo shows a buy button; no expiry date at all shows a demo-request button.
    var exp = demoExpires?.Date;

    if (exp.HasValue)
    {
        if (DateTime.Today <= exp.Value)
        {
            _lblLicense.Text =
                $"Lisans: Demo Lisans - Son Tarih {exp.Value:dd.MM.yyyy}";
        }
        else
        {
            _lblLicense.Text =
                $"Lisans: Demo bitti - Son Tarih {exp.Value:dd.MM.yyyy}";

            _btnPrimary.Text = "SATIN AL";
            _btnPrimary.BackColor = Color.FromArgb(255, 150, 0);
            _btnPrimary.Visible = true;
            _btnPrimary.Click += Primary_Buy;
        }
    }
    else
    {
        _lblLicense.Text = "Lisans: Lisansız Kullanıcı";

        _btnPrimary.Text = "7 Gün Demo Talep Et";
        _btnPrimary.BackColor = Color.FromArgb(0, 140, 255);
        _btnPrimary.Visible = true;
        _btnPrimary.Click += Primary_DemoRequest;
    }
}

    /// <summary>
    /// Uses the same fixed WhatsApp link as the support button.
    /// </summary>
    private void Primary_DemoRequest(object sender, EventArgs e)
    {
        OpenUrlSafe("https://wa.me/900000000000");
    }

    private void Primary_Buy(object sender, EventArgs e)
    {
        OpenUrlSafe("https://estore.idealdata.com.tr");
    }

    /// <summary>
    /// A null list becomes empty and null entries are dropped. The first version row, or null, is
    /// handed to VersiyonBilgisi before the used version is read and the version labels are
    /// refreshed.
    /// </summary>
    public void SetItems(List<LinkDuyuruItem> allItems)
    {
        _allItems = (allItems ?? new List<LinkDuyuruItem>()).Where(x => x != null).ToList();

		_versionItem = _allItems.FirstOrDefault(IsVersionItem);

		VersiyonBilgisi.SetGuncel(_versionItem?.konu, _versionItem?.link);

		_usedVersion = GetUsedVersionSafe();
		UpdateVersionUI();

		// Versiyon satırı listede gözükmesin
		_allItems = _allItems.Where(x => !IsVersionItem(x)).ToList();

		ApplyFilterAndRender();
    }

	/// <summary>
	/// Trimmed, case-insensitive match on sistem "Versiyon"; a null item counts as not a version
	/// row.
	/// </summary>
	private static bool IsVersionItem(LinkDuyuruItem it)
	{
		string sis = (it?.sistem ?? "").Trim();
		return sis.Equals("Versiyon", StringComparison.OrdinalIgnoreCase);
	}

	private string GetUsedVersionSafe()
	{
		return VersiyonBilgisi.KullanilanVersiyon;
	}


	/// <summary>
	/// Trims first, so surrounding spaces do not stop a version from parsing; null or blank input
	/// fails without parsing.
	/// </summary>
	private static bool TryParseVersion(string s, out Version v)
	{
		v = null;
		if (string.IsNullOrWhiteSpace(s)) return false;
		s = s.Trim();
		return Version.TryParse(s, out v);
	}

	/// <summary>
	/// When both sides parse, versions are compared numerically: "1.10.0" vs "1.9.0" is positive,
	/// although a plain string compare would call it smaller. Otherwise it falls back to a
	/// case-insensitive ordinal compare, treating null as empty.
	/// </summary>
	private static int CompareVersions(string used, string current)
	{
		if (TryParseVersion(used, out var a) && TryParseVersion(current, out var b))
			return a.CompareTo(b);

		return string.Compare(used ?? "", current ?? "", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Always clears the update link first, then picks one of three states: no current version
	/// known, up to date, or outdated. Only in the outdated state with a non-blank link does the
	/// link appear.
	/// </summary>
	private void UpdateVersionUI()
	{
		string cur = (VersiyonBilgisi.GuncelVersiyon ?? "").Trim();
		string link = (VersiyonBilgisi.GuncellemeLinki ?? "").Trim();

		_lblUsedVer.Text = "Kullanılan Versiyon: " + (_usedVersion ?? "-");
		_lblCurrentVer.Text = "Güncel Versiyon: " + (string.IsNullOrWhiteSpace(cur) ? "-" : cur);

		_lnkVerUpdate.Visible = false;
		_lnkVerUpdate.Text = "";
		_lnkVerUpdate.Tag = null;

		int cmp = CompareVersions(_usedVersion, cur);
		// A used version equal to or newer than the current one counts as up to date.
		bool same = !string.IsNullOrWhiteSpace(cur) && cmp >= 0; 

		if (string.IsNullOrWhiteSpace(cur))
		{
			_lblVerStatus.Text = "Güncel versiyon bilgisi alınamadı.";
			_lblUsedVer.ForeColor = Color.Gainsboro;
			return;
		}

		if (same)
		{
			_lblUsedVer.ForeColor = Color.FromArgb(30, 200, 90); 
			_lblVerStatus.Text = "Versiyonunuz Güncel";
			return;
		}

		_lblUsedVer.ForeColor = Color.FromArgb(220, 60, 60);	
		_lblVerStatus.Text = "Eski versiyon kullanıyorsunuz \nindirmek için aşağıdaki \nlinkten indirip kurun.\nNot: \nideal program kapalı iken kurun.";

		if (!string.IsNullOrWhiteSpace(link))
		{
			_lnkVerUpdate.Visible = true;
			_lnkVerUpdate.Text = ShortLink(link);
			_lnkVerUpdate.Tag = link;
		}
	}


	/// <summary>
	/// Keeps the first two characters and replaces the rest with asterisks, so "abcde" shows as
	/// "ab***". Names of one or two characters are shown unmasked.
	/// </summary>
	private static string MaskUsername(string username)
    {
        username = (username ?? "").Trim();
        if (username.Length == 0) return "-";
        if (username.Length <= 2) return username;
        return username.Substring(0, 2) + new string('*', username.Length - 2);
    }

    /// <summary>
    /// Filters _allItems by the normalized query and the selected mode, sorts the result, and
    /// replaces every row in the list.
    /// </summary>
    private void ApplyFilterAndRender()
    {
        if (_list == null || this.IsDisposed) return;

        string q = NormalizeForSearch(_txtSearch?.Text);

        IEnumerable<LinkDuyuruItem> src = _allItems;

    
        // Version rows are already removed in SetItems; this filter drops any that remain before
        // rendering.
        src = src.Where(x => !IsVersionItem(x));

        
        if (!string.IsNullOrWhiteSpace(q))
        {
            // An empty or blank query skips this filter entirely, so every item is shown.
            src = src.Where(it =>
            {
                string sis = NormalizeForSearch(it?.sistem);
                string konu = NormalizeForSearch(it?.konu);
                string link = NormalizeForSearch(it?.link);

                // The Konu mode searches konu only, and the "Sistem" mode searches sistem only.
                // Hepsi also searches the link.
                if (_rbKonu.Checked) return konu.Contains(q);
                if (_rbMesaj.Checked) return sis.Contains(q);

                return sis.Contains(q) || konu.Contains(q) || link.Contains(q);
            });
        }


        // Sorted by trimmed sistem, then by trimmed konu, both case-insensitive ordinal, so items
        // from the same system stay together.
        var filtered = src
            .Where(x => x != null)
            .OrderBy(x => (x.sistem ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => (x.konu ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Layout is suspended while rows are swapped. Old rows are removed from the list before
        // they and their fonts are disposed.
        _list.SuspendLayout();
        try
        {
            var oldRows = _list.Controls.Cast<Control>().ToList();
            _list.Controls.Clear();
            foreach (var oldRow in oldRows)
                DisposeRow(oldRow);

            foreach (var it in filtered)
                _list.Controls.Add(CreateRow(it));

            // her satırın genişliğini "görünür alana" göre sabitle
            FixRowWidths();
        }
        finally
        {
            _list.ResumeLayout();
        }
    }

    /// <summary>
    /// Looks up a public instance property by name through reflection. It returns the value only
    /// when it is a string, and null on any failure.
    /// </summary>
    private static string TryGetStringProp(object obj, string propName)
    {
        if (obj == null || string.IsNullOrWhiteSpace(propName)) return null;
        try
        {
            var p = obj.GetType().GetProperty(propName);
            if (p == null) return null;
            return p.GetValue(obj) as string;
        }
        catch { return null; }
    }

    /// <summary>
    /// Lower-cases the text, then folds Turkish letters to plain ASCII; the query and the fields
    /// both pass through here. Example: "Şirket Çıkışı" becomes "sirket cikisi", so typing "cikis"
    /// matches it.
    /// </summary>
    private static string NormalizeForSearch(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        s = s.Trim().ToLowerInvariant();

        
        s = s.Replace('ı', 'i').Replace('İ', 'i')
             .Replace('ş', 's').Replace('ğ', 'g')
             .Replace('ü', 'u').Replace('ö', 'o')
             .Replace('ç', 'c');

        return s;
    }

    /// <summary>
    /// Builds a 56-pixel row: konu at the top left, the shortened link under it, and a colored
    /// sistem button on the right. Its width comes from GetRowWidth.
    /// </summary>
    private Control CreateRow(LinkDuyuruItem it)
    {
        var row = new Panel
        {
            Height = 56,
            BackColor = Color.FromArgb(28, 28, 28),
            Margin = new Padding(0, 0, 0, 10),
            Width = GetRowWidth()
        };

        // SOL: konu
        var lblKonu = new Label
        {
            AutoSize = false,
            Left = 14,
            Top = 10,
            Height = 20,
            ForeColor = Color.Gainsboro,
            Font = new Font("Segoe UI", 10.5f, FontStyle.Regular),
            Text = it?.konu ?? ""
        };

        // SOL ALT: link (tıklanır ama konu/sistem tesiri yok)
        var lnk = new LinkLabel
        {
            AutoSize = false,
            Left = 14,
            Top = 30,
            Height = 18,
            LinkColor = Color.DeepSkyBlue,
            ActiveLinkColor = Color.Cyan,
            VisitedLinkColor = Color.DeepSkyBlue,
            Text = ShortLink(it?.link),
            Tag = it?.link ?? ""
        };
        // The full URL is kept in Tag, because the shown Text may be shortened.
        lnk.LinkClicked += (_, __) => OpenUrlSafe(lnk.Tag as string);

        // SAĞ: sistem
        var sis = (it?.sistem ?? "").Trim();
        var btn = new Button
        {
            Width = 150,
            Height = 34,
            Top = 11,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9.5f),
            Text = string.IsNullOrWhiteSpace(sis) ? "GENEL" : sis,
            BackColor = GetSystemColor(sis),
            Enabled = true,
			TabStop = false
		};
        btn.FlatAppearance.BorderSize = 0;
      

		row.Controls.Add(lblKonu);
        row.Controls.Add(lnk);
        row.Controls.Add(btn);

		// Pins the button to the right edge and gives the label and link the width that remains,
		// never less than 120. Example: a 500-wide row puts the button at x=336, so the text width
		// is 336-14-14 = 308.
		Action layout = () =>
		{
			int pad = 14;

			btn.Left = row.Width - btn.Width - pad;

			int leftWidth = btn.Left - pad - lblKonu.Left;
			if (leftWidth < 120) leftWidth = 120;

			lblKonu.Width = leftWidth;
			lnk.Width = leftWidth;
		};

		// Runs on handle creation and on every size change, so FixRowWidths changing a row's width
		// moves its contents too.
		row.HandleCreated += (s, e) => layout();
		row.SizeChanged += (s, e) => layout();


		return row;
    }

	/// <summary>
	/// The fonts are collected before the row is disposed, then disposed after it.
	/// </summary>
	private static void DisposeRow(Control row)
	{
		// Only the label and button own a font of their own; the link label inherits its font.
		var fonts = row.Controls.Cast<Control>()
			.Where(x => !(x is LinkLabel))
			.Select(x => x.Font)
			.ToList();
		row.Dispose();
		foreach (var f in fonts)
			f.Dispose();
	}

	/// <summary>
	/// Example: a list 800 wide gives rows 775 wide; anything below 300 is raised to 300.
	/// </summary>
	private int GetRowWidth()
	{
		// FlowLayoutPanel'in görünür client alanı + küçük pay
		int w = _list.ClientSize.Width - 25;
		if (w < 300) w = 300;
		return w;
	}

	/// <summary>
	/// Called when the list resizes and after each render. Each width change fires that row's
	/// SizeChanged, which re-runs its layout.
	/// </summary>
	private void FixRowWidths()
	{
		int w = GetRowWidth();
		foreach (Control c in _list.Controls)
			c.Width = w;
	}


	/// <summary>
	/// URLs longer than 40 characters become their first 37 characters plus "...", so the result is
	/// never longer than 40.
	/// </summary>
	private static string ShortLink(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return "";
        url = url.Trim();
        if (url.Length <= 40) return url;
        return url.Substring(0, 37) + "...";
    }

    private static void OpenUrlSafe(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;

        url = url.Trim();
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            url = "https://" + url;
        }

        try
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>
    /// Trimmed, case-insensitive name matching; most systems accept both a spaced and an unspaced
    /// spelling. Empty or unknown names fall through to the default gray.
    /// </summary>
    private static Color GetSystemColor(string sistem)
{
    sistem = (sistem ?? "").Trim();

    if (sistem.Equals("Ftrend", StringComparison.OrdinalIgnoreCase))
        return Color.FromArgb(30, 160, 90);

    if (sistem.Equals("1453Pivot", StringComparison.OrdinalIgnoreCase) ||
        sistem.Equals("1453 Pivot", StringComparison.OrdinalIgnoreCase))
        return Color.FromArgb(255, 150, 0);

    if (sistem.Equals("TrendYon", StringComparison.OrdinalIgnoreCase) ||
        sistem.Equals("Trend Yön", StringComparison.OrdinalIgnoreCase))
        return Color.FromArgb(160, 90, 255);

    if (sistem.Equals("FormasyonVeTrend", StringComparison.OrdinalIgnoreCase) ||
        sistem.Equals("Formasyon ve Trend", StringComparison.OrdinalIgnoreCase))
        return Color.FromArgb(0, 200, 180);

    if (sistem.Equals("Detay Grafik", StringComparison.OrdinalIgnoreCase) ||
        sistem.Equals("DetayGrafik", StringComparison.OrdinalIgnoreCase))
        return Color.FromArgb(255, 210, 60);
	
	if (sistem.Equals("Ana Menu", StringComparison.OrdinalIgnoreCase) ||
		sistem.Equals("AnaMenu", StringComparison.OrdinalIgnoreCase))
		return Color.FromArgb(100, 180, 255);

	if (sistem.Equals("Grafik Menu", StringComparison.OrdinalIgnoreCase) ||
		sistem.Equals("GrafikMenu", StringComparison.OrdinalIgnoreCase))
		return Color.FromArgb(255, 100, 40);	

    if (sistem.Equals("Genel", StringComparison.OrdinalIgnoreCase))
        return Color.FromArgb(120, 120, 120);

	if (sistem.Equals("Tarama", StringComparison.OrdinalIgnoreCase))
		return Color.FromArgb(0, 170, 170);
	
	if (sistem.Equals("Robot", StringComparison.OrdinalIgnoreCase))
		return Color.FromArgb(20, 120, 255);

	if (sistem.Equals("Strateji", StringComparison.OrdinalIgnoreCase))
		return Color.FromArgb(255, 70, 120);

		
	// Default for any name not matched above, including an empty one.
	return Color.FromArgb(90, 90, 90);
}
}
