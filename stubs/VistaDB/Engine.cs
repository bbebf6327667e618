// Stand-in for the VistaDB engine (VistaDB.DDA), which is not served here. A file that it writes is
// a SQLite database underneath: each column is declared with its VistaDB type name, a primary key
// is the table's PRIMARY KEY, and an identity is a trigger that numbers a row inserted without it.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;

namespace VistaDB
{
    public enum VistaDBType { Bit, DateTime, Decimal, Float, Image, Int, NText, NVarChar, UniqueIdentifier, BigInt, Real, TinyInt }

    public enum VistaDBDatabaseOpenMode { NonexclusiveReadOnly, NonexclusiveReadWrite }
}

namespace VistaDB.DDA
{
    public static class VistaDBEngine
    {
        public static readonly VistaDBEngineConnections Connections = new VistaDBEngineConnections();
    }

    public class VistaDBEngineConnections
    {
        public IVistaDBDDA OpenDDA()
        {
            return new VistaDBDDA();
        }
    }

    public interface IVistaDBDDA
    {
        IVistaDBDatabase CreateDatabase(string fileName, bool stayExclusive, string password, int pageSize, int lcid, bool caseSensitive);
        IVistaDBDatabase OpenDatabase(string fileName, VistaDBDatabaseOpenMode mode, string password);
    }

    public interface IVistaDBDatabase
    {
        IEnumerable<string> GetTableNames();
        IVistaDBTableSchema TableSchema(string tableName);
        IVistaDBTableSchema NewTable(string tableName);
        void CreateTable(IVistaDBTableSchema schema, bool temporary, bool inMemory);
        void Close();
    }

    public interface IVistaDBColumnAttributes
    {
        string Name { get; }
        Type SystemType { get; }
    }

    public interface IVistaDBTableSchema
    {
        int ColumnCount { get; }
        IVistaDBColumnAttributes this[int index] { get; }
        void AddColumn(string name, VistaDBType type);
        void AddColumn(string name, VistaDBType type, int length);
        void DefineColumnAttributes(string name, bool allowNull, bool readOnly, bool encrypted, bool packed, string description);
        void DefineIdentity(string name, string seed, string step);
        void DefineIndex(string name, string columns, bool primary, bool unique);
    }

    internal class VistaDBDDA : IVistaDBDDA
    {
        /// <summary>
        /// Only the file name is used here: the password is ignored and the file is a plain SQLite
        /// file, whereas VistaDB uses a given password to encrypt the database. stayExclusive,
        /// pageSize, lcid and caseSensitive have no effect either.
        /// </summary>
        public IVistaDBDatabase CreateDatabase(string fileName, bool stayExclusive, string password, int pageSize, int lcid, bool caseSensitive)
        {
            if (File.Exists(fileName))
                throw new IOException(string.Format("Database '{0}' already exists.", fileName));
            SQLiteConnection.CreateFile(fileName);
            return new Database(fileName, false);
        }

        /// <summary>
        /// The password is ignored here, unlike VistaDB, which needs the right one to open an
        /// encrypted database.
        /// </summary>
        public IVistaDBDatabase OpenDatabase(string fileName, VistaDBDatabaseOpenMode mode, string password)
        {
            if (!File.Exists(fileName))
                throw new FileNotFoundException(string.Format("Database '{0}' not found.", fileName), fileName);
            return new Database(fileName, mode == VistaDBDatabaseOpenMode.NonexclusiveReadOnly);
        }
    }

    internal class Database : IVistaDBDatabase
    {
        private readonly SQLiteConnection connection;

        public Database(string fileName, bool readOnly)
        {
            SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder();
            builder.DataSource = fileName;
            builder.ReadOnly = readOnly;
            this.connection = new SQLiteConnection(builder.ConnectionString);
            this.connection.Open();
        }

        public IEnumerable<string> GetTableNames()
        {
            List<string> names = new List<string>();
            using (SQLiteCommand command = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite\\_%' ESCAPE '\\' ORDER BY rowid", this.connection))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                    names.Add(reader.GetString(0));
            }
            return names;
        }

        public IVistaDBTableSchema TableSchema(string tableName)
        {
            TableSchema schema = new TableSchema(tableName);
            using (SQLiteCommand command = new SQLiteCommand(string.Format("PRAGMA table_info(\"{0}\")", tableName.Replace("\"", "\"\"")), this.connection))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    string declared = reader["type"].ToString();
                    int open = declared.IndexOf('(');
                    VistaDBType type = (VistaDBType)Enum.Parse(typeof(VistaDBType), open < 0 ? declared : declared.Substring(0, open), true);
                    schema.AddColumn(reader["name"].ToString(), type, open < 0 ? 0 : Convert.ToInt32(declared.Substring(open + 1).TrimEnd(')')));
                    schema.DefineColumnAttributes(reader["name"].ToString(), Convert.ToInt32(reader["notnull"]) == 0, false, false, false, null);
                }
            }
            if (schema.ColumnCount == 0)
                throw new ArgumentException(string.Format("Table '{0}' not found.", tableName));
            return schema;
        }

        public IVistaDBTableSchema NewTable(string tableName)
        {
            return new TableSchema(tableName);
        }

        public void CreateTable(IVistaDBTableSchema schema, bool temporary, bool inMemory)
        {
            TableSchema table = (TableSchema)schema;
            using (SQLiteTransaction transaction = this.connection.BeginTransaction())
            {
                foreach (string sql in table.CreateStatements())
                {
                    using (SQLiteCommand command = new SQLiteCommand(sql, this.connection, transaction))
                        command.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }

        public void Close()
        {
            this.connection.Dispose();
        }
    }

    internal class Column : IVistaDBColumnAttributes
    {
        public string Name { get; set; }
        public VistaDBType Type { get; set; }
        public int Length { get; set; }
        public bool AllowNull { get; set; }

        public Type SystemType
        {
            get
            {
                switch (this.Type)
                {
                    case VistaDBType.NVarChar:
                    case VistaDBType.NText: return typeof(string);
                    case VistaDBType.UniqueIdentifier: return typeof(Guid);
                    case VistaDBType.DateTime: return typeof(DateTime);
                    case VistaDBType.Int: return typeof(int);
                    case VistaDBType.BigInt: return typeof(long);
                    case VistaDBType.Real: return typeof(float);
                    case VistaDBType.TinyInt: return typeof(byte);
                    case VistaDBType.Decimal: return typeof(decimal);
                    case VistaDBType.Bit: return typeof(bool);
                    case VistaDBType.Image: return typeof(byte[]);
                    default: return typeof(double);
                }
            }
        }

        public string Declaration
        {
            get
            {
                string type = this.Length > 0 ? string.Format("{0}({1})", this.Type, this.Length) : this.Type.ToString();
                return string.Format("{0} {1}{2}", Quote(this.Name), type, this.AllowNull ? string.Empty : " NOT NULL");
            }
        }

        public static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }
    }

    internal class TableSchema : IVistaDBTableSchema
    {
        private readonly string name;
        private readonly List<Column> columns = new List<Column>();
        private string[] primaryKey = new string[0];
        private Column identity;
        private string identitySeed;
        private string identityStep;

        public TableSchema(string name)
        {
            this.name = name;
        }

        public int ColumnCount
        {
            get { return this.columns.Count; }
        }

        public IVistaDBColumnAttributes this[int index]
        {
            get { return this.columns[index]; }
        }

        public void AddColumn(string name, VistaDBType type)
        {
            this.AddColumn(name, type, 0);
        }

        public void AddColumn(string name, VistaDBType type, int length)
        {
            this.columns.Add(new Column { Name = name, Type = type, Length = length, AllowNull = true });
        }

        /// <summary>
        /// Only allowNull is kept here; readOnly, encrypted, packed and description are dropped,
        /// where VistaDB stores them with the column.
        /// </summary>
        public void DefineColumnAttributes(string name, bool allowNull, bool readOnly, bool encrypted, bool packed, string description)
        {
            this.Find(name).AllowNull = allowNull;
        }

        public void DefineIdentity(string name, string seed, string step)
        {
            this.identity = this.Find(name);
            this.identitySeed = long.Parse(seed).ToString();
            this.identityStep = long.Parse(step).ToString();
        }

        /// <summary>
        /// A non-primary index throws here, while VistaDB also builds ordinary and unique indexes.
        /// </summary>
        public void DefineIndex(string name, string columns, bool primary, bool unique)
        {
            if (!primary)
                throw new NotSupportedException("Only a primary key index is supported.");
            this.primaryKey = columns.Split(';').Select(column => this.Find(column.Trim()).Name).ToArray();
        }

        public IEnumerable<string> CreateStatements()
        {
            List<string> parts = this.columns.Select(column => column.Declaration).ToList();
            if (this.primaryKey.Length > 0)
                parts.Add(string.Format("PRIMARY KEY ({0})", string.Join(",", this.primaryKey.Select(Column.Quote))));
            yield return string.Format("CREATE TABLE {0} ({1})", Column.Quote(this.name), string.Join(",", parts));
            if (this.identity != null)
            {
                // A row inserted without the identity is inserted again with the next value, and
                // the first insert is dropped.
                string all = string.Join(",", this.columns.Select(column => Column.Quote(column.Name)));
                string values = string.Join(",", this.columns.Select(column => column == this.identity
                    ? string.Format("(SELECT COALESCE(MAX({0}) + {1}, {2}) FROM {3})", Column.Quote(column.Name), this.identityStep, this.identitySeed, Column.Quote(this.name))
                    : "NEW." + Column.Quote(column.Name)));
                yield return string.Format("CREATE TRIGGER {0} BEFORE INSERT ON {1} WHEN NEW.{2} IS NULL BEGIN INSERT INTO {1} ({3}) VALUES ({4}); SELECT RAISE(IGNORE); END",
                    Column.Quote(this.name + "_identity"), Column.Quote(this.name), Column.Quote(this.identity.Name), all, values);
            }
        }

        private Column Find(string name)
        {
            Column column = this.columns.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            if (column == null)
                throw new ArgumentException(string.Format("Column '{0}' not found in table '{1}'.", name, this.name));
            return column;
        }
    }
}
