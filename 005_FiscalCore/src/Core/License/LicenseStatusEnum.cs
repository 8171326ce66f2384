namespace FiscalCore.Core.License {
  /// <summary>
  /// Licence state as returned by ILicenseService.GetLicenseStatus. Clients receive the number,
  /// so NONE, ERROR and GRACE_BLOCK (the names LicenseFacade sets) take the value of the state
  /// they mean: a valid licence, a licence that is absent or expired, and a disabled device.
  /// </summary>
  public enum LicenseStatusEnum {
    OK,
    GRACE_PERIOD,
    EXPIRED,
    VERSION_EXPIRED,
    BLOCKED,
    NONE = OK,
    ERROR = EXPIRED,
    GRACE_BLOCK = BLOCKED
  }
}
