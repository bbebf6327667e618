/*
 * Converts between SQLite and VistaDB5 and checks keys, nullability, identity seeds, column types
 * and binary values in what comes out. Four tests store the Source and Destination panels, call
 * TestData.Convert and read the destination back. The other two call VistaDBBuilder.CreateDatabase
 * and MyVistaDBProvider's type lookups directly. ConvertSqliteToVistaDB is the shared first step
 * for the tests that start from a VistaDB file.
 */
using System;
using System.Data;
using System.Linq;
using DBConvert.Builder;
using Devart.Data.Universal;
using VistaDB;
using VistaDB.DDA;
using VistaDB.Provider;
using Xunit;

namespace DBConvert.Tests
{
    public class VistaDBConversionTests
    {
        /// <summary>
        /// Returns the path of a new VistaDB5 file filled from the sample SQLite source.
        /// </summary>
        private static string ConvertSqliteToVistaDB()
        {
            string vistaDB = TestData.NewPath(".vdb5");
            TestData.StorePanel("Source", TestData.SQLite, TestData.CreateSqliteSource());
            TestData.StorePanel("Destination", TestData.VistaDB, vistaDB);
            TestData.Convert();
            return vistaDB;
        }

        [Fact]
        public void SqliteToVistaDBKeepsKeysNullabilityIdentityAndRows()
        {
            string vistaDB = TestData.NewPath(".vdb5");
            // A non-database file already sits at the destination path, and the conversion must
            // still succeed.
            System.IO.File.WriteAllText(vistaDB, "an older file");
            TestData.StorePanel("Source", TestData.SQLite, TestData.CreateSqliteSource());
            TestData.StorePanel("Destination", TestData.VistaDB, vistaDB);

            TestData.Convert();

            // The destination is read through TestData.Query. A pk of 1,2,0 means OrderId then
            // Line make up the key.
            DataTable lines = TestData.Query(vistaDB, "PRAGMA table_info(\"OrderLines\")");
            Assert.Equal(new[] { "1", "2", "0" }, lines.Rows.Cast<DataRow>().Select(r => r["pk"].ToString()));
            DataTable customers = TestData.Query(vistaDB, "PRAGMA table_info(\"Customers\")");
            // Only the first three columns are checked: Id and Name are NOT NULL and Notes is
            // nullable.
            Assert.Equal(new[] { "1", "1", "0" }, customers.Rows.Cast<DataRow>().Take(3).Select(r => r["notnull"].ToString()));

            UniConnection connection = new UniConnection { Provider = "VistaDB5", DataSource = vistaDB };
            DataTable rows = new VistaDBBuilder().GetData(connection, "SELECT * FROM [Customers] ORDER BY [Id]");
            Assert.Equal(new object[] { "Ann", "Bob", "Cy" }, rows.Rows.Cast<DataRow>().Select(r => r["Name"]));
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), rows.Rows[0]["Joined"]);
            Assert.Equal(new Guid("6f9619ff-8b86-d011-b42d-00c04fc964ff"), rows.Rows[0]["Ref"]);
            Assert.Equal(12.34m, rows.Rows[0]["Balance"]);
            // Bob's Score was never given, so it must arrive as NULL.
            Assert.True(rows.Rows[1].IsNull("Score"));

            // The identity goes on from the source's sequence.
            connection.Open();
            // Three rows came over with Ids 1 to 3, so the next identity value must be 4 if the
            // sequence carried over.
            new VistaDBBuilder().ExecSQL(connection, "INSERT INTO [Customers] ([Name]) VALUES (?)", "Dee");
            connection.Close();
            Assert.Equal(4, Convert.ToInt32(TestData.Query(vistaDB, "SELECT Id FROM Customers WHERE Name = 'Dee'").Rows[0][0]));
        }

        [Fact]
        public void VistaDBToSqliteBringsBackTablesColumnsAndRows()
        {
            string vistaDB = ConvertSqliteToVistaDB();
            string sqlite = TestData.NewPath(".db");
            TestData.StorePanel("Source", TestData.VistaDB, vistaDB);
            TestData.StorePanel("Destination", TestData.SQLite, sqlite);

            TestData.Convert();

            DataTable columns = TestData.Query(sqlite, "PRAGMA table_info(\"Customers\")");
            // Columns keep their source order. Name and Notes both come back as nvarchar(-1), and
            // the integer key comes back as int.
            Assert.Equal(new[] { "Id", "Name", "Notes", "Visits", "Score", "Active", "Balance", "Joined", "Ref" }, columns.Rows.Cast<DataRow>().Select(r => r["name"].ToString()));
            Assert.Equal(new[] { "int", "nvarchar(-1)", "nvarchar(-1)", "int", "double precision", "bit", "money", "datetime", "char(36)" }, columns.Rows.Cast<DataRow>().Select(r => r["type"].ToString()), StringComparer.OrdinalIgnoreCase);
            DataTable rows = new SQLiteBuilder().GetData(new UniConnection { Provider = "SQLite", DataSource = sqlite }, "SELECT * FROM [Customers] ORDER BY [Id]");
            Assert.Equal(3, rows.Rows.Count);
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), rows.Rows[0]["Joined"]);
            Assert.Equal(2, TestData.Query(sqlite, "SELECT * FROM OrderLines").Rows.Count);
        }

        [Fact]
        public void VistaDBToVistaDBKeepsTablesAndRows()
        {
            string vistaDB = ConvertSqliteToVistaDB();
            string copy = TestData.NewPath(".vdb5");
            TestData.StorePanel("Source", TestData.VistaDB, vistaDB);
            TestData.StorePanel("Destination", TestData.VistaDB, copy);

            TestData.Convert();

            // The DDA engine lists the tables. The file is opened in non-exclusive read-only mode,
            // and the SQLite queries below read it too.
            IVistaDBDatabase database = VistaDBEngine.Connections.OpenDDA().OpenDatabase(copy, VistaDBDatabaseOpenMode.NonexclusiveReadOnly, null);
            try
            {
                Assert.Equal(new[] { "Customers", "OrderLines" }, database.GetTableNames());
            }
            finally
            {
                // Closed in finally so the file is released even when the assertion fails.
                database.Close();
            }
            Assert.Equal(3, TestData.Query(copy, "SELECT * FROM Customers").Rows.Count);
            Assert.Equal(2, TestData.Query(copy, "SELECT * FROM OrderLines").Rows.Count);
        }

        [Fact]
        public void VistaDBImageBigIntRealAndTinyIntColumnsReachSqliteAndVistaDB()
        {
            // The table is built in code so the source can hold an image column (a Bitmap type), a
            // long, a float and a byte.
            DataSet schema = new DataSet();
            DataTable staff = schema.Tables.Add("Staff");
            staff.Columns.Add("Id", typeof(int));
            staff.Columns.Add("Name", typeof(string)).MaxLength = 20;
            staff.Columns.Add("Photo", typeof(System.Drawing.Bitmap));
            staff.Columns.Add("Badge", typeof(long));
            staff.Columns.Add("Rating", typeof(float));
            staff.Columns.Add("Level", typeof(byte));
            string vistaDB = TestData.NewPath(".vdb5");
            UniConnection connection = new UniConnection { Provider = "VistaDB5", DataSource = vistaDB };
            new VistaDBBuilder().CreateDatabase(connection, schema);
            byte[] photo = { 0, 1, 2, 255, 0, 39 };
            connection.Open();
            new VistaDBBuilder().ExecSQL(connection, "INSERT INTO [Staff] ([Id],[Name],[Photo],[Badge],[Rating],[Level]) VALUES (?,?,?,?,?,?)", 1, "Ann", photo, 5000000000L, 2.5f, (byte)200);
            // Bob's row sets only Id and Name, leaving Photo and the numeric columns NULL.
            new VistaDBBuilder().ExecSQL(connection, "INSERT INTO [Staff] ([Id],[Name]) VALUES (?,?)", 2, "Bob");
            connection.Close();

            // The same VistaDB source is converted once into SQLite and once into VistaDB, and the
            // extension picks the destination provider.
            foreach (string destination in new[] { TestData.NewPath(".db"), TestData.NewPath(".vdb5") })
            {
                TestData.StorePanel("Source", TestData.VistaDB, vistaDB);
                TestData.StorePanel("Destination", destination.EndsWith(".db") ? TestData.SQLite : TestData.VistaDB, destination);

                TestData.Convert();

                DataTable rows = TestData.Query(destination, "SELECT Name, Photo, Badge, Rating, Level FROM Staff ORDER BY Id");
                Assert.Equal(new object[] { "Ann", "Bob" }, rows.Rows.Cast<DataRow>().Select(r => r["Name"]));
                Assert.Equal(photo, rows.Rows[0]["Photo"]);
                // Converting each value to long or double lets one comparison cover both
                // destinations, whatever numeric type each returns. A value of 200 shows a byte
                // above 127 keeps its value.
                Assert.Equal(new object[] { 5000000000L, 2.5, 200L }, new[] { Convert.ToInt64(rows.Rows[0]["Badge"]), Convert.ToDouble(rows.Rows[0]["Rating"]), (object)Convert.ToInt64(rows.Rows[0]["Level"]) });
                Assert.True(rows.Rows[1].IsNull("Photo"));
            }
        }

        [Fact]
        public void CreateTableMapsEachTypeAndDefinesSeedAndCompositeKey()
        {
            DataSet schema = new DataSet();
            DataTable table = schema.Tables.Add("T");
            foreach (Type type in new[] { typeof(int), typeof(string), typeof(string), typeof(Guid), typeof(DateTime), typeof(decimal), typeof(bool), typeof(double), typeof(System.Drawing.Bitmap) })
                table.Columns.Add("c" + table.Columns.Count, type);
            table.Columns[1].MaxLength = 20;
            // c0 auto-increments from a seed of 100 and, together with c1, forms a two-column key.
            table.Columns[0].AutoIncrement = true;
            table.Columns[0].AutoIncrementSeed = 100;
            table.PrimaryKey = new[] { table.Columns[0], table.Columns[1] };
            string path = TestData.NewPath(".vdb5");

            new VistaDBBuilder().CreateDatabase(new UniConnection { Provider = "VistaDB5", DataSource = path }, schema);

            DataTable columns = TestData.Query(path, "PRAGMA table_info(\"T\")");
            // The string with MaxLength 20 becomes NVarChar(20), the unbounded one NText, and
            // Bitmap becomes Image.
            Assert.Equal(new[] { "Int", "NVarChar(20)", "NText", "UniqueIdentifier", "DateTime", "Decimal", "Bit", "Float", "Image" },
                columns.Rows.Cast<DataRow>().Select(r => r["type"].ToString()), StringComparer.OrdinalIgnoreCase);
            Assert.Equal(new[] { "1", "2", "0" }, columns.Rows.Cast<DataRow>().Take(3).Select(r => r["pk"].ToString()));
            // Only c1 is given, so c0 takes its values from the seed: 100, then 101.
            TestData.Execute(path, "INSERT INTO T (c1) VALUES ('a')", "INSERT INTO T (c1) VALUES ('b')");
            Assert.Equal(new[] { 100, 101 }, TestData.Query(path, "SELECT c0 FROM T ORDER BY c0").Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r[0])));
        }

        [Fact]
        public void ProviderTypeLookupsRejectForeignParametersAndUnmappedTypes()
        {
            MyVistaDBProvider provider = new MyVistaDBProvider();
            // A parameter from another provider is rejected, and so is a VistaDBType value the
            // provider has no mapping for.
            Assert.Throws<ArgumentException>(() => provider.GetUniDbType(new System.Data.SQLite.SQLiteParameter()));
            Assert.Throws<ArgumentException>(() => provider.GetUniDbType(new VistaDBParameter { VistaDBType = (VistaDBType)2 }));
            VistaDBParameter parameter = new VistaDBParameter();
            // SetNativeDbType turns a UniDbType into the parameter's VistaDBType, and GetUniDbType
            // turns it back into the same UniDbType.
            provider.SetNativeDbType(parameter, (UniDbType)13);
            Assert.Equal((VistaDBType)14, parameter.VistaDBType);
            Assert.Equal((UniDbType)13, provider.GetUniDbType(parameter));
        }
    }
}
