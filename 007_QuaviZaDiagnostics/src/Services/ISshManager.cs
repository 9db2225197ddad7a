/*
 * Contract for opening SSH shells to a device or address and for closing the sessions opened.
 */
using System;
using System.Net;
using SeldaVio.Renvetec;
using Tamir.SharpSsh;

namespace QuaviZa.Diagnostics.Services
{
	public interface ISshManager : IDisposable
	{
		SshShell CreateShell(RenvetecDevice device);
		SshShell CreateShell(IPAddress address);
		void CloseSessions();
	}
}
