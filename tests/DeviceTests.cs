/*
 * Checks the breaker and meter device classes through their public members only, with no live
 * controller behind them. Breakers get records from one helper: each test builds a device from a
 * first record, then calls apply with later ones and checks the returned change flag against isOn,
 * isReadOnly and isAvailable. The meter test uses real elapsed time, so it sleeps past the hold
 * window before polling release.
 */
using SOLNOTEC.Devices;
using Xunit;

public class DeviceTests
{
    /// <summary>
    /// Fixes the id, position 3 and a space-padded name, so a test can check that the device trims
    /// the name; only the two states and canRemoteOn vary.
    /// </summary>
    private static LevitonJSONBreaker breaker(string state, string remote, bool canRemoteOn = true) =>
        new LevitonJSONBreaker { id = "B1", name = " Kitchen ", position = 3, currentState = state, remoteState = remote, canRemoteOn = canRemoteOn };

    [Fact]
    public void BreakerOnNeedsClosedSwitchAndNoRemoteTrip()
    {
        // Per these cases, a Closed switch is on unless the remote state is ACTIVATE, and an Open
        // or empty switch state is off whatever the remote state is.
        Assert.True(LevitonBreaker.on("Closed", null));
        Assert.True(LevitonBreaker.on("Closed", "RemoteON"));
        Assert.False(LevitonBreaker.on("Closed", "ACTIVATE"));
        Assert.False(LevitonBreaker.on("Open", "RemoteON"));
        Assert.False(LevitonBreaker.on(string.Empty, null));
    }

    [Fact]
    public void BreakerApplyMergesStatesAndReportsChanges()
    {
        var device = new LevitonBreaker(new SOLNOTECLeviton(), breaker("Closed", "RemoteON"), "P1");
        Assert.Equal("Kitchen", device.Name);
        Assert.False(device.isReadOnly);
        // The first apply reports a change even though its record matches the one passed to the
        // constructor.
        Assert.True(device.apply(breaker("Closed", "RemoteON"), true));
        Assert.True(device.isOn);
        Assert.False(device.apply(breaker("Closed", "RemoteON"), true));
        // A missing state keeps the last one, so the breaker stays on.
        Assert.False(device.apply(breaker(null, null), true));
        Assert.True(device.isOn);
        Assert.True(device.apply(breaker("Closed", "ACTIVATE"), true));
        Assert.False(device.isOn);
        // The states are the same as the previous call and only availability differs, yet apply
        // still reports a change.
        Assert.True(device.apply(breaker("Closed", "ACTIVATE"), false));
        Assert.False(device.isAvailable);
    }

    [Fact]
    public void BreakerAssumesSwitchedStateUntilNextApply()
    {
        var device = new LevitonBreaker(new SOLNOTECLeviton(), breaker("Closed", "RemoteON"), "P1");
        device.apply(breaker("Closed", "RemoteON"), true);
        // assume sets isOn without any record, and the next apply overrides it.
        device.assume(false);
        Assert.False(device.isOn);
        device.assume(true);
        Assert.True(device.isOn);
        // A null switch state keeps the last Closed, but remote state ACTIVATE still turns the
        // breaker off.
        device.apply(breaker(null, "ACTIVATE"), true);
        Assert.False(device.isOn);
    }

    [Fact]
    public void ReadOnlyBreakerIgnoresSwitching()
    {
        // The controller is never linked: a request that reached it would fail.
        var device = new LevitonBreaker(new SOLNOTECLeviton(), breaker("Closed", null, canRemoteOn: false), "P1");
        device.apply(breaker("Closed", null, canRemoteOn: false), true);
        Assert.True(device.isReadOnly);
        // Neither call changes isOn on a read-only breaker.
        device.setOpen();
        device.setClose();
        Assert.True(device.isOn);
    }

    [Fact]
    public void MeterReportsAtOnceThenHoldsChangesForFiveSeconds()
    {
        var meter = new LevitonMeter(new SOLNOTECLeviton(), "M1", "Meter", "Model");
        // The first reading is reported at once.
        Assert.True(meter.apply(1000, 8.3, 120, 60, true));
        Assert.Equal(1000, meter.powerMeter.power);
        // Under 1% of 1000 W: not significant.
        Assert.False(meter.apply(1008, 8.3, 120, 60, true));
        Assert.False(meter.release());
        // Significant, but inside the window: held back.
        Assert.False(meter.apply(1500, 8.3, 120, 60, true));
        Assert.False(meter.release());
        // Once the five-second hold has passed, release reports the held 1500 W reading exactly
        // once.
        Thread.Sleep(5100);
        Assert.True(meter.release());
        Assert.False(meter.release());
        // A change in availability is reported at once.
        Assert.True(meter.apply(1500, 8.3, 120, 60, false));
        Assert.False(meter.isAvailable);
    }
}
