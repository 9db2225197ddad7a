using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace UtilitiesBase
{
	/// <summary>
	/// A script run on devices: a shell script over SSH, or C# compiled in this process when
	/// IsDeviceAction is set. Variables are exported to the shell (or passed as UserData) and the
	/// Output files are copied back afterwards.
	/// </summary>
	public class Script
	{
		private readonly List<ScriptVariable> _variables = new List<ScriptVariable>();
		private readonly List<ScriptOutput> _output = new List<ScriptOutput>();

		public string Name { get; set; }

		public string Contents { get; set; }

		public bool IsDeviceAction { get; set; }

		public bool MakeDeviceOffline { get; set; }

		public IEnumerable<ScriptVariable> Variables
		{
			get { return _variables.AsReadOnly(); }
		}

		/// <summary>
		/// Non-global variables are asked once per device as the script runs.
		/// </summary>
		public bool HasNonGlobalVariables
		{
			get { return _variables.Any(v => !v.Global); }
		}

		public ReadOnlyCollection<ScriptOutput> Output
		{
			get { return _output.AsReadOnly(); }
		}

		public bool HasOutput
		{
			get { return _output.Count > 0; }
		}

		public void AddOutput(ScriptOutput output)
		{
			_output.Add(output);
		}

		public void AddVariable(ScriptVariable variable)
		{
			_variables.Add(variable);
		}
	}
}
