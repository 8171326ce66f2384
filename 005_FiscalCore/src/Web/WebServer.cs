/*
 * Serve keeps only paths under the fiscal prefix, parses the body and hands the command to
 * Execute, which finds the wrapper that RegisterHandler stored, builds a RequestContext from
 * registrationNumber, fmNumber and pin, and consults the reply cache when a requestId is given.
 * Process wraps each handler call in the service's RegisterRequestBegin and RegisterRequestEnd and
 * runs the handler's declared checks first. The cache is keyed "<filtered context>/<requestId>",
 * guarded by cacheLock, loaded from the core's webcache folder by the constructor and capped in
 * size. Only successful replies are written to disk. ExecuteRequest gives in-process callers the
 * same path without HTTP.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Commons.Users;
using Commons.Utils;
using FiscalCore.Core;
using FiscalCore.RPC;
using FiscalCore.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Web
{
    /// <summary>
    /// The RPC server of one core: POST /fiscal/&lt;handler path&gt;/&lt;method&gt; with a flat JSON
    /// body. The reply is always HTTP 200 with the handler's keys and status 0, or
    /// {status, errorMessage, extCode, extCode2}. A body key "requestId" makes the reply replayable:
    /// a repeated id in the same context (RequestContext.CacheId) gets the stored reply instead of a
    /// second execution, and waits while the first one still runs. Failed replies are not replayed.
    /// </summary>
    public class WebServer : HttpServer
    {
        /// <summary>
        /// Compared without regard to case and removed by its length, so "Fiscal/..." is accepted
        /// as well.
        /// </summary>
        private const string FISCAL_PREFIX = "fiscal/";
        private const string REQUEST_ID = "requestId";
        /// <summary>
        /// Context id used when a request has no CacheId; ClearCache and GetCachedResponse both
        /// fall back to it.
        /// </summary>
        private const string EMPTY_CONTEXT = "default";
        /// <summary>
        /// Once a new entry pushes the count above this, the entry with the oldest Date is removed
        /// in memory and on disk, so the 1001st id evicts one entry.
        /// </summary>
        private const int MAX_CACHE_LENGTH = 1000;
        /// <summary>
        /// Files last written more than this many days ago are deleted by LoadCache instead of
        /// being loaded.
        /// </summary>
        private const int CLEANUP_DAYS = 30;

        private readonly IFiscalService fiscalService;
        private readonly Core.FiscalCore fiscalCore;
        private readonly string logTag;
        private readonly List<BaseFunctionsHandler> handlers = new List<BaseFunctionsHandler>();
        /// <summary>
        /// Keys are "&lt;Path&gt;/&lt;method&gt;"; the comparer lets a command reach its wrapper in
        /// any letter case.
        /// </summary>
        private readonly Dictionary<string, RPCMethodWrapper> methods = new Dictionary<string, RPCMethodWrapper>(StringComparer.OrdinalIgnoreCase);
        private readonly object cacheLock = new object();
        private readonly Dictionary<string, CacheEntry> cache = new Dictionary<string, CacheEntry>();
        private readonly string cachePath;

        public WebServer(ILogger logger, IFiscalService fiscalService, Core.FiscalCore fiscalCore, int port, int securePort)
            : base(logger, port, securePort)
        {
            this.fiscalService = fiscalService;
            this.fiscalCore = fiscalCore;
            logTag = "WebServer_" + port;
            cachePath = Path.Combine(fiscalCore.DataFolder, "webcache");
            // Loading here makes replies stored before a restart replayable for repeated ids.
            LoadCache();
        }

        public Core.FiscalCore FiscalCore => fiscalCore;

        /// <summary>
        /// Publishes every [RPCMethod] method of the handler as "&lt;Path&gt;/&lt;MethodName or
        /// method name&gt;", matched without regard to case.
        /// </summary>
        public void RegisterHandler(BaseFunctionsHandler handler)
        {
            // Kept only so DisposeInternal can dispose each handler.
            handlers.Add(handler);
            foreach (var method in handler.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                // The true argument also finds the attribute when it is declared on an overridden
                // base method.
                var attribute = method.GetCustomAttribute<RPCMethodAttribute>(true);
                if (attribute == null)
                    continue;
                // Indexer assignment: a second method with the same key replaces the first instead
                // of throwing.
                methods[handler.Path + "/" + (attribute.MethodName ?? method.Name)] = new RPCMethodWrapper(handler, method, attribute);
            }
        }

        protected override HttpResponse Serve(HttpRequest request)
        {
            // Trimming both ends makes "/fiscal/a/b/" and "fiscal/a/b" the same path.
            var path = request.LocalPath.Trim('/');
            // The only reply that is not HTTP 200.
            if (!path.StartsWith(FISCAL_PREFIX, StringComparison.OrdinalIgnoreCase))
                return new HttpResponse(404, "Not found");

            JObject body;
            try
            {
                body = ParseBody(request.Data);
            }
            catch (Exception e)
            {
                // Malformed JSON gets the usual error shape and never reaches logging or the
                // cache.
                return new HttpResponse(200, ErrorJson(FiscalErrorEnum.INVALID_PARAMETER, "Неверный JSON запроса: " + e.Message, 0, 0));
            }

            return Execute(path.Substring(FISCAL_PREFIX.Length), body, request.ClientIP);
        }

        /// <summary>
        /// Runs a command in process, as if it came over HTTP, and returns the reply JSON.
        /// </summary>
        public string ExecuteRequest(string cmd, JObject data, string source)
        {
            // A null body becomes an empty object so GetValue works; callers get only the reply
            // text, not the status code.
            return Execute(cmd, data ?? new JObject(), source).Data;
        }

        /// <summary>
        /// Drops the stored replies of the context, in memory and on disk.
        /// </summary>
        public void ClearCache(RequestContext context)
        {
            // Filtered the same way as the key in GetCachedResponse, then compared against each
            // entry's ContextId.
            var contextId = Helper.FilterPath(context?.CacheId ?? EMPTY_CONTEXT);
            lock (cacheLock)
            {
                // ToArray takes a snapshot, because removing from the dictionary while enumerating
                // it would throw.
                foreach (var pair in cache.Where(p => p.Value.ContextId == contextId).ToArray())
                {
                    cache.Remove(pair.Key);
                    DeleteEntry(pair.Value);
                }
            }
        }

        /// <summary>
        /// An empty body is an empty object. Dates stay strings and fractions are decimals, so
        /// handlers parse them themselves.
        /// </summary>
        internal static JObject ParseBody(string data)
        {
            if (string.IsNullOrWhiteSpace(data))
                return new JObject();
            // Without these settings Json.NET would turn date-like strings into DateTime and
            // fractions into double.
            using (var reader = new JsonTextReader(new StringReader(data)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal })
            {
                // Throws when the top level is not an object, for example "[1]", which Serve
                // reports as invalid JSON.
                return JObject.Load(reader);
            }
        }

        private HttpResponse Execute(string cmd, JObject body, string source)
        {
            cmd = cmd.Trim('/');
            // Unknown commands are answered before the body is logged or anything is cached.
            if (!methods.TryGetValue(cmd, out var wrapper))
            {
                logger.LogError(logTag, source + " > " + cmd + ": unknown method");
                return new HttpResponse(200, ErrorJson(FiscalErrorEnum.UNSUPPORTED, "Неизвестный метод " + cmd, 0, 0));
            }

            var attribute = wrapper.Attribute;
            // Each value is null when the key is missing or JSON null.
            var context = new RequestContext(GetValue(body, "registrationNumber"), GetValue(body, "fmNumber"), GetValue(body, "pin"));

            if (!attribute.DoNotLog)
                logger.Log(logTag, source + " > " + cmd + " " + body.ToString(Formatting.None));

            // Read through GetValue, so a numeric 5 and a string "5" give the same cache key.
            var requestId = GetValue(body, REQUEST_ID);
            CacheEntry cacheEntry = null;
            if (!string.IsNullOrEmpty(requestId))
            {
                // On a miss this registers a pending entry in cacheEntry, which StoreResponse
                // fills below.
                var replay = GetCachedResponse(requestId, context, out cacheEntry);
                if (replay != null)
                {
                    logger.Log(logTag, source + " < " + cmd + " replayed " + requestId);
                    return new HttpResponse(200, replay, "application/json;charset=utf-8");
                }
            }

            JObject reply;
            var isError = false;
            try
            {
                // Any exception, including the checks inside Process, becomes an error reply that
                // is still sent as HTTP 200.
                reply = Process(wrapper, body, context);
            }
            catch (Exception e)
            {
                isError = true;
                reply = ErrorJson(e);
                logger.LogError(logTag, source + " < " + cmd + " " + reply.ToString(Formatting.None));
            }

            var response = new HttpResponse(200, reply);
            // Error replies were already logged by LogError above.
            if (!isError && !attribute.DoNotLog && !attribute.DoNotLogResponse)
                logger.Log(logTag, source + " < " + cmd + " " + response.LogData);

            // Error replies are stored too, so duplicates waiting on the entry receive them;
            // GetCachedResponse then drops the entry and the next repeat runs again.
            if (cacheEntry != null)
                StoreResponse(cacheEntry, response.Data, isError);

            return response;
        }

        /// <summary>
        /// The pipeline: update lock, request context, then the checks the handler declares, then
        /// the method itself.
        /// </summary>
        private JObject Process(RPCMethodWrapper wrapper, JObject body, RequestContext context)
        {
            // Paired with RegisterRequestEnd in the finally block, so a failing check still ends
            // the request.
            fiscalService.RegisterRequestBegin();
            try
            {
                // The wrapper carries the context only for this call; the finally block clears it.
                wrapper.SetContext(context);

                var handler = wrapper.Source;
                var attribute = wrapper.Attribute;

                // The checks run in this order and the first failing one throws, so a bad status
                // is reported before licence, rights or shift.
                if (handler.RequiresStatusCheck)
                    fiscalCore.CheckStatus();

                if (handler.RequiresLicense)
                    CheckLicense();

                // Handlers that keep the default UserSuper role are open to everyone; a role is
                // checked only where a handler names one.
                if (!attribute.DoNotCheckRights && handler.RequiredRole != RoleTypeEnum.UserSuper)
                    fiscalCore.CheckAccessRights(handler.RequiredRole);

                if (handler.RequiresClosedShift && !attribute.DoNotCheckShift)
                    CheckClosedShift();

                var reply = wrapper.Execute(body, new JObject(), logger);
                // Set after the method runs, so any "status" key the handler wrote is overwritten.
                reply["status"] = (int)FiscalErrorEnum.NO_ERRORS;
                return reply;
            }
            finally
            {
                wrapper.SetContext(null);
                fiscalService.RegisterRequestEnd();
            }
        }

        /// <summary>
        /// The module refuses the request while its licence is not valid; after the first check
        /// the licence is refreshed in the background, so a request does not wait for the server.
        /// </summary>
        private void CheckLicense()
        {
            fiscalCore.CurrentFiscalModule.CheckLicenseBackground();
        }

        private void CheckClosedShift()
        {
            if (fiscalCore.CurrentFiscalModule.GetState().ShiftOpened)
                throw new FiscalCoreException(FiscalErrorEnum.InvalidOperation, "Операция недоступна при открытой смене, закройте смену");
        }

        private static string GetValue(JObject body, string key)
        {
            // A string token gives its text without quotes; numbers and booleans give their JSON
            // text.
            return body.TryGetValue(key, out var token) && token.Type != JTokenType.Null ? token.ToString() : null;
        }

        private static JObject ErrorJson(Exception e)
        {
            // The first matching case wins, so RPCException is tested before FiscalCoreException.
            switch (e)
            {
                case RPCException rpc:
                    return ErrorJson(rpc.Code, rpc.Message, rpc.ExtCode, rpc.ExtCode2);
                case FiscalCoreException fce:
                    return ErrorJson(fce.Code, fce.Message, fce.ExtCode, fce.ExtCode2);
                default:
                    // Other exceptions keep only their message, with no extension codes.
                    return ErrorJson(FiscalErrorEnum.INTERNAL_ERROR, e.Message, 0, 0);
            }
        }

        private static JObject ErrorJson(FiscalErrorEnum code, string message, int extCode, int extCode2)
        {
            return new JObject
            {
                ["status"] = (int)code,
                ["errorMessage"] = message,
                ["extCode"] = extCode,
                ["extCode2"] = extCode2,
            };
        }

        #region Response cache

        private void LoadCache()
        {
            try
            {
                if (!Directory.Exists(cachePath))
                    return;
                var oldest = DateTime.UtcNow.AddDays(-CLEANUP_DAYS);
                foreach (var file in Directory.GetFiles(cachePath, "*.json", SearchOption.AllDirectories))
                {
                    try
                    {
                        // Age is taken from the file's last write time, not from the entry's Date.
                        if (File.GetLastWriteTimeUtc(file) < oldest)
                        {
                            File.Delete(file);
                            continue;
                        }
                        var entry = new CacheEntry(file);
                        // Rebuilt in the same "<context>/<id>" form that GetCachedResponse looks
                        // up.
                        cache[entry.ContextId + "/" + entry.Id] = entry;
                    }
                    catch (Exception e)
                    {
                        // A bad file is logged and skipped, so the rest still load.
                        logger.Log(logTag, e);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Log(logTag, e);
            }
        }

        /// <summary>
        /// Returns the stored reply, waiting for a pending one. Otherwise registers a pending entry
        /// (returned in newEntry) that the caller fills once the request has run.
        /// </summary>
        private string GetCachedResponse(string requestId, RequestContext context, out CacheEntry newEntry)
        {
            newEntry = null;
            var contextId = context.CacheId ?? EMPTY_CONTEXT;
            var key = Helper.FilterPath(contextId) + "/" + requestId;
            // After a failed entry is dropped, the next pass finds no entry and registers a new
            // pending one.
            while (true)
            {
                CacheEntry entry;
                lock (cacheLock)
                {
                    if (!cache.TryGetValue(key, out entry))
                    {
                        newEntry = new CacheEntry(requestId, contextId, DateTime.UtcNow);
                        cache[key] = newEntry;
                        if (cache.Count > MAX_CACHE_LENGTH)
                        {
                            var oldest = cache.OrderBy(p => p.Value.Date).First();
                            cache.Remove(oldest.Key);
                            DeleteEntry(oldest.Value);
                        }
                        return null;
                    }
                }

                // Read outside the lock, so waiting on a pending reply does not block other
                // requests.
                var data = entry.GetResponse();
                if (!entry.IsError)
                    return data;

                // A failed reply is dropped so the request runs again.
                lock (cacheLock)
                {
                    // Removes the entry only if it is still the same one, since another request
                    // may already have replaced it.
                    if (cache.TryGetValue(key, out var current) && current == entry)
                    {
                        cache.Remove(key);
                        DeleteEntry(entry);
                    }
                }
            }
        }

        private void StoreResponse(CacheEntry entry, string data, bool isError)
        {
            // Set in memory before the error check, so waiters get failed replies too, though
            // these never reach disk.
            entry.SetResponse(data, isError);
            if (isError)
                return;
            try
            {
                lock (cacheLock)
                {
                    if (entry.NeedsSaving)
                        entry.Save(cachePath);
                }
            }
            catch (Exception e)
            {
                logger.Log(logTag, e);
            }
        }

        private void DeleteEntry(CacheEntry entry)
        {
            try
            {
                // A failed delete is only logged, and the entry stays out of the dictionary.
                entry.Delete();
            }
            catch (Exception e)
            {
                logger.Log(logTag, e);
            }
        }

        #endregion

        protected override void DisposeInternal()
        {
            // Each handler is disposed in its own try, so one failure does not skip the rest.
            foreach (var handler in handlers)
            {
                try
                {
                    handler.Dispose();
                }
                catch (Exception e)
                {
                    logger.Log(logTag, e);
                }
            }
        }
    }
}
