/*
 * Reads a SQL Server database's table layout into a DataSet and writes such a DataSet back out as
 * a new SQL Server database, as overrides of the SchemaBuilder base class. On the read side,
 * AddTables lists the base tables. For each one it queries INFORMATION_SCHEMA.COLUMNS and the sys
 * catalog views for primary-key columns, maps each SQL type name to a .NET type and builds a
 * DataTable. On the write side, CreateDatabase connects to master with a plain SqlConnection,
 * creates and configures the catalog, then reopens the caller's UniConnection and hands the schema
 * to the base CreateDatabase. FormatInsert gives the parameterized INSERT text for a table's rows.
 */
using Devart.Data.Universal;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;

namespace DBConvert.Builder
{
    /// <summary>
    /// AddTables and CreateDatabase each open the UniConnection and close it in a finally block.
    /// GetTableNames does not open it and relies on AddTables having opened it first.
    /// </summary>
    public class SQLServerBuilder
        : SchemaBuilder
    {
        /// <summary>
        /// Returns base-table names sorted by name; the TABLE_TYPE filter leaves views out. Rows
        /// with a null name are skipped, and a null result from GetData gives an empty list.
        /// </summary>
        protected override List<string> GetTableNames(UniConnection Connection)
        {
            List<string> tables = new List<string>();

            DataTable table = base.GetData(Connection, "SELECT TABLE_NAME as name FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE <> 'VIEW' ORDER BY TABLE_NAME");
            if (table != null)
            {
                foreach (DataRow row in table.Rows)
                {
                    if (!row.IsNull("name"))
                    {
                        tables.Add(row["name"].ToString());
                    }
                }
            }
            return tables;
        }

        protected override void AddTables(UniConnection Connection, DataSet Schema)
        {
            base.AddTables(Connection, Schema);

            Connection.Open();

            try
            {
                List<string> tables = GetTableNames(Connection);
                // Both lists are reused across tables and cleared at the start of each table, so
                // key columns from one table never carry over into the next.
                List<DataColumn> primaryKeyColumns = new List<DataColumn>();
                List<string> primaryKeyNames=new List<string>();

                foreach (string tableName in tables)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("Table '{0}'", tableName));

                    int seed = 1;

                    DataTable dataTable = new DataTable(tableName);
                    // One row comes back per column of the table. Quotes in the name are doubled
                    // for the literal, so a table named O'Brien is matched as 'O''Brien'.
                    DataTable columns = GetData(Connection, string.Format("SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='{0}'", tableName.Replace("'", "''")));

                    // Traces the column names of the INFORMATION_SCHEMA result set itself, not the
                    // columns of the table being read.
                    foreach (DataColumn column in columns.Columns)
                    {
                        System.Diagnostics.Trace.WriteLine(column.ColumnName);
                    }

                    primaryKeyColumns.Clear();
                    primaryKeyNames.Clear();

                    // Joins sys.indexes to its index columns, the table columns and the table, and
                    // keeps only the primary-key index of the named table. ColumnName gives the
                    // key column names in index_column_id order.
                    string sql = @"
                        SELECT 
                            TableName = t.name,
                            IndexName = ind.name,
                            IndexId = ind.index_id,
                            ColumnId = ic.index_column_id,
                            ColumnName = col.name,
                            ind.*,
                            ic.*,
                            col.* 
                        FROM 
                            sys.indexes ind 
                        INNER JOIN 
                            sys.index_columns ic ON  ind.object_id = ic.object_id and ind.index_id = ic.index_id 
                        INNER JOIN 
                            sys.columns col ON ic.object_id = col.object_id and ic.column_id = col.column_id 
                        INNER JOIN 
                            sys.tables t ON ind.object_id = t.object_id 
                        WHERE 
                            ind.is_primary_key = 1
                            AND t.name = '{0}' 
                        ORDER BY 
                            t.name, ind.name, ind.index_id, ic.index_column_id ";

                    DataTable indexes = GetData(Connection, string.Format(sql,tableName.Replace("'", "''")));

                    // Only the names are kept. A table column is later treated as a key column
                    // when its name appears in this list.
                    foreach (DataRow index in indexes.Rows)
                    {
                        if (index.IsNull("ColumnName")==false)
                        {
                            primaryKeyNames.Add(index["ColumnName"].ToString());
                        }
                    }

                    // Column order in dataTable follows the row order from
                    // INFORMATION_SCHEMA.COLUMNS, which this query does not sort.
                    foreach (DataRow column in columns.Rows)
                    {
                        DataColumn newColumn = dataTable.Columns.Add();
                        newColumn.ColumnName = column["COLUMN_NAME"].ToString();
                        // Key columns are collected in the order the column rows come back, not in
                        // key order. For a key declared as (B, A) where column A's row comes
                        // first, the DataTable key becomes (A, B).
                        if (primaryKeyNames.IndexOf(newColumn.ColumnName) >= 0)
                        {
                            primaryKeyColumns.Add(newColumn);
                        }
                        // Each supported type sets "typed". Any SQL type not listed here, such as
                        // xml or sql_variant, throws and stops the whole schema read.
                        string dataType = column["DATA_TYPE"].ToString().ToLower();
                        bool typed = false;

                        System.Diagnostics.Trace.WriteLine(string.Format("{0} is {1}", newColumn.ColumnName, dataType));

                        // The checks are separate ifs rather than an else chain. No type name
                        // matches more than one branch, so the ifs behave like one.
                        if (dataType == "uniqueidentifier")
                        {
                            typed = true;
                            newColumn.DataType = typeof(Guid);
                        }
                        
                        // real is widened to double as well, so CreateTable writes it back as
                        // double precision.
                        if (dataType == "float" || dataType == "real")
                        {
                            typed = true;
                            newColumn.DataType = typeof(double);
                        }

                        if (dataType == "bit")
                        {
                            newColumn.DataType = typeof(bool);
                            typed = true;
                        }

                        // All four date types become DateTime, and CreateTable writes DateTime as
                        // datetime, so date and datetime2 columns do not keep their original SQL
                        // type.
                        if (dataType == "datetime" || dataType == "date" || dataType == "datetime2" || dataType == "smalldatetime")
                        {
                            newColumn.DataType = typeof(DateTime);
                            typed = true;
                        }

                        if (dataType == "text" || dataType == "ntext")
                        {
                            newColumn.DataType = typeof(string);
                            // MaxLength -1 marks an unbounded string, which CreateTable turns into
                            // nvarchar(MAX).
                            newColumn.MaxLength = -1;
                            typed = true;
                        }

                        // Precision and scale are not read here, and CreateTable writes every
                        // decimal column back as money.
                        if (dataType == "money" || dataType == "smallmoney" || dataType == "decimal" || dataType == "numeric")
                        {
                            newColumn.DataType = typeof(decimal);
                            typed = true;
                        }

                        // smallint and tinyint are widened to int as well.
                        if (dataType == "int" || dataType == "integer" || dataType == "smallint" || dataType == "tinyint")
                        {
                            newColumn.DataType = typeof(int);
                            newColumn.AutoIncrement = false;
                            if (newColumn.AutoIncrement)
                            {
                                newColumn.AutoIncrementSeed = seed;
                            }
                            typed = true;
                        }

                        if (dataType == "bigint")
                        {
                            newColumn.DataType = typeof(long);
                            typed = true;
                        }

                        // The column type is System.Drawing.Bitmap, which CreateTable maps back to
                        // image.
                        if (dataType == "image")
                        {
                            newColumn.DataType = typeof(Bitmap);
                            typed = true;
                        }

                        // char, nchar, varchar and nvarchar. CHARACTER_MAXIMUM_LENGTH is -1 for
                        // nvarchar(max), which gives the same unbounded marker as text. For
                        // nvarchar(50) the value is 50.
                        if (dataType.EndsWith("char"))
                        {
                            newColumn.DataType = typeof(string);
                            newColumn.MaxLength = Convert.ToInt32(column["CHARACTER_MAXIMUM_LENGTH"]);
                            typed = true;
                        }

                        // The declared length is not kept, and CreateTable writes every byte[]
                        // column as varbinary(MAX).
                        if (dataType == "varbinary" || dataType == "binary")
                        {
                            newColumn.DataType = typeof(byte[]);
                            typed = true;
                        }

                        if (!typed)
                        {
                            System.Diagnostics.Trace.WriteLine(dataType);
                            throw new Exception(string.Format("Unrecognized type '{0}'", dataType));
                        }

                        // INFORMATION_SCHEMA reports nullability as the strings YES or NO, and any
                        // value other than YES makes the column required.
                        newColumn.AllowDBNull = column["IS_NULLABLE"].ToString() == "YES";
                    }
                    // A table with no primary key keeps its default empty PrimaryKey array.
                    if (primaryKeyColumns.Count > 0)
                    {
                        dataTable.PrimaryKey = primaryKeyColumns.ToArray();
                    }
                    // Tables are added in the sorted order returned by GetTableNames.
                    Schema.Tables.Add(dataTable);
                }
            }
            finally
            {
                // Because the close is in finally, an Unrecognized type exception still releases
                // the connection. Tables added to Schema before the throw stay in it.
                Connection.Close();
            }
        }

        /// <summary>
        /// Returns the seq value of a row whose name matches the table, ignoring case. It returns 0
        /// when no row matches, when the value is null or when any exception occurs; exceptions are
        /// only traced.
        /// </summary>
        private int GetIdentity(UniConnection Connection, string TableName)
        {
            try
            {
                DataTable seqTable = base.GetData(Connection, "SELECT IDENT_CURRENT ('" + TableName.Replace("'", "''") + "')");
                foreach (DataRow row in seqTable.Rows)
                {
                    if (row["name"].ToString().ToLower() == TableName.ToLower() &&
                        row.IsNull("seq") == false)
                    {
                        return Convert.ToInt32(row["seq"]);
                    }
                }
            }
            catch (Exception exc)
            {
                System.Diagnostics.Trace.WriteLine(exc.Message);
            }
            return 0;
        }

        /// <summary>
        /// Finds the text [ColumnName] in the sql value of the first row, cuts from there to the
        /// next comma and looks for AUTOINCREMENT in that slice. For a slice "[Id] INTEGER
        /// AUTOINCREMENT" the match is past position 0, so the result is true. A missing row, name
        /// or comma, or any exception, gives false.
        /// </summary>
        private bool IsIdentity(UniConnection Connection, string TableName, string ColumnName)
        {
            try
            {
                DataTable dt = base.GetData(Connection, string.Format("SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='{0}'", TableName.Replace("'", "''")));
                if (dt == null || dt.Rows.Count < 1)
                {
                    return false;
                }
                string data = dt.Rows[0]["sql"].ToString();
                int index = data.IndexOf(string.Format("[{0}]", ColumnName));
                if (index < 0)
                {
                    return false;
                }
                data = data.Remove(0, index);
                index = data.IndexOf(',');
                if (index < 0)
                {
                    return false;
                }
                data = data.Remove(index, data.Length - index);
                return data.IndexOf("AUTOINCREMENT") > 0;
            }
            catch (Exception exc)
            {
                System.Diagnostics.Trace.WriteLine(exc.Message);
            }
            return false;
        }

        /// <summary>
        /// The Catalog argument replaces the connection's database, which lets CreateDatabase
        /// connect to master before the target catalog exists.
        /// </summary>
        private String BuildConnectionString(UniConnection Connection, string Catalog)
        {
            // The credentials are copied from the UniConnection; without a user it is Windows
            // authentication. The builder quotes a value that holds ';', '=' or quotes.
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder { DataSource = Connection.DataSource, InitialCatalog = Catalog };
            if (string.IsNullOrEmpty(Connection.UserId))
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = Connection.UserId;
                builder.Password = Connection.Password ?? string.Empty;
            }
            return builder.ConnectionString;
        }

        /// <summary>
        /// Returns true when sys.databases has a row for the name. The catalog goes in as a
        /// parameter, and a null name is sent as DBNull, which matches no row. Every error is
        /// rethrown as a plain Exception that carries only a message; for a SqlException that has
        /// an inner exception, it is the inner exception's message.
        /// </summary>
        public bool DatabaseExists(SqlConnection db, String Catalog)
        {
            try
            {
                using (SqlCommand cmd = new SqlCommand("SELECT database_id FROM sys.databases WHERE Name = @name", db))
                {
                    cmd.Parameters.AddWithValue("@name", (object)Catalog ?? DBNull.Value);
                    return cmd.ExecuteScalar() != null;
                }
            }
            catch (SqlException exc)
            {
                if (exc.InnerException == null) throw new Exception(exc.Message);
                throw new Exception(exc.InnerException.Message);
            }
            catch (Exception exc)
            {
                throw new Exception(exc.Message);
            }
        }

        /// <summary>
        /// The steps run in a fixed order: connect to master, stop if the catalog exists, create
        /// it, apply the options, then pass the schema to the base class on the caller's
        /// connection. The master connection is disposed before the UniConnection is opened, so the
        /// two are never open at the same time.
        /// </summary>
        public override void CreateDatabase(UniConnection Connection, DataSet Schema )
        {
            SqlConnection db = new SqlConnection(BuildConnectionString(Connection, "master"));

            try
            {
                db.Open();

                // Closing brackets are doubled for use inside [...] identifiers, so a name like
                // a]b becomes [a]]b]. The existence check below gets the raw name.
                string catalog = (Connection.Database ?? string.Empty).Replace("]", "]]");

                if (DatabaseExists(db, Connection.Database))
                {
                    throw new Exception(string.Format("Database '{0}' already exists.", Connection.Database));
                }

                System.Diagnostics.Trace.WriteLine("Creating database");

                ExecSQL(db, "USE [master]");
                ExecSQL(db, string.Format("CREATE DATABASE [{0}]", catalog));
                ExecSQL(db, string.Format("ALTER DATABASE [{0}] SET COMPATIBILITY_LEVEL = 100", catalog));
                // The full-text step runs only when the server reports full-text as installed, so
                // a server without it skips the step without an error.
                ExecSQL(db, string.Format("IF (1 = FULLTEXTSERVICEPROPERTY('IsFullTextInstalled'))\r\n                    begin\r\n                    EXEC [{0}].[dbo].[sp_fulltext_database] @action = 'enable'\r\n                    end", catalog));
                // Each option is a separate statement sent through ExecSQL. A failure in any of
                // them throws and leaves the database created but only partly configured.
                ExecSQL(db, string.Format("ALTER DATABASE [{0}] SET ANSI_NULL_DEFAULT OFF", catalog));
                ExecSQL(db, string.Format("ALTER DATABASE [{0}] SET ANSI_NULLS OFF", catalog));
                ExecSQL(db, string.Format("ALTER DATABASE [{0}] SET ANSI_PADDING OFF", catalog));
                ExecSQL(db, string.Format("ALTER DATABASE [{0}] SET ANSI_WARNINGS OFF", catalog));
                ExecSQL(db, string.Format("ALTER DATABASE [{0}] SET ARITHABORT OFF", catalog));
                ExecSQL(db, string.Format("ALTER DATABASE [{0}] SET AUTO_CLOSE ON", catalog));
                ExecSQL(db, string.Format("ALTER DATABASE [{0}] SET AUTO_CREATE_STATISTICS ON", catalog));
                ExecSQL(db, string.Format("ALTER DATABASE [{0}] SET AUTO_SHRINK OFF", catalog));
                ExecSQL(db, string.Format("ALTER DATABASE [{0}] SET AUTO_UPDATE_STATISTICS ON", catalog));
                ExecSQL(db, string.Format("ALTER DATABASE [{0}] SET CURSOR_CLOSE_ON_COMMIT OFF", catalog));
                ExecSQL(db, string.Format("ALTER DATABASE [{0}] SET CURSOR_DEFAULT  GLOBAL", catalog));
                ExecSQL(db, string.Format("ALTER DATABASE [{0}] SET CONCAT_NULL_YIELDS_NULL OFF", catalog));
                ExecSQL(db, string.Format("ALTER DATABASE [{0}] SET NUMERIC_ROUNDABORT OFF", catalog));
                ExecSQL(db, string.Format("ALTER DATABASE [{0}] SET QUOTED_IDENTIFIER OFF", catalog));
                ExecSQL(db, string.Format("ALTER DATABASE [{0}] SET RECURSIVE_TRIGGERS OFF", catalog));
                ExecSQL(db, string.Format("ALTER DATABASE [{0}] SET  ENABLE_BROKER", catalog));
                ExecSQL(db, string.Format("ALTER DATABASE [{0}] SET AUTO_UPDATE_STATISTICS_ASYNC OFF", catalog));
                ExecSQL(db, string.Format("ALTER DATABASE [{0}] SET DATE_CORRELATION_OPTIMIZATION OFF", catalog));
                ExecSQL(db, string.Format("ALTER DATABASE [{0}] SET TRUSTWORTHY OFF", catalog));
                ExecSQL(db, string.Format("ALTER DATABASE [{0}] SET ALLOW_SNAPSHOT_ISOLATION OFF", catalog));
                ExecSQL(db, string.Format("ALTER DATABASE [{0}] SET PARAMETERIZATION SIMPLE", catalog));
                ExecSQL(db, string.Format("ALTER DATABASE [{0}] SET READ_COMMITTED_SNAPSHOT OFF", catalog));
                ExecSQL(db, string.Format("ALTER DATABASE [{0}] SET HONOR_BROKER_PRIORITY OFF", catalog));
                ExecSQL(db, string.Format("ALTER DATABASE [{0}] SET  READ_WRITE", catalog));
                ExecSQL(db, string.Format("ALTER DATABASE [{0}] SET RECOVERY SIMPLE", catalog));
                ExecSQL(db, string.Format("ALTER DATABASE [{0}] SET  MULTI_USER", catalog));
                ExecSQL(db, string.Format("ALTER DATABASE [{0}] SET PAGE_VERIFY CHECKSUM", catalog));
                ExecSQL(db, string.Format("ALTER DATABASE [{0}] SET DB_CHAINING OFF", catalog));
                ExecSQL(db, string.Format("USE [{0}]", catalog));

                db.Close();
            }
            finally
            {
                db.Dispose();
            }

            // Opened only once the catalog exists, because Connection.Database names the new
            // database.
            Connection.Open();
            try
            {
                base.CreateDatabase(Connection, Schema);
            }
            finally
            {
                Connection.Close();
            }
        }

        /// <summary>
        /// Runs one statement and returns the affected-row count, disposing the command whether or
        /// not it throws. Nothing here opens the connection, so conn must already be open.
        /// </summary>
        private int ExecSQL(SqlConnection conn, String sql)
        {
            SqlCommand cmd = new SqlCommand(sql, conn);
            try
            {
                return cmd.ExecuteNonQuery();
            }
            finally
            {
                cmd.Dispose();
            }
        }

        /// <summary>
        /// Builds one CREATE TABLE statement from the DataTable's columns and runs it on the
        /// UniConnection. Table and column names are wrapped in double quotes. A column whose .NET
        /// type has no branch below, TimeSpan for example, is left out of the statement.
        /// </summary>
        protected override void CreateTable(UniConnection Connection, DataTable Table)
        {
            base.CreateTable(Connection, Table);

            string sql = String.Format("CREATE TABLE \"{0}\" (", Table.TableName);

            for (int i = 0; i < Table.Columns.Count; i++)
            {
                DataColumn column = Table.Columns[i];

                System.Diagnostics.Trace.WriteLine(string.Format("{0} is {1}", column.ColumnName, column.DataType.Name));

                string sqlColumn = string.Empty;
                // For example, MaxLength 50 gives "Name" nvarchar(50), and -1 gives "Name"
                // nvarchar(MAX).
                if (column.DataType == typeof(string))
                {
                    if (column.MaxLength == -1)
                    {
                        sqlColumn = string.Format("\"{0}\" nvarchar(MAX)", column.ColumnName);
                    }
                    else
                    {
                        sqlColumn = string.Format("\"{0}\" nvarchar({1})", column.ColumnName, column.MaxLength);
                    }
                }

                if (column.DataType == typeof(Guid))
                {
                    sqlColumn = string.Format("\"{0}\" uniqueidentifier", column.ColumnName);
                }

                if (column.DataType == typeof(DateTime))
                {
                    sqlColumn = string.Format("\"{0}\" datetime", column.ColumnName);
                }

                // byte, Int16 and Int32 all become int.
                if (column.DataType == typeof(byte) || column.DataType == typeof(Int16) || column.DataType == typeof(Int32))
                {
                    sqlColumn = string.Format("\"{0}\" int", column.ColumnName);
                }

                if (column.DataType == typeof(Int64))
                {
                    sqlColumn = string.Format("\"{0}\" bigint", column.ColumnName);
                }

                // Every decimal is written as money, whatever precision the source column had.
                if (column.DataType == typeof(decimal))
                {
                    sqlColumn = string.Format("\"{0}\" money", column.ColumnName);
                }

                if (column.DataType == typeof(bool))
                {
                    sqlColumn = string.Format("\"{0}\" bit", column.ColumnName);
                }

                if (column.DataType == typeof(Bitmap))
                {
                    sqlColumn = string.Format("\"{0}\" image", column.ColumnName);
                }

                // float and double both become double precision.
                if (column.DataType == typeof(double) || column.DataType == typeof(float))
                {
                    sqlColumn = string.Format("\"{0}\" double precision", column.ColumnName);
                }

                if (column.DataType == typeof(byte[]))
                {
                    sqlColumn = String.Format("\"{0}\" varbinary(MAX)", column.ColumnName);
                }

                // An empty sqlColumn means the type was not mapped, so the column adds nothing to
                // the statement.
                if (!string.IsNullOrEmpty(sqlColumn))
                {
                    if (!column.AllowDBNull)
                    {
                        sqlColumn += " NOT NULL";
                    }

                    // A single primary-key column gets PRIMARY KEY inline; a composite key is
                    // declared once after the columns.
                    foreach (DataColumn keyColumn in Table.PrimaryKey)
                    {
                        if (keyColumn.ColumnName == column.ColumnName && Table.PrimaryKey.Length == 1)
                        {
                            sqlColumn += " PRIMARY KEY";
                        }
                    }

                    // The comma depends on what has been emitted so far, so a skipped first column
                    // leaves no stray comma.
                    if (!sql.EndsWith("("))
                    {
                        sql += "," + sqlColumn;
                    }
                    else
                    {
                        sql += sqlColumn;
                    }
                }
            }

            // For example, key columns A and B add ,PRIMARY KEY ("A","B") after the last column.
            if (Table.PrimaryKey.Length > 1)
            {
                sql += string.Format(",PRIMARY KEY (\"{0}\")", string.Join("\",\"", Table.PrimaryKey.Select(key => key.ColumnName)));
            }

            // For a table T with an int key Id and a nullable string Name of length 50, this gives
            // CREATE TABLE "T" ("Id" int NOT NULL PRIMARY KEY,"Name" nvarchar(50)); because
            // setting PrimaryKey makes key columns non-nullable.
            sql += ");";

            System.Diagnostics.Trace.WriteLine(sql);

            ExecSQL(Connection, sql);
        }

        /// <summary>
        /// Lists every column in DataTable order and gives one placeholder per column in the same
        /// order, so values must be bound by position in that order.
        /// </summary>
        public override string FormatInsert(DataTable Table)
        {
            string result = string.Format("INSERT INTO [{0}] (", Table.TableName);

            for (int i = 0; i < Table.Columns.Count; i++)
            {
                // The comma goes before each column after the first.
                if (i > 0) result += ",";
                DataColumn column = Table.Columns[i];
                result = string.Format("{0}[{1}]", result, column.ColumnName);
            }

            result += ") VALUES (";

            for (int i = 0; i < Table.Columns.Count; i++)
            {
                if (i > 0) result += ",";
                // Binary values are wrapped in CONVERT(varbinary(max), ?), so they are kept whole.
                if (Table.Columns[i].DataType == typeof(byte[]))
                {
                    result += "CONVERT(varbinary(max), ?)";
                }
                else
                {
                    result += "?";
                }
            }

            // For table T with columns Id and Data (byte[]) the result is INSERT INTO [T]
            // ([Id],[Data]) VALUES (?,CONVERT(varbinary(max), ?));
            result += ");";

            return result;
        }
    }
}
