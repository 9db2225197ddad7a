/*
 * Three concrete attribute-setting actions, each giving SetSmAttributeMacro the attribute key it
 * writes and a display name. The display name is used for the action name, the dialog title and
 * the log text. SetNvrAssociation also asks for confirmation with a warning before it runs.
 */
using System.Windows.Forms;
using Renvetec.UPnP;
using SeldaVio;

namespace UtilitiesBase.DeviceActions
{
	[Renvetec.Core.UsedImplicitly]
	internal class SetSmLocation : SetSmAttributeMacro
	{
		public SetSmLocation(IUpdateAgent updateAgent, ISmAttributes smAttributes)
			: base(updateAgent, smAttributes) { }

		/// <summary>
		/// The key is written both to SystemManager and to the local attribute store. The display
		/// name here makes the action "Set Locations...".
		/// </summary>
		protected override string Attribute
		{
			get { return "SYS_PERM_Location"; }
		}

		protected override string AttributeDisplayName
		{
			get { return "Locations"; }
		}

	}

	[Renvetec.Core.UsedImplicitly]
	internal class SetSmGroup : SetSmAttributeMacro
	{
		public SetSmGroup(IUpdateAgent updateAgent, ISmAttributes smAttributes)
			: base(updateAgent, smAttributes) { }

		protected override string Attribute
		{
			get { return "SYS_PERM_Group"; }
		}

		protected override string AttributeDisplayName
		{
			get { return "Groups"; }
		}
	}

	[Renvetec.Core.UsedImplicitly]
	internal class SetNvrAssociation : SetSmAttributeMacro
	{
		public SetNvrAssociation(IUpdateAgent updateAgent, ISmAttributes smAttributes) 
			: base(updateAgent, smAttributes)
		{
		}

		/// <summary>
		/// Proceeds only when the user answers Yes to the warning.
		/// </summary>
		protected override bool ConfirmAction()
		{
			return MessageBox.Show("Are you sure you want to perform this action? This may disrupt active recording.", Name, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
		}

		public override bool RequiresConfirmation
		{
			get { return true; }
		}

		protected override string Attribute
		{
			get { return "SYS_NvrAssoc"; }
		}

		protected override string AttributeDisplayName
		{
			get { return "Nvr Association"; }
		}
	}
}
