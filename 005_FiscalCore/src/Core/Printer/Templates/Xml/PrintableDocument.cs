/*
 * Holds the rows produced from a processed template and converts them to and from a JSON object
 * with one "rows" array. When reading, entries in the array that are not JSON objects are skipped.
 */
using FiscalCore.Core.Printer.Templates.Blocks;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Core.Printer.Templates.Xml;

public class PrintableDocument
{
    public PrintableDocument(List<PrintRow> rows)
    {
        Rows = rows;
    }

    public List<PrintRow> Rows { get; set; }

    public JObject ToJson()
    {
        return new JObject
        {
            ["rows"] = new JArray(Rows.Select(x => x.ToJson()))
        };
    }

    public static PrintableDocument FromJson(JObject json)
    {
        return new PrintableDocument(
            json["rows"]!.OfType<JObject>().Select(PrintRow.FromJson).ToList()
        );
    }
}
