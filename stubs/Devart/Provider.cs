// Stand-in for the dotConnect Universal provider interfaces and types, which are not served here.
// Only the members that DBConvert's files use or implement are declared.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;

namespace Devart.Common
{
    /// <summary>
    /// Only None is declared here, while the library's enumeration has further refresh modes.
    /// </summary>
    public enum RefreshRowMode { None }
}

namespace Devart.Data.Universal
{
    /// <summary>Universal parameter types; DBConvert names them only by number.</summary>
    public enum UniDbType { }

    /// <summary>Named only by a using alias in SchemaBuilder.</summary>
    public class UniCommandBuilder { }

    /// <summary>Macros handed to IUniProvider.FormatSql; this stand-in defines none.</summary>
    public class UniMacroCollection { }

    public class UniPropertyDescriptor
    {
        public UniPropertyDescriptor(string name, string category, string description, Type type, object defaultValue)
        {
            this.Name = name;
            this.Category = category;
            this.Description = description;
            this.Type = type;
            this.DefaultValue = defaultValue;
        }

        public string Name { get; private set; }
        public string Category { get; private set; }
        public string Description { get; private set; }
        public Type Type { get; private set; }
        public object DefaultValue { get; private set; }
    }

    public class UniPropertyDescriptorCollection : Collection<UniPropertyDescriptor> { }

    /// <summary>
    /// A provider that the program plugs in. UniConnection finds it among the loaded assemblies
    /// by its ProviderName.
    /// </summary>
    public interface IUniProvider
    {
        string ProviderName { get; }
        string ProviderPrefix { get; }
        char ParameterPlaceholder { get; }
        bool AllowUnnamedParameters { get; }
        bool PortSupported { get; }
        bool DatabaseSupported { get; }
        string WebAssemblyName { get; }
        string ProviderAssemblyVersion { get; }
        string ProviderDescription { get; }
        DbProviderFactory GetProviderFactory();
        RowUpdatingEventArgs CreateRowUpdatingEventArgs(RowUpdatingEventArgs e);
        IDbConnection CreateConnection();
        IDbCommand CreateCommand();
        IDbDataAdapter CreateDataAdapter();
        IUniCommandBuilder CreateCommandBuilder();
        void DeriveParameters(IDbCommand command);
        void SetNativeDbType(IDbDataParameter nativeParameter, UniDbType uniDbType);
        UniDbType GetUniDbType(IDbDataParameter nativeParameter);
        object ConvertProviderValue(UniConnection connection, object value, IDbDataParameter nativeParameter);
        object ConvertUniValue(object value);
        object GetProviderSpecificValue(IDataReader nativeReader, int i);
        string FormatSql(string sql, IDbConnection innerConnection, UniMacroCollection userMacros);
        object CreateConnectionStringBuilder();
        void DisablePooling(IDbConnection nativeConnection);
        UniPropertyDescriptorCollection GetConnectionStringPropertyDescriptors(ref string refreshKeyword, object refreshKeywordValue);
        IDictionary GetConnectionStringSynonyms();
    }

    public interface IUniCommandBuilder : IDisposable
    {
        IDbCommand GetInsertCommand();
        IDbCommand GetUpdateCommand();
        IDbCommand GetDeleteCommand();
        void RefreshSchema();
        IDbDataAdapter DataAdapter { get; set; }
        string QuotePrefix { get; set; }
        string QuoteSuffix { get; set; }
        bool Quoted { get; set; }
        ConflictOption ConflictOption { get; set; }
        string UpdatingTable { get; set; }
        string UpdatingFields { get; set; }
        string RefreshingFields { get; set; }
        Devart.Common.RefreshRowMode RefreshMode { get; set; }
        CatalogLocation CatalogLocation { get; set; }
        bool UseSchema { get; set; }
        bool UseCatalog { get; set; }
    }
}
