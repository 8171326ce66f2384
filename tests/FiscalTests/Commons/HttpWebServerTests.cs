/*
 * Starts an HTTP server on a loopback port with a callback that echoes the request method and
 * body. A real HttpClient then checks that a normal reply passes through with status 200. It also
 * checks that an exception thrown inside the callback reaches the client as status 500, with the
 * exception's message as the body.
 */
using System.Net;
using System.Net.Sockets;
using Commons.Utils;
using ServerCommons.Utils;
using Xunit;

namespace FiscalTests.Commons
{
    public class HttpWebServerTests
    {
        [Fact]
        public async Task AnswersRequestsAndTurnsCallbackErrorsInto500()
        {
            int port = FreePort();
            using var server = new HttpWebServer($"http://127.0.0.1:{port}/", request =>
            {
                // The body text "fail" is the only trigger for the error path; any other body is
                // echoed.
                if (request.Data == "fail")
                    throw new InvalidOperationException("broken handler");
                return new HttpResponse(200, request.RequestMethod + " " + request.Data);
            });
            using var client = new HttpClient();

            var ok = await client.PostAsync($"http://127.0.0.1:{port}/fiscal/test", new StringContent("hello"));
            Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
            Assert.Equal("POST hello", await ok.Content.ReadAsStringAsync());

            var failed = await client.PostAsync($"http://127.0.0.1:{port}/fiscal/test", new StringContent("fail"));
            Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
            Assert.Equal("broken handler", await failed.Content.ReadAsStringAsync());
        }
    }
}
