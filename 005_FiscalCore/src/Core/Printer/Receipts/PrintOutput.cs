/*
 * Pairs an output type with its JSON config. FromJSON keeps the whole source object as Config, and
 * ToJson writes the type back into that same object and returns it.
 */
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Core.Printer.Receipts
{
	public class PrintOutput
	{
		public ReceiptOutputTypeEnum Type { get; set; }
		public JObject Config { get; set; } = new JObject();

		public PrintOutput()
		{
			Type = ReceiptOutputTypeEnum.Paper;
		}

		public static PrintOutput FromJSON(JObject source)
		{
			return new PrintOutput
			{
				Type = source.getString("type").ToEnum<ReceiptOutputTypeEnum>(),
				Config = source
			};
		}

		public JObject ToJson()
		{
			Config["type"] = Type.ToString();
			return Config;
		}
	}
}
