using System;

namespace UtilitiesBase
{
	/// <summary>
	/// A file (or glob) on the device that is copied back after the script has run and, when
	/// Delete is set, removed from the device.
	/// </summary>
	public class ScriptOutput : ICloneable
	{
		public string RemotePath { get; set; }

		public bool Delete { get; set; }

		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
