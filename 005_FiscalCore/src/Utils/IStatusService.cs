/*
 * Runs a status check; nothing is returned to the caller.
 */
namespace FiscalCore.Utils {
  public interface IStatusService {
    void CheckStatus();
  }
}
