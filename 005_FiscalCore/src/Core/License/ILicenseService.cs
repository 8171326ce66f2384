/*
 * Queries licence state: validity, status, server status, expiry date and a message.
 */
using System;

namespace FiscalCore.Core.License {
  public interface ILicenseService {
    bool IsLicenseValid();
    LicenseStatusEnum GetLicenseStatus();
    LicenseServerStatusEnum GetLicenseServerStatus();
    DateTime GetLicenseExpirationDate();
    string GetLicenseMessage();
  }
}
