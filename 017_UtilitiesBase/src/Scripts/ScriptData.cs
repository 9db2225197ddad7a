using System.Collections.Generic;
using System.Windows.Forms;

namespace UtilitiesBase
{
	/// <summary>
	/// One run of a script: the values given for its variables, the window that owns the prompts
	/// and the local folder the output files are copied to.
	/// </summary>
	public class ScriptData
	{
		public ScriptData(Script script)
		{
			Script = script;
			Variables = new Dictionary<string, string>();
		}

		/// <summary>
		/// Copies the variable values into a new dictionary, so values added to the copy stay out
		/// of the original.
		/// </summary>
		public ScriptData(ScriptData data)
		{
			Script = data.Script;
			Variables = new Dictionary<string, string>(data.Variables);
			ParentWindow = data.ParentWindow;
			OutputPath = data.OutputPath;
		}

		public Script Script { get; private set; }

		public Dictionary<string, string> Variables { get; private set; }

		public Form ParentWindow { get; set; }

		public string OutputPath { get; set; }
	}
}
