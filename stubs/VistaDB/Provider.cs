// Stand-in for the VistaDB ADO.NET provider (VistaDB.Provider), which is not served here. It opens
// the same SQLite file that the engine stand-in writes and hands the SQL to System.Data.SQLite;
// values read back as their column's VistaDB type, through the declared type names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.Text.RegularExpressions;

namespace VistaDB.Provider
{
    public class VistaDBConnectionStringBuilder : DbConnectionStringBuilder
    {
        public bool Pooling
        {
            get { return !this.ContainsKey("Pooling") || Convert.ToBoolean(this["Pooling"]); }
            set { this["Pooling"] = value; }
        }
    }

    /// <summary>
    /// "Data Source=file.vdb5;Password=..." opens the file. The files carry no password here, so a
    /// given one is not checked.
    /// </summary>
    public class VistaDBConnection : DbConnection
    {
        internal readonly SQLiteConnection Inner = new SQLiteConnection();
        private string connectionString = string.Empty;

        public override string ConnectionString
        {
            get { return this.connectionString; }
            set
            {
                this.connectionString = value ?? string.Empty;
                DbConnectionStringBuilder given = new DbConnectionStringBuilder { ConnectionString = this.connectionString };
                SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder();
                // Only Data Source is carried into the SQLite connection; other keys, such as Open
                // Mode or Pooling, do nothing here, while VistaDB's provider honors them.
                builder.DataSource = given.ContainsKey("Data Source") ? given["Data Source"].ToString() : string.Empty;
                builder.BinaryGUID = false;
                builder.DateTimeFormat = SQLiteDateFormats.InvariantCulture;
                builder.FailIfMissing = true;
                this.Inner.ConnectionString = builder.ConnectionString;
            }
        }

        public override string Database { get { return string.Empty; } }
        public override string DataSource { get { return this.Inner.DataSource; } }
        public override string ServerVersion { get { return this.Inner.ServerVersion; } }
        public override ConnectionState State { get { return this.Inner.State; } }
        public override void ChangeDatabase(string databaseName) { throw new NotSupportedException(); }
        public override void Open() { this.Inner.Open(); }
        public override void Close() { this.Inner.Close(); }
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { return this.Inner.BeginTransaction(isolationLevel); }
        protected override DbCommand CreateDbCommand() { return new VistaDBCommand { Connection = this }; }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                this.Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public class VistaDBParameter : DbParameter
    {
        public VistaDBType VistaDBType { get; set; }
        public override DbType DbType { get; set; }
        public override ParameterDirection Direction { get; set; }
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get; set; }
        public override object Value { get; set; }
        public override void ResetDbType() { this.DbType = DbType.Object; }
    }

    public class VistaDBParameterCollection : DbParameterCollection
    {
        private readonly List<DbParameter> items = new List<DbParameter>();

        public override int Count { get { return this.items.Count; } }
        public override object SyncRoot { get { return ((ICollection)this.items).SyncRoot; } }
        public override int Add(object value) { this.items.Add((DbParameter)value); return this.items.Count - 1; }
        public override void AddRange(Array values) { foreach (object value in values) this.Add(value); }
        public override void Clear() { this.items.Clear(); }
        public override bool Contains(object value) { return this.items.Contains(value); }
        public override bool Contains(string value) { return this.IndexOf(value) >= 0; }
        public override void CopyTo(Array array, int index) { ((ICollection)this.items).CopyTo(array, index); }
        public override IEnumerator GetEnumerator() { return this.items.GetEnumerator(); }
        public override int IndexOf(object value) { return this.items.IndexOf((DbParameter)value); }
        public override int IndexOf(string parameterName) { return this.items.FindIndex(p => p.ParameterName == parameterName); }
        public override void Insert(int index, object value) { this.items.Insert(index, (DbParameter)value); }
        public override void Remove(object value) { this.items.Remove((DbParameter)value); }
        public override void RemoveAt(int index) { this.items.RemoveAt(index); }
        public override void RemoveAt(string parameterName) { this.items.RemoveAt(this.IndexOf(parameterName)); }
        protected override DbParameter GetParameter(int index) { return this.items[index]; }
        protected override DbParameter GetParameter(string parameterName) { return this.items[this.IndexOf(parameterName)]; }
        protected override void SetParameter(int index, DbParameter value) { this.items[index] = value; }
        protected override void SetParameter(string parameterName, DbParameter value) { this.items[this.IndexOf(parameterName)] = value; }
    }

    /// <summary>SQL with '@' named parameters, run by SQLite on the connection's file.</summary>
    public class VistaDBCommand : DbCommand
    {
        private readonly VistaDBParameterCollection parameters = new VistaDBParameterCollection();

        public VistaDBCommand()
        {
            this.CommandType = CommandType.Text;
        }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection { get { return this.parameters; } }
        protected override DbTransaction DbTransaction { get; set; }
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { return new VistaDBParameter(); }
        public override int ExecuteNonQuery() { using (SQLiteCommand command = this.CreateInner()) return command.ExecuteNonQuery(); }
        public override object ExecuteScalar() { using (SQLiteCommand command = this.CreateInner()) return command.ExecuteScalar(); }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return new VistaDBDataReader(this.CreateInner().ExecuteReader(behavior));
        }

        /// <summary>
        /// Each parameter goes over with only its name and its value, a null Value becoming DBNull.
        /// VistaDBType, DbType and Size are dropped, so SQLite binds each value by its .NET type
        /// rather than by the VistaDBType set on it, as VistaDB's provider would.
        /// </summary>
        private SQLiteCommand CreateInner()
        {
            SQLiteCommand command = new SQLiteCommand(this.CommandText, ((VistaDBConnection)this.Connection).Inner);
            command.Transaction = this.Transaction as SQLiteTransaction;
            foreach (DbParameter parameter in this.parameters)
                command.Parameters.Add(new SQLiteParameter(parameter.ParameterName, parameter.Value ?? DBNull.Value));
            return command;
        }
    }

    public class VistaDBDataReader : DbDataReader
    {
        private readonly DbDataReader inner;

        internal VistaDBDataReader(DbDataReader inner)
        {
            this.inner = inner;
        }

        public override object this[int ordinal] { get { return this.GetValue(ordinal); } }
        public override object this[string name] { get { return this.GetValue(this.GetOrdinal(name)); } }
        public override int Depth { get { return this.inner.Depth; } }
        public override int FieldCount { get { return this.inner.FieldCount; } }
        public override bool HasRows { get { return this.inner.HasRows; } }
        public override bool IsClosed { get { return this.inner.IsClosed; } }
        public override int RecordsAffected { get { return this.inner.RecordsAffected; } }
        public override bool GetBoolean(int ordinal) { return this.inner.GetBoolean(ordinal); }
        public override byte GetByte(int ordinal) { return this.inner.GetByte(ordinal); }
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { return this.inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override char GetChar(int ordinal) { return this.inner.GetChar(ordinal); }
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) { return this.inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override string GetDataTypeName(int ordinal) { return this.inner.GetDataTypeName(ordinal); }
        public override DateTime GetDateTime(int ordinal) { return this.inner.GetDateTime(ordinal); }
        public override decimal GetDecimal(int ordinal) { return this.inner.GetDecimal(ordinal); }
        public override double GetDouble(int ordinal) { return this.inner.GetDouble(ordinal); }
        public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }
        public override Type GetFieldType(int ordinal) { return this.inner.GetFieldType(ordinal); }
        public override float GetFloat(int ordinal) { return this.inner.GetFloat(ordinal); }
        public override Guid GetGuid(int ordinal) { return this.inner.GetGuid(ordinal); }
        public override short GetInt16(int ordinal) { return this.inner.GetInt16(ordinal); }
        public override int GetInt32(int ordinal) { return this.inner.GetInt32(ordinal); }
        public override long GetInt64(int ordinal) { return this.inner.GetInt64(ordinal); }
        public override string GetName(int ordinal) { return this.inner.GetName(ordinal); }
        public override int GetOrdinal(string name) { return this.inner.GetOrdinal(name); }
        public override DataTable GetSchemaTable() { return this.inner.GetSchemaTable(); }
        public override string GetString(int ordinal) { return this.inner.GetString(ordinal); }
        public override object GetValue(int ordinal) { return this.inner.GetValue(ordinal); }
        public override int GetValues(object[] values) { return this.inner.GetValues(values); }
        public override bool IsDBNull(int ordinal) { return this.inner.IsDBNull(ordinal); }
        public override bool NextResult() { return this.inner.NextResult(); }
        public override bool Read() { return this.inner.Read(); }
        public override void Close() { this.inner.Close(); }
    }

    public class VistaDBDataAdapter : DbDataAdapter
    {
        public event EventHandler<RowUpdatingEventArgs> RowUpdating;

        protected override void OnRowUpdating(RowUpdatingEventArgs value)
        {
            if (this.RowUpdating != null)
                this.RowUpdating(this, value);
        }
    }

    public class VistaDBRowUpdatingEventArgs : RowUpdatingEventArgs
    {
        public VistaDBRowUpdatingEventArgs(DataRow row, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
            : base(row, command, statementType, tableMapping)
        {
        }
    }

    public class VistaDBCommandBuilder : DbCommandBuilder
    {
        public VistaDBCommandBuilder()
        {
            this.QuotePrefix = "[";
            this.QuoteSuffix = "]";
        }

        public new VistaDBDataAdapter DataAdapter
        {
            get { return (VistaDBDataAdapter)base.DataAdapter; }
            set { base.DataAdapter = value; }
        }

        /// <summary>Adds a parameter for each distinct '@name' in the command's text.</summary>
        public static void DeriveParameters(VistaDBCommand command)
        {
            command.Parameters.Clear();
            foreach (string name in Regex.Matches(command.CommandText ?? string.Empty, @"@\w+").Cast<Match>().Select(m => m.Value).Distinct())
                command.Parameters.Add(new VistaDBParameter { ParameterName = name });
        }

        protected override void ApplyParameterInfo(DbParameter parameter, DataRow row, StatementType statementType, bool whereClause) { }
        protected override string GetParameterName(int parameterOrdinal) { return "@p" + parameterOrdinal; }
        protected override string GetParameterName(string parameterName) { return "@" + parameterName; }
        protected override string GetParameterPlaceholder(int parameterOrdinal) { return "@p" + parameterOrdinal; }

        protected override void SetRowUpdatingHandler(DbDataAdapter adapter)
        {
            VistaDBDataAdapter vistaAdapter = (VistaDBDataAdapter)adapter;
            if (adapter == base.DataAdapter)
                vistaAdapter.RowUpdating -= this.OnRowUpdating;
            else
                vistaAdapter.RowUpdating += this.OnRowUpdating;
        }

        private void OnRowUpdating(object sender, RowUpdatingEventArgs e)
        {
            this.RowUpdatingHandler(e);
        }
    }

    public class VistaDBProviderFactory : DbProviderFactory
    {
        public static readonly VistaDBProviderFactory Instance = new VistaDBProviderFactory();

        public override DbConnection CreateConnection() { return new VistaDBConnection(); }
        public override DbCommand CreateCommand() { return new VistaDBCommand(); }
        public override DbParameter CreateParameter() { return new VistaDBParameter(); }
        public override DbDataAdapter CreateDataAdapter() { return new VistaDBDataAdapter(); }
        public override DbCommandBuilder CreateCommandBuilder() { return new VistaDBCommandBuilder(); }
        public override DbConnectionStringBuilder CreateConnectionStringBuilder() { return new VistaDBConnectionStringBuilder(); }
    }
}
