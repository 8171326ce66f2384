/*
 * Runs an HTTP listener that hands each incoming request to a caller-supplied function and writes
 * that function's result back to the client. The constructor starts the listener and a loop that
 * accepts connections. Each accepted request is processed on the thread pool: the body is read by
 * its Content-Length, gunzipped if flagged, wrapped into an HttpRequest and passed to the
 * callback. The returned HttpResponse is written, optionally gzip-compressed. A callback failure
 * becomes a 500 carrying the exception message, and any other failure a plain-text 500; Dispose
 * stops the listener, which ends the loop.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Commons.Utils;

namespace ServerCommons.Utils
{
    public class HttpWebServer : IDisposable
    {
        readonly Func<HttpRequest, HttpResponse> callback;
        readonly HttpListener listener;

        /// <summary>
        /// The listener is started before the constructor returns, so requests can arrive, and the
        /// callback can run, as soon as the object exists.
        /// </summary>
        public HttpWebServer(string url, Func<HttpRequest, HttpResponse> callback)
        {
            this.callback = callback;

            listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();

            new Thread(NetworkThread) { Name = "WebServer thread" }.Start();
        }

        /// <summary>
        /// As async void, this method gives the constructor nothing to observe, and the outer catch
        /// ends it silently on any escaping error.
        /// </summary>
        async void NetworkThread()
        {
            try
            {
                // After Dispose stops the listener, the pending GetContextAsync fails, the inner
                // catch absorbs it, and this check ends the loop.
                while (listener.IsListening)
                {
                    try
                    {
                        var context = await listener.GetContextAsync();
                        // Handing each context to the pool lets the loop await the next connection
                        // while this one is still being processed.
                        ThreadPool.QueueUserWorkItem((c) =>
                        {
                            try
                            {
                                try
                                {
                                    var headers = context.Request.Headers;

                                    var length = headers["Content-Length"];

                                    // A request without a Content-Length header reaches the
                                    // callback with a null body.
                                    string requestBody = null;
                                    if (length != null)
                                    {
                                        // A malformed length makes int.Parse throw, which ends in
                                        // the plain-text 500 below.
                                        var len = int.Parse(length);
                                        var encoding = headers["Content-Encoding"];
                                        // The declared length is checked before allocating, so the
                                        // buffer never exceeds 2097152 bytes.
                                        if (len > 2097152)
                                        {
                                            throw new Exception("Request too large");
                                        }

                                        var buf = new byte[len];

                                        using (var s = context.Request.InputStream)
                                        {
                                            var idx = 0;
                                            // Read may return fewer bytes than requested, so it
                                            // loops until len bytes arrive, e.g. 1000 as 600 then
                                            // 400; a zero return means the body ended early.
                                            while (idx < len)
                                            {
                                                var receivedCount = s.Read(buf, idx, buf.Length - idx);

                                                if (receivedCount <= 0)
                                                    throw new Exception("Request read error");

                                                idx += receivedCount;
                                            }
                                        }

                                        // Only a Content-Encoding of gzip, in any letter case, is
                                        // decompressed before UTF-8 decoding; any other body is
                                        // decoded as is.
                                        requestBody = "gzip".Equals(encoding, StringComparison.InvariantCultureIgnoreCase)
                                            ? Encoding.UTF8.GetString(Helper.Decompress(buf.ToArray()))
                                            : Encoding.UTF8.GetString(buf);
                                    }

                                    // ClientIP takes the X-Forwarded-For header text as given and
                                    // falls back to the socket's remote address.
                                    var request = new HttpRequest(context.Request.HttpMethod, context.Request.Url.ToString(), requestBody, headers)
                                    {
                                        ClientIP = headers["X-Forwarded-For"] ?? context.Request.RemoteEndPoint.Address.ToString()
                                    };

                                    HttpResponse response;
                                    try
                                    {
                                        response = callback(request);

                                        // A null response is turned into an exception so it takes
                                        // the same 500 path as a thrown one.
                                        if (response == null)
                                            throw new Exception("Server processing returned empty response");
                                    }
                                    catch (Exception e)
                                    {
                                        response = new HttpResponse(500, e.Message);
                                    }

                                    context.Response.StatusCode = response.StatusCode;
                                    context.Response.ContentType = response.ContentType;

                                    if (response.CompressData)
                                    {
                                        // The header is set before the body is written, since
                                        // headers go out with the first output.
                                        context.Response.Headers["Content-Encoding"] = "gzip";
                                        context.Response.OutputStream.Write(Helper.Compress(Encoding.UTF8.GetBytes(response.Data)));
                                    }
                                    else
                                        context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(response.Data));
                                }
                                catch (Exception)
                                {
                                    // Reached by body-reading, parsing or writing errors;
                                    // rethrowing still lets finally close the response before the
                                    // outer empty catch discards the error.
                                    context.Response.StatusCode = 500;
                                    context.Response.ContentType = "text/plain";
                                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("Internal server error"));

                                    throw;
                                }
                                finally
                                {
                                    // Closing sends the response and releases the context on both
                                    // the success and the failure path.
                                    context.Response.Close();
                                }

                            }
                            catch (Exception)
                            {

                            }
                        });
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            catch
            {

            }
        }

        public bool IsListening => listener.IsListening;

        public void Dispose()
        {
            // Stopping makes IsListening false, which ends the accept loop.
            listener?.Stop();
        }
    }
}
