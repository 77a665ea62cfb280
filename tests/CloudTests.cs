/*
 * Runs the SOLNOTECLeviton driver against a fresh in-process CloudServer for each test. The
 * constructor starts the server and builds a driver whose callbacks record added devices, updated
 * ids, errors and refused logins, and Dispose shuts both down. Tests call the driver's Link,
 * checkLogin and switch methods. They then check the recorded lists, the published devices, or the
 * server's state, which request reads back while logged in as a separate client. Readings that can
 * change after a call returns are checked through waitFor.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using LevitonCloud;
using Microsoft.AspNetCore.Builder;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

/// <summary>
/// The cloud jobs through SOLNOTECLeviton, each against its own stand-in on a free loopback port.
/// </summary>
public class CloudTests : IDisposable
{
    private const string Email = "owner@example.com", Password = "owner-pass";
    private readonly WebApplication cloud;
    private readonly string url;
    private readonly SOLNOTECLeviton leviton;
    private readonly List<SOLNOTECBaseDevice> added = new List<SOLNOTECBaseDevice>();
    private readonly List<string> updated = new List<string>();
    private readonly List<string> errors = new List<string>();
    private int invalidLogins;

    public CloudTests()
    {
        // Port 0 lets the OS pick a free port, so tests don't collide; cloud.Urls reports the port
        // actually bound once StartAsync has finished.
        cloud = new CloudServer(CloudServer.DataFile).Build(new[] { "--urls", "http://127.0.0.1:0" });
        cloud.StartAsync().Wait();
        // Trimming the slash keeps url + "/api/" from holding a double slash.
        url = cloud.Urls.First().TrimEnd('/');
        leviton = driver(url + "/api/");
    }

    public void Dispose()
    {
        leviton.Dispose();
        cloud.StopAsync().Wait();
    }

    private SOLNOTECLeviton driver(string baseUrl)
    {
        var d = new SOLNOTECLeviton { baseUrl = baseUrl, socketUrl = url.Replace("http", "ws") + "/" };
        d.onAdd = device => { lock (added) added.Add(device); };
        d.onUpdate = device => { lock (updated) updated.Add(device.ID); };
        d.onError = e => { lock (errors) errors.Add(e); };
        d.onInvalidLogin = () => invalidLogins++;
        return d;
    }

    private static string closedUrl()
    {
        // Binding port 0 and stopping at once yields a port with no listener, so a request to it
        // gets no answer at all, unlike a wrong password.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return "http://127.0.0.1:" + port + "/api/";
    }

    private static bool waitFor(Func<bool> condition, int seconds = 15)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < until) { Thread.Sleep(50); }
        // The condition is checked once more after the deadline, so a condition that turns true
        // during the last sleep still passes.
        return condition();
    }

    private T device<T>(string id) where T : SOLNOTECBaseDevice
    {
        lock (leviton.Devices) { return (T)leviton.Devices[id]; }
    }

    /// <summary>
    /// A request to the stand-in as another client would make it, with a session of its own.
    /// </summary>
    private JsonNode request(HttpMethod method, string path, string body = null)
    {
        using var http = new HttpClient();
        var login = http.PostAsync(url + "/api/v1/Person/login", new StringContent("{\"email\":\"" + Email + "\",\"password\":\"" + Password + "\"}", Encoding.UTF8, "application/json")).Result;
        var message = new HttpRequestMessage(method, url + "/api/" + path);
        // The server's authorized accepts the bare session id as the authorization header value,
        // so no scheme prefix is needed.
        message.Headers.Add("authorization", (string)JsonNode.Parse(login.Content.ReadAsStringAsync().Result)["id"]);
        if (body != null) { message.Content = new StringContent(body, Encoding.UTF8, "application/json"); }
        return JsonNode.Parse(http.Send(message).Content.ReadAsStringAsync().Result);
    }

    private string remoteState(string breakerId) =>
        (string)request(HttpMethod.Get, "v1/ResidentialBreakerPanels/LDATA-1")["residentialBreakers"].AsArray().First(b => (string)b["id"] == breakerId)["remoteState"];

    [Fact]
    public void CheckLoginTellsRightWrongAndUnanswered()
    {
        Assert.True(leviton.checkLogin(Email, Password));
        Assert.False(leviton.checkLogin(Email, "wrong"));
        Assert.False(leviton.checkLogin("  ", Password));
        // checkLogin gives null rather than false when nothing answers, so callers can tell an
        // unreachable server from bad credentials.
        Assert.Null(driver(closedUrl()).checkLogin(Email, Password));
    }

    [Fact]
    public void LinkPublishesBreakersAndMeters()
    {
        Assert.True(leviton.Link(Email, Password));
        Assert.True(leviton.isLinked);
        var ids = added.Select(d => d.ID).ToList();
        foreach (var id in new[] { "BRK-1", "BRK-2", "BRK-3", "BRK-4", "BRK-21", "LDATA-1.meter", "LDATA-2.meter", "WHEM-1.meter", "WHEM-1.ct1", "WHEM-1.ct2" })
        {
            Assert.Contains(id, ids);
        }
        Assert.Contains("BRK-1s364", ids);
        Assert.DoesNotContain("BRK-5", ids);
        // No device id may be published twice.
        Assert.Equal(ids.Count, ids.Distinct().Count());

        var kitchen = device<LevitonBreaker>("BRK-1");
        Assert.True(kitchen.isOn && kitchen.isAvailable);
        Assert.Equal(600, kitchen.Meter.powerMeter.power);
        // The server reports current as power over the panel's voltage, rounded to two places, so
        // 600 W and 5 A imply a 120 V reading.
        Assert.Equal(5, kitchen.Meter.powerMeter.amperage);
        Assert.Equal(60, kitchen.Meter.powerMeter.frequency);
        // The panel meter sums the breakers and both legs' voltage.
        var panel = device<LevitonMeter>("LDATA-1.meter");
        Assert.Equal(3420, panel.powerMeter.power);
        Assert.Equal(241, panel.powerMeter.voltage);
        Assert.Equal(60, panel.powerMeter.frequency);
        // Both legs of a sensor add up.
        Assert.Equal(3400, device<LevitonMeter>("WHEM-1.ct1").powerMeter.power);
        Assert.False(device<LevitonBreaker>("BRK-21").isAvailable);
        Assert.False(device<LevitonMeter>("LDATA-2.meter").isAvailable);
    }

    [Fact]
    public void SwitchingTurnsBreakersOffAndOn()
    {
        Assert.True(leviton.Link(Email, Password));
        var kitchen = device<LevitonBreaker>("BRK-1");
        kitchen.setOpen();
        Assert.False(kitchen.isOn);
        // ACTIVATE counts as off in the server's breaker view, so the meter drops to 0 only when a
        // later reading reaches the driver, hence the wait.
        Assert.Equal("ACTIVATE", remoteState("BRK-1"));
        Assert.True(waitFor(() => kitchen.Meter.powerMeter.power == 0));
        Assert.False(kitchen.isOn);

        kitchen.setClose();
        Assert.True(kitchen.isOn);
        Assert.Equal("RemoteON", remoteState("BRK-1"));
        Assert.True(waitFor(() => kitchen.Meter.powerMeter.power == 600));

        var furnace = device<LevitonBreaker>("BRK-3");
        furnace.setOpen();
        Assert.True(furnace.isOn);
        // The refused switch must leave the server state untouched and raise no error through
        // onError.
        Assert.Equal(string.Empty, remoteState("BRK-3"));
        Assert.Empty(errors);
    }

    [Fact]
    public void SocketBringsChangesWithoutPoll()
    {
        Assert.True(leviton.Link(Email, Password));
        Assert.True(waitFor(() => leviton.isLive));
        // Lets the poll that the join asks for finish; the next one is a minute away.
        Thread.Sleep(4000);
        lock (updated) updated.Clear();
        // Another client trips BRK-2; switchBreaker broadcasts the breaker's data message to
        // joined sockets, which must reach the driver within 10 seconds, well before the next
        // poll.
        request(HttpMethod.Put, "v1/ResidentialBreakers/BRK-2", "{\"remoteTrip\":true}");
        Assert.True(waitFor(() => { lock (updated) return updated.Contains("BRK-2"); }, 10));
        Assert.False(device<LevitonBreaker>("BRK-2").isOn);
        Assert.True(waitFor(() => device<LevitonBreaker>("BRK-2").Meter.powerMeter.power == 0, 10));
    }

    [Fact]
    public void RefusedSignInStopsTheLink()
    {
        Assert.False(leviton.Link(Email, "wrong"));
        Assert.True(leviton.refusedLogin);
        Assert.False(leviton.twoStep);
        Assert.Equal(1, invalidLogins);
        Assert.Empty(added);

        // This account is marked twoStep, so the server answers the login with 406 instead of a
        // session.
        Assert.False(leviton.Link("twostep@example.com", "twostep-pass"));
        Assert.True(leviton.twoStep);
        Assert.Equal(2, invalidLogins);

        // Empty credentials send nothing: no server answers there, yet no error is raised.
        var unreachable = driver(closedUrl());
        errors.Clear();
        Assert.False(unreachable.Link(Email, string.Empty));
        Assert.True(unreachable.refusedLogin);
        Assert.Equal(3, invalidLogins);
        Assert.Empty(errors);

        // An unanswered login fails the link without judging the credentials.
        Assert.False(unreachable.Link(Email, Password));
        Assert.False(unreachable.refusedLogin);
        Assert.Equal(3, invalidLogins);
        Assert.NotEmpty(errors);
        unreachable.Dispose();
    }
}
