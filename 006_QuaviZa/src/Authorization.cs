using System;
using System.Security.Principal;
using Renvetec.Core;
using SeldaVio;
using UtilitiesBase;

namespace QuaviZa
{
	/// <summary>
	/// An administrator is a user of the machine's administrators (root under Mono); the
	/// internal version is what the licence unlocks, so without a licence it stays off.
	/// </summary>
	[UsedImplicitly]
	public class Authorization : IAuthorization
	{
		private readonly ILicensing _licensing;

		public Authorization(ILicensing licensing)
		{
			_licensing = licensing;
		}

		public bool IsAdmin
		{
			get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
		}

		public bool InternalVersion
		{
			get { return _licensing.License.HasFeature(LicenseFeature.InternalVersion); }
		}

		public bool IPCameraMode
		{
			get { return false; }
		}

		public event EventHandler UserLogin;
		public event EventHandler UserLogout;
	}
}
