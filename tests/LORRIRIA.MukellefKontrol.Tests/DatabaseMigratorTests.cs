/*
 * MigratedDatabase gives each instance its own database, named T_ followed by a new GUID. Its
 * constructor runs DatabaseMigrator on it and throws if migration reports failure, so derived
 * fixtures start from the LORRIRIA_* tables. The test runs the migrator on a second fresh
 * database: five tables are missing at first and none after one run. A setting written between two
 * runs must still be readable after the second.
 */
using System;
using System.Threading.Tasks;
using LORRIRIA.MukellefKontrol.Infrastructure.Data;
using LORRIRIA.MukellefKontrol.Infrastructure.Migration;
using LORRIRIA.MukellefKontrol.Infrastructure.Security;
using Xunit;

namespace LORRIRIA.MukellefKontrol.Tests
{
    /// <summary>Yeni bir veritabanı (ERP tohumlu), LORRIRIA_* tabloları DatabaseMigrator ile kurulmuş.</summary>
    public class MigratedDatabase
    {
        public DpapiConnectionStore Store { get; } = TestHosts.Store(TestHosts.Settings("T_" + Guid.NewGuid().ToString("N")));

        public MigratedDatabase()
        {
            if (!new DatabaseMigrator().MigrateAsync(Store.CreateConnection().ConnectionString).GetAwaiter().GetResult())
                throw new InvalidOperationException("Migration başarısız.");
        }
    }

    public class DatabaseMigratorTests
    {
        [Fact]
        public async Task MigrateAsync_CreatesTheFiveTables_AndSecondRunKeepsData()
        {
            var store = TestHosts.Store(TestHosts.Settings("T_" + Guid.NewGuid().ToString("N")));
            var connStr = store.CreateConnection().ConnectionString;
            var migrator = new DatabaseMigrator();

            Assert.Equal(5, await migrator.GetMissingTableCountAsync(connStr));
            Assert.True(await migrator.MigrateAsync(connStr));
            Assert.Equal(0, await migrator.GetMissingTableCountAsync(connStr));

            var settings = new SettingsRepository(store);
            await settings.SetValueAsync("AliasOrder", "ASC");
            // Running again on an already migrated database must succeed and leave existing rows
            // in place.
            Assert.True(await migrator.MigrateAsync(connStr));
            Assert.Equal(0, await migrator.GetMissingTableCountAsync(connStr));
            Assert.Equal("ASC", await settings.GetValueAsync("AliasOrder"));
        }
    }
}
