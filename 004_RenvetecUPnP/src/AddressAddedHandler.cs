namespace Renvetec.UPnP
{
	/// <summary>
	/// Dispatched when a network interface has been added.
	/// </summary>
	/// <param name="sender">
	/// The sender of the event, that being an <see cref="Renvetec.UPnP.SSDP"/> object.
	/// </param>
	/// <param name="e">
	/// A <see cref="Renvetec.UPnP.AddressAddedArgs"/> containing details about the address added to
	/// the SSDP socket array.
	/// </param>
	public delegate void AddressAddedHandler (object sender, AddressAddedArgs e);
}
