/*
 * Declares an element that accepts a ReportVisitor, following the visitor pattern.
 */
namespace Renvetec.Reporting {
	
	public interface IReportElement {
		void Accept (ReportVisitor visitor);
	}
}
