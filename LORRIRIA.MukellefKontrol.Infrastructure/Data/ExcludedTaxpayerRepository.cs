/*
 * Stores tax numbers that are kept out of processing in LORRIRIA_MukellefExcluded, with list,
 * insert, delete and lookup operations. Each method opens its own connection through the
 * connection manager and runs one Dapper statement.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using NLog;
using LORRIRIA.MukellefKontrol.Core.Entities;
using LORRIRIA.MukellefKontrol.Core.Interfaces;

namespace LORRIRIA.MukellefKontrol.Infrastructure.Data
{
    public class ExcludedTaxpayerRepository : IExcludedTaxpayerRepository
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        private readonly IConnectionManager _cm;

        public ExcludedTaxpayerRepository(IConnectionManager connectionManager)
        {
            _cm = connectionManager;
        }

        public async Task<IEnumerable<ExcludedTaxpayer>> GetAllAsync()
        {
            // Sorted by CreatedAt descending, so the most recently added exclusions come first.
            const string sql = "SELECT Id, TaxNumber, Title, CreatedAt FROM LORRIRIA_MukellefExcluded ORDER BY CreatedAt DESC";
            using var conn = _cm.CreateConnection();
            return await conn.QueryAsync<ExcludedTaxpayer>(sql);
        }

        public async Task<int> InsertAsync(ExcludedTaxpayer excluded)
        {
            // The insert and SCOPE_IDENTITY run in the same batch, so the returned int is the Id
            // generated for this row. Any Id already set on `excluded` is ignored. CreatedAt comes
            // from the caller.
            const string sql = @"INSERT INTO LORRIRIA_MukellefExcluded (TaxNumber, Title, CreatedAt)
                                 VALUES (@TaxNumber, @Title, @CreatedAt);
                                 SELECT CAST(SCOPE_IDENTITY() AS INT);";
            using var conn = _cm.CreateConnection();
            return await conn.ExecuteScalarAsync<int>(sql, excluded);
        }

        public async Task<int> DeleteAsync(int id)
        {
            // Returns the number of rows deleted, which is 0 when no row has that Id.
            const string sql = "DELETE FROM LORRIRIA_MukellefExcluded WHERE Id = @Id";
            using var conn = _cm.CreateConnection();
            return await conn.ExecuteAsync(sql, new { Id = id });
        }

        public async Task<bool> IsExcludedAsync(string taxNumber)
        {
            const string sql = "SELECT COUNT(1) FROM LORRIRIA_MukellefExcluded WHERE TaxNumber = @TaxNumber";
            using var conn = _cm.CreateConnection();
            // Exact TaxNumber match; any count above zero counts as excluded.
            return await conn.ExecuteScalarAsync<int>(sql, new { TaxNumber = taxNumber }) > 0;
        }
    }
}
