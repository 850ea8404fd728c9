/*
 * Runs the sync service, wired as the hosted service wires it, against migrated databases whose
 * customer card tables are pre-seeded and a helper server that serves the taxpayer lists. A full
 * sync downloads the lists into the GİB user and alias tables, compares each selected firm's card
 * table against them, updates cards, writes a text report and adds sync log rows. Each test
 * creates a fresh MigratedDatabase and reuses only its database name, then builds stores with the
 * settings it needs. Cards are read back with raw SQL so the tests see column values as stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using LORRIRIA.MukellefKontrol.Application.Services;
using LORRIRIA.MukellefKontrol.Core.DTOs;
using LORRIRIA.MukellefKontrol.Core.Entities;
using LORRIRIA.MukellefKontrol.Core.Enums;
using LORRIRIA.MukellefKontrol.Infrastructure.Data;
using LORRIRIA.MukellefKontrol.Infrastructure.ELogo;
using LORRIRIA.MukellefKontrol.Infrastructure.Security;
using Xunit;

namespace LORRIRIA.MukellefKontrol.Tests
{
    /// <summary>
    /// Servisin kurduğu gibi bağlanmış MukellefSyncService: eLogo yardımcı sunucusundan indirir, tohumlu
    /// ERP kartlarını günceller. Rapor dosyası saniyelik adlı olduğundan tam senkronlar bu sınıfta sırayla koşar.
    /// </summary>
    public class MukellefSyncServiceTests
    {
        /// <summary>Ayarları (firmalar 001: e-Fatura+e-İrsaliye, 002: e-Fatura) aynı veritabanına yazan store.</summary>
        private static DpapiConnectionStore Store(string database, Action<ConnectionSettings> change = null)
        {
            // Starts from the shared test settings for the given database and replaces the firm
            // list. Firm 003 is present but not selected, so its table must stay untouched.
            var settings = TestHosts.Settings(database);
            settings.FirmConfigs = new List<FirmSyncConfig>
            {
                new FirmSyncConfig { FirmaNo = "001", IsSelected = true, SyncEInvoice = true, SyncEDespatch = true },
                new FirmSyncConfig { FirmaNo = "002", IsSelected = true, SyncEInvoice = true },
                new FirmSyncConfig { FirmaNo = "003", IsSelected = false, SyncEInvoice = true }
            };
            // The optional change runs after the defaults, so a caller can override any of them,
            // including the firm list.
            change?.Invoke(settings);
            return TestHosts.Store(settings);
        }

        /// <summary>MukellefKontrolService.InitializeAsync'teki bağlantılar.</summary>
        internal static MukellefSyncService Sync(DpapiConnectionStore store) => new MukellefSyncService(
            store, new ELogoClient(store.Load().ELogoEndpoint), new GibUserRepository(store), new GibAliasRepository(store),
            new ClCardRepository(store), new SyncLogRepository(store), new ExcludedTaxpayerRepository(store), new GibListXmlParser());

        /// <summary>
        /// Maps only the card columns the sync writes or the tests check. ToString joins them so
        /// two snapshots of a table can be compared row by row.
        /// </summary>
        private class Card
        {
            public string CODE { get; set; }
            public string DEFINITION_ { get; set; }
            public string DEFINITION2 { get; set; }
            public int ACCEPTEINV { get; set; }
            public string SENDERLABELCODE { get; set; }
            public string POSTLABELCODE { get; set; }
            public int ACCEPTEDESP { get; set; }
            public string SENDERLABELCODEDESP { get; set; }
            public string POSTLABELCODEDESP { get; set; }
            public override string ToString() => string.Join("|", CODE, DEFINITION_, DEFINITION2, ACCEPTEINV, SENDERLABELCODE, POSTLABELCODE, ACCEPTEDESP, SENDERLABELCODEDESP, POSTLABELCODEDESP);
        }

        /// <summary>
        /// Returns every row of the named table keyed by CODE. The table name is interpolated into
        /// the SQL, so callers pass one of the seeded card tables.
        /// </summary>
        private static async Task<Dictionary<string, Card>> CardsAsync(DpapiConnectionStore store, string table)
        {
            using (var conn = store.CreateConnection())
                return (await conn.QueryAsync<Card>($"SELECT CODE, DEFINITION_, DEFINITION2, ACCEPTEINV, SENDERLABELCODE, POSTLABELCODE, ACCEPTEDESP, SENDERLABELCODEDESP, POSTLABELCODEDESP FROM {table}"))
                    .ToDictionary(c => c.CODE);
        }

        /// <summary>
        /// Reads up to 50 recent log rows and orders them by id, so index 0 is the earliest row
        /// written.
        /// </summary>
        private static async Task<List<SyncLog>> LogsAsync(DpapiConnectionStore store) =>
            (await new SyncLogRepository(store).GetRecentAsync(50)).OrderBy(l => l.Id).ToList();

        [Fact]
        public async Task RunFullSyncAsync_DownloadsLists_UpdatesSelectedFirmsCards_WritesReportAndLog()
        {
            // Only the database name of a fresh migrated database is used. The store is rebuilt
            // with this class's firm settings.
            var store = Store(new MigratedDatabase().Store.Load().SqlDatabase);
            // Excluding this tax number is what the single skipped card in the result relies on.
            await new ExcludedTaxpayerRepository(store).InsertAsync(new ExcludedTaxpayer { TaxNumber = "2222222222", Title = "BETA", CreatedAt = DateTime.Now });
            var sync = Sync(store);
            // One second is subtracted so a report written within the same second still passes the
            // LastWriteTime filter.
            var started = DateTime.Now.AddSeconds(-1);

            var result = await sync.RunFullSyncAsync();

            Assert.True(result.Success, result.Message);
            // Expects 8 taxpayers downloaded, 4 cards updated and 1 skipped. The message adds the
            // 14 aliases, the 2 firms processed and 8 cards in total across the selected firms.
            Assert.Equal((8, 4, 1), (result.TotalDownloaded, result.TotalUpdated, result.TotalSkipped));
            Assert.Equal("İndirme: 8 mükellef, 14 etiket indirildi. | Güncelleme: 2 firma işlendi. 4 cari güncellendi, 1 hariç tutuldu. (Toplam Cari: 8)", result.Message);

            var firm1 = await CardsAsync(store, "LG_001_CLCARD");
            var alfa = firm1["120.01.001"];
            // Firm 001 syncs both invoice and despatch, so this card receives both flags along
            // with sender and post-box labels for each.
            Assert.Equal((1, "urn:mail:yenigb@alfa.com.tr", "urn:mail:defaultpk@alfa.com.tr"), (alfa.ACCEPTEINV, alfa.SENDERLABELCODE, alfa.POSTLABELCODE));
            Assert.Equal((1, "urn:mail:irsaliyegb@alfa.com.tr", "urn:mail:irsaliyepk@alfa.com.tr"), (alfa.ACCEPTEDESP, alfa.SENDERLABELCODEDESP, alfa.POSTLABELCODEDESP));
            // Ünvan güncellemesi kapalı: GİB ünvanı farklı olsa da hiçbir ünvan alanı değişmez.
            Assert.Equal(("ALFA BILISIM", ""), (alfa.DEFINITION_, alfa.DEFINITION2));
            Assert.Equal("urn:mail:eskigb@beta.com.tr", firm1["120.01.002"].SENDERLABELCODE);
            Assert.Equal("urn:mail:defaultgb@ahmetyilmaz.com.tr", firm1["120.01.003"].SENDERLABELCODE);
            // 120.01.004 is marked as needing an update yet ends with ACCEPTEINV 0 and an empty
            // label, so an update can also switch e-invoice off.
            Assert.Equal((0, ""), (firm1["120.01.004"].ACCEPTEINV, firm1["120.01.004"].SENDERLABELCODE));
            // Firm 002 syncs only e-invoice, so only the invoice fields are checked here.
            var gama = (await CardsAsync(store, "LG_002_CLCARD"))["320.01.002"];
            Assert.Equal((1, "urn:mail:defaultgb@gama.com.tr"), (gama.ACCEPTEINV, gama.SENDERLABELCODE));
            // Seçili olmayan firma karşılaştırılmaz.
            Assert.Equal(0, (await CardsAsync(store, "LG_003_CLCARD"))["120.02.001"].ACCEPTEINV);

            // Son sonuçlar hariç tutulanı da içerir; firma ayarı kartla taşınır.
            var last = sync.LastCompareResults.ToDictionary(c => c.Code);
            // LastCompareResults holds all 8 compared cards, including the excluded one and those
            // with no change, not just the updated ones.
            Assert.Equal(8, last.Count);
            Assert.False(last["120.01.002"].NeedsUpdate);
            Assert.True(last["120.01.004"].NeedsUpdate);
            // Firm 002's results carry FirmSyncEDespatch false because its config leaves despatch
            // off.
            Assert.False(last["320.01.001"].NeedsUpdate || last["320.01.002"].FirmSyncEDespatch);

            // Masaüstü klasörü yoksa (Mono'da $HOME/Desktop) rapor exe'nin yanındaki Reports'a yazılır.
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            var reportDir = !string.IsNullOrEmpty(desktop) && Directory.Exists(desktop) ? desktop : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Reports");
            // Report names carry only a timestamp, so the newest matching file written since the
            // test started is taken as this run's report. It is deleted after reading.
            var report = new DirectoryInfo(reportDir).GetFiles("MukellefKontrol_Rapor_*.txt")
                .Where(f => f.LastWriteTime >= started).OrderBy(f => f.LastWriteTime).Last();
            var text = File.ReadAllText(report.FullName);
            report.Delete();
            // The expected block is written with CRLF and converted to Environment.NewLine so it
            // matches on any platform. Its counts add up: 4 to update, 1 excluded and 3 unchanged
            // make the 8 total.
            Assert.Contains("  Toplam Cari: 8\r\n  Güncellenecek: 4\r\n  Hariç Tutulan: 1\r\n  Değişiklik Yok: 3".Replace("\r\n", Environment.NewLine), text);
            Assert.Contains("--- 1. 120.01.001 — ALFA BILISIM ---", text);
            // A flag change is reported as old value, arrow, new value.
            Assert.Contains("  ACCEPTEDESP      : 0 → 1", text);
            // With title updating off, the report has no title section.
            Assert.DoesNotContain("-- Ünvan:", text);

            var logs = await LogsAsync(store);
            // A successful full sync writes exactly two log rows: the download first, then the
            // comparison.
            Assert.Equal(new[] { SyncOperationType.DownloadGbList, SyncOperationType.CompareAndUpdate }, logs.Select(l => l.OperationType).ToArray());
            Assert.All(logs, l => Assert.Equal(SyncStatus.Completed, l.Status));
            // The download row counts the 8 taxpayers, and its details split them by alias type: 4
            // GB taxpayers with 8 labels and 4 PK taxpayers with 6 labels, which sum to the 14
            // labels in the message.
            Assert.Equal((8, "GB: 4 mükellef/8 etiket, PK: 4 mükellef/6 etiket"), (logs[0].AffectedRowCount, logs[0].Details));
            Assert.Equal((4, "2 firma, Toplam: 8, Güncellenecek: 4, Hariç: 1"), (logs[1].AffectedRowCount, logs[1].Details));
        }

        [Fact]
        public async Task CompareAndUpdate_WithTitleOn_WritesGibTitleIntoTargetField_AlsoForTitleOnlyChanges()
        {
            var database = new MigratedDatabase().Store.Load().SqlDatabase;
            // The lists are downloaded once with default settings. The store used for comparison
            // then turns on title updating and points it at DEFINITION2.
            Assert.True((await Sync(Store(database)).DownloadAndStoreGibListAsync()).Success);
            var store = Store(database, s => { s.UpdateCustomerTitle = true; s.TitleTargetField = "DEFINITION2"; });

            // 120.01.006 ve 320.01.001 ünvanları zaten GİB'deki gibi: güncellenmez.
            Assert.Equal(5, (await Sync(store).CompareAndUpdateClCardAsync()).TotalUpdated);
            var firm1 = await CardsAsync(store, "LG_001_CLCARD");
            // DEFINITION_ keeps the ERP title, and the GİB title goes only into the target field
            // DEFINITION2.
            Assert.Equal(("ALFA BILISIM", "ALFA BİLİŞİM A.Ş."), (firm1["120.01.001"].DEFINITION_, firm1["120.01.001"].DEFINITION2));
            // For 120.01.006 nothing is written, so its DEFINITION2 stays empty even though it is
            // the target field.
            Assert.Equal("", firm1["120.01.006"].DEFINITION2);
            Assert.Equal("GAMA İNŞAAT A.Ş.", (await CardsAsync(store, "LG_002_CLCARD"))["320.01.002"].DEFINITION2);

            // Etiketler artık aynı; ünvanı farklı kalanlar (DEFINITION_ okunur) yine güncellenir.
            var again = await Sync(store).CompareAndUpdateClCardAsync();
            // A second comparison on unchanged data still updates 3 cards, so repeated runs keep
            // reporting these cards.
            Assert.Equal(3, again.TotalUpdated);
        }

        [Fact]
        public async Task Refusals_WriteNoLog_AndFailedDownloadStopsFullSyncBeforeComparison()
        {
            var database = new MigratedDatabase().Store.Load().SqlDatabase;
            // With every firm deselected, comparison refuses at once.
            var noFirm = Store(database, s => s.FirmConfigs.ForEach(f => f.IsSelected = false));
            Assert.Equal("Seçili firma yok!", (await Sync(noFirm).CompareAndUpdateClCardAsync()).Message);
            // Firms are selected, but nothing has been downloaded into this database yet, so
            // comparison refuses because the GİB list is empty.
            var empty = await Sync(Store(database)).CompareAndUpdateClCardAsync();
            Assert.Equal((false, "GİB mükellef listesi boş! Önce listeyi indirin."), (empty.Success, empty.Message));
            // An empty password is reported as missing credentials.
            var noUser = await Sync(Store(database, s => s.ELogoPassword = "")).DownloadAndStoreGibListAsync();
            Assert.Equal((false, "eLogo kullanıcı bilgileri eksik!"), (noUser.Success, noUser.Message));
            // All these stores point at the same database, so one read shows that none of the
            // refusals wrote a log row.
            Assert.Empty(await LogsAsync(noFirm));

            // A non-empty wrong password gets past the credential check and fails during the
            // download itself.
            var store = Store(database, s => s.ELogoPassword = "yanlis");
            var before = await CardsAsync(store, "LG_001_CLCARD");
            var failed = await Sync(store).RunFullSyncAsync();

            // Karşılaştırma çalışmaz: sonuç yalnız indirme hatasıdır, tek log satırı başarısız indirmedir.
            var log = Assert.Single(await LogsAsync(store));
            // The full-sync message is the logged download error with a prefix, and Success is
            // false.
            Assert.Equal((false, "İndirme hatası: " + log.ErrorMessage), (failed.Success, failed.Message));
            Assert.Equal((SyncOperationType.DownloadGbList, SyncStatus.Failed), (log.OperationType, log.Status));
            Assert.False(string.IsNullOrEmpty(log.ErrorMessage) || log.CompletedAt == null);
            // Comparing the ToString snapshots of every card before and after shows that no card
            // changed.
            Assert.Equal(before.Select(c => c.Value.ToString()), (await CardsAsync(store, "LG_001_CLCARD")).Select(c => c.Value.ToString()));
        }

        [Fact]
        public async Task CheckNewCustomersAsync_NeedsACompletedSync_ThenUpdatesOnlyCardsCreatedLater()
        {
            var database = new MigratedDatabase().Store.Load().SqlDatabase;
            var store = Store(database);
            var sync = Sync(store);
            // Without a completed full sync there is no reference time, so the new-customer check
            // refuses.
            var none = await sync.CheckNewCustomersAsync("001");
            Assert.Equal((false, "Henüz hiç sync yapılmamış. Önce tam senkronizasyon çalıştırın."), (none.Success, none.Message));

            Assert.True((await sync.RunFullSyncAsync()).Success);
            // Right after the full sync, no card was created later than the sync's completion
            // time.
            Assert.Equal("Yeni cari bulunamadı.", (await sync.CheckNewCustomersAsync("001")).Message);

            // The creation time is set 2 seconds ahead so the new card falls after the sync
            // completion even at whole-second resolution. The card stores its creation date, hour,
            // minute and second in separate columns.
            var created = DateTime.Now.AddSeconds(2);
            using (var conn = store.CreateConnection())
                await conn.ExecuteAsync(@"INSERT INTO LG_001_CLCARD (CODE, DEFINITION_, DEFINITION2, TAXNR, TCKNO, ACCEPTEINV, SENDERLABELCODE, POSTLABELCODE, EINVOICEID,
                        ACCEPTEDESP, SENDERLABELCODEDESP, POSTLABELCODEDESP, CAPIBLOCK_CREATEDDATE, CAPIBLOCK_CREATEDHOUR, CAPIBLOCK_CREATEDMIN, CAPIBLOCK_CREATEDSEC)
                    VALUES (@Code, @Title, '', @TaxNr, '', 0, '', '', '', 0, '', '', @Date, @Hour, @Min, @Sec)",
                    new { Code = "120.01.007", Title = "ALFA ŞUBE", TaxNr = "1111111111", Date = created.Date, Hour = created.Hour, Min = created.Minute, Sec = created.Second });

            // Only the card created after the sync is picked up. It reuses an already listed tax
            // number, so it receives both invoice and despatch labels.
            var result = await sync.CheckNewCustomersAsync("001");

            Assert.Equal((true, 1, "1 yeni cari bulundu, 1 güncellendi."), (result.Success, result.TotalUpdated, result.Message));
            var card = (await CardsAsync(store, "LG_001_CLCARD"))["120.01.007"];
            Assert.Equal((1, "urn:mail:yenigb@alfa.com.tr", 1, "urn:mail:irsaliyepk@alfa.com.tr"),
                (card.ACCEPTEINV, card.SENDERLABELCODE, card.ACCEPTEDESP, card.POSTLABELCODEDESP));
        }
    }
}
