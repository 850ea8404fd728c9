using System;
using System.Drawing;
using System.Windows.Forms;
using LORRIRIA.MukellefKontrol.Core.DTOs;
using LORRIRIA.MukellefKontrol.Core.Interfaces;
using LORRIRIA.MukellefKontrol.Infrastructure.Update;
using LORRIRIA.MukellefKontrol.WinUI.Themes;
using NLog;

namespace LORRIRIA.MukellefKontrol.WinUI.Controls
{
    /// <summary>
    /// "Güncelleme" tab page — FTP güncelleme sunucusu ayarları, bağlantı testi, sürüm kontrolü
    /// ve güncellemenin indirilip uygulanması.
    /// </summary>
    public class UpdateTabPage : UserControl
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        private readonly IConnectionManager _connectionManager;
        private readonly FtpUpdateService _updateService;
        private readonly Action _themeHandler;
        private UpdateInfo _updateInfo;

        private Label _lblTitle;
        private Label _lblSubtitle;

        private RoundedPanel _ftpCard;
        private Label _lblFtpTitle;
        private ModernTextBox _txtFtpServer;
        private ModernTextBox _txtFtpUsername;
        private ModernTextBox _txtFtpPassword;
        private ModernTextBox _txtFtpPath;
        private CheckBox _chkAutoUpdate;
        private ModernButton _btnTest;

        private RoundedPanel _versionCard;
        private Label _lblVersionTitle;
        private Label _lblVersions;
        private Label _lblNotes;
        private ModernButton _btnCheck;
        private ModernButton _btnApply;
        private Label _lblStatus;

        /// <summary>
        /// ProgressChanged is subscribed before the optional check so the check's messages reach
        /// the status label.
        /// </summary>
        public UpdateTabPage(IConnectionManager connectionManager, FtpUpdateService updateService)
        {
            _connectionManager = connectionManager;
            _updateService = updateService;
            InitializeComponent();
            LoadSettings();
            _updateService.ProgressChanged += (s, message) => SetStatus(message);
            _themeHandler = () => ApplyThemeColors();
            AppTheme.ThemeChanged += _themeHandler;
            // With AutoUpdateCheck on, the check runs once, as the program starts and builds this page.
            if (_chkAutoUpdate.Checked) CheckForUpdate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                AppTheme.ThemeChanged -= _themeHandler;
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            BackColor = AppTheme.ContentBackground;
            AutoScroll = true;
            Dock = DockStyle.Fill;

            int y = 8;
            _lblTitle = new Label { Text = "Güncelleme", Font = AppTheme.HeadingLarge, ForeColor = AppTheme.TextPrimary, Location = new Point(0, y), AutoSize = true };
            Controls.Add(_lblTitle);
            _lblSubtitle = new Label { Text = "FTP güncelleme sunucusu ve sürüm kontrolü", Font = AppTheme.BodyRegular, ForeColor = AppTheme.TextSecondary, Location = new Point(2, y + 32), AutoSize = true };
            Controls.Add(_lblSubtitle);
            y += 64;

            // ── FTP Card ──
            _ftpCard = new RoundedPanel { Location = new Point(0, y), Size = new Size(640, 260), ShowShadow = true };
            Controls.Add(_ftpCard);
            _lblFtpTitle = new Label { Text = "FTP Sunucusu", Font = AppTheme.HeadingSmall, ForeColor = AppTheme.TextPrimary, Location = new Point(20, 16), AutoSize = true };
            _ftpCard.Controls.Add(_lblFtpTitle);

            _txtFtpServer = AddField("Sunucu:", 48, false);
            _txtFtpServer.PlaceholderText = "Örn: ftp.sirketiniz.com.tr";
            _txtFtpUsername = AddField("Kullanıcı:", 90, false);
            _txtFtpPassword = AddField("Şifre:", 132, true);
            _txtFtpPath = AddField("Klasör:", 174, false);
            _txtFtpPath.PlaceholderText = "/EDevletKontrol/";

            _chkAutoUpdate = new CheckBox { Text = "Program açılışında güncellemeleri kontrol et", Font = AppTheme.BodyRegular, ForeColor = AppTheme.TextPrimary, Location = new Point(20, 222), AutoSize = true };
            _ftpCard.Controls.Add(_chkAutoUpdate);

            _btnTest = new ModernButton { Text = "Bağlantı Testi", Variant = ButtonVariant.Secondary, Location = new Point(440, 48), Size = new Size(140, 34) };
            _btnTest.Click += BtnTest_Click;
            _ftpCard.Controls.Add(_btnTest);
            y += 260 + 12;

            // ── Version Card ──
            _versionCard = new RoundedPanel { Location = new Point(0, y), Size = new Size(640, 170), ShowShadow = true };
            Controls.Add(_versionCard);
            _lblVersionTitle = new Label { Text = "Sürüm", Font = AppTheme.HeadingSmall, ForeColor = AppTheme.TextPrimary, Location = new Point(20, 16), AutoSize = true };
            _versionCard.Controls.Add(_lblVersionTitle);

            _lblVersions = new Label { Text = $"Mevcut sürüm: {_updateService.GetCurrentVersion()}", Font = AppTheme.BodyRegular, ForeColor = AppTheme.TextPrimary, Location = new Point(20, 46), AutoSize = true };
            _versionCard.Controls.Add(_lblVersions);
            _lblNotes = new Label { Font = AppTheme.BodySmall, ForeColor = AppTheme.TextSecondary, Location = new Point(20, 72), Size = new Size(400, 50) };
            _versionCard.Controls.Add(_lblNotes);

            _btnCheck = new ModernButton { Text = "Güncelleme Kontrol", Variant = ButtonVariant.Secondary, Location = new Point(440, 42), Size = new Size(170, 34) };
            _btnCheck.Click += (s, e) => CheckForUpdate();
            _versionCard.Controls.Add(_btnCheck);

            _btnApply = new ModernButton { Text = "İndir ve Kur", Variant = ButtonVariant.Primary, Location = new Point(440, 86), Size = new Size(170, 34), Enabled = false };
            _btnApply.Click += BtnApply_Click;
            _versionCard.Controls.Add(_btnApply);

            _lblStatus = new Label { Font = AppTheme.BodySmall, ForeColor = AppTheme.TextSecondary, Location = new Point(20, 128), Size = new Size(600, 22) };
            _versionCard.Controls.Add(_lblStatus);

            ResumeLayout(false);
        }

        /// <summary>
        /// The label has no field of its own. The "themeLabel" tag is how ApplyThemeColors finds it
        /// again.
        /// </summary>
        private ModernTextBox AddField(string label, int y, bool isPassword)
        {
            _ftpCard.Controls.Add(new Label { Text = label, Font = AppTheme.BodyRegular, ForeColor = AppTheme.TextSecondary, Location = new Point(20, y + 8), AutoSize = true, Tag = "themeLabel" });
            var txt = new ModernTextBox { Location = new Point(120, y), Size = new Size(300, 36), IsPassword = isPassword };
            _ftpCard.Controls.Add(txt);
            return txt;
        }

        /// <summary>
        /// If loading fails, the fields stay empty and AutoUpdate stays unchecked, so no check runs
        /// at startup.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                var s = _connectionManager.Load() ?? new ConnectionSettings();
                _txtFtpServer.Text = s.FtpServer;
                _txtFtpUsername.Text = s.FtpUsername;
                _txtFtpPassword.Text = s.FtpPassword;
                _txtFtpPath.Text = s.FtpUpdatePath;
                _chkAutoUpdate.Checked = s.AutoUpdateCheck;
            }
            catch { /* best-effort */ }
        }

        /// <summary>Persists the FTP fields, which no other page edits.</summary>
        public void SaveSettings()
        {
            try
            {
                // Load, change, then save keeps settings owned by other pages. The password is not
                // trimmed because its spaces may be significant.
                var s = _connectionManager.Load() ?? new ConnectionSettings();
                s.FtpServer = _txtFtpServer.Text.Trim();
                s.FtpUsername = _txtFtpUsername.Text.Trim();
                s.FtpPassword = _txtFtpPassword.Text;
                s.FtpUpdatePath = _txtFtpPath.Text.Trim();
                s.AutoUpdateCheck = _chkAutoUpdate.Checked;
                _connectionManager.Save(s);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Could not save update settings");
            }
        }

        /// <summary>Tests the typed values without saving them.</summary>
        private async void BtnTest_Click(object sender, EventArgs e)
        {
            // TestConnectionAsync returns false instead of throwing, so the button always ends
            // enabled.
            _btnTest.Enabled = false;
            try
            {
                bool ok = await _updateService.TestConnectionAsync(_txtFtpServer.Text.Trim(), _txtFtpUsername.Text.Trim(),
                    _txtFtpPassword.Text, _txtFtpPath.Text.Trim());
                SetStatus(ok ? "FTP bağlantısı başarılı." : "FTP bağlantısı kurulamadı.", ok ? AppTheme.Success : AppTheme.Danger);
            }
            finally
            {
                _btnTest.Enabled = true;
            }
        }

        private async void CheckForUpdate()
        {
            _btnCheck.Enabled = false;
            // Disabled first so a result from the previous check cannot be applied while a new one
            // runs. On a null result it stays disabled.
            _btnApply.Enabled = false;
            try
            {
                // The check reads the saved settings; null means it failed and ProgressChanged has
                // already put the reason in the status label.
                _updateInfo = await _updateService.CheckForUpdateAsync();
                if (_updateInfo == null) return;
                _lblVersions.Text = $"Mevcut sürüm: {_updateInfo.CurrentVersion}    Yeni sürüm: {_updateInfo.NewVersion}";
                _lblNotes.Text = _updateInfo.ReleaseNotes;
                _btnApply.Enabled = _updateInfo.IsUpdateAvailable;
            }
            finally
            {
                _btnCheck.Enabled = true;
            }
        }

        private async void BtnApply_Click(object sender, EventArgs e)
        {
            // Guards clicks arriving before or between checks, alongside the disabled state.
            if (_updateInfo == null || !_updateInfo.IsUpdateAvailable) return;
            _btnApply.Enabled = false;
            // On success the button stays disabled, because the batch will close this application.
            // On failure, the reason has already reached the status label through ProgressChanged.
            bool ok = await _updateService.DownloadAndApplyUpdateAsync(_updateInfo);
            if (ok)
                SetStatus("Güncelleme başlatıldı; uygulama kapatılıp yeniden açılacak.", AppTheme.Success);
            else
                _btnApply.Enabled = true;
        }

        private void SetStatus(string message, Color? color = null)
        {
            _lblStatus.ForeColor = color ?? AppTheme.TextSecondary;
            _lblStatus.Text = message;
        }

        private void ApplyThemeColors()
        {
            BackColor = AppTheme.ContentBackground;
            _lblTitle.ForeColor = AppTheme.TextPrimary;
            _lblSubtitle.ForeColor = AppTheme.TextSecondary;
            _lblFtpTitle.ForeColor = AppTheme.TextPrimary;
            _lblVersionTitle.ForeColor = AppTheme.TextPrimary;
            _lblVersions.ForeColor = AppTheme.TextPrimary;
            _lblNotes.ForeColor = AppTheme.TextSecondary;
            _chkAutoUpdate.ForeColor = AppTheme.TextPrimary;
            // Only labels created by AddField carry the tag.
            foreach (Control c in _ftpCard.Controls)
                if (c is Label lbl && lbl.Tag as string == "themeLabel")
                    lbl.ForeColor = AppTheme.TextSecondary;
        }
    }
}
