/*
 * Extra operations of an offline module: stopping its queue and giving a default FM number.
 */
namespace FiscalCore.Core {
  public interface IOfflineFiscalModuleWrapper {
    void StopQueue();
    string GetDefaultFmNumber();
  }
}
