using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Classes;

/// <summary>
/// A VAT or sales-tax rate as the service sends it: {id, code, rate}.
/// </summary>
public class TaxRate
{
	public TaxRate(JObject source)
	{
		Id = Helper.getLong(source, "id");
		Code = Helper.getInt(source, "code");
		Rate = Helper.getDecimal(source, "rate");
	}

	public long Id { get; }

	public int Code { get; }

	public decimal Rate { get; }

	public override string ToString() => Rate.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "%";
}
