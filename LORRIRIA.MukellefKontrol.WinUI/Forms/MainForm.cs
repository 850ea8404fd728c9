/*
 * Main settings window: a left sidebar switches which of eight docked settings pages is shown in a
 * filling content panel, a bottom bar saves every page in one pass, and a tray icon starts or
 * stops the Windows service named by AppConstants.ServiceName. Seven pages are injected; the
 * connection page is built here from the connection store, migrator, card repository and sync
 * service. The form subscribes to AppTheme.ThemeChanged when constructed and unsubscribes when
 * closing. Minimizing hides the window to the tray only while the tray icon is visible, and the
 * license is read from cache for the sidebar label but validated again before a tray start.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using LORRIRIA.MukellefKontrol.Infrastructure.Migration;
using LORRIRIA.MukellefKontrol.Infrastructure.Security;
using LORRIRIA.MukellefKontrol.WinUI.Controls;
using LORRIRIA.MukellefKontrol.WinUI.Themes;
using LORRIRIA.MukellefKontrol.Core.Constants;
using LORRIRIA.MukellefKontrol.Core.Interfaces;
using LORRIRIA.MukellefKontrol.Core.DTOs;
using System.Threading.Tasks;



namespace LORRIRIA.MukellefKontrol.WinUI.Forms
{
    public class MainForm : Form
    {
        #region UI Controls
        private Panel _sidebarPanel;
        private Panel _contentPanel;
        private Panel _saveBarPanel;
        private Panel _logoPanel;
        private Panel _sep1;
        private Label _lblVersion;
        private Label _lblSaveStatus;
        private ModernButton _btnGlobalSave;

        private SidebarNavItem _navOperations;
        private SidebarNavItem _navConnection;
        private SidebarNavItem _navExclusion;
        private SidebarNavItem _navService;
        private SidebarNavItem _navDesign;
        private SidebarNavItem _navUpdate;
        private SidebarNavItem _navParameters;
        private SidebarNavItem _navMailSettings;

        private ConnectionTabPage _connectionControl;
        private OperationsTabPage _operationsControl;
        private ExclusionTabPage _exclusionControl;
        private DesignTabPage _designControl;
        private ServiceTabPage _serviceControl;
        private UpdateTabPage _updateControl;
        private ParametersTabPage _parametersControl;
        private MailSettingsTabPage _mailSettingsControl;

        private NotifyIcon _notifyIcon;
        private ContextMenuStrip _trayMenu;
        private ToolStripMenuItem _trayStatusItem;
        private ToolStripMenuItem _trayStartItem;
        private ToolStripMenuItem _trayStopItem;
        #endregion



        /// <summary>
        /// Every ServiceController in the tray handlers is opened with this name.
        /// </summary>
        private const string ServiceName = AppConstants.ServiceName;
        private readonly DpapiConnectionStore _connectionStore;
        private readonly DatabaseMigrator _migrator;
        private readonly IClCardRepository _clCardRepo;
        private readonly IMukellefSyncService _syncService;
        private readonly ILicenseService _licenseService;
        /// <summary>
        /// Kept in a field so that OnFormClosing can remove this same delegate instance from the
        /// static event; a new lambda there would not match, and the form would stay subscribed.
        /// </summary>
        private readonly Action _themeHandler;
        private Label _lblLicense;

        public MainForm(
            DpapiConnectionStore connectionStore,
            DatabaseMigrator migrator,
            IClCardRepository clCardRepo,
            IMukellefSyncService syncService,
            ILicenseService licenseService,
            OperationsTabPage operationsTab,
            ExclusionTabPage exclusionTab,
            DesignTabPage designTab,
            ServiceTabPage serviceTab,
            UpdateTabPage updateTab,
            ParametersTabPage parametersTab,
            MailSettingsTabPage mailSettingsTab)
        {
            _connectionStore = connectionStore;
            _migrator = migrator;
            _clCardRepo = clCardRepo;
            _syncService = syncService;
            _licenseService = licenseService;
            _operationsControl = operationsTab;
            _exclusionControl = exclusionTab;
            _designControl = designTab;
            _serviceControl = serviceTab;
            _updateControl = updateTab;
            _parametersControl = parametersTab;
            _mailSettingsControl = mailSettingsTab;
            // Must run after the page fields are assigned, because InitializeComponent reads
            // _serviceControl.ShowInTray and docks the injected pages.
            InitializeComponent();
            _themeHandler = () => ApplyThemeColors();
            AppTheme.ThemeChanged += _themeHandler;
        }

        /// <summary>
        /// Docking is resolved from the last-added control backwards, so the sidebar, added last,
        /// takes the full-height left edge, the save bar takes the bottom of the remaining width,
        /// and the content panel fills the rest. The nav items are added in reverse for the same
        /// reason, which leaves the logo on top, then the separator, then Operations through Design
        /// downwards. LayoutSaveBar runs once after ResumeLayout so the button is placed before the
        /// first Resize.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();

            var appIcon = AppTheme.CreateAppIcon(64);

            Text = "E-Devlet Kontrol";
            Size = new Size(970, 640);
            MinimumSize = new Size(930, 600);
            StartPosition = FormStartPosition.CenterScreen;
            Font = AppTheme.BodyRegular;
            BackColor = AppTheme.ContentBackground;
            FormBorderStyle = FormBorderStyle.Sizable;
            Icon = appIcon;
            DoubleBuffered = true;

            #region Tray & Notification
            BuildTrayMenu();

            _notifyIcon = new NotifyIcon
            {
                Icon = appIcon,
                Text = "E-Devlet Kontrol",
                ContextMenuStrip = _trayMenu,
                Visible = _serviceControl.ShowInTray,
            };
            _notifyIcon.DoubleClick += (_, _) => RestoreFromTray();

            _serviceControl.TraySettingsChanged += (showTray, _) =>
            {
                _notifyIcon.Visible = showTray;
            };
            #endregion

            _sidebarPanel = new Panel
            {
                Dock = DockStyle.Left,
                Width = 220,
                BackColor = AppTheme.SidebarBackground,
            };

            _logoPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 80,
                BackColor = Color.Transparent,
            };
            _logoPanel.Paint += LogoPanel_Paint;

            _sep1 = new Panel
            {
                Dock = DockStyle.Top,
                Height = 1,
                BackColor = AppTheme.SidebarHover,
            };

            _navOperations = new SidebarNavItem { Text = "İşlemler", Icon = "■", Dock = DockStyle.Top, IsActive = true };
            _navOperations.Click += (_, _) => NavigateTo("operations");

            _navConnection = new SidebarNavItem { Text = "Bağlantı", Icon = "≡", Dock = DockStyle.Top };
            _navConnection.Click += (_, _) => NavigateTo("connection");

            _navExclusion = new SidebarNavItem { Text = "Hariç Listesi", Icon = "⊖", Dock = DockStyle.Top };
            _navExclusion.Click += (_, _) => NavigateTo("exclusion");

            _navService = new SidebarNavItem { Text = "Servis", Icon = "◎", Dock = DockStyle.Top };
            _navService.Click += (_, _) => NavigateTo("service");

            _navUpdate = new SidebarNavItem { Text = "Güncelleme", Icon = "↓", Dock = DockStyle.Top };
            _navUpdate.Click += (_, _) => NavigateTo("update");

            _navParameters = new SidebarNavItem { Text = "Parametreler", Icon = "▤", Dock = DockStyle.Top };
            _navParameters.Click += (_, _) => NavigateTo("parameters");

            _navMailSettings = new SidebarNavItem { Text = "Mail Ayarları", Icon = "✉", Dock = DockStyle.Top };
            _navMailSettings.Click += (_, _) => NavigateTo("mailsettings");

            _navDesign = new SidebarNavItem { Text = "Tasarım", Icon = "◑", Dock = DockStyle.Top };
            _navDesign.Click += (_, _) => NavigateTo("design");

            _sidebarPanel.Controls.Add(_navDesign);
            _sidebarPanel.Controls.Add(_navMailSettings);
            _sidebarPanel.Controls.Add(_navParameters);
            _sidebarPanel.Controls.Add(_navUpdate);
            _sidebarPanel.Controls.Add(_navService);
            _sidebarPanel.Controls.Add(_navExclusion);
            _sidebarPanel.Controls.Add(_navConnection);
            _sidebarPanel.Controls.Add(_navOperations);
            _sidebarPanel.Controls.Add(_sep1);
            _sidebarPanel.Controls.Add(_logoPanel);

            _lblVersion = new Label
            {
                Text = $"v{ReadVersionText()}",
                Font = AppTheme.BodySmall,
                ForeColor = AppTheme.TextOnDarkMuted,
                Dock = DockStyle.Bottom,
                Height = 20,
                TextAlign = ContentAlignment.MiddleCenter,
            };
            _sidebarPanel.Controls.Add(_lblVersion);

            _lblLicense = new Label
            {
                Font = AppTheme.BodySmall,
                Dock = DockStyle.Bottom,
                Height = 20,
                TextAlign = ContentAlignment.MiddleCenter,
            };
            UpdateLicenseLabel();
            _sidebarPanel.Controls.Add(_lblLicense);

            _saveBarPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 56,
                BackColor = AppTheme.CardBackground,
                Padding = new Padding(24, 8, 24, 8),
            };
            _saveBarPanel.Paint += SaveBar_Paint;

            _btnGlobalSave = new ModernButton
            {
                Text = "Ayarları Kaydet",
                Variant = ButtonVariant.Primary,
                Size = new Size(160, 38),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
            };
            _btnGlobalSave.Click += BtnGlobalSave_Click;
            _saveBarPanel.Controls.Add(_btnGlobalSave);

            _lblSaveStatus = new Label
            {
                Font = AppTheme.BodyRegular,
                ForeColor = AppTheme.Success,
                AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
            };
            _saveBarPanel.Controls.Add(_lblSaveStatus);

            _saveBarPanel.Resize += (_, _) => LayoutSaveBar();

            _contentPanel = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.ContentBackground, Padding = new Padding(24) };

            _connectionControl = new ConnectionTabPage(_connectionStore, _migrator, _clCardRepo, _syncService);
            _connectionControl.Dock = DockStyle.Fill;
            _connectionControl.Visible = false;

            _operationsControl.Dock = DockStyle.Fill;
            _operationsControl.Visible = true;

            _exclusionControl.Dock = DockStyle.Fill;
            _exclusionControl.Visible = false;

            _designControl.Dock = DockStyle.Fill;
            _designControl.Visible = false;

            _serviceControl.Dock = DockStyle.Fill;
            _serviceControl.Visible = false;

            _updateControl.Dock = DockStyle.Fill;
            _updateControl.Visible = false;

            _parametersControl.Dock = DockStyle.Fill;
            _parametersControl.Visible = false;

            _mailSettingsControl.Dock = DockStyle.Fill;
            _mailSettingsControl.Visible = false;

            _contentPanel.Controls.Add(_operationsControl);
            _contentPanel.Controls.Add(_connectionControl);
            _contentPanel.Controls.Add(_exclusionControl);
            _contentPanel.Controls.Add(_designControl);
            _contentPanel.Controls.Add(_serviceControl);
            _contentPanel.Controls.Add(_updateControl);
            _contentPanel.Controls.Add(_parametersControl);
            _contentPanel.Controls.Add(_mailSettingsControl);

            Controls.Add(_contentPanel);
            Controls.Add(_saveBarPanel);
            Controls.Add(_sidebarPanel);

            ResumeLayout(false);
            LayoutSaveBar();
        }

        /// <summary>
        /// Right-aligns the button inside the right padding and centres it vertically, then puts
        /// the label 12 px to its left. Example: client width 746, padding 24 and button width 160
        /// give x = 562, and height 56 with a button height of 38 gives y = 9. The label is
        /// AutoSize, so its width follows its text, which is why callers run this again after
        /// changing the text. It returns early if the controls are not created yet.
        /// </summary>
        private void LayoutSaveBar()
        {
            if (_btnGlobalSave == null || _saveBarPanel == null) return;
            _btnGlobalSave.Location = new Point(
                _saveBarPanel.ClientSize.Width - _saveBarPanel.Padding.Right - _btnGlobalSave.Width,
                (_saveBarPanel.Height - _btnGlobalSave.Height) / 2);

            _lblSaveStatus.Location = new Point(
                _btnGlobalSave.Left - _lblSaveStatus.Width - 12,
                (_saveBarPanel.Height - _lblSaveStatus.Height) / 2);
        }



        /// <summary>
        /// Draws a one-pixel top border across the bar in the card border colour.
        /// </summary>
        private void SaveBar_Paint(object sender, PaintEventArgs e)
        {
            using var pen = new Pen(AppTheme.CardBorder);
            e.Graphics.DrawLine(pen, 0, 0, _saveBarPanel.Width, 0);
        }

        /// <summary>
        /// Pages are saved one after another, and only the connection and service saves are
        /// awaited. If any save throws, the pages after it are not saved, the pages before it stay
        /// saved, and the message is shown in the danger colour.
        /// </summary>
        private async void BtnGlobalSave_Click(object sender, EventArgs e)
        {
            try
            {
                await _connectionControl.SaveSettings();
                _updateControl.SaveSettings();
                _operationsControl.SaveSettings();
                await _serviceControl.SaveSettings();
                _designControl.SaveSettings();
                _exclusionControl.SaveSettings();
                _parametersControl.SaveSettings();
                _mailSettingsControl.SaveSettings();
                _lblSaveStatus.ForeColor = AppTheme.Success;
                _lblSaveStatus.Text = "Kaydedildi!";

                LayoutSaveBar();

                // A WinForms Timer raises Tick on the UI thread; it disposes itself on the first
                // tick, so the success text is cleared once, about 3 seconds later.
                var timer = new Timer { Interval = 3000 };
                timer.Tick += (_, _) => { _lblSaveStatus.Text = ""; timer.Dispose(); };
                timer.Start();
            }
            catch (Exception ex)
            {
                _lblSaveStatus.ForeColor = AppTheme.Danger;
                _lblSaveStatus.Text = $"Hata: {ex.Message}";
                LayoutSaveBar();
            }
        }

        #region Tray Menu

        /// <summary>
        /// The status item is disabled so it only shows text. Exit hides the icon before calling
        /// Application.Exit so the icon does not stay behind in the notification area.
        /// </summary>
        private void BuildTrayMenu()
        {
            _trayMenu = new ContextMenuStrip();
            _trayMenu.Opening += TrayMenu_Opening;

            _trayStatusItem = new ToolStripMenuItem("Servis Durumu: Kontrol ediliyor...") { Enabled = false };
            _trayMenu.Items.Add(_trayStatusItem);
            _trayMenu.Items.Add(new ToolStripSeparator());

            _trayStartItem = new ToolStripMenuItem("Servis Başlat", null, TrayStart_Click);
            _trayMenu.Items.Add(_trayStartItem);

            _trayStopItem = new ToolStripMenuItem("Servis Durdur", null, TrayStop_Click);
            _trayMenu.Items.Add(_trayStopItem);

            _trayMenu.Items.Add(new ToolStripSeparator());
            _trayMenu.Items.Add("Göster", null, (_, _) => RestoreFromTray());
            _trayMenu.Items.Add("Ayarlar", null, (_, _) => { RestoreFromTray(); NavigateTo("connection"); });
            _trayMenu.Items.Add(new ToolStripSeparator());
            _trayMenu.Items.Add("Çıkış", null, (_, _) =>
            {
                _notifyIcon.Visible = false;
                System.Windows.Forms.Application.Exit();
            });
        }

        /// <summary>
        /// Recomputed every time the menu opens. The status text comes from the service page. If
        /// the service cannot be queried, for example because it is not installed, reading Status
        /// throws, the empty catch leaves both flags false, and both Start and Stop are disabled.
        /// </summary>
        private void TrayMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            string status = _serviceControl.GetServiceStatusText();
            _trayStatusItem.Text = $"Servis Durumu: {status}";

            bool isRunning = false;
            bool serviceExists = false;
            try
            {
                using var sc = new System.ServiceProcess.ServiceController(ServiceName);
                isRunning = sc.Status == System.ServiceProcess.ServiceControllerStatus.Running;
                serviceExists = true;
            }
            catch { }

            _trayStartItem.Enabled = serviceExists && !isRunning;
            _trayStopItem.Enabled = serviceExists && isRunning;
        }

        /// <summary>
        /// When a license service is present, a fresh validation must pass before the start. A
        /// failed check shows its message in a balloon and stops there.
        /// </summary>
        private async void TrayStart_Click(object sender, EventArgs e)
        {
            try
            {
                if (_licenseService != null)
                {
                    var license = await _licenseService.ValidateAsync();
                    if (!license.IsLicensed)
                    {
                        _notifyIcon.ShowBalloonTip(3000, "E-Devlet Kontrol", $"Lisans geçersiz: {license.Message}", ToolTipIcon.Error);
                        return;
                    }
                }
                // Run off the UI thread so that waiting up to 30 seconds for Running does not
                // freeze the window. If the wait times out, it throws, and the catch below reports
                // this in a balloon.
                await Task.Run(() =>
                {
                    using var sc = new System.ServiceProcess.ServiceController(ServiceName);
                    sc.Start();
                    sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                });
                // The service page status is refreshed only after the await returns, so this runs
                // back on the UI thread.
                _serviceControl.RefreshServiceStatus();
            }
            catch (Exception ex)
            {
                _notifyIcon.ShowBalloonTip(3000, "E-Devlet Kontrol", $"Servis başlatılamadı: {ex.Message}", ToolTipIcon.Error);
            }
        }

        /// <summary>
        /// Follows the same pattern as TrayStart_Click: stop and wait up to 30 seconds on a worker
        /// thread, then refresh, with failures shown as a balloon. It does not check the license.
        /// </summary>
        private async void TrayStop_Click(object sender, EventArgs e)
        {
            try
            {
                await Task.Run(() =>
                {
                    using var sc = new System.ServiceProcess.ServiceController(ServiceName);
                    sc.Stop();
                    sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                });
                _serviceControl.RefreshServiceStatus();
            }
            catch (Exception ex)
            {
                _notifyIcon.ShowBalloonTip(3000, "E-Devlet Kontrol", $"Servis durdurulamadı: {ex.Message}", ToolTipIcon.Error);
            }
        }

        #endregion

        /// <summary>
        /// Draws a 42 px app icon at (20, 18) with the title and subtitle to its right at x = 70.
        /// The icon, bitmap and title font are created and disposed on every paint.
        /// </summary>
        private void LogoPanel_Paint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var iconRect = new Rectangle(20, 18, 42, 42);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            using (var appIcon = AppTheme.CreateAppIcon(42))
            using (var bmp = appIcon.ToBitmap())
                g.DrawImage(bmp, iconRect);

            using (var titleFont = new Font("Segoe UI", 14f, FontStyle.Bold))
                TextRenderer.DrawText(g, "E-Devlet", titleFont, new Rectangle(70, 18, 140, 24), AppTheme.TextOnDark, TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, "Kontrol", AppTheme.BodySmall, new Rectangle(70, 42, 140, 18), AppTheme.TextOnDarkMuted, TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Each nav item and page is matched against the same key, so exactly one pair is active
        /// for a known key. An unknown key deactivates every item and hides every page. The
        /// exclusion page reloads its data each time it is shown, and the service page re-reads the
        /// service status.
        /// </summary>
        private void NavigateTo(string page)
        {
            _navOperations.IsActive = page == "operations";
            _navConnection.IsActive = page == "connection";
            _navExclusion.IsActive = page == "exclusion";
            _navService.IsActive = page == "service";
            _navUpdate.IsActive = page == "update";
            _navParameters.IsActive = page == "parameters";
            _navMailSettings.IsActive = page == "mailsettings";
            _navDesign.IsActive = page == "design";

            _operationsControl.Visible = page == "operations";
            _connectionControl.Visible = page == "connection";
            _exclusionControl.Visible = page == "exclusion";
            _serviceControl.Visible = page == "service";
            _updateControl.Visible = page == "update";
            _parametersControl.Visible = page == "parameters";
            _mailSettingsControl.Visible = page == "mailsettings";
            _designControl.Visible = page == "design";

            if (page == "exclusion") _exclusionControl.LoadData();
            if (page == "service") _serviceControl.RefreshServiceStatus();
        }

        public void ShowConnectionTab() => NavigateTo("connection");
        /// <summary>
        /// Reads the start-minimized setting from the service page, for use by the code that shows
        /// this form.
        /// </summary>
        public bool ShouldStartMinimized => _serviceControl.StartMinimized;

        /// <summary>
        /// Only re-colours the form's own panels, separator and version label. The license and
        /// save-status labels keep their colours. The two painted panels are invalidated so their
        /// Paint handlers redraw with the new theme colours.
        /// </summary>
        private void ApplyThemeColors()
        {
            BackColor = AppTheme.ContentBackground;
            _sidebarPanel.BackColor = AppTheme.SidebarBackground;
            _contentPanel.BackColor = AppTheme.ContentBackground;
            _saveBarPanel.BackColor = AppTheme.CardBackground;
            _sep1.BackColor = AppTheme.SidebarHover;
            _lblVersion.ForeColor = AppTheme.TextOnDarkMuted;
            _saveBarPanel.Invalidate();
            _logoPanel.Invalidate();
        }

        /// <summary>
        /// Uses the cached state only; no validation runs here, and it is called once while the UI
        /// is built. Offline grace is checked before the expiry window. RemainingDays of 30 or
        /// less, such as 12, gives the warning colour and text like "Lisans: 12 gün" followed by
        /// the date in dd.MM.yyyy when ExpiresAt is set. Without a license service, the label stays
        /// empty.
        /// </summary>
        private void UpdateLicenseLabel()
        {
            if (_licenseService == null) return;
            var state = _licenseService.GetCachedState();
            if (state.IsLicensed)
            {
                if (state.IsOfflineGrace)
                {
                    _lblLicense.ForeColor = AppTheme.Warning;
                    _lblLicense.Text = $"Çevrimdışı: {state.GraceRemainingDays} gün";
                }
                else if (state.RemainingDays <= 30)
                {
                    _lblLicense.ForeColor = AppTheme.Warning;
                    _lblLicense.Text = state.ExpiresAt.HasValue
                        ? $"Lisans: {state.RemainingDays} gün ({state.ExpiresAt.Value:dd.MM.yyyy})"
                        : $"Lisans: {state.RemainingDays} gün kaldı";
                }
                else
                {
                    _lblLicense.ForeColor = AppTheme.TextOnDarkMuted;
                    _lblLicense.Text = state.ExpiresAt.HasValue
                        ? $"Lisans: {state.RemainingDays} gün ({state.ExpiresAt.Value:dd.MM.yyyy})"
                        : $"Lisans: {state.RemainingDays} gün";
                }
            }
            else
            {
                _lblLicense.ForeColor = AppTheme.Danger;
                _lblLicense.Text = "Lisans geçersiz";
            }
        }

        /// <summary>
        /// Checks the base directory first, then the paths four and five levels above it. The first
        /// file whose trimmed text is not empty is used, so a blank file is skipped. If none is
        /// found, it falls back to "1.0.0".
        /// </summary>
        private static string ReadVersionText()
        {
            string[] candidates =
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.txt"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "version.txt"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "version.txt"),
            };
            foreach (var path in candidates)
            {
                if (File.Exists(path))
                {
                    var text = File.ReadAllText(path).Trim();
                    if (!string.IsNullOrEmpty(text)) return text;
                }
            }
            return "1.0.0";
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // With the tray icon hidden, minimizing leaves a normal minimized taskbar window; only
            // a visible icon causes the hide and the balloon.
            if (WindowState == FormWindowState.Minimized)
            {
                if (_notifyIcon.Visible)
                {
                    Hide();
                    _notifyIcon.ShowBalloonTip(1500, "E-Devlet Kontrol", "Uygulama arka planda çalışmaya devam ediyor.", ToolTipIcon.Info);
                }
            }
        }

        /// <summary>
        /// Show comes first because OnResize hid the form; setting WindowState to Normal then
        /// un-minimizes it, and Activate brings it to the front.
        /// </summary>
        private void RestoreFromTray()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }
        /// <summary>
        /// The close is never cancelled, so closing the window ends it rather than sending it to
        /// the tray. Disposing the icon removes it from the notification area, and unsubscribing
        /// stops the static event from reaching this closed form.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            AppTheme.ThemeChanged -= _themeHandler;
            base.OnFormClosing(e);
        }
    }
}
