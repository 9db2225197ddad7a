/*
 * Edits a script's variables and output paths in a modal Windows Forms dialog, working on cloned
 * copies rather than on the script's own collections. CurrentVariables and CurrentOutput fill
 * themselves from Script on first read, and both list views are drawn from those copies. The Add
 * buttons, a double-click and the Delete key all go through ShowScriptVariableDialog or
 * ShowScriptOutputDialog, which re-show a sub-form until its input passes checks or is cancelled.
 * Script and CanEdit must be set before the form loads, because Load reads both once. The
 * device-action checkbox is the exception, since it writes straight to Script.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using UtilitiesBase;
using System.Collections.Generic;
using Renvetec.Controls;
using QuaviZa.Scripts;
using Renvetec.Core;

namespace QuaviZa.Scripts
{
    public class AdvancedScriptDialog : Form
    {
        /// <summary>
        /// Working copy of the output entries; it stays null until CurrentOutput is first read or
        /// assigned.
        /// </summary>
        private List<ScriptOutput> _output;

        /// <summary>
        /// Working copy of the variables, filled lazily by CurrentVariables in the same way as
        /// _output.
        /// </summary>
        private List<ScriptVariable> _variables;

        private GroupBox groupBox1;
        private Button btnAddScriptOutput;
        private ListView lvScriptOutput;
        private ColumnHeader columnHeader6;
        private ColumnHeader columnHeader7;
        private SplitContainer splitContainer1;
        private Button btnOk;
        private Button btnCancel;
        private GroupBox groupBox2;
        private Button btnAddInput;
        private ListView lvScriptVariables;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader3;
        private ColumnHeader columnHeader2;
        private Button btnVariableHelp;
        private CheckBox chkDeviceAction;

        /// <summary>
        /// Read only in Load and in the event handlers, so changing it after the form is shown does
        /// not re-enable or disable the buttons.
        /// </summary>
        private bool _canEdit;

        private Script _script;

        private System.ComponentModel.IContainer components = null;

        public AdvancedScriptDialog()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// A null Script shows an error and closes the form before any list is filled. Otherwise
        /// every editing control follows CanEdit, and both lists are populated, which also triggers
        /// the lazy copy from Script.
        /// </summary>
        private void AdvancedScriptDialog_Load(object sender, EventArgs e)
        {
            if (this.Script == null)
            {
                MessageBox.Show(this, "No script selected.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                this.Close();
            }
            else
            {
                this.btnOk.Enabled = this.CanEdit;
                this.btnAddInput.Enabled = this.CanEdit;
                this.btnAddScriptOutput.Enabled = this.CanEdit;
                this.chkDeviceAction.Enabled = this.CanEdit;
                this.UpdateScriptVariables();
                this.UpdateScriptOutput();
            }
        }

        /// <summary>
        /// Setting a new value raises CheckedChanged, which writes to Script, so Script should be
        /// assigned before this property.
        /// </summary>
        public bool IsDeviceAction
        {
            get
            {
                return this.chkDeviceAction.Checked;
            }
            set
            {
                this.chkDeviceAction.Checked = value;
            }
        }

        public bool CanEdit
        {
            get
            {
                return this._canEdit;
            }
            set
            {
                this._canEdit = value;
            }
        }

        public Script Script
        {
            get
            {
                return this._script;
            }
            set
            {
                this._script = value;
            }
        }

        public List<ScriptOutput> CurrentOutput
        {
            get
            {
                // On the first read with a Script present, Output is turned into an array and
                // handed to the setter, which clones every entry. Later reads return the same
                // list, so edits here never reach Script.Output.
                if (this._output == null && this.Script != null)
                    this.CurrentOutput = new List<ScriptOutput>((IEnumerable<ScriptOutput>)Renvetec.Core.Utilities.ToArray<ScriptOutput>((ICollection)this.Script.Output));
                return this._output;
            }
            set
            {
                // A non-null value empties the existing list and refills it with clones, so the
                // caller's items are never edited. A null value only clears, and only if a list
                // already exists.
                if (value != null)
                {
                    if (this._output == null)
                        this._output = new List<ScriptOutput>();
                    this._output.Clear();
                    foreach (ScriptOutput scriptOutput in value)
                        this._output.Add((ScriptOutput)scriptOutput.Clone());
                }
                else
                {
                    if (this._output == null)
                        return;
                    this._output.Clear();
                }
            }
        }

        public List<ScriptVariable> CurrentVariables
        {
            get
            {
                // Same lazy pattern as CurrentOutput: the script's variables pass through the
                // setter and are cloned once on first read.
                if (this._variables == null && this.Script != null)
                    this.CurrentVariables = new List<ScriptVariable>((IEnumerable<ScriptVariable>)this.Script.Variables);
                return this._variables;
            }
            set
            {
                // Same rule as the CurrentOutput setter: clones for a non-null value, and a plain
                // clear for null.
                if (value != null)
                {
                    if (this._variables == null)
                        this._variables = new List<ScriptVariable>();
                    this._variables.Clear();
                    foreach (ScriptVariable scriptVariable in value)
                        this._variables.Add((ScriptVariable)scriptVariable.Clone());
                }
                else
                {
                    if (this._variables == null)
                        return;
                    this._variables.Clear();
                }
            }
        }

        /// <summary>
        /// Maps each selected row back to its entry by matching the row's first column against
        /// RemotePath. ShowScriptOutputDialog keeps paths unique, so each row finds at most one
        /// entry, and rows with no match are skipped.
        /// </summary>
        public List<ScriptOutput> SelectedScriptOutputs
        {
            get
            {
                List<ScriptOutput> list = new List<ScriptOutput>();
                foreach (ListViewItem listViewItem in this.lvScriptOutput.SelectedItems) {
                    ListViewItem item = listViewItem;
                    List<ScriptOutput> currentOutput = this.CurrentOutput;
                    Predicate<ScriptOutput> predicate = x => x.RemotePath == item.Text;

                    ScriptOutput scriptOutput = currentOutput.Find(predicate);

                    if (scriptOutput != null) {
                      list.Add(scriptOutput);
                    }
                }
                return list;
            }
        }

        public ScriptOutput SelectedScriptOutput
        {
            get
            {
                // Only the first selected row counts; with nothing selected the result is null.
                if (this.lvScriptOutput.SelectedItems.Count == 0)
                    return (ScriptOutput)null;
                string path = this.lvScriptOutput.SelectedItems[0].Text;
                return this.CurrentOutput.Find(x => x.RemotePath == path);
            }
        }

        public List<ScriptVariable> SelectedScriptVariables
        {
            get
            {
                // Matches selected rows to variables by Name, which ShowScriptVariableDialog keeps
                // unique among the working copies.
                List<ScriptVariable> list = new List<ScriptVariable>();
                foreach (ListViewItem listViewItem in this.lvScriptVariables.SelectedItems)
                {
                    ListViewItem item = listViewItem;
                    List<ScriptVariable> currentVariables = this.CurrentVariables;
                    Predicate<ScriptVariable> predicate = x => x.Name == item.Text;
                    ScriptVariable scriptVariable = currentVariables.Find(predicate);
                    if (scriptVariable != null)
                        list.Add(scriptVariable);
                }
                return list;
            }
        }

        public ScriptVariable SelectedScriptVariable
        {
            get
            {
                // First selected row only, and null when there is no selection.
                if (this.lvScriptVariables.SelectedItems.Count == 0)
                    return (ScriptVariable)null;
                string name = this.lvScriptVariables.SelectedItems[0].Text;
                return this.CurrentVariables.Find(x => x.Name == name);
            }
        }

        /// <summary>
        /// Adds one row per working-copy entry inside a ListViewHelper.Update scope: the path and a
        /// Yes/No for the delete flag.
        /// </summary>
        private void UpdateScriptOutput()
        {
            using (ListViewHelper.Update(this.lvScriptOutput, true, true))
            {
                foreach (ScriptOutput scriptOutput in this.CurrentOutput)
                {
                    ListViewItem listViewItem = new ListViewItem(new string[2]
                    {
            scriptOutput.RemotePath,
            scriptOutput.Delete ? "Yes" : "No"
                    });
                    this.lvScriptOutput.Items.Add(listViewItem);
                }
            }
        }

        private void lvScriptOutput_DoubleClick(object sender, EventArgs e)
        {
            ScriptOutput selectedScriptOutput = this.SelectedScriptOutput;
            // Does nothing when no row is selected or the dialog is read-only.
            if (selectedScriptOutput == null || !this.CanEdit)
                return;
            this.ShowScriptOutputDialog(selectedScriptOutput);
        }

        private void lvScriptOutput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Delete || !this.CanEdit)
                return;
            // SelectedScriptOutputs returns a new list, so removing from CurrentOutput inside this
            // loop does not change the collection being iterated.
            foreach (ScriptOutput scriptOutput in this.SelectedScriptOutputs)
                this.CurrentOutput.Remove(scriptOutput);
            this.UpdateScriptOutput();
        }

        private void btnAddScriptOutput_Click(object sender, EventArgs e)
        {
            if (!this.CanEdit)
                return;
            this.ShowScriptOutputDialog(new ScriptOutput());
        }

        /// <summary>
        /// Edits the given entry in place. A new ScriptOutput from the Add button becomes part of
        /// the list only if the user confirms valid input.
        /// </summary>
        public void ShowScriptOutputDialog(ScriptOutput output)
        {
            using (ScriptOutputForm scriptOutputForm = new ScriptOutputForm())
            {
                scriptOutputForm.RemotePath = output.RemotePath;
                scriptOutputForm.DeleteFile = output.Delete;
                // Each error message falls through to another ShowDialog, so the user can correct
                // the input. Cancel ends the loop with the entry unchanged, because fields are
                // assigned only on success.
                while (scriptOutputForm.ShowDialog(this) == DialogResult.OK)
                {
                    if (string.IsNullOrEmpty(scriptOutputForm.RemotePath))
                    {
                        MessageBox.Show(this, "Remote path cannot be empty.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                    else
                    {
                        // Accepted when the path is unchanged or no other entry uses it. For
                        // example, editing "a" and keeping "a" passes, but renaming it to "b" when
                        // "b" is already listed shows the duplicate error.
                        if (!(output.RemotePath != scriptOutputForm.RemotePath) || !this.CurrentOutput.Exists(x => x.RemotePath == scriptOutputForm.RemotePath))
                        {
                            output.RemotePath = scriptOutputForm.RemotePath;
                            output.Delete = scriptOutputForm.DeleteFile;
                            // An edited entry is already in the list, so only a newly created one
                            // is appended here.
                            if (!this.CurrentOutput.Contains(output))
                                this.CurrentOutput.Add(output);
                            this.UpdateScriptOutput();
                            break;
                        }
                        MessageBox.Show(this, string.Format("The remote path '{0}' has already been specified.", scriptOutputForm.RemotePath), "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                }
            }
        }

        private void UpdateScriptVariables()
        {
            // Saves the scroll position before clearing so that refreshing after an edit or a
            // delete does not jump back to the top.
            int verticalScroll = ListViewHelper.GetVerticalScroll(this.lvScriptVariables);
            this.lvScriptVariables.BeginUpdate();
            this.lvScriptVariables.Items.Clear();
            foreach (ScriptVariable scriptVariable in this.CurrentVariables)
            {
                ListViewItem listViewItem = new ListViewItem(new string[3]
                {
          scriptVariable.Name,
          scriptVariable.Global ? "Yes" : "No",
          scriptVariable.Prompt
                });
                this.lvScriptVariables.Items.Add(listViewItem);
            }
            this.lvScriptVariables.EndUpdate();
            ListViewHelper.SetVerticalScroll(this.lvScriptVariables, verticalScroll);
        }

        private void lvScriptVariables_DoubleClick(object sender, EventArgs e)
        {
            ScriptVariable selectedScriptVariable = this.SelectedScriptVariable;
            if (selectedScriptVariable == null || !this.CanEdit)
                return;
            this.ShowScriptVariableDialog(selectedScriptVariable);
        }

        private void btnAddScriptVariables_Click(object sender, EventArgs e)
        {
            if (!this.CanEdit)
                return;
            this.ShowScriptVariableDialog(new ScriptVariable());
        }

        private void lvScriptVariables_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Delete || !this.CanEdit)
                return;
            // As with outputs, the selection is collected into a separate list before anything is
            // removed.
            foreach (ScriptVariable scriptVariable in this.SelectedScriptVariables)
                this.CurrentVariables.Remove(scriptVariable);
            this.UpdateScriptVariables();
        }

        /// <summary>
        /// Same edit-in-place loop as ShowScriptOutputDialog, with one extra check on the value
        /// list.
        /// </summary>
        public void ShowScriptVariableDialog(ScriptVariable output)
        {
            using (ScriptVariableForm scriptVariableForm = new ScriptVariableForm())
            {
                scriptVariableForm.VariableName = output.Name;
                scriptVariableForm.Prompt = output.Prompt;
                scriptVariableForm.Global = output.Global;
                scriptVariableForm.Enumeration = output.Enumeration;
                scriptVariableForm.UsesEnumeration = output.UsesEnumeration;
                scriptVariableForm.DefaultValue = output.DefaultValue;
                while (scriptVariableForm.ShowDialog(this) == DialogResult.OK)
                {
                    if (string.IsNullOrEmpty(scriptVariableForm.VariableName))
                    {
                        MessageBox.Show(this, "Variable name cannot be empty.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                    else
                    {
                        // Same uniqueness rule as output paths, applied to variable names: keeping
                        // the current name passes, and taking another variable's name fails.
                        if (!(output.Name != scriptVariableForm.VariableName) || !this.CurrentVariables.Exists(x => x.Name == scriptVariableForm.VariableName))
                        {
                            // Checked only after the name passes both earlier checks, and before
                            // any field is written, so an empty value list with 'Use Value List'
                            // on leaves the variable untouched and re-shows the form.
                            if (scriptVariableForm.UsesEnumeration && scriptVariableForm.Enumeration.Count == 0)
                            {
                                MessageBox.Show(this, "You cannot select 'Use Value List' and not specify some values.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            }
                            else
                            {
                                output.Name = scriptVariableForm.VariableName;
                                output.DefaultValue = scriptVariableForm.DefaultValue;
                                output.Prompt = scriptVariableForm.Prompt;
                                output.Global = scriptVariableForm.Global;
                                output.UsesEnumeration = scriptVariableForm.UsesEnumeration;
                                output.Enumeration = scriptVariableForm.Enumeration;
                                if (!this.CurrentVariables.Contains(output))
                                    this.CurrentVariables.Add(output);
                                this.UpdateScriptVariables();
                                break;
                            }
                        }
                        else
                        {
                            MessageBox.Show(this, string.Format("The variable name '{0}' has already been specified.", scriptVariableForm.VariableName), "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        }
                    }
                }
            }
        }

        private void btnVariableHelp_Click(object sender, EventArgs e)
        {
            // {0} is replaced by the newline at each sentence end, and the doubled braces are
            // format escapes that print as ${VARNAME}.
            string text = string.Format("A variable can be added and then used inside the script by referencing it as $VARNAME or ${{VARNAME}}.{0}The user will be prompted for the value of each variable when they run the script.{0}A global variable will only be prompted once for all selected devices.{0}A non-global variable will be prompted once per device as the script runs.{0}", Environment.NewLine);
            MessageBox.Show(this, text, "Help", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        private void chkDeviceAction_CheckedChanged(object sender, EventArgs e)
        {
            // Writes straight to Script rather than to a working copy, so nothing in this dialog
            // undoes the change if the user then cancels.
            this.Script.IsDeviceAction = this.chkDeviceAction.Checked;
        }

        /// <summary>
        /// Disposes the designer's component container when disposing from code, then lets the base
        /// form release its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and lays out the controls and wires the event handlers. OK and Cancel close the
        /// form purely through their DialogResult values, with no click handlers, and OK is
        /// disabled in Load when CanEdit is false.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AdvancedScriptDialog));
            this.groupBox1 = new GroupBox();
            this.btnAddScriptOutput = new Button();
            this.lvScriptOutput = new ListView();
            this.columnHeader6 = new ColumnHeader();
            this.columnHeader7 = new ColumnHeader();
            this.splitContainer1 = new SplitContainer();
            this.groupBox2 = new GroupBox();
            this.btnVariableHelp = new Button();
            this.btnAddInput = new Button();
            this.lvScriptVariables = new ListView();
            this.columnHeader1 = new ColumnHeader();
            this.columnHeader3 = new ColumnHeader();
            this.columnHeader2 = new ColumnHeader();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.chkDeviceAction = new CheckBox();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)this.splitContainer1).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.btnAddScriptOutput);
            this.groupBox1.Controls.Add(this.lvScriptOutput);
            this.groupBox1.Dock = DockStyle.Fill;
            this.groupBox1.Location = new System.Drawing.Point(0, 0);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(285, 393);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Script Output";
            // 
            // btnAddScriptOutput
            // 
            this.btnAddScriptOutput.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnAddScriptOutput.Location = new System.Drawing.Point(147, 364);
            this.btnAddScriptOutput.Name = "btnAddScriptOutput";
            this.btnAddScriptOutput.Size = new System.Drawing.Size(132, 23);
            this.btnAddScriptOutput.TabIndex = 21;
            this.btnAddScriptOutput.Text = "Add Script Output";
            this.btnAddScriptOutput.UseVisualStyleBackColor = true;
            this.btnAddScriptOutput.Click += new EventHandler(this.btnAddScriptOutput_Click);
            // 
            // lvScriptOutput
            // 
            this.lvScriptOutput.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.lvScriptOutput.Columns.AddRange(new ColumnHeader[] {
            this.columnHeader6,
            this.columnHeader7});
            this.lvScriptOutput.FullRowSelect = true;
            this.lvScriptOutput.HideSelection = false;
            this.lvScriptOutput.Location = new System.Drawing.Point(11, 19);
            this.lvScriptOutput.Name = "lvScriptOutput";
            this.lvScriptOutput.Size = new System.Drawing.Size(268, 339);
            this.lvScriptOutput.TabIndex = 20;
            this.lvScriptOutput.UseCompatibleStateImageBehavior = false;
            this.lvScriptOutput.View = View.Details;
            this.lvScriptOutput.DoubleClick += new EventHandler(this.lvScriptOutput_DoubleClick);
            this.lvScriptOutput.KeyDown += new KeyEventHandler(this.lvScriptOutput_KeyDown);
            // 
            // columnHeader6
            // 
            this.columnHeader6.Text = "Path";
            this.columnHeader6.Width = 181;
            // 
            // columnHeader7
            // 
            this.columnHeader7.Text = "Delete After";
            this.columnHeader7.Width = 75;
            // 
            // splitContainer1
            // 
            this.splitContainer1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.splitContainer1.Location = new System.Drawing.Point(12, 12);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Panel1.Controls.Add(this.groupBox2);
            this.splitContainer1.Panel1MinSize = 100;
            this.splitContainer1.Panel2.Controls.Add(this.groupBox1);
            this.splitContainer1.Panel2MinSize = 100;
            this.splitContainer1.Size = new System.Drawing.Size(568, 393);
            this.splitContainer1.SplitterDistance = 279;
            this.splitContainer1.TabIndex = 1;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.btnVariableHelp);
            this.groupBox2.Controls.Add(this.btnAddInput);
            this.groupBox2.Controls.Add(this.lvScriptVariables);
            this.groupBox2.Dock = DockStyle.Fill;
            this.groupBox2.Location = new System.Drawing.Point(0, 0);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(279, 393);
            this.groupBox2.TabIndex = 0;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Script Variables";
            // 
            // btnVariableHelp
            // 
            this.btnVariableHelp.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnVariableHelp.Location = new System.Drawing.Point(7, 364);
            this.btnVariableHelp.Name = "btnVariableHelp";
            this.btnVariableHelp.Size = new System.Drawing.Size(75, 23);
            this.btnVariableHelp.TabIndex = 2;
            this.btnVariableHelp.Text = "Huh?";
            this.btnVariableHelp.UseVisualStyleBackColor = true;
            this.btnVariableHelp.Click += new EventHandler(this.btnVariableHelp_Click);
            // 
            // btnAddInput
            // 
            this.btnAddInput.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnAddInput.Location = new System.Drawing.Point(141, 364);
            this.btnAddInput.Name = "btnAddInput";
            this.btnAddInput.Size = new System.Drawing.Size(132, 23);
            this.btnAddInput.TabIndex = 1;
            this.btnAddInput.Text = "Add Script Variable";
            this.btnAddInput.UseVisualStyleBackColor = true;
            this.btnAddInput.Click += new EventHandler(this.btnAddScriptVariables_Click);
            // 
            // lvScriptVariables
            // 
            this.lvScriptVariables.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.lvScriptVariables.Columns.AddRange(new ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader3,
            this.columnHeader2});
            this.lvScriptVariables.FullRowSelect = true;
            this.lvScriptVariables.HideSelection = false;
            this.lvScriptVariables.Location = new System.Drawing.Point(7, 20);
            this.lvScriptVariables.Name = "lvScriptVariables";
            this.lvScriptVariables.Size = new System.Drawing.Size(266, 338);
            this.lvScriptVariables.TabIndex = 0;
            this.lvScriptVariables.UseCompatibleStateImageBehavior = false;
            this.lvScriptVariables.View = View.Details;
            this.lvScriptVariables.DoubleClick += new EventHandler(this.lvScriptVariables_DoubleClick);
            this.lvScriptVariables.KeyDown += new KeyEventHandler(this.lvScriptVariables_KeyDown);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Name";
            this.columnHeader1.Width = 67;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Global";
            this.columnHeader3.Width = 46;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Prompt";
            this.columnHeader2.Width = 147;
            // 
            // btnOk
            // 
            this.btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnOk.DialogResult = DialogResult.OK;
            this.btnOk.Location = new System.Drawing.Point(418, 411);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(75, 23);
            this.btnOk.TabIndex = 2;
            this.btnOk.Text = "&OK";
            this.btnOk.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(499, 411);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // chkDeviceAction
            // 
            this.chkDeviceAction.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.chkDeviceAction.AutoSize = true;
            this.chkDeviceAction.Location = new System.Drawing.Point(19, 412);
            this.chkDeviceAction.Name = "chkDeviceAction";
            this.chkDeviceAction.Size = new System.Drawing.Size(116, 17);
            this.chkDeviceAction.TabIndex = 4;
            this.chkDeviceAction.Text = "Device Action (C#)";
            this.chkDeviceAction.UseVisualStyleBackColor = true;
            this.chkDeviceAction.CheckedChanged += new EventHandler(this.chkDeviceAction_CheckedChanged);
            // 
            // AdvancedScriptDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(592, 446);
            this.Controls.Add(this.chkDeviceAction);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.splitContainer1);
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.MinimizeBox = false;
            this.Name = "AdvancedScriptDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Advanced Script Settings";
            this.Load += new EventHandler(this.AdvancedScriptDialog_Load);
            this.groupBox1.ResumeLayout(false);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)this.splitContainer1).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
