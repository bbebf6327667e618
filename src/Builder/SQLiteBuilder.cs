using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Data.SQLite;
using System.Drawing;
using Devart.Data.Universal;

namespace DBConvert.Builder
{
    /// <summary>
    /// Overrides the empty hooks of SchemaBuilder, so the base CreateSchema and CreateDatabase call
    /// into AddTables and CreateTable here.
    /// </summary>
    public class SQLiteBuilder : SchemaBuilder
    {
        protected override void AddTables(UniConnection Connection, DataSet Schema)
        {
            base.AddTables(Connection, Schema);
            // The connection is opened after the base hook and closed in the finally block, even
            // when a query throws.
            Connection.Open();
            try
            {
                List<String> TableNames = GetTableNames(Connection);
                List<DataColumn> primaries = new List<DataColumn>();
                foreach (string tableName in TableNames)
                {
                    // Names beginning with sqlite_ are SQLite's own tables, such as
                    // sqlite_sequence, and are not copied into the schema.
                    if (!tableName.StartsWith("sqlite_"))
                    {
                        Trace.WriteLine(tableName);
                        // Read once per table, before the columns, so every auto-increment int
                        // column of the table gets the same seed.
                        int identity = GetIdentity(Connection, tableName);
                        DataTable table = new DataTable(tableName);
                        // Double quotes in the table name are doubled so the name stays one quoted
                        // identifier. Each result row describes one column with cid, name, type,
                        // notnull, dflt_value and pk.
                        DataTable columns = GetData(Connection, string.Format("PRAGMA table_info(\"{0}\")", tableName.Replace("\"", "\"\"")));
                        foreach(DataColumn column in columns.Columns)
                            Trace.WriteLine(column.ColumnName);
                        
                        // The list is shared across tables and cleared here, so one table's key
                        // columns never reach the next table.
                        primaries.Clear();
                        foreach (DataRow columnInfo in columns.Rows)
                        {
                            DataColumn column = table.Columns.Add();
                            column.ColumnName = columnInfo["name"].ToString();
                            // pk is the column's place in the key: 1, 2, ... for a key of several columns.
                            if (Convert.ToInt32(columnInfo["pk"]) > 0)
                                primaries.Add(column);
                            // Types are lowercased and compared exactly, so "INTEGER" matches but
                            // "real" or "varchar(50)" does not. An unmatched column keeps
                            // DataColumn's default string type and is only traced.
                            string sqlType = columnInfo["type"].ToString().ToLower();
                            bool acceptType = false;
                            Trace.WriteLine(string.Format("{0} is {1},{2},{3},{4}", column.ColumnName, sqlType, columnInfo["cid"], columnInfo["notnull"], columnInfo["pk"]));
                            // The checks below are separate ifs, but each compares with a
                            // different exact name and none of those names begins with nvarchar,
                            // so at most one of them matches.
                            if (sqlType == "char(36)")
                            {
                                acceptType = true;
                                column.DataType = typeof(Guid);
                            }
                            if (sqlType == "double precision")
                            {
                                acceptType = true;
                                column.DataType = typeof(double);
                            }
                            if (sqlType == "bit")
                            {
                                column.DataType = typeof(bool);
                                acceptType = true;
                            }
                            if (sqlType == "datetime")
                            {
                                column.DataType = typeof(DateTime);
                                acceptType = true;
                            }
                            if (sqlType == "text")
                            {
                                column.DataType = typeof(string);
                                column.MaxLength = -1;
                                acceptType = true;
                            }
                            if (sqlType == "money")
                            {
                                column.DataType = typeof(decimal);
                                acceptType = true;
                            }
                            if ((sqlType == "int") || (sqlType == "integer"))
                            {
                                column.DataType = typeof(int);
                                // Example: if sqlite_sequence holds seq 42 for the table and the
                                // column is declared AUTOINCREMENT, the column gets AutoIncrement
                                // true and AutoIncrementSeed 42.
                                column.AutoIncrement = IsIdentity(Connection, tableName, column.ColumnName);
                                if (column.AutoIncrement)
                                    column.AutoIncrementSeed = identity;
                                acceptType = true;
                            }
                            if (sqlType == "bigint")
                            {
                                column.DataType = typeof(long);
                                acceptType = true;
                            }
                            if (sqlType == "image")
                            {
                                // CreateTable writes both Bitmap and byte[] columns as image, so
                                // both come back here as Bitmap.
                                column.DataType = typeof(Bitmap);
                                acceptType = true;
                            }
                            if (sqlType.StartsWith("nvarchar"))
                            {
                                // "nvarchar(50)" leaves "50", which gives MaxLength 50. No length, or
                                // one that is not a number such as "max", gives -1, no limit.
                                sqlType = sqlType.Replace("nvarchar", "").Trim(new char[] { '(', ')', ' ' });
                                column.DataType = typeof(string);
                                int length;
                                column.MaxLength = int.TryParse(sqlType, out length) ? length : -1;
                                acceptType = true;
                            }
                            if (!acceptType)
                            {
                                Trace.WriteLine(sqlType);
                            }
                            // notnull is 1 for a NOT NULL column, so AllowDBNull is true only when
                            // it is 0.
                            column.AllowDBNull = (Convert.ToInt32(columnInfo["notnull"]) == 0);
                        }
                        // Setting PrimaryKey also makes DataTable require values in those columns.
                        if (primaries.Count > 0)
                            table.PrimaryKey = primaries.ToArray();
                    // The table is added inside the name check, so internal tables never reach the
                    // schema.
                    Schema.Tables.Add(table);
                    }
                }
            }
            finally
            {
                Connection.Close();
            }
        }

        /// <summary>
        /// Returns the seq value stored in sqlite_sequence for the table, with the name matched
        /// case-insensitively. It returns 0 when there is no row, when seq is null, or when the
        /// query throws. SQLite creates sqlite_sequence only once some table uses AUTOINCREMENT, so
        /// a database without one reaches the catch, traces the message and returns 0.
        /// </summary>
        private int GetIdentity(UniConnection Connection, string TableName)
        {
            try
            {
                foreach (DataRow row in GetData(Connection, "SELECT * FROM sqlite_sequence").Rows)
                {
                    if ((row["name"].ToString().ToLower() == TableName.ToLower()) && (!row.IsNull("seq")))
                        return Convert.ToInt32(row["seq"]);
                }
            }
            catch (Exception E)
            {
                Trace.WriteLine(E.Message);
            }
            return 0;
        }

        /// <summary>
        /// Looks for the column in the table's CREATE statement in sqlite_master: the text from
        /// "[Column]" up to the next comma must contain AUTOINCREMENT. Example: for "CREATE TABLE t
        /// ([Id] integer PRIMARY KEY AUTOINCREMENT, [Name] text)" and column Id, the slice is "[Id]
        /// integer PRIMARY KEY AUTOINCREMENT", which gives true. A name not written in square
        /// brackets is not found and gives false, as does any exception, whose message is traced.
        /// </summary>
        private bool IsIdentity(UniConnection Connection, string TableName, string ColumnName)
        {
            try
            {
                // Single quotes in the name are doubled to keep it one SQL string literal.
                DataTable t = GetData(Connection, String.Format("SELECT * FROM sqlite_master WHERE tbl_name='{0}'", TableName.Replace("'", "''")));
                if ((t == null) || (t.Rows.Count < 1))
                    return false;
                string sql = t.Rows[0]["sql"].ToString();
                int i = sql.IndexOf(String.Format("[{0}]", ColumnName));
                if (i < 0)
                    return false;
                // Drops everything before the column's name, so the next comma found ends this
                // column's definition.
                sql = sql.Remove(0, i);
                i = sql.IndexOf(',');
                if (i < 0)
                    return false;
                sql = sql.Remove(i, sql.Length - i);
                return (sql.IndexOf("AUTOINCREMENT") > 0);
            }
            catch (Exception E)
            {
                Trace.WriteLine(E.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns the names of all sqlite_master entries of type table, sorted by name. Rows with
        /// a null name are skipped, and a null result gives an empty list.
        /// </summary>
        protected override List<string> GetTableNames(UniConnection Connection)
        {
            List<string> Result = new List<string>();
            DataTable schema = GetData(Connection, "SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY 1");
            if (schema != null)
                foreach (DataRow row in schema.Rows)
                {
                    if (!row.IsNull("name"))
                        Result.Add(row["name"].ToString());
                }
            return Result;
        }


        /// <summary>
        /// An empty data source throws before anything is touched. Any file already at that path is
        /// deleted before an empty SQLite file is made, so its contents are lost. The base call
        /// then runs CreateTable for each table of the schema on the open connection.
        /// </summary>
        public override void CreateDatabase(UniConnection Connection, DataSet Schema)
        {
            if (String.IsNullOrEmpty(Connection.DataSource))
                throw new Exception("Empty database name.");
            if (File.Exists(Connection.DataSource))
                File.Delete(Connection.DataSource);
            SQLiteConnection.CreateFile(Connection.DataSource);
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
        /// The base hook runs first, then a CREATE TABLE is built with every name in double quotes
        /// and inner quotes doubled. Example: columns Id int and Name string with MaxLength 50,
        /// keyed on Id, give CREATE TABLE "T" ("Id" int NOT NULL PRIMARY KEY,"Name" nvarchar(50));
        /// because a key column does not allow nulls.
        /// </summary>
        protected override void CreateTable(UniConnection Connection, DataTable Table)
        {
            base.CreateTable(Connection, Table);
            string SQL = String.Format("CREATE TABLE \"{0}\" (", Table.TableName.Replace("\"", "\"\""));
            bool firstColumn = true;
            for (int I = 0; I < Table.Columns.Count; I++)
            {
                DataColumn column = Table.Columns[I];
                Trace.WriteLine(String.Format("{0} is {1}", column.ColumnName, column.DataType.Name));
                string columnName = column.ColumnName.Replace("\"", "\"\"");
                // Stays empty when no type below matches. A string with MaxLength -1, as AddTables
                // sets for text and unlimited nvarchar columns, is written as nvarchar(-1), which
                // AddTables parses back to -1.
                string ColumnSQL = String.Empty;
                // Columns of any other type, such as TimeSpan, get no SQL and are left out of the
                // created table.
                if (column.DataType == typeof(string))
                    ColumnSQL = String.Format("\"{0}\" nvarchar({1})", columnName, column.MaxLength);
                if (column.DataType == typeof(Guid))
                    ColumnSQL = String.Format("\"{0}\" char(36)", columnName);
                if (column.DataType == typeof(DateTime))
                    ColumnSQL = String.Format("\"{0}\" datetime", columnName);
                // byte and Int16 are widened to int, so they read back as int columns.
                if ((column.DataType == typeof(byte)) || (column.DataType == typeof(Int16)) || (column.DataType == typeof(int)))
                    ColumnSQL = String.Format("\"{0}\" int", columnName);
                // System.Data.SQLite reads an int column as 32 bits, so 64-bit values need bigint.
                if (column.DataType == typeof(long))
                    ColumnSQL = String.Format("\"{0}\" bigint", columnName);
                if (column.DataType == typeof(decimal))
                    ColumnSQL = String.Format("\"{0}\" money", columnName);
                if (column.DataType == typeof(bool))
                    ColumnSQL = String.Format("\"{0}\" bit", columnName);
                // Both are written as image, which AddTables reads back as Bitmap.
                if ((column.DataType == typeof(Bitmap)) || (column.DataType == typeof(byte[])))
                    ColumnSQL = String.Format("\"{0}\" image", columnName);
                // float is written as double precision and reads back as double.
                if ((column.DataType == typeof(double)) || (column.DataType == typeof(float)))
                    ColumnSQL = String.Format("\"{0}\" double precision", columnName);
                // Only columns with SQL join the statement. firstColumn puts a comma before every
                // written column but the first, so a left-out column leaves no stray comma.
                if (!String.IsNullOrEmpty(ColumnSQL))
                {
                    if (!column.AllowDBNull)
                        ColumnSQL += " NOT NULL";
                    // Inline PRIMARY KEY is written only when the key has exactly one column.
                    foreach (DataColumn dc in Table.PrimaryKey)
                    {
                        if (dc.ColumnName == column.ColumnName && Table.PrimaryKey.Length == 1)
                            ColumnSQL += " PRIMARY KEY";
                    }
                    if (!firstColumn)
                        SQL += "," + ColumnSQL;
                    else SQL += ColumnSQL;
                    firstColumn = false;
                }
            }
            // A key of several columns is declared once, after the columns.
            if (Table.PrimaryKey.Length > 1)
                SQL += String.Format(",PRIMARY KEY (\"{0}\")", String.Join("\",\"", Array.ConvertAll(Table.PrimaryKey, dc => dc.ColumnName.Replace("\"", "\"\""))));
            SQL += ");";
            Trace.WriteLine(SQL);
            // Run through ExecSQL with no parameter values.
            this.ExecSQL(Connection, SQL);
        }

        /// <summary>
        /// Builds an insert with the table and column names in square brackets, inner ] doubled,
        /// and one unnamed ? placeholder per column in column order. Example: table T with columns
        /// A and B gives INSERT INTO [T] ([A],[B]) VALUES (?,?); so ExecSQL must be given two
        /// values in that order.
        /// </summary>
        public override string FormatInsert(DataTable Table)
        {
            string Result = String.Format("INSERT INTO [{0}] (", Table.TableName.Replace("]", "]]"));
            for (int I = 0; I < Table.Columns.Count; I++)
            {
                if (I > 0)
                    Result += ",";
                DataColumn column = Table.Columns[I];
                Result = String.Format("{0}[{1}]", Result, column.ColumnName.Replace("]", "]]"));
            }
            Result += ") VALUES (";
            for (int I = 0; I < Table.Columns.Count; I++)
            {
                if (I > 0)
                    Result += ",";
                Result += "?";
            }
            Result += ");";

            return Result;
        }
    }
}
