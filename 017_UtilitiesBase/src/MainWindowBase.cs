/*
 * Implements the message-box members of IMainWindow and adds abstract members that a concrete main
 * window must provide for selection, filtering, updates and login. Every message box is shown with
 * this form as its owner. GetOwnedForm finds an open owned window of a given type.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using SeldaVio.Renvetec;
using UtilitiesBase.DeviceActions;

namespace UtilitiesBase
{
	/// <summary>
	/// The Form that device and drag-drop actions work through: their owner window, the current
	/// selection and filter, prompts, and StartUpdate, which returns only when the update is done.
	/// </summary>
	public abstract class MainWindowBase : Form, IMainWindow
	{
		public abstract IUtilitiesModule[] Modules { get; }
		public abstract DevicePair[] SelectedDevices { get; }
		public abstract UpdateDialog UpdateDialog { get; }

		public abstract IDeviceAction GetAction(string name);
		public abstract IDeviceAction GetAction(Type type);
		public abstract T GetAction<T>() where T : class, IDeviceAction;

		public abstract T GetModule<T>() where T : class, IUtilitiesModule;
		public abstract IUtilitiesModule GetActiveModule();
		public abstract void SetActiveModule(IUtilitiesModule module);

		public abstract void SetFilter(string expression);

		public abstract void AddUpdate(UpdateArgs args);
		public abstract void StartUpdate(UpdateAgent.UpdateMethod method);
		public abstract void StartUpdate(ICollection devices, UpdateAgent.UpdateMethod method);
		public abstract void StartUpdate(ICollection devices, UpdateAgent.UpdateMethod method, object data);

		public abstract bool PromptForLogin(ref string user, ref string password);

		public Form GetOwnedForm(Type type)
		{
			// Returns the first owned form of the given type or a type derived from it, skipping
			// disposed forms. It returns null when no form matches.
			foreach (var form in OwnedForms)
				if (type.IsInstanceOfType(form) && !form.IsDisposed)
					return form;
			return null;
		}

		public bool Confirm(string text, string caption)
		{
			// Only a Yes answer gives true.
			return MessageBox.Show(this, text, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
		}

		public void ShowError(string message, string caption)
		{
			MessageBox.Show(this, message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		public void ShowInfo(string message, string caption)
		{
			MessageBox.Show(this, message, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
	}
}
