/*
 * BillItem shortens item names, and InternalReceiptQueue stays disabled, for modules implementing
 * this.
 */
using System.Numerics;

namespace FiscalCore.Core {
  public interface IExternalFiscalModuleWrapper {
    BigInteger DepositedAmount { get; }
    BigInteger WithdrawnAmount { get; }
    BigInteger Cash { get; }
  }
}
