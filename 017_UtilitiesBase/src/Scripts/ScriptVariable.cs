using System;
using System.Collections.Generic;

namespace UtilitiesBase
{
	/// <summary>
	/// A value the user gives before a script runs, typed in or picked from Enumeration
	/// (key = the value passed to the script, value = the text shown).
	/// </summary>
	public class ScriptVariable : ICloneable
	{
		public ScriptVariable()
		{
			Enumeration = new Dictionary<string, string>();
		}

		public string Name { get; set; }

		public string Prompt { get; set; }

		/// <summary>
		/// A global variable is asked once for all devices, a non-global one once per device.
		/// </summary>
		public bool Global { get; set; }

		public string DefaultValue { get; set; }

		public bool UsesEnumeration { get; set; }

		public Dictionary<string, string> Enumeration { get; set; }

		public string PromptOrDefault
		{
			get { return string.IsNullOrEmpty(Prompt) ? string.Format("Please enter a value for {0}:", Name) : Prompt; }
		}

		/// <summary>
		/// The enumeration is copied too, so editing the clone leaves this one unchanged.
		/// </summary>
		public object Clone()
		{
			var clone = (ScriptVariable)MemberwiseClone();
			clone.Enumeration = Enumeration == null ? null : new Dictionary<string, string>(Enumeration);
			return clone;
		}
	}
}
