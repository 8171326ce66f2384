/*
 * Builds the text of the fiscal printouts and hands it to the fiscal module's printer. These
 * include registration, shift, X/Z, totals, inspector and cashier reports, receipts, payment
 * slips, cash-in/cash-out slips, self-test and warning notices. Most methods join tab-separated
 * label/value lines and ##LOGO##, ##BIG## and ##LINE## markers into one string, then call
 * Printer.PrintText. Values come from the FN record's TLV fields, the registration data and the
 * module's cash register. Receipts instead run an XML template against a dictionary of named
 * objects. PrintZXBlock is shared by the X, Z, totals and close-FM reports, and carries a running
 * total through a ref argument.
 */
using System;
using System.Collections.Generic;
using Commons.Fiscal;
using Commons.Utils;
using FiscalCore.Core.Commons;
using FiscalCore.Core.FN;
using FiscalCore.Core.Bills;
using System.Numerics;
using FiscalCore.Core.DTO;
using FiscalCore.Utils;
using Newtonsoft.Json.Linq;
using System.Linq;
using FiscalCore.Core.Printer.Templates.Blocks;
using FiscalCore.Core.Printer.Templates.Xml;

namespace FiscalCore.Core.Printer
{
    /// <summary>
    /// Has only static methods and no fields, so each call gets all its state from the module,
    /// record, bill and registration arguments it is passed.
    /// </summary>
    public class DocumentTemplates
    {
        /// <summary>
        /// Lists the stored templates as JSON, optionally filtered by category, sorted by category
        /// and then by id so the order is stable between calls.
        /// </summary>
        public static JArray GetTemplates(string categoryId = null)
        {
            return new JArray(
                from t in Templates.Xml.TemplateProcessor.GetTemplates(categoryId)
                orderby t.Category, t.Id
                select t.ToJson()
            );
        }

        /// <summary>
        /// Passes null as the third argument to TemplateProcessor.GetTemplate, so only the category
        /// and id pick the template.
        /// </summary>
        public static JObject GetTemplate(string categoryId, string templateId)
        {
            return Templates.Xml.TemplateProcessor.GetTemplate(categoryId, templateId, null).ToJson();
        }

        /// <summary>
        /// Forwards the DTO unchanged to the template processor, which does the storing.
        /// </summary>
        public static void SetTemplate(PrintTemplateDTO template)
        {
            Templates.Xml.TemplateProcessor.SetTemplate(template);
        }

        /// <summary>
        /// External fiscal module wrappers always report "2.0"; any other module reports its own
        /// FFDVersion, formatted by ToFfdVersion.
        /// </summary>
        private static string GetFFDVersion(BaseFiscalModuleWrapper fiscalModule)
        {
            return fiscalModule is IExternalFiscalModuleWrapper ? "2.0" : fiscalModule.FFDVersion.ToFfdVersion();
        }

        /// <summary>
        /// Prints the registration report from the FN registration record. Each GetTLV used here
        /// must find its field; a missing tag makes .Value fail. The casts to byte and uint unbox
        /// the stored value, so the TLV must hold exactly that type or an InvalidCastException is
        /// thrown.
        /// </summary>
        public static void PrintRegistrationReport(BaseFiscalModuleWrapper fiscalModule, FnRecord record, RegistrationData registrationData)
        {
            FiscalCore core = fiscalModule.FiscalCore;

            string str = "##LOGO##\n" +
                "\tОТЧЁТ О РЕГИСТРАЦИИ\t\n" +
                "Место расчётов\t" + registrationData.Place + "\n" +
                "ИНН\t" + record.GetTLV(FnTag.SenderTIN).Value + "\n" +
                "Пользователь\t" + record.GetTLV(FnTag.SenderDesignation).Value + "\n" +
                "Наименование субъекта\t" + registrationData.CompanyName + "\n" +
                "Системы налогообложения: ";

            // A record may carry several TaxSystemList fields; each is turned into a name and
            // printed on its own line under the heading.
            foreach (TLVField f in record.GetTLVs(FnTag.TaxSystemList))
            {
                str += core.GetTaxSystemName((byte)f.Value) + "\n";
            }

            str += "Признаки предмета расчёта: ";

            // FilterFlags fields are handled like the tax systems: one calculation-type name per
            // field, one line each.
            foreach (TLVField f in record.GetTLVs(FnTag.FilterFlags))
            {
                str += core.GetCalcTypeName((byte)f.Value) + "\n";
            }

            // The fiscal memory expiration date comes from the live module state, not from the
            // record, so it shows the state at print time.
            str +=
                "ТИП ОБЪЕКТА ПРЕДПРИНИМАТЕЛЬСТВА: " + core.GetBusinessTypeName((uint)record.GetTLV(FnTag.TypeOfObject).Value) + "\n" +
                "ВИД ДЕЯТЕЛЬНОСТИ: " + core.GetServiceTypeName((uint)record.GetTLV(FnTag.TypeOfActivity).Value) + "\n" +
                "УГНС " + core.GetTaxDepartmentName((uint)record.GetTLV(FnTag.UtilityDomain).Value) + "\n" +
                "Адрес расчётов " + registrationData.Address + "\n" +
                "РН ККМ\t" + record.GetTLV(FnTag.DeviceNumber).Value + "\n" +
                "ДАТА ИСТЕЧЕНИЯ ФМ\t" + Helper.dateToString(fiscalModule.GetState().ExpirationDate) + "\n" +
                "Версия ККМ\t" + core.ModelVersion + "\n" +
                "Версия ФФД\t" + GetFFDVersion(fiscalModule) + "\n" +
                "Версия ПО\t" + fiscalModule.ServiceVersion + "\n" +
                "ЗН ККМ\t" + registrationData.SerialNumber + "\n" +
                "Кассир\t" + record.GetTLV(FnTag.Designation).Value + "\n" +
                "Дата Время\t" + Helper.dateToString((DateTime)record.GetTLV(FnTag.DateTime).Value) + "\n" +
                "ФМ\t" + record.GetTLV(FnTag.FMNumber).Value + "\n" +
                "ФД\t" + record.GetTLV(FnTag.DocumentNumber).Value + "\n" +
                "ФПД " + Helper.GetFPDString(record.GetTLV(FnTag.FiscalSignature).Data) + "\n";

            // Printed under the "KKMRegistration" document tag; nothing is saved on the module for
            // this report.
            fiscalModule.Printer.PrintText(0, str, "KKMRegistration");
        }

        /// <summary>
        /// Same layout as the registration report, with three differences: a two-line heading, a
        /// short date for the FM expiration, and a line listing the reasons for the change.
        /// </summary>
        public static void PrintReregistrationReport(BaseFiscalModuleWrapper fiscalModule, FnRecord record, RegistrationData registrationData)
        {
            FiscalCore core = fiscalModule.FiscalCore;

            string str = "##LOGO##\n" +
                            "\tОТЧЁТ ОБ ИЗМЕНЕНИИ\t\n" +
                            "\tПАРАМЕТРОВ РЕГИСТРАЦИИ\t\n" +
                            "Место расчётов\t" + registrationData.Place + "\n" +
                            "ИНН\t" + record.GetTLV(FnTag.SenderTIN).Value + "\n" +
                            "Пользователь\t" + record.GetTLV(FnTag.SenderDesignation).Value + "\n" +
                            "Наименование субъекта\t" + registrationData.CompanyName + "\n" +
                            "Системы налогообложения: ";

            foreach (TLVField f in record.GetTLVs(FnTag.TaxSystemList))
            {
                str += core.GetTaxSystemName((byte)f.Value) + "\n";
            }

            str += "Признаки предмета расчёта: ";

            foreach (TLVField f in record.GetTLVs(FnTag.FilterFlags))
            {
                str += core.GetCalcTypeName((byte)f.Value) + "\n";
            }

            // SufficientReason is read with Convert.ToUInt32 rather than an unboxing cast, so any
            // numeric type stored in the TLV works. GetReregistrationReasons turns the value into
            // the printed reason text.
            str +=
                "ТИП ОБЪЕКТА ПРЕДПРИНИМАТЕЛЬСТВА: " + core.GetBusinessTypeName((uint)record.GetTLV(FnTag.TypeOfObject).Value) + "\n" +
                "ВИД ДЕЯТЕЛЬНОСТИ: " + core.GetServiceTypeName((uint)record.GetTLV(FnTag.TypeOfActivity).Value) + "\n" +
                "УГНС " + core.GetTaxDepartmentName((uint)record.GetTLV(FnTag.UtilityDomain).Value) + "\n" +
                "Адрес расчётов " + registrationData.Address + "\n" +
                "РН ККМ\t" + record.GetTLV(FnTag.DeviceNumber).Value + "\n" +
                "ДАТА ИСТЕЧЕНИЯ ФМ\t" + Helper.dateToStringShort(fiscalModule.GetState().ExpirationDate) + "\n" +
                core.GetReregistrationReasons(Convert.ToUInt32(record.GetTLV(FnTag.SufficientReason).Value)) + "\n" +
                "Версия ККМ\t" + core.ModelVersion + "\n" +
                "Версия ФФД\t" + GetFFDVersion(fiscalModule) + "\n" +
                "Версия ПО\t" + fiscalModule.ServiceVersion + "\n" +
                "ЗН ККМ\t" + registrationData.SerialNumber + "\n" +
                "Кассир\t" + record.GetTLV(FnTag.Designation).Value + "\n" +
                "Дата Время\t" + Helper.dateToString((DateTime)record.GetTLV(FnTag.DateTime).Value) + "\n" +
                "ФМ\t" + record.GetTLV(FnTag.FMNumber).Value + "\n" +
                "ФД\t" + record.GetTLV(FnTag.DocumentNumber).Value + "\n" +
                "ФПД " + Helper.GetFPDString(record.GetTLV(FnTag.FiscalSignature).Data) + "\n";

            fiscalModule.Printer.PrintText(0, str, "KKMReregistration");
        }

        /// <summary>
        /// Builds and prints the shift-opening report and returns whatever PrintText produces for
        /// the requested output. The license expiration line comes from the module at print time.
        /// </summary>
        public static string[] PrintOpenShiftReport(BaseFiscalModuleWrapper fiscalModule, FnRecord record, RegistrationData registrationData, string additionalData, Printer.Receipts.PrintOutput output)
        {
            FiscalCore core = fiscalModule.FiscalCore;
            // The serial number line is left out for external fiscal modules. The place of
            // calculations comes from the record's PlaceOfCalculations TLV, not from the
            // registration data as in the other reports.
            string str = "##LOGO##\n" +
                "\tОТЧЁТ ОБ ОТКРЫТИИ СМЕНЫ\t\n" +
                (fiscalModule is IExternalFiscalModuleWrapper ? "" : "ЗН ККМ\t" + registrationData.SerialNumber + "\n") +
                "Наименование субъекта\t" + registrationData.CompanyName + "\n" +
                "Кассир\t" + record.GetTLV(FnTag.Designation).Value + "\n" +
                "Адрес расчётов " + registrationData.Address + "\n" +
                "Место расчётов\t" + record.GetTLV(FnTag.PlaceOfCalculations).Value + "\n" +
                "Дата Время\t" + Helper.dateToString((DateTime)record.GetTLV(FnTag.DateTime).Value) + "\n" +
                "Версия ФФД\t" + GetFFDVersion(fiscalModule) + "\n" +
                "Версия ПО\t" + fiscalModule.ServiceVersion + "\n" +
                "Лицензия активна до\t" + Helper.dateToStringShort(fiscalModule.GetLicenseExpirationDate()) + "\n" +
                "Смена " + record.GetTLV(FnTag.SessionNumber).Value + "\tРН ККМ " + record.GetTLV(FnTag.DeviceNumber).Value + "\n" +
                "ИНН " + record.GetTLV(FnTag.SenderTIN).Value + "\tФМ " + record.GetTLV(FnTag.FMNumber).Value + "\n" +
                "ФД\t" + record.GetTLV(FnTag.DocumentNumber).Value + "\n" +
                "ФПД\t" + Helper.GetFPDString(record.GetTLV(FnTag.FiscalSignature).Data) + "\n";
            // Optional extra text is appended after two blank lines in big font; null or empty
            // text adds nothing.
            if (!String.IsNullOrEmpty(additionalData))
                str += "\n\n##BIG##\t" + additionalData + "\t";

            // The document is saved as the last open-shift report before printing, so it is kept
            // even if the printer call then throws.
            fiscalModule.SaveLastOpenShiftReport(record, new PrinterDocumentDTO(0, str));
            return fiscalModule.Printer.PrintText(0, str, "openShift", output);
        }

        /// <summary>
        /// Prints the emergency-mode notice followed by the license description. Any exception from
        /// the printer is caught and logged under "Printer", so a failed printout never reaches the
        /// caller.
        /// </summary>
        public static void PrintFiscalModuleBlocked(BaseFiscalModuleWrapper fiscalModule, string debtValue, string licenseDescValue)
        {
            try
            {
                string mesage = "##LOGO##\n##BIG##\tККМ в аварийном режиме, обратитесь в ЦТО\t\n";

                fiscalModule.Printer.PrintText(0, mesage + licenseDescValue, "ficalModuleBlocked");
            }
            catch (Exception e)
            {
                fiscalModule.FiscalCore.Logger.Log("Printer", e);
            }
        }

        /// <summary>
        /// Prefixes the caller's message with the logo and a big "blocked" heading. As in the other
        /// notice methods, printer errors are logged instead of rethrown.
        /// </summary>
        public static void PrintFiscalModuleBlocked(BaseFiscalModuleWrapper fiscalModule, string message)
        {
            try
            {
                // The concatenation always yields a non-null string, even when message is null,
                // because null concatenates as empty.
                message = "##LOGO##\n" + "##BIG##\t" + "ККМ заблокирована!" + "\t\n" + message;
                fiscalModule.Printer.PrintText(0, message ?? "", "ficalModuleBlocked");
            }
            catch (Exception e)
            {
                fiscalModule.FiscalCore.Logger.Log("Printer", e);
            }
        }

        /// <summary>
        /// The caller's message is upper-cased into the big heading line. A null message throws
        /// inside the try and ends up in the log instead of being printed.
        /// </summary>
        public static void PrintLicenseExpiringMessage(BaseFiscalModuleWrapper fiscalModule, string message, string licenseDescValue)
        {
            try
            {
                fiscalModule.Printer.PrintText(0, "##LOGO##\n" + "##BIG##\t" + message.ToUpper() + "\t\n" + licenseDescValue, "licenseExpiring");
            }
            catch (Exception e)
            {
                fiscalModule.FiscalCore.Logger.Log("Printer", e);
            }
        }

        /// <summary>
        /// Fixed "no license" heading plus the license description, printed under the
        /// "licenseExpired" tag.
        /// </summary>
        public static void PrintLicenseExpiredMessage(BaseFiscalModuleWrapper fiscalModule, string licenseDescValue)
        {
            try
            {
                fiscalModule.Printer.PrintText(0, "##LOGO##\n" + "##BIG##\t" + "ЛИЦЕНЗИЯ ОТСУТСТВУЕТ, ОБРАТИТЕСЬ В ЦТО" + "\t\n" + licenseDescValue, "licenseExpired");
            }
            catch (Exception e)
            {
                fiscalModule.FiscalCore.Logger.Log("Printer", e);
            }
        }

        /// <summary>
        /// Uses the same "licenseExpired" document tag as the missing-license notice, with a
        /// different heading.
        /// </summary>
        public static void PrintLicenseVersionExpiredMessage(BaseFiscalModuleWrapper fiscalModule, string licenseDescValue)
        {
            try
            {
                fiscalModule.Printer.PrintText(0, "##LOGO##\n" + "##BIG##\t" + "ВЕРСИЯ ПО УСТАРЕЛА, ОБРАТИТЕСЬ В ЦТО" + "\t\n" + licenseDescValue, "licenseExpired");
            }
            catch (Exception e)
            {
                fiscalModule.FiscalCore.Logger.Log("Printer", e);
            }
        }

        /// <summary>
        /// Returns one "НЕОБН. СУММА" line for a child of source whose tag equals tag, or an empty
        /// string when no child matches. The amount comes from that child's Amount TLV, cast to
        /// BigInteger.
        /// </summary>
        private static string PrintTotalBlock(BaseFiscalModuleWrapper fiscalModule, FnTag tag, STLVField source, ref BigInteger total)
        {
            string opName = "";
            bool add = false;
            switch (tag)
            {
                case FnTag.SaleAmounts:
                    opName = "ПРОД.";
                    add = true;
                    break;
                case FnTag.RefundSaleAmounts:
                    opName = "ВОЗ. ПРОД.";
                    break;
                case FnTag.PurchaseAmounts:
                    opName = "ПОК.";
                    break;
                case FnTag.RefundPurchaseAmounts:
                    opName = "ВОЗ. ПОК.";
                    add = true;
                    break;
            }

            string str = String.Empty;
            // Every matching child overwrites str, so when several share the tag only the last one
            // is printed.
            foreach (IBinaryField f in source.Fields)
            {
                if (f.Tag == tag)
                {
                    str = "НЕОБН. СУММА " + opName + "\t" + Helper.toMoneyPrintable((BigInteger)((STLVField)f).GetTLV(FnTag.Amount).Value);
                }
            }

            return str;
        }

        /// <summary>
        /// Formats one operation block (sales, sale refunds, purchases or purchase refunds) from
        /// the ZX or totals STLV and folds its Amount into total. Only the first child with a
        /// matching tag is used. If none exists, or its Count is zero, a single "КОЛ. ЧЕКОВ ... 0"
        /// line is returned and total is left unchanged.
        /// </summary>
        private static string PrintZXBlock(BaseFiscalModuleWrapper fiscalModule, FnTag tag, STLVField source, ref BigInteger total)
        {
            FiscalCore core = fiscalModule.FiscalCore;
            // The useTotalCounters global preference decides whether total is a plain sum of all
            // four blocks or a signed balance. It defaults to false when the preference is not
            // set.
            bool useTotalCounters = core.GlobalPreferences.GetBool("useTotalCounters", false);
            string opName = "";
            bool add = false;
            // Sales and purchase refunds are the blocks that add to the signed balance; sale
            // refunds and purchases leave add false and subtract. A tag outside these four leaves
            // opName empty and add false.
            switch (tag)
            {
                case FnTag.SaleAmounts:
                    opName = "ПРОД.";
                    add = true;
                    break;
                case FnTag.RefundSaleAmounts:
                    opName = "ВОЗ. ПРОД.";
                    break;
                case FnTag.PurchaseAmounts:
                    opName = "ПОК.";
                    break;
                case FnTag.RefundPurchaseAmounts:
                    opName = "ВОЗ. ПОК.";
                    add = true;
                    break;
            }

            foreach (IBinaryField f in source.Fields)
            {
                if (f.Tag == tag)
                {
                    STLVField stlv = (STLVField)f;
                    // The Count TLV must hold a uint. A zero count returns right away, so the
                    // cash, advance and postpayment lines and the total update are skipped.
                    if ((uint)stlv.GetTLV(FnTag.Count).Value == 0)
                        return "КОЛ. ЧЕКОВ " + opName + "\t0";

                    string str = "КОЛ. ЧЕКОВ " + opName + "\t" + stlv.GetTLV(FnTag.Count).Value.ToString() + "\n" +
                            "СУМ. " + opName + "всего\t" + Helper.toMoneyPrintable(stlv.GetTLV(FnTag.Amount).Value) + "\n";
                    // Only the presence of CashAmount is checked before NoCashAmount is read as
                    // well, so a block with a cash figure must also carry the cashless figure.
                    if (stlv.HasField(FnTag.CashAmount))
                        str += "СУМ. " + opName + "НАЛ.\t" + Helper.toMoneyPrintable(stlv.GetTLV(FnTag.CashAmount).Value) + "\n" +
                             "СУМ. " + opName + "БЕЗН.\t" + Helper.toMoneyPrintable(stlv.GetTLV(FnTag.NoCashAmount).Value) + "\n";


                    // Missing advance or postpayment fields print as a literal 0 instead of being
                    // left out, so every non-empty block has the same set of lines.
                    if (stlv.HasField(FnTag.Advance))
                        str += "СУМ. " + opName + "ПРЕДОП.\t" + Helper.toMoneyPrintable(stlv.GetTLV(FnTag.Advance).Value) + "\n";
                    else
                        str += "СУМ. " + opName + "ПРЕДОП.\t" + "0" + "\n";

                    // The postpayment line has no trailing newline; the callers add "\n" after
                    // each block.
                    if (stlv.HasField(FnTag.PostpaymentAmount))
                        str += "СУМ. " + opName + "ПОСТОП.\t" + Helper.toMoneyPrintable(stlv.GetTLV(FnTag.PostpaymentAmount).Value);
                    else
                        str += "СУМ. " + opName + "ПОСТОП.\t" + "0";

                    STLVField vatBlock = stlv.GetSTLV(FnTag.VatResult);

                    // Example with sales 1000, sale refunds 200, purchases 300 and purchase
                    // refunds 50. With useTotalCounters the four calls add every amount:
                    // 1000+200+300+50 = 1550. Without it they give 1000-200-300+50 = 550.
                    if (useTotalCounters)
                    {
                        total += (BigInteger)stlv.GetTLV(FnTag.Amount).Value;
                    }
                    else
                    {
                        // Amount is cast to BigInteger here, so the TLV must hold a BigInteger.
                        // The zero-count path above never reaches this cast.
                        total = add ? total + (BigInteger)stlv.GetTLV(FnTag.Amount).Value : total - (BigInteger)stlv.GetTLV(FnTag.Amount).Value;
                    }

                    return str;
                }
            }

            // Reached when source has no child with this tag; the output then matches the
            // zero-count case.
            return "КОЛ. ЧЕКОВ " + opName + "\t0";
        }

        /// <summary>
        /// Builds the X report from the current shift's ZX record and returns the printer output.
        /// Blocks are printed in a fixed order: sales, sale refunds, purchases, purchase refunds.
        /// The cash section and the optional non-resettable totals follow.
        /// </summary>
        public static string[] PrintXReport(BaseFiscalModuleWrapper fiscalModule, STLVField record, STLVField totalsRecord, RegistrationData registrationData, string additionalData, Printer.Receipts.PrintOutput output)
        {
            FiscalCore core = fiscalModule.FiscalCore;
            // The four operation blocks sit inside the ZXReportBlock STLV; the shift-level fields
            // (session, device, FM number, counts) are read from record itself.
            STLVField zxBlock = record.GetSTLV(FnTag.ZXReportBlock);

            string str = "\tПРОМЕЖУТОЧНЫЙ ОТЧЁТ\t\n" +
                    "##BIG##\tX-отчёт\t\n" +
                    "ВСЕГО ЧЕКОВ\t" + zxBlock.GetTLV(FnTag.AllDocumentsCount).Value.ToString() + "\n" +
                    "##LINE##\n";
            // A fresh total for this report's four blocks; PrintTotalsInternal keeps its own
            // separate total for the non-resettable section.
            BigInteger totalSum = BigInteger.Zero;

            str += PrintZXBlock(fiscalModule, FnTag.SaleAmounts, zxBlock, ref totalSum) + "\n" +
                "##LINE##\n" +
                PrintZXBlock(fiscalModule, FnTag.RefundSaleAmounts, zxBlock, ref totalSum) + "\n" +
                "##LINE##\n" +
                PrintZXBlock(fiscalModule, FnTag.PurchaseAmounts, zxBlock, ref totalSum) + "\n" +
                "##LINE##\n" +
                PrintZXBlock(fiscalModule, FnTag.RefundPurchaseAmounts, zxBlock, ref totalSum) + "\n";

            // Used only for non-external modules, which show operation counts as well as amounts
            // for cash-in and cash-out.
            CashRegister cashRegister = fiscalModule.CashRegister;

            str += "##LINE##\n" +
                "ОБЩАЯ ИТОГ. СУММА\t=" + Helper.toMoneyPrintable(totalSum) + "\n";

            str += "##LINE##\n";

            IExternalFiscalModuleWrapper exFiscalModule = fiscalModule as IExternalFiscalModuleWrapper;

            // External modules show only amounts, with no operation counts, for cash-in, cash-out
            // and cash on hand.
            if(exFiscalModule != null) {
                str += "ВНЕСЕНИЕ\t=" + Helper.toMoneyPrintable(exFiscalModule.DepositedAmount) + "\n" +
                "ВЫПЛАТЫ\t=" + Helper.toMoneyPrintable(exFiscalModule.WithdrawnAmount) + "\n" +
                "НАЛИЧНЫЕ В КАССЕ\t=" + Helper.toMoneyPrintable(exFiscalModule.Cash) + "\n";
            } else {
                str += "ВНЕСЕНИЕ\t" + cashRegister.DepositOperations.ToString() + "\t=" + Helper.toMoneyPrintable(cashRegister.DepositedAmount) + "\n" +
                "ВЫПЛАТЫ\t " + cashRegister.WithdrawOperations.ToString() + "\t=" + Helper.toMoneyPrintable(cashRegister.WithdrawnAmount) + "\n" +
                "НАЛИЧНЫЕ В КАССЕ\t=" + Helper.toMoneyPrintable(cashRegister.Cash) + "\n";
            }

            // Section counter lines are read live from the module here. The Z report instead takes
            // them as a string from its caller.
            str += PrintCountersData(fiscalModule);

            // The non-resettable counters section appears only when the caller passes a totals
            // record; null skips it.
            if(totalsRecord != null)
            {
                str += "##LINE##\n" +
                    "\tНЕОБНУЛЯЕМЫЕ СЧЁТЧИКИ\t\n" +
                    PrintTotalsInternal(fiscalModule, totalsRecord);
            }

            if (!String.IsNullOrEmpty(additionalData))
                str += "##LINE##\n" + additionalData + "\n";

            // The X report is stamped with the core's current time, not a time from the record, so
            // reprinting gives a new timestamp.
            DateTime now = core.Now;
            str += "##LINE##\n" +
                (fiscalModule is IExternalFiscalModuleWrapper ? "" : "ЗН ККМ\t" + registrationData.SerialNumber + "\n") +
                "ИНН\t" + registrationData.UserTIN + "\n" +
                "Наименование субъекта\t" + registrationData.CompanyName + "\n" +
                "Место расчётов\t" + registrationData.Place + "\n" +
                "Адрес расчётов " + registrationData.Address + "\n";
            // Defaults to the Unix timestamp of now. When the record carries a FiscalSignature
            // TLV, that field's bytes, formatted by GetFPDString, are used instead.
            string timestamp = Helper.toUnixTimestamp(now).ToString();
            TLVField tsField = record.GetTLV(FnTag.FiscalSignature);
            // This TLV is optional here, unlike in the Z and registration reports, where
            // FiscalSignature is read without a null check.
            if (tsField != null)
            {
                timestamp = Helper.GetFPDString(tsField.ToBytes());
            }

            str += "Дата Время\t" + Helper.dateToString(now) + "\n" +
                    "Системы налогообложения: " + core.GetTaxSystemNames(registrationData.TaxSystems) + "\n" +
                    "ЧЕКОВ ЗА СМЕНУ\t" + record.GetTLV(FnTag.ZXDocuments).Value.ToString() + "\n" +
                    "ФД за смену\t" + record.GetTLV(FnTag.FDCount).Value.ToString() + "\n" +
                    "Версия ФФД\t" + GetFFDVersion(fiscalModule) + "\n" +
                    "Версия ПО\t" + fiscalModule.ServiceVersion + "\n" +
                    (fiscalModule is IExternalFiscalModuleWrapper ? "" : "ФПД\t" + timestamp + "\n") +
                    "Смена " + record.GetTLV(FnTag.SessionNumber).Value.ToString() + "\tРН ККМ " + record.GetTLV(FnTag.DeviceNumber).Value.ToString() + "\n" +
                    "ИНН " + registrationData.UserTIN + "\tФМ " + record.GetTLV(FnTag.FMNumber).Value.ToString();

            // Printed under the "xReport" tag. Unlike the Z report, nothing is saved on the
            // module.
            return fiscalModule.Printer.PrintText(0, str, "xReport", output, false, false);
        }

        /// <summary>
        /// Prints the non-resettable totals from record. An optional title line goes under the
        /// fixed heading. The footer takes the registration number and FM number from the module
        /// and registration data, not from the record.
        /// </summary>
        public static string[] PrintTotalsReport(BaseFiscalModuleWrapper fiscalModule, STLVField record, RegistrationData registrationData, string title, Printer.Receipts.PrintOutput output)
        {
            FiscalCore core = fiscalModule.FiscalCore;

            string str = "\tПРОМЕЖУТОЧНЫЙ ИТОГОВЫЙ ОТЧЁТ\t\n";
            if (!String.IsNullOrEmpty(title))
                str += "\t" + title + "\t\n";
            // Expects record to contain an FnTotalsBlock STLV; see PrintTotalsInternal.
            str += PrintTotalsInternal(fiscalModule, record);

            DateTime now = core.Now;
            str += "##LINE##\n" +
                (fiscalModule is IExternalFiscalModuleWrapper ? "" : "ЗН ККМ\t" + registrationData.SerialNumber + "\n") +
                "ИНН\t" + registrationData.UserTIN + "\n" +
                "Наименование субъекта\t" + registrationData.CompanyName + "\n" +
                "Место расчётов\t" + registrationData.Place + "\n" +
                "Адрес расчётов " + registrationData.Address + "\n";
            // No fiscal signature exists for this report, so the "ФПД" line always shows the Unix
            // timestamp of the current time. External modules omit the line.
            string timestamp = Helper.toUnixTimestamp(now).ToString();

            str += "Дата Время\t" + Helper.dateToString(now) + "\n" +
                    "Системы налогообложения: " + core.GetTaxSystemNames(registrationData.TaxSystems) + "\n" +
                    "Версия ФФД\t" + GetFFDVersion(fiscalModule) + "\n" +
                    "Версия ПО\t" + fiscalModule.ServiceVersion + "\n" +
                    (fiscalModule is IExternalFiscalModuleWrapper ? "" : "ФПД\t" + timestamp + "\n") +
                    "РН ККМ " + registrationData.RegistrationNumber + "\n" +
                    "ИНН " + registrationData.UserTIN + "\tФМ " + fiscalModule.FiscalMemoryNumber;
            
            // The last two arguments match those of the X report and the other report-style
            // printouts.
            return fiscalModule.Printer.PrintText(0, str, "totalsReport", output, false, false);
        }

        /// <summary>
        /// Prints historical totals grouped by item, one section per item, with an optional date
        /// heading and a line per operation type. A non-empty title replaces the default heading
        /// instead of adding to it.
        /// </summary>
        public static string[] PrintInspectorReport(BaseFiscalModuleWrapper fiscalModule, List<Reports.HistoricalDocumentReportItem> items, RegistrationData registrationData, string title, Printer.Receipts.PrintOutput output)
        {
            FiscalCore core = fiscalModule.FiscalCore;

            string str = "\tОТЧЁТ ИНСПЕКТОРА\t";
            if (!String.IsNullOrEmpty(title))
                str = "\t" + title + "\t";

            
            // An empty item list gives just the heading followed by the footer.
            foreach (Reports.HistoricalDocumentReportItem item in items)
            {
                str += "\n##LINE##\n";
                if (item.Date.HasValue)
                    str += "\t" + Helper.dateToStringShort(item.Date.Value) + "\t\n";
                // Reset for each item, so the shift heading is printed again at the start of every
                // item's section. A leading entry with shift number 0 gets no heading because it
                // equals the starting value.
                long lastShiftNumber = 0;
                foreach(Reports.HistoricalDocumentTotals t in item.Totals)
                {
                    // Consecutive totals from the same shift share one heading; the heading is
                    // printed only when ShiftNumber changes from the previous entry.
                    if(lastShiftNumber != t.ShiftNumber)
                    {
                        str += "Ауысым/Смена" + "\t" + t.ShiftNumber.ToString() + "\n";
                        lastShiftNumber = t.ShiftNumber;
                    }

                    string opName = String.Empty;
                    // A type outside the four handled cases leaves opName empty, and the line then
                    // starts with the tab.
                    switch (t.Type)
                    {
                        case Reports.HistoricalDocumentType.SALE:
                            opName = "ПРОДАЖА";
                            break;
                        case Reports.HistoricalDocumentType.SALE_RETURN:
                            opName = "ВОЗВРАТ ПРОДАЖИ";
                            break;
                        case Reports.HistoricalDocumentType.PURCHASE:
                            opName = "ПОКУПКА";
                            break;
                        case Reports.HistoricalDocumentType.PURCHASE_RETURN:
                            opName = "ВОЗВРАТ ПОКУПКИ";
                            break;
                    }

                    // Operation types with no documents print "<name> 0". Otherwise the cash and
                    // cashless lines appear only when above zero, and the total always appears.
                    if(t.TotalCount > 0)
                    {
                        str += opName + "\t" + t.TotalCount.ToString() + "\n";
                        if(t.CashAmount > 0)
                        {
                            str += "НАЛИЧНЫМИ\t=" + Helper.toMoneyPrintable(t.CashAmount) + "\n";
                        }
                        if(t.CashlessAmount > 0)
                        {
                            str += "БЕЗНАЛИЧНЫМИ\t=" + Helper.toMoneyPrintable(t.CashlessAmount) + "\n";
                        }
                        str += "ВСЕГО\t=" + Helper.toMoneyPrintable(t.TotalAmount) + "\n";
                    } else {
                        str += opName + "\t0\n";
                    }
                }
            }


            // The footer uses bilingual labels; like the other reports, it omits the serial number
            // line for external modules.
            DateTime now = core.Now;
            str += "##LINE##\n" +
                (fiscalModule is IExternalFiscalModuleWrapper ? "" : "M3H/ЗНМ\t" + registrationData.SerialNumber + "\n") +
                registrationData.CompanyName + "\t" + registrationData.Place + "\n" +
                registrationData.Address + "\n";

            str += "Дата Время\t" + Helper.dateToString(now) + "\n" +
                    "Версия ФФД\t" + GetFFDVersion(fiscalModule) + "\n" +
                    "Версия ПО\t" + fiscalModule.ServiceVersion + "\n" +
                    "Код ККМ/КГД " + registrationData.RegistrationNumber + "\n" +
                    "ЖСН (БСН)/ИИН (БИН)\t" + registrationData.UserTIN + "\n" +
                    "ИНК\t" + fiscalModule.FiscalMemoryNumber;

            return fiscalModule.Printer.PrintText(0, str, "inspectorReport", output, false, false);
        }

        /// <summary>
        /// Prints per-cashier operation totals for the report period, numbering cashiers from 1.
        /// Each cashier gets one line per operation type with count and amount.
        /// </summary>
        public static string[] PrintCashierReport(BaseFiscalModuleWrapper fiscalModule, CashierReport report, RegistrationData registrationData, Printer.Receipts.PrintOutput output)
        {
            FiscalCore core = fiscalModule.FiscalCore;

            string str = "\tОТЧЁТ ПО КАССИРАМ\t\n";
            str += Helper.dateToString(report.StartDate) + " - " + Helper.dateToString(report.EndDate) + "\n\n";
            // Incremented before use, so the first cashier is numbered 1.
            int i = 0;

            foreach(CashierReportItemDto item in report.Items)
            {
                i++;
                str += "##LINE##\n" + i + ". " + item.Name + "\n";
                foreach(CashierOperationsDto op in item.Operations)
                {
                    // Starts from the enum name, so any operation type not covered by the switch
                    // is still printed under that name.
                    string opName = op.OperationType.ToString();
                    switch (op.OperationType)
                    {
                        case Reports.HistoricalDocumentType.SALE:
                            opName = "ПРОДАЖИ";
                            break;
                        case Reports.HistoricalDocumentType.SALE_RETURN:
                            opName = "ВОЗВРАТЫ ПРОДАЖ";
                            break;
                        case Reports.HistoricalDocumentType.PURCHASE:
                            opName = "ПОКУПКИ";
                            break;
                        case Reports.HistoricalDocumentType.PURCHASE_RETURN:
                            opName = "ВОЗВРАТЫ ПОКУПОК";
                            break;
                    }
                    
                    // The count is printed as is; no zero-count filtering is done here, unlike the
                    // inspector report.
                    str += opName + "\t" + op.Count + "\t=" + Helper.toMoneyPrintable(op.Amount) + "\n";
                }
            }

            DateTime now = core.Now;
            str += "##LINE##\n" +
                (fiscalModule is IExternalFiscalModuleWrapper ? "" : "ЗН ККМ\t" + registrationData.SerialNumber + "\n") +
                "ИНН\t" + registrationData.UserTIN + "\n" +
                "Наименование субъекта\t" + registrationData.CompanyName + "\n" +
                "Место расчётов\t" + registrationData.Place + "\n" +
                "Адрес расчётов " + registrationData.Address + "\n";
            string timestamp = Helper.toUnixTimestamp(now).ToString();

            str += "Дата Время\t" + Helper.dateToString(now) + "\n" +
                    "Системы налогообложения: " + core.GetTaxSystemNames(registrationData.TaxSystems) + "\n" +
                    "Версия ФФД\t" + GetFFDVersion(fiscalModule) + "\n" +
                    "Версия ПО\t" + fiscalModule.ServiceVersion + "\n" +
                    (fiscalModule is IExternalFiscalModuleWrapper ? "" : "ФПД\t" + timestamp + "\n") +
                    "РН ККМ " + registrationData.RegistrationNumber + "\n" +
                    "ИНН " + registrationData.UserTIN + "\tФМ " + fiscalModule.FiscalMemoryNumber;

            return fiscalModule.Printer.PrintText(0, str, "totalsReport", output, false, false);
        }

        /// <summary>
        /// Formats the non-resettable totals in the same way as the X/Z body. It reads the
        /// FnTotalsBlock STLV from record, prints the all-documents count, the four operation
        /// blocks and their combined total. The returned text has no heading of its own.
        /// </summary>
        private static string PrintTotalsInternal(BaseFiscalModuleWrapper fiscalModule, STLVField record)
        {
            STLVField zxBlock = record.GetSTLV(FnTag.FnTotalsBlock);

            string str = "ВСЕГО ЧЕКОВ\t" + zxBlock.GetTLV(FnTag.AllDocumentsCount).Value.ToString() + "\n" +
                    "##LINE##\n";
            // Local to this call, so the totals section's combined sum never mixes with the
            // enclosing report's shift sum.
            BigInteger totalSum = BigInteger.Zero;

            str += PrintZXBlock(fiscalModule, FnTag.SaleAmounts, zxBlock, ref totalSum) + "\n" +
                "##LINE##\n" +
                PrintZXBlock(fiscalModule, FnTag.RefundSaleAmounts, zxBlock, ref totalSum) + "\n" +
                "##LINE##\n" +
                PrintZXBlock(fiscalModule, FnTag.PurchaseAmounts, zxBlock, ref totalSum) + "\n" +
                "##LINE##\n" +
                PrintZXBlock(fiscalModule, FnTag.RefundPurchaseAmounts, zxBlock, ref totalSum) + "\n";

            str += "##LINE##\n" +
                "ОБЩАЯ ИТОГ. СУММА\t=" + Helper.toMoneyPrintable(totalSum) + "\n";

            return str;
        }

        /// <summary>
        /// Returns a "СЧЁТЧИКИ СЕКЦИЙ" section with one "name = value" line per section counter, or
        /// an empty string when the module has no counters.
        /// </summary>
        public static string PrintCountersData(BaseFiscalModuleWrapper fiscalModule)
        {
            string str = String.Empty;
            // Counters must not be null; an empty array is the case that produces no section.
            if (fiscalModule.SectionCounterWrapper.Counters.Length > 0)
            {
                str = "##LINE##\n" + 
                    "СЧЁТЧИКИ СЕКЦИЙ:\n";
                foreach (Counters.SectionCounter counter in fiscalModule.SectionCounterWrapper.Counters)
                {
                    str += counter.Name + "\t=" + Helper.decimalToMoneyString(counter.GetValue()) + "\n";
                }
            }
            return str;
        }                

        /// <summary>
        /// Builds, saves and prints the Z (shift close) report from the closing FN record. It also
        /// calls CloseShift on the cash register, and returns the printer output. The section
        /// counter text and the payment-shift messages come from the caller as ready-made strings.
        /// </summary>
        public static string[] PrintZReport(BaseFiscalModuleWrapper fiscalModule, FnRecord record, STLVField totalsRecord, RegistrationData registrationData, Printer.Receipts.PrintOutput output, string countersData, string paymentShiftMessages, string additionalData)
        {
            FiscalCore core = fiscalModule.FiscalCore;
            // The four operation blocks come from the record's ZXReportBlock; the combined total
            // follows the same useTotalCounters rule as in the X report.
            STLVField zxBlock = record.GetSTLV(FnTag.ZXReportBlock);

            string str = "##LOGO##\n" +
                    "\tОТЧЁТ О ЗАКРЫТИИ СМЕНЫ\t\n" +
                    "##BIG##\tZ-отчёт\t\n" +
                    "ВСЕГО ЧЕКОВ\t" + zxBlock.GetTLV(FnTag.AllDocumentsCount).Value.ToString() + "\n" +
                    "##LINE##\n";
            BigInteger totalSum = BigInteger.Zero;

            str += PrintZXBlock(fiscalModule, FnTag.SaleAmounts, zxBlock, ref totalSum) + "\n" +
                "##LINE##\n" +
                PrintZXBlock(fiscalModule, FnTag.RefundSaleAmounts, zxBlock, ref totalSum) + "\n" +
                "##LINE##\n" +
                PrintZXBlock(fiscalModule, FnTag.PurchaseAmounts, zxBlock, ref totalSum) + "\n" +
                "##LINE##\n" +
                PrintZXBlock(fiscalModule, FnTag.RefundPurchaseAmounts, zxBlock, ref totalSum) + "\n";

            // Cash figures are read from the register before CloseShift runs below, so the report
            // shows the shift's deposits, withdrawals and cash as they stood before closing.
            CashRegister cashRegister = fiscalModule.CashRegister;

            str += "##LINE##\n" +
                "ОБЩАЯ ИТОГ. СУММА\t=" + Helper.toMoneyPrintable(totalSum) + "\n";
            
            str += "##LINE##\n";

            IExternalFiscalModuleWrapper exFiscalModule = fiscalModule as IExternalFiscalModuleWrapper;

            if (exFiscalModule != null)
            {
                str += "ВНЕСЕНИЕ\t=" + Helper.toMoneyPrintable(exFiscalModule.DepositedAmount) + "\n" +
                "ВЫПЛАТЫ\t=" + Helper.toMoneyPrintable(exFiscalModule.WithdrawnAmount) + "\n" +
                "НАЛИЧНЫЕ В КАССЕ\t=" + Helper.toMoneyPrintable(exFiscalModule.Cash) + "\n";
            } else
            {
                str += "ВНЕСЕНИЕ\t" + cashRegister.DepositOperations.ToString() + "\t=" + Helper.toMoneyPrintable(cashRegister.DepositedAmount) + "\n" +
                    "ВЫПЛАТЫ\t " + cashRegister.WithdrawOperations.ToString() + "\t=" + Helper.toMoneyPrintable(cashRegister.WithdrawnAmount) + "\n" +
                    "НАЛИЧНЫЕ В КАССЕ\t=" + Helper.toMoneyPrintable(cashRegister.Cash) + "\n";
            }

            // Appended as given; the caller is expected to have built it, for example with
            // PrintCountersData, and it may be empty.
            str += countersData;

            if (totalsRecord != null)
            {
                str += "##LINE##\n" +
                    "\tНЕОБНУЛЯЕМЫЕ СЧЁТЧИКИ\t\n" +
                    PrintTotalsInternal(fiscalModule, totalsRecord);
            }

            if (!String.IsNullOrEmpty(additionalData))
                str += "##LINE##\n" + additionalData + "\n";

            str += "##LINE##\n" +
                (fiscalModule is IExternalFiscalModuleWrapper ? "" : "ЗН ККМ\t" + registrationData.SerialNumber + "\n") +
                "Наименование субъекта\t" + registrationData.CompanyName + "\n" +
                "Место расчётов\t" + registrationData.Place + "\n" +
                "Адрес расчётов " + registrationData.Address + "\n";
            str += "Кассир\t" + record.GetTLV(FnTag.Designation).Value.ToString() + "\n";
            str += "Дата Время\t" + Helper.dateToString((DateTime)record.GetTLV(FnTag.DateTime).Value) + "\n"
                + "Системы налогообложения: " + core.GetTaxSystemNames(registrationData.TaxSystems) + "\n"
                + "ЧЕКОВ ЗА СМЕНУ\t" + record.GetTLV(FnTag.ZXDocuments).Value.ToString() + "\n"
                + "ФД за смену\t" + record.GetTLV(FnTag.FDCount).Value.ToString() + "\n"
                + "Версия ФФД\t" + GetFFDVersion(fiscalModule) + "\n"
                + "Версия ПО\t" + fiscalModule.ServiceVersion + "\n"
                + "Смена " + record.GetTLV(FnTag.SessionNumber).Value.ToString() + "\tРН ККМ " + record.GetTLV(FnTag.DeviceNumber).Value.ToString() + "\n"
                + "ИНН " + registrationData.UserTIN + "\tФМ " + record.GetTLV(FnTag.FMNumber).Value.ToString() + "\n"
                + "ФД\t" + record.GetTLV(FnTag.DocumentNumber).Value.ToString() + "\n"
                + "ФПД\t" + Helper.GetFPDString(record.GetTLV(FnTag.FiscalSignature).Data) + "\n";

            // Closes the cash register's shift using the session number and closing time from the
            // record. The returned text is appended to the report only for non-external modules.
            string closeShiftResult = cashRegister.CloseShift((uint)record.GetTLV(FnTag.SessionNumber).Value, (DateTime)record.GetTLV(FnTag.DateTime).Value);
            // For external modules the close still runs, but its message is dropped from the
            // printout.
            if(!String.IsNullOrEmpty(closeShiftResult) && !(fiscalModule is IExternalFiscalModuleWrapper))
            {
                str += "\n\n" + closeShiftResult;
            }

            // Payment-shift messages are appended after two blank lines when present.
            if(!String.IsNullOrEmpty(paymentShiftMessages))
            {
                str += "\n\n" + paymentShiftMessages;
            }

            // Saved as the last Z report before printing, so the stored copy exists even when
            // printing then fails.
            fiscalModule.SaveLastZReport(record, new PrinterDocumentDTO(0, str));
            return fiscalModule.Printer.PrintText(0, str, "closeShift", output);
        }

        /// <summary>
        /// Prints the fiscal memory closing report. It uses the cumulative FnTotalsBlock of the
        /// closing record instead of a shift ZX block, so the four operation blocks show lifetime
        /// counters.
        /// </summary>
        public static void PrintCloseFNReport(BaseFiscalModuleWrapper fiscalModule, FnRecord record, RegistrationData registrationData)
        {
            FiscalCore core = fiscalModule.FiscalCore;
            // totalSum is accumulated by PrintZXBlock but not printed anywhere in this report.
            STLVField zxBlock = record.GetSTLV(FnTag.FnTotalsBlock);

            string str = "##LOGO##\n" +
                    "\tОТЧЁТ О ЗАКРЫТИИ ФМ\t\n" +
                    "\tСчётчики итогов ФМ\t\n" +
                    "ВСЕГО ЧЕКОВ\t" + zxBlock.GetTLV(FnTag.AllDocumentsCount).Value.ToString() + "\n" +
                    "##LINE##\n";
            BigInteger totalSum = BigInteger.Zero;

            str += PrintZXBlock(fiscalModule, FnTag.SaleAmounts, zxBlock, ref totalSum) + "\n" +
                "##LINE##\n" +
                PrintZXBlock(fiscalModule, FnTag.RefundSaleAmounts, zxBlock, ref totalSum) + "\n" +
                "##LINE##\n" +
                PrintZXBlock(fiscalModule, FnTag.PurchaseAmounts, zxBlock, ref totalSum) + "\n" +
                "##LINE##\n" +
                PrintZXBlock(fiscalModule, FnTag.RefundPurchaseAmounts, zxBlock, ref totalSum) + "\n";

            // Unlike the shift reports, the serial number line appears here for every module type,
            // external included.
            str += "##LINE##\n" +
                "Адрес расчётов " + registrationData.Address + "\n" +
                "Место расчётов\t" + registrationData.Place + "\n" +
                "Кассир\t" + record.GetTLV(FnTag.Designation).Value.ToString() + "\n" +
                "ЗН ККМ\t" + registrationData.SerialNumber + "\n" +
                "ДАТА ИСТЕЧЕНИЯ ДЕЙСТВИЯ ФМ\n" + Helper.dateToStringShort(fiscalModule.GetState().ExpirationDate) + "\n";

            str += "Наименование субъекта\t" + registrationData.CompanyName + "\n" +
                "Системы налогообложения: " + core.GetTaxSystemNames(registrationData.TaxSystems) + "\n" +
                "Дата Время\t" + Helper.dateToString((DateTime)record.GetTLV(FnTag.DateTime).Value) + "\n" +
                "Версия ФФД\t" + GetFFDVersion(fiscalModule) + "\n" +
                "Версия ПО\t" + fiscalModule.ServiceVersion + "\n" +
                "Смена " + record.GetTLV(FnTag.SessionNumber).Value.ToString() + "\tРН ККМ " + record.GetTLV(FnTag.DeviceNumber).Value.ToString() + "\n" +
                "ИНН " + registrationData.UserTIN + "\tФМ " + record.GetTLV(FnTag.FMNumber).Value.ToString() + "\n" +
                "ФД\t" + record.GetTLV(FnTag.DocumentNumber).Value.ToString() + "\n" +
                "ФПД " + Helper.GetFPDString(record.GetTLV(FnTag.FiscalSignature).Data) + "\n";

            fiscalModule.Printer.PrintText(0, str, "closeFN");
        }

        /// <summary>
        /// Prints a sales receipt. It attaches the FN record's per-item fiscal data and tax totals
        /// to the bill, works out the net markup or discount, and renders the chosen receipt
        /// template. It then saves the result as the last document, opens the drawer when cash was
        /// paid, and prints the configured number of copies. The first copy's printer output is
        /// returned.
        /// </summary>
        public static string[] PrintReceipt(BaseFiscalModuleWrapper fiscalModule, FnRecord record, Bill bill, RegistrationData registrationData, string logo, Printer.Receipts.PrintOutput output, bool isOfflineMode, bool addToLastDocuments)
        {
            int i = 0;
            // Each OperationData child of the record is paired with the bill item at the same
            // position. The record must list operations in bill order, and no more of them than
            // there are items.
            foreach (IBinaryField opField in record.Fields)
            {
                if (opField.Tag == FnTag.OperationData)
                {
                    bill.Items[i].Fiscal = (STLVField)opField;
                    i++;
                }
            }
            bill.Fiscal = record;
            // Assumes the record has a VatResults STLV, which GetTaxItems walks without a null
            // check.
            bill.TaxItems = GetTaxItems(fiscalModule.FiscalCore, record.GetSTLV(FnTag.VatResults));

            // Markups and discounts across items are netted into one figure. For example, markups
            // of 500 and discounts of 800 give diff = -300, so TotalMarkup is 0 and TotalDiscount
            // is 300. Equal sums leave both at 0.
            long diff = bill.Items.Sum(t => (long)t.Markup) - bill.Items.Sum(t => (long)t.Discount);
            bill.TotalMarkup = diff > 0 ? diff : 0;
            bill.TotalDiscount = diff < 0 ? -diff : 0;

            // Bitmap and PDF outputs count as image output; this changes the print settings and,
            // further down, limits printing to a single copy.
            bool isImage = output.Type == Printer.Receipts.ReceiptOutputTypeEnum.Bitmaps ||
                output.Type == Printer.Receipts.ReceiptOutputTypeEnum.Pdf;
            PrintSettings printSettings = new PrintSettings(fiscalModule.Printer, isImage);
            PrintData printData = new PrintData(logo);

            // AdditionalData is used without a null check, so every bill reaching this method
            // needs one.
            JObject jobj = bill.AdditionalData;
            // Template choice order: the bill's own "template" entry, then the module's
            // "printerBillTemplate" preference, then the global one, then an empty string. The
            // result is trimmed.
            string template = (jobj.TryGetValue("template", out JToken template_) ? template_.ToString() : fiscalModule.Preferences.GetString("printerBillTemplate", 
                fiscalModule.FiscalCore.GlobalPreferences.GetString("printerBillTemplate", String.Empty)))?.Trim();
            
            // A blank or missing name falls back to "default".
            if (String.IsNullOrEmpty(template)) {
                template = "default";
            }
            
            // The template is loaded from the "receipts" category; "default" is passed along as
            // the last argument.
            DocumentPrintBlock rngRootBlock = TemplateProcessor.LoadTemplate("receipts", template, "default");

            // These keys are the names the template blocks can refer to; renaming a key breaks any
            // template that uses it.
            Dictionary<string, Object> objectDictionary = new Dictionary<string, Object>
            {
                { "bill", bill },
                { "additionalData", jobj },
                { "fiscal", record },
                { "regData", registrationData },
                { "fiscalCore", fiscalModule.FiscalCore },
                { "fiscalModule", fiscalModule },
                { "printSettings", printSettings },
                { "printData", printData },
            };
            // Produces the final printable rows; printData is in the dictionary too, so the
            // template can fill it while processing.
            var preparedBlock = rngRootBlock.Process(objectDictionary, fiscalModule);

            // Saved before the cash drawer and printing steps, so the last-document record exists
            // even if printing fails.
            bill.PrintDocumentDTO = new PrinterDocumentDTO(preparedBlock, printData);
            fiscalModule.SaveLastDocument(record, bill);

            // The drawer is considered only when the bill includes a cash payment; OpenCashDrawer
            // also checks the useCashDrawer preference.
            if (bill.GetCash() > BigInteger.Zero)
            {
                OpenCashDrawer(fiscalModule);
            }

            // receiptCopies counts extra copies. The module preference comes first, then the
            // global one, default 0. Adding 1 and taking the maximum with 1 gives 0→1 copy and 2→3
            // copies, and any negative setting gives 1.
            int copies = Math.Max(fiscalModule.Preferences.GetInt("receiptCopies", fiscalModule.FiscalCore.GlobalPreferences.GetInt("receiptCopies", 0)) + 1, 1);

            // Image outputs produce exactly one rendering, whatever the copies setting.
            if (isImage)
                copies = 1;

            if (copies > 1)
                fiscalModule.Logger.Log("Printing " + (copies - 1) + " copies of receipt");

            string[] result = null;
            // All copies print from the same preparedBlock.Rows list; copies after the first use
            // the "receipt_clone" document tag.
            for (int j = 0; j < copies; j++)
            {
                // The duplicate marker is inserted into the shared row list itself, before the
                // rows are printed again.
                if (j > 0)
                    preparedBlock.Rows.InsertRange(0, PrintRow.Parse("\tДУБЛИКАТ\t"));
                string[] copyResult = fiscalModule.Printer.PrintRows(preparedBlock.Rows, j == 0 ? "receipt" : "receipt_clone", printData, output, false);
                // Only the first copy's output is kept and returned; later copies' results are
                // discarded.
                if (result == null)
                    result = copyResult;
            }

            return result;
        }

        /// <summary>
        /// Opens the cash drawer when useCashDrawer is enabled (module preference first, then
        /// global, default false) and the printer has a drawer. Drawer errors are logged and
        /// swallowed, so a stuck drawer never stops the printout that follows.
        /// </summary>
        private static void OpenCashDrawer(BaseFiscalModuleWrapper fiscalModule)
        {
            PreferenceStorage preferences = fiscalModule.Preferences;
            PrinterHelper printer = fiscalModule.Printer;
            bool useCashDrawer = preferences.GetBool("useCashDrawer", fiscalModule.FiscalCore.GlobalPreferences.GetBool("useCashDrawer", false));
            if (useCashDrawer)
            {
                Hardware.ICashDrawerPrinter cashDrawer = printer.CashDrawer;
                // No drawer attached counts as nothing to do, not as an error.
                if (cashDrawer == null)
                {
                    return;
                }
                // Deposit and withdrawal call this before printing, so a drawer failure must not
                // throw there.
                try
                {
                    fiscalModule.Logger.Log("Openining cash drawer");
                    cashDrawer.OpenCashDrawer();
                }
                catch (Exception e)
                {
                    fiscalModule.Logger.Log("CashDrawer", e);
                }
            }
        }

        /// <summary>
        /// Prints a short payment slip: document number, type, date and total paid, with optional
        /// header and middle text from the bill's AdditionalData. The slip is saved as the last
        /// document only when addToLastDocuments is true.
        /// </summary>
        public static string[] PrintPayment(BaseFiscalModuleWrapper fiscalModule, FnRecord fnRecord, Bill bill, string logo, Printer.Receipts.PrintOutput output, bool addToLastDocuments)
        {
            PrintData printData = new PrintData(logo);
            string additionalTexts = String.Empty;

            // Leading and trailing CR/LF are trimmed from the middle text, which is placed after a
            // separator line.
            if (bill.AdditionalData.ContainsKey("middleText"))
            {
                additionalTexts = "\n##LINE##\n" + Helper.getString(bill.AdditionalData, "middleText").Trim(new char[] { '\r', '\n' });
            }

            // The header text is prepended ahead of the middle text with its own separator. For
            // example, header "A" and middle "B" give "A\n##LINE##\n\n##LINE##\nB".
            if (bill.AdditionalData.ContainsKey("headerText"))
            {
                additionalTexts = Helper.getString(bill.AdditionalData, "headerText").Trim(new char[] { '\n', '\r' }) + "\n##LINE##\n" + additionalTexts;
            }

            // Format order: {0} document number, {2} receipt type and {3} date as centred lines,
            // then "Сумма" with {1}, the total paid, and finally {4}, the extra texts.
            String strContent = String.Format("##LOGO##\n\tДокумент #{0}\t\n\t{2}\t\n\t{3}\t\nСумма\t{1}\n{4}",
                fnRecord.GetTLV(FnTag.DocumentNumber).Value, Helper.toMoneyString(bill.GetTotalPaid()), bill.RecTypeString, bill.Date, additionalTexts);

            // With addToLastDocuments false the slip is printed but nothing is stored on the
            // module or the bill.
            if (addToLastDocuments)
            {
                bill.PrintDocumentDTO = new PrinterDocumentDTO(0, strContent);
                fiscalModule.SaveLastDocument(fnRecord, bill);
            }

            // Parsed with PrintRow.Parse and printed as rows, so the ## markers work just as in
            // PrintText.
            return fiscalModule.Printer.PrintRows(PrintRow.Parse(strContent), "payment", printData, output, false);
        }

        /// <summary>
        /// Turns the VatResults STLV into TaxValue entries in field order, one per nested VatValue
        /// (VAT) or TaxItem (ST) block. Plain TLV children and other nested tags are skipped.
        /// </summary>
        private static List<TaxValue> GetTaxItems(FiscalCore fiscalCore, STLVField source)
        {
            List<TaxValue> sums = new List<TaxValue>();
            foreach (IBinaryField f in source.Fields)
            {
                // Only nested STLV blocks carry a rate and a sum; top-level TLV fields in
                // VatResults are ignored.
                if (f is TLVField) continue;
                STLVField stlv = (STLVField)f;
                TLVField taxTLV;
                BigInteger sum = BigInteger.Zero;
                // Only VatValue and TaxItem blocks produce entries; any other STLV tag adds
                // nothing.
                switch (stlv.Tag)
                {
                    case FnTag.VatValue:
                        // The rate type TLV must hold a byte. A missing VatSum leaves the sum at
                        // zero, so the rate is still listed.
                        TaxRate tr1 = fiscalCore.GetTaxRate(TaxType.VAT, (byte)stlv.GetTLV(FnTag.VatType).Value);
                        taxTLV = stlv.GetTLV(FnTag.VatSum);
                        if (taxTLV != null)
                        {
                            sum = taxTLV.Value.parseBigInteger();
                        }
                        sums.Add(new TaxValue(tr1, sum));
                        break;
                    // The same pattern for other taxes: TaxType picks an ST rate, and TaxSum
                    // defaults to zero when absent.
                    case FnTag.TaxItem:
                        TaxRate tr2 = fiscalCore.GetTaxRate(TaxType.ST, (byte)stlv.GetTLV(FnTag.TaxType).Value);
                        taxTLV = stlv.GetTLV(FnTag.TaxSum);
                        if (taxTLV != null)
                        {
                            sum = taxTLV.Value.parseBigInteger();
                        }
                        sums.Add(new TaxValue(tr2, sum));
                        break;
                }
            }
            return sums;
        }

        /// <summary>
        /// Prints a self-test page with the service mode, the readiness and registration details of
        /// the current fiscal module, and the IPv4 addresses of active network interfaces.
        /// Initialisation failures are caught and reported on the page instead of thrown, so the
        /// page prints even on an unconfigured service.
        /// </summary>
        public static void PrintSelfTest(FiscalCore fiscalCore, bool printTestQr = false)
        {
            string testData = "##LOGO##\n\tОтчёт автотестирования\t\n##LINE##\nРежим\t" + fiscalCore.BaseFiscalModule.Mode + "\n";
            // Starts with the core's printer and switches to the module's printer once a module is
            // found.
            PrinterHelper printer = fiscalCore.Printer;
            try
            {
                // Errors from initialisation drop into the catch below, which prints the "not
                // ready" text in place of the registration block.
                fiscalCore.InitializeIfNeeded();

                // No fiscal module at all is treated as an error case, through the exception
                // below.
                BaseFiscalModuleWrapper fiscalModule = fiscalCore.FiscalModules.Length > 0 ? fiscalCore.CurrentFiscalModule : null;
                if (fiscalModule != null)
                {
                    printer = fiscalModule.Printer;
                    RegistrationData regData = fiscalModule.RegistrationData;

                    string fiscalReadyString = "\tГотов к работе\t\n" +
                            "Дата Время\t" + Helper.dateToString(fiscalCore.Now) + "\n" +
                            "ЗН ККМ\t" + regData.SerialNumber + "\n" +
                            "ИНН\t" + regData.UserTIN + "\n" +
                            "РН ККМ\t" + regData.RegistrationNumber + "\n" +
                            "ФМ\t" + fiscalModule.FiscalMemoryNumber;
                    string fiscalModuleTestData = fiscalModule.GetSelfTestData();
                    if (!String.IsNullOrEmpty(fiscalModuleTestData))
                    {
                        fiscalReadyString += "\n" + fiscalModuleTestData;
                    }
                    testData += fiscalReadyString;
                }
                else
                {
                    // Thrown only to reach the shared "not ready" handling; its message is not
                    // printed because it is not a FiscalCoreException.
                    throw new Exception("No registration found");
                }
            }
            catch (Exception ex)
            {
                // Only a FiscalCoreException's message is added to the page; other exceptions go
                // to the console only.
                Console.WriteLine(ex);
                // Not ready
                testData += "Фискальный сервис запущен, но не готов, требуется настройка/регистрация.";

                FiscalCoreException fex = ex as FiscalCoreException;
                if (fex != null)
                {
                    testData += "\n" + fex.Message;
                }
            }

            // NIC
            testData += "\n##LINE##\nIP: ";

            // Interfaces are sorted fastest first, with loopback and interfaces not up filtered
            // out. The IP line therefore lists addresses from the fastest active interface
            // downward.
            IEnumerable<System.Net.NetworkInformation.NetworkInterface> os_networkInterfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .OrderByDescending(c => c.Speed)
                .Where(c => c.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback && 
                    c.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up);
            foreach (var item in os_networkInterfaces)
            {
                var props = item.GetIPProperties();
                
                // Only the first IPv4 address of each interface is printed; interfaces without one
                // add no line.
                System.Net.IPAddress ip4 = props.UnicastAddresses.Where(c => c.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    .Select(c => c.Address)
                    .FirstOrDefault();

                if (ip4 != null)
                {
                    testData += $"{ip4}\n";
                }
            }

            // When requested, a QR marker with a fixed address is appended so QR printing can be
            // checked; the flag is also passed on to PrintText.
            if (printTestQr)
            {
                testData += "\n##QR##https://vendor.example/";
            }
            // Always printed to paper, whatever output the other reports use.
            printer.PrintText(0, testData, "selfTest", new Printer.Receipts.PrintOutput { Type = Printer.Receipts.ReceiptOutputTypeEnum.Paper }, printTestQr, false);
        }

        /// <summary>
        /// Prints the cash deposit slip and saves it as the last deposit. The cash on hand is read
        /// from cashRegister as given, so the caller must have applied the deposit already if the
        /// slip is to include it. The shift number comes from the module state.
        /// </summary>
        public static void PrintDeposit(BaseFiscalModuleWrapper fiscalModule, CashRegister cashRegister, BigInteger amount, DateTime date)
        {
            string contentSection = "##BIG##\tЧек внесения в кассу\t\n";
            FiscalModuleStateDTO fiscalModuleState = fiscalModule.GetState();

            RegistrationData regData = fiscalModule.RegistrationData;
            contentSection += "ВНЕСЕНИЕ\t=" + Helper.toMoneyPrintable(amount) + "\n" +
                "НАЛИЧНЫЕ В КАССЕ\t=" + Helper.toMoneyPrintable(cashRegister.Cash) + "\n" +
                "Дата Время\t" + Helper.dateToString(date) + "\n" +
                (fiscalModule is IExternalFiscalModuleWrapper ? "" : "ЗН ККМ\t" + regData.SerialNumber + "\n") +
                "ИНН\t" + regData.UserTIN + "\n" +
                "РН ККМ\t" + regData.RegistrationNumber + "\n" +
                "ФМ\t" + fiscalModule.FiscalMemoryNumber + "\n" +
                "Наименование субъекта\t" + regData.CompanyName + "\n" +
                "Смена\t" + fiscalModuleState.ShiftNumber.ToString() + "\n";

            // Saved before the drawer opens and the slip prints, so the saved copy exists even if
            // printing fails.
            fiscalModule.SaveLastDeposit(date, amount, new PrinterDocumentDTO(0, contentSection));

            // The drawer opens before printing; OpenCashDrawer logs its own failures instead of
            // throwing.
            OpenCashDrawer(fiscalModule);
            fiscalModule.Printer.PrintText(0, contentSection, "deposit");
        }

        /// <summary>
        /// Builds the cash withdrawal slip. When returnString is true it returns the text without
        /// saving or printing. Otherwise it saves the slip as the last withdrawal, prints it and
        /// returns null.
        /// </summary>
        public static string PrintWithdrawal(BaseFiscalModuleWrapper fiscalModule, CashRegister cashRegister, BigInteger amount, uint shiftNumber, DateTime date, string printData, bool returnString)
        {
            string contentSection = "##BIG##\tЧек выплаты из кассы\t\n";
            RegistrationData regData = fiscalModule.RegistrationData;
            // Extra caller text gets a trailing separator and is placed between the amount and the
            // cash-on-hand line; empty text adds nothing.
            if (!String.IsNullOrEmpty(printData))
            {
                printData += "\n##LINE##\n";
            }
            contentSection += "ВЫПЛАТА\t=" + Helper.toMoneyPrintable(amount) + "\n" +
                printData +
                "НАЛИЧНЫЕ В КАССЕ\t=" + Helper.toMoneyPrintable(cashRegister.Cash) + "\n" +
                "Дата Время\t" + Helper.dateToString(date) + "\n" +
                (fiscalModule is IExternalFiscalModuleWrapper ? "" : "ЗН ККМ\t" + regData.SerialNumber + "\n") +
                "ИНН\t" + regData.UserTIN + "\n" +
                "РН ККМ\t" + regData.RegistrationNumber + "\n" +
                "ФМ\t" + fiscalModule.FiscalMemoryNumber + "\n" +
                "Наименование субъекта\t" + regData.CompanyName + "\n" +
                "Смена\t" + shiftNumber.ToString() + "\n";

            // The drawer is opened in both modes, including when only the text is returned.
            OpenCashDrawer(fiscalModule);
            // In string mode nothing is saved on the module, so recording and printing the slip
            // falls to the caller.
            if (returnString)
            {
                return contentSection;
            }
            else
            {
                fiscalModule.SaveLastWithdrawal(date, amount, new PrinterDocumentDTO(0, contentSection));
                fiscalModule.Printer.PrintText(0, contentSection, "withdrawal");
                return null;
            }
        }

        /// <summary>
        /// Prints the offline-mode notice with a null document tag; any printer error is logged
        /// instead of rethrown.
        /// </summary>
        public static void PrintOfflineMessage(BaseFiscalModuleWrapper fiscalModule)
        {
            try
            {
                fiscalModule.Printer.PrintText(0, "ККМ перешла в автономный режим", null);
            }
            catch(Exception e)
            {
                fiscalModule.Logger.Log(e);
            }
        }
    }
}
