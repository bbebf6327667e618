/*
 * Shows a fixed-size modal list of database names with the current name preselected, and hands
 * back the user's pick. ChooseDb builds the form, fills it, shows it and disposes it. The OK and
 * Cancel buttons close the dialog through their DialogResult values, and Enter and Escape are
 * mapped to them.
 */
namespace DBConvert
{
    using System.Collections.Generic;
    using System.Windows.Forms;

    /// <summary>
    /// Modal list of database names. OK returns the chosen name; Cancel, or OK with nothing
    /// chosen, returns the current one.
    /// </summary>
    public class DbChooser : Form
    {
        public DbChooser()
        {
            this.InitializeComponent();
        }

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ListBox lbDatabases;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;

        public static string ChooseDb(List<string> names, string current)
        {
            using (DbChooser chooser = new DbChooser())
            {
                chooser.lbDatabases.Items.AddRange(names.ToArray());
                // A name that is not in the list, or null, leaves the new list with no selection,
                // so OK then returns current unchanged.
                chooser.lbDatabases.SelectedItem = current;
                if ((chooser.ShowDialog() == DialogResult.OK) && (chooser.lbDatabases.SelectedItem != null))
                {
                    return chooser.lbDatabases.SelectedItem.ToString();
                }
                return current;
            }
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
            this.lbDatabases = new System.Windows.Forms.ListBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lbDatabases
            // 
            this.lbDatabases.FormattingEnabled = true;
            this.lbDatabases.Location = new System.Drawing.Point(12, 12);
            this.lbDatabases.Name = "lbDatabases";
            this.lbDatabases.Size = new System.Drawing.Size(260, 199);
            this.lbDatabases.TabIndex = 0;
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(116, 222);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 1;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(197, 222);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // DbChooser
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(284, 257);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.lbDatabases);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DbChooser";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Choose Database";
            this.ResumeLayout(false);

        }
    }
}
