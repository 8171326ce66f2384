/*
 * A cashier report covering the period from StartDate to EndDate, holding one item per entry in
 * the list the caller passes.
 */
using System;
using System.Collections.Generic;

namespace FiscalCore.Core.DTO;

public class CashierReport
{
    public CashierReport(DateTime startDate, DateTime endDate, List<CashierReportItemDto> items)
    {
        StartDate = startDate;
        EndDate = endDate;
        Items = items;
    }

    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public List<CashierReportItemDto> Items { get; set; }
}
