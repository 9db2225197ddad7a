namespace Renvetec.UPnP
{
	/// <summary>
	/// Dispatched when various <see cref="Renvetec.UPnP.Device" /> classes have been removed from the list of
	/// available devices from the <see cref="Renvetec.UPnP.SSDP" /> class.
	/// </summary>
	/// <param name="sender">
	/// The sender of the event, being the <see cref="Renvetec.UPnP.SSDP" /> class object.
	/// </param>
	/// <param name="e">
	/// The <see cref="Renvetec.UPnP.DeviceRemoveEventArgs" /> describing the <see cref="Renvetec.UPnP.Device" /> objects that have been removed from the array.
	/// </param>
	public delegate void DeviceRemoveHandler (object sender, DeviceRemoveEventArgs e);
}
