/*
 * Describes a configured printer by its class name, copied from the printer at construction,
 * together with the options object given with it. ToJSON writes both under "class" and "options".
 */
using FiscalCore.Core.Printer;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Core.DTO
{
    public class PrinterInfoDTO
    {

        public PrinterInfoDTO(BasePrinter printer, JObject options)
        {
            this.Class = printer.Class;
            this.printer = printer;
            this.options = options;
        }

        private readonly BasePrinter printer;
        private readonly JObject options;

        public string Class { get; set; }

        public JObject ToJSON()
        {
            var result = new JObject()
            {
                ["class"] = Class,
                ["options"] = options,
            };

            return result;
        }
    }
}
