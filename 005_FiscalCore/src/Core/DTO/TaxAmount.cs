/*
 * Holds a tax rate together with an amount that callers add to over time.
 */
using FiscalCore.Core.Commons;
using System.Numerics;

namespace FiscalCore.Core.DTO
{
    public class TaxAmount
    {
        public TaxAmount(TaxRate rate, BigInteger amount)
        {
            Rate = rate;
            Amount = amount;
        }

        /// <summary>
        /// Ставка
        /// </summary>
        public TaxRate Rate { get; set; }

        /// <summary>
        /// Сумма, скопленная к данному моменту
        /// </summary>
        public BigInteger Amount { get; set; }

        /// <summary>
        /// Adds the given amount to the running total; a negative amount lowers it.
        /// </summary>
        public void AddTotal(BigInteger amount)
        {
            Amount += amount;
        }
    }
}
