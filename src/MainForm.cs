/*
 * Lets the user set a source and a destination connection, each held by a ConnectionStringEditor
 * that loads its settings when the form loads and saves them when it closes. Convert asks both
 * editors to update their connections and picks a SchemaBuilder for each by provider name. It
 * reads the source schema into a DataSet and has the destination builder create the database from
 * that schema. It then copies the rows table by table through the destination builder's insert
 * statement. Any failure ends in a message box, and the window stays open.
 */
namespace DBConvert
{
    using System;
    using System.Data;
    using System.Windows.Forms;
    using DBConvert.Builder;
    using Devart.Data.Universal;

    /// <summary>
    /// Main window: a Source and a Destination panel, each with its own connection, and Convert,
    /// which copies the source's tables, keys and rows into a new destination database.
    /// </summary>
    public class MainForm : Form
    {
        public MainForm()
        {
            this.InitializeComponent();
            // These come after InitializeComponent, because Source and Destination are only
            // created there.
            this.Source.Connection = new UniConnection();
            this.Destination.Connection = new UniConnection();
        }

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.GroupBox grpSource;
        private System.Windows.Forms.GroupBox grpDestination;
        private ConnectionStringEditor Source;
        private ConnectionStringEditor Destination;
        private System.Windows.Forms.Button btnConvert;

        /// <summary>
        /// Creates the destination database from the source's schema, then inserts every source
        /// row, table by table, in the schema table's column order. Errors are thrown.
        /// </summary>
        public void ConvertDatabase()
        {
            this.Source.UpdateConnection();
            this.Destination.UpdateConnection();
            UniConnection source = this.Source.Connection;
            UniConnection destination = this.Destination.Connection;
            // Both builders are made before anything is read, so an unknown destination provider
            // fails before the source is touched.
            SchemaBuilder sourceBuilder = CreateBuilder(source.Provider);
            SchemaBuilder destinationBuilder = CreateBuilder(destination.Provider);

            DataSet schema = sourceBuilder.CreateSchema(source);
            destinationBuilder.CreateDatabase(destination, schema);
            destination.Open();
            try
            {
                foreach (DataTable table in schema.Tables)
                {
                    string insert = destinationBuilder.FormatInsert(table);
                    // The table name is put in brackets with each ']' doubled, so a table named
                    // a]b is read as [a]]b].
                    DataTable data = sourceBuilder.GetData(source, string.Format("SELECT * FROM [{0}]", table.TableName.Replace("]", "]]")));
                    System.Diagnostics.Trace.WriteLine(string.Format("Copying {0} rows of '{1}'", data.Rows.Count, table.TableName));
                    foreach (DataRow row in data.Rows)
                    {
                        // Values follow the schema table's column order, not the order SELECT *
                        // returns. A schema column that is missing from the fetched data throws
                        // ArgumentException from the DataRow indexer.
                        object[] values = new object[table.Columns.Count];
                        for (int i = 0; i < table.Columns.Count; i++)
                        {
                            values[i] = row[table.Columns[i].ColumnName];
                        }
                        // Each row is sent in its own call. Nothing in this method wraps the
                        // inserts in a transaction, so rows inserted before a failure are not
                        // undone here.
                        destinationBuilder.ExecSQL(destination, insert, values);
                    }
                }
            }
            finally
            {
                // Only the destination is closed here, and it is closed on failure too.
                destination.Close();
            }
        }

        private static SchemaBuilder CreateBuilder(string provider)
        {
            // The names must match exactly, so "sqlite" or "SQLServer" throws.
            switch (provider)
            {
                case "VistaDB5":
                    return new VistaDBBuilder();
                case "SQLite":
                    return new SQLiteBuilder();
                case "SQL Server":
                    return new SQLServerBuilder();
                default:
                    throw new Exception(string.Format("Unknown provider '{0}'.", provider));
            }
        }

        private void btnConvert_Click(object sender, EventArgs e)
        {
            try
            {
                this.Cursor = Cursors.WaitCursor;
                this.ConvertDatabase();
                this.Cursor = Cursors.Default;
                MessageBox.Show("Conversion complete.");
            }
            catch (Exception ex)
            {
                // Set again here because an exception skips the reset after ConvertDatabase.
                this.Cursor = Cursors.Default;
                MessageBox.Show(ex.Message);
            }
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            this.Source.LoadSettings();
            this.Destination.LoadSettings();
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            this.Source.SaveSettings();
            this.Destination.SaveSettings();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.grpSource = new System.Windows.Forms.GroupBox();
            this.Source = new DBConvert.ConnectionStringEditor();
            this.grpDestination = new System.Windows.Forms.GroupBox();
            this.Destination = new DBConvert.ConnectionStringEditor();
            this.btnConvert = new System.Windows.Forms.Button();
            this.grpSource.SuspendLayout();
            this.grpDestination.SuspendLayout();
            this.SuspendLayout();
            // 
            // grpSource
            // 
            this.grpSource.Controls.Add(this.Source);
            this.grpSource.Location = new System.Drawing.Point(12, 12);
            this.grpSource.Name = "grpSource";
            this.grpSource.Size = new System.Drawing.Size(400, 300);
            this.grpSource.TabIndex = 0;
            this.grpSource.TabStop = false;
            this.grpSource.Text = "Source";
            // 
            // Source
            // 
            this.Source.Location = new System.Drawing.Point(6, 16);
            this.Source.Name = "Source";
            this.Source.Size = new System.Drawing.Size(390, 280);
            this.Source.TabIndex = 0;
            // 
            // grpDestination
            // 
            this.grpDestination.Controls.Add(this.Destination);
            this.grpDestination.Location = new System.Drawing.Point(418, 12);
            this.grpDestination.Name = "grpDestination";
            this.grpDestination.Size = new System.Drawing.Size(400, 300);
            this.grpDestination.TabIndex = 1;
            this.grpDestination.TabStop = false;
            this.grpDestination.Text = "Destination";
            // 
            // Destination
            // 
            this.Destination.Location = new System.Drawing.Point(6, 16);
            this.Destination.Name = "Destination";
            this.Destination.Size = new System.Drawing.Size(390, 280);
            this.Destination.TabIndex = 0;
            // 
            // btnConvert
            // 
            this.btnConvert.Location = new System.Drawing.Point(743, 318);
            this.btnConvert.Name = "btnConvert";
            this.btnConvert.Size = new System.Drawing.Size(75, 23);
            this.btnConvert.TabIndex = 2;
            this.btnConvert.Text = "Convert";
            this.btnConvert.UseVisualStyleBackColor = true;
            this.btnConvert.Click += new System.EventHandler(this.btnConvert_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(830, 353);
            this.Controls.Add(this.btnConvert);
            this.Controls.Add(this.grpDestination);
            this.Controls.Add(this.grpSource);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "DBConvert";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.grpSource.ResumeLayout(false);
            this.grpDestination.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}
