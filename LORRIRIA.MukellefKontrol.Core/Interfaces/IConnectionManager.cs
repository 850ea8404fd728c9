/*
 * Declares connection handling: creating a database connection, loading and saving
 * ConnectionSettings, and asynchronously testing the SQL and e-Logo connections, each test
 * reporting success as a bool.
 */
using System.Data;
using System.Threading.Tasks;
using LORRIRIA.MukellefKontrol.Core.DTOs;

namespace LORRIRIA.MukellefKontrol.Core.Interfaces
{
    /// <summary>
    /// Central configuration and connection manager.
    /// </summary>
    public interface IConnectionManager
    {
        IDbConnection CreateConnection();
        ConnectionSettings Load();
        void Save(ConnectionSettings settings);
        Task<bool> TestSqlConnectionAsync();
        Task<bool> TestELogoConnectionAsync();
    }
}
