// Stand-in for SQL Server: one client's session. Each database is a SQLite file in the server's
// folder, and master.db there lists them in sys_databases. The statements that DBConvert sends
// run on SQLite after a few rewrites; the catalog views that it reads (INFORMATION_SCHEMA and
// sys) are tables of the session, filled from the database's own schema before each statement.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public class Session : IDisposable
    {
        private const RegexOptions Ignore = RegexOptions.IgnoreCase;
        private static readonly Regex SchemaOnlySet = new Regex(@"\G\sSET\s+(FMTONLY|NO_BROWSETABLE)\s", Ignore);

        /// <summary>Each catalog: its columns, and the SELECT that fills it from the current database.</summary>
        private static readonly string[][] Catalogs =
        {
            new[] { "INFORMATION_SCHEMA_TABLES", "TABLE_CATALOG nvarchar(128), TABLE_SCHEMA nvarchar(128), TABLE_NAME nvarchar(128) COLLATE NOCASE, TABLE_TYPE varchar(10)",
                "SELECT @catalog, 'dbo', name, 'BASE TABLE' FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite\\_%' ESCAPE '\\'" },
            new[] { "INFORMATION_SCHEMA_COLUMNS", "TABLE_CATALOG nvarchar(128), TABLE_SCHEMA nvarchar(128), TABLE_NAME nvarchar(128) COLLATE NOCASE, COLUMN_NAME nvarchar(128), ORDINAL_POSITION int, IS_NULLABLE varchar(3), DATA_TYPE nvarchar(128), CHARACTER_MAXIMUM_LENGTH int",
                "SELECT @catalog, 'dbo', m.name, p.name, p.cid + 1, CASE WHEN p.\"notnull\" OR p.pk > 0 THEN 'NO' ELSE 'YES' END, " +
                "CASE WHEN lower(p.type) = 'double precision' THEN 'float' WHEN instr(p.type, '(') > 0 THEN lower(trim(substr(p.type, 1, instr(p.type, '(') - 1))) ELSE lower(p.type) END, " +
                "CASE WHEN instr(p.type, '(') > 0 THEN CAST(substr(p.type, instr(p.type, '(') + 1) AS INTEGER) END " +
                "FROM main.sqlite_master m, pragma_table_info(m.name) p WHERE m.type = 'table' ORDER BY m.name, p.cid" },
            new[] { "sys_tables", "object_id int, name nvarchar(128) COLLATE NOCASE",
                "SELECT rowid, name FROM main.sqlite_master WHERE type = 'table'" },
            new[] { "sys_columns", "object_id int, column_id int, name nvarchar(128)",
                "SELECT m.rowid, p.cid + 1, p.name FROM main.sqlite_master m, pragma_table_info(m.name) p WHERE m.type = 'table'" },
            new[] { "sys_indexes", "object_id int, index_id int, name nvarchar(128), is_primary_key bit",
                "SELECT rowid, 1, 'PK_' || name, 1 FROM main.sqlite_master m WHERE type = 'table' AND EXISTS (SELECT 1 FROM pragma_table_info(m.name) WHERE pk > 0)" },
            new[] { "sys_index_columns", "object_id int, index_id int, index_column_id int, column_id int",
                "SELECT m.rowid, 1, p.pk, p.cid + 1 FROM main.sqlite_master m, pragma_table_info(m.name) p WHERE m.type = 'table' AND p.pk > 0" },
        };

        private readonly string folder;
        private SQLiteConnection connection;
        private string loginDatabase;
        private bool formatOnly;

        public Session(string folder)
        {
            this.folder = folder;
        }

        public string Database { get; private set; }

        /// <summary>Makes master.db with the four system databases, once.</summary>
        public static void CreateMaster(string folder)
        {
            Directory.CreateDirectory(folder);
            using (SQLiteConnection master = Open(Path.Combine(folder, "master.db")))
            {
                Run(master, "CREATE TABLE IF NOT EXISTS sys_databases (name nvarchar(128) COLLATE NOCASE PRIMARY KEY, database_id int)");
                Run(master, "INSERT OR IGNORE INTO sys_databases VALUES ('master', 1), ('tempdb', 2), ('model', 3), ('msdb', 4)");
            }
        }

        public void Login(string database)
        {
            this.loginDatabase = database;
            this.Use(database);
        }

        /// <summary>What a pooled connection's reset does: back to the login's database.</summary>
        public void Reset()
        {
            // Only FMTONLY and the database are restored here, unlike SQL Server, whose connection
            // reset also drops the session's temporary tables and sets its SET options back to
            // their defaults.
            this.formatOnly = false;
            if (this.loginDatabase != null && this.Database != this.loginDatabase)
                this.Use(this.loginDatabase);
        }

        /// <summary>
        /// Runs a batch, or sp_executesql's statement with its parameters, writing each result and
        /// its DONE; the first error stops it. Returns false after an error.
        /// </summary>
        public bool Execute(string batch, IDictionary<string, object> parameters, TokenWriter reply)
        {
            byte done = parameters == null ? (byte)0xFD : (byte)0xFF;
            try
            {
                // The first failing statement ends the whole batch, unlike SQL Server, where most
                // errors of class 16 end only their own statement and the rest of the batch still
                // runs.
                foreach (string statement in Split(batch))
                    reply.Done(done, 0x0001, this.Run(statement, parameters, reply));
            }
            catch (Exception ex)
            {
                // Exceptions other than SqlError go out as number 50000, the number SQL Server
                // gives RAISERROR with a message text, not the number SQL Server would give that
                // failure.
                reply.Error(ex.Message, ex is SqlError ? ((SqlError)ex).Number : 50000);
                reply.Done(parameters == null ? (byte)0xFD : (byte)0xFE, 0x0002, -1);
                return false;
            }
            if (parameters == null)
                reply.Done(0xFD, 0, -1);
            return true;
        }

        public void Dispose()
        {
            if (this.connection != null)
                this.connection.Dispose();
        }

        /// <summary>Runs one statement and returns its row count, or -1 where it has none.</summary>
        private long Run(string statement, IDictionary<string, object> parameters, TokenWriter reply)
        {
            Match match;
            if ((match = Regex.Match(statement, @"^SET\s+FMTONLY\s+(ON|OFF)$", Ignore)).Success)
                this.formatOnly = match.Groups[1].Value.ToUpperInvariant() == "ON";
            else if ((match = Regex.Match(statement, @"^USE\s+\[?([^\]]+)\]?$", Ignore)).Success)
            {
                string old = this.Database;
                this.Use(match.Groups[1].Value);
                reply.EnvChange(1, this.Database, old);
            }
            else if ((match = Regex.Match(statement, @"^CREATE\s+DATABASE\s+\[?([^\]]+)\]?$", Ignore)).Success)
                this.CreateDatabase(match.Groups[1].Value.Replace("]]", "]"));
            else if (!Regex.IsMatch(statement, @"^(SET\s|ALTER\s+DATABASE\s|IF\s.*FULLTEXTSERVICEPROPERTY)", Ignore | RegexOptions.Singleline)
                && (!this.formatOnly || Regex.IsMatch(statement, @"^SELECT\s", Ignore)))
                return this.RunOnSQLite(Translate(statement), parameters, reply);
            return -1;
        }

        private long RunOnSQLite(string sql, IDictionary<string, object> parameters, TokenWriter reply)
        {
            // The catalog rows come only from the tables in sqlite_master, each in schema dbo,
            // with one primary-key index per table in sys_indexes. In SQL Server, views, other
            // schemas and every other index also appear. INFORMATION_SCHEMA_COLUMNS gives a
            // CHARACTER_MAXIMUM_LENGTH for any declared type with a parenthesis, such as 10 for
            // decimal(10,2), where SQL Server gives NULL.
            foreach (string[] catalog in Catalogs.Where(c => sql.IndexOf("temp." + c[0], StringComparison.OrdinalIgnoreCase) >= 0))
            {
                Run(this.connection, "DELETE FROM temp." + catalog[0]);
                using (SQLiteCommand fill = new SQLiteCommand(string.Format("INSERT INTO temp.{0} {1}", catalog[0], catalog[2]), this.connection))
                {
                    fill.Parameters.AddWithValue("@catalog", this.Database);
                    fill.ExecuteNonQuery();
                }
            }
            using (SQLiteCommand command = new SQLiteCommand(sql, this.connection))
            {
                foreach (KeyValuePair<string, object> parameter in parameters ?? new Dictionary<string, object>())
                {
                    if (Regex.IsMatch(sql, Regex.Escape(parameter.Key) + @"\b", Ignore))
                        command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                }
                if (!Regex.IsMatch(sql, @"^SELECT\s", Ignore))
                    return command.ExecuteNonQuery();
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    ColumnType[] types = new ColumnType[reader.FieldCount];
                    reply.Write((byte)0x81);
                    reply.Write((ushort)types.Length);
                    for (int i = 0; i < types.Length; i++)
                    {
                        types[i] = new ColumnType(reader.GetDataTypeName(i));
                        reply.Write(0);
                        reply.Write((ushort)0x0009);
                        types[i].WriteInfo(reply);
                        reply.BVarChar(reader.GetName(i));
                    }
                    long rows = 0;
                    while (!this.formatOnly && reader.Read())
                    {
                        reply.Write((byte)0xD1);
                        for (int i = 0; i < types.Length; i++)
                            types[i].WriteValue(reply, reader.GetValue(i));
                        rows++;
                    }
                    return rows;
                }
            }
        }

        /// <summary>
        /// T-SQL into SQLite: (MAX) lengths, the catalog names, CONVERT(varbinary(n), x) as the
        /// first n bytes of x (30 without a length, all of it for max), and "Alias = t.column".
        /// </summary>
        private static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"\(\s*MAX\s*\)", "(-1)", Ignore);
            sql = Regex.Replace(sql, @"\b(master\.)?sys\.databases\b", "master.sys_databases", Ignore);
            sql = Regex.Replace(sql, @"\bsys\.(tables|indexes|index_columns|columns)\b", "temp.sys_$1", Ignore);
            sql = Regex.Replace(sql, @"\bINFORMATION_SCHEMA\.(TABLES|COLUMNS)\b", "temp.INFORMATION_SCHEMA_$1", Ignore);
            sql = Regex.Replace(sql, @"CONVERT\s*\(\s*varbinary\s*(\(\s*(-?\d+)\s*\))?\s*,\s*([^()]+?)\s*\)", m =>
                m.Groups[2].Value == "-1" ? m.Groups[3].Value : string.Format("substr({0}, 1, {1})", m.Groups[3].Value, m.Groups[1].Success ? m.Groups[2].Value : "30"), Ignore);
            return Regex.Replace(sql, @"(SELECT\s+|,\s*)(\w+)\s*=\s*(\w+\.\w+)", "$1$3 AS $2", Ignore);
        }

        /// <summary>
        /// Statements end at a ';' outside quotes and brackets, and before the SET FMTONLY and
        /// SET NO_BROWSETABLE that the client puts around a schema-only read.
        /// </summary>
        private static IEnumerable<string> Split(string batch)
        {
            List<string> statements = new List<string>();
            int start = 0;
            char closing = '\0';
            for (int i = 0; i <= batch.Length; i++)
            {
                char c = i < batch.Length ? batch[i] : ';';
                if (closing != '\0')
                    closing = c == closing ? '\0' : closing;
                else if (c == '\'' || c == '"')
                    closing = c;
                else if (c == '[')
                    closing = ']';
                else if (c == ';' || SchemaOnlySet.IsMatch(batch, i))
                {
                    statements.Add(batch.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            return statements.Where(s => s.Length > 0);
        }

        private void Use(string name)
        {
            string file = this.DatabaseFile(name);
            if (file == null)
                throw new SqlError(911, string.Format("Database '{0}' does not exist. Make sure that the name is entered correctly.", name));
            if (this.connection != null)
                this.connection.Dispose();
            this.connection = Open(file);
            Run(this.connection, string.Format("ATTACH DATABASE '{0}' AS master", Path.Combine(this.folder, "master.db").Replace("'", "''")));
            foreach (string[] catalog in Catalogs)
                Run(this.connection, string.Format("CREATE TEMP TABLE {0} ({1})", catalog[0], catalog[1]));
            this.Database = name;
        }

        private void CreateDatabase(string name)
        {
            if (this.DatabaseFile(name) != null)
                throw new SqlError(1801, string.Format("Database '{0}' already exists. Choose a different database name.", name));
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.StartsWith("."))
                throw new SqlError(15151, string.Format("Cannot use '{0}' as a database name here.", name));
            SQLiteConnection.CreateFile(Path.Combine(this.folder, name + ".db"));
            using (SQLiteCommand insert = new SQLiteCommand("INSERT INTO master.sys_databases SELECT @name, MAX(database_id) + 1 FROM master.sys_databases", this.connection))
            {
                insert.Parameters.AddWithValue("@name", name);
                insert.ExecuteNonQuery();
            }
        }

        /// <summary>The SQLite file of a database, ":memory:" for the system ones, null if none.</summary>
        private string DatabaseFile(string name)
        {
            using (SQLiteConnection master = Open(Path.Combine(this.folder, "master.db")))
            using (SQLiteCommand find = new SQLiteCommand("SELECT name, database_id FROM sys_databases WHERE name = @name", master))
            {
                find.Parameters.AddWithValue("@name", name);
                using (SQLiteDataReader reader = find.ExecuteReader())
                {
                    if (!reader.Read())
                        return null;
                    // Database ids 1 to 4 open a new, empty in-memory SQLite database on each Use,
                    // so objects made in master or tempdb are gone after the next USE or reset,
                    // unlike SQL Server, where master keeps them.
                    return Convert.ToInt32(reader[1]) <= 4 ? ":memory:" : Path.Combine(this.folder, reader.GetString(0) + ".db");
                }
            }
        }

        private static SQLiteConnection Open(string file)
        {
            SQLiteConnection connection = new SQLiteConnection(string.Format("Data Source={0};BinaryGUID=False;DateTimeFormat=InvariantCulture", file));
            connection.Open();
            return connection;
        }

        private static void Run(SQLiteConnection connection, string sql)
        {
            using (SQLiteCommand command = new SQLiteCommand(sql, connection))
                command.ExecuteNonQuery();
        }
    }

    /// <summary>An error that the client receives with SQL Server's number for it.</summary>
    public class SqlError : Exception
    {
        public SqlError(int number, string message) : base(message)
        {
            this.Number = number;
        }

        public int Number { get; private set; }
    }
}
