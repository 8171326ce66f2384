namespace FiscalCore.Core {
  /// <summary>
  /// Marks an online engine that can register itself from an activation code (the register call
  /// without a username).
  /// </summary>
  public interface IOnlineFiscalModuleWrapper {
  }
}
