/*
 * Builds and runs a settings page for the SQL Server and eLogo connections, the licence display
 * and the per-firm sync choices. Stored settings from the connection store fill the inputs at
 * construction. Firm rows come either from saved configs or from the database via the firm
 * repository, and saved flags are merged onto them. Checkbox edits in the grid are written back to
 * the store at once. Connection tests, and SaveSettings, read the current input values, so unsaved
 * edits are used. Saving also creates any missing tables once SQL is reachable.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LORRIRIA.MukellefKontrol.Core.DTOs;
using LORRIRIA.MukellefKontrol.Core.Entities;
using LORRIRIA.MukellefKontrol.Core.Interfaces;
using LORRIRIA.MukellefKontrol.Infrastructure.ELogo;
using LORRIRIA.MukellefKontrol.Infrastructure.Migration;
using LORRIRIA.MukellefKontrol.Infrastructure.Security;
using LORRIRIA.MukellefKontrol.WinUI.Themes;
using NLog;

namespace LORRIRIA.MukellefKontrol.WinUI.Controls
{
    public class ConnectionTabPage : UserControl
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        // ---- Services ----
        private readonly DpapiConnectionStore _connectionStore;
        private readonly DatabaseMigrator _migrator;
        private readonly IClCardRepository _clCardRepo;
        private readonly IMukellefSyncService _syncService;

        // ---- Input controls ----
        private ModernTextBox _txtSqlServer;
        private ModernTextBox _txtSqlDatabase;
        private ModernTextBox _txtSqlUsername;
        private ModernTextBox _txtSqlPassword;
        private ModernTextBox _txtELogoEndpoint;
        private ModernTextBox _txtELogoUsername;
        private ModernTextBox _txtELogoPassword;
        private Label _lblLicenseKeyValue;
        private ModernButton _btnTestSql;
        private ModernButton _btnTestELogo;
        private Label _lblTitle;
        private Label _lblSubtitle;
        /// <summary>
        /// Kept in a field so Dispose can unsubscribe the same delegate instance from the static
        /// ThemeChanged event.
        /// </summary>
        private readonly Action _themeHandler;
        private RoundedPanel _firmCard;
        private DataGridView _firmGrid;
        private Label _lblFirmTitle;
        private Label _lblFirmEmpty;

        // ---- Layout constants ----
        private const int LabelX = 20;
        /// <summary>
        /// Inputs start at x=150 on every card except the eLogo password box, which sits at x=390
        /// beside the username.
        /// </summary>
        private const int InputX = 150;
        private const int InputW = 260;
        private const int RowH = 46;
        /// <summary>
        /// Window style bit for the horizontal scrollbar, cleared in CreateParams.
        /// </summary>
        private const int WS_HSCROLL = 0x00100000;

        public ConnectionTabPage(
            DpapiConnectionStore connectionStore,
            DatabaseMigrator migrator,
            IClCardRepository clCardRepo,
            IMukellefSyncService syncService)
        {
            // Services are assigned before InitializeComponent and LoadSettings, because
            // LoadSettings may start a firm load that uses the repository.
            _connectionStore = connectionStore;
            _migrator = migrator;
            _clCardRepo = clCardRepo;
            _syncService = syncService;

            InitializeComponent();
            // Must follow InitializeComponent, since it writes into the text boxes, labels and
            // grid created there.
            LoadSettings();
            _themeHandler = () => ApplyThemeColors();
            AppTheme.ThemeChanged += _themeHandler;
        }

        /// <summary>
        /// Lays out the cards top to bottom with a running y: the title at 8, then +64 gives 72 for
        /// the licence card (height 80). Adding 80+16 gives 168 for the SQL card (248), then 432
        /// for eLogo (198), and 646 for the firm card, which starts hidden.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();

            BackColor = AppTheme.ContentBackground;
            AutoScroll = true;
            Dock = DockStyle.Fill;

            int y = 8;

            // ---- Title ----
            _lblTitle = new Label
            {
                Text = "Bağlantı Bilgileri",
                Font = AppTheme.HeadingLarge,
                ForeColor = AppTheme.TextPrimary,
                Location = new Point(0, y),
                AutoSize = true
            };
            Controls.Add(_lblTitle);

            _lblSubtitle = new Label
            {
                Text = "SQL, eLogo bağlantı ayarları ve firma seçimi",
                Font = AppTheme.BodyRegular,
                ForeColor = AppTheme.TextSecondary,
                Location = new Point(2, y + 32),
                AutoSize = true
            };
            Controls.Add(_lblSubtitle);

            y += 64;

            // ---- Card: Lisans ----
            var lisansCard = new RoundedPanel { Location = new Point(0, y), Size = new Size(ClientSize.Width, 80), ShowShadow = true };
            Controls.Add(lisansCard);
            AddSectionTitle(lisansCard, "Lisans");
            MakeLabel("Lisans Anahtarı:", LabelX, RowH, lisansCard);
            _lblLicenseKeyValue = new Label
            {
                Location = new Point(InputX, RowH),
                Size = new Size(420, 20),
                Font = AppTheme.BodyRegular,
                ForeColor = AppTheme.TextSecondary
            };
            lisansCard.Controls.Add(_lblLicenseKeyValue);
            y += 80 + 16;

            // ---- Card: SQL ----
            var sqlCard = new RoundedPanel { Location = new Point(0, y), Size = new Size(ClientSize.Width, 248), ShowShadow = true };
            Controls.Add(sqlCard);
            AddSectionTitle(sqlCard, "SQL Server Bağlantısı");
            int r = 44;
            MakeLabel("Sunucu Adı:", LabelX, r + 8, sqlCard);
            _txtSqlServer = MakeInput(InputX, r, InputW, sqlCard);
            _txtSqlServer.PlaceholderText = "Örn: 10.0.54.31";
            r += RowH;
            MakeLabel("Veritabanı Adı:", LabelX, r + 8, sqlCard);
            _txtSqlDatabase = MakeInput(InputX, r, InputW, sqlCard);
            _txtSqlDatabase.PlaceholderText = "Örn: LOGO";
            r += RowH;
            MakeLabel("Kullanıcı Adı:", LabelX, r + 8, sqlCard);
            _txtSqlUsername = MakeInput(InputX, r, InputW, sqlCard);
            r += RowH;
            MakeLabel("Şifre:", LabelX, r + 8, sqlCard);
            _txtSqlPassword = MakeInput(InputX, r, InputW, sqlCard, isPassword: true);
            _btnTestSql = new ModernButton { Text = "Bağlantı Testi", Variant = ButtonVariant.Secondary, Location = new Point(440, 56), Size = new Size(140, 34) };
            _btnTestSql.Click += BtnTestSql_Click;
            sqlCard.Controls.Add(_btnTestSql);
            y += 248 + 16;

            // ---- Card: eLogo ----
            var eLogoCard = new RoundedPanel { Location = new Point(0, y), Size = new Size(ClientSize.Width, 198), ShowShadow = true };
            Controls.Add(eLogoCard);
            AddSectionTitle(eLogoCard, "Logo Özel Entegratör");
            r = 44;
            MakeLabel("Bağlantı Adresi:", LabelX, r + 8, eLogoCard);
            _txtELogoEndpoint = MakeInput(InputX, r, InputW + 160, eLogoCard);
            r += RowH;
            MakeLabel("Kullanıcı Adı:", LabelX, r + 8, eLogoCard);
            _txtELogoUsername = MakeInput(InputX, r, InputW - 80, eLogoCard);
            MakeLabel("Şifre:", 350, r + 8, eLogoCard);
            _txtELogoPassword = MakeInput(390, r, InputW - 80, eLogoCard, isPassword: true);
            _btnTestELogo = new ModernButton { Text = "Bağlantı Testi", Variant = ButtonVariant.Secondary, Location = new Point(430, 150), Size = new Size(140, 34) };
            _btnTestELogo.Click += BtnTestELogo_Click;
            eLogoCard.Controls.Add(_btnTestELogo);
            y += 198 + 16;

            // ---- Card: Firma Seçimi ----
            _firmCard = new RoundedPanel { Location = new Point(0, y), Size = new Size(ClientSize.Width, 280), ShowShadow = true, Visible = false };
            Controls.Add(_firmCard);

            _lblFirmTitle = new Label
            {
                Text = "Firma Seçimi",
                Font = AppTheme.HeadingSmall,
                ForeColor = AppTheme.TextPrimary,
                Location = new Point(LabelX, 16),
                AutoSize = true
            };
            _firmCard.Controls.Add(_lblFirmTitle);

            _lblFirmEmpty = new Label
            {
                Text = "SQL bağlantısını test edin...",
                Font = AppTheme.BodyRegular,
                ForeColor = AppTheme.TextSecondary,
                Location = new Point(LabelX, 50),
                AutoSize = true
            };
            _firmCard.Controls.Add(_lblFirmEmpty);

            _firmGrid = new DataGridView
            {
                Location = new Point(10, 40),
                Size = new Size(_firmCard.Width - 20, 230),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Visible = false
            };
            AppTheme.StyleDataGridView(_firmGrid);
            _firmGrid.AllowUserToAddRows = false;
            _firmGrid.AllowUserToDeleteRows = false;
            _firmGrid.ReadOnly = false;
            _firmGrid.MultiSelect = false;
            _firmGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;

            var colSelected = new DataGridViewCheckBoxColumn { Name = "IsSelected", HeaderText = "Seç", Width = 40, SortMode = DataGridViewColumnSortMode.NotSortable };
            var colFirmaNo = new DataGridViewTextBoxColumn { Name = "FirmaNo", HeaderText = "No", Width = 50, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable };
            var colFirmaAdi = new DataGridViewTextBoxColumn { Name = "FirmaAdi", HeaderText = "Adı", Width = 220, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable };
            var colInvoice = new DataGridViewCheckBoxColumn { Name = "SyncEInvoice", HeaderText = "E-Fatura", Width = 70, SortMode = DataGridViewColumnSortMode.NotSortable };
            var colArchive = new DataGridViewCheckBoxColumn { Name = "SyncEArchive", HeaderText = "E-Arşiv", Width = 65, SortMode = DataGridViewColumnSortMode.NotSortable };
            var colDespatch = new DataGridViewCheckBoxColumn { Name = "SyncEDespatch", HeaderText = "E-İrsaliye", Width = 75, SortMode = DataGridViewColumnSortMode.NotSortable };
            var colCheckNew = new DataGridViewButtonColumn { Name = "CheckNew", HeaderText = "Yeni Cari", Width = 80, Text = "Kontrol Et", UseColumnTextForButtonValue = true, SortMode = DataGridViewColumnSortMode.NotSortable };

            _firmGrid.Columns.AddRange(colSelected, colFirmaNo, colFirmaAdi, colInvoice, colArchive, colDespatch, colCheckNew);
            _firmCard.Controls.Add(_firmGrid);
            _firmGrid.CellContentClick += FirmGrid_CellContentClick;

            ResumeLayout(false);
        }

        // ---------- WinForms AutoScroll fix ----------
        protected override CreateParams CreateParams
        {
            get
            {
                // Clearing the bit before the handle is created makes the window start without a
                // horizontal scrollbar, even with AutoScroll on.
                var cp = base.CreateParams;
                cp.Style &= ~WS_HSCROLL;
                return cp;
            }
        }

        protected override void OnClientSizeChanged(EventArgs e)
        {
            base.OnClientSizeChanged(e);
            // Resize all cards to match content width
            int w = ClientSize.Width;
            // Cards are direct children, so stretching every RoundedPanel to the client width
            // keeps content from overflowing sideways.
            foreach (Control c in Controls)
                if (c is RoundedPanel)
                    c.Width = w;

            // Force hide horizontal scrollbar
            if (HorizontalScroll.Visible)
            {
                HorizontalScroll.Visible = false;
                HorizontalScroll.Maximum = 0;
            }
            // The AutoScrollPosition getter returns negative offsets but the setter takes positive
            // ones. Negating Y keeps the vertical position (a getter Y of -120 becomes 120) while
            // forcing horizontal scroll back to 0.
            AutoScrollPosition = new Point(0, -AutoScrollPosition.Y);
        }

        // ---------- Helpers ----------
        private void AddSectionTitle(RoundedPanel card, string title)
        {
            var lbl = new Label { Text = title, Font = AppTheme.HeadingSmall, ForeColor = AppTheme.TextPrimary, Location = new Point(LabelX, 16), AutoSize = true };
            card.Controls.Add(lbl);
        }

        private Label MakeLabel(string text, int x, int y, Control parent)
        {
            // Shared by all cards so label font and colour stay uniform. ApplyThemeColors later
            // finds these labels again by their non-bold font.
            var lbl = new Label { Text = text, Location = new Point(x, y), AutoSize = true, Font = AppTheme.BodyRegular, ForeColor = AppTheme.TextSecondary };
            parent.Controls.Add(lbl);
            return lbl;
        }

        private ModernTextBox MakeInput(int x, int y, int w, Control parent, bool isPassword = false)
        {
            // All inputs are 36 px tall. Labels are placed at row y+8 to sit roughly centred
            // beside them.
            var txt = new ModernTextBox { Location = new Point(x, y), Size = new Size(w, 36), IsPassword = isPassword };
            parent.Controls.Add(txt);
            return txt;
        }

        // ---------- Load/Save ----------

        private void LoadSettings()
        {
            try
            {
                // Saved firm configs take priority. The grid is filled from the store without
                // touching the database, and a background load runs only when none are saved but
                // server and database names exist.
                var s = _connectionStore.Load();
                _lblLicenseKeyValue.Text = MaskLicenseKey(s.LicenseKey);
                _txtSqlServer.Text = s.SqlServer ?? "";
                _txtSqlDatabase.Text = s.SqlDatabase ?? "";
                _txtSqlUsername.Text = s.SqlUsername ?? "";
                _txtSqlPassword.Text = s.SqlPassword ?? "";
                // An empty stored endpoint falls back to a built-in default address.
                _txtELogoEndpoint.Text = string.IsNullOrEmpty(s.ELogoEndpoint) ? "https://pb.elogo.com.tr/PostboxService.svc" : s.ELogoEndpoint;
                _txtELogoUsername.Text = s.ELogoUsername ?? "";
                _txtELogoPassword.Text = s.ELogoPassword ?? "";

                if (s.FirmConfigs != null && s.FirmConfigs.Count > 0)
                {
                    PopulateGrid(s.FirmConfigs);
                    _firmCard.Visible = true;
                }
                else if (!string.IsNullOrWhiteSpace(s.SqlServer) && !string.IsNullOrWhiteSpace(s.SqlDatabase))
                {
                    // Async void returns at its first await, so construction is not blocked. Its
                    // exceptions are caught inside it.
                    LoadFirmsInBackground(s);
                }
            }
            catch (Exception ex)
            {
                // A failed load leaves the inputs empty and the page usable.
                Logger.Warn(ex, "Could not load existing settings");
            }
        }

        private ConnectionSettings CollectSettings()
        {
            // Starts from the stored settings so fields not edited on this page, such as
            // LicenseKey, are carried over. Only the form values are overlaid.
            var s = _connectionStore.Load() ?? new ConnectionSettings();
            s.SqlServer = _txtSqlServer.Text.Trim();
            s.SqlDatabase = _txtSqlDatabase.Text.Trim();
            s.SqlUsername = _txtSqlUsername.Text.Trim();
            // Passwords are not trimmed, so leading or trailing spaces stay part of the value.
            s.SqlPassword = _txtSqlPassword.Text;
            s.ELogoEndpoint = _txtELogoEndpoint.Text.Trim();
            s.ELogoUsername = _txtELogoUsername.Text.Trim();
            s.ELogoPassword = _txtELogoPassword.Text;
            s.FirmConfigs = CollectFirmConfigs();
            return s;
        }

        private List<FirmSyncConfig> CollectFirmConfigs()
        {
            var configs = new List<FirmSyncConfig>();
            foreach (DataGridViewRow row in _firmGrid.Rows)
            {
                // AllowUserToAddRows is false, so this only guards against a placeholder row.
                if (row.IsNewRow) continue;
                // Null cells become an empty string or false, so every row yields a config even
                // before it is edited.
                configs.Add(new FirmSyncConfig
                {
                    FirmaNo = row.Cells["FirmaNo"].Value?.ToString() ?? "",
                    FirmaAdi = row.Cells["FirmaAdi"].Value?.ToString() ?? "",
                    IsSelected = Convert.ToBoolean(row.Cells["IsSelected"].Value ?? false),
                    SyncEInvoice = Convert.ToBoolean(row.Cells["SyncEInvoice"].Value ?? false),
                    SyncEArchive = Convert.ToBoolean(row.Cells["SyncEArchive"].Value ?? false),
                    SyncEDespatch = Convert.ToBoolean(row.Cells["SyncEDespatch"].Value ?? false)
                });
            }
            return configs;
        }

        // ---------- Events ----------

        private async void FirmGrid_CellContentClick(object sender, DataGridViewCellEventArgs ev)
        {
            // Header clicks report row -1 and are ignored.
            if (ev.RowIndex < 0) return;

            var col = _firmGrid.Columns[ev.ColumnIndex];
            if (col is DataGridViewCheckBoxColumn)
            {
                // Flush pending cell edit to DataGridView immediately
                _firmGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                AutoSaveFirmConfigs();
            }
            else if (col.Name == "CheckNew")
            {
                var firmaNo = _firmGrid.Rows[ev.RowIndex].Cells["FirmaNo"].Value?.ToString();
                if (string.IsNullOrEmpty(firmaNo)) return;

                // Disabling the grid blocks further clicks, including a second check, until the
                // awaited call finishes.
                _firmGrid.Enabled = false;
                try
                {
                    var result = await _syncService.CheckNewCustomersAsync(firmaNo);
                    if (result.Success)
                        AppMessageBox.ShowSuccess($"Firma {firmaNo}", result.Message);
                    else
                        AppMessageBox.ShowWarning($"Firma {firmaNo}", result.Message);
                }
                catch (Exception ex)
                {
                    AppMessageBox.ShowError("Hata", ex.Message);
                    Logger.Warn(ex, "Yeni cari kontrol hatası: {FirmaNo}", firmaNo);
                }
                finally
                {
                    _firmGrid.Enabled = true;
                }
            }
        }

        private async void LoadFirmsInBackground(ConnectionSettings s)
        {
            try
            {
                // Opening a connection built from the stored settings acts as a reachability
                // probe. If it fails, the exception skips the firm query and is only traced.
                using (var conn = new System.Data.SqlClient.SqlConnection(BuildConnStr(s)))
                    await conn.OpenAsync();

                var firms = await _clCardRepo.GetAvailableFirmsAsync();
                if (firms.Count > 0)
                {
                    var saved = s.FirmConfigs;
                    var merged = MergeFirmConfigs(firms, saved);
                    PopulateGrid(merged);
                    _firmCard.Visible = true;
                    // Persists the merged list so the next start fills the grid from the store
                    // instead of querying again.
                    AutoSaveFirmConfigs();
                }
            }
            catch (Exception ex)
            {
                Logger.Trace(ex, "Otomatik firma yükleme başarısız — SQL bağlantısı henüz hazır değil.");
            }
        }

        private void AutoSaveFirmConfigs()
        {
            try
            {
                // Reloads from the store and replaces only FirmConfigs, so unsaved text box edits
                // are not written here.
                var s = _connectionStore.Load() ?? new ConnectionSettings();
                s.FirmConfigs = CollectFirmConfigs();
                _connectionStore.Save(s);
            }
            catch (Exception ex)
            {
                Logger.Trace(ex, "Firma seçimleri otomatik kaydedilemedi.");
            }
        }

        private void PopulateGrid(List<FirmSyncConfig> firms)
        {
            // Argument order must match the column order (IsSelected, FirmaNo, FirmaAdi, then the
            // three sync flags). The button column takes its fixed text from the column.
            _firmGrid.Rows.Clear();
            foreach (var f in firms)
            {
                _firmGrid.Rows.Add(
                    f.IsSelected,
                    f.FirmaNo,
                    f.FirmaAdi,
                    f.SyncEInvoice,
                    f.SyncEArchive,
                    f.SyncEDespatch);
            }
            // Exactly one of the empty-state label and the grid is shown.
            _lblFirmEmpty.Visible = firms.Count == 0;
            _firmGrid.Visible = firms.Count > 0;
        }

        private List<FirmSyncConfig> MergeFirmConfigs(List<FirmSyncConfig> fromDb, List<FirmSyncConfig> saved)
        {
            // Keys are matched without regard to case. ToDictionary throws on a null or duplicate
            // FirmaNo in the saved list, and the caller's catch handles that.
            var savedMap = saved?.ToDictionary(f => f.FirmaNo, StringComparer.OrdinalIgnoreCase) ?? new Dictionary<string, FirmSyncConfig>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in fromDb)
            {
                // Example: if saved has "001" selected with E-Fatura on and the database returns
                // "001" and "002", then "001" gets the saved flags and "002" keeps the database
                // values. Saved firms absent from the database are dropped.
                if (savedMap.TryGetValue(f.FirmaNo, out var existing))
                {
                    f.IsSelected = existing.IsSelected;
                    f.SyncEInvoice = existing.SyncEInvoice;
                    f.SyncEArchive = existing.SyncEArchive;
                    f.SyncEDespatch = existing.SyncEDespatch;
                }
            }
            return fromDb;
        }

        private async void BtnTestSql_Click(object sender, EventArgs e)
        {
            _btnTestSql.Enabled = false;
            try
            {
                // Tests use the current inputs without saving them.
                var s = CollectSettings();
                using (var conn = new System.Data.SqlClient.SqlConnection(BuildConnStr(s)))
                {
                    await conn.OpenAsync();
                    // Running a trivial query checks that commands execute, not only that the
                    // login succeeds.
                    using (var cmd = conn.CreateCommand()) { cmd.CommandText = "SELECT 1"; await cmd.ExecuteScalarAsync(); }
                }

                // Load firms
                _firmCard.Visible = true;
                _lblFirmEmpty.Text = "Firmalar yükleniyor...";
                _lblFirmEmpty.Visible = true;
                _firmGrid.Visible = false;

                // Inner try: a failed firm query still reports the connection as successful, and
                // puts the error text in the firm card.
                try
                {
                    var firms = await _clCardRepo.GetAvailableFirmsAsync();
                    if (firms.Count == 0)
                    {
                        _lblFirmEmpty.Text = "ACCEPTEINV = 1 olan firma bulunamadı.";
                        AppMessageBox.ShowSuccess("SQL Bağlantısı", "Bağlantı başarılı! Ancak e-fatura aktif firma yok.");
                        // Returning leaves the grid hidden with the explanatory label; finally
                        // still re-enables the button.
                        return;
                    }
                    // Flags come from the store rather than the current grid, so merged rows keep
                    // what was last saved.
                    var saved = _connectionStore.Load()?.FirmConfigs;
                    var merged = MergeFirmConfigs(firms, saved);
                    PopulateGrid(merged);
                    AppMessageBox.ShowSuccess("SQL Bağlantısı", $"Bağlantı başarılı! {firms.Count} firma yüklendi.");
                }
                catch (Exception ex)
                {
                    _lblFirmEmpty.Text = "Firma listesi alınamadı: " + ex.Message;
                    Logger.Warn(ex, "L_CAPIFIRM query failed");
                    AppMessageBox.ShowSuccess("SQL Bağlantısı", "Bağlantı başarılı! Ancak firma listesi alınamadı.");
                }
            }
            catch (Exception ex)
            {
                AppMessageBox.ShowError("SQL Hatası", ex.Message);
            }
            finally { _btnTestSql.Enabled = true; }
        }

        private async void BtnTestELogo_Click(object sender, EventArgs e)
        {
            _btnTestELogo.Enabled = false;
            try
            {
                var s = CollectSettings();
                // The endpoint is required even though LoadSettings pre-fills a default, because
                // the user may clear it.
                if (string.IsNullOrWhiteSpace(s.ELogoEndpoint) || string.IsNullOrWhiteSpace(s.ELogoUsername) || string.IsNullOrWhiteSpace(s.ELogoPassword))
                {
                    AppMessageBox.ShowWarning("Uyarı", "eLogo alanlarını doldurun!"); return;
                }
                var client = new ELogoClient(s.ELogoEndpoint);
                var token = await client.LoginAsync(s.ELogoUsername, s.ELogoPassword);
                // Logging out with the returned token closes the test session right away.
                await client.LogoutAsync(token);
                AppMessageBox.ShowSuccess("eLogo Bağlantısı", "Bağlantı başarılı!");
            }
            catch (Exception ex)
            {
                AppMessageBox.ShowError("eLogo Hatası", ex.Message);
                Logger.Warn(ex, "eLogo connection test failed");
            }
            finally { _btnTestELogo.Enabled = true; }
        }

        /// <summary>
        /// Public and awaitable so the hosting form can trigger saving.
        /// </summary>
        public async Task SaveSettings()
        {
            try
            {
                var s = CollectSettings();
                if (string.IsNullOrWhiteSpace(s.SqlServer) || string.IsNullOrWhiteSpace(s.SqlDatabase))
                { AppMessageBox.ShowWarning("Uyarı", "SQL Sunucu ve Veritabanı zorunludur!"); return; }

                // Saved before the connection attempt, so settings persist even when the server is
                // unreachable.
                _connectionStore.Save(s);
                var connStr = BuildConnStr(s);

                bool sqlOk;
                using (var conn = new System.Data.SqlClient.SqlConnection(connStr))
                { try { await conn.OpenAsync(); sqlOk = true; } catch { sqlOk = false; } }

                if (sqlOk)
                {
                    var missing = await _migrator.GetMissingTableCountAsync(connStr);
                    // No message is shown when SQL connects and no tables are missing.
                    if (missing > 0)
                    {
                        bool ok = await _migrator.MigrateAsync(connStr);
                        if (ok) AppMessageBox.ShowSuccess("Kayıt", "Kaydedildi ve eksik tablolar oluşturuldu!");
                        else AppMessageBox.ShowWarning("Kayıt", "Kaydedildi ama tablo oluşturmada hata!");
                    }
                }
                else AppMessageBox.ShowWarning("Kayıt", "Kaydedildi ama SQL bağlanamadı.");
            }
            catch (Exception ex)
            {
                AppMessageBox.ShowError("Hata", ex.Message);
            }
        }

        private static string MaskLicenseKey(string key)
        {
            // Any non-blank key is shown as the same fixed mask, so no characters of the key reach
            // the UI.
            if (string.IsNullOrWhiteSpace(key)) return "Lisans tanımlı değil";
            return "****-****-****-****";
        }

        private string BuildConnStr(ConnectionSettings s)
        {
            // The builder escapes values containing separators. MARS is enabled and the connect
            // timeout is 15 seconds, which bounds how long tests and saves wait on an unreachable
            // server.
            return new System.Data.SqlClient.SqlConnectionStringBuilder
            {
                DataSource = s.SqlServer,
                InitialCatalog = s.SqlDatabase,
                UserID = s.SqlUsername,
                Password = s.SqlPassword,
                MultipleActiveResultSets = true,
                ConnectTimeout = 15
            }.ConnectionString;
        }

        private void ApplyThemeColors()
        {
            BackColor = AppTheme.ContentBackground;
            _lblTitle.ForeColor = AppTheme.TextPrimary;
            _lblSubtitle.ForeColor = AppTheme.TextSecondary;
            _lblFirmTitle.ForeColor = AppTheme.TextPrimary;
            _lblFirmEmpty.ForeColor = AppTheme.TextSecondary;
            // Labels inside cards are not kept in fields, so they are recoloured by font. Bold or
            // Semibold fonts are treated as titles, and the rest as field labels.
            foreach (Control card in Controls)
            {
                if (card is RoundedPanel rp)
                {
                    foreach (Control child in rp.Controls)
                    {
                        // Only direct children of cards are visited. StatusBadge children are
                        // skipped, and text boxes and buttons are left to their own styling.
                        if (child is Label lbl && !(child is Themes.StatusBadge))
                        {
                            // Title labels are bold
                            if (lbl.Font.Bold || lbl.Font.Name.Contains("Semibold"))
                                lbl.ForeColor = AppTheme.TextPrimary;
                            else
                                lbl.ForeColor = AppTheme.TextSecondary;
                        }
                    }
                }
            }
            AppTheme.StyleDataGridView(_firmGrid);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                AppTheme.ThemeChanged -= _themeHandler;
            base.Dispose(disposing);
        }
    }
}
