/*
 * Stores string settings as key/value rows in LORRIRIA_MukellefSettings through Dapper, with each
 * call on its own connection. Reads fetch one value or all of them, and SetValueAsync updates an
 * existing key or inserts a new one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using LORRIRIA.MukellefKontrol.Core.Interfaces;
using NLog;

namespace LORRIRIA.MukellefKontrol.Infrastructure.Data;

public class SettingsRepository : ISettingsRepository
{
    private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
    private readonly IConnectionManager _cm;

    public SettingsRepository(IConnectionManager connectionManager) => _cm = connectionManager;

    /// <summary>
    /// Returns null both when the key is missing and when its stored value is NULL.
    /// </summary>
    public async Task<string?> GetValueAsync(string key)
    {
        using var conn = _cm.CreateConnection();
        return await conn.QueryFirstOrDefaultAsync<string>(
            "SELECT SettingValue FROM LORRIRIA_MukellefSettings WHERE SettingKey = @Key", new { Key = key });
    }

    /// <summary>
    /// The update or insert runs in one batch, and either branch stamps ModifiedAt with the
    /// database server's clock rather than the caller's.
    /// </summary>
    public async Task SetValueAsync(string key, string value)
    {
        using var conn = _cm.CreateConnection();
        await conn.ExecuteAsync(@"IF EXISTS (SELECT 1 FROM LORRIRIA_MukellefSettings WHERE SettingKey = @Key)
                                     UPDATE LORRIRIA_MukellefSettings SET SettingValue = @Value, ModifiedAt = GETDATE() WHERE SettingKey = @Key
                                 ELSE
                                     INSERT INTO LORRIRIA_MukellefSettings (SettingKey, SettingValue, ModifiedAt) VALUES (@Key, @Value, GETDATE())",
            new { Key = key, Value = value });
    }

    public async Task<Dictionary<string, string>> GetAllAsync()
    {
        using var conn = _cm.CreateConnection();
        var rows = await conn.QueryAsync<KeyValueRow>("SELECT SettingKey, SettingValue FROM LORRIRIA_MukellefSettings");
        // A NULL SettingValue becomes an empty string. ToDictionary throws ArgumentException if
        // two rows share a SettingKey.
        return rows.ToDictionary(r => r.SettingKey, r => r.SettingValue ?? "");
    }

    private class KeyValueRow
    {
        public string SettingKey { get; set; } = "";
        public string? SettingValue { get; set; }
    }
}
