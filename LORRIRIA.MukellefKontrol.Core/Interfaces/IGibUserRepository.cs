/*
 * Declares storage for GibUser rows: bulk insert returning an int, full listing, truncation,
 * single-row lookup by identifier, index drop and recreate, and a row count.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using LORRIRIA.MukellefKontrol.Core.Entities;

namespace LORRIRIA.MukellefKontrol.Core.Interfaces
{
    public interface IGibUserRepository
    {
        Task<int> BulkInsertAsync(IEnumerable<GibUser> users);
        Task<IEnumerable<GibUser>> GetAllAsync();
        Task TruncateAsync();
        Task<GibUser> GetByIdentifierAsync(string identifier);
        Task DropIndexesAsync();
        Task CreateIndexesAsync();
        Task<int> GetCountAsync();
    }
}
