/*
 * Tests the debug switch, the control-system version parser and the interlocked mode list. The
 * debug switch tests start it, then check isOn and what reaches the logger's displayMessage
 * callback. The flag-file test creates and deletes a file under s391 named after the test assembly
 * and polls with waitFor, because the switch does not see the change at once. The version test
 * drives the parser through the CONTROL_SYSTEM_VERSION environment variable, and the class
 * implements ICPLLCOwner so it can own the mode list.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.Utility;
using Xunit;

public class HostTests : ICPLLCOwner
{
    /// <summary>
    /// Polls every 50 ms until the condition holds or the timeout passes. It then checks once more,
    /// so a condition that becomes true at the deadline still passes.
    /// </summary>
    private static bool waitFor(Func<bool> condition, int seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < until) { Thread.Sleep(50); }
        return condition();
    }

    [Fact]
    public void DebugSwitchAtStartIsOnAndLogs()
    {
        using var debug = new SOLNOTECDebugSwitch(typeof(HostTests).Assembly, "test", true);
        var logged = new List<string>();
        debug.Logger.displayMessage = logged.Add;
        debug.Start();
        Assert.True(debug.isOn);
        debug.Log("hello");
        Assert.Equal(new[] { "hello" }, logged);
    }

    [Fact]
    public void DebugSwitchFollowsFlagFile()
    {
        var assembly = typeof(HostTests).Assembly;
        var flag = Path.Combine("s391", assembly.GetName().Name);
        // Removes any flag already present so the switch starts off.
        File.Delete(flag);
        var changes = new List<bool>();
        var logged = new List<string>();
        using var debug = new SOLNOTECDebugSwitch(assembly, "test", false);
        debug.onChanged = on => { lock (changes) changes.Add(on); };
        debug.Logger.displayMessage = logged.Add;
        debug.Start();
        Assert.False(debug.isOn);
        Assert.Equal("1.0.0_0", debug.driverVersion);

        File.WriteAllText(flag, string.Empty);
        Assert.True(waitFor(() => debug.isOn));
        debug.Log("while on");
        File.Delete(flag);
        Assert.True(waitFor(() => !debug.isOn));
        // Logged after the switch turned off, so it must not reach displayMessage.
        debug.Log("after off");
        // onChanged fires once for each transition, in order.
        Assert.Equal(new[] { true, false }, changes);
        Assert.Equal(new[] { "while on" }, logged);
    }

    [Fact]
    public void DebugSwitchReadsHostPredicate()
    {
        bool hostWish = true;
        using var debug = new SOLNOTECDebugSwitch(typeof(HostTests).Assembly, "test", false);
        // The predicate alone turns the switch on, even though the switch was created with false.
        debug.alsoOn = () => hostWish;
        debug.Start();
        Assert.True(debug.isOn);
    }

    [Fact]
    public void HomeVersionParsesControlSystemAnswer()
    {
        Environment.SetEnvironmentVariable("CONTROL_SYSTEM_VERSION", "Software Version: V2.10.3 b4: build");
        // This answer yields no version, so atLeast falls back to its unknown argument.
        Assert.Equal(string.Empty, SOLNOTECHomeVersion.version());
        Assert.True(SOLNOTECHomeVersion.atLeast(2, 9, unknown: true));
        Environment.SetEnvironmentVariable("CONTROL_SYSTEM_VERSION", "Console\nSoftware Version: V2.8 b12: build");
        // The leading V and the text after the colon are dropped. 2.8 meets 2.8 and 1.9 but not
        // 2.9 or 3.0, so the major number is compared before the minor.
        Assert.Equal("2.8 b12", SOLNOTECHomeVersion.version());
        Assert.True(SOLNOTECHomeVersion.atLeast(2, 8));
        Assert.True(SOLNOTECHomeVersion.atLeast(1, 9));
        Assert.False(SOLNOTECHomeVersion.atLeast(2, 9));
        Assert.False(SOLNOTECHomeVersion.atLeast(3, 0));
    }

    [Fact]
    public void InterlockKeepsOneModeOn()
    {
        var device = new SOLNOTECListButtonsDevice { Name = "Modes" };
        var list = new CPLLCSDKDeviceListInterlock(this, device, "mode");
        // Current is empty before any mode is set, and a later setMode replaces the earlier one.
        Assert.Equal(string.Empty, list.Current);
        list.setMode("Heat");
        list.setMode("Cool");
        Assert.Equal("Cool", list.Current);
    }
}
