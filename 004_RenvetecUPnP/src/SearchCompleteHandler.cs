using System;

using Renvetec.Core;

namespace Renvetec.UPnP
{
	/// <summary>
	/// Dispatched when the <see cref="Renvetec.UPnP.SSDP" /> class finishes searching for a device.
	/// </summary>
	/// <param name="sender">
	/// The sender of the event, most likely the <see cref="Renvetec.UPnP.SSDP" /> class.
	/// </param>
	/// <param name="e">
	/// The <see cref="System.EventArgs" /> of the event.
	/// </param>
	public delegate void SearchCompleteHandler (object sender, EventArgs e);
}
