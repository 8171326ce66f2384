/*
 * Base for integrations configured by a JSON object: the constructor reads its "id" and optional
 * "config" entries, and the id is also used as the log tag. Start logs and then calls
 * StartInternal, while Dispose marks the instance disposed before calling DisposeIntegration.
 * ProcessMessage throws NotSupportedException unless a subclass overrides it.
 */
namespace FiscalCore.Integrations;

using System;
using Commons.Utils;
using Core;
using Newtonsoft.Json.Linq;

public abstract class BaseClientIntegration : IDisposable
{
  protected readonly ILogger logger;
  protected readonly BaseFiscalModuleWrapper fiscalModule;
  protected readonly string logTag;
  protected readonly JObject baseConfig;
  protected readonly JObject? specificConfig;

  /// <summary>
  /// Text of the last exception logged with checkLastEx, kept so an immediate repeat is skipped.
  /// Any plain message log clears it, so the same exception is logged again after a message.
  /// </summary>
  private string? lastEx;
  protected bool isDisposed;

  protected BaseClientIntegration(BaseFiscalModuleWrapper fiscalModule, JObject baseConfig)
  {
    logger = fiscalModule.Logger;
    this.fiscalModule = fiscalModule;
    this.baseConfig = baseConfig;
    Id = Helper.getString(baseConfig, "id");
    specificConfig = Helper.getObject(baseConfig, "config", true);
    logTag = Id;
  }

  public string Id { get; private set; }

  public void Start()
  {
    Log("Starting integration " + Id);
    StartInternal();
  }

  protected abstract void StartInternal();

  protected abstract void DisposeIntegration();

  public virtual JObject ProcessMessage(string type, JObject data)
  {
    throw new NotSupportedException();
  }

  protected void Log(string message)
  {
    lastEx = null;
    fiscalModule.Logger.Log(logTag, message);
  }

  protected void Log(Exception ex, bool checkLastEx = false)
  {
    if (isDisposed)
    {
      return;
    }

    ex = Helper.WalkError(ex);
    if (checkLastEx)
    {
      var exStr = ex.ToString();
      if (exStr.Equals(lastEx))
      {
        return;
      }

      lastEx = exStr;
    }

    fiscalModule.Logger.Log(logTag, ex);
  }

  public void Dispose()
  {
    // Set before teardown so that any exception logged during DisposeIntegration is dropped.
    isDisposed = true;
    DisposeIntegration();
  }
}
