// Stand-in for the RKeeper (r_keeper 7) server's XML interface, the peer of 005
// RKeeperIntegration (config.rKeeperUrl). Not the product. It keeps the restaurant's orders in
// memory and takes what the integration posts once a QR invoice is paid:
//   <RK7Query><RK7Command2 CMD="SaveOrder"><Order guid/><Employee code/><Session><Station code/>
//     <Prepay code amount><Reason code/></Prepay></Session></RK7Command2>
//   [<RK7Command2 CMD="DeliveryPayOrders"><Order guid/><Station code/><Employee code/></RK7Command2>]
//   </RK7Query>
// SaveOrder books the prepays on a known, open order; DeliveryPayOrders closes an order whose
// prepays cover its total. Commands run in order and stop at the first failure. The answer is
//   <RK7QueryResult Status="Ok|Error" ErrorText="…"><CommandResult CMD Status ErrorText><Order …/>
// (the integration reads the root's Status, OK without case, and ErrorText). Amounts are integers
// in tyiyn, as the integration sends them (AmountPaidInt).
//
// Control (JSON), playing the restaurant system and letting a test look inside:
//   POST /control/orders {guid?, total, station?}   opens an order (guid made when absent)
//   GET  /control/orders[/<guid>]                    orders with their prepays and state
//   GET  /control/requests                           the XML queries taken, with their answers
// Any other POST is the XML interface (its real path is /rk7api/v0/xmlinterface.xml).
using System.Net;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationsHost
{
    public class RKeeperServer
    {
        private readonly string user;
        private readonly string password;
        private readonly object dataLock = new object();
        private readonly Dictionary<string, JObject> orders = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
        private readonly JArray requests = new JArray();

        public RKeeperServer(string user, string password)
        {
            this.user = user;
            this.password = password;
        }

        public void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath.TrimEnd('/');
            try
            {
                var body = Program.ReadBody(request);
                if (path.StartsWith("/control", StringComparison.OrdinalIgnoreCase))
                {
                    var (status, reply) = Control(request.HttpMethod, path.Substring("/control".Length).Trim('/'), body);
                    Program.Reply(context, status, reply.ToString(Formatting.Indented), "application/json; charset=utf-8");
                    return;
                }

                if (request.HttpMethod != "POST")
                {
                    Program.Reply(context, 405, "Method not allowed", "text/plain; charset=utf-8");
                    return;
                }

                var login = Login(request.Headers["Authorization"]);
                // When no user is configured, every request passes whatever its Authorization
                // header holds, unlike the r_keeper server, which asks for the credentials of one
                // of its users.
                if (user != null && login != user + ":" + password)
                {
                    context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"RK7\"");
                    Program.Reply(context, 401, "Unauthorized", "text/plain; charset=utf-8");
                    return;
                }

                var answer = Query(body);
                lock (dataLock)
                {
                    requests.Add(new JObject
                    {
                        ["time"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                        ["user"] = login?.Split(':')[0],
                        ["query"] = body,
                        ["answer"] = answer.ToString(SaveOptions.DisableFormatting)
                    });
                }
                Program.Reply(context, 200, "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + answer.ToString(SaveOptions.DisableFormatting), "application/xml; charset=utf-8");
            }
            catch (JsonException e)
            {
                Program.Reply(context, 400, new JObject { ["error"] = e.Message }.ToString(), "application/json; charset=utf-8");
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                Program.Reply(context, 500, e.Message, "text/plain; charset=utf-8");
            }
        }

        private static string Login(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return null;
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim()));
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private (int, JToken) Control(string method, string path, string body)
        {
            lock (dataLock)
            {
                if (path.Equals("requests", StringComparison.OrdinalIgnoreCase) && method == "GET")
                    return (200, requests);

                if (path.StartsWith("orders", StringComparison.OrdinalIgnoreCase))
                {
                    var guid = Uri.UnescapeDataString(path.Substring("orders".Length).Trim('/'));
                    if (method == "GET" && guid.Length == 0)
                        return (200, new JArray(orders.Values));
                    if (method == "GET")
                        return orders.TryGetValue(guid, out var found) ? (200, found) : (404, new JObject { ["error"] = "Order not found: " + guid });
                    if (method == "POST" && guid.Length == 0)
                    {
                        var data = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
                        guid = data.Value<string>("guid");
                        if (string.IsNullOrEmpty(guid))
                            guid = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
                        if (orders.ContainsKey(guid))
                            return (409, new JObject { ["error"] = "Order exists: " + guid });
                        var total = data.Value<long?>("total") ?? 0;
                        if (total <= 0)
                            return (400, new JObject { ["error"] = "total (tyiyn) must be above 0" });
                        var order = new JObject
                        {
                            ["guid"] = guid,
                            ["total"] = total,
                            ["station"] = data.Value<string>("station"),
                            ["opened"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                            ["paid"] = 0L,
                            ["prepays"] = new JArray(),
                            ["closed"] = false
                        };
                        orders[guid] = order;
                        return (200, order);
                    }
                }

                return (404, new JObject { ["error"] = "Unknown control call " + method + " " + path });
            }
        }

        private XElement Query(string body)
        {
            XElement query;
            try
            {
                query = XElement.Parse(body);
            }
            catch (Exception e)
            {
                return Result("Query Syntax Error", "Invalid XML: " + e.Message);
            }

            if (query.Name.LocalName != "RK7Query")
                return Result("Query Syntax Error", "Root element must be RK7Query, not " + query.Name.LocalName);

            var result = Result("Ok", null);
            lock (dataLock)
            {
                foreach (var command in query.Elements("RK7Command2").Concat(query.Elements("RK7Command")))
                {
                    var cmd = command.Attribute("CMD")?.Value ?? string.Empty;
                    var commandResult = new XElement("CommandResult", new XAttribute("CMD", cmd));
                    result.Add(commandResult);
                    string error;
                    switch (cmd)
                    {
                        case "SaveOrder":
                            error = SaveOrder(command, commandResult);
                            break;
                        case "DeliveryPayOrders":
                            error = DeliveryPayOrders(command, commandResult);
                            break;
                        default:
                            error = "Unknown command " + cmd;
                            break;
                    }

                    commandResult.Add(new XAttribute("Status", error == null ? "Ok" : "Error"));
                    if (error != null)
                    {
                        commandResult.Add(new XAttribute("ErrorText", error));
                        result.SetAttributeValue("Status", "Error");
                        result.SetAttributeValue("ErrorText", cmd + ": " + error);
                        break;
                    }
                }
            }

            if (!result.HasElements)
            {
                result.SetAttributeValue("Status", "Query Syntax Error");
                result.SetAttributeValue("ErrorText", "No RK7Command2 in the query");
            }

            return result;
        }

        private static XElement Result(string status, string errorText)
        {
            // ServerVersion is fixed text in this stub, where the r_keeper server puts its own
            // version number.
            var result = new XElement("RK7QueryResult",
                new XAttribute("ServerVersion", "stand-in"),
                new XAttribute("DateTime", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")),
                new XAttribute("Status", status));
            if (errorText != null)
                result.Add(new XAttribute("ErrorText", errorText));
            return result;
        }

        private string FindOrder(XElement command, out JObject order)
        {
            order = null;
            var guid = command.Element("Order")?.Attribute("guid")?.Value;
            if (string.IsNullOrEmpty(guid))
                return "Order guid is missing";
            if (!orders.TryGetValue(guid, out order))
                return "Order not found: " + guid;
            if (order.Value<bool>("closed"))
                return "Order is closed: " + guid;
            return null;
        }

        private string SaveOrder(XElement command, XElement commandResult)
        {
            var error = FindOrder(command, out var order);
            if (error != null)
                return error;

            var employee = command.Element("Employee")?.Attribute("code")?.Value;
            var session = command.Element("Session");
            var station = session?.Element("Station")?.Attribute("code")?.Value;
            var prepays = session?.Elements("Prepay").ToArray() ?? Array.Empty<XElement>();
            if (prepays.Length == 0)
                return "Session has no Prepay";

            // Checked in full before any is booked, so a bad prepay books none of them.
            var booked = new List<JObject>();
            foreach (var prepay in prepays)
            {
                var currency = prepay.Attribute("code")?.Value;
                if (string.IsNullOrEmpty(currency))
                    return "Prepay currency code is missing";
                if (!long.TryParse(prepay.Attribute("amount")?.Value, out var amount) || amount <= 0)
                    return "Prepay amount must be a positive integer, not '" + prepay.Attribute("amount")?.Value + "'";
                booked.Add(new JObject
                {
                    ["currency"] = currency,
                    ["amount"] = amount,
                    ["reason"] = prepay.Element("Reason")?.Attribute("code")?.Value,
                    ["station"] = station,
                    ["employee"] = employee,
                    ["time"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")
                });
            }

            foreach (var prepay in booked)
            {
                ((JArray)order["prepays"]).Add(prepay);
                order["paid"] = order.Value<long>("paid") + prepay.Value<long>("amount");
            }

            commandResult.Add(OrderElement(order));
            return null;
        }

        private string DeliveryPayOrders(XElement command, XElement commandResult)
        {
            var error = FindOrder(command, out var order);
            if (error != null)
                return error;

            var paid = order.Value<long>("paid");
            var total = order.Value<long>("total");
            if (paid < total)
                return $"Order is not fully paid: {paid} of {total}";

            order["closed"] = true;
            order["closedStation"] = command.Element("Station")?.Attribute("code")?.Value;
            order["closedEmployee"] = command.Element("Employee")?.Attribute("code")?.Value;
            order["closedTime"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            commandResult.Add(OrderElement(order));
            return null;
        }

        private static XElement OrderElement(JObject order)
        {
            return new XElement("Order",
                new XAttribute("guid", order.Value<string>("guid")),
                new XAttribute("total", order.Value<long>("total")),
                new XAttribute("paid", order.Value<long>("paid")),
                new XAttribute("closed", order.Value<bool>("closed") ? "1" : "0"));
        }
    }
}
