/*
 * Stand-in for the cloud service of smart breaker panels and energy monitors, which can't be had
 * here. It follows ../shared/leviton-api.md: the REST paths under /api/ and the socket at /. Its
 * state lives in memory, loaded at start from cloud-data.json beside it. Every reply is computed
 * from that state and the request: logins hand out new session ids, switch requests change the
 * state, breaker readings follow their state, and changes go to every joined socket.
 * Start: dotnet run --project stubs/LevitonCloud -- --urls http://127.0.0.1:5080
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace LevitonCloud
{
    /// <summary>
    /// Build maps the routes onto three layers. First, authorized takes stateLock and looks up the
    /// session whose id equals the authorization or cookie header. Next, hub narrows the request to
    /// a panel or whem in a residence that canReach allows. Last, the view helpers deep-clone what
    /// they return, so replies don't share nodes with state. switchBreaker and reload build their
    /// data message while the lock is held and broadcast it after release, and send holds each
    /// socket's own SemaphoreSlim so a broadcast and a msg-get reply never write to one socket at
    /// once.
    /// </summary>
    public class CloudServer
    {
        public static readonly string DataFile = Path.Combine(AppContext.BaseDirectory, "cloud-data.json");

        private readonly object stateLock = new object();
        private readonly JsonObject state;
        /// session id -> user
        private readonly Dictionary<string, JsonObject> sessions = new Dictionary<string, JsonObject>();
        /// joined sockets, each with the lock that keeps its sends apart
        private readonly ConcurrentDictionary<WebSocket, SemaphoreSlim> joined = new ConcurrentDictionary<WebSocket, SemaphoreSlim>();

        public CloudServer(string dataFile)
        {
            state = JsonNode.Parse(File.ReadAllText(dataFile)).AsObject();
        }

        public static void Main(string[] args)
        {
            new CloudServer(DataFile).Build(args).Run();
        }

        public WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            app.UseWebSockets();
            app.Map("/", socket);
            app.MapPost("/api/v1/Person/login", login);
            app.MapGet("/api/v1/Person/{userId}/residentialPermissions", (HttpRequest r, string userId) =>
                authorized(r, user => (string)user["userId"] == userId ? reply(200, user["permissions"].DeepClone()) : error(404, "NOT_FOUND", "Unknown person")));
            app.MapGet("/api/v1/ResidentialAccounts/{id}/residences", (HttpRequest r, long id) =>
                authorized(r, user => !permissions(user).Any(p => (long?)p["residentialAccountId"] == id) ? error(404, "NOT_FOUND", "Unknown account")
                    : reply(200, new JsonArray(residencesOf(id).Select(rid => list("residences").First(x => (long)x["id"] == rid).DeepClone()).ToArray()))));
            app.MapGet("/api/v1/Residences/{id}/residentialBreakerPanels", (HttpRequest r, long id) =>
                authorized(r, user => !canReach(user, id) ? error(404, "NOT_FOUND", "Unknown residence")
                    : reply(200, new JsonArray(list("panels").Where(p => (long)p["residenceId"] == id).Select(p => (JsonNode)panelView(p, false)).ToArray()))));
            app.MapGet("/api/v1/Residences/{id}/iotWhems", (HttpRequest r, long id) =>
                authorized(r, user => !canReach(user, id) ? error(404, "NOT_FOUND", "Unknown residence")
                    : reply(200, new JsonArray(list("whems").Where(w => (long)w["residenceId"] == id).Select(w => (JsonNode)whemView(w)).ToArray()))));
            app.MapGet("/api/v1/ResidentialBreakerPanels/{id}", (HttpRequest r, string id) =>
                hub(r, "panels", id, panel => reply(200, panelView(panel, true))));
            app.MapGet("/api/v1/IotWhems/{id}", (HttpRequest r, string id) =>
                hub(r, "whems", id, whem => reply(200, whemView(whem))));
            app.MapGet("/api/v1/IotWhems/{id}/iotCts", (HttpRequest r, string id) =>
                hub(r, "whems", id, whem => reply(200, whem["iotCts"].DeepClone())));
            app.MapPut("/api/v1/ResidentialBreakerPanels/{id}", (HttpRequest r, string id) => reload(r, "panels", "residential", id));
            app.MapPut("/api/v1/IotWhems/{id}", (HttpRequest r, string id) => reload(r, "whems", "connected-devices", id));
            app.MapPut("/api/v1/ResidentialBreakers/{id}", switchBreaker);
            return app;
        }

        #region REST

        private async Task<IResult> login(HttpRequest request)
        {
            var body = await readBody(request);
            string email = (string)body?["email"], password = (string)body?["password"];
            if (email == null || password == null) { return error(400, "MISSING_FIELD", "email and password are required"); }
            lock (stateLock)
            {
                var user = list("users").FirstOrDefault(u => string.Equals((string)u["email"], email, StringComparison.OrdinalIgnoreCase));
                if (user == null || (string)user["password"] != password) { return error(401, "LOGIN_FAILED", "login failed"); }
                if ((bool?)user["twoStep"] == true) { return error(406, "INSUFFICIENT_DATA", "Two step sign-in required"); }
                var id = Guid.NewGuid().ToString("N");
                sessions[id] = user;
                return reply(200, new JsonObject { ["id"] = id, ["ttl"] = 1209600, ["userId"] = (string)user["userId"] });
            }
        }

        /// <summary>
        /// The reload request: answers with the hub and, with bandwidth 1, sends its data message
        /// to every joined socket.
        /// </summary>
        private async Task<IResult> reload(HttpRequest request, string kind, string model, string id)
        {
            var body = await readBody(request);
            JsonNode message = null;
            var result = hub(request, kind, id, h =>
            {
                if ((int?)body?["bandwidth"] == 1) { message = dataMessage(model, id); }
                return reply(200, kind == "panels" ? panelView(h, false) : whemView(h));
            });
            await broadcast(message);
            return result;
        }

        /// <summary>
        /// Applies remoteTrip or remoteOn to a breaker that can be switched remotely, answers with
        /// the breaker as it stood before, and sends its data message to every joined socket.
        /// </summary>
        private async Task<IResult> switchBreaker(HttpRequest request, string id)
        {
            var body = await readBody(request);
            JsonNode message = null;
            var result = authorized(request, user =>
            {
                var breaker = findBreaker(id, out var panel);
                if (breaker == null || !canReach(user, (long)panel["residenceId"])) { return error(404, "NOT_FOUND", "Unknown breaker"); }
                if ((bool?)breaker["canRemoteOn"] != true) { return error(400, "NOT_REMOTE", "This breaker can't be switched remotely"); }
                var before = breakerView(panel, breaker);
                if ((bool?)body?["remoteTrip"] == true) { breaker["remoteState"] = "ACTIVATE"; }
                else if ((bool?)body?["remoteOn"] == true) { breaker["remoteState"] = "RemoteON"; }
                else { return error(400, "MISSING_FIELD", "remoteTrip or remoteOn is required"); }
                message = dataMessage("residential-breakers", id);
                return reply(200, before);
            });
            await broadcast(message);
            return result;
        }

        private static async Task<JsonNode> readBody(HttpRequest request)
        {
            try { return await JsonNode.ParseAsync(request.Body); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Runs answer under the state lock for the session's user, or answers 401.
        /// </summary>
        private IResult authorized(HttpRequest request, Func<JsonObject, IResult> answer)
        {
            lock (stateLock)
            {
                foreach (var header in new[] { "authorization", "cookie" })
                {
                    if (sessions.TryGetValue(request.Headers[header].ToString(), out var user)) { return answer(user); }
                }
                return error(401, "AUTHORIZATION_REQUIRED", "Authorization Required");
            }
        }

        /// <summary>
        /// Finds a panel or whem that the session's user may reach, or answers 404.
        /// </summary>
        private IResult hub(HttpRequest request, string kind, string id, Func<JsonObject, IResult> answer)
        {
            return authorized(request, user =>
            {
                var h = list(kind).FirstOrDefault(x => (string)x["id"] == id);
                return h != null && canReach(user, (long)h["residenceId"]) ? answer(h) : error(404, "NOT_FOUND", "Unknown hub");
            });
        }

        private static IResult reply(int status, JsonNode body)
        {
            return Results.Content(body.ToJsonString(), "application/json", Encoding.UTF8, status);
        }

        private static IResult error(int status, string code, string message)
        {
            return reply(status, new JsonObject { ["error"] = new JsonObject { ["statusCode"] = status, ["code"] = code, ["message"] = message } });
        }

        #endregion
        #region STATE

        private IEnumerable<JsonObject> list(string name) => state[name].AsArray().Select(n => n.AsObject());

        private static IEnumerable<JsonObject> permissions(JsonObject user) => user["permissions"].AsArray().Select(n => n.AsObject());

        private static IEnumerable<JsonObject> breakers(JsonObject panel) => panel["residentialBreakers"].AsArray().Select(n => n.AsObject());

        private IEnumerable<long> residencesOf(long accountId) =>
            list("residentialAccounts").Where(a => (long)a["id"] == accountId).SelectMany(a => a["residences"].AsArray().Select(n => (long)n));

        /// <summary>
        /// A user reaches a residence named by a permission, or one of an account that a permission
        /// names.
        /// </summary>
        private bool canReach(JsonObject user, long residenceId)
        {
            return permissions(user).Any(p => (long?)p["residenceId"] == residenceId
                || (p["residentialAccountId"] != null && residencesOf((long)p["residentialAccountId"]).Contains(residenceId)));
        }

        private static JsonObject panelView(JsonObject panel, bool withBreakers)
        {
            var view = (JsonObject)panel.DeepClone();
            view.Remove("residentialBreakers");
            if (withBreakers) { view["residentialBreakers"] = breakerViews(panel); }
            return view;
        }

        private static JsonArray breakerViews(JsonObject panel) =>
            new JsonArray(breakers(panel).Select(b => (JsonNode)breakerView(panel, b)).ToArray());

        /// <summary>
        /// The breaker with this id and the panel that holds it; null when no panel does.
        /// </summary>
        private JsonObject findBreaker(string id, out JsonObject panel)
        {
            panel = list("panels").FirstOrDefault(p => breakers(p).Any(b => (string)b["id"] == id));
            return panel == null ? null : breakers(panel).First(b => (string)b["id"] == id);
        }

        private static JsonObject whemView(JsonObject whem)
        {
            var view = (JsonObject)whem.DeepClone();
            view.Remove("iotCts");
            return view;
        }

        /// <summary>
        /// A breaker's fields with its readings: one that is on draws its load at the panel's
        /// voltage, one that is off reads 0. An empty slot has no load and no readings.
        /// </summary>
        private static JsonObject breakerView(JsonObject panel, JsonObject breaker)
        {
            var view = (JsonObject)breaker.DeepClone();
            view.Remove("load");
            if (breaker["load"] == null) { return view; }
            bool on = (string)breaker["currentState"] == "Closed" && (string)breaker["remoteState"] != "ACTIVATE";
            double volts = (double?)panel["rmsVoltage"] ?? 120.0;
            double power = on ? (double)breaker["load"] : 0;
            view["power"] = power;
            view["rmsVoltage"] = volts;
            view["rmsCurrent"] = Math.Round(power / volts, 2);
            view["lineFrequency"] = 60.0;
            return view;
        }

        /// <summary>
        /// The data message of a panel (residential), a whem (connected-devices) or a breaker
        /// (residential-breakers); null for an unknown model or id.
        /// </summary>
        private JsonNode dataMessage(string model, string id)
        {
            JsonObject changes = null;
            if (model == "residential")
            {
                var panel = list("panels").FirstOrDefault(p => (string)p["id"] == id);
                if (panel == null) { return null; }
                changes = panelView(panel, false);
                changes["residential-breakers"] = breakerViews(panel);
            }
            else if (model == "connected-devices")
            {
                var whem = list("whems").FirstOrDefault(w => (string)w["id"] == id);
                if (whem == null) { return null; }
                changes = whemView(whem);
                changes["residential-cts"] = whem["iotCts"].DeepClone();
            }
            else if (model == "residential-breakers")
            {
                var breaker = findBreaker(id, out var panel);
                if (breaker == null) { return null; }
                changes = breakerView(panel, breaker);
                changes.Remove("id");
            }
            if (changes == null) { return null; }
            return new JsonObject { ["topic"] = "data", ["data"] = new JsonObject { ["model"] = model, ["modelId"] = id, ["changes"] = changes } };
        }

        #endregion
        #region SOCKET

        /// <summary>
        /// One socket: join with a live session's login body, then msg-get for data messages.
        /// </summary>
        private async Task socket(HttpContext context)
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            using var ws = await context.WebSockets.AcceptWebSocketAsync();
            var sendLock = new SemaphoreSlim(1, 1);
            try
            {
                string text;
                while ((text = await receive(ws)) != null)
                {
                    JsonNode message;
                    try { message = JsonNode.Parse(text); } catch (Exception) { continue; }
                    var topic = (string)message?["topic"];
                    if (topic == "join")
                    {
                        bool live;
                        lock (stateLock) { live = sessionOf(message["param"]?["id"]) is string id && sessions.ContainsKey(id); }
                        await send(ws, sendLock, new JsonObject { ["topic"] = "join", ["join"] = live ? "joined" : "refused" });
                        if (!live)
                        {
                            await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "refused", CancellationToken.None);
                            break;
                        }
                        joined[ws] = sendLock;
                    }
                    else if (topic == "msg-get" && joined.ContainsKey(ws))
                    {
                        JsonNode reply;
                        lock (stateLock) { reply = dataMessage((string)message["data"]?["model"], message["data"]?["modelId"]?.ToString()); }
                        if (reply != null) { await send(ws, sendLock, reply); }
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                joined.TryRemove(ws, out _);
            }
        }

        /// <summary>
        /// The session id inside the login body that join carries as a JSON string.
        /// </summary>
        private static string sessionOf(JsonNode param)
        {
            try { return (string)JsonNode.Parse((string)param)?["id"]; }
            catch (Exception) { return null; }
        }

        private static async Task<string> receive(WebSocket ws)
        {
            var buffer = new byte[8192];
            using var text = new MemoryStream();
            while (true)
            {
                var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) { return null; }
                text.Write(buffer, 0, result.Count);
                if (result.EndOfMessage) { return Encoding.UTF8.GetString(text.ToArray()); }
            }
        }

        private static async Task send(WebSocket ws, SemaphoreSlim sendLock, JsonNode message)
        {
            await sendLock.WaitAsync();
            try { await ws.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { sendLock.Release(); }
        }

        private async Task broadcast(JsonNode message)
        {
            if (message == null) { return; }
            foreach (var entry in joined)
            {
                try { await send(entry.Key, entry.Value, message); }
                catch (Exception) { joined.TryRemove(entry.Key, out _); }
            }
        }

        #endregion
    }
}
