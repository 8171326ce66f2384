/*
 * A document for the printer in one of two forms: plain text with a font size, or a
 * PrintableDocument paired with PrintData. Each constructor stores the JSON form it was built from
 * or for, and ToJSON returns that stored object. GetRows yields printable rows from whichever form
 * is set.
 */
using Commons.Utils;
using FiscalCore.Core.Printer;
using FiscalCore.Core.Printer.Templates.Blocks;
using FiscalCore.Core.Printer.Templates.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace FiscalCore.Core.DTO
{
    public class PrinterDocumentDTO
    {
        public PrinterDocumentDTO(int fontSize, String text)
        {
            this.FontSize = fontSize;
            this.Text = text;

            jObject = new JObject()
            {
                ["fontSize"] = fontSize,
                ["text"] = text
            };
        }
        public PrinterDocumentDTO(PrintableDocument document, PrintData data)
        {
            this.Document = document;
            this.Data = data;

            jObject = new JObject()
            {
                ["document"] = document.ToJson(),
                ["data"] = data.ToJson()
            };
        }

        /// <summary>
        /// ToJSON returns this object itself, so any change made to the returned JObject also
        /// changes what later ToJSON calls return.
        /// </summary>
        private readonly JObject jObject;
        public PrinterDocumentDTO(JObject source)
        {
            Document = PrintableDocument.FromJson(Helper.getObject(source, "document", throwIfMissing: true));
            Data = PrintData.FromJson(Helper.getObject(source, "data", throwIfMissing: true));

            jObject = source;
        }

        public int FontSize { get; }
        public string Header { get; set; }
        public String Text { get; }

        public PrintableDocument Document { get; }
        public PrintData Data { get; }

        public JObject ToJSON() => jObject;
        
        public static PrinterDocumentDTO FromJSON(JObject source)
        {
            try
            {
                // A non-empty "text" value selects the text form, even if "document" is also
                // present; otherwise the document form is used. For example,
                // {"text":"","document":…,"data":…} goes to the document constructor. An exception
                // from either constructor yields null.
                if (source.ContainsKey("text") && !string.IsNullOrEmpty(Helper.getString(source, "text")))
                    return new PrinterDocumentDTO(
                        Helper.getInt(source, "fontSize"),
                        Helper.getString(source, "text")
                    );
                else 
                    return new PrinterDocumentDTO(source);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The text form leaves Document null and the JObject form leaves Text null, so the choice
        /// depends on Text. Non-empty text is parsed with PrintRow.Parse; otherwise the document's
        /// own rows are returned.
        /// </summary>
        public List<PrintRow> GetRows()
        {
            if (string.IsNullOrEmpty(Text))
                return Document.Rows;
            else return PrintRow.Parse(Text);
        }
    }
}
