/*
 * Supplies the machine's local clock as the current time; time synchronization is not supported
 * and always throws.
 */
using System;
using Commons.Utils;

namespace FiscalCore.Utils.DateTimeProviders
{
    public class LocalDateTimeProvider : IDateTimeProvider
    {
        public DateTime Now => DateTime.Now;

        public void SynchronizeTime(out DateTime dateTime, out string service)
        {
            throw new FiscalCoreException(FiscalErrorEnum.ServerError, "Синхронизация времени через интернет выключена");
        }

        public void Dispose()
        {

        }
    }
}
