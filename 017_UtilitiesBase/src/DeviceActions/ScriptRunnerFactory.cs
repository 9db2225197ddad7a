/*
 * Picks a script runner: GetRunner returns the first runner in the injected array whose
 * SupportsScript accepts the script, so array order sets priority, and it returns null when no
 * runner accepts it.
 */
using System.Linq;

namespace UtilitiesBase.DeviceActions
{
    class ScriptRunnerFactory : IScriptRunnerFactory
    {
        private readonly IScriptRunner[] _runners;

        public ScriptRunnerFactory(IScriptRunner[] runners)
        {
            _runners = runners;
        }

        public IScriptRunner GetRunner(Script script)
        {
            return _runners.FirstOrDefault(r => r.SupportsScript(script));
        }
    }
}
