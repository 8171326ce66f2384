/*
 * Decides where a receipt is sent, as a list of outputs that each carry a type. The default
 * constructor gives one paper output, the boolean one can swap it for bitmaps, and the JSON one
 * builds the list from an "outputs" array, each object parsed by ReceiptOutput.FromJSON.
 */
using System.Collections.Generic;
using System.Linq;
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Core.Printer.Receipts
{
    public class ReceiptOptions
    {
        public List<ReceiptOutput> ReceiptOutputs { get; set; } = new List<ReceiptOutput>();

        public ReceiptOptions()
        {
            this.ReceiptOutputs.Add(new ReceiptOutput { Type = ReceiptOutputTypeEnum.Paper });
        }

        public ReceiptOptions(bool printToBitmaps) : this()
        {
            if (printToBitmaps)
            {
                // The chained default constructor has already added a paper output, so clearing
                // leaves bitmaps as the only output instead of both.
                this.ReceiptOutputs.Clear();
                this.ReceiptOutputs.Add(new ReceiptOutput { Type = ReceiptOutputTypeEnum.Bitmaps });
            }
        }

        public ReceiptOptions(JObject source)
        {
            this.ReceiptOutputs.Clear();
            // Without an "outputs" key the list stays empty, unlike the default constructor's
            // single paper output.
            if (source.ContainsKey("outputs"))
            {
                // OfType drops array entries that are not JSON objects, so they add no output.
                var outputs = Helper.getArray(source, "outputs").OfType<JObject>();
                foreach (JObject output in outputs)
                {
                    this.ReceiptOutputs.Add(ReceiptOutput.FromJSON(output));
                }
            }
        }
    }

    public class ReceiptOutput
    {
        public ReceiptOutputTypeEnum Type { get; set; }

        public static ReceiptOutput FromJSON(JObject source)
        {
            return new ReceiptOutput
            {
                Type = Helper.ToEnum<ReceiptOutputTypeEnum>(Helper.getString(source, "type"))
            };
        }

        public ReceiptOutput()
        {
        }
    }
}
