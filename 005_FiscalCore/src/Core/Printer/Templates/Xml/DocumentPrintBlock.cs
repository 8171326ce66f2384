/*
 * Print block for XML templates that adds CategoryName and SourceName, both serialized as XML
 * attributes; all other behavior comes from LogicPrintBlock.
 */
using Commons.Utils;
using Commons.Utils.Graphics;
using FiscalCore.Core.Printer.Receipts;
using System.Xml.Serialization;

namespace FiscalCore.Core.Printer.Templates.Xml
{
    public class DocumentPrintBlock : LogicPrintBlock
    {
        [XmlAttribute]
        public string CategoryName { get; set; }
        [XmlAttribute]
        public string SourceName { get; set; }        
        
        public DocumentPrintBlock() : base()
        {
        }
    }
}
