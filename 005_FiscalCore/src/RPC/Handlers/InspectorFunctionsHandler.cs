/*
 * Serves inspector report requests. Each method parses a date range and reads per-document totals
 * for it from the fiscal module's reports store. It then either prints them as an inspector report
 * or returns them as a JSON array under "items". The short and detailed reports follow the same
 * path and differ only in the flag passed to GetDocumentTotalsReport and in the report title. A
 * fiscal error keeps its own error data when wrapped into an RPC error, while any other exception
 * becomes UNEXPECTED_ERROR carrying only its message.
 */
using System;
using FiscalCore.Core;
using FiscalCore.Core.Printer;
using FiscalCore.Core.Printer.Receipts;

namespace FiscalCore.RPC.Handlers
{
    internal class InspectorFunctionsHandler : BaseFunctionsHandler
    {
        public InspectorFunctionsHandler(Core.FiscalCore fiscalCore) : base(fiscalCore)
        {
        }

        public override string Path => "inspector";

        public override bool RequiresLicense => false;

        public override bool RequiresStatusCheck => true;

        public override Commons.Users.RoleTypeEnum RequiredRole => Commons.Users.RoleTypeEnum.Inspector;

        [RPCMethod(MethodName = "auth")]
        public void Auth(RPCRequest request)
        {

        }

        [RPCMethod(MethodName = "getShortReport", DoNotLogResponse = true)]
        public void GetShortReport(RPCRequest request)
        {
            try
            {
                // Both bounds are parsed with AssumeLocal, the .NET style under which a date
                // string with no zone is read as local time.
                var dateFrom = Commons.Utils.Helper.parseDate(request.GetString("dateFrom"),
                                                              System.Globalization.DateTimeStyles.AssumeLocal);
                var dateTo = Commons.Utils.Helper.parseDate(request.GetString("dateTo"),
                                                            System.Globalization.DateTimeStyles.AssumeLocal);
                // A missing "print" field counts as false, so by default the reply carries data
                // rather than printing.
                var print = request.IsProvided("print") && request.GetBool("print");
                
                var bfm = GetFiscalModule(true);
                // The false flag is the only input here that differs from the detailed report,
                // which passes true.
                var items = bfm.ReportsDbHandler.GetDocumentTotalsReport(dateFrom, dateTo, false);
                if (print)
                {
                    // When printing, nothing is stored on the request. The title is a fixed prefix
                    // followed by both dates in short form, joined by a dash.
                    DocumentTemplates.PrintInspectorReport(bfm, items, bfm.RegistrationData, "Краткий отчёт " + Commons.Utils.Helper.dateToStringShort(dateFrom) + "-" + Commons.Utils.Helper.dateToStringShort(dateTo), new PrintOutput());
                }
                else
                {
                    var jsonArray = new Newtonsoft.Json.Linq.JArray();
                    foreach (var item in items)
                    {
                        jsonArray.Add(item.ToJson());
                    }
                    request.Put("items", jsonArray);
                }

            }
            catch (Commons.Utils.FiscalCoreException fe)
            {
                // The specific catch has to come before the general one, because C# rejects a
                // FiscalCoreException clause placed after a catch for Exception as unreachable.
                throw new Utils.RPCException(fe);
            }
            catch (Exception ex)
            {
                throw new Utils.RPCException(Commons.Utils.FiscalErrorEnum.UNEXPECTED_ERROR, ex.Message);
            }
        }

        [RPCMethod(MethodName = "getDetailedReport", DoNotLogResponse = true)]
        public void GetDetailedReport(RPCRequest request)
        {
            try
            {
                var dateFrom = Commons.Utils.Helper.parseDate(request.GetString("dateFrom"),
                                                              System.Globalization.DateTimeStyles.AssumeLocal);
                var dateTo = Commons.Utils.Helper.parseDate(request.GetString("dateTo"),
                                                            System.Globalization.DateTimeStyles.AssumeLocal);
                var print = request.IsProvided("print") && request.GetBool("print");

                var bfm = GetFiscalModule(true);
                // This method takes the same steps as getShortReport except for this true flag and
                // the title prefix.
                var items = bfm.ReportsDbHandler.GetDocumentTotalsReport(dateFrom, dateTo, true);
                if (print)
                {
                    DocumentTemplates.PrintInspectorReport(bfm, items, bfm.RegistrationData, "Детальный отчёт " + Commons.Utils.Helper.dateToStringShort(dateFrom) + "-" + Commons.Utils.Helper.dateToStringShort(dateTo), new PrintOutput());
                }
                else
                {
                    var jsonArray = new Newtonsoft.Json.Linq.JArray();
                    foreach (var item in items)
                    {
                        jsonArray.Add(item.ToJson());
                    }
                    request.Put("items", jsonArray);
                }

            }
            catch (Commons.Utils.FiscalCoreException fe)
            {
                throw new Utils.RPCException(fe);
            }
            catch (Exception ex)
            {
                throw new Utils.RPCException(Commons.Utils.FiscalErrorEnum.UNEXPECTED_ERROR, ex.Message);
            }
        }
    }
}
