/*
 * Declares a factory that picks the runner for a script.
 */
using SeldaVio.Renvetec;

namespace UtilitiesBase.DeviceActions
{
	public interface IScriptRunnerFactory
	{
		IScriptRunner GetRunner(Script script);
	}
}
