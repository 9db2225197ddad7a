/*
 * Wraps a device so it can be handled as the base device type while reporting fixed values: a
 * constant model text, not registered, not synced and not verified. The status refresh methods do
 * nothing, and the property setters discard their values.
 */
using Renvetec.UPnP;

namespace SeldaVio
{
	public class NonRenvetecDevice : Renvetec.RenvetecDevice
	{
		public NonRenvetecDevice() : this(null) { }
		public NonRenvetecDevice(IDevice device) : base(device) { }

		protected override void GetIsRegistered() { }

		protected override void GetIsSynced() { }

		protected override void GetVersion() { }

		public override string Model { get { return "Non-Renvetec Device"; } set { } }

		public override ThreeStateBool IsRegistered { get { return ThreeStateBool.False; } set { } }

		public override bool IsSmRegistered { get { return false; } }

		public override ThreeStateBool IsSynced { get { return ThreeStateBool.False; } set { } }

		public override bool IsSmSynced { get { return false; } }

		public override IDevice MainDevice { get { return Device; } }

		public override bool SmVerified { get { return false; } set { } }
	}
}
