/*
 * Holds where a receipt should be output and the buyer's phone and email, filled from defaults, a
 * JSON object or an RPC request. Every constructor starts with one Paper output. The RPC form
 * prefers a receiptOptions object and otherwise switches to a single Bitmaps output only when
 * printToBitmaps is true.
 */
using System.Collections.Generic;
using System.Linq;
using Commons.Utils;
using FiscalCore.RPC;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Core.Printer.Receipts
{
	public class PrintOptions
	{
		/// <summary>
		/// Куда печатать чек - бумага/битмап
		/// </summary>
		public List<PrintOutput> ReceiptOutputs { get; set; } = new List<PrintOutput>();

		/// <summary>
		/// Телефон покупателя
		/// </summary>
		public string Phone { get; set; }
		/// <summary>
		/// Email покупателя
		/// </summary>
		public string Email { get; set; }

		public PrintOptions()
		{
			ReceiptOutputs.Add(new PrintOutput { Type = ReceiptOutputTypeEnum.Paper });
		}
		public PrintOptions(JObject source) : this()
		{
			InitJson(source);
		}
		public PrintOptions(RPCRequest request) : this()
		{
			if (request.IsProvided("receiptOptions"))
			{
				InitJson(request.GetJObject("receiptOptions"));
			}
			else if (request.IsProvided("printToBitmaps") && request.GetBool("printToBitmaps"))
			{
				ReceiptOutputs.Clear();
				ReceiptOutputs.Add(new PrintOutput { Type = ReceiptOutputTypeEnum.Bitmaps });
			}
		}

		private void InitJson(JObject source)
		{
			// The default output is dropped first, so a source without "outputs" yields an empty
			// list rather than Paper.
			ReceiptOutputs.Clear();
			if (source.ContainsKey("outputs"))
			{
				// Non-object entries in the array are skipped.
				foreach (var item in source.getArray("outputs").OfType<JObject>())
				{
					ReceiptOutputs.Add(PrintOutput.FromJSON(item));
				}
			}
			if (source.ContainsKey("phone"))
			{
				Phone = source.getString("phone");
			}
			if (source.ContainsKey("email"))
			{
				Email = source.getString("email");
			}
		}
	}
}
