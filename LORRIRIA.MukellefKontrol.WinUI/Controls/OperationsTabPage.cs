using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LORRIRIA.MukellefKontrol.Core.DTOs;
using LORRIRIA.MukellefKontrol.Core.Interfaces;
using LORRIRIA.MukellefKontrol.WinUI.Themes;
using NLog;

namespace LORRIRIA.MukellefKontrol.WinUI.Controls
{
    /// <summary>
    /// "İşlemler" tab page — GİB listesi indirme, karşılaştırma/güncelleme, tam senkronizasyon,
    /// son işlem kayıtları ve servis çalışma aralığı.
    /// </summary>
    public class OperationsTabPage : UserControl
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        private readonly IMukellefSyncService _syncService;
        private readonly ISyncLogRepository _syncLogRepo;
        private readonly IConnectionManager _connectionManager;
        private readonly Action _themeHandler;

        private Label _lblTitle;
        private Label _lblSubtitle;

        private RoundedPanel _actionCard;
        private Label _lblActionTitle;
        private ModernButton _btnDownload;
        private ModernButton _btnCompare;
        private ModernButton _btnFullSync;
        private Label _lblResult;
        private Label _lblInterval;
        private NumericUpDown _numInterval;

        private RoundedPanel _logCard;
        private Label _lblLogTitle;
        private DataGridView _dgvLog;

        /// <summary>
        /// LoadSettings must follow InitializeComponent because it writes into _numInterval. The
        /// log loads on Load rather than here.
        /// </summary>
        public OperationsTabPage(IMukellefSyncService syncService, ISyncLogRepository syncLogRepo, IConnectionManager connectionManager)
        {
            _syncService = syncService;
            _syncLogRepo = syncLogRepo;
            _connectionManager = connectionManager;
            InitializeComponent();
            LoadSettings();
            _themeHandler = () => ApplyThemeColors();
            AppTheme.ThemeChanged += _themeHandler;
            Load += (s, e) => LoadLog();
        }

        /// <summary>
        /// AppTheme.ThemeChanged is static. Without this unsubscribe it would keep the page alive
        /// and recolor disposed controls.
        /// </summary>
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
            _lblTitle = new Label { Text = "İşlemler", Font = AppTheme.HeadingLarge, ForeColor = AppTheme.TextPrimary, Location = new Point(0, y), AutoSize = true };
            Controls.Add(_lblTitle);
            _lblSubtitle = new Label { Text = "GİB listesi indirme, cari kart karşılaştırma ve güncelleme", Font = AppTheme.BodyRegular, ForeColor = AppTheme.TextSecondary, Location = new Point(2, y + 32), AutoSize = true };
            Controls.Add(_lblSubtitle);
            y += 64;

            // ── Actions Card ──
            _actionCard = new RoundedPanel { Location = new Point(0, y), Size = new Size(640, 150), ShowShadow = true };
            Controls.Add(_actionCard);
            _lblActionTitle = new Label { Text = "Senkronizasyon", Font = AppTheme.HeadingSmall, ForeColor = AppTheme.TextPrimary, Location = new Point(20, 16), AutoSize = true };
            _actionCard.Controls.Add(_lblActionTitle);

            _btnDownload = new ModernButton { Text = "GİB Listesini İndir", Variant = ButtonVariant.Secondary, Location = new Point(20, 48), Size = new Size(180, 36) };
            _btnDownload.Click += async (s, e) => await RunOperationAsync(_btnDownload, _syncService.DownloadAndStoreGibListAsync);
            _actionCard.Controls.Add(_btnDownload);

            _btnCompare = new ModernButton { Text = "Karşılaştır ve Güncelle", Variant = ButtonVariant.Secondary, Location = new Point(210, 48), Size = new Size(190, 36) };
            _btnCompare.Click += async (s, e) => await RunOperationAsync(_btnCompare, _syncService.CompareAndUpdateClCardAsync);
            _actionCard.Controls.Add(_btnCompare);

            _btnFullSync = new ModernButton { Text = "Tam Senkronizasyon", Variant = ButtonVariant.Primary, Location = new Point(410, 48), Size = new Size(190, 36) };
            _btnFullSync.Click += async (s, e) => await RunOperationAsync(_btnFullSync, _syncService.RunFullSyncAsync);
            _actionCard.Controls.Add(_btnFullSync);

            _lblInterval = new Label { Text = "Servis çalışma aralığı (saat):", Font = AppTheme.BodyRegular, ForeColor = AppTheme.TextSecondary, Location = new Point(20, 100), AutoSize = true };
            _actionCard.Controls.Add(_lblInterval);
            _numInterval = new NumericUpDown { Location = new Point(220, 97), Width = 70, Minimum = 1, Maximum = 168, Value = 6, Font = AppTheme.BodyRegular };
            _actionCard.Controls.Add(_numInterval);

            _lblResult = new Label { Font = AppTheme.BodyRegular, ForeColor = AppTheme.TextSecondary, Location = new Point(310, 100), Size = new Size(320, 44) };
            _actionCard.Controls.Add(_lblResult);
            y += 150 + 12;

            // ── Sync Log Card ──
            _logCard = new RoundedPanel { Location = new Point(0, y), Size = new Size(640, 260), ShowShadow = true };
            Controls.Add(_logCard);
            _lblLogTitle = new Label { Text = "Son İşlemler", Font = AppTheme.HeadingSmall, ForeColor = AppTheme.TextPrimary, Location = new Point(20, 16), AutoSize = true };
            _logCard.Controls.Add(_lblLogTitle);

            _dgvLog = new DataGridView
            {
                Location = new Point(20, 46),
                Size = new Size(600, 196),
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            };
            AppTheme.StyleDataGridView(_dgvLog);
            _dgvLog.Columns.Add("StartedAt", "Başlangıç");
            _dgvLog.Columns.Add("Operation", "İşlem");
            _dgvLog.Columns.Add("Status", "Durum");
            _dgvLog.Columns.Add("Affected", "Kayıt");
            _dgvLog.Columns.Add("Detail", "Açıklama");
            _dgvLog.Columns["StartedAt"].Width = 110;
            _dgvLog.Columns["Operation"].Width = 130;
            _dgvLog.Columns["Status"].Width = 80;
            _dgvLog.Columns["Affected"].Width = 50;
            _dgvLog.Columns["Detail"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            _logCard.Controls.Add(_dgvLog);

            ResumeLayout(false);
        }

        /// <summary>
        /// Runs one sync step with its button disabled, shows the result's message and then
        /// reloads the log, which the step has written to.
        /// </summary>
        private async Task RunOperationAsync(ModernButton button, Func<Task<SyncResultDto>> operation)
        {
            button.Enabled = false;
            _lblResult.ForeColor = AppTheme.TextSecondary;
            _lblResult.Text = "Çalışıyor...";
            try
            {
                // Task.Run keeps the sync off the UI thread. The result is then written back on
                // the UI thread. Only the clicked button is disabled; the other two stay usable.
                var result = await Task.Run(operation);
                _lblResult.ForeColor = result.Success ? AppTheme.Success : AppTheme.Danger;
                _lblResult.Text = result.Message;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Operation failed");
                _lblResult.ForeColor = AppTheme.Danger;
                _lblResult.Text = "Hata: " + ex.Message;
            }
            finally
            {
                button.Enabled = true;
            }
            // Placed after the finally so the log reloads after failures as well.
            LoadLog();
        }

        /// <summary>
        /// async void: every exception must be caught here, since none can reach a caller.
        /// </summary>
        private async void LoadLog()
        {
            try
            {
                var logs = (await _syncLogRepo.GetRecentAsync(20)).ToList();
                // Cleared only after the fetch succeeds, so a failed fetch keeps the previous
                // rows.
                _dgvLog.Rows.Clear();
                foreach (var log in logs)
                {
                    // When present, ErrorMessage replaces Details in the last column.
                    _dgvLog.Rows.Add(log.StartedAt.ToString("dd.MM.yyyy HH:mm"), log.OperationType, log.Status,
                        log.AffectedRowCount, string.IsNullOrEmpty(log.ErrorMessage) ? log.Details : log.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                // Without a reachable database the grid stays empty; the page still opens.
                Logger.Warn(ex, "Sync log could not be loaded");
            }
        }

        private void LoadSettings()
        {
            try
            {
                // Out-of-range values would make NumericUpDown.Value throw. "500" is shown as 168,
                // and values of 0 or less keep the default 6.
                var settings = _connectionManager.Load();
                // The service falls back to 6 hours for a missing, non-numeric or non-positive value.
                if (int.TryParse(settings?.ServiceIntervalHours, out int hours) && hours > 0)
                    _numInterval.Value = Math.Min(hours, (int)_numInterval.Maximum);
            }
            catch { /* best-effort */ }
        }

        /// <summary>Persists the service interval, the only setting this page owns.</summary>
        public void SaveSettings()
        {
            try
            {
                // Load, change one field, then save, so settings edited on other pages are kept.
                var settings = _connectionManager.Load() ?? new ConnectionSettings();
                settings.ServiceIntervalHours = ((int)_numInterval.Value).ToString();
                _connectionManager.Save(settings);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Could not save operation settings");
            }
        }

        private void ApplyThemeColors()
        {
            BackColor = AppTheme.ContentBackground;
            _lblTitle.ForeColor = AppTheme.TextPrimary;
            _lblSubtitle.ForeColor = AppTheme.TextSecondary;
            _lblActionTitle.ForeColor = AppTheme.TextPrimary;
            _lblLogTitle.ForeColor = AppTheme.TextPrimary;
            _lblInterval.ForeColor = AppTheme.TextSecondary;
            AppTheme.StyleDataGridView(_dgvLog);
        }
    }
}
