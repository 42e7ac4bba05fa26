/*
 * Keeps the camera vendor catalogue in a SQLite file under the user's application-data folder:
 * vendors with case-insensitively unique names, and templates that point at a vendor and hold the
 * model list as JSON text. EnsureCreated must run before the other methods, which expect those
 * tables. SeedFromJson loads a CameraVendorDatabase in one transaction, and the readers rebuild
 * CameraVendor objects from one joined query. Each call opens its own connection and closes it
 * before returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using WelbeTia.Models;

namespace WelbeTia.Services
{
    /// <summary>The camera vendor catalogue in SQLite (camera-vendors.db beside config.xml).</summary>
    public sealed class CameraVendorSqliteService : ICameraVendorSqliteService
    {
        public CameraVendorSqliteService()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CameraViewer");
            Directory.CreateDirectory(dir);
            DatabasePath = Path.Combine(dir, "camera-vendors.db");
        }

        public string DatabasePath { get; }

        public void EnsureCreated()
        {
            using var connection = Open();
            // IF NOT EXISTS makes repeated calls harmless and leaves existing data alone.
            Execute(connection, null, @"
CREATE TABLE IF NOT EXISTS vendors (
    id   INTEGER PRIMARY KEY,
    name TEXT NOT NULL UNIQUE COLLATE NOCASE);
CREATE TABLE IF NOT EXISTS templates (
    id        INTEGER PRIMARY KEY,
    vendor_id INTEGER NOT NULL REFERENCES vendors(id),
    models    TEXT NOT NULL,
    path      TEXT NOT NULL);");
        }

        public void SeedFromJson(CameraVendorDatabase seedData)
        {
            using var connection = Open();
            using var transaction = connection.BeginTransaction();
            // Vendors with a blank name are skipped; names are trimmed before storing and
            // matching.
            foreach (var vendor in seedData.Vendors.Where(v => !string.IsNullOrWhiteSpace(v.Name)))
            {
                // OR IGNORE makes a name already present, in any letter case, a no-op, so the
                // existing row keeps its id.
                Execute(connection, transaction, "INSERT OR IGNORE INTO vendors (name) VALUES ($name);", ("$name", vendor.Name.Trim()));
                foreach (var template in vendor.Templates)
                {
                    // The template attaches to the vendor row found by name, which the NOCASE
                    // column matches ignoring case.
                    Execute(connection, transaction,
                        "INSERT INTO templates (vendor_id, models, path) SELECT id, $models, $path FROM vendors WHERE name = $name;",
                        ("$name", vendor.Name.Trim()), ("$models", JsonSerializer.Serialize(template.Models)), ("$path", template.Path));
                }
            }
            // Disposing the transaction without this commit rolls every insert back.
            transaction.Commit();
        }

        public IEnumerable<CameraVendor> GetVendors() => ReadVendors(null);

        /// <summary>
        /// The name is trimmed and matched ignoring case through the NOCASE column; an unknown name
        /// gives null.
        /// </summary>
        public CameraVendor? GetVendor(string name) => ReadVendors(name).FirstOrDefault();

        public IEnumerable<RtspTemplate> FindTemplates(string vendorName, string? model = null)
        {
            var vendor = GetVendor(vendorName);
            // An unknown vendor gives an empty sequence; the filtered result is materialized here.
            return vendor is null ? Enumerable.Empty<RtspTemplate>() : CameraVendorDatabaseService.FilterByModel(vendor.Templates, model).ToList();
        }

        private List<CameraVendor> ReadVendors(string? name)
        {
            var vendors = new List<CameraVendor>();
            using var connection = Open();
            using var command = connection.CreateCommand();
            // Ordering by vendor id after name keeps all rows of one vendor adjacent, which the
            // grouping loop relies on; the LEFT JOIN still returns a vendor without templates,
            // with null template columns.
            command.CommandText = @"
SELECT v.id, v.name, t.models, t.path FROM vendors v LEFT JOIN templates t ON t.vendor_id = v.id
WHERE $name IS NULL OR v.name = $name ORDER BY v.name, v.id, t.id;";
            // A null name becomes DBNull, making the WHERE clause true for every vendor.
            command.Parameters.AddWithValue("$name", (object?)name?.Trim() ?? DBNull.Value);
            using var reader = command.ExecuteReader();
            long lastId = -1;
            while (reader.Read())
            {
                // A new vendor id starts a new CameraVendor. Example: rows (1, A, m1, p1), (1, A,
                // m2, p2), (2, B, null, null) give A with two templates and B with none.
                if (reader.GetInt64(0) != lastId)
                {
                    lastId = reader.GetInt64(0);
                    vendors.Add(new CameraVendor { Name = reader.GetString(1) });
                }
                // A null path marks the LEFT JOIN row of a vendor without templates, so nothing is
                // added.
                if (!reader.IsDBNull(3))
                {
                    vendors[^1].Templates.Add(new RtspTemplate
                    {
                        Models = JsonSerializer.Deserialize<List<string>>(reader.GetString(2)) ?? new List<string>(),
                        Path = reader.GetString(3)
                    });
                }
            }
            return vendors;
        }

        private SqliteConnection Open()
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DatabasePath }.ToString());
            connection.Open();
            return connection;
        }

        private static void Execute(SqliteConnection connection, SqliteTransaction? transaction, string sql, params (string Name, object Value)[] parameters)
        {
            using var command = connection.CreateCommand();
            // The command must carry the connection's open transaction, which SeedFromJson passes
            // in; null suits standalone statements.
            command.Transaction = transaction;
            command.CommandText = sql;
            foreach (var (parameterName, value) in parameters) command.Parameters.AddWithValue(parameterName, value);
            command.ExecuteNonQuery();
        }
    }
}
