// Part of the SQL Server stand-in (see Program.cs): the databases as SQLite files, and the
// statements that SQLite does not know (CREATE DATABASE, CREATE PROCEDURE, BACKUP, RESTORE).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public class SqlError : Exception
    {
        public SqlError(int number, string message) : base(message)
        {
            Number = number;
        }

        public int Number { get; }
    }

    public class ResultSet
    {
        public string[] Names;
        public List<object[]> Rows = new List<object[]>();
    }

    public class Databases
    {
        private static readonly Regex CreateDatabase = new Regex(@"^CREATE\s+DATABASE\s+\[?(\w+)\]?\s*;?$", RegexOptions.IgnoreCase);
        /// <summary>
        /// The text between the name and AS, the parameter list included, is dropped. A procedure
        /// here therefore declares no parameters, and its body sees whatever named parameters the
        /// call sends, where SQL Server binds only the declared ones.
        /// </summary>
        private static readonly Regex CreateProcedure = new Regex(@"^CREATE\s+(OR\s+ALTER\s+)?PROC(EDURE)?\s+\[?(\w+)\]?.*?\sAS\s(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        /// <summary>
        /// The pattern is not anchored at its end, so anything after the disk, a WITH clause
        /// included, is ignored here; SQL Server applies those options.
        /// </summary>
        private static readonly Regex BackupRestore = new Regex(@"^(BACKUP|RESTORE)\s+DATABASE\s+(\S+)\s+(TO|FROM)\s+DISK\s*=\s*('[^']*'|[^\s;]+)", RegexOptions.IgnoreCase);

        private readonly string _folder;

        public Databases(string folder)
        {
            _folder = folder;
            Directory.CreateDirectory(folder);
            if (!Exists("master"))
            {
                Create("master");
            }
        }

        public bool Exists(string name)
        {
            return File.Exists(PathOf(name));
        }

        /// <summary>
        /// A session's connection: the database file, with sys.databases attached in memory and
        /// OBJECT_ID registered.
        /// </summary>
        public SqliteConnection Connect(string name)
        {
            var conn = Open(PathOf(name));
            // OBJECT_ID is registered with one argument, so OBJECT_ID(name, type), which SQL
            // Server accepts, fails in this stub.
            conn.CreateFunction<string, long?>("OBJECT_ID", objectName => ObjectId(objectName, name));
            Run(conn, "ATTACH DATABASE ':memory:' AS sys; CREATE TABLE sys.databases (name TEXT COLLATE NOCASE)");
            return conn;
        }

        /// <summary>
        /// Runs one batch or procedure body on the session's database with the named parameters.
        /// </summary>
        public List<ResultSet> Execute(SqliteConnection conn, string sql, IDictionary<string, string> parameters, out int recordsAffected)
        {
            var text = sql.Trim();
            recordsAffected = -1;
            var match = CreateDatabase.Match(text);
            if (match.Success)
            {
                if (Exists(match.Groups[1].Value))
                {
                    throw new SqlError(1801, string.Format("Database '{0}' already exists. Choose a different database name.", match.Groups[1].Value));
                }
                Create(match.Groups[1].Value);
                return new List<ResultSet>();
            }

            match = CreateProcedure.Match(text);
            if (match.Success)
            {
                var name = match.Groups[3].Value;
                if (!match.Groups[1].Success && Procedure(conn, name) != null)
                {
                    throw new SqlError(2714, string.Format("There is already an object named '{0}' in the database.", name));
                }
                Run(conn, "INSERT OR REPLACE INTO __procedures (name, body) VALUES ($name, $body)", ("$name", name), ("$body", match.Groups[4].Value));
                return new List<ResultSet>();
            }

            match = BackupRestore.Match(text);
            if (match.Success)
            {
                var database = Value(match.Groups[2].Value, parameters);
                var file = Value(match.Groups[4].Value, parameters);
                var backup = match.Groups[1].Value.Equals("BACKUP", StringComparison.OrdinalIgnoreCase);
                if (backup ? !Exists(database) : !File.Exists(file))
                {
                    throw new SqlError(backup ? 911 : 3201, backup
                        ? string.Format("Database '{0}' does not exist. Make sure that the name is entered correctly.", database)
                        : string.Format("Cannot open backup device '{0}'. Operating system error 2(The system cannot find the file specified.).", file));
                }
                using (var source = Open(backup ? PathOf(database) : file))
                using (var target = Open(backup ? file : PathOf(database)))
                {
                    source.BackupDatabase(target);
                }
                return new List<ResultSet>();
            }

            // sys.databases holds only a name column, refilled from the data folder's files before
            // each batch; SQL Server's view has many more columns.
            Run(conn, "DELETE FROM sys.databases");
            foreach (var file in Directory.GetFiles(_folder, "*.db"))
            {
                Run(conn, "INSERT INTO sys.databases (name) VALUES ($name)", ("$name", Path.GetFileNameWithoutExtension(file)));
            }

            var results = new List<ResultSet>();
            using (var command = conn.CreateCommand())
            {
                command.CommandText = sql;
                foreach (var parameter in parameters)
                {
                    command.Parameters.AddWithValue(parameter.Key, (object)parameter.Value ?? DBNull.Value);
                }
                using (var reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0)
                        {
                            continue;
                        }
                        var result = new ResultSet { Names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray() };
                        while (reader.Read())
                        {
                            var row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            result.Rows.Add(row);
                        }
                        results.Add(result);
                    } while (reader.NextResult());
                    recordsAffected = reader.RecordsAffected;
                }
            }
            return results;
        }

        /// <summary>
        /// The stored body of a procedure of the session's database, or null.
        /// </summary>
        public string Procedure(SqliteConnection conn, string name)
        {
            using (var command = conn.CreateCommand())
            {
                command.CommandText = "SELECT body FROM __procedures WHERE name = $name";
                command.Parameters.AddWithValue("$name", name);
                return command.ExecuteScalar() as string;
            }
        }

        private long? ObjectId(string objectName, string sessionDatabase)
        {
            // Only the last part of the name is looked up, so the schema of a two- or three-part
            // name is ignored, unlike SQL Server; procedures answer with negative numbers here.
            var parts = objectName.Split('.');
            var database = parts.Length == 3 ? parts[0] : sessionDatabase;
            if (!Exists(database))
            {
                return null;
            }
            using (var conn = Open(PathOf(database)))
            using (var command = conn.CreateCommand())
            {
                command.CommandText = "SELECT rowid FROM sqlite_master WHERE type IN ('table', 'view') AND name = $name COLLATE NOCASE " +
                    "UNION ALL SELECT -rowid FROM __procedures WHERE name = $name";
                command.Parameters.AddWithValue("$name", parts[parts.Length - 1]);
                return (long?)command.ExecuteScalar();
            }
        }

        private void Create(string name)
        {
            using (var conn = Open(PathOf(name)))
            {
                Run(conn, "CREATE TABLE __procedures (name TEXT PRIMARY KEY COLLATE NOCASE, body TEXT NOT NULL)");
            }
        }

        /// <summary>
        /// A literal ('text' or a bare name) or a parameter (@name) of BACKUP and RESTORE.
        /// </summary>
        private static string Value(string token, IDictionary<string, string> parameters)
        {
            if (token.StartsWith("@"))
            {
                return parameters.TryGetValue(token, out var value) ? value : null;
            }
            return token.StartsWith("'") ? token.Substring(1, token.Length - 2) : token.Trim('[', ']');
        }

        private string PathOf(string name)
        {
            return Path.Combine(_folder, name.ToLowerInvariant() + ".db");
        }

        private static SqliteConnection Open(string file)
        {
            var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
            conn.Open();
            return conn;
        }

        private static void Run(SqliteConnection conn, string sql, params (string Name, string Value)[] parameters)
        {
            using (var command = conn.CreateCommand())
            {
                command.CommandText = sql;
                foreach (var parameter in parameters)
                {
                    command.Parameters.AddWithValue(parameter.Name, parameter.Value);
                }
                command.ExecuteNonQuery();
            }
        }
    }
}
