/*
 * A snapshot of a fiscal module's shift state. It holds the module, whether a shift is open and an
 * expiration date, and derives the shift number and the shift-expired flag on demand.
 */
using System;

namespace FiscalCore.Core.DTO
{
    public class FiscalModuleStateDTO
    {
        public BaseFiscalModuleWrapper FiscalModule { get; }

        public bool ShiftOpened { get; }

        /// <summary>
        /// If the constructor received no shift number, the first read calls GetShiftNumber on the
        /// module and caches the result, so later reads do not call the module again.
        /// </summary>
        public uint ShiftNumber => shiftNumber ?? (shiftNumber = this.FiscalModule.GetShiftNumber()).Value;

        public DateTime ShiftOpenedDate { get; set; }

        /// <summary>
        /// A shift counts as expired only while open, once the current time is past the open date
        /// plus SHIFT_EXPIRATION_DAYS days minus one second.
        /// </summary>
        public bool ShiftExpired => ShiftOpened && ShiftOpenedDate.AddDays(global::Commons.Const.SHIFT_EXPIRATION_DAYS).AddSeconds(-1) < FiscalModule.FiscalCore.Now;

        public DateTime ExpirationDate { get; }

        private uint? shiftNumber;

        public FiscalModuleStateDTO(BaseFiscalModuleWrapper fiscalModule, bool shiftOpened, DateTime expirationDate, uint? shiftNumber = null)
        {
            this.shiftNumber = shiftNumber;
            FiscalModule = fiscalModule;
            ShiftOpened = shiftOpened;
            ExpirationDate = expirationDate;

            // The open date is looked up even when shiftOpened is false.
            ShiftOpenedDate = global::FiscalCore.Utils.SystemTimeHelper.GetOpenShiftDate(FiscalModule);
        }
    }
}
