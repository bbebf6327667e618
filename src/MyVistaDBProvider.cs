/*
 * Plugs VistaDB into Devart's universal data access layer by implementing IUniProvider, so a
 * UniConnection can create VistaDB connections, commands, adapters and command builders. Parameter
 * types are converted through VistaDBTypeMapping in both directions, while values pass through
 * unchanged. Connection string keywords are described by a descriptor list built once and shared,
 * with a few synonyms mapped to their main keywords. VistaDBCommandBuilderWrapper forwards command
 * building to VistaDB's own builder and reports fixed values for the options it does not support.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;
using Devart.Data.Universal;
using VistaDB.Provider;
using VistaDB;

namespace DBConvert
{
    public class MyVistaDBProvider : IUniProvider
    {
        /// <summary>
        /// Static, so it is built on the first request and then kept for all instances.
        /// </summary>
        private static UniPropertyDescriptorCollection _connectionPropertyDescriptors;
        /// <summary>
        /// Replaced by the VistaDB assembly's version once CreateConnection has run; until then
        /// this text is returned.
        /// </summary>
        private string _assemblyVersion = "Not available";

        #region IUniProvider Members

        public MyVistaDBProvider()
        {
        }

        public string ProviderName
        {
            get { return "VistaDB5"; }
        }

        public string ProviderPrefix
        {
            get { return "VDB"; }
        }

        /// <summary>
        /// Parameters are named with @, and AllowUnnamedParameters below is false, so placeholders
        /// must carry names.
        /// </summary>
        public char ParameterPlaceholder
        {
            get { return '@'; }
        }

        public bool AllowUnnamedParameters
        {
            get { return false; }
        }

        public bool PortSupported
        {
            get { return true; }
        }

        public bool DatabaseSupported
        {
            get { return true; }
        }

        public string WebAssemblyName
        {
            get { return "System.Web"; }
        }

        public string ProviderAssemblyVersion
        {
            get { return _assemblyVersion; }
        }

        public string ProviderDescription
        {
            get { return "VistaDB ADO.NET Data Provider"; }
        }

        public DbProviderFactory GetProviderFactory()
        {
            return VistaDBProviderFactory.Instance;
        }

        public RowUpdatingEventArgs CreateRowUpdatingEventArgs(RowUpdatingEventArgs e)
        {
            // Wraps the generic event arguments in VistaDB's own type, keeping the row, command,
            // statement type and table mapping.
            return new VistaDBRowUpdatingEventArgs(e.Row, e.Command, e.StatementType, e.TableMapping);
        }

        public IDbConnection CreateConnection()
        {
            IDbConnection res = new VistaDBConnection();
            // Each call stores the version of the assembly that holds the connection type, so
            // ProviderAssemblyVersion reports it from then on.
            _assemblyVersion = res.GetType().Assembly.GetName().Version.ToString();
            return res;
        }

        public IDbCommand CreateCommand()
        {
            return new VistaDBCommand();
        }

        public IDbDataAdapter CreateDataAdapter()
        {
            return new VistaDBDataAdapter();
        }

        public IUniCommandBuilder CreateCommandBuilder()
        {
            return new VistaDBCommandBuilderWrapper();
        }

        public void DeriveParameters(IDbCommand command)
        {
            // The as cast yields null for any command that is not a VistaDBCommand.
            VistaDBCommandBuilder.DeriveParameters(command as VistaDBCommand);
        }

        /// <summary>
        /// A parameter of another type is left unchanged. Otherwise its VistaDB type is looked up,
        /// which throws ArgumentException for a UniDbType with no mapping.
        /// </summary>
        public void SetNativeDbType(IDbDataParameter nativeParameter, UniDbType uniDbType)
        {
            VistaDBParameter param = nativeParameter as VistaDBParameter;
            if (param != null)
                param.VistaDBType = VistaDBTypeMapping.GetSpecificType(uniDbType);
        }

        /// <summary>
        /// Throws ArgumentException for a parameter that is not a VistaDBParameter. It also throws,
        /// through the mapping, for a VistaDB type that has no default UniDbType.
        /// </summary>
        public UniDbType GetUniDbType(IDbDataParameter nativeParameter)
        {
            VistaDBParameter param = nativeParameter as VistaDBParameter;
            if (param != null)
                return VistaDBTypeMapping.GetUniDbType(param.VistaDBType);
            else
                throw new ArgumentException("nativeParameter");
        }

        /// <summary>
        /// Values are passed through unchanged here and in ConvertUniValue below.
        /// </summary>
        public object ConvertProviderValue(UniConnection connection, object value, IDbDataParameter nativeParameter)
        {
            return value;
        }

        public object ConvertUniValue(object value)
        {
            return value;
        }

        /// <summary>
        /// Reads the value with GetValue, so no VistaDB-specific value type is returned; a reader
        /// of any other type throws.
        /// </summary>
        public object GetProviderSpecificValue(IDataReader nativeReader, int i)
        {
            VistaDBDataReader reader = nativeReader as VistaDBDataReader;
            if (reader != null)
            {
                return reader.GetValue(i);
            }
            throw new ArgumentException("nativeReader");
        }

        /// <summary>
        /// SQL is returned as given, so user macros are not expanded here.
        /// </summary>
        public string FormatSql(string sql, IDbConnection innerConnection, UniMacroCollection userMacros)
        {
            return sql;
        }

        object IUniProvider.CreateConnectionStringBuilder()
        {
            return new VistaDBConnectionStringBuilder();
        }

        /// <summary>
        /// Rewrites the connection string with Pooling set to false. Any exception while setting it
        /// or writing it back is ignored.
        /// </summary>
        void IUniProvider.DisablePooling(IDbConnection nativeConnection)
        {
            VistaDBConnectionStringBuilder builder = new VistaDBConnectionStringBuilder();
            builder.ConnectionString = nativeConnection.ConnectionString;
            try
            {
                builder.Pooling = false;
                nativeConnection.ConnectionString = builder.ToString();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The descriptor list is built on the first call and cached. Each call returns a new
        /// collection holding the same descriptor objects, so callers can add or remove entries
        /// without changing the cache.
        /// </summary>
        UniPropertyDescriptorCollection IUniProvider.GetConnectionStringPropertyDescriptors(ref string refreshKeyword, object refreshKeywordValue)
        {
            if (_connectionPropertyDescriptors == null)
            {
                UniPropertyDescriptorCollection propertyDescriptors = new UniPropertyDescriptorCollection();

                propertyDescriptors.Add(new UniPropertyDescriptor("Connection Timeout", "Advanced", "The time (in seconds) to wait for a connection to open, 'Connect Timeout=X' in the ConnectionString.", typeof(System.Int32), 15));
                propertyDescriptors.Add(new UniPropertyDescriptor("Data Source", "Source", "Current data source, 'Data Source=X' in the connection string", typeof(System.String), String.Empty));
                propertyDescriptors.Add(new UniPropertyDescriptor("Max Pool Size", "Pooling", "The maximum number of connections allowed in the pool", typeof(System.Int32), 100));
                propertyDescriptors.Add(new UniPropertyDescriptor("Min Pool Size", "Pooling", "The minimum number of connections allowed in the pool", typeof(System.Int32), 0));
                propertyDescriptors.Add(new UniPropertyDescriptor("Password", "Security", "The user password.", typeof(System.String), String.Empty));
                propertyDescriptors.Add(new UniPropertyDescriptor("Pooling", "Pooling", "When true, the connection object is drawn from the approptiate pool, or, if necessary, is created and added to the appropriate pool", typeof(System.Boolean), true));
                propertyDescriptors.Add(new UniPropertyDescriptor("Open Mode", "Source", "The mode for opening the database.", typeof(int), VistaDBDatabaseOpenMode.NonexclusiveReadWrite));

                _connectionPropertyDescriptors = propertyDescriptors;
            }

            UniPropertyDescriptorCollection list = new UniPropertyDescriptorCollection();
            foreach (UniPropertyDescriptor descr in _connectionPropertyDescriptors)
                list.Add(descr);

            return list;
        }

        /// <summary>
        /// Returns a new case-insensitive table on each call, mapping other keywords to the main
        /// ones. For example, "SERVER" and "Host" both mean Data Source, and "pwd" means Password.
        /// </summary>
        IDictionary IUniProvider.GetConnectionStringSynonyms()
        {
            return new Hashtable(StringComparer.InvariantCultureIgnoreCase) { { "pwd", "Password" }, { "Host", "Data Source" }, { "Server", "Data Source" }, { "Connect timeout", "Connection Timeout" } };
        }

        #endregion
    }

    /// <summary>
    /// Adapts VistaDB's command builder to Devart's IUniCommandBuilder. Insert, update and delete
    /// commands, schema refresh, the data adapter, quoting and the conflict option are forwarded.
    /// Quoted, UseSchema and UseCatalog always report true, the updating and refreshing settings
    /// report empty or default values, and their setters discard the value; CatalogLocation is only
    /// stored here.
    /// </summary>
    internal class VistaDBCommandBuilderWrapper : IUniCommandBuilder
    {
        /// <summary>
        /// Owned by the wrapper and disposed with it.
        /// </summary>
        private VistaDBCommandBuilder commandBuilder = new VistaDBCommandBuilder();

        void IDisposable.Dispose()
        {
            this.commandBuilder.Dispose();
        }

        public IDbCommand GetInsertCommand()
        {
            return this.commandBuilder.GetInsertCommand();
        }


        public IDbCommand GetUpdateCommand()
        {
            return this.commandBuilder.GetUpdateCommand();
        }


        public IDbCommand GetDeleteCommand()
        {
            return this.commandBuilder.GetDeleteCommand();
        }

        public void RefreshSchema()
        {
            this.commandBuilder.RefreshSchema();
        }


        public System.Data.IDbDataAdapter DataAdapter
        {
            get
            {
                return this.commandBuilder.DataAdapter;
            }
            set
            {
                // An adapter of any other type makes this cast throw InvalidCastException.
                this.commandBuilder.DataAdapter = (VistaDB.Provider.VistaDBDataAdapter)value;
            }
        }

        public string QuotePrefix
        {
            get
            {
                return this.commandBuilder.QuotePrefix;
            }
            set
            {
                this.commandBuilder.QuotePrefix = value;
            }
        }

        public string QuoteSuffix
        {
            get
            {
                return this.commandBuilder.QuoteSuffix;
            }
            set
            {
                this.commandBuilder.QuoteSuffix = value;
            }
        }

        public bool Quoted
        {
            get
            {
                return true;
            }
            set
            {
            }
        }

        public System.Data.ConflictOption ConflictOption
        {
            get
            {
                return this.commandBuilder.ConflictOption;
            }
            set
            {
                this.commandBuilder.ConflictOption = value;
            }
        }

        protected string GetParameterName(int parameterOrdinal)
        {
            return "@p" + parameterOrdinal.ToString();
        }

        protected string GetParameterName(string parameterName)
        {
            if (parameterName.Length > 0 && parameterName[0] == '@')
                return parameterName;
            return "@" + parameterName;
        }

        protected string GetParameterPlaceholder(int parameterOrdinal)
        {
            return "@p" + parameterOrdinal.ToString();
        }

        public string UpdatingTable
        {
            get
            {
                return String.Empty;
            }
            set
            {
            }
        }

        public string UpdatingFields
        {
            get
            {
                return String.Empty;
            }
            set
            {
            }
        }

        public string RefreshingFields
        {
            get
            {
                return String.Empty;
            }
            set
            {
            }
        }

        public Devart.Common.RefreshRowMode RefreshMode
        {
            get
            {
                return default(Devart.Common.RefreshRowMode);
            }
            set
            {
            }
        }

        /// <summary>
        /// Starts at CatalogLocation.Start and holds whatever is set; the wrapped builder never
        /// sees it.
        /// </summary>
        CatalogLocation catalogLocation = CatalogLocation.Start;
        public CatalogLocation CatalogLocation
        {
            get { return catalogLocation; }
            set { catalogLocation = value; }
        }

        public bool UseSchema
        {
            get
            {
                return true;
            }
            set
            {
            }
        }

        public bool UseCatalog
        {
            get
            {
                return true;
            }
            set
            {
            }
        }
    }
}
