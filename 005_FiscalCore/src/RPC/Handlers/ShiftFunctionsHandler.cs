/*
 * Exposes the fiscal module's shift operations as RPC methods under the "shifts" path: querying
 * shift state, opening and closing the shift, and printing X and cashier reports. Each method
 * reads optional parameters from the RPCRequest and calls the module returned by
 * GetFiscalModule(true). It then writes its results back into the same request with Put. The state
 * query also totals the fiscal drive's shift counters into income, cash, cashless and
 * per-operation figures. A FiscalCoreException from the module is rethrown wrapped in an
 * RPCException, so RPC callers see a single error type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Commons.Fiscal;
using Commons.Users;
using Commons.Utils;
using FiscalCore.Core;
using FiscalCore.Core.Counters;
using FiscalCore.Core.DTO;
using FiscalCore.Core.FN;
using FiscalCore.Core.Printer.Receipts;
using FiscalCore.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalCore.RPC.Handlers {
    public class ShiftFunctionsHandler : BaseFunctionsHandler {
        private readonly IFiscalService mainFiscalService;
        
        
        public ShiftFunctionsHandler(IFiscalService mainFiscalService, FiscalCore.Core.FiscalCore fiscalCore)
            : base(fiscalCore) {
            this.mainFiscalService = mainFiscalService;
        }

        /// <summary>
        /// These overrides are what the base handler reads for routing and access: the path, the
        /// license and status-check flags, and the minimum CASHIER role. The two state queries also
        /// set DoNotCheckRights on their attributes, unlike the methods that open, close or print.
        /// </summary>
        public override string Path => "shifts";
        public override bool RequiresLicense => true;
        public override bool RequiresStatusCheck => true;
        public override RoleTypeEnum RequiredRole => RoleTypeEnum.CASHIER;

        /// <summary>
        /// A short form of getState that reads GetState without the extra check and skips the
        /// counters. It reports state.ShiftNumber even while the shift is closed, whereas getState
        /// reports 0 in that case.
        /// </summary>
        [RPCMethod(MethodName = "getDayState", DoNotCheckRights = true)]
        public void GetDayState(RPCRequest request) {
            try {
                BaseFiscalModuleWrapper fiscalModule = GetFiscalModule(true);
                FiscalModuleStateDTO state = fiscalModule.GetState();

                int dayState = state.ShiftOpened ? 1 : 0;

                request.Put("dayState", dayState);
                request.Put("shiftNumber", state.ShiftNumber);
                // The open date is sent only while a shift is open, and null otherwise.
                request.Put("shiftDateTime",
                    state.ShiftOpened ? Helper.dateToUrlStringWithSeconds(state.ShiftOpenedDate) : null);
                request.Put("isShiftExpired", state.ShiftExpired);
            } catch (FiscalCoreException e) {
                throw new RPCException(e);
            }
        }


        [RPCMethod(MethodName = "getState", DoNotCheckRights = true)]
        public void GetState(RPCRequest request) {
            try {
                BaseFiscalModuleWrapper fiscalModule = GetFiscalModule(true);
                // The plain GetState is used only when skipCheck is both provided and true; a
                // missing or false value selects GetStateWithCheck.
                FiscalModuleStateDTO state = request.IsProvided("skipCheck") && request.GetBool("skipCheck")
                    ? fiscalModule.GetState()
                    : fiscalModule.GetStateWithCheck();

                int dayState = state.ShiftOpened ? 1 : 0;

                request.Put("dayState", dayState);

                uint shiftNumber = 0;
                ulong documentNumber = 0;
                ulong billNumber = 0;
                uint saleNumber = 0;
                uint saleReturnNumber = 0;
                uint purchaseNumber = 0;
                uint purchaseReturnNumber = 0;
                decimal incomeSum = 0;
                decimal cashSum = 0;
                decimal cashlessSum = 0;
                decimal saleSum = 0;
                decimal saleReturnSum = 0;
                decimal purchaseSum = 0;
                decimal purchaseReturnSum = 0;

                // Counters are read only for an open shift. Otherwise every numeric field below
                // stays zero, while section counters, registration data and the time are still
                // reported.
                if (state.ShiftOpened) {
                    // The top-level structure carries the shift, document and bill numbers, and
                    // its nested 1194 structure holds one sub-structure per operation type.
                    STLVField stlvTag1174 = fiscalModule.GetCounters();

                    // OfType drops any entry that is not itself an STLVField, and tags other than
                    // the four cases below are ignored.
                    IEnumerable<STLVField> stlvFields = stlvTag1174.GetSTLV(FnTag.STLV_1194).Fields.OfType<STLVField>();
                    foreach (STLVField stlv in stlvFields) {
                        switch (stlv.Tag) {
                            // incomeSum is a net figure: sales and purchase returns add, sale
                            // returns and purchases subtract. For example, sales of 1000, sale
                            // returns of 100, purchases of 200 and purchase returns of 50 give
                            // 1000 - 100 - 200 + 50 = 750. cashlessSum is netted with the same
                            // signs.
                            case FnTag.INCOME_COUNTERS:
                                incomeSum += ((BigInteger) stlv.GetTLV(FnTag.INCOME_SUM_1201).Value).toMoneyDecimal();
                                cashlessSum += ((BigInteger) stlv.GetTLV(FnTag.INCOME_CASHLESS_1138).Value).toMoneyDecimal();
                                // The (uint) cast unboxes, so it succeeds only if the stored value
                                // is a boxed uint; any other numeric type throws
                                // InvalidCastException.
                                saleNumber += (uint) stlv.GetTLV(FnTag.INCOME_NUMBER_1135).Value;
                                saleSum += ((BigInteger) stlv.GetTLV(FnTag.INCOME_SUM_1201).Value).toMoneyDecimal();
                                break;

                            case FnTag.INCOME_RETURN_COUNTERS:
                                incomeSum -= ((BigInteger) stlv.GetTLV(FnTag.INCOME_SUM_1201).Value).toMoneyDecimal();
                                cashlessSum -= ((BigInteger) stlv.GetTLV(FnTag.INCOME_CASHLESS_1138).Value).toMoneyDecimal();
                                saleReturnNumber += (uint) stlv.GetTLV(FnTag.INCOME_NUMBER_1135).Value;
                                saleReturnSum += ((BigInteger) stlv.GetTLV(FnTag.INCOME_SUM_1201).Value).toMoneyDecimal();
                                break;
                            
                            case FnTag.OUTCOME_COUNTERS:
                                incomeSum -= ((BigInteger) stlv.GetTLV(FnTag.INCOME_SUM_1201).Value).toMoneyDecimal();
                                cashlessSum -= ((BigInteger) stlv.GetTLV(FnTag.INCOME_CASHLESS_1138).Value).toMoneyDecimal();
                                purchaseNumber += (uint) stlv.GetTLV(FnTag.INCOME_NUMBER_1135).Value;
                                purchaseSum += ((BigInteger) stlv.GetTLV(FnTag.INCOME_SUM_1201).Value).toMoneyDecimal();
                                break;

                            case FnTag.OUTCOME_RETURN_COUNTERS:
                                incomeSum += ((BigInteger) stlv.GetTLV(FnTag.INCOME_SUM_1201).Value).toMoneyDecimal();
                                cashlessSum += ((BigInteger) stlv.GetTLV(FnTag.INCOME_CASHLESS_1138).Value).toMoneyDecimal();
                                purchaseReturnNumber += (uint) stlv.GetTLV(FnTag.INCOME_NUMBER_1135).Value;
                                purchaseReturnSum += ((BigInteger) stlv.GetTLV(FnTag.INCOME_SUM_1201).Value).toMoneyDecimal();
                                break;
                        }
                    }
                
                    CashRegister cashRegister = fiscalModule.CashRegister;

                    // The shift number uses an unboxing cast that needs an exact uint. The
                    // document and bill numbers go through Convert.ToUInt64, which accepts any
                    // convertible numeric type.
                    shiftNumber = (uint) stlvTag1174.GetTLV(FnTag.SHIFT_NUMBER_1038).Value;
                    documentNumber = Convert.ToUInt64(stlvTag1174.GetTLV(FnTag.DOCUMENT_NUMBER_1040).Value);
                    billNumber = Convert.ToUInt64(stlvTag1174.GetTLV(FnTag.BILL_NUMBER_1063).Value);
                    // Cash comes from the cash register rather than from the counters, so it is
                    // not derived from incomeSum or cashlessSum.
                    cashSum = cashRegister.Cash.toMoneyDecimal();
                }
                
                // Section counters are built whatever the shift state. Each becomes a JSON object
                // with id, name and its current value.
                var sectionCountersArray = fiscalModule.SectionCounterWrapper.Counters
                    .Select(t => new JObject {
                        ["id"] = t.Id,
                        ["name"] = t.Name,
                        ["value"] = t.GetValue()
                    }).ToArray();

                JArray sectionCounters = new JArray(sectionCountersArray);

                // The reported time is the fiscal core's Now, not the host clock read directly.
                DateTime dateTime = GetFiscalCore(true).Now;
                
                request.Put("shiftNumber", shiftNumber);
                request.Put("shiftDateTime",
                    state.ShiftOpened ? Helper.dateToUrlStringWithSeconds(state.ShiftOpenedDate) : null);
                request.Put("isShiftExpired", state.ShiftExpired);
                request.Put("documentNumber", documentNumber);
                request.Put("billNumber", billNumber);
                request.Put("incomeSum", incomeSum);
                request.Put("cashSum", cashSum);
                request.Put("cashlessSum", cashlessSum);
                request.Put("saleNumber", saleNumber);
                request.Put("saleSum", saleSum);
                request.Put("saleReturnNumber", saleReturnNumber);
                request.Put("saleReturnSum", saleReturnSum);
                request.Put("purchaseNumber", purchaseNumber);
                request.Put("purchaseSum", purchaseSum);
                request.Put("purchaseReturnNumber", purchaseReturnNumber);
                request.Put("purchaseReturnSum", purchaseReturnSum);

                // Registration number, fiscal memory number, serial number and queue size are
                // reported for both open and closed shifts.
                request.Put("registrationNumber", fiscalModule.RegistrationData.RegistrationNumber);
                request.Put("fmNumber", fiscalModule.FiscalMemoryNumber);
                request.Put("serialNumber", fiscalModule.RegistrationData.SerialNumber);
                request.Put("queueSize", fiscalModule.GetQueueSize());

                request.Put("dateTime", Helper.dateToUrlStringWithSeconds(dateTime));
                request.Put("sectionCounters", sectionCounters);
            } catch (FiscalCoreException e) {
                throw new RPCException(e);
            }
        }


        [RPCMethod(MethodName = "openDay")]
        public void OpenDay(RPCRequest request) {
            // When no cashier name is given, a fixed default literal is printed as the cashier.
            string cashierName = request.IsProvided("cashierName")
                ? request.GetString("cashierName")
                : "Кассир";
            // The flag is false unless it is both provided and true. Its effect on an already open
            // shift is decided inside OpenShift.
            bool ignoreOpenShift = request.IsProvided("ignoreOpenShift") && request.GetBool("ignoreOpenShift");

            try {
                // The out record from OpenShift is not returned to the caller, so a successful
                // call adds nothing to the response.
                FnRecord lastCommand = null;
                GetFiscalModule(true)
                    .OpenShift(cashierName, ignoreOpenShift, new PrintOptions(request), out lastCommand);
            } catch (FiscalCoreException e) {
                throw new RPCException(e);
            }
        }


        [RPCMethod(MethodName = "closeDay")]
        public void CloseDay(RPCRequest request) {
            string cashierName = request.IsProvided("cashierName")
                ? request.GetString("cashierName")
                : "Кассир";
            // This follows the same provided-and-true rule as ignoreOpenShift in openDay.
            bool ignoreClosedShift =
                request.IsProvided("ignoreClosedShift") && request.GetBool("ignoreClosedShift");

            try {
                FnRecord lastCommand;
                string[] bitmaps = GetFiscalModule(true)
                    .CloseShift(cashierName, ignoreClosedShift, new PrintOptions(request), out lastCommand);

                // The bitmaps key appears in the response only when the module returned an array,
                // so clients must treat it as optional.
                if (bitmaps != null) {
                    request.Put("bitmaps", bitmaps);
                }
            } catch (FiscalCoreException e) {
                throw new RPCException(e);
            }
        }


        [RPCMethod(MethodName = "printXReport")]
        public void PrintXReport(RPCRequest request) {
            try {
                // The last logic record from the report is discarded. Only the bitmaps, if any, go
                // back to the caller.
                STLVField lastLogicRecord;
                string[] bitmaps = GetFiscalModule(true)
                    .PrintXReport(new PrintOptions(request), out lastLogicRecord);

                if (bitmaps != null) {
                    request.Put("bitmaps", bitmaps);
                }
            } catch (FiscalCoreException e) {
                throw new RPCException(e);
            }
        }

        [RPCMethod(MethodName = "printCashierReport")]
        public void PrintCashierReport(RPCRequest request) {
            // Dates are parsed with AssumeLocal, so a string without an offset is read as local
            // time. A missing parameter leaves the bound null for PrintCashierReport to interpret.
            DateTime? startDate = request.IsProvided("startDate")
                ? Helper.parseDate(request.GetString("startDate"), DateTimeStyles.AssumeLocal)
                : null;
            DateTime? endDate = request.IsProvided("endDate")
                ? Helper.parseDate(request.GetString("endDate"), DateTimeStyles.AssumeLocal)
                : null;
            // An absent userId is passed as 0, and its meaning is left to PrintCashierReport.
            long userId = request.IsProvided("userId") ? request.GetLong("userId") : 0;

            try {
                string[] bitmaps = GetFiscalModule(true).PrintCashierReport(new PrintOptions(request), startDate, endDate, userId);

                // As in closeDay, bitmaps are added only when the module returned them.
                if (bitmaps != null) {
                    request.Put("bitmaps", bitmaps);
                }
            } catch (FiscalCoreException e) {
                throw new RPCException(e);
            }
        }
    }
}
