/*
 * Callbacks an integration receives when a connection is made or lost.
 */
namespace FiscalCore.Integrations {
  public interface IConnectedIntegration {
    void OnConnected();
    void OnDisconnected();
  }
}
