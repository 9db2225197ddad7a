/*
 * Declares a device action whose callers check it can run on a device before executing with string
 * user data.
 */
using SeldaVio;
using SeldaVio.Renvetec;
using System.Collections.Generic;

namespace UtilitiesBase.DeviceActions
{
	public interface IScriptAction
	{
		IUpdateAgent UpdateAgent { get; set; }
		ISmAttributes SmAttributes { get; set; }
		bool CanExecute(RenvetecDevice device);
		void Execute(RenvetecDevice device, Dictionary<string, string> UserData);
	}
}
