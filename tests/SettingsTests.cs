/*
 * Checks that LocalSettings keeps what the program writes: a ConnectionStringEditor saves its
 * fields and a new editor reads them back, connection strings are built from keys written
 * directly, and a damaged settings file is recovered from its backup. Every test reads and writes
 * the same static LocalSettings document on disk. Each test therefore writes the keys it later
 * reads instead of relying on another test's state.
 */
using System.IO;
using System.Windows.Forms;
using Devart.Data.Universal;
using Xunit;

namespace DBConvert.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void PanelFieldsComeBackAfterARestart()
        {
            // The saved fields are found by the editor's Name, so the second editor must use the
            // same Name to read them back.
            ConnectionStringEditor editor = new ConnectionStringEditor { Name = "RoundTrip" };
            // Setting Connection fills the panel, and a SQL Server provider enables the server
            // field.
            editor.Connection = new UniConnection { Provider = "SQL Server", DataSource = "db01", Database = "Sales", UserId = "sa", Password = "pw", Port = 1433 };
            Assert.True(editor.Controls["edtServer"].Enabled);
            editor.SaveSettings();

            ConnectionStringEditor again = new ConnectionStringEditor { Name = "RoundTrip" };
            // A blank connection means every value asserted below must come from LoadSettings, not
            // from the object handed in.
            again.Connection = new UniConnection();
            again.LoadSettings();
            // UpdateConnection copies the loaded fields into Connection and folds the port into
            // DataSource as server,port, so db01 and 1433 become db01,1433.
            again.UpdateConnection();

            Assert.Equal("SQL Server", again.Connection.Provider);
            Assert.Equal("db01,1433", again.Connection.DataSource);
            Assert.Equal("Sales", again.Connection.Database);
            Assert.Equal("sa", again.Connection.UserId);
            Assert.Equal("pw", again.Connection.Password);
            foreach (string field in new[] { "edtServer", "edtPort", "edtUser" })
                Assert.True(again.Controls[field].Enabled);

            // A file-based provider disables server, port and user, but the password field stays
            // enabled.
            again.Connection = new UniConnection { Provider = "SQLite", DataSource = "/tmp/a.db" };
            Assert.False(again.Controls["edtServer"].Enabled);
            Assert.False(again.Controls["edtPort"].Enabled);
            Assert.False(again.Controls["edtUser"].Enabled);
            Assert.True(again.Controls["edtPassword"].Enabled);
        }

        [Fact]
        public void ConnectionStringsFollowTheStoredKeys()
        {
            // Provider 0 builds a VistaDB5 string: the file is NAME plus .vdb5 under RootFolder,
            // followed by the password, a fixed transaction mode and the PARAMETERS text.
            LocalSettings.WriteInt("DATABASE", "PROVIDER", 0);
            LocalSettings.WriteString("DATABASE", "NAME", "Sales");
            LocalSettings.WriteString("DATABASE", "PASSWORD", "pw");
            LocalSettings.WriteString("DATABASE", "PARAMETERS", "Pooling=false");
            Assert.Equal(string.Format("XpoProvider=VistaDB5;Data Source={0}\\Sales.vdb5;Password=pw;Transaction Mode=Ignore;Pooling=false", LocalSettings.RootFolder),
                LocalSettings.GetConnectionString());

            // Provider 1 builds a SQL Server string: SERVER and PORT become Data Source, NAME
            // becomes Initial Catalog, and an empty USER selects integrated security. A non-empty
            // USER swaps that for User ID and Password.
            LocalSettings.WriteInt("DATABASE", "PROVIDER", 1);
            LocalSettings.WriteString("DATABASE", "SERVER", "db01");
            LocalSettings.WriteInt("DATABASE", "PORT", 1433);
            LocalSettings.WriteString("DATABASE", "USER", string.Empty);
            LocalSettings.WriteString("DATABASE", "PARAMETERS", string.Empty);
            Assert.Equal("Pooling=false;Data Source=db01,1433;Initial Catalog=Sales;Integrated Security=SSPI", LocalSettings.GetConnectionString());
            LocalSettings.WriteString("DATABASE", "USER", "sa");
            Assert.Equal("Pooling=false;Data Source=db01,1433;Initial Catalog=Sales;User ID=sa;Password=pw", LocalSettings.GetConnectionString());

            // QBConnectionString builds a URL from SERVER and adds the user and password while
            // SERVER is set. Once SERVER is empty, it names COMPANY_FILE instead.
            LocalSettings.WriteString("QuickBooks", "SERVER", "qb");
            LocalSettings.WriteString("QuickBooks", "USER_NAME", "u");
            LocalSettings.WriteString("QuickBooks", "PASSWORD", "p");
            Assert.Equal("ApplicationName=\"ScaleSoft\"  URL=\"http://qb:2080\" User=\"u\" Password=\"p\"", LocalSettings.QBConnectionString);
            LocalSettings.WriteString("QuickBooks", "SERVER", string.Empty);
            LocalSettings.WriteString("QuickBooks", "COMPANY_FILE", "c.qbw");
            Assert.Equal("ApplicationName=\"ScaleSoft\"  CompanyFile=\"c.qbw\"", LocalSettings.QBConnectionString);

            LocalSettings.DocumentFolder = "/srv/documents";
            Assert.Equal("/srv/documents", LocalSettings.DocumentFolder);
        }

        [Fact]
        public void ACorruptFileIsRestoredFromTheBackup()
        {
            // The write makes sure the settings file exists and holds the key, so the copy below
            // is a valid backup.
            LocalSettings.WriteString("Restore", "Key", "kept");
            // The backup sits beside the settings file with the same name and a .backup extension,
            // which is where LoadFromConfig finds it.
            string backup = Path.ChangeExtension(LocalSettings.XmlDocumentName, ".backup");
            File.Copy(LocalSettings.XmlDocumentName, backup, true);
            // An unclosed element makes the XML unparsable.
            File.WriteAllText(LocalSettings.XmlDocumentName, "<configuration><Restore>");
            try
            {
                // Loading the damaged file brings the backup's values back into memory and also
                // onto disk, as the next two assertions check.
                LocalSettings.LoadFromConfig(LocalSettings.XmlDocumentName);

                Assert.Equal("kept", LocalSettings.ReadString("Restore", "Key", "lost"));
                Assert.Contains("kept", File.ReadAllText(LocalSettings.XmlDocumentName));

                // With a corrupt backup too, the settings start empty and take new values.
                File.WriteAllText(backup, "<configuration><Restore>");
                File.WriteAllText(LocalSettings.XmlDocumentName, "<configuration><Restore>");
                LocalSettings.LoadFromConfig(LocalSettings.XmlDocumentName);
                // When neither file can be parsed, reads fall back to the default the caller
                // passes.
                Assert.Equal("lost", LocalSettings.ReadString("Restore", "Key", "lost"));
                LocalSettings.WriteString("Restore", "Key", "new");
                // The next write saves a new, parsable document that holds only what was written
                // since.
                Assert.Contains("\"new\"", File.ReadAllText(LocalSettings.XmlDocumentName));
            }
            finally
            {
                // Deleting the backup keeps it from feeding a later load in another test.
                File.Delete(backup);
            }
        }
    }
}
