/*
 * Export formats a report can target, each with a Description attribute holding human-readable
 * text.
 */
using System.ComponentModel;
namespace SeldaVio.Reporting
{
    public enum ExportFormat
    {
    	[Description("Web page")]
        Html,
        [Description("Plain text")]
        PlainText,
		[Description("Excel")]
        Excel,
		[Description("MDD Config")]
        MddConfig,
		[Description("Comma Separated (CSV)")]
		CSV
    }
}
