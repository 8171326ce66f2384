/*
 * One named entry of a cashier report, serialized as "name" plus an "operations" list.
 */
using System.Collections.Generic;
using FiscalCore.Core.Reports;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Core.DTO;

public class CashierReportItemDto
{
    /// <summary>
    /// The list starts empty, so callers can add operations without a null check.
    /// </summary>
    [JsonProperty("operations")] 
    public List<CashierOperationsDto> Operations { get; set; } = new();

    public CashierReportItemDto(string name)
    {
        Name = name;
    }

    [JsonProperty("name")]
    public string Name { get; set; }
}
