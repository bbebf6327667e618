/*
 * Edits the settings of a UniConnection through DevExpress input fields. Assigning Connection
 * copies its provider, server, database, port, user and password into the fields, and
 * UpdateConnection writes the fields back. A caller therefore sets Connection, lets the user edit,
 * and then calls UpdateConnection. The database field's button lists the databases on a SQL Server
 * reached with the typed server and login, or opens a file dialog for the file-based providers.
 * LoadSettings and SaveSettings persist the field values through LocalSettings, keyed by the
 * control's Name so that several editors keep separate values.
 */
namespace DBConvert
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using Devart.Data.Universal;
    using System.IO;

    public class ConnectionStringEditor : UserControl
    {
        public ConnectionStringEditor()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// The setter refreshes the fields from the new connection at once. Edits made afterwards
        /// reach the connection only when UpdateConnection is called.
        /// </summary>
        public UniConnection Connection
        {
            get { return this._Connection; }
            set
            {
                this._Connection = value;
                this.ShowConnectionProperties();
            }
        }

        private UniConnection _Connection;
        private System.ComponentModel.IContainer components;
        private DevExpress.XtraEditors.ComboBoxEdit cbxProvider;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private DevExpress.XtraEditors.TextEdit edtServer;
        private DevExpress.XtraEditors.ButtonEdit edtDatabase;
        private System.Windows.Forms.Label label3;
        private DevExpress.XtraEditors.TextEdit edtUser;
        private System.Windows.Forms.Label label5;
        private DevExpress.XtraEditors.TextEdit edtPassword;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label label4;
        private DevExpress.XtraEditors.SpinEdit edtPort;
        private OpenFileDialog openFileDialog1;


        /// <summary>
        /// Each setting name is used as the LocalSettings section and the control's Name as the
        /// key. Editors named Source and Target therefore keep their values side by side under the
        /// same Provider, Port and other sections. With nothing stored, the provider index is 0 and
        /// the text fields are empty.
        /// </summary>
        public void LoadSettings()
        {
            // When the index changes, setting it raises SelectedIndexChanged, which enables or
            // disables the server, port and user fields before their values are filled in.
            this.cbxProvider.SelectedIndex = LocalSettings.ReadInt("Provider", this.Name, 0);
            this.edtPort.Value = LocalSettings.ReadInt("Port", this.Name, 0);
            this.edtDatabase.Text = LocalSettings.ReadString("Database", this.Name, string.Empty);
            this.edtServer.Text = LocalSettings.ReadString("Server", this.Name, string.Empty);
            this.edtPassword.Text = LocalSettings.ReadString("Password", this.Name, string.Empty);
            this.edtUser.Text = LocalSettings.ReadString("User", this.Name, string.Empty);
        }

        /// <summary>
        /// Each write saves the settings file at once, so these six calls rewrite it several times.
        /// The port is stored as a whole number by casting the spin value.
        /// </summary>
        public void SaveSettings()
        {
            LocalSettings.WriteInt("Provider", this.Name, this.cbxProvider.SelectedIndex);
            LocalSettings.WriteInt("Port", this.Name, (int)edtPort.Value);
            LocalSettings.WriteString("Database", this.Name, this.edtDatabase.Text);
            LocalSettings.WriteString("Server", this.Name, this.edtServer.Text);
            LocalSettings.WriteString("Password", this.Name, this.edtPassword.Text);
            LocalSettings.WriteString("User", this.Name, this.edtUser.Text);
        }


        /// <summary>
        /// Here only SQL Server has a separate server name and database. For the other providers
        /// the connection's DataSource is the database file path, so it goes into the database
        /// field. Any exception while copying is swallowed, which can leave the fields partly
        /// filled.
        /// </summary>
        private void ShowConnectionProperties()
        {
            try
            {
                if (this.Connection != null)
                {
                    this.cbxProvider.Text = this.Connection.Provider;
                    if (this.cbxProvider.Text == "SQL Server")
                    {
                        this.edtServer.Text = this.Connection.DataSource;
                        this.edtDatabase.Text = this.Connection.Database;
                    }
                    else
                    {
                        this.edtDatabase.Text = this.Connection.DataSource;
                    }
                    this.edtPort.Value = this.Connection.Port;
                    this.edtUser.Text = this.Connection.UserId;
                    this.edtPassword.Text = this.Connection.Password;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Nothing is written when no connection is set or no provider is chosen. For SQL Server
        /// the port is folded into DataSource as server,port: server db01 with port 1433 gives
        /// db01,1433. For the file providers only the path and password are written, so the
        /// connection's user and port keep their earlier values.
        /// </summary>
        public void UpdateConnection()
        {
            try
            {
                if ((this.Connection != null) && (!string.IsNullOrEmpty(this.cbxProvider.Text)))
                {
                    this.Connection.Provider = this.cbxProvider.Text;
                    if (this.Connection.Provider == "SQL Server")
                    {
                        this.Connection.DataSource = this.edtServer.Text;
                        this.Connection.Database = this.edtDatabase.Text;
                        this.Connection.UserId = this.edtUser.Text;
                        this.Connection.Password = this.edtPassword.Text;
                        if (edtPort.Value > 0)
                        {
                            this.Connection.DataSource = string.Format("{0},{1}", this.Connection.DataSource, edtPort.Value);
                        }
                    }
                    else
                    {
                        this.Connection.DataSource = this.edtDatabase.Text;
                        this.Connection.Password = this.edtPassword.Text;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// For SQL Server this opens a chooser over the server's database names. For the other
        /// providers it opens a file dialog that starts in the folder of the current path and is
        /// filtered to the chosen provider's file extensions.
        /// </summary>
        private void edtDatabase_ButtonClick(object sender, DevExpress.XtraEditors.Controls.ButtonPressedEventArgs e)
        {
            if (this.cbxProvider.Text == "SQL Server")
            {
                // A connection failure is shown in a message box, and the field keeps its text.
                try
                {
                    var dbs = this.GetDatabaseNames();
                    this.edtDatabase.Text = DbChooser.ChooseDb(dbs, this.edtDatabase.Text);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
            else
            {
                openFileDialog1.FileName = edtDatabase.Text;
                if (!string.IsNullOrEmpty(edtDatabase.Text))
                {
                    openFileDialog1.InitialDirectory = Path.GetDirectoryName(edtDatabase.Text);
                }
                if (this.cbxProvider.Text == "SQLite")
                {
                    openFileDialog1.Filter = "SQLite Database|*.db";
                }
                else
                {
                    openFileDialog1.Filter = "VistaDB5 Database|*.vdb4;*.vdb5";
                }
                // CheckFileExists is off, so the dialog can also return the name of a file that
                // does not exist yet.
                if (openFileDialog1.ShowDialog() == DialogResult.OK)
                {
                    this.edtDatabase.Text = openFileDialog1.FileName;
                }
            }
        }

        /// <summary>
        /// Index 2 is SQL Server in the item list built by InitializeComponent. Only that provider
        /// uses a server, port and user, so these three fields are disabled for the others. The
        /// password field stays enabled for every provider.
        /// </summary>
        private void cbxProvider_SelectedIndexChanged(object sender, EventArgs e)
        {
            edtServer.Enabled = cbxProvider.SelectedIndex == 2;
            edtPort.Enabled = cbxProvider.SelectedIndex == 2;
            edtUser.Enabled = cbxProvider.SelectedIndex == 2;
        }

        /// <summary>
        /// Builds a SqlClient connection string from the typed fields and returns the names matched
        /// by the query's filter, sorted by name, skipping rows with a null name. Fill opens and
        /// closes the connection itself. Connection and query errors propagate to the caller.
        /// </summary>
        private List<string> GetDatabaseNames()
        {
            var dbs = new List<string>();
            using (DataTable table = new DataTable("Tables"))
            {
                string connectionString = string.Format("Data Source={0}", this.edtServer.Text);

                if (edtPort.Value > 0)
                {
                    // Server db01 with port 1433 yields Data Source=db01,1433.
                    connectionString = string.Format("{0},{1}", connectionString, edtPort.Value);
                }
                // Windows authentication is used when either the user or the password is empty, so
                // a user typed without a password is ignored.
                if (string.IsNullOrEmpty(this.edtUser.Text) || string.IsNullOrEmpty(this.edtPassword.Text))
                {
                    connectionString = string.Format("{0};Integrated Security=SSPI", connectionString);
                }
                else
                {
                    // The builder quotes a user or password that holds ';', '=' or quotes.
                    connectionString = new SqlConnectionStringBuilder(connectionString) { UserID = this.edtUser.Text, Password = this.edtPassword.Text }.ConnectionString;
                }

                string StrSQL = "SELECT name FROM master.sys.databases WHERE database_id>4 ORDER BY name";
                using (SqlConnection connection = new SqlConnection(connectionString))
                using (SqlCommand command = new SqlCommand(StrSQL, connection))
                using (SqlDataAdapter dataAdapter = new SqlDataAdapter(command))
                {
                    dataAdapter.Fill(table);
                }
                foreach (DataRow row in table.Rows)
                {
                    if (!row.IsNull("name"))
                    {
                        dbs.Add(row["name"].ToString());
                    }
                }
            }
            return dbs;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The three provider items are added with SQL Server last, at index 2, which is the index
        /// tested in cbxProvider_SelectedIndexChanged. The server, port and user fields start
        /// disabled until a selection enables them.
        /// </summary>
        private void InitializeComponent()
        {
            this.cbxProvider = new DevExpress.XtraEditors.ComboBoxEdit();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.edtServer = new DevExpress.XtraEditors.TextEdit();
            this.edtDatabase = new DevExpress.XtraEditors.ButtonEdit();
            this.label3 = new System.Windows.Forms.Label();
            this.edtUser = new DevExpress.XtraEditors.TextEdit();
            this.label5 = new System.Windows.Forms.Label();
            this.edtPassword = new DevExpress.XtraEditors.TextEdit();
            this.label6 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.edtPort = new DevExpress.XtraEditors.SpinEdit();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            ((System.ComponentModel.ISupportInitialize)(this.cbxProvider.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.edtServer.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.edtDatabase.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.edtUser.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.edtPassword.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.edtPort.Properties)).BeginInit();
            this.SuspendLayout();
            // 
            // cbxProvider
            // 
            this.cbxProvider.Location = new System.Drawing.Point(15, 27);
            this.cbxProvider.Name = "cbxProvider";
            this.cbxProvider.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cbxProvider.Properties.Items.AddRange(new object[] {
            "VistaDB5",
            "SQLite",
            "SQL Server"});
            this.cbxProvider.Size = new System.Drawing.Size(210, 20);
            this.cbxProvider.TabIndex = 0;
            this.cbxProvider.SelectedIndexChanged += new System.EventHandler(this.cbxProvider_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 11);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(95, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Database Provider";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 60);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(38, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Server";
            // 
            // edtServer
            // 
            this.edtServer.Enabled = false;
            this.edtServer.Location = new System.Drawing.Point(15, 76);
            this.edtServer.Name = "edtServer";
            this.edtServer.Size = new System.Drawing.Size(222, 20);
            this.edtServer.TabIndex = 3;
            // 
            // edtDatabase
            // 
            this.edtDatabase.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right));
            this.edtDatabase.Location = new System.Drawing.Point(15, 125);
            this.edtDatabase.Name = "edtDatabase";
            this.edtDatabase.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this.edtDatabase.Size = new System.Drawing.Size(328, 20);
            this.edtDatabase.TabIndex = 4;
            this.edtDatabase.ButtonClick += new DevExpress.XtraEditors.Controls.ButtonPressedEventHandler(this.edtDatabase_ButtonClick);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 109);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(47, 13);
            this.label3.TabIndex = 5;
            this.label3.Text = "Databse";
            // 
            // edtUser
            // 
            this.edtUser.Enabled = false;
            this.edtUser.Location = new System.Drawing.Point(15, 173);
            this.edtUser.Name = "edtUser";
            this.edtUser.Size = new System.Drawing.Size(222, 20);
            this.edtUser.TabIndex = 9;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(12, 157);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(60, 13);
            this.label5.TabIndex = 8;
            this.label5.Text = "User Name";
            // 
            // edtPassword
            // 
            this.edtPassword.Location = new System.Drawing.Point(15, 224);
            this.edtPassword.Name = "edtPassword";
            this.edtPassword.Properties.PasswordChar = '*';
            this.edtPassword.Size = new System.Drawing.Size(222, 20);
            this.edtPassword.TabIndex = 11;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(12, 208);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(58, 13);
            this.label6.TabIndex = 10;
            this.label6.Text = "Passsword";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(240, 60);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(26, 13);
            this.label4.TabIndex = 7;
            this.label4.Text = "Port";
            // 
            // edtPort
            // 
            this.edtPort.EditValue = new decimal(new int[] {
            0,
            0,
            0,
            0});
            this.edtPort.Enabled = false;
            this.edtPort.Location = new System.Drawing.Point(243, 76);
            this.edtPort.Name = "edtPort";
            this.edtPort.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.edtPort.Size = new System.Drawing.Size(100, 20);
            this.edtPort.TabIndex = 6;
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.CheckFileExists = false;
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // ConnectionStringEditor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.edtPassword);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.edtUser);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.edtPort);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.edtDatabase);
            this.Controls.Add(this.edtServer);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.cbxProvider);
            this.Name = "ConnectionStringEditor";
            this.Size = new System.Drawing.Size(357, 255);
            ((System.ComponentModel.ISupportInitialize)(this.cbxProvider.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.edtServer.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.edtDatabase.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.edtUser.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.edtPassword.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.edtPort.Properties)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
