/*
 * One row of a cashier report: an operation type, how many such operations there were and their
 * total amount, shaped for Newtonsoft serialization.
 */
using System.Numerics;
using Commons.Utils;
using FiscalCore.Core.Reports;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace FiscalCore.Core.DTO;

public class CashierOperationsDto
{
    public CashierOperationsDto(HistoricalDocumentType operationType, long count, BigInteger amount)
    {
        OperationType = operationType;
        Count = count;
        Amount = amount;
    }

    /// <summary>
    /// StringEnumConverter writes the enum member name as a string rather than its number.
    /// </summary>
    [JsonProperty("type")]
    [JsonConverter(typeof(StringEnumConverter))]
    public HistoricalDocumentType OperationType { get; set; }
        
    [JsonProperty("count")]
    public long Count { get; set; }

    /// <summary>
    /// The raw BigInteger is kept out of JSON; AmountDecimal carries it instead, converted by
    /// toMoneyDecimal.
    /// </summary>
    [JsonIgnore]
    public BigInteger Amount { get; set; }

    [JsonProperty("amount")]
    public decimal AmountDecimal => Amount.toMoneyDecimal();
}
