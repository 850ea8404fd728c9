/*
 * Records and queries sync runs in LORRIRIA_MukellefSyncLog through Dapper, with each method on a
 * fresh connection. InsertAsync writes a run and stores the generated Id back on the SyncLog, and
 * UpdateAsync then uses that Id to rewrite the row's outcome. The other queries read the newest
 * rows by descending Id, or reset rows still left with Status 1.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using LORRIRIA.MukellefKontrol.Core.Entities;
using LORRIRIA.MukellefKontrol.Core.Interfaces;
using NLog;

namespace LORRIRIA.MukellefKontrol.Infrastructure.Data;

public class SyncLogRepository : ISyncLogRepository
{
    private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
    private readonly IConnectionManager _cm;

    public SyncLogRepository(IConnectionManager connectionManager) => _cm = connectionManager;

    public async Task<long> InsertAsync(SyncLog log)
    {
        using var conn = _cm.CreateConnection();
        // SCOPE_IDENTITY gives the identity created by this INSERT, and the cast to BIGINT lets
        // ExecuteScalarAsync<long> map it. Dapper binds the parameters from the log's properties
        // by name.
        var id = await conn.ExecuteScalarAsync<long>(
            @"INSERT INTO LORRIRIA_MukellefSyncLog (OperationType, Status, StartedAt, CompletedAt, AffectedRowCount, ErrorMessage, Details)
                                 VALUES (@OperationType, @Status, @StartedAt, @CompletedAt, @AffectedRowCount, @ErrorMessage, @Details);
                                 SELECT CAST(SCOPE_IDENTITY() AS BIGINT);", log);
        // UpdateAsync matches rows on Id, so the log needs this value before it can be updated.
        log.Id = id;
        return id;
    }

    public async Task UpdateAsync(SyncLog log)
    {
        using var conn = _cm.CreateConnection();
        await conn.ExecuteAsync(
            @"UPDATE LORRIRIA_MukellefSyncLog
                                 SET Status = @Status, CompletedAt = @CompletedAt,
                                     AffectedRowCount = @AffectedRowCount, ErrorMessage = @ErrorMessage, Details = @Details
                                 WHERE Id = @Id", log);
    }

    public async Task<IEnumerable<SyncLog>> GetRecentAsync(int count)
    {
        using var conn = _cm.CreateConnection();
        // TOP needs parentheses to take a parameter, and a count of 0 returns no rows.
        return await conn.QueryAsync<SyncLog>(
            "SELECT TOP (@Count) * FROM LORRIRIA_MukellefSyncLog ORDER BY Id DESC", new { Count = count });
    }

    public async Task<DateTime?> GetLastCompletedSyncTimeAsync()
    {
        using var conn = _cm.CreateConnection();
        // When no row matches, ExecuteScalarAsync returns null, which the nullable DateTime passes
        // through.
        return await conn.ExecuteScalarAsync<DateTime?>(
            @"SELECT TOP 1 CompletedAt FROM LORRIRIA_MukellefSyncLog
                                 WHERE OperationType IN (2, 7) AND Status = 2 AND CompletedAt IS NOT NULL
                                 ORDER BY Id DESC");
    }

    public async Task<bool> HasInProgressSyncAsync()
    {
        using var conn = _cm.CreateConnection();
        // Only Status 1 rows started within the last 45 minutes by the server clock count, so one
        // started 50 minutes ago is ignored.
        var count = await conn.ExecuteScalarAsync<int>(
            "SELECT COUNT(1) FROM LORRIRIA_MukellefSyncLog WHERE Status = 1 AND StartedAt > DATEADD(MINUTE, -45, GETDATE())");
        return count > 0;
    }

    public async Task<DateTime?> GetLastSyncAttemptTimeAsync()
    {
        using var conn = _cm.CreateConnection();
        // COALESCE falls back to StartedAt when the newest OperationType 7 row has no CompletedAt.
        return await conn.ExecuteScalarAsync<DateTime?>(
            @"SELECT TOP 1 COALESCE(CompletedAt, StartedAt) FROM LORRIRIA_MukellefSyncLog
                                 WHERE OperationType = 7
                                 ORDER BY Id DESC");
    }

    public async Task CleanupStaleInProgressAsync()
    {
        using var conn = _cm.CreateConnection();
        // Unlike HasInProgressSyncAsync, this changes every Status 1 row regardless of its age.
        var affected = await conn.ExecuteAsync(
            @"UPDATE LORRIRIA_MukellefSyncLog
                                 SET Status = 3, CompletedAt = GETDATE(),
                                     ErrorMessage = 'Servis yeniden başlatıldı (kesintiye uğrayan işlem)'
                                 WHERE Status = 1");
        if (affected > 0)
            Logger.Info("{Count} eski InProgress kayıt temizlendi.", affected);
    }

    public async Task<SyncLog?> GetLatestLogAsync()
    {
        using var conn = _cm.CreateConnection();
        return await conn.QueryFirstOrDefaultAsync<SyncLog>(
            "SELECT TOP 1 * FROM LORRIRIA_MukellefSyncLog ORDER BY Id DESC");
    }
}
