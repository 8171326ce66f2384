/*
 * Source of the current time that can synchronise and report which service it used.
 */
using System;

namespace FiscalCore.Utils.DateTimeProviders {
  public interface IDateTimeProvider : IDisposable {
    DateTime Now { get; }
    void SynchronizeTime(out DateTime dateTime, out string service);
  }
}
