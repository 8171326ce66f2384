/*
 * Integer result codes for shift operations; 0 means OK.
 */
namespace FiscalCore.Core.Commons {
  public static class ShiftErrorCodesEnum {
    public const int OK = 0;
    public const int SHIFT_ALREADY_OPENED = 1;
    public const int LICENSE_EXPIRED = 2;
    public const int LICENSE_VERSION_EXPIRED = 3;
    public const int SHIFT_NOT_OPENED = 4;
  }
}
