// Stand-in for the desktop program's connection page (and its mail/FTP/service tabs), used only
// for local runs/tests: pencere olmadan yapılan çalıştırmalarda yardımcı sunuculara bakan ayarları
// DpapiConnectionStore.Save ile verilen connection.dat dosyasına yazar; sayfanın Kaydet'i gibi SQL'e
// bağlanabilirse eksik LORRIRIA_* tablolarını DatabaseMigrator ile kurar.
// Kullanım: ConnectionSetup.exe <connection.dat yolu> [veritabanı adı]
using System;
using System.Collections.Generic;
using LORRIRIA.MukellefKontrol.Core.DTOs;
using LORRIRIA.MukellefKontrol.Core.Entities;
using LORRIRIA.MukellefKontrol.Infrastructure.Migration;
using LORRIRIA.MukellefKontrol.Infrastructure.Security;

namespace LORRIRIA.MukellefKontrol.Stubs.ConnectionSetup
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Kullanım: ConnectionSetup.exe <connection.dat yolu> [veritabanı adı]");
                return 1;
            }

            var store = new DpapiConnectionStore(args[0]);
            store.Save(new ConnectionSettings
            {
                SqlServer = "127.0.0.1,14330",
                SqlDatabase = args.Length > 1 ? args[1] : "LOGO",
                SqlUsername = "sa",
                SqlPassword = "Stub_Pass1",
                ELogoEndpoint = "http://127.0.0.1:8090/PostboxService.svc",
                ELogoUsername = "elogo",
                ELogoPassword = "elogo-pass",
                LicenseApiBaseUrl = "http://127.0.0.1:8090/lisans",
                SmtpHost = "127.0.0.1",
                SmtpPort = "2525",
                SmtpUseSsl = false,
                SmtpFromAddress = "servis@gonderen.test",
                SmtpToAddresses = "muhasebe@alici.test",
                EmailNotificationEnabled = true,
                FtpServer = "127.0.0.1:2121",
                FtpUsername = "update",
                FtpPassword = "update-pass",
                ServiceIntervalHours = "6",
                FirmConfigs = new List<FirmSyncConfig>
                {
                    new FirmSyncConfig { FirmaNo = "001", FirmaAdi = "ALFA TEST FİRMASI", IsSelected = true, SyncEInvoice = true, SyncEDespatch = true },
                    new FirmSyncConfig { FirmaNo = "002", FirmaAdi = "BETA DENEME", IsSelected = true, SyncEInvoice = true }
                }
            });
            Console.WriteLine("Ayarlar yazıldı: " + args[0]);

            if (!store.TestSqlConnectionAsync().GetAwaiter().GetResult())
            {
                Console.Error.WriteLine("SQL bağlanamadı; tablolar kurulmadı.");
                return 2;
            }
            var connStr = store.CreateConnection().ConnectionString;
            var migrator = new DatabaseMigrator();
            if (migrator.GetMissingTableCountAsync(connStr).GetAwaiter().GetResult() > 0)
            {
                if (!migrator.MigrateAsync(connStr).GetAwaiter().GetResult())
                {
                    Console.Error.WriteLine("Tablo oluşturmada hata!");
                    return 3;
                }
                Console.WriteLine("Eksik tablolar oluşturuldu.");
            }
            return 0;
        }
    }
}
