namespace FiscalCore.Core.License {
  /// <summary>
  /// Licence state as returned by ILicenseService.GetLicenseStatus.
  /// </summary>
  public enum LicenseStatusEnum {
    OK,
    GRACE_PERIOD,
    EXPIRED,
    VERSION_EXPIRED,
    BLOCKED
  }
}
