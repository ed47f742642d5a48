/*
 * Points every part of the program at one SQLite file in the user's application-data folder and
 * hands out connections to it. Initialize creates the folder, switches the file to WAL journaling
 * and runs the embedded schema script each time it is called.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace SyvaLor.Data
{
    // ─── Gestion de la base SQLite ────────────────────────────────────
    public static class Database
    {
        private static string? _dbPath;
        /// <summary>
        /// Computed on first access and cached in _dbPath, so every later connection opens the same
        /// file.
        /// </summary>
        public static string DbPath => _dbPath ??=
            Path.Combine(
                System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.ApplicationData),
                "SyvaLor", "dallelin.db");

        public static void Initialize()
        {
            var dir = Path.GetDirectoryName(DbPath)!;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            using var conn = GetConnection();
            conn.Open();

            using var pragma = conn.CreateCommand();
            // foreign_keys is a per-connection SQLite setting, so here it applies only to this
            // connection, while WAL mode is stored in the database file itself.
            pragma.CommandText = "PRAGMA journal_mode = WAL; PRAGMA foreign_keys = ON;";
            pragma.ExecuteNonQuery();

            var schema = ReadEmbeddedSchema();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = schema;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Each call returns a new connection that is not yet open; the caller opens and disposes
        /// it.
        /// </summary>
        public static SqliteConnection GetConnection()
            => new($"Data Source={DbPath}");

        private static string ReadEmbeddedSchema()
        {
            const string resourceName = "SyvaLor.Data.schema.sql";
            // Throws FileNotFoundException when the resource name does not match an embedded file.
            using var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(resourceName)
                ?? throw new FileNotFoundException("Ressource embarquée introuvable : " + resourceName);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }
}
