/*
 * Rebuilds a local copy of the GİB taxpayer list and uses it to correct e-invoice and e-despatch
 * fields on customer cards. DownloadAndStoreGibListAsync empties the user and alias tables and
 * fills them again from two downloaded ZIP files, GB and then PK. CompareAndUpdateClCardAsync
 * reads a per-firm comparison from the card repository, decides which rows differ, writes them
 * back and saves a text report. RunFullSyncAsync chains the two, and CheckNewCustomersAsync
 * repeats the comparison only for cards added since the last completed sync. Each operation
 * records its progress in a SyncLog row and reports errors through SyncResultDto rather than
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using LORRIRIA.MukellefKontrol.Core.DTOs;
using LORRIRIA.MukellefKontrol.Core.Entities;
using LORRIRIA.MukellefKontrol.Core.Enums;
using LORRIRIA.MukellefKontrol.Core.Interfaces;
using LORRIRIA.MukellefKontrol.Infrastructure.ELogo;

namespace LORRIRIA.MukellefKontrol.Application.Services
{
    /// <summary>
    /// Coordinates the download, comparison and update steps. LastCompareResults is the only state
    /// kept between calls; every other input is re-read from the connection settings or the
    /// repositories on each call.
    /// </summary>
    public class MukellefSyncService : IMukellefSyncService
    {
        /// <summary>Son karşılaştırmada elde edilen tüm sonuçlar (rapor için)</summary>
        public List<CustomerMatchDto> LastCompareResults { get; private set; } = new List<CustomerMatchDto>();

        /// <summary>
        /// Dependencies are injected once through the constructor and never reassigned, so one
        /// instance always works against the same repositories, client and parser.
        /// </summary>
        private readonly IConnectionManager _connectionManager;
        private readonly IELogoClient _eLogoClient;
        private readonly IGibUserRepository _gibUserRepo;
        private readonly IGibAliasRepository _gibAliasRepo;
        private readonly IClCardRepository _clCardRepo;
        private readonly ISyncLogRepository _syncLogRepo;
        private readonly IExcludedTaxpayerRepository _excludedRepo;
        private readonly GibListXmlParser _parser;
        /// <summary>
        /// One static NLog logger is shared by every instance and named after this class.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        public MukellefSyncService(
            IConnectionManager connectionManager,
            IELogoClient eLogoClient,
            IGibUserRepository gibUserRepo,
            IGibAliasRepository gibAliasRepo,
            IClCardRepository clCardRepo,
            ISyncLogRepository syncLogRepo,
            IExcludedTaxpayerRepository excludedRepo,
            GibListXmlParser parser)
        {
            _connectionManager = connectionManager;
            _eLogoClient = eLogoClient;
            _gibUserRepo = gibUserRepo;
            _gibAliasRepo = gibAliasRepo;
            _clCardRepo = clCardRepo;
            _syncLogRepo = syncLogRepo;
            _excludedRepo = excludedRepo;
            _parser = parser;
        }

        /// <summary>
        /// GİB mükellef listesini indirir (GB + PK) ve TRUNCATE + INSERT ile yeniden oluşturur.
        /// Streaming parse: Her indirme ZIP dosyasını açar, XML'i sıralı okur, batch'ler halinde
        /// veritabanına yazar ve biter bitmez ZIP'i siler.
        /// </summary>
        public async Task<SyncResultDto> DownloadAndStoreGibListAsync()
        {
            // Settings are reloaded on every call, so credential or firm changes take effect on
            // the next run without rebuilding the service.
            var settings = _connectionManager.Load();

            // This check runs before any SyncLog row is created or any table is touched, so
            // missing credentials leave the existing GİB data in place.
            if (string.IsNullOrEmpty(settings.ELogoUsername) || string.IsNullOrEmpty(settings.ELogoPassword))
            {
                return new SyncResultDto
                {
                    Success = false,
                    Message = "eLogo kullanıcı bilgileri eksik!"
                };
            }

            // The log object is created outside the try block so the catch block can still mark it
            // Failed and update the same record.
            var log = new SyncLog
            {
                OperationType = SyncOperationType.DownloadGbList,
                Status = SyncStatus.InProgress,
                StartedAt = DateTime.Now
            };

            try
            {
                // Sync log kaydı oluştur
                await _syncLogRepo.InsertAsync(log);

                // GİB mükellef tablolarını truncate (eski data temizle)
                await _gibUserRepo.TruncateAsync();
                await _gibAliasRepo.TruncateAsync();
                // Indexes are removed after the truncate and are rebuilt at the end only once both
                // lists have been inserted, so queries that depend on them are not indexed until
                // the whole load has finished.
                await _gibUserRepo.DropIndexesAsync();
                await _gibAliasRepo.DropIndexesAsync();

                // These counters are local variables that the async batch callbacks below capture
                // and increase. Each total therefore covers every batch the parser delivers, not
                // just the last one.
                int gbUserCount = 0, gbAliasCount = 0;
                int pkUserCount = 0, pkAliasCount = 0;

                // === GB (Gönderici Birim) ===
                Logger.Info("GB listesi indiriliyor...");
                // The GB list is downloaded to a file, and the client returns that file's path.
                // The path is only used inside the following try/finally, which deletes the file
                // whether parsing succeeds or fails.
                var gbZipPath = await _eLogoClient.GetUserListNewToFileAsync(
                    settings.ELogoUsername, settings.ELogoPassword, UserListType.GbList);

                try
                {
                    Logger.Info("GB listesi parse ediliyor...");
                    // The parser reads the ZIP for the "GB" list type, passes 100_000 as its batch
                    // argument and calls the lambda with user and alias collections. Each call is
                    // awaited, so the database writes for one batch finish before the lambda
                    // returns.
                    await _parser.ParseStreamingAsync(gbZipPath, "GB", 100_000,
                        async (users, aliases) =>
                        {
                            // The value returned by BulkInsertAsync is added to the counters. For
                            // example, batches returning 100000 and 40000 users give gbUserCount =
                            // 140000. Aliases are counted on their own, so the two totals can
                            // differ.
                            gbUserCount += await _gibUserRepo.BulkInsertAsync(users);
                            gbAliasCount += await _gibAliasRepo.BulkInsertAsync(aliases);
                        });
                }
                finally
                {
                    // ZIP işi bitince SİL
                    try { System.IO.File.Delete(gbZipPath); }
                    catch (Exception ex) { Logger.Trace(ex, "GB zip dosyası silinemedi: {Path}", gbZipPath); }
                }

                Logger.Info("GB tamamlandı: {Users} mükellef, {Aliases} etiket", gbUserCount, gbAliasCount);

                // === PK (Posta Kutusu) ===
                Logger.Info("PK listesi indiriliyor...");
                // PK rows are inserted into the same tables as the GB rows, with no truncate in
                // between. Both lists therefore sit side by side, with the list type passed to the
                // parser ("PK" here) keeping them apart.
                var pkZipPath = await _eLogoClient.GetUserListNewToFileAsync(
                    settings.ELogoUsername, settings.ELogoPassword, UserListType.PkList);

                try
                {
                    Logger.Info("PK listesi parse ediliyor...");
                    await _parser.ParseStreamingAsync(pkZipPath, "PK", 100_000,
                        async (users, aliases) =>
                        {
                            pkUserCount += await _gibUserRepo.BulkInsertAsync(users);
                            pkAliasCount += await _gibAliasRepo.BulkInsertAsync(aliases);
                        });
                }
                finally
                {
                    try { System.IO.File.Delete(pkZipPath); }
                    catch (Exception ex) { Logger.Trace(ex, "PK zip dosyası silinemedi: {Path}", pkZipPath); }
                }

                Logger.Info("PK tamamlandı: {Users} mükellef, {Aliases} etiket", pkUserCount, pkAliasCount);
                // Indexes come back only after both the GB and PK inserts have finished. The
                // comparison queries used later run against the tables rebuilt here.
                await _gibUserRepo.CreateIndexesAsync();
                await _gibAliasRepo.CreateIndexesAsync();

                // Sync log güncelle
                int totalUsers = gbUserCount + pkUserCount;
                int totalAliases = gbAliasCount + pkAliasCount;

                // AffectedRowCount holds only the user total from both lists. Alias totals appear
                // only in the Details text and the returned message.
                log.Status = SyncStatus.Completed;
                log.CompletedAt = DateTime.Now;
                log.AffectedRowCount = totalUsers;
                log.Details = $"GB: {gbUserCount} mükellef/{gbAliasCount} etiket, PK: {pkUserCount} mükellef/{pkAliasCount} etiket";
                await _syncLogRepo.UpdateAsync(log);

                var message = $"{totalUsers} mükellef, {totalAliases} etiket indirildi.";
                Logger.Info(message);
                return new SyncResultDto { Success = true, TotalDownloaded = totalUsers, Message = message };
            }
            catch (Exception ex)
            {
                // Any exception from the truncate, download, parse, insert or index steps ends
                // here. The log update is wrapped in its own try, so a failure to write the log
                // does not replace the original error in the returned message.
                log.Status = SyncStatus.Failed;
                log.CompletedAt = DateTime.Now;
                log.ErrorMessage = ex.Message;
                try { await _syncLogRepo.UpdateAsync(log); }
                catch (Exception logEx) { Logger.Trace(logEx, "Sync log güncellenemedi."); }

                Logger.Error(ex, "Mükellef listesi indirme hatası.");
                return new SyncResultDto { Success = false, Message = $"İndirme hatası: {ex.Message}" };
            }
        }

        /// <summary>
        /// Firma tablosundaki carileri GİB listesiyle eşleştirip farkları bulur ve günceller.
        /// </summary>
        public async Task<SyncResultDto> CompareAndUpdateClCardAsync()
        {
            // Settings are read before any log row is created, so the two guard checks below
            // return without leaving an InProgress record.
            var settings = _connectionManager.Load();

            // Hangi firmaların güncelleneceğini belirle
            var selectedFirms = settings.FirmConfigs?.Where(f => f.IsSelected).ToList();
            // selectedFirms is null when FirmConfigs is null, because of the ?. operator, and it
            // is empty when no firm is marked IsSelected. Both cases return the same message.
            if (selectedFirms == null || selectedFirms.Count == 0)
            {
                return new SyncResultDto { Success = false, Message = "Seçili firma yok!" };
            }

            // GİB listesi dolu mu kontrol et
            var gibCount = await _gibUserRepo.GetCountAsync();
            // An empty user table means the comparison would have nothing to match against, so the
            // method stops. A count of zero can follow a download that inserted no rows.
            if (gibCount == 0)
            {
                return new SyncResultDto { Success = false, Message = "GİB mükellef listesi boş! Önce listeyi indirin." };
            }

            // Sync log kaydı oluştur
            var log = new SyncLog
            {
                OperationType = SyncOperationType.CompareAndUpdate,
                Status = SyncStatus.InProgress,
                StartedAt = DateTime.Now
            };

            try
            {
                await _syncLogRepo.InsertAsync(log);

                // When no direction is configured, "DESC" is used, and the same string is passed
                // to the repository for every firm.
                var aliasOrder = settings.AliasOrderDirection ?? "DESC";

                // Hariç tutulanlar
                var excluded = await _excludedRepo.GetAllAsync();
                // Tax numbers are compared without regard to case. Duplicate tax numbers in the
                // excluded list collapse into one set entry.
                var excludedSet = new HashSet<string>(excluded.Select(e => e.TaxNumber), StringComparer.OrdinalIgnoreCase);

                var allCustomers = new List<CustomerMatchDto>();
                var allUpdates = new List<CustomerMatchDto>();
                int totalSkipped = 0;

                foreach (var firm in selectedFirms)
                {
                    Logger.Info("Firma {No} ({Name}) karşılaştırılıyor...", firm.FirmaNo, firm.FirmaAdi);

                    // ToList materializes the results because the list is looped over, counted and
                    // added to the combined results below.
                    var customers = (await _clCardRepo.GetComparisonResultsAsync(firm.FirmaNo, aliasOrder)).ToList();

                    // Hariç tutulanları filtrele + firma bazlı sync ayarları
                    int skipped = 0;
                    var updates = new List<CustomerMatchDto>();
                    foreach (var c in customers)
                    {
                        // Excluded rows are counted in skipped and still go into allCustomers
                        // through AddRange below, but their NeedsUpdate and firm flags are not set
                        // in this loop.
                        if (excludedSet.Contains(c.TaxNumber))
                        {
                            skipped++;
                            continue;
                        }

                        // The firm's flags are copied onto each row so ExportComparisonReport can
                        // decide which sections to print without access to the firm configuration.
                        c.FirmSyncEInvoice = firm.SyncEInvoice;
                        c.FirmSyncEDespatch = firm.SyncEDespatch;

                        // Labels are compared with null treated as "", so a card holding null and
                        // a GİB value of "" count as equal. A change in the accept flag alone is
                        // enough: for example, CurrentAcceptEInv 0 against NewAcceptEInv 1 sets
                        // needs to true.
                        bool needs = false;
                        if (firm.SyncEInvoice)
                        {
                            needs = c.CurrentAcceptEInv != c.NewAcceptEInv
                                 || (c.CurrentSenderLabel ?? "") != (c.NewSenderLabel ?? "")
                                 || (c.CurrentPostLabel ?? "") != (c.NewPostLabel ?? "");
                        }
                        if (firm.SyncEDespatch)
                        {
                            // The e-despatch checks are joined to any earlier result with ||, so a
                            // difference in either group marks the row. If the firm syncs neither
                            // group, needs stays false and only a title difference can mark the
                            // row.
                            needs = needs || c.CurrentAcceptEDesp != c.NewAcceptEDesp
                                 || (c.CurrentSenderLabelDesp ?? "") != (c.NewSenderLabelDesp ?? "")
                                 || (c.CurrentPostLabelDesp ?? "") != (c.NewPostLabelDesp ?? "");
                        }

                        c.NeedsUpdate = needs;
                        // The title is checked only when UpdateCustomerTitle is on and GİB
                        // supplies a non-empty title. Both sides are trimmed first: "ABC " against
                        // "ABC" needs no update, while "ABC" against "ABC LTD" does.
                        c.TitleNeedsUpdate = settings.UpdateCustomerTitle
                            && !string.IsNullOrEmpty(c.GibTitle)
                            && (c.CurrentTitle ?? "").Trim() != (c.GibTitle ?? "").Trim();
                        if (c.TitleNeedsUpdate) c.NeedsUpdate = true;

                        if (c.NeedsUpdate) updates.Add(c);
                    }

                    // Farkları güncelle
                    if (updates.Count > 0)
                    {
                        // The repository is called only when at least one row differs. The title
                        // flag and target field from the settings are passed along, so it receives
                        // the same options for every firm.
                        await _clCardRepo.BatchUpdateEInvoiceFieldsAsync(
                            firm.FirmaNo, updates, settings.UpdateCustomerTitle, settings.TitleTargetField);
                    }

                    totalSkipped += skipped;
                    allCustomers.AddRange(customers);
                    allUpdates.AddRange(updates);
                    Logger.Info("Firma {No}: {Total} cari, {Updates} güncellenecek, {Skipped} haric.", firm.FirmaNo, customers.Count, updates.Count, skipped);
                }

                // LastCompareResults is replaced only after every firm has been processed. If any
                // firm throws, the previous results remain.
                LastCompareResults = allCustomers;

                // Rapor dosyasına yaz
                var reportDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                // The report goes to the desktop when that folder exists. Otherwise it goes to a
                // Reports folder under the application base directory, which is created if
                // missing.
                if (string.IsNullOrEmpty(reportDir) || !System.IO.Directory.Exists(reportDir))
                    reportDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Reports");
                if (!System.IO.Directory.Exists(reportDir))
                    System.IO.Directory.CreateDirectory(reportDir);
                // The timestamp in the file name runs down to the second, so each run normally
                // writes a new file rather than overwriting an earlier report.
                var reportPath = System.IO.Path.Combine(reportDir, $"MukellefKontrol_Rapor_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
                ExportComparisonReport(reportPath, allCustomers, allUpdates, totalSkipped);

                // Log güncelle
                log.Status = SyncStatus.Completed;
                log.CompletedAt = DateTime.Now;
                // Unlike the download log, AffectedRowCount here is the number of rows that
                // differed across all firms. It is not the number of customers compared.
                log.AffectedRowCount = allUpdates.Count;
                log.Details = $"{selectedFirms.Count} firma, Toplam: {allCustomers.Count}, Güncellenecek: {allUpdates.Count}, Hariç: {totalSkipped}";
                await _syncLogRepo.UpdateAsync(log);

                var message = $"{selectedFirms.Count} firma işlendi. {allUpdates.Count} cari güncellendi, {totalSkipped} hariç tutuldu. (Toplam Cari: {allCustomers.Count})";
                Logger.Info(message);

                return new SyncResultDto
                {
                    Success = true,
                    TotalUpdated = allUpdates.Count,
                    TotalSkipped = totalSkipped,
                    Message = message
                };
            }
            catch (Exception ex)
            {
                log.Status = SyncStatus.Failed;
                log.CompletedAt = DateTime.Now;
                log.ErrorMessage = ex.Message;
                try { await _syncLogRepo.UpdateAsync(log); }
                catch (Exception logEx) { Logger.Trace(logEx, "Sync log güncellenemedi."); }

                Logger.Error(ex, "Cari kart karşılaştırma hatası.");
                return new SyncResultDto { Success = false, Message = $"Güncelleme hatası: {ex.Message}" };
            }
        }

        /// <summary>
        /// Tam senkronizasyon: İndir + Karşılaştır + Güncelle
        /// </summary>
        public async Task<SyncResultDto> RunFullSyncAsync()
        {
            // The comparison runs only when the download succeeded. Otherwise the download's
            // result is returned unchanged, with TotalUpdated and TotalSkipped left at their
            // defaults.
            var downloadResult = await DownloadAndStoreGibListAsync();
            if (!downloadResult.Success)
                return downloadResult;

            var compareResult = await CompareAndUpdateClCardAsync();

            // Success comes from the comparison step alone, since reaching this point already
            // means the download succeeded. The two messages are joined with " | ".
            return new SyncResultDto
            {
                Success = compareResult.Success,
                TotalDownloaded = downloadResult.TotalDownloaded,
                TotalUpdated = compareResult.TotalUpdated,
                TotalSkipped = compareResult.TotalSkipped,
                Message = $"İndirme: {downloadResult.Message} | Güncelleme: {compareResult.Message}"
            };
        }

        /// <summary>
        /// Son sync'ten bu yana yeni eklenen carileri kontrol eder.
        /// Sadece gerekiyorsa günceller.
        /// </summary>
        public async Task<SyncResultDto> CheckNewCustomersAsync(string firmaNo)
        {
            try
            {
                // A null result means no completed sync was found. The method then stops before
                // loading settings or querying cards.
                var lastSyncTime = await _syncLogRepo.GetLastCompletedSyncTimeAsync();
                if (lastSyncTime == null)
                {
                    return new SyncResultDto
                    {
                        Success = false,
                        Message = "Henüz hiç sync yapılmamış. Önce tam senkronizasyon çalıştırın."
                    };
                }

                var settings = _connectionManager.Load();
                var aliasOrder = settings.AliasOrderDirection ?? "DESC";

                Logger.Info("Firma {No}: Son sync'ten ({Since:dd.MM.yyyy HH:mm}) bu yana yeni cariler kontrol ediliyor...", firmaNo, lastSyncTime.Value);

                // Yeni eklenen carileri getir
                var newCustomers = (await _clCardRepo.GetNewCustomersSinceAsync(firmaNo, lastSyncTime.Value, aliasOrder)).ToList();

                // When there are no new cards, the method returns success before loading the
                // excluded list or calling the update.
                if (newCustomers.Count == 0)
                {
                    return new SyncResultDto { Success = true, Message = "Yeni cari bulunamadı." };
                }

                // Hariç tutulanları filtrele
                var excluded = await _excludedRepo.GetAllAsync();
                var excludedSet = new HashSet<string>(excluded.Select(e => e.TaxNumber), StringComparer.OrdinalIgnoreCase);

                // Sadece gerekiyorsa güncelle
                var updates = new List<CustomerMatchDto>();
                foreach (var c in newCustomers)
                {
                    // Excluded tax numbers are skipped silently here. Unlike the full comparison,
                    // they are not counted or reported.
                    if (excludedSet.Contains(c.TaxNumber)) continue;

                    // Both the e-invoice and e-despatch groups are compared here regardless of any
                    // firm flags, with null labels treated as "". The title comparison from the
                    // full run is not applied.
                    c.NeedsUpdate = c.CurrentAcceptEInv != c.NewAcceptEInv
                                 || (c.CurrentSenderLabel ?? "") != (c.NewSenderLabel ?? "")
                                 || (c.CurrentPostLabel ?? "") != (c.NewPostLabel ?? "")
                                 || c.CurrentAcceptEDesp != c.NewAcceptEDesp
                                 || (c.CurrentSenderLabelDesp ?? "") != (c.NewSenderLabelDesp ?? "")
                                 || (c.CurrentPostLabelDesp ?? "") != (c.NewPostLabelDesp ?? "");

                    if (c.NeedsUpdate)
                        updates.Add(c);
                }

                int updated = 0;
                if (updates.Count > 0)
                {
                    // updated takes the count returned by the batch update, not updates.Count. The
                    // message can therefore show fewer updated rows than differing rows.
                    updated = await _clCardRepo.BatchUpdateEInvoiceFieldsAsync(
                        firmaNo, updates,
                        settings.UpdateCustomerTitle, settings.TitleTargetField);
                }

                var message = $"{newCustomers.Count} yeni cari bulundu, {updated} güncellendi.";
                Logger.Info("Firma {No}: {Msg}", firmaNo, message);

                return new SyncResultDto
                {
                    Success = true,
                    TotalUpdated = updated,
                    Message = message
                };
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Yeni cari kontrol hatası (Firma {No}).", firmaNo);
                return new SyncResultDto { Success = false, Message = $"Hata: {ex.Message}" };
            }
        }

        /// <summary>Compare sonuçlarını metin dosyasına yaz</summary>
        private void ExportComparisonReport(string path, List<CustomerMatchDto> allCustomers,
            List<CustomerMatchDto> updates, int skipped)
        {
            try
            {
                // Passing false overwrites any existing file at this path. The file is written as
                // UTF-8 so the Turkish headings and the arrows are kept.
                using (var writer = new System.IO.StreamWriter(path, false, System.Text.Encoding.UTF8))
                {
                    writer.WriteLine("=================================================================");
                    writer.WriteLine("  LORRIRIA Mükellef Kontrol — Karşılaştırma Raporu");
                    writer.WriteLine($"  Tarih: {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
                    writer.WriteLine("=================================================================");
                    writer.WriteLine();
                    writer.WriteLine($"  Toplam Cari: {allCustomers.Count}");
                    writer.WriteLine($"  Güncellenecek: {updates.Count}");
                    writer.WriteLine($"  Hariç Tutulan: {skipped}");
                    // Excluded rows are inside allCustomers, so they are subtracted along with the
                    // updates. For example, 100 customers with 15 updates and 10 excluded gives
                    // 75.
                    writer.WriteLine($"  Değişiklik Yok: {allCustomers.Count - updates.Count - skipped}");
                    writer.WriteLine();
                    writer.WriteLine("=================================================================");
                    writer.WriteLine("  GÜNCELLENECEK CARİLER");
                    writer.WriteLine("=================================================================");
                    writer.WriteLine();

                    int idx = 0;
                    foreach (var c in updates)
                    {
                        idx++;
                        writer.WriteLine($"--- {idx}. {c.Code} — {c.CurrentTitle} ---");
                        writer.WriteLine($"  VKN/TCKNO        : {c.TaxNumber}");
                        // The sections shown follow the firm flags copied onto each row during
                        // comparison. A row marked only by a title change still lists every
                        // section its firm syncs.
                        if (c.FirmSyncEInvoice)
                        {
                            writer.WriteLine($"  -- e-Fatura --");
                            writer.WriteLine($"  ACCEPTEINV       : {c.CurrentAcceptEInv} → {c.NewAcceptEInv}");
                            writer.WriteLine($"  SENDERLABELCODE  : [{c.CurrentSenderLabel}] → [{c.NewSenderLabel}]");
                            writer.WriteLine($"  POSTLABELCODE    : [{c.CurrentPostLabel}] → [{c.NewPostLabel}]");
                        }
                        if (c.FirmSyncEDespatch)
                        {
                            writer.WriteLine($"  -- e-İrsaliye --");
                            writer.WriteLine($"  ACCEPTEDESP      : {c.CurrentAcceptEDesp} → {c.NewAcceptEDesp}");
                            writer.WriteLine($"  SENDERLABELDESP  : [{c.CurrentSenderLabelDesp}] → [{c.NewSenderLabelDesp}]");
                            writer.WriteLine($"  POSTLABELDESP    : [{c.CurrentPostLabelDesp}] → [{c.NewPostLabelDesp}]");
                        }
                        // This line appears only when a title difference was detected, and it
                        // shows the current card title next to the GİB title.
                        if (c.TitleNeedsUpdate)
                            writer.WriteLine($"  -- Ünvan: [{c.CurrentTitle}] → [{c.GibTitle}]");
                        writer.WriteLine();
                    }

                    writer.WriteLine("=================================================================");
                    writer.WriteLine("  RAPOR SONU");
                    writer.WriteLine("=================================================================");
                }
                Logger.Info("Rapor yazıldı: {Path}", path);
            }
            catch (Exception ex)
            {
                // Errors while writing the report are only logged as warnings.
                // CompareAndUpdateClCardAsync still completes its log and returns success after
                // the updates have been applied.
                Logger.Warn(ex, "Rapor dosyası yazılamadı: {Path}", path);
            }
        }
    }
}
