/*
 * Declares a disposable source of host-name and address change events, with the current addresses
 * and methods to detach handlers.
 */
using System;
using System.Net.NetworkInformation;

namespace Renvetec.Net
{
	public interface INetworkInfo : IDisposable
	{
		void ReleaseAllEvents();
		void ReleaseEvents (Object target);
		event EventHandler HostNameChanged;
		event AddressEventHandler AddressAdded;
		event AddressEventHandler AddressRemoved;
		int AddressCount { get; }
		System.Net.IPAddress[] AddressList { get; }
	}}
