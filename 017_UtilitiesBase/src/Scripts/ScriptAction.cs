using System.Collections.Generic;
using SeldaVio;
using SeldaVio.Renvetec;

namespace UtilitiesBase.DeviceActions
{
	/// <summary>
	/// Base class of compiled C# device-action scripts. A script either declares
	/// "class Action : ScriptAction" itself or is the body of Execute; the runner sets UpdateAgent
	/// and SmAttributes before each run.
	/// </summary>
	public abstract class ScriptAction : IScriptAction
	{
		public IUpdateAgent UpdateAgent { get; set; }

		public ISmAttributes SmAttributes { get; set; }

		/// <summary>
		/// Every device qualifies unless the script says otherwise.
		/// </summary>
		public virtual bool CanExecute(RenvetecDevice device)
		{
			return true;
		}

		public abstract void Execute(RenvetecDevice device, Dictionary<string, string> UserData);
	}
}
