/*
 * Contract with an Initialize step and GetUtilities, which returns an IMainWindow; it is
 * disposable.
 */
using System;

namespace UtilitiesBase
{
	public interface IUtilitiesBootstrapper : IDisposable
	{
		void Initialize();
		IMainWindow GetUtilities();
	}
}
