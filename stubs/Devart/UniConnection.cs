// Stand-in for dotConnect Universal's connection, command and data adapter, which are not served
// here. By its Provider a UniConnection hands each call on to a real ADO.NET provider: "SQL Server"
// to System.Data.SqlClient, "SQLite" to System.Data.SQLite, and any other name to the program's
// IUniProvider of that ProviderName.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Text;

namespace Devart.Data.Universal
{
    /// <summary>
    /// This class implements only IDisposable. The library's UniConnection derives from
    /// DbConnection, so unlike the real class this one cannot be used as an IDbConnection or
    /// DbConnection.
    /// </summary>
    public class UniConnection : IDisposable
    {
        private IDbConnection inner;
        private IUniProvider uniProvider;

        public string Provider { get; set; }
        public string DataSource { get; set; }
        public string Database { get; set; }
        public string UserId { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Port is never read; no connection string built below includes it. dotConnect Universal
        /// hands the port on to providers that support one.
        /// </summary>
        public int Port { get; set; }

        public void Open()
        {
            if (this.Inner.State != ConnectionState.Open)
                this.Inner.Open();
        }

        public void Close()
        {
            if (this.inner != null)
                this.inner.Close();
        }

        public void Dispose()
        {
            if (this.inner != null)
                this.inner.Dispose();
            this.inner = null;
        }

        /// <summary>
        /// The provider's connection. A closed one is made anew, so that it follows the
        /// properties as they are now.
        /// </summary>
        internal IDbConnection Inner
        {
            get
            {
                if (this.inner == null || this.inner.State == ConnectionState.Closed)
                {
                    this.Dispose();
                    this.inner = this.CreateInner();
                }
                return this.inner;
            }
        }

        /// <summary>What '?' becomes where the provider takes no unnamed parameters, else null.</summary>
        internal string NamedPlaceholder
        {
            get
            {
                if (this.uniProvider != null)
                    return this.uniProvider.AllowUnnamedParameters ? null : this.uniProvider.ParameterPlaceholder.ToString();
                return this.Provider == "SQL Server" ? "@" : null;
            }
        }

        internal IDbCommand CreateCommand()
        {
            IDbConnection connection = this.Inner;
            IDbCommand command = this.uniProvider != null ? this.uniProvider.CreateCommand() : connection.CreateCommand();
            command.Connection = connection;
            return command;
        }

        internal DbDataAdapter CreateDataAdapter()
        {
            if (this.uniProvider != null)
                return (DbDataAdapter)this.uniProvider.CreateDataAdapter();
            if (this.Provider == "SQL Server")
                return new SqlDataAdapter();
            return new SQLiteDataAdapter();
        }

        private IDbConnection CreateInner()
        {
            this.uniProvider = null;
            if (this.Provider == "SQL Server")
            {
                SqlConnectionStringBuilder sql = new SqlConnectionStringBuilder();
                sql.DataSource = this.DataSource ?? string.Empty;
                sql.InitialCatalog = this.Database ?? string.Empty;
                if (string.IsNullOrEmpty(this.UserId))
                {
                    sql.IntegratedSecurity = true;
                }
                else
                {
                    sql.UserID = this.UserId;
                    sql.Password = this.Password ?? string.Empty;
                }
                return new SqlConnection(sql.ConnectionString);
            }
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder["Data Source"] = this.DataSource ?? string.Empty;
            if (this.Provider == "SQLite")
            {
                // Debian's SQLite has no encryption, so a password is not handed on. GUIDs are
                // kept as 36-character text and dates read back from their text.
                builder["BinaryGUID"] = false;
                builder["DateTimeFormat"] = "InvariantCulture";
                return new SQLiteConnection(builder.ConnectionString);
            }
            // For providers other than SQL Server, only Data Source and, here, Password are handed
            // on, and Database and UserId are dropped. dotConnect Universal passes these on in the
            // connection string.
            if (!string.IsNullOrEmpty(this.Password))
                builder["Password"] = this.Password;
            this.uniProvider = FindProvider(this.Provider);
            IDbConnection connection = this.uniProvider.CreateConnection();
            connection.ConnectionString = builder.ConnectionString;
            return connection;
        }

        /// <summary>Looks for a public IUniProvider of that ProviderName in the loaded assemblies.</summary>
        private static IUniProvider FindProvider(string name)
        {
            foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.IsDynamic ? Type.EmptyTypes : assembly.GetExportedTypes();
                }
                catch (Exception)
                {
                    continue;
                }
                foreach (Type type in types)
                {
                    if (!type.IsAbstract && typeof(IUniProvider).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null)
                    {
                        IUniProvider provider = (IUniProvider)Activator.CreateInstance(type);
                        if (provider.ProviderName == name)
                            return provider;
                    }
                }
            }
            throw new ArgumentException(string.Format("Unknown provider '{0}'", name));
        }
    }

    /// <summary>
    /// The library's UniParameter derives from DbParameter; this one is a plain holder of a name
    /// and a value.
    /// </summary>
    public class UniParameter
    {
        public string ParameterName { get; set; }
        public object Value { get; set; }
    }

    /// <summary>
    /// The library's UniCommand derives from DbCommand; this one only implements IDisposable and
    /// offers none of the reader or scalar methods.
    /// </summary>
    public class UniCommand : IDisposable
    {
        private bool parameterCheck;

        public UniCommand(string commandText, UniConnection connection)
        {
            this.CommandText = commandText;
            this.Connection = connection;
            this.Parameters = new List<UniParameter>();
        }

        public string CommandText { get; set; }
        public UniConnection Connection { get; set; }
        public List<UniParameter> Parameters { get; private set; }

        /// <summary>
        /// When set, each '?' outside quotes and brackets becomes one positional parameter.
        /// </summary>
        public bool ParameterCheck
        {
            get { return this.parameterCheck; }
            set
            {
                this.parameterCheck = value;
                this.Parameters.Clear();
                int count;
                if (value)
                    Mark(this.CommandText, null, out count);
                else
                    count = 0;
                for (int i = 1; i <= count; i++)
                    this.Parameters.Add(new UniParameter { ParameterName = "p" + i });
            }
        }

        public int ExecuteNonQuery()
        {
            using (IDbCommand command = this.CreateNative())
            {
                return command.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The provider's command, with the parameters bound in order; they are renamed where the
        /// provider takes no unnamed ones, so "a=? AND b=?" becomes "a=@p1 AND b=@p2".
        /// </summary>
        internal IDbCommand CreateNative()
        {
            IDbCommand command = this.Connection.CreateCommand();
            string prefix = this.Connection.NamedPlaceholder;
            int count;
            command.CommandText = this.parameterCheck ? Mark(this.CommandText, prefix, out count) : this.CommandText;
            for (int i = 0; i < this.Parameters.Count; i++)
            {
                IDbDataParameter parameter = command.CreateParameter();
                if (prefix != null)
                    parameter.ParameterName = prefix + "p" + (i + 1);
                parameter.Value = this.Parameters[i].Value ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }

        private static string Mark(string sql, string prefix, out int count)
        {
            StringBuilder result = new StringBuilder();
            char closing = '\0';
            count = 0;
            foreach (char c in sql ?? string.Empty)
            {
                if (closing != '\0')
                {
                    if (c == closing)
                        closing = '\0';
                }
                else if (c == '\'' || c == '"')
                {
                    closing = c;
                }
                else if (c == '[')
                {
                    closing = ']';
                }
                else if (c == '?')
                {
                    count++;
                    if (prefix != null)
                    {
                        result.Append(prefix).Append('p').Append(count);
                        continue;
                    }
                }
                result.Append(c);
            }
            return result.ToString();
        }
    }

    /// <summary>Fills through the provider's own data adapter.</summary>
    public class UniDataAdapter : IDisposable
    {
        private readonly UniCommand command;

        public UniDataAdapter(UniCommand command)
        {
            this.command = command;
        }

        public int Fill(DataTable table)
        {
            using (DbDataAdapter adapter = this.CreateAdapter())
            {
                return adapter.Fill(table);
            }
        }

        public DataTable FillSchema(DataTable table, SchemaType schemaType)
        {
            using (DbDataAdapter adapter = this.CreateAdapter())
            {
                return adapter.FillSchema(table, schemaType);
            }
        }

        public void Dispose()
        {
        }

        private DbDataAdapter CreateAdapter()
        {
            // The command first: it makes the connection, which picks the provider.
            IDbCommand select = this.command.CreateNative();
            DbDataAdapter adapter = this.command.Connection.CreateDataAdapter();
            ((IDbDataAdapter)adapter).SelectCommand = select;
            return adapter;
        }
    }
}
