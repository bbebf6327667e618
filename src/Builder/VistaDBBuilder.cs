/*
 * Reads the tables of a VistaDB database file into a DataSet and writes a DataSet out as a new
 * VistaDB file, as a SchemaBuilder subclass. Both directions work through VistaDB's DDA engine
 * rather than SQL. AddTables opens the file read-only and copies each column's name and .NET type.
 * CreateDatabase deletes any existing file, creates a new one and defines each table column by
 * column. GetTableNames reads names through the UniConnection with a query instead, and
 * FormatInsert gives the parameterized INSERT text for rows.
 */
using Devart.Data.Universal;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using VistaDB;
using VistaDB.DDA;

namespace DBConvert.Builder
{
    public class VistaDBBuilder
        : SchemaBuilder
    {
        /// <summary>
        /// Lists the names of entries in [database schema] with typeid 1, trimmed of surrounding
        /// spaces. Unlike the SQL Server version, it opens and closes the connection itself. Any
        /// error is written to the console, and whatever names were collected, possibly none, are
        /// returned.
        /// </summary>
        protected override List<string> GetTableNames(UniConnection Connection)
        {
            List<string> tables = new List<string>();
            try
            {
                Connection.Open();

                DataTable table = base.GetData(Connection, "select * from [database schema] where typeid = 1");
                if (table != null)
                {
                    foreach (DataRow row in table.Rows)
                    {
                        if (!row.IsNull("name"))
                        {
                            tables.Add(row["name"].ToString().Trim());
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc);
            }
            finally { Connection.Close(); }


            return tables;
        }

        protected override void AddTables(UniConnection Connection, DataSet Schema)
        {
            // Opens the file named by DataSource without exclusive access and read-only. The table
            // list comes from the engine here, not from GetTableNames.
            var database = VistaDB.DDA.VistaDBEngine.Connections.OpenDDA().OpenDatabase(Connection.DataSource, VistaDBDatabaseOpenMode.NonexclusiveReadOnly, null);
            try
            {
                foreach (string name in database.GetTableNames())
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("Table '{0}'", name));

                    IVistaDBTableSchema tableSchema = database.TableSchema(name);
                    DataTable dataTable = new DataTable(name);
                    for (int i = 0; i < tableSchema.ColumnCount; i++)
                    {
                        IVistaDBColumnAttributes columnAttributes = tableSchema[i];
                        // Only names and .NET types are copied. Nullability, lengths, identity and
                        // primary keys are not read, so the resulting DataTable carries none of
                        // them.
                        DataColumn column = dataTable.Columns.Add(columnAttributes.Name, columnAttributes.SystemType);
                        System.Diagnostics.Trace.WriteLine(string.Format("Column '{0}': DataType {1}", column.ColumnName, columnAttributes.SystemType.FullName));
                    }

                    Schema.Tables.Add(dataTable);
                }
            }
            catch(Exception exc)
            {
                // The error goes on to the caller, so an unreadable file stops the conversion
                // instead of giving an incomplete schema.
                Console.WriteLine(exc);
                throw;
            }
            finally
            {
                database.Close();
            }
        }

        /// <summary>
        /// An existing file at DataSource is deleted first, so unlike the SQL Server version an
        /// existing target is overwritten rather than reported.
        /// </summary>
        public override void CreateDatabase(UniConnection Connection, DataSet Schema)
        {
            if (System.IO.File.Exists(Connection.DataSource))
            {
                System.IO.File.Delete(Connection.DataSource);
            }

            // The file is closed even when a CreateTable throws.
            var database = VistaDB.DDA.VistaDBEngine.Connections.OpenDDA().CreateDatabase(Connection.DataSource, true, null, 8, 0, false);
            try
            {
                // Tables are created in the DataSet's order. A throw stops the loop and leaves the
                // tables created before it in the file.
                foreach (DataTable table in Schema.Tables)
                {
                    CreateTable(database, table);
                }
            }
            finally
            {
                database.Close();
            }
        }

        /// <summary>
        /// Builds a VistaDB table schema from the DataTable and creates the table from it. Strings
        /// with MaxLength -1 become NText and other strings NVarChar of that length. A float
        /// becomes Real and a double becomes Float.
        /// </summary>
        private void CreateTable(IVistaDBDatabase Database, DataTable Table)
        {
            // A null schema from NewTable is turned into an exception before any column is added.
            var tableSchema = Database.NewTable(Table.TableName);
            if (tableSchema == null)
            {
                throw new Exception("Table creation failed");
            }

            foreach (DataColumn column in Table.Columns)
            {
                if (column.DataType == typeof(string))
                {
                    if (column.MaxLength == -1)
                    {
                        tableSchema.AddColumn(column.ColumnName, VistaDBType.NText);
                    }
                    else
                    {
                        // For example, MaxLength 50 gives NVarChar with length 50.
                        tableSchema.AddColumn(column.ColumnName, VistaDBType.NVarChar, column.MaxLength);
                    }
                }

                if (column.DataType == typeof(Guid))
                {
                    tableSchema.AddColumn(column.ColumnName, VistaDBType.UniqueIdentifier);
                }

                if (column.DataType == typeof(DateTime))
                {
                    tableSchema.AddColumn(column.ColumnName, VistaDBType.DateTime);
                }

                if (column.DataType == typeof(byte))
                {
                    tableSchema.AddColumn(column.ColumnName, VistaDBType.TinyInt);
                }

                if (column.DataType == typeof(Int16) || column.DataType == typeof(Int32))
                {
                    tableSchema.AddColumn(column.ColumnName, VistaDBType.Int);
                }

                if (column.DataType == typeof(Int64))
                {
                    tableSchema.AddColumn(column.ColumnName, VistaDBType.BigInt);
                }

                if (column.DataType == typeof(decimal))
                {
                    tableSchema.AddColumn(column.ColumnName, VistaDBType.Decimal);
                }

                if (column.DataType == typeof(bool))
                {
                    tableSchema.AddColumn(column.ColumnName, VistaDBType.Bit);
                }

                // Bitmap and byte[] share the Image type, with length -1.
                if (column.DataType == typeof(System.Drawing.Bitmap) || column.DataType == typeof(byte[]))
                {
                    tableSchema.AddColumn(column.ColumnName, VistaDBType.Image, -1);
                }

                if (column.DataType == typeof(double))
                {
                    tableSchema.AddColumn(column.ColumnName, VistaDBType.Float);
                }

                if (column.DataType == typeof(float))
                {
                    tableSchema.AddColumn(column.ColumnName, VistaDBType.Real);
                }

                // This runs for every column, even one whose type had no AddColumn branch. Such a
                // column, TimeSpan for example, would have no matching column in tableSchema.
                tableSchema.DefineColumnAttributes(column.ColumnName, column.AllowDBNull, false, false, false, null);

                // The identity starts at the column's AutoIncrementSeed and steps by 1, both
                // passed as strings; a seed of 1 gives DefineIdentity(name, "1", "1").
                if (column.AutoIncrement)
                {
                    tableSchema.DefineIdentity(column.ColumnName, column.AutoIncrementSeed.ToString(), "1");
                }
            }

            if (Table.PrimaryKey != null && Table.PrimaryKey.Length > 0)
            {
                // Key column names are joined with ';' in key order, so keys A and B give "A;B".
                // One index named Primary is defined over them.
                string pk = string.Empty;
                for (int i = 0; i < Table.PrimaryKey.Length; i++)
                {
                    if (i > 0) pk += ";";
                    pk += Table.PrimaryKey[i].ColumnName;
                }
                if (!string.IsNullOrEmpty(pk))
                {
                    tableSchema.DefineIndex("Primary", pk, true, true);
                }
            }

            Database.CreateTable(tableSchema, false, false);
        }

        /// <summary>
        /// Same layout as the SQL Server version, but every column, binary ones included, gets a
        /// plain ?. For table T with Id and Name this gives INSERT INTO [T] ([Id],[Name]) VALUES
        /// (?,?);
        /// </summary>
        public override string FormatInsert(DataTable Table)
        {
            string result = string.Format("INSERT INTO [{0}] (", Table.TableName);

            for (int i = 0; i < Table.Columns.Count; i++)
            {
                if (i > 0)
                {
                    result += ",";
                }
                DataColumn column = Table.Columns[i];
                result = string.Format("{0}[{1}]", result, column.ColumnName);
            }

            result += ") VALUES (";

            for (int i = 0; i < Table.Columns.Count; i++)
            {
                if (i > 0) result += ",";
                result += "?";
            }

            result += ");";

            return result;

        }
    }
}
