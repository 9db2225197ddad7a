/*
 * Builds one report whose single page has two columns and one row holding angle brackets, a comma
 * and quotes. It then renders that report through the HTML, plain-text and CSV writers and checks
 * each output. The Write helper gives each writer its own memory stream, visits the report,
 * disposes the writer before reading the stream, and decodes the bytes as UTF-8.
 */
using System;
using System.IO;
using System.Text;
using Renvetec.Reporting;
using UtilitiesBase.Reporting;
using Xunit;

namespace UtilitiesBase.Tests
{
    public class ReportWriterTests
    {
        [Fact]
        public void ReportWritersWriteReportAsHtmlTextAndCsv()
        {
            var page = new ReportPage("UDN") { Title = "Cameras" };
            page.Header = new ReportPageHeader { Columns = new ReportPageCellCollection { { "Name", "Name" }, { "UDN", "UDN" } } };
            // This value exercises each writer's escaping: HTML turns < and > into entities but
            // leaves the quotes, and CSV wraps the field in quotes and doubles the inner ones.
            page.Rows.Add(new ReportPageRow { Columns = new ReportPageCellCollection { { "Name", "Lobby <1>, \"east\"" }, { "UDN", "uuid:1" } } });
            var report = new Report { Name = "Camera Report" };
            report.Pages.Add(page);

            var html = Write(s => new Html5ReportWriter(s), report);
            Assert.StartsWith("<!DOCTYPE html", html);
            Assert.Contains("<title>Camera Report</title>", html);
            Assert.Contains("<th>Name</th>", html);
            Assert.Contains("<td>Lobby &lt;1&gt;, \"east\"</td>", html);

            // Carriage returns are stripped so the comparison holds whatever line ending the
            // writer uses.
            var text = Write(s => new PlainTextReportWriter(s), report).Replace("\r", "");
            // The Name column is 17 wide, the length of the row's longest value, and the UDN
            // column is 6 wide for "uuid:1". Columns are separated by two spaces, and each title's
            // underline matches its length (13 for "Camera Report").
            Assert.Equal("Camera Report\n=============\n\nCameras\n-------\nName               UDN\n-----------------  ------\nLobby <1>, \"east\"  uuid:1\n\n", text);

            var csv = Write(s => new CommaSeparatedReportWriter(s), report);
            // The output starts with U+FEFF because the writer emits a byte order mark and
            // GetString keeps it as a character; each row ends with CRLF.
            Assert.Equal("\uFEFFName,UDN\r\n\"Lobby <1>, \"\"east\"\"\",uuid:1\r\n", csv);
        }

        static string Write(Func<Stream, ReportVisitor> create, Report report)
        {
            using (var stream = new MemoryStream())
            {
                var writer = create(stream);
                writer.Visit(report);
                ((IDisposable)writer).Dispose();
                return new UTF8Encoding(false).GetString(stream.ToArray());
            }
        }
    }
}
