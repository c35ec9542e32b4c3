/*
 * Builds one small report with DocGenerator and checks both renderings. The HTML output carries
 * the head, an h2 title and table rows with an optional style attribute. The text output marks the
 * level-2 title with two asterisks and pads the table cells.
 */
using RentaVik.DocumentGenerator;

namespace BackEnd.Tests.DocumentGenerator;

public class DocGeneratorTests
{
    private static DocGenerator Report()
    {
        var doc = new DocGenerator();
        doc.Add(new DocBegin());
        doc.Add(new DocTitle("Programming report", 2));
        doc.Add(new DocTableStart());
        // The trailing 10 is a column width used by the text rendering. The next row has none, and
        // its cells are padded to 40 characters each.
        doc.Add(new DocTableRow(new[] { "GTIN", "4052899000000" }, "", 10));
        doc.Add(new DocTableRow(new[] { "Result", "Passed" }, "color:green"));
        doc.Add(new DocTableEnd());
        doc.Add(new DocEnd());
        return doc;
    }

    [Fact]
    public void Html_HasTheDocumentHeadTitleAndTableRows()
    {
        var html = Report().GenerateHtml();
        var nl = Environment.NewLine;

        Assert.StartsWith("<html>" + nl + "<head>", html);
        Assert.Contains("<h2>Programming report</h2>" + nl, html);
        Assert.Contains("<table>" + nl + "<tr><td>GTIN</td><td>4052899000000</td></tr>" + nl, html);
        Assert.Contains("<tr style=\"color:green\"><td>Result</td><td>Passed</td></tr>" + nl + "</table>", html);
    }

    [Fact]
    public void Text_PadsColumnsAndMarksTitleLevel()
    {
        var text = Report().GenerateText();
        var nl = Environment.NewLine;

        Assert.StartsWith("** Programming report" + nl, text);
        Assert.Contains("GTIN      4052899000000 " + nl, text);
        Assert.Contains("Result" + new string(' ', 34) + "Passed" + new string(' ', 34) + nl, text);
    }
}
