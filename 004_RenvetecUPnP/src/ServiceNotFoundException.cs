using System;

namespace Renvetec.UPnP
{
	/// <summary>
	/// Exception used to indicate when a service is not found.
	/// </summary>
	public class ServiceNotFoundException : SoapException
	{
		/// <summary>
		/// Creates an instance of the exception.
		/// </summary>
		/// <param name="serviceName">Name of the service.</param>
		/// <param name="deviceInfo">Info about the device.</param>
		public ServiceNotFoundException(string serviceName, string deviceInfo) : base(string.Format("Service({0}) not found from device {1}", serviceName, deviceInfo), null)
		{
		}
	}
}
