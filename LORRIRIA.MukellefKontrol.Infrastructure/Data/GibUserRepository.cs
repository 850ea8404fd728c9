/*
 * Manages the LORRIRIA_MukellefList table of GibUser rows. BulkInsertAsync copies a DataTable
 * built from the users with SqlBulkCopy, and Dapper queries read all rows, one row by Identifier,
 * or the row count. The other methods truncate the table and drop or recreate its indexes. Every
 * call opens and disposes its own connection from IConnectionManager. Index statements are wrapped
 * in sys.indexes existence checks, so dropping absent indexes or creating present ones does
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using LORRIRIA.MukellefKontrol.Core.Entities;
using LORRIRIA.MukellefKontrol.Core.Interfaces;
using NLog;

namespace LORRIRIA.MukellefKontrol.Infrastructure.Data;

public class GibUserRepository : IGibUserRepository
{
    private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
    private readonly IConnectionManager _cm;

    public GibUserRepository(IConnectionManager connectionManager) => _cm = connectionManager;

    public async Task<int> BulkInsertAsync(IEnumerable<GibUser> users)
    {
        // Materialised once, and an empty input returns 0 before any connection is made.
        var list = users.ToList();
        if (list.Count == 0) return 0;

        var dt = new DataTable();
        dt.Columns.Add("Identifier", typeof(string));
        dt.Columns.Add("Title", typeof(string));
        dt.Columns.Add("Type", typeof(string));
        dt.Columns.Add("FirstCreationTime", typeof(DateTime));
        dt.Columns.Add("AccountType", typeof(string));
        dt.Columns.Add("DownloadedAt", typeof(DateTime));

        foreach (var r in list)
        {
            // Values go in by column position. A FirstCreationTime equal to default(DateTime) is
            // stored as NULL, and the other values pass unchanged.
            dt.Rows.Add(
                r.Identifier, r.Title, r.Type,
                r.FirstCreationTime == DateTime.MinValue ? DBNull.Value : r.FirstCreationTime,
                r.AccountType, r.DownloadedAt);
        }

        // The cast fails with InvalidCastException for any connection type other than
        // System.Data.SqlClient.SqlConnection, and SqlBulkCopy requires the connection opened
        // first.
        using (var conn = (System.Data.SqlClient.SqlConnection)_cm.CreateConnection())
        {
            await conn.OpenAsync();
            // With a bulk update lock and no outer transaction, each 100,000-row batch commits
            // separately. A copy of 150,000 rows that fails in its second batch therefore keeps
            // the first 100,000.
            using var bulk = new System.Data.SqlClient.SqlBulkCopy(conn, System.Data.SqlClient.SqlBulkCopyOptions.TableLock, null)
            {
                DestinationTableName = "LORRIRIA_MukellefList",
                BatchSize = 100_000,
                BulkCopyTimeout = 300
            };
            // Explicit name mappings stop the copy from matching by ordinal, since the table's Id
            // column is absent from the DataTable.
            bulk.ColumnMappings.Add("Identifier", "Identifier");
            bulk.ColumnMappings.Add("Title", "Title");
            bulk.ColumnMappings.Add("Type", "Type");
            bulk.ColumnMappings.Add("FirstCreationTime", "FirstCreationTime");
            bulk.ColumnMappings.Add("AccountType", "AccountType");
            bulk.ColumnMappings.Add("DownloadedAt", "DownloadedAt");
            await bulk.WriteToServerAsync(dt);
        }

        Logger.Info("LORRIRIA_MukellefList: {Count} satır eklendi.", list.Count);
        return list.Count;
    }

    public async Task TruncateAsync()
    {
        using var conn = _cm.CreateConnection();
        await conn.ExecuteAsync("TRUNCATE TABLE LORRIRIA_MukellefList");
        Logger.Info("LORRIRIA_MukellefList truncated.");
    }

    public async Task DropIndexesAsync()
    {
        const string sql = @"
                IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_LORRIRIA_MukellefList_Identifier' AND object_id = OBJECT_ID('LORRIRIA_MukellefList'))
                    DROP INDEX IX_LORRIRIA_MukellefList_Identifier ON LORRIRIA_MukellefList;
                IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_LORRIRIA_MukellefList_Comparison' AND object_id = OBJECT_ID('LORRIRIA_MukellefList'))
                    DROP INDEX IX_LORRIRIA_MukellefList_Comparison ON LORRIRIA_MukellefList;";
        using var conn = _cm.CreateConnection();
        await conn.ExecuteAsync(sql);
        Logger.Info("LORRIRIA_MukellefList indexes dropped.");
    }

    /// <summary>
    /// The Comparison index keys on Identifier, then Id descending, and includes Title, so the
    /// highest Id per Identifier is found first without a table lookup. The long timeout covers the
    /// full scan.
    /// </summary>
    public async Task CreateIndexesAsync()
    {
        const string sql = @"
                IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_LORRIRIA_MukellefList_Identifier' AND object_id = OBJECT_ID('LORRIRIA_MukellefList'))
                    CREATE NONCLUSTERED INDEX IX_LORRIRIA_MukellefList_Identifier ON LORRIRIA_MukellefList (Identifier);
                IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_LORRIRIA_MukellefList_Comparison' AND object_id = OBJECT_ID('LORRIRIA_MukellefList'))
                    CREATE NONCLUSTERED INDEX IX_LORRIRIA_MukellefList_Comparison ON LORRIRIA_MukellefList (Identifier, Id DESC) INCLUDE (Title);";
        using var conn = _cm.CreateConnection();
        await conn.ExecuteAsync(sql, commandTimeout: 300);
        Logger.Info("LORRIRIA_MukellefList indexes created.");
    }

    public async Task<IEnumerable<GibUser>> GetAllAsync()
    {
        using var conn = _cm.CreateConnection();
        return await conn.QueryAsync<GibUser>("SELECT Id, Identifier, Title, Type, FirstCreationTime, AccountType, DownloadedAt FROM LORRIRIA_MukellefList");
    }

    public async Task<int> GetCountAsync()
    {
        using var conn = _cm.CreateConnection();
        return await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM LORRIRIA_MukellefList");
    }

    /// <summary>
    /// TOP 1 has no ORDER BY, so when Identifiers are duplicated SQL Server does not define which
    /// row comes back. No match yields null.
    /// </summary>
    public async Task<GibUser?> GetByIdentifierAsync(string identifier)
    {
        using var conn = _cm.CreateConnection();
        return await conn.QueryFirstOrDefaultAsync<GibUser>(
            "SELECT TOP 1 Id, Identifier, Title, Type, FirstCreationTime, AccountType, DownloadedAt FROM LORRIRIA_MukellefList WHERE Identifier = @Identifier",
            new { Identifier = identifier });
    }
}
