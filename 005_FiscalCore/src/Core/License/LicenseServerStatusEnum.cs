/*
 * Result of checking the licence server, from OK to unreachable or malformed.
 */
namespace FiscalCore.Core.License {
  public enum LicenseServerStatusEnum {
    OK,
    UNKNOWN,
    CHECKING,
    LICENSE_SERVER_UNREACHABLE,
    MALFORMED_SERVER_RESPONSE
  }
}
