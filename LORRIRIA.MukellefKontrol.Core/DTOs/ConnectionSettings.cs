using System.Collections.Generic;
using LORRIRIA.MukellefKontrol.Core.Entities;

namespace LORRIRIA.MukellefKontrol.Core.DTOs
{
    /// <summary>
    /// DB connection, settings and license settings.
    /// </summary>
    public class ConnectionSettings
    {
        /// <summary>
        /// Holds every setting the app persists, including credentials stored as plain strings.
        /// </summary>
        public string SqlServer { get; set; }
        public string SqlDatabase { get; set; }
        public string SqlUsername { get; set; }
        public string SqlPassword { get; set; }

        public string ELogoUsername { get; set; }
        public string ELogoPassword { get; set; }
        public string ELogoEndpoint { get; set; } = "https://pb.elogo.com.tr/PostboxService.svc";

        public string LicenseKey { get; set; }
        public string LicenseApiBaseUrl { get; set; } = "https://license.example/lisans";

        /// <summary>Secili firmalar</summary>
        public List<FirmSyncConfig> FirmConfigs { get; set; } = new List<FirmSyncConfig>();

        /// <summary>Servis tarama araligi (saat) — default 6</summary>
        public string ServiceIntervalHours { get; set; } = "6";

        /// <summary>FTP Sunucu adresi</summary>
        public string FtpServer { get; set; } = "203.0.113.10";

        /// <summary>FTP Kullanici adi</summary>
        public string FtpUsername { get; set; } = "FTP_USERNAME";

        /// <summary>FTP Şifresi</summary>
        public string FtpPassword { get; set; } = "FTP_PASSWORD";

        /// <summary>FTP Sunucu dizini</summary>
        public string FtpUpdatePath { get; set; } = "/EDevletKontrol/";

        /// <summary>Otomatik guncelleme kontrol</summary>
        public bool AutoUpdateCheck { get; set; } = true;

        /// <summary>Cari unvani guncellensin mi?</summary>
        public bool UpdateCustomerTitle { get; set; }

        // ── Alias siralama yonu ──
        /// <summary>Alias siralama yonu: "DESC" = en yeni, "ASC" = en eski</summary>
        public string AliasOrderDirection { get; set; } = "DESC";

        // ── Unvan hedef alani ──
        /// <summary>"DEFINITION_" veya "DEFINITION2"</summary>
        public string TitleTargetField { get; set; } = "DEFINITION_";

        // ── Mail ayarlari ──
        public string SmtpHost { get; set; }

        /// <summary>
        /// Kept as a string and parsed by the caller; the default is the usual submission port.
        /// </summary>
        public string SmtpPort { get; set; } = "587";
        public bool SmtpUseSsl { get; set; } = true;
        public string SmtpUsername { get; set; }
        public string SmtpPassword { get; set; }
        public string SmtpFromAddress { get; set; }
        public string SmtpFromName { get; set; }
        /// <summary>
        /// May hold several addresses in one string, which the mail sender has to split.
        /// </summary>
        public string SmtpToAddresses { get; set; }
        public bool EmailNotificationEnabled { get; set; }
        /// <summary>
        /// Only takes effect when EmailNotificationEnabled is true.
        /// </summary>
        public bool EmailAttachCsvReport { get; set; } = true;
    }
}
