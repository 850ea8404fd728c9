/*
 * Declares string key-value settings storage: read one value, write one value, or read all as a
 * dictionary.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LORRIRIA.MukellefKontrol.Core.Interfaces
{
    public interface ISettingsRepository
    {
        Task<string> GetValueAsync(string key);
        Task SetValueAsync(string key, string value);
        Task<Dictionary<string, string>> GetAllAsync();
    }
}
