using System.Windows.Forms;
using System.IO;
using System.Xml.XPath;

using Renvetec.Core;

namespace Renvetec.Controls
{
	/// <summary>
	/// Choices for persisting configurations (files, registery, etc.)
	/// </summary>
	public enum PersistLocation
	{
		/// <summary>
		/// File system location is application specified.
		/// </summary>
		File,
		/// <summary>
		/// File system location is in application path.
		/// </summary>
		ApplicationPath,
		/// <summary>
		/// File system location is in user/application specific directory.
		/// </summary>
		ApplicationData,
		/// <summary>
		/// Machine specific configuration location, file system.
		/// </summary>
		CommonApplicationData,			
		/// <summary>
		/// Use registery for machine specific configurations.
		/// </summary>
		LocalMachineRegistry,			
		/// <summary>
		/// Use registery for user specific configurations.
		/// </summary>
		UserRegistry					
	}
}
