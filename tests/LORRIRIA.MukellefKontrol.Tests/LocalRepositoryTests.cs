/*
 * Tests the repositories for the program's own tables: excluded taxpayers, key-value settings and
 * the sync log. All tests share one migrated database through the class fixture, so rows written
 * by one test remain for the others. Each test therefore uses its own tax numbers, setting keys
 * and log rows.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using LORRIRIA.MukellefKontrol.Core.Entities;
using LORRIRIA.MukellefKontrol.Core.Enums;
using LORRIRIA.MukellefKontrol.Infrastructure.Data;
using Xunit;

namespace LORRIRIA.MukellefKontrol.Tests
{
    /// <summary>Programın kendi tabloları: hariç tutulanlar, ayarlar, senkronizasyon günlüğü.</summary>
    public class LocalRepositoryTests : IClassFixture<MigratedDatabase>
    {
        private readonly MigratedDatabase _db;
        public LocalRepositoryTests(MigratedDatabase db) => _db = db;

        [Fact]
        public async Task ExcludedTaxpayers_InsertCheckListAndDelete()
        {
            var repo = new ExcludedTaxpayerRepository(_db.Store);
            // InsertAsync returns the new row's identity value, so the later insert returns a
            // larger number.
            int first = await repo.InsertAsync(new ExcludedTaxpayer { TaxNumber = "1111111111", Title = "ALFA", CreatedAt = new DateTime(2024, 1, 1) });
            int second = await repo.InsertAsync(new ExcludedTaxpayer { TaxNumber = "2222222222", Title = "BETA", CreatedAt = new DateTime(2024, 6, 1) });
            Assert.True(second > first);

            // IsExcludedAsync is a plain lookup by tax number: true for the inserted number and
            // false for one never stored.
            Assert.True(await repo.IsExcludedAsync("1111111111"));
            Assert.False(await repo.IsExcludedAsync("3333333333"));
            // En yeni önce; aynı vergi numarası ikinci kez eklenemez (tekil kısıt).
            Assert.Equal(new[] { "2222222222", "1111111111" }, (await repo.GetAllAsync()).Select(x => x.TaxNumber).ToArray());
            // A duplicate tax number surfaces as the database's SqlException straight to the
            // caller.
            await Assert.ThrowsAsync<SqlException>(() => repo.InsertAsync(new ExcludedTaxpayer { TaxNumber = "1111111111", CreatedAt = DateTime.Now }));

            // DeleteAsync returns the number of affected rows: 1 the first time and 0 once the id
            // is gone.
            Assert.Equal(1, await repo.DeleteAsync(first));
            Assert.Equal(0, await repo.DeleteAsync(first));
            Assert.False(await repo.IsExcludedAsync("1111111111"));
        }

        [Fact]
        public async Task Settings_SecondSetOverwrites_MissingKeyIsNull()
        {
            var repo = new SettingsRepository(_db.Store);
            await repo.SetValueAsync("AliasOrder", "DESC");
            await repo.SetValueAsync("AliasOrder", "ASC");
            // A null value is accepted. GetAllAsync later returns it as an empty string, while
            // GetValueAsync returns null for a key that was never set.
            await repo.SetValueAsync("Bos", null);

            Assert.Equal("ASC", await repo.GetValueAsync("AliasOrder"));
            Assert.Null(await repo.GetValueAsync("Yok"));
            var all = await repo.GetAllAsync();
            Assert.Equal("ASC", all["AliasOrder"]);
            Assert.Equal("", all["Bos"]);
        }

        [Fact]
        public async Task SyncLog_LastCompletedTime_InProgressWindow_AndCleanup()
        {
            var repo = new SyncLogRepository(_db.Store);
            // The row carries the FullSyncCompleted type but is still InProgress, so it does not
            // yet count as a completed sync.
            var done = new SyncLog { OperationType = SyncOperationType.FullSyncCompleted, Status = SyncStatus.InProgress, StartedAt = DateTime.Now.AddMinutes(-5) };
            // InsertAsync returns the new id and also writes it into the entity, so UpdateAsync
            // can later be called on the same object.
            long id = await repo.InsertAsync(done);
            Assert.Equal(id, done.Id);
            Assert.Null(await repo.GetLastCompletedSyncTimeAsync());

            var completedAt = new DateTime(2024, 3, 4, 5, 6, 7);
            done.Status = SyncStatus.Completed;
            done.CompletedAt = completedAt;
            done.AffectedRowCount = 12;
            // Setting Completed with a completion time turns this row into the reference that
            // GetLastCompletedSyncTimeAsync returns.
            await repo.UpdateAsync(done);
            // Yalnızca işlem tipi 2 ya da 7 sayılır: daha sonraki tamamlanmış tip 0 kaydı sonucu değiştirmez.
            await repo.InsertAsync(new SyncLog { OperationType = SyncOperationType.DownloadGbList, Status = SyncStatus.Completed, StartedAt = DateTime.Now, CompletedAt = DateTime.Now });
            Assert.Equal(completedAt, await repo.GetLastCompletedSyncTimeAsync());

            // 45 dakikadan eski bir InProgress kaydı sürmekte sayılmaz; yenisi sayılır.
            await repo.InsertAsync(new SyncLog { OperationType = SyncOperationType.FullSyncStarted, Status = SyncStatus.InProgress, StartedAt = DateTime.Now.AddHours(-2) });
            // The row started 2 hours ago falls outside the 45-minute window, so it does not count
            // as in progress.
            Assert.False(await repo.HasInProgressSyncAsync());
            await repo.InsertAsync(new SyncLog { OperationType = SyncOperationType.FullSyncStarted, Status = SyncStatus.InProgress, StartedAt = DateTime.Now });
            Assert.True(await repo.HasInProgressSyncAsync());

            // Cleanup also ends the row started moments ago. Afterwards nothing counts as in
            // progress, and the latest row is Failed with a completion time and a restart message.
            await repo.CleanupStaleInProgressAsync();
            Assert.False(await repo.HasInProgressSyncAsync());
            var latest = await repo.GetLatestLogAsync();
            Assert.Equal(SyncStatus.Failed, latest.Status);
            Assert.NotNull(latest.CompletedAt);
            Assert.Contains("yeniden başlatıldı", latest.ErrorMessage);
            // The earlier completed row still has its affected count of 12, so cleanup left that
            // completed row alone.
            Assert.Equal(12, (await repo.GetRecentAsync(10)).Single(l => l.Id == id).AffectedRowCount);
        }
    }
}
