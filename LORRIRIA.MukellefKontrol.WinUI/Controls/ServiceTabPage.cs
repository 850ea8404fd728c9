/*
 * A Windows Forms panel for one Windows service: it shows the service's state, installs or removes
 * it through installutil, starts and stops it, and keeps two tray preferences in the settings
 * repository. The constructor builds the controls, loads the tray values, reads the status once,
 * subscribes to theme changes and starts a five-second polling timer. RefreshServiceStatus turns
 * the ServiceController state into a label and a set of enabled buttons. The click handlers run
 * the blocking service work on the thread pool and then refresh. Dispose stops the timer and
 * removes the theme subscription.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;
using LORRIRIA.MukellefKontrol.Core.Constants;
using LORRIRIA.MukellefKontrol.Core.Interfaces;
using LORRIRIA.MukellefKontrol.WinUI.Themes;
using NLog;

namespace LORRIRIA.MukellefKontrol.WinUI.Controls
{
    public class ServiceTabPage : UserControl
    {
        /// <summary>
        /// Every ServiceController in this class looks up this name, while install and uninstall
        /// instead work on the exe path that FindServiceExe finds.
        /// </summary>
        private const string ServiceName = AppConstants.ServiceName;
        private readonly ISettingsRepository _settingsRepo;
        /// <summary>
        /// May be null because the constructor parameter is optional; BtnStart_Click checks for
        /// null and skips the license check when it is absent.
        /// </summary>
        private readonly Core.Interfaces.ILicenseService _licenseService;
        /// <summary>
        /// Kept as a field so Dispose can remove the same delegate instance; a new lambda there
        /// would not match and would not unsubscribe.
        /// </summary>
        private readonly Action _themeHandler;

        private Label _lblTitle = null!;
        private Label _lblSubtitle = null!;
        private RoundedPanel _statusCard = null!;
        private Label _lblStatusTitle = null!;
        private Label _lblStatusValue = null!;
        private StatusBadge _badgeStatus = null!;
        private ModernButton _btnRefresh = null!;
        private RoundedPanel _controlCard = null!;
        private Label _lblControlTitle = null!;
        private ModernButton _btnInstall = null!;
        private ModernButton _btnUninstall = null!;
        private ModernButton _btnStart = null!;
        private ModernButton _btnStop = null!;
        private Label _lblControlStatus = null!;
        private RoundedPanel _trayCard = null!;
        private Label _lblTrayTitle = null!;
        private CheckBox _chkShowInTray = null!;
        private CheckBox _chkStartMinimized = null!;
        private Timer _refreshTimer = null!;

        /// <summary>
        /// Passes (showInTray, startMinimized) after every checkbox change, including changes made
        /// when LoadTraySettings writes the stored values into the boxes.
        /// </summary>
        public event Action<bool, bool>? TraySettingsChanged;

        public ServiceTabPage(ISettingsRepository settingsRepo, Core.Interfaces.ILicenseService? licenseService = null)
        {
            _settingsRepo = settingsRepo;
            _licenseService = licenseService!;
            // The controls must exist before the next two calls, because both of them write to
            // those controls.
            InitializeComponent();
            // This is async void, so it returns at its first await and the stored values may reach
            // the checkboxes after the constructor has finished.
            LoadTraySettings();
            RefreshServiceStatus();

            _themeHandler = () => ApplyThemeColors();
            AppTheme.ThemeChanged += _themeHandler;

            // This is the Windows Forms timer, so Tick runs on the UI thread and
            // RefreshServiceStatus needs no marshalling when the timer calls it.
            _refreshTimer = new Timer { Interval = 5000 };
            _refreshTimer.Tick += (s, e) => RefreshServiceStatus();
            _refreshTimer.Start();
        }

        /// <summary>
        /// Places the controls at absolute positions using a running y offset: y starts at 8, the
        /// status card goes at 72 (height 100), the control card at 184 (height 160) and the tray
        /// card at 356. This leaves a 12-pixel gap between cards.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            BackColor = AppTheme.ContentBackground;
            AutoScroll = true;
            Dock = DockStyle.Fill;

            int y = 8;

            // Title
            _lblTitle = new Label
            {
                Text = "Servis Yönetimi",
                Font = AppTheme.HeadingLarge,
                ForeColor = AppTheme.TextPrimary,
                Location = new Point(0, y),
                AutoSize = true
            };
            Controls.Add(_lblTitle);

            _lblSubtitle = new Label
            {
                Text = "Windows servis kurulumu, kontrolü ve sistem tepsisi ayarları",
                Font = AppTheme.BodyRegular,
                ForeColor = AppTheme.TextSecondary,
                Location = new Point(2, y + 32),
                AutoSize = true
            };
            Controls.Add(_lblSubtitle);

            y += 64;

            _statusCard = new RoundedPanel
            {
                Location = new Point(0, y),
                Size = new Size(640, 100),
                ShowShadow = true
            };
            Controls.Add(_statusCard);

            _lblStatusTitle = new Label
            {
                Text = "Servis Durumu",
                Font = AppTheme.HeadingSmall,
                ForeColor = AppTheme.TextPrimary,
                Location = new Point(20, 16),
                AutoSize = true
            };
            _statusCard.Controls.Add(_lblStatusTitle);

            var lblStatus = new Label
            {
                Text = "Durum:",
                Font = AppTheme.BodyRegular,
                ForeColor = AppTheme.TextSecondary,
                Location = new Point(20, 52),
                AutoSize = true,
                Tag = "themeLabel"
            };
            _statusCard.Controls.Add(lblStatus);

            _lblStatusValue = new Label
            {
                Text = "Kontrol ediliyor...",
                Font = new Font("Segoe UI Semibold", 10f),
                ForeColor = AppTheme.Warning,
                Location = new Point(80, 50),
                AutoSize = true
            };
            _statusCard.Controls.Add(_lblStatusValue);

            _badgeStatus = new StatusBadge
            {
                Location = new Point(20, 76),
                Visible = false
            };
            _statusCard.Controls.Add(_badgeStatus);

            _btnRefresh = new ModernButton
            {
                Text = "Yenile",
                Variant = ButtonVariant.Secondary,
                Size = new Size(100, 34),
                Location = new Point(520, 48)
            };
            _btnRefresh.Click += (s, e) => RefreshServiceStatus();
            _statusCard.Controls.Add(_btnRefresh);

            y += 112;

            _controlCard = new RoundedPanel
            {
                Location = new Point(0, y),
                Size = new Size(640, 160),
                ShowShadow = true
            };
            Controls.Add(_controlCard);

            _lblControlTitle = new Label
            {
                Text = "Servis Kontrolü",
                Font = AppTheme.HeadingSmall,
                ForeColor = AppTheme.TextPrimary,
                Location = new Point(20, 16),
                AutoSize = true
            };
            _controlCard.Controls.Add(_lblControlTitle);

            _btnInstall = new ModernButton
            {
                Text = "Servisi Kur",
                Variant = ButtonVariant.Primary,
                Size = new Size(140, 38),
                Location = new Point(20, 52)
            };
            _btnInstall.Click += BtnInstall_Click;
            _controlCard.Controls.Add(_btnInstall);

            _btnUninstall = new ModernButton
            {
                Text = "Servisi Kaldır",
                Variant = ButtonVariant.Danger,
                Size = new Size(140, 38),
                Location = new Point(172, 52)
            };
            _btnUninstall.Click += BtnUninstall_Click;
            _controlCard.Controls.Add(_btnUninstall);

            _btnStart = new ModernButton
            {
                Text = "Başlat",
                Variant = ButtonVariant.Primary,
                Size = new Size(140, 38),
                Location = new Point(20, 102)
            };
            _btnStart.Click += BtnStart_Click;
            _controlCard.Controls.Add(_btnStart);

            _btnStop = new ModernButton
            {
                Text = "Durdur",
                Variant = ButtonVariant.Danger,
                Size = new Size(140, 38),
                Location = new Point(172, 102)
            };
            _btnStop.Click += BtnStop_Click;
            _controlCard.Controls.Add(_btnStop);

            _lblControlStatus = new Label
            {
                Font = AppTheme.BodySmall,
                ForeColor = AppTheme.TextSecondary,
                Location = new Point(330, 60),
                Size = new Size(290, 80),
                Tag = "themeLabel"
            };
            _controlCard.Controls.Add(_lblControlStatus);

            y += 172;

            _trayCard = new RoundedPanel
            {
                Location = new Point(0, y),
                Size = new Size(640, 120),
                ShowShadow = true
            };
            Controls.Add(_trayCard);

            _lblTrayTitle = new Label
            {
                Text = "Sistem Tepsisi Ayarları",
                Font = AppTheme.HeadingSmall,
                ForeColor = AppTheme.TextPrimary,
                Location = new Point(20, 16),
                AutoSize = true
            };
            _trayCard.Controls.Add(_lblTrayTitle);

            _chkShowInTray = new CheckBox
            {
                Text = "Sistem tepsisinde göster",
                Font = AppTheme.BodyRegular,
                ForeColor = AppTheme.TextPrimary,
                Location = new Point(20, 50),
                AutoSize = true,
                Checked = true
            };
            _chkShowInTray.CheckedChanged += TrayCheckChanged;
            _trayCard.Controls.Add(_chkShowInTray);

            _chkStartMinimized = new CheckBox
            {
                Text = "Küçültülmüş olarak başlat",
                Font = AppTheme.BodyRegular,
                ForeColor = AppTheme.TextPrimary,
                Location = new Point(20, 78),
                AutoSize = true,
                Checked = false
            };
            _chkStartMinimized.CheckedChanged += TrayCheckChanged;
            _trayCard.Controls.Add(_chkStartMinimized);

            ResumeLayout(false);
        }

        #region Service Status

        public void RefreshServiceStatus()
        {
            // Calls from a worker thread are re-run synchronously on the UI thread, because the
            // code below writes to controls.
            if (InvokeRequired)
            {
                Invoke(new Action(RefreshServiceStatus));
                return;
            }

            bool installed = false;
            ServiceControllerStatus status = ServiceControllerStatus.Stopped;

            // Creating the ServiceController does not check that the service exists, but reading
            // Status does and throws if it is missing. Any exception here, not only a missing
            // service, shows the service as not installed.
            try
            {
                using var sc = new ServiceController(ServiceName);
                status = sc.Status;
                installed = true;
            }
            catch
            {
                installed = false;
            }

            // When the service is not installed, only Install is enabled. When it is Running, only
            // Stop is enabled, so it cannot be uninstalled while it runs. When Stopped, Start and
            // Uninstall are enabled. Both pending states disable every button.
            if (!installed)
            {
                _lblStatusValue.Text = "Yüklü Değil";
                _lblStatusValue.ForeColor = AppTheme.Danger;
                _btnInstall.Enabled = true;
                _btnUninstall.Enabled = false;
                _btnStart.Enabled = false;
                _btnStop.Enabled = false;
            }
            else
            {
                switch (status)
                {
                    case ServiceControllerStatus.Running:
                        _lblStatusValue.Text = "Çalışıyor";
                        _lblStatusValue.ForeColor = AppTheme.Success;
                        _btnInstall.Enabled = false;
                        _btnUninstall.Enabled = false;
                        _btnStart.Enabled = false;
                        _btnStop.Enabled = true;
                        break;
                    case ServiceControllerStatus.Stopped:
                        _lblStatusValue.Text = "Durduruldu";
                        _lblStatusValue.ForeColor = AppTheme.Warning;
                        _btnInstall.Enabled = false;
                        _btnUninstall.Enabled = true;
                        _btnStart.Enabled = true;
                        _btnStop.Enabled = false;
                        break;
                    case ServiceControllerStatus.StartPending:
                        _lblStatusValue.Text = "Başlatılıyor...";
                        _lblStatusValue.ForeColor = AppTheme.Warning;
                        _btnInstall.Enabled = false;
                        _btnUninstall.Enabled = false;
                        _btnStart.Enabled = false;
                        _btnStop.Enabled = false;
                        break;
                    case ServiceControllerStatus.StopPending:
                        _lblStatusValue.Text = "Durduruluyor...";
                        _lblStatusValue.ForeColor = AppTheme.Warning;
                        _btnInstall.Enabled = false;
                        _btnUninstall.Enabled = false;
                        _btnStart.Enabled = false;
                        _btnStop.Enabled = false;
                        break;
                    // Catches the remaining states, such as Paused and the pause or continue
                    // pending states. It shows the enum name and enables only Uninstall.
                    default:
                        _lblStatusValue.Text = status.ToString();
                        _lblStatusValue.ForeColor = AppTheme.TextSecondary;
                        _btnInstall.Enabled = false;
                        _btnUninstall.Enabled = true;
                        _btnStart.Enabled = false;
                        _btnStop.Enabled = false;
                        break;
                }
            }
        }

        /// <summary>
        /// Uses the same text mapping as RefreshServiceStatus but touches no control, so a caller
        /// on any thread can use it to read the status without changing the UI.
        /// </summary>
        public string GetServiceStatusText()
        {
            try
            {
                using var sc = new ServiceController(ServiceName);
                return sc.Status switch
                {
                    ServiceControllerStatus.Running => "Çalışıyor",
                    ServiceControllerStatus.Stopped => "Durduruldu",
                    ServiceControllerStatus.StartPending => "Başlatılıyor...",
                    ServiceControllerStatus.StopPending => "Durduruluyor...",
                    _ => sc.Status.ToString()
                };
            }
            catch
            {
                return "Yüklü Değil";
            }
        }

        #endregion

        #region Service Control

        /// <summary>
        /// An async void handler must catch its own exceptions. The await returns to the UI thread,
        /// so the refresh and message boxes that follow run there while installutil waits on the
        /// pool.
        /// </summary>
        private async void BtnInstall_Click(object? sender, EventArgs e)
        {
            try
            {
                SetControlStatus("Kuruluyor...");
                await Task.Run(() => RunInstallUtil(false));
                RefreshServiceStatus();
                SetControlStatus("Kuruldu.");
                AppMessageBox.ShowSuccess("Servis", "Servis başarıyla kuruldu!");
            }
            catch (Exception ex)
            {
                SetControlStatus("Hata.", true);
                AppMessageBox.ShowError("Servis Hatası", ex.Message);
                Logger.Error(ex, "Service install failed");
            }
        }

        private async void BtnUninstall_Click(object? sender, EventArgs e)
        {
            // If the user cancels the confirmation, the handler returns before any status text or
            // service change.
            if (!AppMessageBox.Confirm("Servis Kaldır", "Servis kaldırılacak. Emin misiniz?"))
                return;

            try
            {
                SetControlStatus("Kaldırılıyor...");
                await Task.Run(() => RunInstallUtil(true));
                RefreshServiceStatus();
                SetControlStatus("Kaldırıldı.");
                AppMessageBox.ShowSuccess("Servis", "Servis kaldırıldı.");
            }
            catch (Exception ex)
            {
                SetControlStatus("Hata.", true);
                AppMessageBox.ShowError("Servis Hatası", ex.Message);
                Logger.Error(ex, "Service uninstall failed");
            }
        }

        private async void BtnStart_Click(object? sender, EventArgs e)
        {
            try
            {
                // The license is checked only when a license service was passed in. On failure the
                // returned message is shown and the service is not touched.
                if (_licenseService != null)
                {
                    SetControlStatus("Lisans kontrol ediliyor...");
                    var licenseResult = await _licenseService.ValidateAsync();
                    if (!licenseResult.IsLicensed)
                    {
                        SetControlStatus("Lisans geçersiz.", true);
                        AppMessageBox.ShowError("Lisans Hatası", $"Servis başlatılamaz: {licenseResult.Message}");
                        return;
                    }
                }

                SetControlStatus("Başlatılıyor...");
                await Task.Run(() =>
                {
                    using var sc = new ServiceController(ServiceName);
                    sc.Start();
                    // Throws a timeout exception if the service is not Running within 30 seconds;
                    // the catch below reports it, and the timer shows the later state.
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                });
                RefreshServiceStatus();
                SetControlStatus("Çalışıyor.");
                AppMessageBox.ShowSuccess("Servis", "Servis başlatıldı!");
            }
            catch (Exception ex)
            {
                SetControlStatus("Hata.", true);
                AppMessageBox.ShowError("Servis Hatası", ex.Message);
                Logger.Error(ex, "Service start failed");
            }
        }

        private async void BtnStop_Click(object? sender, EventArgs e)
        {
            try
            {
                SetControlStatus("Durduruluyor...");
                await Task.Run(() =>
                {
                    using var sc = new ServiceController(ServiceName);
                    sc.Stop();
                    // Waits up to 30 seconds for Stopped, and a timeout is reported as an error in
                    // the same way as in start.
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                });
                RefreshServiceStatus();
                SetControlStatus("Durduruldu.");
                AppMessageBox.ShowSuccess("Servis", "Servis durduruldu.");
            }
            catch (Exception ex)
            {
                SetControlStatus("Hata.", true);
                AppMessageBox.ShowError("Servis Hatası", ex.Message);
                Logger.Error(ex, "Service stop failed");
            }
        }

        /// <summary>
        /// Any message without isError is shown in the success colour, including in-progress
        /// messages such as "Kuruluyor...".
        /// </summary>
        private void SetControlStatus(string msg, bool isError = false)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => SetControlStatus(msg, isError)));
                return;
            }
            _lblControlStatus.Text = msg;
            _lblControlStatus.ForeColor = isError ? AppTheme.Danger : AppTheme.Success;
        }

        /// <summary>
        /// Runs on a pool thread and reports every failure by throwing: exe not found, installutil
        /// missing, process not started, timeout or nonzero exit code. The click handlers turn each
        /// of these into an error dialog.
        /// </summary>
        private void RunInstallUtil(bool uninstall)
        {
            var serviceExe = FindServiceExe();
            if (string.IsNullOrEmpty(serviceExe))
                throw new FileNotFoundException(
                    $"Servis exe dosyası bulunamadı. Lütfen projeyi build edin.\nAranan dizin: {AppDomain.CurrentDomain.BaseDirectory}");

            // installutil is looked for in the directory of the runtime the process is running on,
            // not next to the application.
            var installUtilPath = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "installutil.exe");
            if (!File.Exists(installUtilPath))
                throw new FileNotFoundException($"installutil.exe bulunamadı: {installUtilPath}");

            // "/u" switches installutil to uninstall mode, and the exe path is quoted so that
            // spaces in it do not split the argument.
            var args = uninstall ? $"/u \"{serviceExe}\"" : $"\"{serviceExe}\"";

            // The "runas" verb only takes effect with UseShellExecute set to true and asks for
            // elevation. If the user declines, Process.Start throws, and the caller's catch
            // handles it.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = installUtilPath,
                Arguments = args,
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });

            // With shell execute, Process.Start can return null instead of a Process, so that case
            // is turned into an exception.
            if (process == null)
                throw new InvalidOperationException("installutil.exe başlatılamadı.");

            // Waits 30000 ms (30 seconds); on timeout the process is left running and only an
            // exception is raised.
            if (!process.WaitForExit(30000))
                throw new System.TimeoutException("installutil.exe 30 saniyede tamamlanmadı.");
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"installutil başarısız oldu (kod: {process.ExitCode}). Yönetici olarak çalıştırdığınızdan emin olun.");
        }

        /// <summary>
        /// Looks first in the application folder, then checks two relative layouts for Release and
        /// then for Debug, and returns null if none exists. For example, from a base directory of
        /// &lt;root&gt;\WinUI\bin\Release\net48\, four ".." steps reach &lt;root&gt;. GetFullPath
        /// resolves those segments in the returned path.
        /// </summary>
        private static string? FindServiceExe()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;

            // 1. Yan dizinde ara
            var sameDir = Path.Combine(baseDir, "LORRIRIA.MukellefKontrol.WindowsService.exe");
            if (File.Exists(sameDir)) return Path.GetFullPath(sameDir);

            // 2. Repo kök dizininden bin/Release veya bin/Debug altında ara
            string[] configs = { "Release", "Debug" };

            foreach (var config in configs)
            {
                // WinUI\bin\<config>\net48 -> repo kök -> WindowsService\bin\<config>\net48
                var projPath = Path.Combine(baseDir, "..", "..", "..", "..",
                    "LORRIRIA.MukellefKontrol.WindowsService", "bin", config, "net48", "LORRIRIA.MukellefKontrol.WindowsService.exe");
                if (File.Exists(projPath)) return Path.GetFullPath(projPath);

                // WinUI\bin\<config> -> repo kök -> WindowsService\bin\<config>\net48
                var projPath2 = Path.Combine(baseDir, "..", "..", "..",
                    "LORRIRIA.MukellefKontrol.WindowsService", "bin", config, "net48", "LORRIRIA.MukellefKontrol.WindowsService.exe");
                if (File.Exists(projPath2)) return Path.GetFullPath(projPath2);
            }

            return null;
        }

        #endregion

        #region Tray Settings

        /// <summary>
        /// A stored value counts as checked only if it equals "True" exactly, which is what
        /// bool.ToString writes. A missing key keeps the default state. Any error is swallowed,
        /// leaving the defaults (shown in tray, not minimized).
        /// </summary>
        private async void LoadTraySettings()
        {
            try
            {
                var showTray = await _settingsRepo.GetValueAsync("Tray.ShowInTray");
                var minimized = await _settingsRepo.GetValueAsync("Tray.StartMinimized");

                if (showTray != null)
                    _chkShowInTray.Checked = showTray == "True";
                if (minimized != null)
                    _chkStartMinimized.Checked = minimized == "True";
            }
            catch { }
        }

        /// <summary>
        /// The event is raised before saving, so listeners react even if the save fails. Both keys
        /// are written on every change of either box.
        /// </summary>
        private async void TrayCheckChanged(object? sender, EventArgs e)
        {
            TraySettingsChanged?.Invoke(_chkShowInTray.Checked, _chkStartMinimized.Checked);

            try
            {
                await _settingsRepo.SetValueAsync("Tray.ShowInTray", _chkShowInTray.Checked.ToString());
                await _settingsRepo.SetValueAsync("Tray.StartMinimized", _chkStartMinimized.Checked.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Unlike the checkbox handler, this logs and rethrows, so the caller sees a failed save.
        /// </summary>
        public async Task SaveSettings()
        {
            try
            {
                await _settingsRepo.SetValueAsync("Tray.ShowInTray", _chkShowInTray.Checked.ToString());
                await _settingsRepo.SetValueAsync("Tray.StartMinimized", _chkStartMinimized.Checked.ToString());
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Tray settings save failed");
                throw;
            }
        }

        /// <summary>
        /// Falls back to the same defaults the checkboxes start with if a checkbox has not been
        /// created.
        /// </summary>
        public bool ShowInTray => _chkShowInTray?.Checked ?? true;
        public bool StartMinimized => _chkStartMinimized?.Checked ?? false;

        #endregion

        #region Helpers

        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Resets the fixed colours and recolours the labels tagged "themeLabel" in the status and
        /// control cards. _lblStatusValue has no tag and keeps its state colour.
        /// </summary>
        private void ApplyThemeColors()
        {
            BackColor = AppTheme.ContentBackground;
            _lblTitle.ForeColor = AppTheme.TextPrimary;
            _lblSubtitle.ForeColor = AppTheme.TextSecondary;
            _lblStatusTitle.ForeColor = AppTheme.TextPrimary;
            _lblControlTitle.ForeColor = AppTheme.TextPrimary;
            _lblTrayTitle.ForeColor = AppTheme.TextPrimary;
            _chkShowInTray.ForeColor = AppTheme.TextPrimary;
            _chkStartMinimized.ForeColor = AppTheme.TextPrimary;

            // Tagged secondary labels
            foreach (Control c in _statusCard.Controls)
                if (c is Label l && l.Tag as string == "themeLabel") l.ForeColor = AppTheme.TextSecondary;
            foreach (Control c in _controlCard.Controls)
                if (c is Label l && l.Tag as string == "themeLabel") l.ForeColor = AppTheme.TextSecondary;
        }

        /// <summary>
        /// AppTheme.ThemeChanged is referenced through the type name. Unsubscribing stops it from
        /// keeping this control alive, and stopping the timer prevents ticks on disposed controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _refreshTimer?.Stop();
                _refreshTimer?.Dispose();
                AppTheme.ThemeChanged -= _themeHandler;
            }
            base.Dispose(disposing);
        }

        #endregion
    }
}
