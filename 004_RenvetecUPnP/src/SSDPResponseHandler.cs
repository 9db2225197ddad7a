namespace Renvetec.UPnP
{
	/// <summary>
	/// Dispatched when a SSDP response has been received
	/// </summary>
	/// <param name="sender">
	/// The sender of the event, most likely to be the <see cref="Renvetec.UPnP.SSDP"/> class.
	/// </param>
	/// <param name="e">
	/// The <see cref="Renvetec.UPnP.SSDPResponseEventArgs"/> describing the received SSDP response.
	/// </param>
	public delegate void SSDPResponseHandler (object sender, SSDPResponseEventArgs e);
}
