/*
 * A fixed-size dialog whose two properties read and write its text box and check box directly, so
 * values set before ShowDialog are the starting entries.
 */
using System;
using System.Windows.Forms;

namespace QuaviZa.Scripts
{
    /// <summary>
    /// Asks for one file the script leaves on the device: its remote path and whether it is
    /// deleted after being copied back. The caller checks the values after OK.
    /// </summary>
    public class ScriptOutputForm : Form
    {
        private Label lblRemotePath;
        private TextBox txtRemotePath;
        private CheckBox chkDeleteFile;
        private Button btnOk;
        private Button btnCancel;

        public ScriptOutputForm()
        {
            this.InitializeComponent();
        }

        public string RemotePath
        {
            get
            {
                return this.txtRemotePath.Text;
            }
            set
            {
                this.txtRemotePath.Text = value;
            }
        }

        public bool DeleteFile
        {
            get
            {
                return this.chkDeleteFile.Checked;
            }
            set
            {
                this.chkDeleteFile.Checked = value;
            }
        }

        /// <summary>
        /// Each button carries a DialogResult, so a click closes the modal dialog with that result
        /// without any handler; Enter and Escape press them through AcceptButton and CancelButton.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblRemotePath = new Label();
            this.txtRemotePath = new TextBox();
            this.chkDeleteFile = new CheckBox();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            // 
            // lblRemotePath
            // 
            this.lblRemotePath.AutoSize = true;
            this.lblRemotePath.Location = new System.Drawing.Point(12, 15);
            this.lblRemotePath.Name = "lblRemotePath";
            this.lblRemotePath.Text = "Remote Path:";
            // 
            // txtRemotePath
            // 
            this.txtRemotePath.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.txtRemotePath.Location = new System.Drawing.Point(90, 12);
            this.txtRemotePath.Name = "txtRemotePath";
            this.txtRemotePath.Size = new System.Drawing.Size(282, 20);
            this.txtRemotePath.TabIndex = 0;
            // 
            // chkDeleteFile
            // 
            this.chkDeleteFile.AutoSize = true;
            this.chkDeleteFile.Location = new System.Drawing.Point(90, 40);
            this.chkDeleteFile.Name = "chkDeleteFile";
            this.chkDeleteFile.TabIndex = 1;
            this.chkDeleteFile.Text = "Delete After";
            this.chkDeleteFile.UseVisualStyleBackColor = true;
            // 
            // btnOk
            // 
            this.btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnOk.DialogResult = DialogResult.OK;
            this.btnOk.Location = new System.Drawing.Point(216, 72);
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
            this.btnCancel.Location = new System.Drawing.Point(297, 72);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // ScriptOutputForm
            // 
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(384, 107);
            this.Controls.Add(this.lblRemotePath);
            this.Controls.Add(this.txtRemotePath);
            this.Controls.Add(this.chkDeleteFile);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ScriptOutputForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Script Output";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
