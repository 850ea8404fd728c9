/*
 * Declares storage for excluded taxpayers: list all, insert, delete by Id, and check by tax number
 * whether one is excluded.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using LORRIRIA.MukellefKontrol.Core.Entities;

namespace LORRIRIA.MukellefKontrol.Core.Interfaces
{
    public interface IExcludedTaxpayerRepository
    {
        Task<IEnumerable<ExcludedTaxpayer>> GetAllAsync();
        Task<int> InsertAsync(ExcludedTaxpayer excluded);
        Task<int> DeleteAsync(int id);
        Task<bool> IsExcludedAsync(string taxNumber);
    }
}
