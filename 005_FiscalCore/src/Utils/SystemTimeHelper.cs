/*
 * Records, in the module's preferences, the Unix time of the last document and of the last shift
 * opening. It checks requested times against those records: a time may never precede the last
 * document. With shift validation, a time more than a day after the shift opened requires the
 * module to process the expired shift. Every read and write of these records happens under one
 * shared lock.
 */
using Commons.Utils;
using FiscalCore.Core;
using System;

namespace FiscalCore.Utils
{
    public static class SystemTimeHelper
    {
        private static readonly object timeLock = new object();

        /// <summary>
        /// Per-thread flag set while ProcessExpiredShift runs. The lock is re-entrant for the same
        /// thread, so validation called from inside that processing reaches the check again.
        /// </summary>
        [ThreadStatic] private static bool processingExpiredShift = false;

        public static void SetDocumentTime(BaseFiscalModuleWrapper fiscalModule, DateTime date, bool isOpenShift)
        {
            lock (timeLock)
            {
                // Times are stored as Unix timestamps and read back through GetLong with a cast to
                // uint.
                fiscalModule.Preferences.Set("lastDocumentTime", Helper.toUnixTimestamp(date));
                if (isOpenShift)
                    fiscalModule.Preferences.Set("lastShiftTime", Helper.toUnixTimestamp(date));
            }
        }

        public static void ValidateDateTime(BaseFiscalModuleWrapper fiscalModule, bool validateOpenShift)
        {
            ValidateDateTime(fiscalModule, fiscalModule.FiscalCore.Now, validateOpenShift);
        }

        public static DateTime GetOpenShiftDate(BaseFiscalModuleWrapper fiscalModule)
        {
            // A missing key reads as 0 and is converted like any other timestamp.
            return Helper.unixTimestampToDate((uint)fiscalModule.Preferences.GetLong("lastShiftTime", 0L));
        }

        public static void ValidateDateTime(BaseFiscalModuleWrapper fiscalModule, DateTime dateTime, bool validateOpenShift)
        {
            lock (timeLock)
            {
                DateTime current = Helper.unixTimestampToDate((uint)fiscalModule.Preferences.GetLong("lastDocumentTime", 0L));
                if (current > dateTime)
                {
                    throw new FiscalCoreException(FiscalErrorEnum.ERROR_PARAMETER, "Дата в запросе не может быть меньше " + Helper.dateToString(current) + ", проверьте дату и время");
                }
                if (validateOpenShift)
                {
                    DateTime t1;
                    DateTime t = GetOpenShiftDate(fiscalModule);
                    // Example: a shift opened at 10:00:00 on day 1 gives a limit of 09:59:59 on
                    // day 2. Any later time triggers ProcessExpiredShift, and a false result
                    // throws TIMEOUT.
                    t = t.AddDays(1);
                    t1 = t.AddSeconds(-1);

                    if (dateTime > t1)
                    {
                        // A nested call made while the expired shift is being processed skips
                        // the check, and leaves the flag to the outer call.
                        if (processingExpiredShift)
                            return;

                        try
                        {
                            processingExpiredShift = true;
                            if (!fiscalModule.ProcessExpiredShift())
                                throw new FiscalCoreException(FiscalErrorEnum.TIMEOUT, "Смена не может превышать 24 часа");
                        }
                        finally
                        {
                            processingExpiredShift = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes both stored times so later validation starts from timestamp 0. Errors are
        /// printed and not rethrown.
        /// </summary>
        public static void ResetDocumentTime(BaseFiscalModuleWrapper fiscalModule)
        {
            lock (timeLock)
            {
                try
                {
                    fiscalModule.Preferences.Remove("lastDocumentTime");
                    fiscalModule.Preferences.Remove("lastShiftTime");

                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }
        }
    }
}
