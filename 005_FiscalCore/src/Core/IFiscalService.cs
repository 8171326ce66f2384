/*
 * Contract of the hosting service. It hands out the fiscal cores, their web servers, the logger,
 * configuration, and update and backup managers. It offers plain and hard restarts and per-core
 * DNS and smart-card queries, and takes Begin/End calls around updates and requests.
 */
using System;
using Commons.Utils;
using FiscalCore.Core.DTO;
using FiscalCore.Utils.Backup;
using FiscalCore.Utils.Update;
using FiscalCore.Web;
using Microsoft.Extensions.Configuration;

namespace FiscalCore.Core {
  public interface IFiscalService : IDisposable {
    bool RegisterUpdateBegin(bool isRemoteRequest, object updateToken);
    void RegisterUpdateEnd();
    void RegisterRequestBegin();
    void RegisterRequestEnd();
    UpdateManager ServiceUpdateManager { get; }
    BackupManager ServiceBackupManager { get; }
    void Restart();
    void RestartHard();
    ILogger Logger { get; }
    IConfigurationRoot Config { get; }
    FiscalCore[] GetCores();
    WebServer[] GetWebServers();
    void UpdateDns(FiscalCore fiscalCore);
    WebServer GetWebServerForCore(FiscalCore fiscalCore);
    SmartCardInfoDTO[] GetSmartCardInfo(FiscalCore fiscalCore);
    string[] GetSmartCardReaders(FiscalCore fiscalCore);
  }
}
