using System.Reflection;
using PedalControl;
using So2rCommon;
using So2rControl;
using Xunit;

namespace So2rTests;

/// <summary>
/// The pedal rules, driven through the reader's own sampling step (no device here has modem
/// lines).
/// </summary>
public sealed class PedalRulesTests
{
    /// <summary>
    /// Records each SetTxControl call as "focus ptt" text, so a test can compare the exact order of
    /// the calls.
    /// </summary>
    private sealed class TxControl : IServiceTxControl
    {
        public List<string> Calls { get; } = [];
        public void SetTxControl(TxFocus focus, bool ptt) => Calls.Add($"{focus} {ptt}");
    }

    /// <summary>
    /// Pedal 1 is assigned to radio 1 and pedal 2 to radio 2; radio2 false leaves pedal 2 with no
    /// enabled radio. The 40 ms debounce is the span that Hold's two samples cover.
    /// </summary>
    private static PedalConfig Config(bool radio2 = true) => new()
    {
        Enabled = true,
        ComPort = "/dev/so2r-no-pedal",
        DebounceMs = 40,
        Radio1 = new PedalRadioConfig { Enabled = true, AssignedPedal = 1 },
        Radio2 = new PedalRadioConfig { Enabled = radio2, AssignedPedal = 2 },
    };

    /// <summary>
    /// Reads the private _reader field by name; if that field is renamed, GetField returns null and
    /// the call fails with a null reference.
    /// </summary>
    internal static PedalReader ReaderOf(PedalCoordinator coordinator) =>
        (PedalReader)typeof(PedalCoordinator).GetField("_reader", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(coordinator)!;

    /// <summary>Holds the pedals in this state past the debounce time.</summary>
    internal static long Hold(PedalReader reader, bool pedal1, bool pedal2, long nowMs)
    {
        reader.Sample(pedal1, pedal2, nowMs);
        // The second sample comes exactly DebounceMs after the first, which the reader test shows
        // is enough for a change to be reported. The returned time is 10 ms later, so the next
        // Hold starts after this one: Hold(..., 0) samples at 0 and 40 and returns 50.
        reader.Sample(pedal1, pedal2, nowMs + 40);
        return nowMs + 50;
    }

    [Fact]
    public void FirstPedalWinsAndItsReleaseClearsPtt()
    {
        var tx = new TxControl();
        using var coordinator = new PedalCoordinator(Config(), tx);
        var changes = new List<string>();
        coordinator.RadioPttChanged += (r, on) => changes.Add($"{r} {on}");
        var reader = ReaderOf(coordinator);

        long t = Hold(reader, true, false, 0);
        Assert.Equal(["Radio1 True"], tx.Calls);
        // Each change reports both radios, radio index first: radio 0 keyed and radio 1 not.
        Assert.Equal(["0 True", "1 False"], changes);
        Assert.Equal(1, coordinator.ActivePedal);

        t = Hold(reader, true, true, t);  // pedal 2 while pedal 1 holds: ignored
        t = Hold(reader, false, true, t);  // pedal 1 released: PTT cleared, pedal 2 does not take over
        Assert.Equal(["Radio1 True", "None False"], tx.Calls);
        Assert.Equal(["0 True", "1 False", "0 False", "1 False"], changes);
        Assert.Equal(0, coordinator.ActivePedal);
    }

    [Fact]
    public void UnassignedPedalIsIgnored()
    {
        var tx = new TxControl();
        using var coordinator = new PedalCoordinator(Config(radio2: false), tx);

        Hold(ReaderOf(coordinator), false, true, 0);

        Assert.Empty(tx.Calls);
        Assert.Equal(0, coordinator.ActivePedal);
    }

    [Fact]
    public async Task PressesAreIgnoredWhileInhibited()
    {
        var tx = new TxControl();
        using var coordinator = new PedalCoordinator(Config(), tx);
        coordinator.Start();
        // Waits until Start has left the coordinator inhibiting TX, then clears any calls made on
        // the way, so only the press below is judged.
        await PedalPttTests.Until(() => coordinator.IsTxInhibited);
        tx.Calls.Clear();

        Hold(ReaderOf(coordinator), true, false, 0);

        Assert.Empty(tx.Calls);
        Assert.Equal(0, coordinator.ActivePedal);
    }

    [Fact]
    public void ReaderReportsOnlyAChangeThatHoldsTheDebounceTime()
    {
        var reader = new PedalReader(Config());
        var events = new List<string>();
        reader.PedalChanged += (p, pressed) => events.Add($"{p} {pressed}");

        reader.Sample(true, false, 0);
        reader.Sample(true, false, 30);
        reader.Sample(false, false, 35);  // a bounce restarts the wait
        reader.Sample(true, false, 40);
        reader.Sample(true, true, 79);
        Assert.Empty(events);

        // Pedal 1's wait restarted at 40, so it is reported at 80 (40 ms later) rather than at 70.
        // Pedal 2 went down at 79 and is reported at 119.
        reader.Sample(true, true, 80);
        Assert.Equal(["1 True"], events);
        reader.Sample(true, true, 119);
        Assert.Equal(["1 True", "2 True"], events);
        // The release at 200 is reported only once it has held until 240.
        reader.Sample(false, true, 200);
        reader.Sample(false, true, 240);
        Assert.Equal(["1 True", "2 True", "1 False"], events);
    }
}
