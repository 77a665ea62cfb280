/*
 * The control system's part, for running the library by hand: it creates the real classes, sets
 * them going, reads one command a line from standard input, prints what each job hands back and
 * prints every event the library raises as it arrives.
 * Start: dotnet run --project example -- BASEURL SOCKETURL
 */
using System;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.Utility;

/// <summary>
/// Program passes itself as the ICPLLCOwner of the modes list, so it must stay an ICPLLCOwner for
/// as long as that list is built here.
/// </summary>
public class Program : ICPLLCOwner
{
    private readonly SOLNOTECLeviton leviton = new SOLNOTECLeviton();
    private readonly CPLLCSDKDeviceListInterlock modes;
    /// <summary>
    /// Null until the first debug or log command calls startDebug, which is why shutdown disposes
    /// it with ?. and why both commands test for null first.
    /// </summary>
    private SOLNOTECDebugSwitch debug;
    /// <summary>
    /// Volatile so that a read through the debug switch's alsoOn delegate sees the last value the
    /// command loop wrote, whichever thread makes it.
    /// </summary>
    private volatile bool hostWish;

    private Program()
    {
        modes = new CPLLCSDKDeviceListInterlock(this, new SOLNOTECListButtonsDevice { ID = "modes", Name = "Modes" }, "mode");
    }

    public static void Main(string[] args)
    {
        new Program().run(args);
    }

    private void run(string[] args)
    {
        if (args.Length > 0) { leviton.baseUrl = args[0]; }
        if (args.Length > 1) { leviton.socketUrl = args[1]; }
        // Handlers are set before the first command is read, so events from link onwards are
        // printed.
        leviton.onAdd = d => Console.WriteLine("onAdd: " + describe(d));
        leviton.onUpdate = d => Console.WriteLine("onUpdate: " + describe(d));
        leviton.onError = e => Console.WriteLine("onError: " + e);
        leviton.onInvalidLogin = () => Console.WriteLine("onInvalidLogin");
        leviton.onException = (m, e) => Console.WriteLine("onException: " + m + ": " + e.Message);
        Console.WriteLine("baseUrl=" + leviton.baseUrl + " socketUrl=" + leviton.socketUrl);
        string line;
        // ReadLine returns null when input ends, which leaves the loop just as quit does, so
        // disposal still runs.
        while ((line = Console.ReadLine()) != null)
        {
            // For example "  on   a1 " splits into ["on", "a1"], and a blank line gives no words
            // and is skipped.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (words.Length == 0) { continue; }
            if (words[0] == "quit") { break; }
            // A failing command only prints its message and the loop goes on, for example a
            // FormatException from "version x 2".
            try
            {
                command(words, line.Trim());
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message);
            }
        }
        leviton.Dispose();
        debug?.Dispose();
    }

    private void command(string[] words, string line)
    {
        // A missing argument becomes the empty string, so "on" with no ID looks up "" and prints
        // "no breaker ".
        string arg(int i) => words.Length > i ? words[i] : string.Empty;
        switch (words[0])
        {
            case "check":
                var checkedLogin = leviton.checkLogin(arg(1), arg(2));
                // The nullable result prints as true, false or null.
                Console.WriteLine(checkedLogin.HasValue ? checkedLogin.Value.ToString().ToLowerInvariant() : "null");
                break;
            case "link":
                bool linked = leviton.Link(arg(1), arg(2));
                Console.WriteLine("link: " + linked + (linked ? string.Empty : " refusedLogin=" + leviton.refusedLogin + " twoStep=" + leviton.twoStep));
                break;
            case "devices":
                // Devices is locked while it is enumerated and looked up, so other code that locks
                // the same object cannot change it during the loop.
                lock (leviton.Devices)
                {
                    foreach (var device in leviton.Devices.Values.OrderBy(d => d.ID)) { Console.WriteLine(describe(device)); }
                }
                break;
            case "on":
            case "off":
                SOLNOTECBaseDevice found;
                lock (leviton.Devices) { leviton.Devices.TryGetValue(arg(1), out found); }
                // Both a missing ID and a device that is not a relay end here.
                if (!(found is SOLNOTECRelayDevice relay)) { Console.WriteLine("no breaker " + arg(1)); break; }
                if (words[0] == "on") { relay.setClose(); } else { relay.setOpen(); }
                Console.WriteLine(describe(relay));
                break;
            case "sync":
                leviton.Sync();
                Console.WriteLine("sync requested");
                break;
            case "live":
                Console.WriteLine("live: " + leviton.isLive);
                break;
            case "version":
                Console.WriteLine("version: " + SOLNOTECHomeVersion.version());
                // atLeast is called only when two more words follow, and a word that is not a
                // number throws into the catch in run.
                if (words.Length > 2) { Console.WriteLine("atLeast: " + SOLNOTECHomeVersion.atLeast(int.Parse(words[1]), int.Parse(words[2]))); }
                break;
            case "debug":
                // Any word other than "on" sets hostWish to false, and with no word it keeps its
                // value.
                if (words.Length > 1) { hostWish = words[1] == "on"; }
                if (debug == null) { startDebug(); }
                Console.WriteLine("debug: isOn=" + debug.isOn + " hostWish=" + hostWish);
                break;
            case "log":
                if (debug == null) { startDebug(); }
                // The line is trimmed and starts with "log", so "log  hello" passes "hello", and a
                // bare "log" passes an empty string.
                debug.Log(line.Substring(3).Trim());
                break;
            case "mode":
                modes.setMode(arg(1));
                Console.WriteLine("mode: " + modes.Current);
                break;
            default:
                Console.WriteLine("commands: check, link, devices, on, off, sync, live, version, debug, log, mode, quit");
                break;
        }
    }

    /// <summary>
    /// Starts the debug switch; while it is on, the library's console lines go to its Log.
    /// </summary>
    private void startDebug()
    {
        debug = new SOLNOTECDebugSwitch(typeof(Program).Assembly, "example", false);
        // Through alsoOn, "debug on" can turn the switch on without any other condition for it.
        debug.alsoOn = () => hostWish;
        debug.onException = (m, e) => Console.WriteLine("onException: " + m + ": " + e.Message);
        debug.onChanged = on =>
        {
            Console.WriteLine("debug onChanged: " + on);
            // While debug is on the library's console lines go to debug.Log; null detaches them
            // again.
            leviton.setConsole(on ? debug.Log : null);
        };
        // The handlers are assigned before Start, so none is missing when it begins.
        debug.Start();
    }

    private static string describe(SOLNOTECBaseDevice device)
    {
        // Relays add isOn and sensors add power in W. Any other device adds nothing, giving for
        // example: a1 "Kitchen" available=True isOn=False.
        string state = device is SOLNOTECRelayDevice relay ? " isOn=" + relay.isOn
            : device is SOLNOTECSensorDevice sensor ? " power=" + sensor.powerMeter.power + " W" : string.Empty;
        return device.ID + " \"" + device.Name + "\" available=" + device.isAvailable + state;
    }
}
