/*
 * SOLNOTECAnalog: setting, holding and ramping the level on its timers, and the percent helpers.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using MotionBlinds.Tests;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests.Support;

public class AnalogTests
{
    readonly ConcurrentQueue<ushort> _events = new();

    SOLNOTECAnalog analog(ushort level)
    {
        // startTimer is the wait before a held step starts repeating and incrementTimer the gap
        // between repeats, as the stop-during-delay test relies on; short values keep the hold
        // tests quick.
        var analog = new SOLNOTECAnalog { uShortValue = level, startTimer = 60, incrementTimer = 20 };
        // Subscribed before the instance is returned, so even the first report is queued; xUnit
        // builds a fresh test instance, and so a fresh queue, for every test.
        analog.onAnalog += _events.Enqueue;
        return analog;
    }

    [Fact]
    public void UpdateAnalog_SetsAndReports()
    {
        using var level = analog(0);

        level.updateAnalog(32900);

        Assert.Equal(32900, level.uShortValue);
        Assert.Equal(new ushort[] { 32900 }, _events);
    }

    [Theory]
    [InlineData(true, 50, 51)]
    [InlineData(false, 50, 49)]
    public void Hold_StepsAtOnceThenRepeatsUntilReleased(bool raise, ushort from, ushort first)
    {
        using var level = analog(from);
        Action<bool> press = raise ? level.Raise : level.Lower;

        // Pressing steps once straight away, before any timer runs, so the level already reads 51
        // or 49.
        press(true);
        Assert.Equal(first, level.uShortValue);
        // Moving at least 5 from the start shows the timer kept repeating the step; Math.Abs works
        // on the int difference of the two ushorts, so lowering cannot wrap around.
        Assert.True(HostSide.until(() => Math.Abs(level.uShortValue - from) >= 5), $"held level stayed at {level.uShortValue}");

        press(false);
        var released = level.uShortValue;
        // The pause spans many repeat intervals; the level staying put shows release stopped the
        // timer, and the last report matching it shows no change went unreported.
        Thread.Sleep(200);
        Assert.Equal(released, level.uShortValue);
        Assert.Equal(released, _events.Last());
    }

    [Fact]
    public void Hold_StopDuringStartDelayCancelsRepeat()
    {
        using var level = analog(50);
        // A longer start delay leaves room to stop before the first repeat.
        level.startTimer = 100;

        level.Lower(true);
        level.Stop();
        Thread.Sleep(300);

        // Only the immediate step from pressing remains: 50 to 49.
        Assert.Equal(49, level.uShortValue);
    }

    [Theory]
    [InlineData(true, 97, 100)]
    [InlineData(false, 3, 0)]
    [InlineData(true, 100, 100)]
    public void Hold_StopsAtBound(bool raise, ushort from, ushort bound)
    {
        using var level = analog(from);

        (raise ? (Action<bool>)level.Raise : level.Lower)(true);

        // The bounds are 0 and 100: raising from 97 ends at 100, lowering from 3 ends at 0, and
        // raising from 100 simply stays there.
        Assert.True(HostSide.until(() => level.uShortValue == bound));
        // No new reports while the level is held at the bound means the repeat stops reporting
        // once it can move no further.
        var count = _events.Count;
        Thread.Sleep(200);
        Assert.Equal(bound, level.uShortValue);
        Assert.Equal(count, _events.Count);
    }

    [Theory]
    [InlineData(10, 30, new ushort[] { 13, 16, 19, 22, 25, 28, 30 })]
    [InlineData(30, 16, new ushort[] { 28, 26, 24, 22, 20, 18, 16 })]
    public void Ramp_StepsEvery150msAndLandsOnTarget(ushort from, ushort to, ushort[] steps)
    {
        // Distances of 20 and 14 take 100 ms and 143 ms per unit, so each 150 ms tick moves 3 or 2.
        using var level = analog(from);
        // Seven steps at 150 ms take about 1050 ms, so finishing under 900 ms would mean the steps
        // came too fast.
        var clock = Stopwatch.StartNew();

        level.Ramp(to);

        Assert.True(HostSide.until(() => level.uShortValue == to, 5000));
        Assert.InRange(clock.ElapsedMilliseconds, 900, 5000);
        // The extra wait shows nothing is reported past the target; the start value is never
        // reported, and since 28 + 3 would overshoot, the last step lands on 30 exactly.
        Thread.Sleep(300);
        Assert.Equal(steps, _events);
    }

    [Fact]
    public void Ramp_ToCurrentLevelReportsAtOnce()
    {
        using var level = analog(40);

        level.Ramp(40);

        // A ramp with no distance reports the level once, straight away, without waiting for a
        // tick.
        Assert.Equal(new ushort[] { 40 }, _events);
    }

    [Fact]
    public void Dispatch_HandlerFailureIsReported()
    {
        Exception reported = null;
        using var level = analog(0);
        // Added after the queueing handler, so the queue still sees each value before this one
        // throws.
        level.onAnalog += _ => throw new InvalidOperationException();
        // The failure must reach onException rather than escape updateAnalog, and the second
        // update must still be dispatched.
        level.onException = (_, e) => reported = e;

        level.updateAnalog(7);
        level.updateAnalog(8);

        Assert.IsType<InvalidOperationException>(reported);
        Assert.Equal(new ushort[] { 7, 8 }, _events);
    }

    [Theory]
    [InlineData(-5, 0)]
    [InlineData(0, 0)]
    [InlineData(1, 658)]
    [InlineData(50, 32900)]
    [InlineData(99, 65142)]
    [InlineData(100, 65535)]
    [InlineData(150, 65535)]
    public void ToCrestron(int percent, ushort value)
    {
        // Each percent is 658 units: 50 gives 32900 and 99 gives 65142, while 100 (which would be
        // 65800) and anything above clamp to 65535, and negatives clamp to 0.
        Assert.Equal(value, SOLNOTECAnalog.ToCrestron(percent));
    }

    [Theory]
    [InlineData(0, 0)]
    [InlineData(328, 0)]
    [InlineData(329, 1)]
    [InlineData(32900, 50)]
    [InlineData(65142, 99)]
    [InlineData(65400, 99)]
    [InlineData(65535, 100)]
    public void FromCrestron_RoundsToNearest(ushort value, ushort percent)
    {
        // Division by 658 rounded half up: 328/658 is just under 0.5 and gives 0, 329/658 is 0.5
        // and gives 1, and 65535/658 is about 99.6 and gives 100.
        Assert.Equal(percent, SOLNOTECAnalog.FromCrestron(value));
    }

    [Theory]
    [InlineData(50, 0, 100, 0, 200, 100)]
    [InlineData(1, 0, 3, 0, 10, 3)]
    [InlineData(-50, -100, 0, 100, 200, 150)]
    [InlineData(5, 5, 5, 7, 9, 7)]
    public void Scale_MapsLinearlyAndTruncates(short value, short inLow, short inHigh, short outLow, short outHigh, short expected)
    {
        // Computes (value - inLow) * (outHigh - outLow) / (inHigh - inLow) + outLow with
        // truncation: 1 in 0..3 mapped to 0..10 is 10/3 = 3; an empty input range (5..5) yields
        // outLow, 7.
        Assert.Equal(expected, SOLNOTECAnalog.Scale(value, inLow, inHigh, outLow, outHigh));
    }

    [Theory]
    [InlineData(50, 51, 49)]
    [InlineData(100, 100, 99)]
    [InlineData(10, 11, 10)]
    public void IncrementDecrement_StayWithinMinMax(ushort value, ushort up, ushort down)
    {
        // Min and Max bound single steps: 100 cannot go up and 10 cannot go down.
        using var level = new SOLNOTECAnalog { Min = 10, Max = 100 };

        Assert.Equal(up, level.IncrementCrestron(value));
        Assert.Equal(down, level.DecrementCrestron(value));
    }
}
