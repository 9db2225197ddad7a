using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace UtilitiesBase
{
	/// <summary>
	/// Takes a list of strings, one per line. Callers set Text as the title and read Items after OK.
	/// </summary>
	public class AddListDialog : Form
	{
		private Label lblPrompt;
		private TextBox txtItems;
		private Button btnOk;
		private Button btnCancel;

		public AddListDialog()
		{
			InitializeComponent();
		}

		/// <summary>
		/// The lines entered, each trimmed. Blank lines are kept as empty strings.
		/// </summary>
		public string[] Items
		{
			get { return txtItems.Lines.Select(line => line.Trim()).ToArray(); }
		}

		private void InitializeComponent()
		{
			lblPrompt = new Label();
			txtItems = new TextBox();
			btnOk = new Button();
			btnCancel = new Button();
			SuspendLayout();

			lblPrompt.Location = new Point(12, 9);
			lblPrompt.Size = new Size(300, 18);
			lblPrompt.Text = "One entry per line:";

			txtItems.AcceptsReturn = true;
			txtItems.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			txtItems.Location = new Point(12, 30);
			txtItems.Multiline = true;
			txtItems.ScrollBars = ScrollBars.Both;
			txtItems.Size = new Size(336, 180);
			txtItems.TabIndex = 0;
			txtItems.WordWrap = false;

			btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			btnOk.DialogResult = DialogResult.OK;
			btnOk.Location = new Point(192, 222);
			btnOk.Size = new Size(75, 23);
			btnOk.TabIndex = 1;
			btnOk.Text = "&OK";

			btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			btnCancel.DialogResult = DialogResult.Cancel;
			btnCancel.Location = new Point(273, 222);
			btnCancel.Size = new Size(75, 23);
			btnCancel.TabIndex = 2;
			btnCancel.Text = "&Cancel";

			// No AcceptButton: Enter starts a new line in the list.
			CancelButton = btnCancel;
			ClientSize = new Size(360, 257);
			Controls.Add(lblPrompt);
			Controls.Add(txtItems);
			Controls.Add(btnOk);
			Controls.Add(btnCancel);
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			ResumeLayout(false);
		}
	}
}
