/*
 * Runs conversions into and out of SQL Server against a TdsServer, one per test class, and checks
 * the results through SQLServerBuilder, SQLite queries and the editor's database chooser.
 * SqlServerFixture owns the server and hands out connections with a fixed login. Each test works
 * in databases named by NewName, so the tests sharing the server don't collide. Conversions go
 * through TestData.StorePanel and TestData.Convert, so both panels must be stored before each
 * Convert call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using DBConvert.Builder;
using Devart.Data.Universal;
using SqlServerStandIn;
using Xunit;

namespace DBConvert.Tests
{
    /// <summary>The SQL Server stand-in on a free loopback port, for the tests of one class.</summary>
    public sealed class SqlServerFixture : IDisposable
    {
        /// <summary>
        /// The server's data goes under a fresh GUID-named temp path that no earlier run used.
        /// </summary>
        public readonly TdsServer Server = new TdsServer(TestData.NewPath(".sqlserver"));

        public SqlServerFixture()
        {
            // Port is only known after Start returns, so every connection and panel below reads it
            // afterwards.
            this.Server.Start(0);
        }

        public void Dispose()
        {
            this.Server.Dispose();
        }

        public void StorePanel(string panel, string database)
        {
            TestData.StorePanel(panel, TestData.SqlServer, database, "127.0.0.1", this.Server.Port, "sa", "secret");
        }

        public UniConnection Connection(string database)
        {
            // SQL Server takes the port inside DataSource, written as host,port.
            return new UniConnection { Provider = "SQL Server", DataSource = "127.0.0.1," + this.Server.Port, Database = database, UserId = "sa", Password = "secret" };
        }

        public DataTable Query(string database, string sql)
        {
            // Reads through the program's own builder, so values come back with the types that
            // builder maps.
            return new SQLServerBuilder().GetData(this.Connection(database), sql);
        }
    }

    public class SqlServerTests : IClassFixture<SqlServerFixture>
    {
        private readonly SqlServerFixture server;

        public SqlServerTests(SqlServerFixture server)
        {
            this.server = server;
        }

        private static string NewName()
        {
            // Takes eight hex characters of a new GUID, so that databases kept on the shared
            // server get names unlikely to repeat between tests.
            return "Db" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>A VistaDB5 file with an Image column holding 100 bytes, made by the program's builder.</summary>
        private static string CreateVistaDBWithImage(byte[] picture)
        {
            // A Bitmap-typed DataColumn is how the builders declare an Image column.
            DataSet schema = new DataSet();
            DataTable table = schema.Tables.Add("Pictures");
            table.Columns.Add("Id", typeof(int));
            table.Columns.Add("Data", typeof(System.Drawing.Bitmap));
            table.PrimaryKey = new[] { table.Columns[0] };
            string path = TestData.NewPath(".vdb5");
            UniConnection connection = new UniConnection { Provider = "VistaDB5", DataSource = path };
            VistaDBBuilder builder = new VistaDBBuilder();
            builder.CreateDatabase(connection, schema);
            connection.Open();
            // FormatInsert gives a parameterised INSERT for the table, and the two values fill Id
            // and Data in column order.
            builder.ExecSQL(connection, builder.FormatInsert(table), 1, picture);
            connection.Close();
            return path;
        }

        [Fact]
        public void ConvertCreatesTheDatabaseOnceWithKeysRowsAndWholeBinaries()
        {
            string shop = NewName();
            this.server.StorePanel("Destination", shop);
            TestData.StorePanel("Source", TestData.SQLite, TestData.CreateSqliteSource());
            TestData.Convert();

            // The bytes 0 to 99 in order, so any truncation or reordering of the binary shows in
            // the final comparison.
            byte[] picture = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
            string pictures = NewName();
            TestData.StorePanel("Source", TestData.VistaDB, CreateVistaDBWithImage(picture));
            // The password contains a semicolon and quotes, which have meaning inside connection
            // strings, and the conversion is still expected to succeed.
            TestData.StorePanel("Destination", TestData.SqlServer, pictures, "127.0.0.1", this.server.Server.Port, "sa", "se;cret='x");
            TestData.Convert();

            // CreateSchema reads the keys and nullability back from the server, including
            // OrderLines' two-column key in declaration order.
            DataSet schema = new SQLServerBuilder().CreateSchema(this.server.Connection(shop));
            Assert.Equal(new[] { "OrderId", "Line" }, schema.Tables["OrderLines"].PrimaryKey.Select(c => c.ColumnName));
            Assert.Equal(new[] { "Id" }, schema.Tables["Customers"].PrimaryKey.Select(c => c.ColumnName));
            Assert.False(schema.Tables["Customers"].Columns["Name"].AllowDBNull);
            Assert.True(schema.Tables["Customers"].Columns["Notes"].AllowDBNull);
            DataTable customers = this.server.Query(shop, "SELECT * FROM [Customers] ORDER BY [Id]");
            Assert.Equal(new object[] { "Ann", "Bob", "Cy" }, customers.Rows.Cast<DataRow>().Select(r => r["Name"]));
            // The SQLite source stores these as text and a money value, yet they must arrive as
            // DateTime, Guid and decimal. Bob's Balance was never set, so it must stay NULL.
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), customers.Rows[0]["Joined"]);
            Assert.Equal(new Guid("6f9619ff-8b86-d011-b42d-00c04fc964ff"), customers.Rows[0]["Ref"]);
            Assert.Equal(12.34m, customers.Rows[0]["Balance"]);
            Assert.True(customers.Rows[1].IsNull("Balance"));
            Assert.Equal(picture, this.server.Query(pictures, "SELECT * FROM [Pictures]").Rows[0]["Data"]);

            TestData.StorePanel("Source", TestData.SQLite, TestData.CreateSqliteSource());
            this.server.StorePanel("Destination", shop);
            // Converting into an existing database name fails, and the row count staying at three
            // shows that no rows were appended before the failure.
            Exception error = Assert.ThrowsAny<Exception>(() => TestData.Convert());
            Assert.Equal(string.Format("Database '{0}' already exists.", shop), error.Message);
            Assert.Equal(3, this.server.Query(shop, "SELECT * FROM [Customers]").Rows.Count);
        }

        [Fact]
        public void ASqlServerSourceComesBackIntoSqliteAndAnUnknownTypeStopsTheRead()
        {
            string shop = NewName();
            this.server.StorePanel("Destination", shop);
            TestData.StorePanel("Source", TestData.SQLite, TestData.CreateSqliteSource());
            TestData.Convert();
            UniConnection connection = this.server.Connection(shop);
            SQLServerBuilder builder = new SQLServerBuilder();
            connection.Open();
            // A table created straight on the server adds bigint, char, varchar, ntext, decimal
            // and date columns, none of which the SQLite source has.
            builder.ExecSQL(connection, "CREATE TABLE [Ledger] ([Id] bigint, [Code] char(5), [Title] varchar(40), [Memo] ntext, [Amount] decimal(12,3), [Booked] date)");
            // Values bind to the ? markers in order. 5000000000 is beyond the int range, so it
            // needs the bigint path.
            builder.ExecSQL(connection, "INSERT INTO [Ledger] VALUES (?,?,?,?,?,?)", 5000000000L, "AB001", "First", "a memo", 1234.567m, new DateTime(2024, 3, 4));
            connection.Close();

            string copy = TestData.NewPath(".db");
            // The same database now becomes the source, and a new SQLite file is the destination.
            this.server.StorePanel("Source", shop);
            TestData.StorePanel("Destination", TestData.SQLite, copy);
            TestData.Convert();

            DataTable lines = TestData.Query(copy, "PRAGMA table_info(\"OrderLines\")");
            Assert.Equal(new[] { "1", "2", "0" }, lines.Rows.Cast<DataRow>().Select(r => r["pk"].ToString()));
            Assert.Equal(new[] { "1", "1", "0" }, lines.Rows.Cast<DataRow>().Select(r => r["notnull"].ToString()));
            DataTable customers = new SQLiteBuilder().GetData(new UniConnection { Provider = "SQLite", DataSource = copy }, "SELECT * FROM [Customers] ORDER BY [Id]");
            Assert.Equal(3, customers.Rows.Count);
            Assert.Equal("long notes", customers.Rows[0]["Notes"]);
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), customers.Rows[0]["Joined"]);
            DataRow ledger = TestData.Query(copy, "SELECT * FROM Ledger").Rows[0];
            // ItemArray is compared element by element, so the bigint must come back as a long and
            // the decimal as 1234.567.
            Assert.Equal(new object[] { 5000000000L, "AB001", "First", "a memo", 1234.567m, new DateTime(2024, 3, 4) }, ledger.ItemArray);

            connection.Open();
            // The xml column is added after the first conversion. Rerunning with the same panels
            // stops on it with the unrecognized-type message.
            builder.ExecSQL(connection, "CREATE TABLE [Doc] ([Body] xml)");
            connection.Close();
            Exception error = Assert.ThrowsAny<Exception>(() => TestData.Convert());
            Assert.Equal("Unrecognized type 'xml'", error.Message);
        }

        [Fact]
        public void TheDatabaseButtonListsUserDatabasesSortedAndKeepsTheFieldOnCancel()
        {
            // The Zeta name is created before the Alpha one, so a list shown in creation order
            // rather than sorted order fails the sort check.
            string[] names = { "Zeta" + NewName(), "Alpha" + NewName() };
            foreach (string name in names)
            {
                // The databases are made with a plain SqlClient connection, outside the program's
                // builders.
                using (SqlConnection connection = new SqlConnection(string.Format("Data Source=127.0.0.1,{0};User ID=sa;Password=secret", this.server.Server.Port)))
                {
                    connection.Open();
                    new SqlCommand(string.Format("CREATE DATABASE [{0}]", name), connection).ExecuteNonQuery();
                }
            }
            ConnectionStringEditor editor = new ConnectionStringEditor { Name = "Chooser" };
            // The port goes in Port rather than in DataSource, so the chooser must combine the two
            // to reach the server.
            editor.Connection = new UniConnection { Provider = "SQL Server", DataSource = "127.0.0.1", Port = this.server.Server.Port, UserId = "sa", Password = "secret", Database = "Before" };

            List<string> listed = this.ChooseInDialog(editor, names[1], "btnOK");
            // The list must be in case-insensitive order and must leave out master.
            Assert.Equal(listed.OrderBy(n => n, StringComparer.OrdinalIgnoreCase), listed);
            // Both new names must appear, and other databases already on the shared server may
            // also be listed.
            Assert.Subset(new HashSet<string>(listed), new HashSet<string>(names));
            Assert.DoesNotContain("master", listed);
            Assert.Equal(names[1], editor.Controls["edtDatabase"].Text);

            // Cancel leaves the field as it was, even though a different name was selected.
            this.ChooseInDialog(editor, names[0], "btnCancel");
            Assert.Equal(names[1], editor.Controls["edtDatabase"].Text);

            // A port where no SQL Server answers: the error is shown, and the field keeps its text.
            TcpListener other = new TcpListener(IPAddress.Loopback, 0);
            other.Start();
            // Accepts one client and closes it at once, so the login attempt meets a dropped
            // connection rather than a server.
            other.BeginAcceptTcpClient(result => other.EndAcceptTcpClient(result).Close(), null);
            editor.Connection = new UniConnection { Provider = "SQL Server", DataSource = "127.0.0.1", Port = ((IPEndPoint)other.LocalEndpoint).Port, UserId = "sa", Password = "secret", Database = "Kept" };
            Form shown = null;
            // Runs on each idle tick while the error box's modal loop pumps messages. It finds the
            // box by its type name, closes it, and keeps it so the test can assert that it
            // appeared.
            EventHandler dismiss = delegate
            {
                shown = shown ?? Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                if (shown != null)
                    shown.Close();
            };
            Application.Idle += dismiss;
            // The Database button is the only Button inside the field. The click returns only
            // after the modal loop it opens has ended.
            editor.Controls["edtDatabase"].Controls.OfType<Button>().Single().PerformClick();
            // The handler is removed so that it cannot fire during later dialogs.
            Application.Idle -= dismiss;
            other.Stop();
            Assert.NotNull(shown);
            Assert.Equal("Kept", editor.Controls["edtDatabase"].Text);
        }

        /// <summary>Presses the Database button, picks a name in the chooser and presses one of its buttons.</summary>
        private List<string> ChooseInDialog(ConnectionStringEditor editor, string name, string button)
        {
            // Filled by the idle handler, and stays null if the chooser never becomes visible.
            List<string> listed = null;
            EventHandler answer = null;
            // Declared before it is assigned so the handler can unsubscribe itself. It waits for a
            // visible chooser, records the listed names, selects the given one and presses the
            // named button, which ends the dialog.
            answer = delegate
            {
                DbChooser chooser = Application.OpenForms.OfType<DbChooser>().FirstOrDefault();
                if (chooser == null || !chooser.Visible)
                    return;
                // Unsubscribing first stops the handler from running again while the pressed
                // button closes the dialog.
                Application.Idle -= answer;
                ListBox list = (ListBox)chooser.Controls["lbDatabases"];
                listed = list.Items.Cast<string>().ToList();
                list.SelectedItem = name;
                ((Button)chooser.Controls[button]).PerformClick();
            };
            Application.Idle += answer;
            editor.Controls["edtDatabase"].Controls.OfType<Button>().Single().PerformClick();
            // Also removes the handler when the chooser never showed.
            Application.Idle -= answer;
            return listed;
        }

        [Fact]
        public void SqlServerTypesMapBothWays()
        {
            DataSet schema = new DataSet();
            DataTable table = schema.Tables.Add("AllTypes");
            // Thirteen columns, c0 to c12, one per type. The type list holds string twice so that
            // both a bounded and an unbounded length are created.
            Type[] types = { typeof(int), typeof(string), typeof(string), typeof(Guid), typeof(DateTime), typeof(decimal), typeof(bool), typeof(double), typeof(byte[]), typeof(System.Drawing.Bitmap), typeof(long), typeof(float), typeof(byte) };
            foreach (Type type in types)
                table.Columns.Add("c" + table.Columns.Count, type);
            table.Columns[1].MaxLength = 20;
            // A MaxLength of -1 means no limit, and both lengths must read back unchanged.
            table.Columns[2].MaxLength = -1;
            string name = NewName();

            new SQLServerBuilder().CreateDatabase(this.server.Connection(name), schema);

            DataTable read = new SQLServerBuilder().CreateSchema(this.server.Connection(name)).Tables["AllTypes"];
            // Reading back widens two types: float becomes double and byte becomes int, matching
            // the float and int columns the server holds.
            Assert.Equal(types.Select(t => t == typeof(float) ? typeof(double) : t == typeof(byte) ? typeof(int) : t), read.Columns.Cast<DataColumn>().Select(c => c.DataType));
            Assert.Equal(20, read.Columns[1].MaxLength);
            Assert.Equal(-1, read.Columns[2].MaxLength);
            // Names as the server reports them: decimal maps to money, byte[] to varbinary, Bitmap
            // to image and long to bigint.
            Assert.Equal(new object[] { "int", "nvarchar", "nvarchar", "uniqueidentifier", "datetime", "money", "bit", "float", "varbinary", "image", "bigint", "float", "int" },
                this.server.Query(name, "SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME='AllTypes'").Rows.Cast<DataRow>().Select(r => r["DATA_TYPE"]));
        }
    }
}
