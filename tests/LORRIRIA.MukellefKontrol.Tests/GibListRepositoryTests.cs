/*
 * Tests the two repositories that hold the downloaded taxpayer and alias lists. They run against
 * one migrated database that the class fixture shares. Each test bulk-inserts a few rows, reads
 * them back through the lookup methods, drops and recreates the table's indexes, and finally
 * truncates. Index presence is measured by counting sys.indexes rows whose names match IX_, then
 * the table name, then an underscore.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using LORRIRIA.MukellefKontrol.Core.Entities;
using LORRIRIA.MukellefKontrol.Infrastructure.Data;
using Xunit;

namespace LORRIRIA.MukellefKontrol.Tests
{
    /// <summary>İndirilen GİB listeleri: toplu ekleme, sorgular, boşaltma ve indeksler.</summary>
    public class GibListRepositoryTests : IClassFixture<MigratedDatabase>
    {
        private readonly MigratedDatabase _db;
        public GibListRepositoryTests(MigratedDatabase db) => _db = db;

        /// <summary>
        /// Matches index names with LIKE across the whole database rather than one table. The
        /// expected count of 2 therefore rests on the IX_table_ naming.
        /// </summary>
        private async Task<int> IndexCountAsync(string table)
        {
            using (var conn = _db.Store.CreateConnection())
                return await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM sys.indexes WHERE name LIKE @Pattern", new { Pattern = "IX_" + table + "_%" });
        }

        [Fact]
        public async Task GibUsers_BulkInsertLookupTruncate_AndIndexes()
        {
            var repo = new GibUserRepository(_db.Store);
            var now = new DateTime(2024, 5, 6, 7, 8, 9);
            // An empty input must return 0 rather than fail, and this happens before any rows
            // exist.
            Assert.Equal(0, await repo.BulkInsertAsync(Array.Empty<GibUser>()));
            Assert.Equal(2, await repo.BulkInsertAsync(new[]
            {
                new GibUser { Identifier = "1111111111", Title = "ALFA BİLİŞİM A.Ş.", Type = "Ozel", FirstCreationTime = new DateTime(2019, 5, 10), AccountType = "Ozel", DownloadedAt = now },
                new GibUser { Identifier = "12345678901", Title = "AHMET YILMAZ", DownloadedAt = now }
            }));

            Assert.Equal(2, await repo.GetCountAsync());
            var alfa = await repo.GetByIdentifierAsync("1111111111");
            Assert.Equal("ALFA BİLİŞİM A.Ş.", alfa.Title);
            Assert.Equal(new DateTime(2019, 5, 10), alfa.FirstCreationTime);
            Assert.Equal(now, alfa.DownloadedAt);
            // Boş ilk oluşturma zamanı NULL yazılır ve okununca varsayılan değere döner.
            Assert.Equal(DateTime.MinValue, (await repo.GetByIdentifierAsync("12345678901")).FirstCreationTime);
            // An identifier that was never inserted comes back as null, not as an empty entity.
            Assert.Null(await repo.GetByIdentifierAsync("9999999999"));
            // GetAllAsync returns both rows, including the one inserted with only an identifier, a
            // title and a download time.
            Assert.Equal(2, (await repo.GetAllAsync()).Count());

            Assert.Equal(2, await IndexCountAsync("LORRIRIA_MukellefList"));
            // Each call is made twice to show that dropping indexes that are already gone does not
            // throw.
            await repo.DropIndexesAsync();
            await repo.DropIndexesAsync();
            Assert.Equal(0, await IndexCountAsync("LORRIRIA_MukellefList"));
            // Creating twice still leaves exactly 2 indexes, so a repeated create neither fails
            // nor adds duplicates.
            await repo.CreateIndexesAsync();
            await repo.CreateIndexesAsync();
            Assert.Equal(2, await IndexCountAsync("LORRIRIA_MukellefList"));

            // Truncate empties the table, and the count confirms it.
            await repo.TruncateAsync();
            Assert.Equal(0, await repo.GetCountAsync());
        }

        [Fact]
        public async Task GibAliases_BulkInsertKeepsDeletionTime_TruncateAndIndexes()
        {
            var repo = new GibAliasRepository(_db.Store);
            var now = new DateTime(2024, 5, 6, 7, 8, 9);
            // Stores three aliases. Two share one identifier, one of those two carries a deletion
            // time, and the third has neither a creation nor a deletion time.
            Assert.Equal(3, await repo.BulkInsertAsync(new[]
            {
                new GibAlias { Identifier = "2222222222", AliasName = "urn:mail:defaultgb@beta.com.tr", AliasType = "GB", CreationTime = new DateTime(2020, 3, 15), DownloadedAt = now },
                new GibAlias { Identifier = "2222222222", AliasName = "urn:mail:eskigb@beta.com.tr", AliasType = "GB", CreationTime = new DateTime(2018, 1, 1), DeletionTime = new DateTime(2020, 3, 15), DownloadedAt = now },
                new GibAlias { Identifier = "1111111111", AliasName = "urn:mail:defaultpk@alfa.com.tr", AliasType = "PK", DownloadedAt = now }
            }));

            // Results are sorted here by creation time because the repository's own order is not
            // relied on. The older alias then comes first.
            var beta = (await repo.GetByIdentifierAsync("2222222222")).OrderBy(a => a.CreationTime).ToList();
            Assert.Equal(new[] { "urn:mail:eskigb@beta.com.tr", "urn:mail:defaultgb@beta.com.tr" }, beta.Select(a => a.AliasName).ToArray());
            // The deletion time survives the bulk insert, and an alias inserted without one reads
            // back as null.
            Assert.Equal(new DateTime(2020, 3, 15), beta[0].DeletionTime);
            Assert.Null(beta[1].DeletionTime);
            Assert.Equal(3, (await repo.GetAllAsync()).Count());

            // A single drop is enough here to reach 0 indexes.
            await repo.DropIndexesAsync();
            Assert.Equal(0, await IndexCountAsync("LORRIRIA_MukellefAlias"));
            await repo.CreateIndexesAsync();
            await repo.CreateIndexesAsync();
            Assert.Equal(2, await IndexCountAsync("LORRIRIA_MukellefAlias"));

            await repo.TruncateAsync();
            // After truncate, GetAllAsync yields an empty sequence rather than null.
            Assert.Empty(await repo.GetAllAsync());
        }
    }
}
