/*
 * Declares storage for GibAlias rows: bulk insert returning an int, lookup of many rows by
 * identifier, full listing, truncation, and dropping and recreating indexes.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using LORRIRIA.MukellefKontrol.Core.Entities;

namespace LORRIRIA.MukellefKontrol.Core.Interfaces
{
    public interface IGibAliasRepository
    {
        Task<int> BulkInsertAsync(IEnumerable<GibAlias> aliases);
        Task<IEnumerable<GibAlias>> GetByIdentifierAsync(string identifier);
        Task<IEnumerable<GibAlias>> GetAllAsync();
        Task TruncateAsync();
        Task DropIndexesAsync();
        Task CreateIndexesAsync();
    }
}
