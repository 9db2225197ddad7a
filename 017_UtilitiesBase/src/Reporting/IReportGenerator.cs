/*
 * Declares a named generator that builds a report from a device list.
 */
using Renvetec.Reporting;
using SeldaVio;

namespace UtilitiesBase.Reporting
{
	public interface IReportGenerator
	{
		string Name { get; }
		Report Generate(IDeviceList list);
	}
}
