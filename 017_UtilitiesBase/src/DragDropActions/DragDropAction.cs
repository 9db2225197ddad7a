/*
 * Base for actions offered on a drag-and-drop menu. Subclasses supply the name, the access flags
 * and PerformAction. ShowAction filters actions by authorization. GetMenuItem builds an item whose
 * click passes Controller's current DragDropData to PerformAction, so Controller and MainWindow
 * must be set before the menu is used.
 */
using System;
using System.Windows.Forms;

namespace UtilitiesBase.DragDropActions
{
	public abstract class DragDropAction : IDragDropAction
	{
		protected readonly ISettings Settings;
		protected readonly IAuthorization Authorization;

		public DragDropAction(ISettings settings, IAuthorization authorization)
		{
			Settings = settings;
			Authorization = authorization;
		}

		public IDragDropController Controller { get; set; }

		public abstract void PerformAction(DragDropData data);

		public abstract string Name { get; }

		public abstract bool InternalOnly { get; }
		public abstract bool RequiresAdmin { get; }

		public MainWindowBase MainWindow { get; set; }

		public virtual bool ShowAction(DragDropData data)
		{
			// An action that is both internal-only and admin-only is shown when either condition
			// holds.
			if (InternalOnly && Authorization.InternalVersion)
				return true;

			if (RequiresAdmin && Authorization.IsAdmin)
				return true;

			//not internal only and not requiring admin, always allow
			return !InternalOnly && !RequiresAdmin;
		}

		public virtual DragDropMenuItem GetMenuItem()
		{
			var item = new DragDropMenuItem(this);

			// Ampersands are doubled so the menu shows them literally instead of as mnemonics;
			// "Copy & Send" becomes "Copy && Send".
			item.Text = Name.Replace("&", "&&");

			item.Click += OnMenuItemClick;

			return item;
		}

		protected virtual void OnMenuItemClick(object sender, EventArgs e)
		{
			PerformAction(Controller.DragDropData);
		}

		protected static string[] GetFilesFrom(DragDropData data)
		{
			DragEventArgs args = data.DragEventArgs;

			// Returns null when the drag did not carry a file list.
			return args.Data.GetData(DataFormats.FileDrop, false) as string[];
		}
	}
}
