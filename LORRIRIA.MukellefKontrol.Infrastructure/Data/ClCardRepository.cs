/*
 * Reads firm settings from L_CAPIFIRM and reads or updates customer cards in per-firm tables named
 * LG_<firm>_CLCARD, using Dapper. Every per-firm method first passes the firm number through
 * BuildTableName, and the resulting name is pasted into the SQL text. The two comparison queries
 * join each card with LORRIRIA_MukellefList and LORRIRIA_MukellefAlias to work out proposed
 * e-Fatura and e-İrsaliye flags and labels, returned as CustomerMatchDto rows.
 * BatchUpdateEInvoiceFieldsAsync later writes back only the rows marked NeedsUpdate, inside one
 * transaction. Each method creates and disposes its own connection from the shared connection
 * manager.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dapper;
using NLog;
using LORRIRIA.MukellefKontrol.Core.DTOs;
using LORRIRIA.MukellefKontrol.Core.Entities;
using LORRIRIA.MukellefKontrol.Core.Interfaces;

namespace LORRIRIA.MukellefKontrol.Infrastructure.Data
{
    public class ClCardRepository : IClCardRepository
    {
        /// <summary>
        /// Static, so every instance of the repository writes through the same class logger.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Connection factory only: no connection is kept between calls, because each method
        /// creates one in a using block and disposes it on return.
        /// </summary>
        private readonly IConnectionManager _cm;

        public ClCardRepository(IConnectionManager connectionManager)
        {
            _cm = connectionManager;
        }

        /// <summary>
        /// Returns only firms whose ACCEPTEINV is 1, ordered by NR, with every firm marked as
        /// selected.
        /// </summary>
        public async Task<List<FirmSyncConfig>> GetAvailableFirmsAsync()
        {
            // NR is cast to text so the padding below can be done in C#, and the ISNULL(...,0)
            // defaults keep null flag columns from reaching the int properties of CapiFirmRow.
            const string sql = @"SELECT
                    CAST(NR AS VARCHAR(10)) AS FirmaNo,
                    NAME AS FirmaAdi,
                    ISNULL(ACCEPTEINV, 0) AS AcceptEInv,
                    ISNULL(USEEARCHIVE, 0) AS UseEArchive,
                    ISNULL(USEEDESPATCH, 0) AS UseEDespatch
                FROM L_CAPIFIRM
                WHERE ACCEPTEINV = 1
                ORDER BY NR";

            // The connection is not opened here because Dapper opens a closed connection for the
            // query and closes it again afterwards.
            using var conn = _cm.CreateConnection();
            var rows = await conn.QueryAsync<CapiFirmRow>(sql);
            var list = new List<FirmSyncConfig>();
            foreach (var row in rows)
            {
                // FirmaNo is trimmed and left-padded to three digits: NR 5 becomes "005" and 12
                // becomes "012", while "1234" stays as it is. BuildTableName later turns "005"
                // into LG_005_CLCARD. SyncEInvoice is always true here because the WHERE clause
                // admits only ACCEPTEINV = 1. The other two flags are true only when the column
                // value is exactly 1.
                list.Add(new FirmSyncConfig
                {
                    FirmaNo = (row.FirmaNo ?? "").Trim().PadLeft(3, '0'),
                    FirmaAdi = (row.FirmaAdi ?? "").Trim(),
                    IsSelected = true,
                    SyncEInvoice = row.AcceptEInv == 1,
                    SyncEArchive = row.UseEArchive == 1,
                    SyncEDespatch = row.UseEDespatch == 1
                });
            }
            Logger.Info("L_CAPIFIRM: {Count} firma bulundu (ACCEPTEINV=1).", list.Count);
            return list;
        }

        /// <summary>
        /// Returns the current e-invoice fields only. DTO properties that are not in the select
        /// list are not set by this query.
        /// </summary>
        public async Task<IEnumerable<CustomerMatchDto>> GetCustomersWithTaxInfoAsync(string firmaNo)
        {
            var table = BuildTableName(firmaNo);
            // The table name has to be interpolated because SQL parameters cannot stand for
            // identifiers, so only BuildTableName's digit check limits that text. TaxNumber takes
            // TAXNR when it is non-empty and otherwise TCKNO. For example, TAXNR NULL and TCKNO
            // '12345678901' gives '12345678901'. Cards where both are empty or null are left out.
            var sql = $@"SELECT LOGICALREF AS ClCardRef,
                                CODE AS Code,
                                CASE WHEN ISNULL(TAXNR,'') != '' THEN TAXNR ELSE TCKNO END AS TaxNumber,
                                DEFINITION_ AS CurrentTitle,
                                ISNULL(ACCEPTEINV, 0) AS CurrentAcceptEInv,
                                ISNULL(SENDERLABELCODE, '') AS CurrentSenderLabel,
                                ISNULL(POSTLABELCODE, '') AS CurrentPostLabel,
                                ISNULL(EINVOICEID, '') AS CurrentEInvoiceId
                         FROM {table}
                         WHERE ISNULL(TAXNR,'') != '' OR ISNULL(TCKNO,'') != ''";

            using var conn = _cm.CreateConnection();
            var result = await conn.QueryAsync<CustomerMatchDto>(sql);
            // The logged count is the number of rows the buffered query returned.
            Logger.Info("{Table}: {Count} cari kart okundu.", table, result.AsList().Count);
            return result;
        }

        /// <summary>
        /// Updates one card by LOGICALREF and returns the affected-row count, which is 0 when no
        /// card has that reference. Null labels and ids are written as empty strings. The despatch
        /// columns are not touched.
        /// </summary>
        public async Task<int> UpdateEInvoiceFieldsAsync(string firmaNo, int logicalRef, short acceptEInv, string senderLabel, string postLabel, string eInvoiceId)
        {
            var table = BuildTableName(firmaNo);
            var sql = $@"UPDATE {table}
                         SET ACCEPTEINV = @AcceptEInv,
                             SENDERLABELCODE = @SenderLabel,
                             POSTLABELCODE = @PostLabel,
                             EINVOICEID = @EInvoiceId
                         WHERE LOGICALREF = @LogicalRef";

            using var conn = _cm.CreateConnection();
            return await conn.ExecuteAsync(sql, new
            {
                LogicalRef = logicalRef,
                AcceptEInv = acceptEInv,
                SenderLabel = senderLabel ?? "",
                PostLabel = postLabel ?? "",
                EInvoiceId = eInvoiceId ?? ""
            });
        }

        /// <summary>
        /// Writes the proposed values of the NeedsUpdate rows and returns the sum of affected rows.
        /// When no row needs an update, it returns 0 without opening a connection.
        /// </summary>
        public async Task<int> BatchUpdateEInvoiceFieldsAsync(string firmaNo, IEnumerable<CustomerMatchDto> updates, bool updateTitle = false, string titleField = "DEFINITION_")
        {
            var table = BuildTableName(firmaNo);

            // Whitelist only known title columns
            if (titleField != "DEFINITION_" && titleField != "DEFINITION2")
                titleField = "DEFINITION_";

            // For example, updateTitle true with titleField "DEFINITION2" appends ", DEFINITION2 =
            // @Title" after the despatch columns. When updateTitle is false, the Title parameter
            // is still sent but the SQL does not reference it.
            var titleClause = updateTitle ? $", {titleField} = @Title" : "";
            var sql = $@"UPDATE {table}
                         SET ACCEPTEINV = @AcceptEInv,
                             SENDERLABELCODE = @SenderLabel,
                             POSTLABELCODE = @PostLabel,
                             ACCEPTEDESP = @AcceptEDesp,
                             SENDERLABELCODEDESP = @SenderLabelDesp,
                             POSTLABELCODEDESP = @PostLabelDesp{titleClause}
                         WHERE LOGICALREF = @LogicalRef";

            // The NeedsUpdate flag is decided by the DTO. The filtered list is materialised so
            // that `updates` is enumerated only once.
            var updateList = updates.Where(u => u.NeedsUpdate).ToList();
            if (updateList.Count == 0) return 0;

            int total = 0;
            // The connection is cast to SqlConnection for OpenAsync, so any other connection type
            // throws InvalidCastException. It must be opened explicitly because BeginTransaction
            // needs an open connection.
            using (var conn = (System.Data.SqlClient.SqlConnection)_cm.CreateConnection())
            {
                await conn.OpenAsync();
                using var tx = conn.BeginTransaction();
                try
                {
                    foreach (var u in updateList)
                    {
                        // The transaction is passed with every command because SqlClient rejects
                        // commands on a connection that has a pending local transaction but no
                        // transaction set on the command. A null GibTitle is written as an empty
                        // string when the title is being updated.
                        total += await conn.ExecuteAsync(sql, new
                        {
                            LogicalRef = u.ClCardRef,
                            AcceptEInv = u.NewAcceptEInv,
                            SenderLabel = u.NewSenderLabel ?? "",
                            PostLabel = u.NewPostLabel ?? "",
                            AcceptEDesp = u.NewAcceptEDesp,
                            SenderLabelDesp = u.NewSenderLabelDesp ?? "",
                            PostLabelDesp = u.NewPostLabelDesp ?? "",
                            Title = u.GibTitle ?? ""
                        }, tx);
                    }
                    // Commits only after every row has succeeded. Any exception rolls back the
                    // whole batch and is rethrown, so the log line below is skipped.
                    tx.Commit();
                }
                catch { tx.Rollback(); throw; }
            }
            Logger.Info("{Table}: {Count} cari kart güncellendi.", table, total);
            return total;
        }
        /// <summary>
        /// Tüm carileri GIB mükellef listesiyle karşılaştırır ve fark sonucu döndürür.
        /// Read-only: Hiçbir veritabanı tablosunda değişiklik yapmaz.
        /// aliasOrder: "DESC" = Z'den A'ya (varsayılan), "ASC" = A'dan Z'ye.
        /// </summary>
        public async Task<IEnumerable<CustomerMatchDto>> GetComparisonResultsAsync(string firmaNo, string aliasOrder = "DESC")
        {
            var table = BuildTableName(firmaNo);

            // CASE WHEN for effective tax number (prefer TAXNR, fallback to TCKNO)
            var effectiveTaxNrCase = "CASE WHEN ISNULL(c.TAXNR,'') != '' THEN c.TAXNR ELSE c.TCKNO END";
            // The sort order is case-insensitive and tolerates surrounding spaces: " asc " becomes
            // ASC, and anything else, including null, becomes DESC. Only these two literals are
            // ever put into the SQL.
            var orderDir = (aliasOrder?.Trim().ToUpper() == "ASC") ? "ASC" : "DESC";

            // For each alias type (GB, PK, GB_DESP, PK_DESP), the _keep join matches the card's
            // current label only if that label is still an undeleted alias of the same identifier.
            // The fallback join takes the rn = 1 alias, ordered by CreationTime in orderDir and
            // then by AliasName. ISNULL(keep, fallback) prefers the kept label. For example, a
            // card whose SENDERLABELCODE 'X' is still listed as GB keeps 'X'. If 'X' has been
            // deleted, the card gets the newest GB alias under DESC. The acceptance flag is 1 when
            // any GB or PK alias for that document type exists. The title is the alphabetically
            // first one per identifier.
            var sql = $@"
                SELECT
                    c.LOGICALREF AS ClCardRef,
                    c.CODE AS Code,
                    {effectiveTaxNrCase} AS TaxNumber,
                    c.DEFINITION_ AS CurrentTitle,
                    -- GIB title
                    ISNULL(mu.Title, '') AS GibTitle,
                    -- e-Fatura current
                    ISNULL(c.ACCEPTEINV, 0) AS CurrentAcceptEInv,
                    ISNULL(c.SENDERLABELCODE, '') AS CurrentSenderLabel,
                    ISNULL(c.POSTLABELCODE, '') AS CurrentPostLabel,
                    -- e-İrsaliye current
                    ISNULL(c.ACCEPTEDESP, 0) AS CurrentAcceptEDesp,
                    ISNULL(c.SENDERLABELCODEDESP, '') AS CurrentSenderLabelDesp,
                    ISNULL(c.POSTLABELCODEDESP, '') AS CurrentPostLabelDesp,
                    -- e-Fatura new (prefer existing CLCARD alias if still valid in GIB)
                    CASE WHEN gb_inv_keep.AliasName IS NOT NULL OR gb_inv.AliasName IS NOT NULL
                              OR pk_inv_keep.AliasName IS NOT NULL OR pk_inv.AliasName IS NOT NULL
                         THEN CAST(1 AS SMALLINT) ELSE CAST(0 AS SMALLINT) END AS NewAcceptEInv,
                    ISNULL(ISNULL(gb_inv_keep.AliasName, gb_inv.AliasName), '') AS NewSenderLabel,
                    ISNULL(ISNULL(pk_inv_keep.AliasName, pk_inv.AliasName), '') AS NewPostLabel,
                    -- e-İrsaliye new (prefer existing CLCARD alias if still valid in GIB)
                    CASE WHEN gb_desp_keep.AliasName IS NOT NULL OR gb_desp.AliasName IS NOT NULL
                              OR pk_desp_keep.AliasName IS NOT NULL OR pk_desp.AliasName IS NOT NULL
                         THEN CAST(1 AS SMALLINT) ELSE CAST(0 AS SMALLINT) END AS NewAcceptEDesp,
                    ISNULL(ISNULL(gb_desp_keep.AliasName, gb_desp.AliasName), '') AS NewSenderLabelDesp,
                    ISNULL(ISNULL(pk_desp_keep.AliasName, pk_desp.AliasName), '') AS NewPostLabelDesp
                FROM {table} c
                -- GIB user (for title)
                LEFT JOIN (
                    SELECT Identifier, Title,
                           ROW_NUMBER() OVER (PARTITION BY Identifier ORDER BY Title ASC) AS rn
                    FROM LORRIRIA_MukellefList
                ) mu ON mu.Identifier = {effectiveTaxNrCase} AND mu.rn = 1
                -- e-Fatura GB: prefer existing CLCARD alias if still valid
                LEFT JOIN LORRIRIA_MukellefAlias gb_inv_keep
                    ON gb_inv_keep.Identifier = {effectiveTaxNrCase}
                    AND gb_inv_keep.AliasType = 'GB'
                    AND gb_inv_keep.DeletionTime IS NULL
                    AND gb_inv_keep.AliasName = c.SENDERLABELCODE
                    AND ISNULL(c.SENDERLABELCODE, '') != ''
                -- e-Fatura GB: fallback
                LEFT JOIN (
                    SELECT Identifier, AliasName,
                           ROW_NUMBER() OVER (PARTITION BY Identifier ORDER BY CreationTime {orderDir}, AliasName ASC) AS rn
                    FROM LORRIRIA_MukellefAlias WHERE AliasType = 'GB' AND DeletionTime IS NULL
                ) gb_inv ON gb_inv.Identifier = {effectiveTaxNrCase} AND gb_inv.rn = 1
                -- e-Fatura PK: prefer existing CLCARD alias if still valid
                LEFT JOIN LORRIRIA_MukellefAlias pk_inv_keep
                    ON pk_inv_keep.Identifier = {effectiveTaxNrCase}
                    AND pk_inv_keep.AliasType = 'PK'
                    AND pk_inv_keep.DeletionTime IS NULL
                    AND pk_inv_keep.AliasName = c.POSTLABELCODE
                    AND ISNULL(c.POSTLABELCODE, '') != ''
                -- e-Fatura PK: fallback
                LEFT JOIN (
                    SELECT Identifier, AliasName,
                           ROW_NUMBER() OVER (PARTITION BY Identifier ORDER BY CreationTime {orderDir}, AliasName ASC) AS rn
                    FROM LORRIRIA_MukellefAlias WHERE AliasType = 'PK' AND DeletionTime IS NULL
                ) pk_inv ON pk_inv.Identifier = {effectiveTaxNrCase} AND pk_inv.rn = 1
                -- e-İrsaliye GB: prefer existing CLCARD alias if still valid
                LEFT JOIN LORRIRIA_MukellefAlias gb_desp_keep
                    ON gb_desp_keep.Identifier = {effectiveTaxNrCase}
                    AND gb_desp_keep.AliasType = 'GB_DESP'
                    AND gb_desp_keep.DeletionTime IS NULL
                    AND gb_desp_keep.AliasName = c.SENDERLABELCODEDESP
                    AND ISNULL(c.SENDERLABELCODEDESP, '') != ''
                -- e-İrsaliye GB: fallback
                LEFT JOIN (
                    SELECT Identifier, AliasName,
                           ROW_NUMBER() OVER (PARTITION BY Identifier ORDER BY CreationTime {orderDir}, AliasName ASC) AS rn
                    FROM LORRIRIA_MukellefAlias WHERE AliasType = 'GB_DESP' AND DeletionTime IS NULL
                ) gb_desp ON gb_desp.Identifier = {effectiveTaxNrCase} AND gb_desp.rn = 1
                -- e-İrsaliye PK: prefer existing CLCARD alias if still valid
                LEFT JOIN LORRIRIA_MukellefAlias pk_desp_keep
                    ON pk_desp_keep.Identifier = {effectiveTaxNrCase}
                    AND pk_desp_keep.AliasType = 'PK_DESP'
                    AND pk_desp_keep.DeletionTime IS NULL
                    AND pk_desp_keep.AliasName = c.POSTLABELCODEDESP
                    AND ISNULL(c.POSTLABELCODEDESP, '') != ''
                -- e-İrsaliye PK: fallback
                LEFT JOIN (
                    SELECT Identifier, AliasName,
                           ROW_NUMBER() OVER (PARTITION BY Identifier ORDER BY CreationTime {orderDir}, AliasName ASC) AS rn
                    FROM LORRIRIA_MukellefAlias WHERE AliasType = 'PK_DESP' AND DeletionTime IS NULL
                ) pk_desp ON pk_desp.Identifier = {effectiveTaxNrCase} AND pk_desp.rn = 1
                WHERE ISNULL(c.TAXNR,'') != '' OR ISNULL(c.TCKNO,'') != ''";

            using var conn = _cm.CreateConnection();
            // This query makes nine joins across every card, so it gets a 600 second timeout
            // instead of the default.
            var result = await conn.QueryAsync<CustomerMatchDto>(sql, commandTimeout: 600);
            Logger.Info("{Table}: {Count} cari kart karşılaştırıldı (alias order: {Order}).", table, result.AsList().Count, orderDir);
            return result;
        }

        /// <summary>
        /// CAPIBLOCK_CREATEDDATE/HOUR/MIN/SEC bilgisini kullanarak belirtilen tarihten
        /// sonra oluşturulan carileri getirir. Sync karşılaştırma işlemi için kullanılır.
        /// Performans: SQL seviyesinde filtreleme yapıldığı için çok daha hızlıdır.
        /// </summary>
        public async Task<IEnumerable<CustomerMatchDto>> GetNewCustomersSinceAsync(string firmaNo, DateTime since, string aliasOrder = "DESC")
        {
            // Uses the same projection and joins as GetComparisonResultsAsync plus a creation-time
            // filter, so changes to either query have to be made in both. Its timeout is 120
            // seconds.
            var table = BuildTableName(firmaNo);
            var effectiveTaxNrCase = "CASE WHEN ISNULL(c.TAXNR,'') != '' THEN c.TAXNR ELSE c.TCKNO END";
            var orderDir = (aliasOrder?.Trim().ToUpper() == "ASC") ? "ASC" : "DESC";

            // CAPIBLOCK_CREATEDDATE + HOUR/MIN/SEC kullanarak tam tarihten SONRA oluşturulan kayıtları filtrele
            var sinceDate = since.Date;
            // Packs the time of day in the same way as the SQL expression over
            // CAPIBLOCK_CREATEDHOUR, CAPIBLOCK_CREATEDMIN and CAPIBLOCK_CREATEDSEC. For example,
            // 14:30:15 gives 14*16777216 + 30*65536 + 15*256 = 236850944. Milliseconds are
            // dropped.
            var sinceTime = since.Hour * 16777216 + since.Minute * 65536 + since.Second * 256;

            // A card qualifies if it was created on a later date, or on a date equal to since.Date
            // with a packed time strictly greater than @SinceTime. A card created in the same
            // second as `since` is therefore excluded.
            var sql = $@"
                SELECT
                    c.LOGICALREF AS ClCardRef,
                    c.CODE AS Code,
                    {effectiveTaxNrCase} AS TaxNumber,
                    c.DEFINITION_ AS CurrentTitle,
                    ISNULL(mu.Title, '') AS GibTitle,
                    ISNULL(c.ACCEPTEINV, 0) AS CurrentAcceptEInv,
                    ISNULL(c.SENDERLABELCODE, '') AS CurrentSenderLabel,
                    ISNULL(c.POSTLABELCODE, '') AS CurrentPostLabel,
                    ISNULL(c.ACCEPTEDESP, 0) AS CurrentAcceptEDesp,
                    ISNULL(c.SENDERLABELCODEDESP, '') AS CurrentSenderLabelDesp,
                    ISNULL(c.POSTLABELCODEDESP, '') AS CurrentPostLabelDesp,
                    -- e-Fatura new (prefer existing CLCARD alias if still valid in GIB)
                    CASE WHEN gb_inv_keep.AliasName IS NOT NULL OR gb_inv.AliasName IS NOT NULL
                              OR pk_inv_keep.AliasName IS NOT NULL OR pk_inv.AliasName IS NOT NULL
                         THEN CAST(1 AS SMALLINT) ELSE CAST(0 AS SMALLINT) END AS NewAcceptEInv,
                    ISNULL(ISNULL(gb_inv_keep.AliasName, gb_inv.AliasName), '') AS NewSenderLabel,
                    ISNULL(ISNULL(pk_inv_keep.AliasName, pk_inv.AliasName), '') AS NewPostLabel,
                    -- e-İrsaliye new (prefer existing CLCARD alias if still valid in GIB)
                    CASE WHEN gb_desp_keep.AliasName IS NOT NULL OR gb_desp.AliasName IS NOT NULL
                              OR pk_desp_keep.AliasName IS NOT NULL OR pk_desp.AliasName IS NOT NULL
                         THEN CAST(1 AS SMALLINT) ELSE CAST(0 AS SMALLINT) END AS NewAcceptEDesp,
                    ISNULL(ISNULL(gb_desp_keep.AliasName, gb_desp.AliasName), '') AS NewSenderLabelDesp,
                    ISNULL(ISNULL(pk_desp_keep.AliasName, pk_desp.AliasName), '') AS NewPostLabelDesp
                FROM {table} c
                LEFT JOIN (
                    SELECT Identifier, Title,
                           ROW_NUMBER() OVER (PARTITION BY Identifier ORDER BY Title ASC) AS rn
                    FROM LORRIRIA_MukellefList
                ) mu ON mu.Identifier = {effectiveTaxNrCase} AND mu.rn = 1
                -- e-Fatura GB: prefer existing CLCARD alias if still valid
                LEFT JOIN LORRIRIA_MukellefAlias gb_inv_keep
                    ON gb_inv_keep.Identifier = {effectiveTaxNrCase}
                    AND gb_inv_keep.AliasType = 'GB'
                    AND gb_inv_keep.DeletionTime IS NULL
                    AND gb_inv_keep.AliasName = c.SENDERLABELCODE
                    AND ISNULL(c.SENDERLABELCODE, '') != ''
                -- e-Fatura GB: fallback
                LEFT JOIN (
                    SELECT Identifier, AliasName,
                           ROW_NUMBER() OVER (PARTITION BY Identifier ORDER BY CreationTime {orderDir}, AliasName ASC) AS rn
                    FROM LORRIRIA_MukellefAlias WHERE AliasType = 'GB' AND DeletionTime IS NULL
                ) gb_inv ON gb_inv.Identifier = {effectiveTaxNrCase} AND gb_inv.rn = 1
                -- e-Fatura PK: prefer existing CLCARD alias if still valid
                LEFT JOIN LORRIRIA_MukellefAlias pk_inv_keep
                    ON pk_inv_keep.Identifier = {effectiveTaxNrCase}
                    AND pk_inv_keep.AliasType = 'PK'
                    AND pk_inv_keep.DeletionTime IS NULL
                    AND pk_inv_keep.AliasName = c.POSTLABELCODE
                    AND ISNULL(c.POSTLABELCODE, '') != ''
                -- e-Fatura PK: fallback
                LEFT JOIN (
                    SELECT Identifier, AliasName,
                           ROW_NUMBER() OVER (PARTITION BY Identifier ORDER BY CreationTime {orderDir}, AliasName ASC) AS rn
                    FROM LORRIRIA_MukellefAlias WHERE AliasType = 'PK' AND DeletionTime IS NULL
                ) pk_inv ON pk_inv.Identifier = {effectiveTaxNrCase} AND pk_inv.rn = 1
                -- e-İrsaliye GB: prefer existing CLCARD alias if still valid
                LEFT JOIN LORRIRIA_MukellefAlias gb_desp_keep
                    ON gb_desp_keep.Identifier = {effectiveTaxNrCase}
                    AND gb_desp_keep.AliasType = 'GB_DESP'
                    AND gb_desp_keep.DeletionTime IS NULL
                    AND gb_desp_keep.AliasName = c.SENDERLABELCODEDESP
                    AND ISNULL(c.SENDERLABELCODEDESP, '') != ''
                -- e-İrsaliye GB: fallback
                LEFT JOIN (
                    SELECT Identifier, AliasName,
                           ROW_NUMBER() OVER (PARTITION BY Identifier ORDER BY CreationTime {orderDir}, AliasName ASC) AS rn
                    FROM LORRIRIA_MukellefAlias WHERE AliasType = 'GB_DESP' AND DeletionTime IS NULL
                ) gb_desp ON gb_desp.Identifier = {effectiveTaxNrCase} AND gb_desp.rn = 1
                -- e-İrsaliye PK: prefer existing CLCARD alias if still valid
                LEFT JOIN LORRIRIA_MukellefAlias pk_desp_keep
                    ON pk_desp_keep.Identifier = {effectiveTaxNrCase}
                    AND pk_desp_keep.AliasType = 'PK_DESP'
                    AND pk_desp_keep.DeletionTime IS NULL
                    AND pk_desp_keep.AliasName = c.POSTLABELCODEDESP
                    AND ISNULL(c.POSTLABELCODEDESP, '') != ''
                -- e-İrsaliye PK: fallback
                LEFT JOIN (
                    SELECT Identifier, AliasName,
                           ROW_NUMBER() OVER (PARTITION BY Identifier ORDER BY CreationTime {orderDir}, AliasName ASC) AS rn
                    FROM LORRIRIA_MukellefAlias WHERE AliasType = 'PK_DESP' AND DeletionTime IS NULL
                ) pk_desp ON pk_desp.Identifier = {effectiveTaxNrCase} AND pk_desp.rn = 1
                WHERE (ISNULL(c.TAXNR,'') != '' OR ISNULL(c.TCKNO,'') != '')
                  AND (c.CAPIBLOCK_CREATEDDATE > @SinceDate
                       OR (c.CAPIBLOCK_CREATEDDATE = @SinceDate
                           AND (c.CAPIBLOCK_CREATEDHOUR * 16777216 + c.CAPIBLOCK_CREATEDMIN * 65536 + c.CAPIBLOCK_CREATEDSEC * 256) > @SinceTime))";

            using var conn = _cm.CreateConnection();
            // Both values are sent as parameters, so only the table name and orderDir are part of
            // the SQL text.
            var result = await conn.QueryAsync<CustomerMatchDto>(sql, new { SinceDate = sinceDate, SinceTime = sinceTime }, commandTimeout: 120);
            Logger.Info("{Table}: {Count} yeni cari kart bulundu (son sync: {Since:dd.MM.yyyy HH:mm}).", table, result.AsList().Count, since);
            return result;
        }

        /// <summary>
        /// Accepts one to four digits and returns LG_&lt;firmaNo&gt;_CLCARD unchanged, so "5" and
        /// "005" name different tables. Null, blank or non-digit input such as "12a" throws
        /// ArgumentException before any SQL is built.
        /// </summary>
        private string BuildTableName(string firmaNo)
        {
            if (string.IsNullOrWhiteSpace(firmaNo) || !Regex.IsMatch(firmaNo, @"^\d{1,4}$"))
                throw new ArgumentException($"Geçersiz Firma No: '{firmaNo}'. Sadece rakam olmalı (1-4 hane).");
            return $"LG_{firmaNo}_CLCARD";
        }

        /// <summary>
        /// Mapping target for the L_CAPIFIRM query. Its property names match the column aliases,
        /// which Dapper uses to bind the values.
        /// </summary>
        private class CapiFirmRow
        {
            public string FirmaNo { get; set; }
            public string FirmaAdi { get; set; }
            public int AcceptEInv { get; set; }
            public int UseEArchive { get; set; }
            public int UseEDespatch { get; set; }
        }
    }
}
