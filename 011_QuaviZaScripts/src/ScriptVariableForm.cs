/*
 * A resizable dialog for one script variable whose properties read and write its controls
 * directly, so values set before ShowDialog are the starting entries. The value grid starts
 * disabled and follows the Use Value List box through its CheckedChanged handler, and Enumeration
 * converts between the grid's rows and a dictionary keyed by value.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace QuaviZa.Scripts
{
    /// <summary>
    /// Asks for one script variable: its name, prompt, default value, whether it is global, and
    /// an optional value list (each row a value passed to the script and the text shown for it).
    /// The caller checks the values after OK.
    /// </summary>
    public class ScriptVariableForm : Form
    {
        private Label lblName;
        private TextBox txtName;
        private Label lblPrompt;
        private TextBox txtPrompt;
        private Label lblDefault;
        private TextBox txtDefault;
        private CheckBox chkGlobal;
        private CheckBox chkUsesEnumeration;
        private DataGridView gridValues;
        private DataGridViewTextBoxColumn colValue;
        private DataGridViewTextBoxColumn colText;
        private Button btnOk;
        private Button btnCancel;

        public ScriptVariableForm()
        {
            this.InitializeComponent();
        }

        public string VariableName
        {
            get
            {
                return this.txtName.Text;
            }
            set
            {
                this.txtName.Text = value;
            }
        }

        public string Prompt
        {
            get
            {
                return this.txtPrompt.Text;
            }
            set
            {
                this.txtPrompt.Text = value;
            }
        }

        public string DefaultValue
        {
            get
            {
                return this.txtDefault.Text;
            }
            set
            {
                this.txtDefault.Text = value;
            }
        }

        public bool Global
        {
            get
            {
                return this.chkGlobal.Checked;
            }
            set
            {
                this.chkGlobal.Checked = value;
            }
        }

        /// <summary>
        /// Setting this to true enables the grid through CheckedChanged; the event fires only when
        /// the state changes, and false matches the grid's disabled start.
        /// </summary>
        public bool UsesEnumeration
        {
            get
            {
                return this.chkUsesEnumeration.Checked;
            }
            set
            {
                this.chkUsesEnumeration.Checked = value;
            }
        }

        /// <summary>
        /// A new dictionary from the rows: rows without a value are left out, and a repeated value
        /// keeps its last row.
        /// </summary>
        public Dictionary<string, string> Enumeration
        {
            // Reads every row whether or not the grid is enabled, so the caller decides from
            // UsesEnumeration whether to use the result.
            get
            {
                var values = new Dictionary<string, string>();
                foreach (DataGridViewRow row in this.gridValues.Rows)
                {
                    // The blank row the grid keeps at its end for typing a new entry.
                    if (row.IsNewRow)
                        continue;
                    // Convert.ToString turns an empty cell's null into an empty string, so the
                    // length test never sees null; rows (a, A), ('', B), (a, C) give { a: C }.
                    var value = Convert.ToString(row.Cells[0].Value);
                    var text = Convert.ToString(row.Cells[1].Value);
                    if (value.Length > 0)
                        values[value] = text;
                }
                return values;
            }
            set
            {
                // Clearing first replaces the rows rather than appending; each pair fills Value
                // then Display Text, in column order.
                this.gridValues.Rows.Clear();
                if (value == null)
                    return;
                foreach (var pair in value)
                    this.gridValues.Rows.Add(pair.Key, pair.Value);
            }
        }

        private void chkUsesEnumeration_CheckedChanged(object sender, EventArgs e)
        {
            this.gridValues.Enabled = this.chkUsesEnumeration.Checked;
        }

        private void InitializeComponent()
        {
            this.lblName = new Label();
            this.txtName = new TextBox();
            this.lblPrompt = new Label();
            this.txtPrompt = new TextBox();
            this.lblDefault = new Label();
            this.txtDefault = new TextBox();
            this.chkGlobal = new CheckBox();
            this.chkUsesEnumeration = new CheckBox();
            this.gridValues = new DataGridView();
            this.colValue = new DataGridViewTextBoxColumn();
            this.colText = new DataGridViewTextBoxColumn();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            ((System.ComponentModel.ISupportInitialize)this.gridValues).BeginInit();
            this.SuspendLayout();
            // 
            // labels and text boxes
            // 
            this.lblName.AutoSize = true;
            this.lblName.Location = new System.Drawing.Point(12, 15);
            this.lblName.Text = "Name:";
            this.txtName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.txtName.Location = new System.Drawing.Point(96, 12);
            this.txtName.Name = "txtName";
            this.txtName.Size = new System.Drawing.Size(276, 20);
            this.txtName.TabIndex = 0;
            this.lblPrompt.AutoSize = true;
            this.lblPrompt.Location = new System.Drawing.Point(12, 41);
            this.lblPrompt.Text = "Prompt:";
            this.txtPrompt.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.txtPrompt.Location = new System.Drawing.Point(96, 38);
            this.txtPrompt.Name = "txtPrompt";
            this.txtPrompt.Size = new System.Drawing.Size(276, 20);
            this.txtPrompt.TabIndex = 1;
            this.lblDefault.AutoSize = true;
            this.lblDefault.Location = new System.Drawing.Point(12, 67);
            this.lblDefault.Text = "Default Value:";
            this.txtDefault.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.txtDefault.Location = new System.Drawing.Point(96, 64);
            this.txtDefault.Name = "txtDefault";
            this.txtDefault.Size = new System.Drawing.Size(276, 20);
            this.txtDefault.TabIndex = 2;
            // 
            // chkGlobal
            // 
            this.chkGlobal.AutoSize = true;
            this.chkGlobal.Location = new System.Drawing.Point(96, 90);
            this.chkGlobal.Name = "chkGlobal";
            this.chkGlobal.TabIndex = 3;
            this.chkGlobal.Text = "Global";
            this.chkGlobal.UseVisualStyleBackColor = true;
            // 
            // chkUsesEnumeration
            // 
            this.chkUsesEnumeration.AutoSize = true;
            this.chkUsesEnumeration.Location = new System.Drawing.Point(96, 113);
            this.chkUsesEnumeration.Name = "chkUsesEnumeration";
            this.chkUsesEnumeration.TabIndex = 4;
            this.chkUsesEnumeration.Text = "Use Value List";
            this.chkUsesEnumeration.UseVisualStyleBackColor = true;
            this.chkUsesEnumeration.CheckedChanged += new EventHandler(this.chkUsesEnumeration_CheckedChanged);
            // 
            // gridValues
            // 
            this.gridValues.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.gridValues.Columns.AddRange(new DataGridViewColumn[] { this.colValue, this.colText });
            this.gridValues.Enabled = false;
            this.gridValues.Location = new System.Drawing.Point(12, 136);
            this.gridValues.Name = "gridValues";
            this.gridValues.RowHeadersVisible = false;
            this.gridValues.Size = new System.Drawing.Size(360, 150);
            this.gridValues.TabIndex = 5;
            this.colValue.HeaderText = "Value";
            this.colValue.Width = 150;
            this.colText.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this.colText.HeaderText = "Display Text";
            // 
            // btnOk
            // 
            this.btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnOk.DialogResult = DialogResult.OK;
            this.btnOk.Location = new System.Drawing.Point(216, 296);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(75, 23);
            this.btnOk.TabIndex = 6;
            this.btnOk.Text = "&OK";
            this.btnOk.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(297, 296);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 7;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // ScriptVariableForm
            // 
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(384, 331);
            this.Controls.Add(this.lblName);
            this.Controls.Add(this.txtName);
            this.Controls.Add(this.lblPrompt);
            this.Controls.Add(this.txtPrompt);
            this.Controls.Add(this.lblDefault);
            this.Controls.Add(this.txtDefault);
            this.Controls.Add(this.chkGlobal);
            this.Controls.Add(this.chkUsesEnumeration);
            this.Controls.Add(this.gridValues);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.MinimizeBox = false;
            this.Name = "ScriptVariableForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Script Variable";
            ((System.ComponentModel.ISupportInitialize)this.gridValues).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
