using Renvetec.UPnP;
using SeldaVio.Renvetec;

namespace UtilitiesBase
{
	/// <summary>
	/// One unit of work of an update: the device it runs on and the data it needs.
	/// </summary>
	public class UpdateArgs
	{
		public UpdateArgs(RenvetecDevice device)
			: this(device, null)
		{
		}

		public UpdateArgs(RenvetecDevice device, object data)
		{
			RenvetecDevice = device;
			Data = data;
		}

		public RenvetecDevice RenvetecDevice { get; private set; }
		public object Data { get; set; }
	}

	/// <summary>
	/// Work on one (possibly embedded) UPnP device of a managed device.
	/// </summary>
	public class DeviceUpdateArgs : UpdateArgs
	{
		public DeviceUpdateArgs(RenvetecDevice renvetecDevice, IDevice device)
			: this(renvetecDevice, device, null)
		{
		}

		public DeviceUpdateArgs(RenvetecDevice renvetecDevice, IDevice device, object data)
			: base(renvetecDevice, data)
		{
			Device = device;
		}

		public IDevice Device { get; private set; }
	}

	/// <summary>
	/// Work on one System Manager attribute of a device.
	/// </summary>
	public class AttributeUpdateArgs : DeviceUpdateArgs
	{
		public AttributeUpdateArgs(RenvetecDevice renvetecDevice, IDevice device, string name, string value)
			: base(renvetecDevice, device)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; private set; }
		public string Value { get; private set; }
	}
}
