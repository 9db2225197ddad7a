using System;
using System.Windows.Forms;
using Renvetec.Core;
using SeldaVio.Renvetec;

namespace UtilitiesBase.DeviceActions
{
	/// <summary>
	/// Marks an action that is shown under its parent (ParentActionType), not at the top level.
	/// </summary>
	public interface IDeviceSubAction
	{
	}

	/// <summary>
	/// A top-level menu entry whose sub-actions do the work.
	/// </summary>
	public abstract class DeviceActionGroup : DeviceAction
	{
		protected DeviceActionGroup(IUpdateAgent updateAgent)
			: base(updateAgent)
		{
		}

		public override bool RequiresDevices
		{
			get { return false; }
		}
	}

	[UsedImplicitly]
	public class DeviceMacros : DeviceActionGroup
	{
		public DeviceMacros(IUpdateAgent updateAgent) : base(updateAgent) { }
		public override string Name { get { return "Device Macros"; } }
		public override int Order { get { return 10; } }
	}

	[UsedImplicitly]
	public class SystemMacros : DeviceActionGroup
	{
		public SystemMacros(IUpdateAgent updateAgent) : base(updateAgent) { }
		public override string Name { get { return "System Macros"; } }
		public override int Order { get { return 11; } }
		public override bool RequiresRenvetec { get { return true; } }
	}

	[UsedImplicitly]
	public class ScpActions : DeviceActionGroup
	{
		public ScpActions(IUpdateAgent updateAgent) : base(updateAgent) { }
		public override string Name { get { return "SCP"; } }
		public override int Order { get { return 12; } }
	}

	[UsedImplicitly]
	public class InternalDeviceActions : DeviceActionGroup
	{
		public InternalDeviceActions(IUpdateAgent updateAgent) : base(updateAgent) { }
		public override string Name { get { return "Internal"; } }
		public override int Order { get { return 13; } }
		public override bool InternalOnly { get { return true; } }
	}

	[UsedImplicitly]
	public class CopyToClipboardActions : DeviceActionGroup
	{
		public CopyToClipboardActions(IUpdateAgent updateAgent) : base(updateAgent) { }
		public override string Name { get { return "Copy"; } }
		public override int Order { get { return 20; } }
	}

	[UsedImplicitly]
	public class DeviceFilterActions : DeviceActionGroup
	{
		public DeviceFilterActions(IUpdateAgent updateAgent) : base(updateAgent) { }
		public override string Name { get { return "Filter by"; } }
		public override int Order { get { return 21; } }
	}

	/// <summary>
	/// Puts a value of each selected device on the clipboard.
	/// </summary>
	public abstract class CopyToClipboardAction : DeviceAction, IDeviceSubAction
	{
		protected CopyToClipboardAction()
			: base(null)
		{
		}

		public override Type ParentActionType
		{
			get { return typeof(CopyToClipboardActions); }
		}
	}

	/// <summary>
	/// Sets the main window's filter from the selected devices.
	/// </summary>
	public abstract class DeviceFilterAction : DeviceAction, IDeviceSubAction
	{
		protected DeviceFilterAction()
			: base(null)
		{
		}

		public override Type ParentActionType
		{
			get { return typeof(DeviceFilterActions); }
		}
	}

	/// <summary>
	/// A device macro that asks for a user name and password before it runs.
	/// </summary>
	public abstract class UserPassMacro : DeviceMacro
	{
		protected UserPassMacro(IUpdateAgent updateAgent)
			: base(updateAgent)
		{
		}

		public string Username { get; protected set; }
		public string Password { get; protected set; }

		protected override bool ShouldPerformAction(DevicePair[] devices)
		{
			if (!base.ShouldPerformAction(devices))
				return false;

			using (var dialog = new UserPassDialog { GroupName = Name, User = Username })
			{
				if (dialog.ShowDialog(MainWindow) != DialogResult.OK)
					return false;
				Username = dialog.User;
				Password = dialog.Password;
			}
			return true;
		}
	}
}
