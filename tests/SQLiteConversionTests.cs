/*
 * Tests the SQLite side of the program: a full TestData.Convert run, and SQLiteBuilder's schema
 * reading, data reading and parameter binding, each on files made for the test. The first test
 * converts into a path that already holds text, then reads the result with raw SQL and through
 * SQLiteBuilder.GetData. The second checks that an empty destination name makes Convert throw and
 * leaves the set of files in the test folder as it was. The third maps a source's columns into a
 * DataSet, and the fourth binds positional '?' values.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using DBConvert.Builder;
using Devart.Data.Universal;
using Xunit;

namespace DBConvert.Tests
{
    public class SQLiteConversionTests
    {
        [Fact]
        public void ConvertCopiesTablesKeysAndRowsIntoANewFile()
        {
            string source = TestData.CreateSqliteSource();
            string destination = TestData.NewPath(".db");
            // The destination already exists and holds plain text, not a database, so the queries
            // below succeed only if Convert replaces that file with a new SQLite file.
            File.WriteAllText(destination, "an older file");
            TestData.StorePanel("Source", TestData.SQLite, source);
            TestData.StorePanel("Destination", TestData.SQLite, destination);

            TestData.Convert();

            DataTable columns = TestData.Query(destination, "PRAGMA table_info(\"OrderLines\")");
            Assert.Equal(new[] { "1", "2", "0" }, columns.Rows.Cast<DataRow>().Select(r => r["pk"].ToString()));
            Assert.Equal(new[] { "1", "1", "0" }, columns.Rows.Cast<DataRow>().Select(r => r["notnull"].ToString()));
            Assert.Equal(2, TestData.Query(destination, "SELECT * FROM OrderLines").Rows.Count);

            // Read back through the program's own source path, as when the new file is a Source.
            UniConnection connection = new UniConnection { Provider = "SQLite", DataSource = destination };
            // GetData must hand back typed values, not text: an int count, a double, a bool, a
            // decimal, a DateTime and a Guid, as the asserts below check.
            DataTable customers = new SQLiteBuilder().GetData(connection, "SELECT * FROM [Customers] ORDER BY [Id]");
            Assert.Equal(3, customers.Rows.Count);
            DataRow ann = customers.Rows[0];
            Assert.Equal("Ann", ann["Name"]);
            Assert.Equal("long notes", ann["Notes"]);
            Assert.Equal(3, Convert.ToInt32(ann["Visits"]));
            Assert.Equal(1.5, ann["Score"]);
            Assert.Equal(true, ann["Active"]);
            Assert.Equal(12.34m, Convert.ToDecimal(ann["Balance"]));
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), ann["Joined"]);
            Assert.Equal("6f9619ff-8b86-d011-b42d-00c04fc964ff", ann["Ref"].ToString());
            // The second row by Id has nulls in Notes and Joined, so the checks cover nulls kept
            // in a text column and in a date column.
            Assert.True(customers.Rows[1].IsNull("Notes"));
            Assert.True(customers.Rows[1].IsNull("Joined"));
        }

        [Fact]
        public void AnEmptyDestinationNameChangesNothing()
        {
            TestData.StorePanel("Source", TestData.SQLite, TestData.CreateSqliteSource());
            TestData.StorePanel("Destination", TestData.SQLite, string.Empty);
            // NewPath is called only to find the test folder; its file list is taken before the
            // run and compared after it.
            string[] before = Directory.GetFiles(Path.GetDirectoryName(TestData.NewPath(".db")));

            Exception error = Assert.ThrowsAny<Exception>(() => TestData.Convert());

            Assert.Equal("Empty database name.", error.Message);
            Assert.Equal(before, Directory.GetFiles(Path.GetDirectoryName(TestData.NewPath(".db"))));
        }

        [Fact]
        public void SQLiteSchemaMapsTypesKeysAndAutoIncrement()
        {
            string source = TestData.CreateSqliteSource();
            TestData.Execute(source, "CREATE TABLE [Memos] ([Bare] nvarchar, [Big] bigint)");
            DataSet schema = new SQLiteBuilder().CreateSchema(new UniConnection { Provider = "SQLite", DataSource = source });

            // Memos is created after the other two tables yet is expected second, so the order
            // checked is by table name, not by creation.
            Assert.Equal(new[] { "Customers", "Memos", "OrderLines" }, schema.Tables.Cast<DataTable>().Select(t => t.TableName));
            DataColumnCollection memos = schema.Tables["Memos"].Columns;
            // An nvarchar with no length gives MaxLength -1, the DataColumn value for no limit,
            // and bigint maps to long.
            Assert.Equal(new object[] { -1, typeof(long) }, new object[] { memos["Bare"].MaxLength, memos["Big"].DataType });
            DataTable customers = schema.Tables["Customers"];
            Assert.Equal(new[] { typeof(int), typeof(string), typeof(string), typeof(int), typeof(double), typeof(bool), typeof(decimal), typeof(DateTime), typeof(Guid) },
                customers.Columns.Cast<DataColumn>().Select(c => c.DataType));
            Assert.Equal(50, customers.Columns["Name"].MaxLength);
            Assert.Equal(-1, customers.Columns["Notes"].MaxLength);
            Assert.False(customers.Columns["Name"].AllowDBNull);
            Assert.True(customers.Columns["Visits"].AllowDBNull);
            Assert.True(customers.Columns["Id"].AutoIncrement);
            Assert.Equal(3, customers.Columns["Id"].AutoIncrementSeed);
            Assert.False(customers.Columns["Visits"].AutoIncrement);
            Assert.Equal(new[] { "OrderId", "Line" }, schema.Tables["OrderLines"].PrimaryKey.Select(c => c.ColumnName));
        }

        [Fact]
        public void ExecSQLBindsParametersInOrderAndChecksTheirCount()
        {
            string path = TestData.NewPath(".db");
            TestData.Execute(path, "CREATE TABLE t (a text, b int, c datetime)");
            UniConnection connection = new UniConnection { Provider = "SQLite", DataSource = path };
            SQLiteBuilder builder = new SQLiteBuilder();
            connection.Open();
            try
            {
                // Two values for three placeholders must fail before anything is run.
                Exception error = Assert.ThrowsAny<Exception>(() => builder.ExecSQL(connection, "INSERT INTO t VALUES (?,?,?)", "x", 1));
                Assert.Equal("Parameter count mismatch", error.Message);
                // The '?' inside the SQL line comment must not count as a placeholder, which
                // leaves three placeholders for three values. The value "it's ?" holds a quote and
                // a '?' and must be stored unchanged.
                builder.ExecSQL(connection, "INSERT INTO t VALUES (?,?,?) -- '?'", "it's ?", null, new DateTime(2020, 5, 6, 14, 30, 15, 250));
            }
            finally
            {
                connection.Close();
            }
            DataRow row = TestData.Query(path, "SELECT a, b, c FROM t").Rows[0];
            Assert.Equal("it's ?", row["a"]);
            Assert.True(row.IsNull("b"));
            // The 250 milliseconds must survive the round trip, so the stored date keeps fractions
            // of a second.
            Assert.Equal(new DateTime(2020, 5, 6, 14, 30, 15, 250), row["c"]);
        }
    }
}
