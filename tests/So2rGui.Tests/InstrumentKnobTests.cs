using System.Reflection;
using Xunit;

namespace So2rGui.Tests;

/// <summary>The knob's drag rule, driven through its own mouse handlers.</summary>
public sealed class InstrumentKnobTests
{
    private static void Mouse(InstrumentKnob knob, string handler, int y) =>
        typeof(InstrumentKnob).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(knob, [new MouseEventArgs(MouseButtons.Left, 0, 45, y, 0)]);

    [Fact]
    public void ASlowDragOnASmallRangeStillTurnsTheKnob()
    {
        using var knob = new InstrumentKnob { Minimum = 0, Maximum = 100 };
        Mouse(knob, "OnMouseDown", 100);
        for (int y = 99; y >= 70; y--)
            Mouse(knob, "OnMouseMove", y);  // one pixel up per event
        Mouse(knob, "OnMouseUp", 70);

        Assert.InRange(knob.Value, 19, 20);  // 30 px of the 150 px that span the range
    }
}
