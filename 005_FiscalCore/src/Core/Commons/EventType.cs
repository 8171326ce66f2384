/*
 * Kinds of error events: printing, licence and date-time problems.
 */
namespace FiscalCore.Core.Commons {
  public enum EventType {
    PRINT_ERROR,
    LICENSE_ERROR,
    DATETIME_ERROR
  }
}
