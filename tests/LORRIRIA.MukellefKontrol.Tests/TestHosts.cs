/*
 * Central addresses and accounts for the helper servers started by the test script, plus factories
 * that turn them into persisted settings. Settings fills every connection field from the
 * constants, and only the database name can be overridden. Store writes those settings into a
 * fresh temporary connection.dat through the real DPAPI store. Tests usually call Settings, change
 * a few fields, then hand the result to Store, so each test reads isolated saved settings.
 */
using System;
using System.IO;
using LORRIRIA.MukellefKontrol.Core.DTOs;
using LORRIRIA.MukellefKontrol.Infrastructure.Security;

namespace LORRIRIA.MukellefKontrol.Tests
{
    /// <summary>
    /// test.sh'in başlattığı yardımcı sunucuların adresleri ve hesapları (hepsi 127.0.0.1).
    /// </summary>
    public static class TestHosts
    {
        /// <summary>
        /// The "host,port" form is SQL Server's way of giving a TCP port in a server name.
        /// </summary>
        public const string SqlServer = "127.0.0.1,14330";
        public const string SqlUsername = "sa";
        public const string SqlPassword = "Stub_Pass1";
        public const string SqlDatabase = "LOGO";

        /// <summary>
        /// The e-Logo endpoint and the license API live on the same helper server and differ only
        /// by path.
        /// </summary>
        public const string ELogoEndpoint = "http://127.0.0.1:8090/PostboxService.svc";
        public const string ELogoUsername = "elogo";
        public const string ELogoPassword = "elogo-pass";
        public const string LicenseApiBaseUrl = "http://127.0.0.1:8090/lisans";

        public const string SmtpHost = "127.0.0.1";
        /// <summary>
        /// Kept as a string because it is assigned directly to ConnectionSettings.SmtpPort in
        /// Settings.
        /// </summary>
        public const string SmtpPort = "2525";
        public const string FtpServer = "127.0.0.1:2121";
        public const string FtpUsername = "update";
        public const string FtpPassword = "update-pass";

        /// <summary>Gelen postaların düştüğü Maildir (test.sh MAILDIR ile verir).</summary>
        public static string MailDir => Environment.GetEnvironmentVariable("MAILDIR") ?? "";

        /// <summary>Sunuculara bakan ayarlar; database verilirse o veritabanı (ilk bağlantıda tohumlanır).</summary>
        public static ConnectionSettings Settings(string database = SqlDatabase) => new ConnectionSettings
        {
            SqlServer = SqlServer,
            SqlDatabase = database,
            SqlUsername = SqlUsername,
            SqlPassword = SqlPassword,
            ELogoEndpoint = ELogoEndpoint,
            ELogoUsername = ELogoUsername,
            ELogoPassword = ELogoPassword,
            LicenseApiBaseUrl = LicenseApiBaseUrl,
            SmtpHost = SmtpHost,
            SmtpPort = SmtpPort,
            SmtpUseSsl = false,
            FtpServer = FtpServer,
            FtpUsername = FtpUsername,
            FtpPassword = FtpPassword
        };

        /// <summary>Ayarları geçici bir connection.dat'a yazan gerçek DpapiConnectionStore.</summary>
        public static DpapiConnectionStore Store(ConnectionSettings settings)
        {
            // A new GUID-named directory under the temp path for each call means no two stores
            // share a file. Save runs before returning so the settings already exist when a page
            // or service reads them.
            var store = new DpapiConnectionStore(Path.Combine(Path.GetTempPath(), "mk-" + Guid.NewGuid().ToString("N"), "connection.dat"));
            store.Save(settings);
            return store;
        }
    }
}
