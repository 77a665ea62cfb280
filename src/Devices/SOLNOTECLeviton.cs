/*
 * Signs in to a cloud panel service, discovers hubs (breaker panels and energy monitors) with
 * their breakers and current sensors, and publishes each hub meter and breaker as a device through
 * onAdd and onUpdate. Link stores the credentials, swaps in a fresh HTTP client, logs in, fetches
 * hubs and does a forced load, then starts the poller and the web socket. The socket joins with
 * the login response and pushes change sets, which are merged into the cached JSON objects under
 * dataLock. The poller reconnects stale sockets, refetches hubs periodically and falls back to
 * full HTTP reloads whenever the socket is not joined. HTTP calls serialise on httpsLock, Link and
 * polling serialise on loginLock, and each shared map has its own lock.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    public partial class SOLNOTECLeviton : SOLNOTECBaseActions
    {
        /// <summary>
        /// Default endpoints. checkLogin, Link and connectSocket read the baseUrl and socketUrl
        /// properties at call time, so an override must be set before those calls.
        /// </summary>
        public const string cBaseUrl = "https://my.leviton.com/api/";
        public const string cManufacturer = "Leviton";
        public const string cSocketUrl = "wss://socket.cloud.leviton.com/";

        private SOLNOTECHttp https;
        private SOLNOTECPolling polling;
        private SOLNOTECTimer syncTimer = null;

        /// <summary>
        /// Set when the last login or request ended with HttpOutcome.Later. After a failed hub
        /// refresh while it is set, refreshHubs stops its loop, and onPoll reports the poll as
        /// failed so the poller backs off. Because it is ThreadStatic, it only reflects requests
        /// made on the current thread.
        /// </summary>
        [ThreadStatic]
        private static bool retryLater;
        /// <summary>
        /// Counts polls toward the periodic hub refetch, which onPoll runs once this reaches 60 or
        /// when checkHubsEveryPoll is set.
        /// </summary>
        private int hubCheckCounter;
        private bool checkHubsEveryPoll;
        /// <summary>
        /// Set when the credentials are empty or the API judged them (400, 401, 403 or 406). While
        /// it is set, login does nothing and the poller skips its hub refetch; Link clears it.
        /// </summary>
        private volatile bool loginRequired;
        /// <summary>
        /// Checked before and after blocking steps so Link, login, the request loop and polling
        /// stop doing work once Dispose has run.
        /// </summary>
        private volatile bool disposed;
        /// <summary>
        /// Guards the https reference and every call made through it, so a login, a request and
        /// Link's client swap never interleave on the shared client.
        /// </summary>
        private readonly object httpsLock = new object();
        /// <summary>
        /// Held by Link and onPoll for their whole run so a relink and a poll cycle never overlap.
        /// </summary>
        private readonly object loginLock = new object();
        private string loginUsername = string.Empty;
        private string loginPassword = string.Empty;
        /// <summary>
        /// Session id from the last successful login, sent as the cookie header. Empty means the
        /// next httpsRequest logs in first.
        /// </summary>
        private string loginId = string.Empty;
        private string loginUserId = string.Empty;
        /// <summary>
        /// UTC time of the last login attempt. login waits until 10 seconds after it, and
        /// httpsRequest only re-logs after a refusal once 60 seconds have passed.
        /// </summary>
        private DateTime lastLogin = DateTime.MinValue;
        /// <summary>
        /// Known hubs, guarded by locking the list itself. Readers copy it before any network work
        /// so the lock is never held across requests.
        /// </summary>
        private readonly List<HubData> hubs = new List<HubData>();
        private readonly object dataLock = new object();
        /// <summary>
        /// Maps a breaker id to its hub and its cached breaker object. Socket changes are merged
        /// into that object in place, so entries and objects are only touched under dataLock.
        /// </summary>
        private readonly Dictionary<string, Tuple<HubData, LevitonJSONBreaker>> breakers = new Dictionary<string, Tuple<HubData, LevitonJSONBreaker>>();
        /// <summary>
        /// Maps a sensor id, as a string, to its hub and cached sensor object. Like breakers, it is
        /// guarded by dataLock.
        /// </summary>
        private readonly Dictionary<string, Tuple<HubData, LevitonJSONCt>> cts = new Dictionary<string, Tuple<HubData, LevitonJSONCt>>();
        private CPLLCWS socket;
        /// <summary>
        /// The whole login response body. onSocketOpen sends it as the join id, or closes the
        /// socket when it is empty.
        /// </summary>
        private string socketToken;
        /// <summary>
        /// Becomes true only when the server answers join with joined, not merely when the
        /// transport connects.
        /// </summary>
        private volatile bool isSocketOpened;
        /// <summary>
        /// Set when the socket joins or a hub refetch finds more hubs than were known; the next
        /// onPoll then runs a forced full refresh and clears it.
        /// </summary>
        private volatile bool fullRefreshPending;
        /// <summary>
        /// Set by forceRefresh; like fullRefreshPending, it makes the next onPoll run a forced full
        /// refresh.
        /// </summary>
        private volatile bool forcedRefreshPending;
        /// <summary>
        /// Holds the model.id keys already requested over the current socket, so duplicates are not
        /// resent. It is cleared on every socket open.
        /// </summary>
        private readonly HashSet<string> pendingRequestsIds = new HashSet<string>();
        /// <summary>
        /// Restarted whenever a socket is created or opened. It gives the socket age for the
        /// reconnect rules, and the staleness of hubs that have not sent anything yet.
        /// </summary>
        private readonly Stopwatch socketTimer = new Stopwatch();
        /// <summary>
        /// Time since each hub, keyed by hubId, last sent socket data. It is cleared on socket
        /// open, so a new socket starts with no per-hub history.
        /// </summary>
        private readonly Dictionary<string, Stopwatch> socketTimers = new Dictionary<string, Stopwatch>();
        /// <summary>
        /// Time since the last forced full reload. onPoll forces another once this reaches 900
        /// seconds, even while the socket is live.
        /// </summary>
        private readonly Stopwatch forceReceiveTimer = new Stopwatch();
        /// <summary>
        /// Poll interval in seconds handed to the poller by startPolling; changing it after Link
        /// has no effect until the next Link.
        /// </summary>
        private int pollingInterval = 60;

        public override int pollingSeconds { get { return pollingInterval; } set { pollingInterval = value; } }

        private string bUrl = cBaseUrl;
        public string baseUrl { get { return bUrl; } set { bUrl = value; } }

        private string sUrl = cSocketUrl;
        public string socketUrl { get { return sUrl; } set { sUrl = value; } }

        /// <summary>
        /// Indicates if the socket is currently connected and receiving data.
        /// </summary>
        public bool isLive { get { return isSocketOpened; } }

        /// <summary>
        /// Indicates if API returned a 406 Two Step error during the last login.
        /// </summary>
        private bool twoStepError;
        /// <summary>
        /// True when the last failed login returned status 406; a successful login clears it.
        /// </summary>
        public bool twoStep { get { return twoStepError; } }
      
        private void setTwoStep(bool b) { twoStepError = b; }

        /// <summary>
        /// Published devices keyed by device ID. Every reader and writer here locks the dictionary
        /// itself through Devices.
        /// </summary>
        private Dictionary<string, SOLNOTECBaseDevice> devices = new Dictionary<string, SOLNOTECBaseDevice>();
        public Dictionary<string, SOLNOTECBaseDevice> Devices { get { return devices; } }
        private void setDevices(Dictionary<string, SOLNOTECBaseDevice> value) { devices = value; }

        /// <summary>
        /// Mirrors loginRequired: true once the credentials were rejected or empty, until the next
        /// Link.
        /// </summary>
        public bool refusedLogin { get { return loginRequired; } }

        /// <summary>
        /// Pushes a new console delegate to the HTTP client, the poller, the current socket and
        /// every device already created; devices added later get it in addOrUpdateDevice.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;

            onConsole?.Invoke($"setConsole: new delegate has arrived!");

            if (https != null) { https.onConsole = console; }
            if (polling != null) { polling.onConsole = console; }

            // Reads the socket reference once so a concurrent swap cannot turn the null check and
            // the assignment into a null dereference.
            var wsock = socket;
            if (wsock != null) { wsock.onConsole = console; }

            lock (Devices)
            {
                foreach (var device in Devices.Values)
                {
                    device.onConsole = console;
                }
            }
        }

        /// <summary>
        /// Tests credentials on a throwaway client without touching the session. It returns true
        /// when login yields an id, and false for blank input or a credential status (400, 401,
        /// 403, 406). It returns null when the server could not be reached, replied some other way,
        /// or an exception occurred.
        /// </summary>
        public bool? checkLogin(string email, string password)
        {
            onConsole?.Invoke("checkLogin: Checking email=" + email);
            try
            {
                if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
                {
                    return false;
                }
                using (var http = new SOLNOTECHttp(false, true))
                {
                    http.onConsole = onConsole;
                    http.onException = onException;
                    http.Link(baseUrl, 8, "application/json");
                    var result = http.postJSON<LevitonJSONToken>("v1/Person/login", loginBody(email.Trim(), password), 1);
                    if (!http.Answered) { return null; }
                    // A successful reply without an id is indeterminate, not a rejection.
                    if (http.Succeeded) { return !string.IsNullOrEmpty(result?.id) ? true : null; }
                    if (isLoginOutcome(http.Status)) { return false; }
                    return null;
                }
            }
            catch (Exception e)
            {
                onException?.Invoke(nameof(checkLogin), e);
            }
            return null;
        }

        /// <summary>
        /// Statuses that mean the server judged the credentials. login treats them as fatal and
        /// stops trying until Link is called again.
        /// </summary>
        private bool isLoginOutcome(int status)
        {
            onConsole?.Invoke($"isLoginOutcome(status={status})");
            return status == 400 || status == 401 || status == 403 || status == 406;
        }

        private Dictionary<string, object> loginBody(string email, string password)
        {
            onConsole?.Invoke("loginBody: email=" + email);
            return new Dictionary<string, object> { { "email", email }, { "password", password } };
        }

        /// <summary>
        /// Resets everything and connects. It returns true only when login and hub discovery
        /// succeed. The order is: stop socket and poller, store the trimmed credentials and clear
        /// the session, reject empty input, swap in a new client, log in, fetch hubs, force a load,
        /// then start polling and the socket.
        /// </summary>
        public bool Link(string email, string password)
        { 
            onConsole?.Invoke($"Link({email})...interval={pollingSeconds}");
            try
            {
                onBegin?.Invoke();
                // Socket and poller are stopped first so their callbacks cannot use the old
                // session while the credentials change.
                disconnectSocket();
                stopPolling();
                lock (loginLock)
                {
                    loginUsername = (email ?? string.Empty).Trim();
                    loginPassword = password ?? string.Empty;
                    loginId = string.Empty;
                    lastLogin = DateTime.MinValue;
                    loginRequired = false;
                    // Empty credentials are reported as an invalid login without sending any
                    // request.
                    if (loginUsername.Length == 0 || loginPassword.Length == 0)
                    {
                        loginRequired = true;
                        onInvalidLogin?.Invoke();
                        onEnd?.Invoke();
                        return false;
                    }
                    var newHttp = new SOLNOTECHttp(false, true);
                    newHttp.onConsole = onConsole;
                    newHttp.onException = onException;
                    newHttp.Link(baseUrl, 15, "application/json");
                    SOLNOTECHttp oldHttp;
                    // The client is swapped under httpsLock so no request is in flight on it; the
                    // old client is disposed after the lock is released.
                    lock (httpsLock)
                    {
                        oldHttp = https;
                        https = newHttp;
                    }
                    if (oldHttp != null) { oldHttp.Dispose(); }
                    // Because && binds tighter than ||, discovery only fails the link when
                    // fetchHubs reports failure and also found zero hubs. A failed fetch that
                    // still found some hubs goes on to the forced load.
                    if (disposed || !login() || !fetchHubs(out int hubCount) && hubCount == 0)
                    {
                        onEnd?.Invoke();
                        return false;
                    }
                    // Forces a load of every hub before the poller starts, so hub and breaker
                    // devices exist once Link returns.
                    refreshHubs(true);
                }
                // Skipped when Dispose ran during login, so no poller or socket is started for a
                // disposed driver.
                if (!disposed)
                {
                    startPolling();
                    connectSocket();
                }
                isLinked = true;
                onEnd?.Invoke();
                return true;
            }
            catch (Exception e)
            {
                onException?.Invoke(nameof(Link), e);
                onEnd?.Invoke();
            }
            return false;
        }

        /// <summary>
        /// Sets disposed first so loops already running stop at their next check, then tears down
        /// the socket, the poller and the client. The client is detached under httpsLock and
        /// disposed outside it.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke("Dispose()");
            disposed = true;
            disconnectSocket();
            stopPolling();
            SOLNOTECHttp oldHttp;
            lock (httpsLock)
            {
                oldHttp = https;
                https = null;
            }
            if (oldHttp != null) { oldHttp.Dispose(); }
        }

        /// <summary>
        /// Posts the stored credentials. On success it keeps the session id and user id, stores the
        /// raw response as the socket token and sets the cookie header. Failures go to onError;
        /// credential statuses also set loginRequired and raise onInvalidLogin.
        /// </summary>
        private bool login()
        {
            onConsole?.Invoke("login: user=" + loginUsername);
            if (disposed || loginRequired) { return false; }
            // Spaces attempts at least 10 seconds apart. Example: last login at t=5 s and now t=9
            // s gives a 6 second sleep before posting.
            TimeSpan delay = lastLogin.AddSeconds(10) - DateTime.UtcNow;
            if (delay > TimeSpan.Zero) { Thread.Sleep(delay); }
            if (disposed) { return false; }
            string errorMessage = null;
            bool fatalLogin = false;
            lock (httpsLock)
            {
                if (https == null) { return false; }
                lastLogin = DateTime.UtcNow;
                // Resets the cookie header before the login call; it is set to the new session id
                // only on success.
                https.AddDefaultHeader("cookie", null);
                var token = https.postJSON<LevitonJSONToken>("v1/Person/login", loginBody(loginUsername, loginPassword), 1);
                isOnline = https.Answered;
                retryLater = https.Outcome == HttpOutcome.Later;
                if (!https.Answered)
                {
                    errorMessage = "Unable to login: " + https.NoAnswerReason + ".";
                }
                else if (!https.Succeeded || string.IsNullOrEmpty(token?.id) || string.IsNullOrEmpty(token.userId)) 
                {
                    setTwoStep(https.Status == 406); 
                    fatalLogin = isLoginOutcome(https.Status);
                    if (fatalLogin)
                    {
                        loginRequired = true;
                        errorMessage = twoStep ? $"Two Step login is not available yet!" : string.Format("Unable to login! Status={0}. {1}", https.Status, getAPIError());
                    }
                    else
                    {
                        errorMessage = string.Format("Unable to login! Status={0}", https.Status);
                    }
                }
                else
                {
                    setTwoStep(false);
                    loginId = token.id;
                    loginUserId = token.userId;
                    // Taken from the client right after the login call, so it is that call's
                    // response body.
                    socketToken = https.getContentString();
                    https.AddDefaultHeader("cookie", loginId);
                    onConsole?.Invoke(string.Format("login: Logged-in successfully, userId={0}, ttl={1}", loginUserId, token.ttl));
                }
            }
            if (errorMessage == null) { return true; }
            // Raised outside httpsLock so error handlers cannot block other requests.
            onError?.Invoke(errorMessage);
            if (fatalLogin) { onInvalidLogin?.Invoke(); }
            return false;
        }
        
        /// <summary>
        /// Reads error.message, falling back to error.code, from the shared client's last response
        /// body. It returns empty when the body has neither or fails to parse. Callers hold
        /// httpsLock, so the body belongs to their own request.
        /// </summary>
        private string getAPIError()
        {
            onConsole?.Invoke($"getAPIError() invoked");
            try
            {
                var resp = JsonConvert.DeserializeObject<LevitonJSONError>(https.getContentString() ?? string.Empty);
                return resp?.error?.message ?? resp?.error?.code ?? string.Empty;
            }
            catch (Exception) { }
            return string.Empty;
        }

        /// <summary>
        /// Sends one JSON request and deserialises the reply into T, allowing one retry after a
        /// fresh login. It returns null on no answer, an error status, a parse failure or disposal.
        /// An empty successful body yields a new default T, so null always means failure. A
        /// non-null accept is sent as the authorization header.
        /// </summary>
        private T httpsRequest<T>(string aLabel, string method, string url, object body, string accept, bool quiet) where T : class
        {
            onConsole?.Invoke("httpsRequest: label=" + aLabel + ", " + method + ", " + url);
            // At most two passes; the second only happens when the first was refused and a
            // re-login was allowed.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                if (disposed) { return null; }
                // An empty session id, which is how a refusal is recorded, triggers a login before
                // sending.
                if (loginId.Length == 0 && !login()) { return null; }
                SOLNOTECHttp localHttps;
                int status;
                string errorMessage = null;
                Exception exception = null;
                T resultObj = null;
                bool reauth = false;
                lock (httpsLock)
                {
                    localHttps = https;
                    if (localHttps == null) { return null; }
                    // Captures the id used for this request so the refusal branch only clears it
                    // if no concurrent login has already replaced it.
                    var loginToken = loginId;
                    Dictionary<string, string> headers;
                    if (accept != null)
                    {
                        headers = new Dictionary<string, string>();
                        headers.Add("authorization", accept);
                    }
                    else
                    {
                        headers = null;
                    }
                    var bodyJson = body == null ? null : JsonConvert.SerializeObject(body);
                    var response = localHttps.sendString(method, url, bodyJson, headers, "application/json");
                    status = localHttps.Status;
                    var outcome = localHttps.Outcome;
                    isOnline = localHttps.Answered;
                    // Records the outcome in the per-thread flag that refreshHubs and onPoll read
                    // after their requests.
                    retryLater = outcome == HttpOutcome.Later;
                    if (!localHttps.Answered)
                    {
                        errorMessage = "Unable to " + aLabel + ": HTTPS error " + localHttps.NoAnswerReason + ".";
                    }
                    else if (localHttps.Succeeded)
                    {
                        try
                        {
                            resultObj = !string.IsNullOrWhiteSpace(response) ? JsonConvert.DeserializeObject<T>(response) : null;
                            if (resultObj == null) { resultObj = Activator.CreateInstance<T>(); }
                        }
                        catch (Exception e)
                        {
                            exception = e;
                        }
                    }
                    else if (outcome == HttpOutcome.Refused && attempt == 0 && !quiet && DateTime.UtcNow - lastLogin > TimeSpan.FromSeconds(60))
                    {
                        reauth = true;
                        if (loginId == loginToken) { loginId = string.Empty; }
                    }
                    else
                    {
                        errorMessage = string.Format("Unable to {0}: HTTPS error '{1}'. {2}", aLabel, status, getAPIError());
                    }
                }
                // Results and errors are handled after releasing httpsLock so callbacks never run
                // while the client is held.
                if (resultObj != null) { return resultObj; }
                if (exception != null) { onException?.Invoke("Unable to " + aLabel + ": Parse exception.", exception); return null; }
                if (!reauth) 
                {
                    // Quiet callers get console output instead of onError.
                    if (quiet) { onConsole?.Invoke(errorMessage); }
                    else { onError?.Invoke(errorMessage); }
                    return null; 
                }
            }
            return null;
        }

        /// <summary>
        /// Adds a hub once per id. It names the hub from its model, falling back to Branch for
        /// panels or Hub otherwise, and creates its meter object. The meter is not published here;
        /// it reaches Devices the first time UpdateMeterWithData runs for the hub. apiPath prefixes
        /// the id with the same model name the socket uses.
        /// </summary>
        private void registerHub(string hubId, string model, string name, bool breaker)
        {
            onConsole?.Invoke($"registerHub(hubId={hubId}, model={model}, name={name}, breaker={breaker})");
            if (string.IsNullOrEmpty(hubId)) { return; }
            lock (hubs)
            {
                if (hubs.Any(h => h.hubId == hubId)) { return; }
                string hubModel = string.IsNullOrWhiteSpace(model) ? (breaker ? "Branch" : "Hub") : model.Trim(); 
                hubs.Add(new HubData
                {
                    hubId = hubId,
                    model = hubModel,
                    isBreaker = breaker,
                    apiPath = (breaker ? "residential" : "connected-devices") + "." + hubId,
                    meter = new LevitonMeter(this, hubId + ".meter", hubModel, string.IsNullOrEmpty(name) ? (breaker ? "Branch" : "Hub") : name)
                });
            }
        }
        
        /// <summary>
        /// Optionally reloads all hubs first, passing whether the socket is joined, and waits 2
        /// seconds. It then refreshes each hub by type. It returns true when at least one hub
        /// refreshed, when there are no hubs, or when disposal cut it short. It stops after the
        /// first failure whose request ended with a Later outcome.
        /// </summary>
        private bool refreshHubs(bool forceLoad)
        {
            onConsole?.Invoke($"refreshHubs(forceLoad={forceLoad})");
            List<HubData> hubCopy;
            lock (hubs) 
            { 
                hubCopy = hubs.ToList(); 
            }
            if (hubCopy.Count == 0) { return true; }
            if (forceLoad)
            {
                reloadHubs(hubCopy, isSocketOpened);
                // Skipped once disposed so Dispose is not held up by the pause.
                if (!disposed) { Thread.Sleep(2000); }
            }
            int succeeded = 0;
            foreach (var hub in hubCopy)
            {
                if (disposed) { return true; }
                var success = hub.isBreaker ? refreshBreaker(hub) : refreshHub(hub);
                if (success) { succeeded++; } else if (retryLater) { break; }
            }
            return succeeded > 0;
        }

        /// <summary>
        /// A panel is online only when its status is connected or online. An energy monitor counts
        /// as online unless connected is explicitly false. A hub with no data, or data of another
        /// type, counts as online.
        /// </summary>
        private static bool getOnlineStatus(HubData hub)
        {
            if (hub.data is LevitonJSONPanel h) { return h.status == "connected" || h.status == "online"; }
            var whem = hub.data as LevitonJSONWhem;
            return whem == null || (whem.connected ?? true);
        }

        /// <summary>
        /// Recomputes a hub meter from cached data. Voltage sums the two leg voltages. Frequency
        /// comes from the first breaker reporting one on panels, or from leg A on monitors. Power
        /// sums breaker power with missing values as 0. Example: legs 120 and 121 V give 241 V, and
        /// breakers at 500, null and 300 W give 800 W. apply's result decides whether onUpdate
        /// fires.
        /// </summary>
        private void UpdateMeterWithData(HubData hub)
        {
            onConsole?.Invoke("UpdateMeterWithData: " + hub.model);
            lock (dataLock)
            {
                var hubBreakers = breakers.Values.Where(t => t.Item1 == hub).Select(t => t.Item2).ToList();
                double? voltage = null, freq = null;
                LevitonJSONPanel data = hub.data as LevitonJSONPanel;
                LevitonJSONWhem dataWhem = hub.data as LevitonJSONWhem;
                if (data != null)
                {
                    voltage = sum(data.rmsVoltage, data.rmsVoltage2);
                    freq = hubBreakers.Select(b => b.lineFrequency).FirstOrDefault(f => f.HasValue);
                }
                else if (dataWhem != null)
                {
                    voltage = sum(dataWhem.rmsVoltageA, dataWhem.rmsVoltageB);
                    freq = dataWhem.frequencyA;
                }
                // With no breakers the power is null rather than 0, so a monitor without breakers
                // reports no reading instead of zero watts.
                double? activePower = hubBreakers.Count != 0 ? hubBreakers.Sum(b => b.power ?? 0) : null;
                addOrUpdateDevice(hub.meter, hub.meter.apply(activePower, null, voltage, freq, hub.isAvailable));
            }
        }

        /// <summary>
        /// Skips placeholder slots and stores each breaker under its id, replacing any earlier
        /// entry with that id. It then updates each breaker's device state while still holding
        /// dataLock.
        /// </summary>
        private void registerBreakers(HubData hub, List<LevitonJSONBreaker> list)
        {
            onConsole?.Invoke(string.Format("registerBreakers(hub={0}, count={1})", hub.model, list.Count));
            lock (dataLock)
            {
                foreach (var breaker in list.Where(isRealBreaker))
                {
                    breakers[breaker.id] = Tuple.Create(hub, breaker);
                    UpdateBreakerState(hub, breaker);
                }
            }
        }

        /// <summary>
        /// Keys by id.ToString() so socket messages, whose ids are read as strings, find the same
        /// entry.
        /// </summary>
        private void registerCts(HubData hub, List<LevitonJSONCt> list)
        {
            onConsole?.Invoke(string.Format("registerCts(hub={0}, count={1})", hub.model, list.Count));
            lock (dataLock)
            {
                foreach (var ct in list.Where(c => c != null))
                {
                    cts[ct.id.ToString()] = Tuple.Create(hub, ct);
                    ApplyCtToHub(hub, ct);
                }
            }
        }

        /// <summary>
        /// Rejects breakers without an id and slots whose model starts with NONE or EMPTY, ignoring
        /// case; a null model counts as real.
        /// </summary>
        private static bool isRealBreaker(LevitonJSONBreaker breaker)
        {
            string model = breaker.model ?? string.Empty;
            return !string.IsNullOrEmpty(breaker.id)
                && !model.StartsWith("NONE", StringComparison.OrdinalIgnoreCase)
                && !model.StartsWith("EMPTY", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null only when both sides are null. A missing side counts as 0, so 120 and null give
        /// 120.
        /// </summary>
        private static double? sum(double? a, double? b)
        {
            if (!a.HasValue && !b.HasValue) { return null; }
            return a.GetValueOrDefault() + b.GetValueOrDefault();
        }

        /// <summary>
        /// Returns the stored device for id when it is of type T; otherwise it returns a newly
        /// created one that is not stored. create runs outside the lock, and a stored device of
        /// another type stays in place.
        /// </summary>
        private T getOrCreateDevice<T>(string id, Func<T> create) where T : SOLNOTECBaseDevice
        {
            onConsole?.Invoke("getOrCreateDevice: " + id);
            lock (Devices)
            {
                SOLNOTECBaseDevice existing;
                if (Devices.TryGetValue(id, out existing) && existing is T)
                {
                    return (T)existing;
                }
            }
            return create();
        }

        /// <summary>
        /// The first time an ID is seen, stores the device, wires the console and exception
        /// delegates and raises onAdd only. Later calls raise onUpdate only when changed is true.
        /// </summary>
        private void addOrUpdateDevice(SOLNOTECBaseDevice device, bool changed)
        {
            onConsole?.Invoke(string.Format("addOrUpdateDevice(id={0}, changed={1})", device.ID, changed));
            bool added;
            lock (Devices)
            {
                added = !Devices.ContainsKey(device.ID);
                if (added)
                {
                    device.onConsole = onConsole;
                    device.onException = onException;
                    Devices[device.ID] = device;
                }
            }
            // Events are raised after the Devices lock is released so handlers can read Devices
            // without deadlocking.
            if (added)
            {
                onConsole?.Invoke(string.Format("addOrUpdateDevice: added {0}", device));
                onAdd?.Invoke(device);
                return;
            }
            if (changed)
            {
                onUpdate?.Invoke(device);
            }
        }

        /// <summary>
        /// Marks the hub and each of its still-available devices unavailable, raising onUpdate for
        /// each. It works on a copy because belongsToHub takes the Devices lock for every device.
        /// </summary>
        private void markHubUnavailable(HubData hub)
        {
            onConsole?.Invoke("markHubUnavailable: " + hub.model);
            if (disposed) { return; }
            hub.isAvailable = false;
            List<SOLNOTECBaseDevice> deviceCopy;
            lock (Devices)
            {
                deviceCopy = Devices.Values.ToList();
            }
            foreach (var device in deviceCopy.Where(d => d.isAvailable && belongsToHub(d, hub)))
            {
                device.isAvailable = false;
                onUpdate?.Invoke(device);
            }
        }

        /// <summary>
        /// Breaker devices match by HubId. Other devices match when their ID starts with hubId plus
        /// .ct, or when a breaker on that hub uses them as its Meter. Example: hub A1 owns device
        /// A1.ct2.
        /// </summary>
        private bool belongsToHub(SOLNOTECBaseDevice device, HubData hub)
        {
            onConsole?.Invoke("belongsToHub: " + device.ID + ", " + hub.hubId);
            var breakerDevice = device as LevitonBreaker;
            if (breakerDevice != null)
            {
                return breakerDevice.HubId == hub.hubId;
            }
            string id = device.ID ?? string.Empty;
            if (id.StartsWith(hub.hubId + ".ct"))
            {
                return true;
            }
            lock (Devices)
            {
                return Devices.Values.OfType<LevitonBreaker>().Any(b => b.HubId == hub.hubId && b.Meter.ID == id);
            }
        }

        /// <summary>
        /// Builds a new socket that allows 90 silent seconds, and binds each callback to that
        /// socket object so events from a replaced socket can be ignored. Only after Link succeeds
        /// does it swap the socket in, dispose the old one, restart the age timer and open it.
        /// </summary>
        private void connectSocket()
        {
            onConsole?.Invoke("connectSocket: " + socketUrl);
            if (disposed || string.IsNullOrEmpty(socketUrl)) { return; }
            var ws = new CPLLCWS();
            ws.onConsole = onConsole;
            ws.onException = onException;
            ws.UseOwnClient = true;
            ws.SilentSeconds = 90;
            ws.onOpened = () => onSocketOpen(ws);
            ws.onMessageReceived = message => onMessageReceived(ws, message);
            ws.onClosed = () => onSocketClose(ws);
            ws.onError = error => onConsole?.Invoke("Socket error: " + error);
            if (!ws.Link(socketUrl))
            {
                ws.Dispose();
                return;
            }
            // The atomic swap hands each replaced socket to only one caller for disposal, even
            // when disconnectSocket runs at the same time.
            var oldSocket = Interlocked.Exchange(ref socket, ws);
            if (oldSocket != null) { oldSocket.Dispose(); }
            socketTimer.Restart();
            ws.Open();
        }

        private void disconnectSocket()
        {
            onConsole?.Invoke($"disconnectSocket()");
            // Cleared before the swap so the poller stops treating the socket as live while it is
            // being torn down.
            isSocketOpened = false;
            var sock = Interlocked.Exchange(ref socket, null);
            if (sock != null) sock.Dispose();
        }
        
        /// <summary>
        /// On transport open, resets the joined flag, the age timer, pending requests and per-hub
        /// timers, then sends join with the login token. The joined flag is set only when the reply
        /// arrives in onMessageReceived.
        /// </summary>
        private void onSocketOpen(CPLLCWS aSocket)
        {
            onConsole?.Invoke($"onSocketOpen()");
            // Ignores events from a socket that has since been replaced.
            if (aSocket != socket) return;
            isSocketOpened = false;
            socketTimer.Restart();
            lock (pendingRequestsIds) { pendingRequestsIds.Clear(); }
            var token = socketToken;
            if (string.IsNullOrEmpty(token)) { aSocket.Close(false); return; }
            lock (socketTimers) socketTimers.Clear();
            aSocket.Send("{\"topic\":\"join\",\"param\":{\"id\":" + JsonConvert.ToString(token) + "}}");
        }

        /// <summary>
        /// Clears the live flag only for the current socket; the next onPoll sees it closed,
        /// reopens it and falls back to a full HTTP refresh.
        /// </summary>
        private void onSocketClose(CPLLCWS aSocket)
        {
            onConsole?.Invoke($"onSocketClose()");
            if (aSocket != socket) return;
            isSocketOpened = false;
        }

        /// <summary>
        /// Handles two topics. A join reply of joined marks the socket live, requests fresh data
        /// for every hub and breaker, and triggers an immediate poll with a full refresh. data
        /// messages are merged by ReceiveSocket. Other topics are ignored, and parse errors go to
        /// onException.
        /// </summary>
        private void onMessageReceived(CPLLCWS aSocket, string message)
        {
            onConsole?.Invoke("onMessageReceived: " + message);
            try
            {
                if (aSocket != socket || disposed) { return; }
                var obj = JObject.Parse(message);
                string topic = (string)obj["topic"];
                if (topic == "join" && (string)obj["join"] == "joined")
                {
                    isSocketOpened = true;
                    // Rechecks after setting the flag so it is not left true if the socket was
                    // swapped in the meantime.
                    if (aSocket != socket) { isSocketOpened = false; return; }
                    markAllDataAsStale(aSocket);
                    fullRefreshPending = true;
                    Sync();
                } 
                else if (topic == "data")
                {
                    var data = obj["data"] as JObject;
                    if (data != null)
                    {
                        ReceiveSocket(data);
                    }
                }
            }
            catch (Exception e)
            {
                onException?.Invoke(nameof(onMessageReceived), e);
            }
        }

        /// <summary>
        /// Sends one msg-get per hub, plus one per breaker for panels whose version passes
        /// isHardware. Requests already pending on this socket are skipped.
        /// </summary>
        private void markAllDataAsStale(CPLLCWS aSocket)
        {
            onConsole?.Invoke($"markAllDataAsStale()");
            List<HubData> hubCopy;
            lock (hubs) { hubCopy = hubs.ToList(); }
            foreach (var entry in hubCopy)
            {
                requestDeviceUpdate(aSocket, entry.isBreaker ? "residential" : "connected-devices", entry.hubId);
                if (entry.isBreaker && isHardware(entry.version))
                {
                    List<string> relatedBreakers;
                    lock (dataLock)
                    {
                        relatedBreakers = breakers.Where(kv => kv.Value.Item1 == entry).Select(kv => kv.Key).ToList();
                    }
                    foreach (var breakerId in relatedBreakers)
                    {
                        requestDeviceUpdate(aSocket, "residential-breakers", breakerId);
                    }
                }
            }
        }

        private void requestDeviceUpdate(CPLLCWS aSocket, string apiModel, string relatedId)
        {
            onConsole?.Invoke("requestDeviceUpdate: " + apiModel + ", " + relatedId);
            // Key is model.id, for example residential-breakers.B7; HashSet.Add returns false for
            // a repeat, which skips the send.
            lock (pendingRequestsIds) { if (!pendingRequestsIds.Add(apiModel + "." + relatedId)) { return; } }
            var data = new Dictionary<string, object> { { "model", apiModel }, { "modelId", relatedId } };
            aSocket.Send(JsonConvert.SerializeObject(new Dictionary<string, object> { { "topic", "msg-get" }, { "data", data } }));
        }

        /// <summary>
        /// True when the text before the first dot is not an integer or is at least 2. Examples:
        /// 2.1 and abc give true, 1.9 gives false, and null or empty gives true.
        /// </summary>
        private static bool isHardware(string aVersion)
        {
            int major;
            return !int.TryParse((aVersion ?? string.Empty).Split('.')[0], out major) || major >= 2;
        }

        /// <summary>
        /// Routes one change set by model. For hub models, nested breaker and sensor arrays are
        /// merged item by item, the remaining fields are merged into the hub's cached data, and
        /// availability is recomputed. Breaker and sensor models merge into the single cached item
        /// named by modelId. Afterwards the hub's receive timer restarts and each touched hub's
        /// meter is recomputed once.
        /// </summary>
        private void ReceiveSocket(JObject obj)
        {
            onConsole?.Invoke(string.Format("ReceiveSocket(model={0}, id={1})", obj["model"], obj["modelId"]));
            string apiModel = (string)obj["model"] ?? string.Empty;
            var relatedId = obj["modelId"]?.ToString();
            var changes = obj["changes"] as JObject;
            if (changes == null || string.IsNullOrEmpty(relatedId)) { return; }
            // A set so a hub touched by several items is recomputed only once; null entries from
            // unknown ids are skipped at the end.
            HashSet<HubData> updatedHubs = new HashSet<HubData>(); // Track which hubs were updated
            bool isHubModel = apiModel == "residential" || apiModel == "connected-devices";
            if (isHubModel)
            {
                if (changes["residential-breakers"] is JArray changedBreakers)
                {
                    foreach (var item in changedBreakers.OfType<JObject>())
                    { 
                        updatedHubs.Add(ReceiveSocketBreaker(item));
                    }
                }
                if (changes["residential-cts"] is JArray changedCts)
                {
                    foreach (var item in changedCts.OfType<JObject>()) 
                    { 
                        updatedHubs.Add(ReceiveSocketCt(item)); 
                    }
                }
                HubData changedHub;
                lock (hubs) { changedHub = hubs.FirstOrDefault(j => j.hubId == relatedId); }
                // Works on a clone, so removing the nested arrays leaves the message intact and
                // only top-level hub fields are merged.
                var hubChanges = (JObject)changes.DeepClone();
                hubChanges.Remove("residential-breakers");
                hubChanges.Remove("residential-cts");
                if (changedHub != null && changedHub.data != null && hubChanges.Count > 0)
                {
                    lock (dataLock)
                    {
                        JsonConvert.PopulateObject(hubChanges.ToString(Formatting.None), changedHub.data);
                    }
                    var whem = changedHub.data as LevitonJSONWhem;
                    // Monitors report their version inside data, and this copy is what
                    // markAllDataAsStale checks.
                    if (whem != null && whem.version != null) { changedHub.version = whem.version; }
                    bool wasAvailable = changedHub.isAvailable;
                    changedHub.isAvailable = getOnlineStatus(changedHub);
                    // Only a change in availability re-applies every breaker and sensor of the
                    // hub, so their devices pick up the new state.
                    if (wasAvailable != changedHub.isAvailable) { UpdateHubAvailability(changedHub); }
                    updatedHubs.Add(changedHub);
                }
            }
            else if (apiModel == "residential-breakers")
            {
                // The change body carries no id, so modelId is written in for the lookup; it is
                // also merged into the cached object, which holds the same id.
                changes["id"] = relatedId;
                updatedHubs.Add(ReceiveSocketBreaker(changes));
            }
            else if (apiModel == "residential-cts")
            {
                changes["id"] = relatedId;
                updatedHubs.Add(ReceiveSocketCt(changes));
            }
            else
            {
                onConsole?.Invoke("ReceiveSocket: Unknown model " + apiModel + " received.");
            }
            HubData receivedHub;
            if (isHubModel)
            {
                lock (hubs) { receivedHub = hubs.FirstOrDefault(j => j.hubId == relatedId); }
            }
            else
            {
                // For breaker and sensor models, the owning hub comes from the lookup results and
                // is null when every id was unknown.
                receivedHub = updatedHubs.FirstOrDefault(h => h != null);
            }
            if (receivedHub != null) { markReceived(receivedHub); }
            // Update the meter once for each updated hub
            foreach (var hub in updatedHubs.Where(h => h != null))
            {
                UpdateMeterWithData(hub);
            }
        }

        /// <summary>
        /// Restarts the hub's silence timer, creating it on the first message since the socket
        /// opened.
        /// </summary>
        private void markReceived(HubData hub)
        {
            onConsole?.Invoke("markReceived: " + hub.model);
            lock (socketTimers)
            {
                Stopwatch timer;
                if (!socketTimers.TryGetValue(hub.hubId, out timer))
                {
                    socketTimers[hub.hubId] = timer = new Stopwatch();
                }
                timer.Restart();
            }
        }

        /// <summary>
        /// Returns the longest time any available hub has gone without socket data; a hub with no
        /// message yet on this socket uses the socket age. Example: hubs silent for 40 s and 170 s
        /// give 170, past onPoll's 150 second limit. It returns 0 when no hub is available.
        /// </summary>
        private double maxStaleSeconds()
        {
            onConsole?.Invoke("maxStaleSeconds()");
            List<HubData> hubCopy;
            lock (hubs) { hubCopy = hubs.Where(h => h.isAvailable).ToList(); }
            double result = 0;
            lock (socketTimers)
            {
                foreach (var hub in hubCopy)
                {
                    Stopwatch timer;
                    double seconds = socketTimers.TryGetValue(hub.hubId, out timer) ? timer.Elapsed.TotalSeconds : socketTimer.Elapsed.TotalSeconds;
                    result = Math.Max(result, seconds);
                }
            }
            return result;
        }

        /// <summary>
        /// Merges changes into the cached breaker and returns its hub, or null for an unknown id. A
        /// boolean power of true, on a breaker that cannot be switched on remotely and with no
        /// nextRestoreState in the message, sets currentState to OFF before the device is updated.
        /// </summary>
        private HubData ReceiveSocketBreaker(JObject obj)
        {
            onConsole?.Invoke(string.Format("ReceiveSocketBreaker(id={0})", obj["id"]));
            string breakerId = obj["id"]?.ToString() ?? string.Empty;
            lock (dataLock)
            {
                Tuple<HubData, LevitonJSONBreaker> entry;
                if (!breakers.TryGetValue(breakerId, out entry)) { return null; }
                var breaker = entry.Item2;
                JsonConvert.PopulateObject(obj.ToString(Formatting.None), breaker);
                var powerToken = obj["power"];
                if (powerToken != null && powerToken.Type == JTokenType.Boolean && (bool)powerToken && !(breaker.canRemoteOn ?? false) && obj["nextRestoreState"] == null)
                {
                    breaker.currentState = "OFF";
                }
                UpdateBreakerState(entry.Item1, breaker);
                return entry.Item1;
            }
        }

        /// <summary>
        /// Merges changes into the cached sensor and re-applies it to its hub, returning that hub
        /// or null for an unknown id.
        /// </summary>
        private HubData ReceiveSocketCt(JObject obj)
        {
            onConsole?.Invoke(string.Format("ReceiveSocketCt(id={0})", obj["id"]));
            string ctId = obj["id"]?.ToString() ?? string.Empty;
            lock (dataLock)
            {
                Tuple<HubData, LevitonJSONCt> entry;
                if (!cts.TryGetValue(ctId, out entry)) { return null; }
                JsonConvert.PopulateObject(obj.ToString(Formatting.None), entry.Item2);
                ApplyCtToHub(entry.Item1, entry.Item2);
                return entry.Item1;
            }
        }

        /// <summary>
        /// Re-applies every breaker and sensor of the hub after an availability change; the ToList
        /// copies keep the updates from disturbing the enumeration.
        /// </summary>
        private void UpdateHubAvailability(HubData hub)
        {
            onConsole?.Invoke("UpdateHubAvailability: " + hub.model);
            lock (dataLock)
            {
                foreach (var entry in breakers.Values.Where(t => t.Item1 == hub).ToList()) { UpdateBreakerState(hub, entry.Item2); }                  
                foreach (var entry in cts.Values.Where(t => t.Item1 == hub).ToList()) { ApplyCtToHub(hub, entry.Item2); }
            }
        }

        /// <summary>
        /// Each poller tick calls onPoll, and the Failed or Succeeded that onPoll reports drives
        /// the backoff, which is capped at 600.
        /// </summary>
        private void startPolling()
        {
            onConsole?.Invoke(string.Format("startPolling(interval={0})", pollingSeconds));
            polling = new SOLNOTECPolling();
            polling.onConsole = onConsole;
            polling.onException = onException;
            polling.onTimedout = onPoll;
            polling.backoffMaximum = 600;
            polling.Start(pollingSeconds);
        }

        /// <summary>
        /// Clears the polling field after disposal so Sync and onPoll see no poller.
        /// </summary>
        private void stopPolling()
        {
            onConsole?.Invoke("stopPolling()");
            var timer = Interlocked.Exchange(ref syncTimer, null);
            if (timer != null) { timer.Dispose(); }
            polling?.Dispose();
            polling = null;
        }

        /// <summary>
        /// Asks the poller for an immediate onPoll; it does nothing before Link starts polling or
        /// after Dispose.
        /// </summary>
        public void Sync()
        {
            onConsole?.Invoke("Sync()");
            var poll = polling;
            if (poll != null)
            {
                poll.PollNow();
            }
        }

        /// <summary>
        /// Runs one cycle under loginLock: a periodic hub refetch, socket health checks, then
        /// either a forced full refresh or a plain reload, and finally the release of meter values.
        /// It reports Failed to the poller when a request hit HttpOutcome.Later or the credentials
        /// were refused, and Succeeded otherwise.
        /// </summary>
        private void onPoll()
        {
            onConsole?.Invoke("onPoll()");
            var poll = polling;
            if (poll == null || disposed) { return; }
            lock (loginLock)
            {
                if (disposed) { return; }
                // Reset so the flag reflects only this cycle's requests on this thread.
                retryLater = false;
                if (checkHubsEveryPoll || ++hubCheckCounter >= 60)
                {
                    if (!loginRequired)
                    {
                        int knownCount;
                        lock (hubs) { knownCount = hubs.Count; }
                        int fetchedCount;
                        fetchHubs(out fetchedCount);
                        // New hubs cause a full refresh later in this same cycle.
                        if (fetchedCount > knownCount) { fullRefreshPending = true; }
                    }
                }
                var ws = socket;
                if (ws != null)
                {
                    double stale = maxStaleSeconds();
                    // A joined socket is closed after 3300 seconds of age or when an available hub
                    // has been silent for 150 seconds. A socket that is connected but not joined
                    // after 30 seconds is closed too. Any closed socket is reopened just below.
                    if (isSocketOpened && (socketTimer.Elapsed.TotalSeconds >= 3300 || stale >= 150))
                    {
                        onConsole?.Invoke(string.Format("onPoll: Reconnecting socket, age={0}s, stale={1}s", socketTimer.Elapsed.TotalSeconds, stale));
                        ws.Close(false);
                    }
                    else if (!isSocketOpened && ws.Connected && socketTimer.Elapsed.TotalSeconds >= 30)
                    {
                        onConsole?.Invoke(string.Format("onPoll: Socket not joined after {0}s, closing", socketTimer.Elapsed.TotalSeconds));
                        ws.Close(false);
                    }
                    if (!ws.Connected)
                    {
                        ws.Open();
                    }
                }
                // Does a full refresh when the socket is not joined, when a refresh was requested,
                // or when 900 seconds have passed since the last forced one. When the socket is
                // live it then requests fresh data again. Otherwise it only calls reloadHubs,
                // passing true.
                if (!isSocketOpened || fullRefreshPending || forcedRefreshPending || forceReceiveTimer.Elapsed.TotalSeconds >= 900)
                {
                    fullRefreshPending = false;
                    forcedRefreshPending = false;
                    refreshHubs(true);
                    forceReceiveTimer.Restart();
                    var current = socket;
                    if (isSocketOpened && current != null)
                    {
                        markAllDataAsStale(current);
                    }
                }
                else
                {
                    List<HubData> hubCopy;
                    lock (hubs) { hubCopy = hubs.ToList(); }
                    reloadHubs(hubCopy, true);
                }
                List<LevitonMeter> meters;
                lock (Devices)
                {
                    meters = Devices.Values.OfType<LevitonMeter>().ToList();
                }
                // Meters whose release call reports a change are pushed out with onUpdate.
                foreach (var meter in meters)
                {
                    if (meter.release())
                    {
                        onUpdate?.Invoke(meter);
                    }
                }
            }
            // Reported after loginLock is released, using the flag as left by this thread's
            // requests.
            if (retryLater || loginRequired)
            {
                poll.Failed();
                return;
            }
            poll.Succeeded();
        }

        /// <summary>
        /// Sets forcedRefreshPending and asks for an immediate poll, so the next poll reloads
        /// everything over HTTP.
        /// </summary>
        private void forceRefresh()
        {
            forcedRefreshPending = true;
            Sync();
        }

        /// <summary>
        /// Per-hub state shared by the HTTP refresh and the socket handlers. data holds the cached
        /// panel or monitor object that socket changes are merged into, version decides per-breaker
        /// socket requests, and isAvailable gates the staleness check and device availability. The
        /// breaker and sensor maps compare hubs by reference.
        /// </summary>
        private sealed class HubData
        {
            public string hubId;
            public string model;
            public bool isBreaker;
            public bool isAvailable;
            public LevitonMeter meter;
            public object data;
            public string version;
            public string apiPath;
        }
    }
}
