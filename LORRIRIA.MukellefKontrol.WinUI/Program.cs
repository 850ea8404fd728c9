using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using LORRIRIA.MukellefKontrol.Application.Services;
using LORRIRIA.MukellefKontrol.Infrastructure.Data;
using LORRIRIA.MukellefKontrol.Infrastructure.ELogo;
using LORRIRIA.MukellefKontrol.Infrastructure.License;
using LORRIRIA.MukellefKontrol.Infrastructure.Mail;
using LORRIRIA.MukellefKontrol.Infrastructure.Migration;
using LORRIRIA.MukellefKontrol.Infrastructure.Security;
using LORRIRIA.MukellefKontrol.Infrastructure.Update;
using LORRIRIA.MukellefKontrol.WinUI.Controls;
using LORRIRIA.MukellefKontrol.WinUI.Forms;
using LORRIRIA.MukellefKontrol.WinUI.Themes;

namespace LORRIRIA.MukellefKontrol.WinUI
{
    static class Program
    {
        /// <summary>
        /// Builds the services and pages on the real classes and opens the main window. The
        /// database and licence calls run before the first control exists, so waiting on them here
        /// cannot block the UI thread's message loop.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // connection.dat sits one folder above the executable, shared with the service.
            var appRoot = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/'));
            var connectionStore = new DpapiConnectionStore(Path.Combine(appRoot, "connection.dat"));
            var settings = connectionStore.Load();

            var migrator = new DatabaseMigrator();
            var gibUserRepo = new GibUserRepository(connectionStore);
            var gibAliasRepo = new GibAliasRepository(connectionStore);
            var clCardRepo = new ClCardRepository(connectionStore);
            var syncLogRepo = new SyncLogRepository(connectionStore);
            var excludedTaxpayerRepo = new ExcludedTaxpayerRepository(connectionStore);
            var settingsRepo = new SettingsRepository(connectionStore);

            var eLogoClient = new ELogoClient(
                string.IsNullOrEmpty(settings.ELogoEndpoint)
                    ? "https://pb.elogo.com.tr/PostboxService.svc"
                    : settings.ELogoEndpoint);
            var syncService = new MukellefSyncService(
                connectionStore, eLogoClient, gibUserRepo, gibAliasRepo,
                clCardRepo, syncLogRepo, excludedTaxpayerRepo, new GibListXmlParser());
            var emailService = new SmtpEmailService(connectionStore);
            var updateService = new FtpUpdateService(connectionStore);

            // Validated once so the sidebar's licence label shows the result; the heartbeat keeps
            // the cached state current.
            var licenseService = new LicenseService(connectionStore, settings.LicenseApiBaseUrl);
            licenseService.ValidateAsync().GetAwaiter().GetResult();
            licenseService.StartHeartbeat();

            bool noSqlServer = string.IsNullOrWhiteSpace(settings.SqlServer);
            bool startMinimized = !noSqlServer && LoadStartupSettings(settingsRepo);

            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

            var mainForm = new MainForm(
                connectionStore, migrator, clCardRepo, syncService, licenseService,
                new OperationsTabPage(syncService, syncLogRepo, connectionStore),
                new ExclusionTabPage(excludedTaxpayerRepo),
                new DesignTabPage(settingsRepo),
                new ServiceTabPage(settingsRepo, licenseService),
                new UpdateTabPage(connectionStore, updateService),
                new ParametersTabPage(connectionStore),
                new MailSettingsTabPage(connectionStore, emailService));

            if (noSqlServer)
                mainForm.ShowConnectionTab();
            // ServiceTabPage loads the tray settings asynchronously, so MainForm.ShouldStartMinimized
            // may not hold the stored value yet; the value read above decides.
            if (startMinimized)
                mainForm.WindowState = FormWindowState.Minimized;

            System.Windows.Forms.Application.Run(mainForm);
            licenseService.StopHeartbeat();
        }

        /// <summary>
        /// Applies the theme from the keys DesignTabPage writes and returns the start-minimised key
        /// that ServiceTabPage writes. Until the database can be reached the defaults stay.
        /// </summary>
        private static bool LoadStartupSettings(SettingsRepository settingsRepo)
        {
            try
            {
                var mode = settingsRepo.GetValueAsync("Theme.Mode").GetAwaiter().GetResult();
                var accent = settingsRepo.GetValueAsync("Theme.AccentColor").GetAwaiter().GetResult();
                AppTheme.ApplyTheme(
                    mode == "Dark" ? ThemeMode.Dark : ThemeMode.Light,
                    string.IsNullOrEmpty(accent) ? AppTheme.AccentColor : ColorTranslator.FromHtml(accent));
                return settingsRepo.GetValueAsync("Tray.StartMinimized").GetAwaiter().GetResult() == "True";
            }
            catch
            {
                return false;
            }
        }
    }
}
