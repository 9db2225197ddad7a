/*
 * Builds a small report model (a report holding pages, each with a header and rows of named cells)
 * and checks keyed lookups and the order in which a visitor walks it. Rows are indexed by the
 * column named when the page or row collection is created, "UDN" here, and the second test checks
 * that a row with a duplicate, blank or missing key is refused without changing the collection.
 */
using System;
using System.Collections.Generic;
using Renvetec.Reporting;
using Xunit;

namespace Renvetec.Tests
{
    public class ReportTests
    {
        /// <summary>
        /// Records each node as it is reached; every override but the cell one calls the base Visit
        /// so the walk goes on into the children.
        /// </summary>
        class RecordingVisitor : ReportVisitor
        {
            public readonly List<string> Seen = new List<string>();
            public override void Visit(Report report) { Seen.Add("report " + report.Name); base.Visit(report); }
            public override void Visit(ReportPage page) { Seen.Add("page " + page.Title); base.Visit(page); }
            public override void Visit(ReportPageHeader header) { Seen.Add("header"); base.Visit(header); }
            public override void Visit(ReportPageRow row) { Seen.Add("row"); base.Visit(row); }
            public override void Visit(ReportPageCell cell) { Seen.Add(cell.Text); }
        }

        /// <summary>
        /// The UDN column supplies the row's key in a collection keyed on "UDN".
        /// </summary>
        static ReportPageRow Row(string udn, string name)
        {
            return new ReportPageRow { Columns = new ReportPageCellCollection { { "UDN", udn }, { "Name", name } } };
        }

        [Fact]
        public void ReportHoldsPagesRowsAndCellsByKeyAndVisitorWalksThemInOrder()
        {
            var page = new ReportPage("UDN")
            {
                Title = "Cameras",
                Header = new ReportPageHeader { Columns = new ReportPageCellCollection { { "UDN", "UDN" }, { "Name", "Camera Name" } } }
            };
            page.Rows.Add(Row("uuid:2", "Lobby"));
            page.Rows.Add(Row("uuid:1", "Dock"));
            var report = new Report { Name = "R", Pages = new ReportPageCollection { page } };

            // Rows are looked up by key value, not by position.
            Assert.True(page.Rows.Contains("uuid:1"));
            Assert.False(page.Rows.Contains("uuid:3"));
            // Column names match without regard to case ("name" finds "Name", "NAME" finds
            // "Name"), and an unknown column gives null rather than throwing.
            Assert.Equal("Dock", (string)page.Rows["uuid:1"]["name"]);
            Assert.Equal("Camera Name", page.Header["NAME"].Text);
            Assert.Null(page.Header["Serial"]);

            var visitor = new RecordingVisitor();
            report.Accept(visitor);
            // Expected order: report, page, header and its cells, then each row followed by its
            // cells, with rows in insertion order (uuid:2 before uuid:1) rather than sorted by
            // key.
            Assert.Equal(new[] { "report R", "page Cameras", "header", "UDN", "Camera Name",
                "row", "uuid:2", "Lobby", "row", "uuid:1", "Dock" }, visitor.Seen);
        }

        [Fact]
        public void AddingARowWithoutAUsableKeyFailsAndLeavesTheRowsUnchanged()
        {
            var rows = new ReportPageRowCollection("UDN") { Row("uuid:1", "Dock") };

            // A duplicate key and a whitespace-only key throw ArgumentException; a row without the
            // key column and a read of an absent key throw KeyNotFoundException. Count staying at
            // 1 shows no failed add was kept.
            Assert.Throws<ArgumentException>(() => rows.Add(Row("uuid:1", "Again")));
            Assert.Throws<ArgumentException>(() => rows.Add(Row(" ", "Blank")));
            Assert.Throws<KeyNotFoundException>(() => rows.Add(new ReportPageRow { Columns = new ReportPageCellCollection { { "Name", "No UDN" } } }));
            Assert.Throws<KeyNotFoundException>(() => rows["uuid:9"]);
            Assert.Equal(1, rows.Count);
        }
    }
}
