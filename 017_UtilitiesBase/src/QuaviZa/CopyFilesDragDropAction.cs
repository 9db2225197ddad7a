/*
 * Admin-only drag-and-drop action that copies the dropped files to the devices in the drop. It is
 * shown only when the drop carries at least one file. It asks for a remote path, defaulting to
 * /root/, and then runs the update agent's ScpFilesTo on the Renvetec device of every dropped
 * device pair, passing the file list and the chosen path.
 */
using System.Linq;
using System.Windows.Forms;
using UtilitiesBase;
using UtilitiesBase.DragDropActions;

namespace QuaviZa
{
	public class CopyFilesDragDropAction : DragDropAction
	{
		private readonly IUpdateAgent _updateAgent;

		public CopyFilesDragDropAction(IUpdateAgent updateAgent, ISettings settings, IAuthorization authorization)
			: base(settings, authorization)
		{
			_updateAgent = updateAgent;
		}

		public override string Name
		{
			get { return "Copy Files to Device"; }
		}

		public override bool InternalOnly
		{
			get { return false; }
		}

		public override bool RequiresAdmin
		{
			get { return true; }
		}

		/// <summary>
		/// Reuses one dialog owned by the main window, creating and registering it on first use.
		/// </summary>
		public RemoteFileDialog ScpRemoteFileDialog
		{
			get
			{
				var dialog = MainWindow.GetOwnedForm(typeof(RemoteFileDialog)) as RemoteFileDialog;

				if (dialog == null)
				{
					dialog = new RemoteFileDialog();
					MainWindow.AddOwnedForm(dialog);
				}

				return dialog;
			}
		}

		public override void PerformAction(DragDropData data)
		{
			string[] files = GetFilesFrom(data);

			ScpRemoteFileDialog.Label = "Remote Path:";
			ScpRemoteFileDialog.DefaultPath = "/root/";

			// Any result other than OK cancels the copy before any device is contacted.
			if (!(ScpRemoteFileDialog.ShowDialog(MainWindow) == DialogResult.OK))
				return;

			MainWindow.UpdateDialog.Message = "Copying files to specified devices...";
			// The argument array order is fixed: the dropped file paths first, then the remote
			// path entered in the dialog.
			MainWindow.StartUpdate(data.Devices.Select(dp => dp.RenvetecDevice).ToArray(), _updateAgent.ScpFilesTo, new object[] { files, ScpRemoteFileDialog.File });
		}

		public override bool ShowAction(DragDropData data)
		{
			// Authorization is checked first, so the drag data is inspected only for users allowed
			// to see the action.
			if (!base.ShowAction(data))
				return false;

			string[] files = GetFilesFrom(data);

			// A drop without a file list, or with an empty one, hides the action.
			return files != null && files.Length > 0;
		}
	}
}
