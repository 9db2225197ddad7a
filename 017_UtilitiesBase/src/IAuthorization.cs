using System;

namespace UtilitiesBase
{
	/// <summary>
	/// What the current user may see and do.
	/// </summary>
	public interface IAuthorization
	{
		bool IsAdmin { get; }
		bool InternalVersion { get; }
		bool IPCameraMode { get; }

		event EventHandler UserLogin;
		event EventHandler UserLogout;
	}
}
