/*
 * Creates the application's SQL Server schema by sending one batch script that checks sys.tables
 * and sys.indexes before each CREATE, so a database that already has some or all objects only
 * gains what is absent. Two MigrateAsync overloads run that same script: one opens its own
 * connection from a string, and the other reuses a connection the caller supplies. Both log any
 * error and return false instead of throwing. GetMissingTableCountAsync is a separate read-only
 * check that compares the names in RequiredTables with what the database reports.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using NLog;

namespace LORRIRIA.MukellefKontrol.Infrastructure.Migration
{
    public class DatabaseMigrator
    {
        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Names checked by GetMissingTableCountAsync; each matches a table created in
        /// MigrationSql. A table added to the script but not listed here is invisible to that
        /// count.
        /// </summary>
        private static readonly string[] RequiredTables = new[]
        {
            "LORRIRIA_MukellefSettings",
            "LORRIRIA_MukellefList",
            "LORRIRIA_MukellefAlias",
            "LORRIRIA_MukellefSyncLog",
            "LORRIRIA_MukellefExcluded"
        };

        /// <summary>
        /// One T-SQL batch sent as a single command. Each table block is guarded by a name check on
        /// sys.tables, and each comparison index by a name check on sys.indexes, so rerunning it
        /// skips objects already present. An existing table is left as it is whatever its columns,
        /// and its identifier index is created only inside the same block that creates the table.
        /// The comparison indexes come last because they reference MukellefAlias and MukellefList.
        /// </summary>
        private const string MigrationSql = @"
-- LORRIRIA_MukellefSettings: Key-value app settings
IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'LORRIRIA_MukellefSettings')
BEGIN
    CREATE TABLE LORRIRIA_MukellefSettings (
        Id          INT IDENTITY(1,1) PRIMARY KEY,
        SettingKey   NVARCHAR(100) NOT NULL,
        SettingValue NVARCHAR(MAX),
        ModifiedAt   DATETIME2 NOT NULL DEFAULT GETDATE(),
        CONSTRAINT UQ_LORRIRIA_MukellefSettings_Key UNIQUE (SettingKey)
    );
    PRINT 'Created LORRIRIA_MukellefSettings';
END

-- LORRIRIA_MukellefList: Downloaded GIB taxpayer list
IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'LORRIRIA_MukellefList')
BEGIN
    CREATE TABLE LORRIRIA_MukellefList (
        Id               BIGINT IDENTITY(1,1) PRIMARY KEY,
        Identifier       NVARCHAR(20)  NOT NULL,
        Title            NVARCHAR(500),
        Type             NVARCHAR(50),
        FirstCreationTime DATETIME2,
        AccountType      NVARCHAR(50),
        DownloadedAt     DATETIME2 NOT NULL DEFAULT GETDATE()
    );
    CREATE NONCLUSTERED INDEX IX_LORRIRIA_MukellefList_Identifier ON LORRIRIA_MukellefList (Identifier);
    PRINT 'Created LORRIRIA_MukellefList';
END

-- LORRIRIA_MukellefAlias: Downloaded GIB alias (GB/PK labels)
IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'LORRIRIA_MukellefAlias')
BEGIN
    CREATE TABLE LORRIRIA_MukellefAlias (
        Id               BIGINT IDENTITY(1,1) PRIMARY KEY,
        Identifier       NVARCHAR(20)  NOT NULL,
        AliasName        NVARCHAR(300),
        AliasType        NVARCHAR(10),
        CreationTime     DATETIME2,
        DeletionTime     DATETIME2 NULL,
        DownloadedAt     DATETIME2 NOT NULL DEFAULT GETDATE()
    );
    CREATE NONCLUSTERED INDEX IX_LORRIRIA_MukellefAlias_Identifier ON LORRIRIA_MukellefAlias (Identifier);
    PRINT 'Created LORRIRIA_MukellefAlias';
END

-- LORRIRIA_MukellefSyncLog: Sync operation history
IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'LORRIRIA_MukellefSyncLog')
BEGIN
    CREATE TABLE LORRIRIA_MukellefSyncLog (
        Id              BIGINT IDENTITY(1,1) PRIMARY KEY,
        OperationType   INT NOT NULL,
        Status          INT NOT NULL,
        StartedAt       DATETIME2 NOT NULL,
        CompletedAt     DATETIME2 NULL,
        AffectedRowCount INT DEFAULT 0,
        ErrorMessage    NVARCHAR(MAX),
        Details         NVARCHAR(MAX)
    );
    PRINT 'Created LORRIRIA_MukellefSyncLog';
END

-- LORRIRIA_MukellefExcluded: VKN/TCKN exclusion list
IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'LORRIRIA_MukellefExcluded')
BEGIN
    CREATE TABLE LORRIRIA_MukellefExcluded (
        Id          INT IDENTITY(1,1) PRIMARY KEY,
        TaxNumber   NVARCHAR(20) NOT NULL,
        Title       NVARCHAR(300),
        CreatedAt   DATETIME2 NOT NULL DEFAULT GETDATE(),
        CONSTRAINT UQ_LORRIRIA_MukellefExcluded_TaxNumber UNIQUE (TaxNumber)
    );
    PRINT 'Created LORRIRIA_MukellefExcluded';
END

-- Performance indexes for CLCARD comparison query
IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = 'IX_LORRIRIA_MukellefAlias_Comparison')
    CREATE NONCLUSTERED INDEX IX_LORRIRIA_MukellefAlias_Comparison
    ON LORRIRIA_MukellefAlias (AliasType, DeletionTime, Identifier, CreationTime DESC)
    INCLUDE (AliasName);

IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = 'IX_LORRIRIA_MukellefList_Comparison')
    CREATE NONCLUSTERED INDEX IX_LORRIRIA_MukellefList_Comparison
    ON LORRIRIA_MukellefList (Identifier, Id DESC)
    INCLUDE (Title);
";

        /// <summary>
        /// Opens a dedicated connection, runs MigrationSql and disposes the connection before
        /// logging success. Any exception is logged and turned into false, so callers check the
        /// result rather than catch: this covers a failed open, an error in any block, or the
        /// 60-second command timeout covering the whole script.
        /// </summary>
        public async Task<bool> MigrateAsync(string connectionString)
        {
            try
            {
                using (var conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = MigrationSql;
                        cmd.CommandTimeout = 60;
                        await cmd.ExecuteNonQueryAsync();
                    }
                }

                Logger.Info("Database migration completed successfully");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Database migration failed");
                return false;
            }
        }

        /// <summary>
        /// Runs the same script on a caller-owned connection and never closes or disposes it, so
        /// the connection stays usable and the caller remains responsible for it.
        /// </summary>
        public async Task<bool> MigrateAsync(IDbConnection connection)
        {
            try
            {
                // IDbConnection only exposes a synchronous Open, so this step blocks even though
                // the method is async.
                if (connection.State != ConnectionState.Open) connection.Open();
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = MigrationSql;
                    cmd.CommandTimeout = 60;
                    // SqlCommand gets the asynchronous execute; any other provider's command falls
                    // back to the blocking ExecuteNonQuery.
                    if (cmd is SqlCommand sqlCommand)
                        await sqlCommand.ExecuteNonQueryAsync();
                    else
                        cmd.ExecuteNonQuery();
                }

                Logger.Info("Database migration completed successfully");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Database migration failed");
                return false;
            }
        }

        /// <summary>
        /// Counts the names in RequiredTables that are absent. Example: if only
        /// LORRIRIA_MukellefSettings and LORRIRIA_MukellefList exist, the result is 3. On any error
        /// it logs a warning and returns RequiredTables.Length, which is 5, treating every table as
        /// missing.
        /// </summary>
        public async Task<int> GetMissingTableCountAsync(string connectionString)
        {
            try
            {
                using (var conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync();
                    using (var cmd = conn.CreateCommand())
                    {
                        // The LIKE prefilters by prefix; its underscore is a single-character
                        // wildcard, so extra names may be returned, but only exact set membership
                        // is tested afterwards.
                        cmd.CommandText = @"SELECT name FROM sys.tables WHERE name LIKE 'LORRIRIA_Mukellef%'";
                        // Case-insensitive, so a stored name differing only in letter case still
                        // counts as present.
                        var existing = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        using (var reader = await cmd.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                                existing.Add(reader.GetString(0));
                        }

                        int missing = 0;
                        foreach (var table in RequiredTables)
                        {
                            if (!existing.Contains(table))
                                missing++;
                        }
                        return missing;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Could not check existing tables");
                return RequiredTables.Length;
            }
        }
    }
}
