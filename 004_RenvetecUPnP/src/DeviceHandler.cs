namespace Renvetec.UPnP
{
	/// <summary>
	/// Dispatched when a <see cref="Renvetec.UPnP.Device" /> object has been created by
	/// discovery and the XML has been loaded.
	/// </summary>
	/// <param name="sender">
	/// The sender of the event, most likely to be the <see cref="Renvetec.UPnP.SSDP" /> class.
	/// </param>
	/// <param name="e">
	/// The <see cref="Renvetec.UPnP.DeviceEventArgs" /> describing the <see cref="Renvetec.UPnP.Device" /> that has been created.
	/// </param>
	public delegate void DeviceHandler (object sender, DeviceEventArgs e);
}
