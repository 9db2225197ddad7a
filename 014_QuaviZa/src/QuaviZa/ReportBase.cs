using Renvetec.Reporting;
using SeldaVio;
using UtilitiesBase.Reporting;

namespace QuaviZa
{
	/// <summary>
	/// Base of the report generators. The name comes from the class name ("CameraReport" gives
	/// "Camera Report"); it is what the report type list shows, and the reports are named by it.
	/// </summary>
	internal abstract class ReportBase : IReportGenerator
	{
		public virtual string Name
		{
			get { return GetType().Name.Titleize(); }
		}

		public abstract Report Generate(IDeviceList list);

		public override string ToString()
		{
			return Name;
		}
	}
}
