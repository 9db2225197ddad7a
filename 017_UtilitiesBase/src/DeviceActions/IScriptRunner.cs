/*
 * Declares a script runner that tells whether it handles a script or can run it on a device,
 * prompts for variables, and executes from update arguments or script data.
 */
using SeldaVio.Renvetec;
using System.Collections.Generic;

namespace UtilitiesBase.DeviceActions
{
	public interface IScriptRunner
	{
		bool SupportsScript(Script script);

		void Execute(UpdateArgs args);

		bool CanExecute(Script script, RenvetecDevice device);

		void Execute(ScriptData script, RenvetecDevice device);

		bool PromptForVariables(ScriptData script,
				IEnumerable<ScriptVariable> variables,
				RenvetecDevice device = null);
	}
}
