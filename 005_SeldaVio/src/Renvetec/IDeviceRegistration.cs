using Renvetec.UPnP;

namespace SeldaVio.Renvetec
{
	/// <summary>
	/// The program's registration with a System Manager (DeviceRegistration.Instance).
	/// </summary>
	public interface IDeviceRegistration
	{
		/// <summary>
		/// Takes the SystemManagerDevice in the device's tree as the System Manager.
		/// </summary>
		void SetSystemManager(IDevice sm);

		/// <summary>
		/// Registers the program's key with the SM on the device's address (port 60000); true
		/// when the SM accepted it and was found.
		/// </summary>
		bool RegisterWithSm(IDevice sm);
	}
}
