/*
 * Base for database-specific builders. CreateSchema fills a new DataSet through AddTables, and
 * CreateDatabase calls CreateTable for each DataTable; both hooks do nothing here and are
 * overridden, as SQLiteBuilder does. GetData and ExecSQL run SQL on a connection the caller has
 * opened. FormatInsert returns an empty string unless overridden.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Diagnostics;
using Devart.Data.Universal;
using CommandBuilder = Devart.Data.Universal.UniCommandBuilder;

namespace DBConvert.Builder
{
    public class SchemaBuilder
    {
        public virtual DataSet CreateSchema(UniConnection Connection)
        {
            DataSet result = new DataSet();
            AddTables(Connection, result);
            return result;
        }

        protected virtual void AddTables(UniConnection Connection, DataSet Schema)
        {
        }

        /// <summary>
        /// Fills the rows first, then applies the source's schema, such as key and column
        /// constraints, to the same table.
        /// </summary>
        public virtual DataTable GetData(UniConnection Connection, string SQL)
        {
            DataTable Result = new DataTable();
            using (UniCommand cmd = new UniCommand(SQL, Connection))
            {
                cmd.ParameterCheck = true;
                using (UniDataAdapter adapter = new UniDataAdapter(cmd))
                {
                    adapter.Fill(Result);
                    adapter.FillSchema(Result, SchemaType.Source);
                }
            }
            return Result;
        }

        protected virtual List<string> GetTableNames(UniConnection Connection)
        {
            return new List<string>();
        }

        public virtual void CreateDatabase(UniConnection Connection, DataSet Schema)
        {            
            foreach (DataTable Table in Schema.Tables)
            {
                CreateTable(Connection, Table);
            }
        }

        protected virtual void CreateTable(UniConnection Connection, DataTable Table)
        {
        }

        /// <summary>
        /// Returns the row count from ExecuteNonQuery. With ParameterCheck on, the command's
        /// parameters come from the placeholders found in the SQL. Values are assigned to them in
        /// order, and a null becomes DBNull.
        /// </summary>
        public virtual int ExecSQL(UniConnection Connection, string SQL, params object[] Parameters)
        {
            int Result;
            using (UniCommand Command = new UniCommand(SQL, Connection))
            {
                Command.ParameterCheck = true;
                // A count mismatch throws only when the SQL has placeholders; with none, any given
                // values are ignored. Example: two ? placeholders with three values throw.
                if (Command.Parameters.Count > 0 && Command.Parameters.Count != Parameters.Length)
                    throw new Exception("Parameter count mismatch");
                for (int i = 0; i < Command.Parameters.Count; i++)
                {
                    if (Parameters[i] == null || Parameters[i] == DBNull.Value)
                        Command.Parameters[i].Value = DBNull.Value;
                    else
                        if (Parameters[i].GetType() != typeof(DateTime))
                        {
                            Trace.WriteLine(String.Format("Parameter '{0}'={1} ({2})", Command.Parameters[i].ParameterName, Parameters[i], Parameters[i].GetType()));
                            Command.Parameters[i].Value = Parameters[i];
                        }
                        else
                            // A date is handed on as a DateTime, so seconds and fractions are kept
                            // and no culture's format is involved.
                            Command.Parameters[i].Value = Parameters[i];
                }
                Result = Command.ExecuteNonQuery();
            }
            return Result;
        }

        public virtual string FormatInsert(DataTable Table)
        {
            return String.Empty;
        }
    }
}
