using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EsepTests
{
    /// <summary>The connector's error replies and failures as the engine maps them.</summary>
    [Collection("esep")]
    public class EsepFaultTests
    {
        private readonly EsepService esep;

        public EsepFaultTests(EsepService esep)
        {
            this.esep = esep;
        }

        [Fact]
        public void Register_WithWrongPin_IsRefusedWithTheConnectorsError()
        {
            JObject reply = esep.Call("commons/register", esep.RegisterBody("9999"), register: false);
            Assert.NotEqual(0, (int)reply["status"]);
            Assert.Contains("Неверный PIN-код", (string)reply["errorMessage"]);
            Assert.Single(esep.Ok("commons/getAllRegistrations")["registrations"]);
        }

        /// <summary>
        /// The connector restarted with the shift open for 25 hours: its tokens and PIN checks are gone, so
        /// the engine logs in and verifies the PIN again; state-shift's 40920 reads as an expired open shift,
        /// a receipt is refused with it, and the shift still closes.
        /// </summary>
        [Fact]
        public void ExpiredShift_AfterConnectorRestart_IsReportedRefusesReceiptsAndCloses()
        {
            esep.OpenShift();
            esep.StopConnector();
            try
            {
                string file = Path.Combine(esep.ConnectorData, "state.json");
                JObject states = JObject.Parse(File.ReadAllText(file));
                states[EsepService.REGISTRATION_NUMBER]["ShiftOpenedAt"] = DateTime.Now.AddHours(-25);
                File.WriteAllText(file, states.ToString());
            }
            finally
            {
                esep.StartConnector();
            }

            JObject day = esep.Ok("shifts/getDayState");
            Assert.Equal(1, (int)day["dayState"]);
            Assert.True((bool)day["isShiftExpired"]);

            JObject receipt = esep.Call("bills/openAndCloseRec", new JObject
            {
                ["recType"] = 1,
                ["goods"] = new JArray(new JObject { ["count"] = "1", ["price"] = "10.00", ["itemName"] = "Хлеб" }),
                ["payItems"] = new JArray(new JObject { ["payType"] = 0, ["total"] = "10.00" }),
            });
            Assert.NotEqual(0, (int)receipt["status"]);
            Assert.Equal(40920, (int)receipt["extCode2"]);

            esep.Ok("shifts/closeDay");
            Assert.False((bool)esep.ConnectorState()["ShiftOpened"]);
        }

        /// <summary>
        /// A connector that refuses the login itself (401) or keeps asking for the PIN (40417), also to
        /// the PIN check, is reported with its code instead of being asked again without end.
        /// </summary>
        [Fact]
        public void ConnectorRefusingEveryLoginOrPinCheck_IsReportedWithItsCode()
        {
            esep.StopConnector();
            try
            {
                foreach (var (http, code) in new[] { (401, 40100), (404, 40417) })
                {
                    using var listener = new HttpListener();
                    listener.Prefixes.Add(esep.ServiceUrl);
                    listener.Start();
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            while (true)
                            {
                                var context = listener.GetContext();
                                context.Response.StatusCode = http;
                                context.Response.ContentType = "application/json";
                                context.Response.Close(Encoding.UTF8.GetBytes($"{{\"errorCode\":{code},\"message\":\"refused\"}}"), false);
                            }
                        }
                        catch (Exception) { }
                    });
                    JObject reply = esep.Call("shifts/getDayState");
                    Assert.NotEqual(0, (int)reply["status"]);
                    Assert.Equal(code, (int)reply["extCode2"]);
                }
            }
            finally
            {
                esep.StartConnector();
            }
        }

        [Fact]
        public void ConnectorDown_IsReportedAsNoConnection()
        {
            esep.StopConnector();
            try
            {
                JObject reply = esep.Call("shifts/getDayState");
                Assert.NotEqual(0, (int)reply["status"]);
                Assert.Contains(esep.ServiceUrl, (string)reply["errorMessage"]);
            }
            finally
            {
                esep.StartConnector();
            }
        }
    }
}
