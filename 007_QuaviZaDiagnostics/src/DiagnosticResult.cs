/*
 * Holds the outcome of one diagnostic run: the report page it produced, the diagnostic and device
 * involved, and the overall result. Each is a plain property with get and set.
 */
using Renvetec.Reporting;
using SeldaVio.Renvetec;
using QuaviZa.Diagnostics.Interfaces;

namespace QuaviZa.Diagnostics
{
	public class DiagnosticResult
	{
		private ReportPage _reportPage;
		private IDiagnostic _diagnostic;
		private RenvetecDevice _renvetecDevice;
		private DiagnosticOverallResult _result;

		public ReportPage ReportPage
		{
			get => _reportPage;
			set => _reportPage = value;
		}

		public IDiagnostic Diagnostic
		{
			get => _diagnostic;
			set => _diagnostic = value;
		}

		public RenvetecDevice RenvetecDevice
		{
			get => _renvetecDevice;
			set => _renvetecDevice = value;
		}

		public DiagnosticOverallResult Result
		{
			get => _result;
			set => _result = value;
		}
	}
}
