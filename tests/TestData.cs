/*
 * Shared helpers for the conversion tests: fresh temp paths, a sample SQLite source, direct SQLite
 * execution and queries, and a way to drive the main window. A conversion is set up by writing
 * Source and Destination panel fields into LocalSettings and then calling Convert, which opens
 * MainForm on those settings. Parallel test runs are switched off for the whole assembly because
 * every test shares those settings and the window.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Windows.Forms;
using DBConvert;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DBConvert.Tests
{
    /// <summary>Sample files and a main window filled the way the program fills it: from LocalSettings.</summary>
    internal static class TestData
    {
        /// <summary>
        /// Provider codes as stored in a panel's Provider key.
        /// </summary>
        public const int VistaDB = 0, SQLite = 1, SqlServer = 2;

        public static string NewPath(string extension)
        {
            // All test files go in one folder under the temp directory, and a GUID name keeps each
            // one distinct.
            string folder = Path.Combine(Path.GetTempPath(), "dbconvert-tests");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, Guid.NewGuid().ToString("N") + extension);
        }

        /// <summary>A SQLite file with an AUTOINCREMENT key, a two-column key, the usual types and NULLs.</summary>
        public static string CreateSqliteSource()
        {
            // Bob gets only a Name and Cy gets a Name and Active, so their other columns stay
            // NULL. AUTOINCREMENT gives the Ids 1 to 3.
            string path = NewPath(".db");
            Execute(path,
                "CREATE TABLE [Customers] ([Id] integer PRIMARY KEY AUTOINCREMENT, [Name] nvarchar(50) NOT NULL, [Notes] text, [Visits] int, [Score] double precision, [Active] bit, [Balance] money, [Joined] datetime, [Ref] char(36))",
                "CREATE TABLE [OrderLines] ([OrderId] int NOT NULL, [Line] int NOT NULL, [Item] nvarchar(20), PRIMARY KEY ([OrderId], [Line]))",
                "INSERT INTO [Customers] ([Name],[Notes],[Visits],[Score],[Active],[Balance],[Joined],[Ref]) VALUES ('Ann','long notes',3,1.5,1,12.34,'2024-01-02 03:04:05','6f9619ff-8b86-d011-b42d-00c04fc964ff')",
                "INSERT INTO [Customers] ([Name]) VALUES ('Bob')",
                "INSERT INTO [Customers] ([Name],[Active]) VALUES ('Cy',0)",
                "INSERT INTO [OrderLines] VALUES (1,1,'Pen')",
                "INSERT INTO [OrderLines] VALUES (1,2,NULL)");
            return path;
        }

        public static void Execute(string path, params string[] statements)
        {
            // Each call opens and closes its own connection, so the file is released before the
            // program opens it.
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + path))
            {
                connection.Open();
                foreach (string sql in statements)
                    using (SQLiteCommand command = new SQLiteCommand(sql, connection))
                        command.ExecuteNonQuery();
            }
        }

        public static DataTable Query(string path, string sql)
        {
            // These options make System.Data.SQLite treat GUIDs as text and format dates in the
            // invariant culture when reading.
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + path + ";BinaryGUID=False;DateTimeFormat=InvariantCulture"))
            using (SQLiteDataAdapter adapter = new SQLiteDataAdapter(sql, connection))
            {
                DataTable table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }

        /// <summary>Stores a panel's fields as the program saves them, keyed by the panel's name.</summary>
        public static void StorePanel(string panel, int provider, string database, string server = "", int port = 0, string user = "", string password = "")
        {
            // Every field is written, including empty ones, so no value from an earlier test
            // lingers in the panel.
            LocalSettings.WriteInt("Provider", panel, provider);
            LocalSettings.WriteString("Database", panel, database);
            LocalSettings.WriteString("Server", panel, server);
            LocalSettings.WriteInt("Port", panel, port);
            LocalSettings.WriteString("User", panel, user);
            LocalSettings.WriteString("Password", panel, password);
        }

        /// <summary>Opens the main window on the stored panels and runs its conversion.</summary>
        public static void Convert()
        {
            using (MainForm form = new MainForm())
            {
                // Showing the form and pumping the message queue once lets it load the stored
                // panels before the conversion runs.
                form.Show();
                Application.DoEvents();
                try
                {
                    form.ConvertDatabase();
                }
                finally
                {
                    // Closing in finally keeps a failed conversion from leaving the window open,
                    // and its exception still reaches the test.
                    form.Close();
                }
            }
        }
    }
}
