/*
 * Wraps one reflected handler method so it can be called with a JSON request and response. Execute
 * reads the context that SetContext stored on the fiscal core and builds a JSONRPCRequest. It
 * invokes the method and adds fmNumber and registrationNumber to the response when the handler
 * left them out. Every failure becomes an RPCException, and post-request actions queued on the
 * context run afterwards in all cases.
 */
using System;
using System.Reflection;
using Commons.Utils;
using FiscalCore.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalCore.RPC;

public class RPCMethodWrapper
{
	private readonly MethodInfo method;

	private readonly ParameterInfo[] parameters;

	private readonly string logTag;

	public BaseFunctionsHandler Source { get; }

	public RPCMethodAttribute Attribute { get; }

	public void SetContext(RequestContext requestContext)
	{
		Source.GetFiscalCore(checkInit: false).SetCurrentContext(requestContext);
	}

	public RPCMethodWrapper(BaseFunctionsHandler source, MethodInfo method, RPCMethodAttribute attribute)
	{
		this.method = method;
		logTag = method.Name;
		parameters = method.GetParameters();
		Source = source;
		Attribute = attribute;
	}

	public JObject Execute(JObject request, JObject response, ILogger logger)
	{
		RequestContext requestContext = null;
		Core.FiscalCore? fiscalCore = null;
		try
		{
			fiscalCore = Source.GetFiscalCore(checkInit: false);
			requestContext = fiscalCore.GetCurrentContext();
			JSONRPCRequest jSONRPCRequest = new JSONRPCRequest(request, response);
			// The parameter count decides the call: two parameters receive the request and the
			// context, and one receives only the request. Any other count is invoked with no
			// arguments.
			if (parameters.Length == 2)
			{
				method.Invoke(Source, new object[2] { jSONRPCRequest, requestContext });
			}
			else if (parameters.Length == 1)
			{
				method.Invoke(Source, new JSONRPCRequest[1] { jSONRPCRequest });
			}
			else
			{
				method.Invoke(Source, null);
			}
			JObject jObject = jSONRPCRequest.GetResponse();
			if (!jObject.ContainsKey("fmNumber") && !string.IsNullOrEmpty(requestContext.FmNumber))
			{
				jObject["fmNumber"] = requestContext.FmNumber;
			}
			if (!jObject.ContainsKey("registrationNumber") && !string.IsNullOrEmpty(requestContext.RegistrationNumber))
			{
				jObject["registrationNumber"] = requestContext.RegistrationNumber;
			}
			return jObject;
		}
		catch (RPCException)
		{
			throw;
		}
		catch (FiscalCoreException exception)
		{
			throw new RPCException(exception);
		}
		catch (TargetInvocationException ex)
		{
			// Reflection wraps handler exceptions, so the inner one is logged and translated. An
			// RPCException passes through unchanged and a FiscalCoreException is converted.
			// Anything else becomes INTERNAL_ERROR.
			logger.Log(logTag, ex.InnerException ?? ex);
			if (ex.InnerException is RPCException)
			{
				throw ex.InnerException;
			}
			if (ex.InnerException is FiscalCoreException fiscalCoreException)
			{
				throw new RPCException(fiscalCoreException);
			}
			throw new RPCException(FiscalErrorEnum.INTERNAL_ERROR, ex.InnerException?.Message);
		}
		catch (Exception ex2)
		{
			logger.Log(logTag, ex2);
			throw new RPCException(FiscalErrorEnum.UNKNOWN_ERROR, ex2.Message);
		}
		finally
		{
			if (requestContext != null && requestContext.PostRequestActions != null)
			{
				// Each action runs in its own try, so a failing one is logged and the rest still
				// run, whether the call succeeded or failed.
				foreach (System.Action postRequestAction in requestContext.PostRequestActions)
				{
					try
					{
						postRequestAction();
					}
					catch (Exception ex3)
					{
						fiscalCore.Logger.Log(logTag, ex3);
					}
				}
			}
		}
	}
}
