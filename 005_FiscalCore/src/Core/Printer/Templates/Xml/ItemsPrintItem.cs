/*
 * Repeats the nested rows once for each element of a collection found in the data under the path
 * given by the "source" attribute, and exposes the current element to those rows as "item". It can
 * then regroup the resulting row children into rows of several columns. Parse first runs the base
 * parse and then reads "source" and "columns". ProcessRowsInternal calls the base processing once
 * per element and concatenates the results.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Commons.Utils;
using FiscalCore.Core.Printer.Templates.Blocks;

namespace FiscalCore.Core.Printer.Templates.Xml;

public class ItemsPrintItem : LogicPrintBlock
{
    public int Columns { get; set; }

    public override void Parse(XElement element, LogicPrintBlock previousBlock)
    {
        // Реализация парсинга блока Items
        base.Parse(element, previousBlock);
        Content = element.Attribute("source")?.Value;
        // When the "columns" attribute is absent, Columns is 1, and the column regrouping below is
        // skipped.
        Columns = element.Attribute("columns")?.Value is { } value ? Helper.parseInt(value) : 1;
    }

    protected override List<PrintRow> ProcessRowsInternal(IDictionary<string, object?> data, BaseFiscalModuleWrapper fiscalModule)
    {
        // Реализация обработки блока Items
        if (TemplateProcessor.FindValue(data, Content) is IEnumerable<object?> items)
        {
            List<PrintRow> resultRows = [];
            foreach (object? item in items)
            {
                // Setting "item" on a copy leaves the caller's dictionary unchanged.
                data = new Dictionary<string, object?>(data);
                data["item"] = item;
                resultRows.AddRange(base.ProcessRowsInternal(data, fiscalModule));
            }

            if (Columns > 1 && resultRows.Any())
            {
                // The first row is the template for every regrouped row. The children of all rows
                // are flattened and refilled into fresh rows, Columns children per row.
                PrintRow parent = resultRows[0];
                List<PrintBlock> children = resultRows
                    .SelectMany(r => r.Children)
                    .ToList();
                resultRows.Clear();
                int i = 0;
                PrintRow row = parent.CloneWithoutChildren();
                children.ForEach(c =>
                {
                    // The alignment depends on the position within the row. With Columns = 2 the
                    // cells are left (0) and right (2). With Columns = 3 they are left, center (1)
                    // and right.
                    switch (i % 3)
                    {
                        case 0:
                            c.Align = 0;
                            break;
                        case 1:
                            c.Align = Columns == 2 ? 2 : 1;
                            break;
                        case 2:
                            c.Align = 2;
                            break;
                    }

                    row.Children.Add(c);
                    i++;
                    if (i >= Columns)
                    {
                        i = 0;
                        resultRows.Add(row);
                        row = parent.CloneWithoutChildren();
                    }
                });
                // The last row is kept even if it is only partly filled. For example, 5 children
                // with Columns = 2 give rows of 2, 2 and 1.
                if (row.Children.Any())
                {
                    resultRows.Add(row);
                }
            }

            return resultRows;
        }

        // The parent's loop skips a null result, so this block prints nothing.
        return null;
    }
}
