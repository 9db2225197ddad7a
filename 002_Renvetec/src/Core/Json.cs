using System;

namespace Renvetec.Core
{
	/// <summary>
	/// Gets the text of a JSON error.
	/// </summary>
	public delegate void JsonErrorMonitor (String error);

	/// <param name="key">where this data belongs</param>
	/// <param name="value">raw json data</param>
	/// <returns>new value to use in its place</returns>
	public delegate Object JsonReviver (String key, Object value);
}
