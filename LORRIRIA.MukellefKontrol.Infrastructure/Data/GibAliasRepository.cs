/*
 * Writes and reads the LORRIRIA_MukellefAlias table in SQL Server. BulkInsertAsync stages the
 * aliases in an in-memory DataTable and streams it with SqlBulkCopy, the queries map rows to
 * GibAlias through Dapper, and the remaining methods empty the table or drop and rebuild its two
 * nonclustered indexes. Each method takes its own connection from the shared IConnectionManager
 * and disposes it, so no state is held between calls. The index methods check sys.indexes first,
 * so each runs without error whether the indexes exist or not.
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

public class GibAliasRepository : IGibAliasRepository
{
    private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
    private readonly IConnectionManager _cm;

    public GibAliasRepository(IConnectionManager connectionManager) => _cm = connectionManager;

    public async Task<int> BulkInsertAsync(IEnumerable<GibAlias> aliases)
    {
        // The input is enumerated once, and an empty list returns 0 without opening a connection.
        var list = aliases.ToList();
        if (list.Count == 0) return 0;

        var dt = new DataTable();
        dt.Columns.Add("Identifier", typeof(string));
        dt.Columns.Add("AliasName", typeof(string));
        dt.Columns.Add("AliasType", typeof(string));
        dt.Columns.Add("CreationTime", typeof(DateTime));
        dt.Columns.Add("DeletionTime", typeof(DateTime));
        dt.Columns.Add("DownloadedAt", typeof(DateTime));

        foreach (var r in list)
        {
            // Rows.Add fills columns by position, so the argument order must match the columns
            // added above. A CreationTime equal to default(DateTime) becomes NULL, as does a
            // missing DeletionTime, while DownloadedAt is sent unchanged.
            dt.Rows.Add(
                r.Identifier, r.AliasName, r.AliasType,
                r.CreationTime == DateTime.MinValue ? DBNull.Value : r.CreationTime,
                r.DeletionTime.HasValue ? r.DeletionTime.Value : DBNull.Value,
                r.DownloadedAt);
        }

        // Throws InvalidCastException unless the manager returns a
        // System.Data.SqlClient.SqlConnection. Unlike the Dapper calls, SqlBulkCopy needs the
        // connection already open.
        using (var conn = (System.Data.SqlClient.SqlConnection)_cm.CreateConnection())
        {
            await conn.OpenAsync();
            // No external transaction is given, so batches commit as they go. For example, 250,000
            // rows are sent as batches of 100,000, 100,000 and 50,000, and a failure can leave
            // earlier batches in the table. TableLock holds a bulk update lock for the whole copy.
            using var bulk = new System.Data.SqlClient.SqlBulkCopy(conn, System.Data.SqlClient.SqlBulkCopyOptions.TableLock, null)
            {
                DestinationTableName = "LORRIRIA_MukellefAlias",
                BatchSize = 100_000,
                BulkCopyTimeout = 300
            };
            // Mapping by name matters because SqlBulkCopy otherwise matches columns by ordinal,
            // and the table has an Id column that the DataTable does not carry.
            bulk.ColumnMappings.Add("Identifier", "Identifier");
            bulk.ColumnMappings.Add("AliasName", "AliasName");
            bulk.ColumnMappings.Add("AliasType", "AliasType");
            bulk.ColumnMappings.Add("CreationTime", "CreationTime");
            bulk.ColumnMappings.Add("DeletionTime", "DeletionTime");
            bulk.ColumnMappings.Add("DownloadedAt", "DownloadedAt");
            await bulk.WriteToServerAsync(dt);
        }

        Logger.Info("LORRIRIA_MukellefAlias: {Count} satır eklendi.", list.Count);
        return list.Count;
    }

    public async Task<IEnumerable<GibAlias>> GetByIdentifierAsync(string identifier)
    {
        using var conn = _cm.CreateConnection();
        return await conn.QueryAsync<GibAlias>(
            @"SELECT Id, Identifier, AliasName, AliasType, CreationTime, DeletionTime, DownloadedAt
                      FROM LORRIRIA_MukellefAlias WHERE Identifier = @Identifier", new { Identifier = identifier });
    }

    public async Task<IEnumerable<GibAlias>> GetAllAsync()
    {
        using var conn = _cm.CreateConnection();
        return await conn.QueryAsync<GibAlias>(
            @"SELECT Id, Identifier, AliasName, AliasType, CreationTime, DeletionTime, DownloadedAt
                      FROM LORRIRIA_MukellefAlias");
    }

    public async Task TruncateAsync()
    {
        using var conn = _cm.CreateConnection();
        await conn.ExecuteAsync("TRUNCATE TABLE LORRIRIA_MukellefAlias");
        Logger.Info("LORRIRIA_MukellefAlias truncated.");
    }

    public async Task DropIndexesAsync()
    {
        const string sql = @"
                IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_LORRIRIA_MukellefAlias_Identifier' AND object_id = OBJECT_ID('LORRIRIA_MukellefAlias'))
                    DROP INDEX IX_LORRIRIA_MukellefAlias_Identifier ON LORRIRIA_MukellefAlias;
                IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_LORRIRIA_MukellefAlias_Comparison' AND object_id = OBJECT_ID('LORRIRIA_MukellefAlias'))
                    DROP INDEX IX_LORRIRIA_MukellefAlias_Comparison ON LORRIRIA_MukellefAlias;";
        using var conn = _cm.CreateConnection();
        await conn.ExecuteAsync(sql);
        Logger.Info("LORRIRIA_MukellefAlias indexes dropped.");
    }

    /// <summary>
    /// The 300-second timeout allows for scanning the whole table. The Comparison key orders rows
    /// by AliasType, DeletionTime and Identifier, with the newest CreationTime first. AliasName is
    /// included so that reads of those columns need no table lookup.
    /// </summary>
    public async Task CreateIndexesAsync()
    {
        const string sql = @"
                IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_LORRIRIA_MukellefAlias_Identifier' AND object_id = OBJECT_ID('LORRIRIA_MukellefAlias'))
                    CREATE NONCLUSTERED INDEX IX_LORRIRIA_MukellefAlias_Identifier ON LORRIRIA_MukellefAlias (Identifier);
                IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_LORRIRIA_MukellefAlias_Comparison' AND object_id = OBJECT_ID('LORRIRIA_MukellefAlias'))
                    CREATE NONCLUSTERED INDEX IX_LORRIRIA_MukellefAlias_Comparison ON LORRIRIA_MukellefAlias (AliasType, DeletionTime, Identifier, CreationTime DESC) INCLUDE (AliasName);";
        using var conn = _cm.CreateConnection();
        await conn.ExecuteAsync(sql, commandTimeout: 300);
        Logger.Info("LORRIRIA_MukellefAlias indexes created.");
    }
}
