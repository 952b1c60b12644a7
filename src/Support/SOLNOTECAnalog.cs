/*
 * Holds a single 16-bit level and changes it in three ways: set directly, stepped by one while a
 * raise or lower press is held, or ramped toward a target on a timer. Every change goes through
 * handleEvent under _semaphore, which bumps _version. dispatchEvents then raises onAnalog outside
 * the lock, with only one thread dispatching at a time, so rapid changes may be merged into one
 * event. Each timer callback carries the _ticket value it was created with and does nothing once
 * invalidateTimer has moved the ticket on. Static helpers convert between percentages and the 0 to
 * 65535 range.
 */
using System;
using System.Threading;
using Timer = System.Timers.Timer;

namespace SOLNOTEC.Support;

public class SOLNOTECAnalog : IDisposable
{
    public event SOLNOTECAnalogChanged onAnalog;

    /// <summary>
    /// Receives exceptions thrown by onAnalog handlers, which are caught so dispatching continues.
    /// </summary>
    public Action<string, Exception> onException = null;

    /// <summary>
    /// 0% Value
    /// </summary>
    public const ushort Crestron0Percent = 0;

    /// <summary>
    /// 1% Value
    /// </summary>
    public const ushort Crestron1Percent = 658;

    /// <summary>
    /// 99% Value
    /// </summary>
    public const ushort Crestron99Percent = 65142;
    
    /// <summary>
    /// 100% Value
    /// </summary>
    public const ushort Crestron100Percent = 65535;
    
    /// <summary>
    /// Bounds for held stepping only. updateAnalog and Ramp store their values without checking
    /// them.
    /// </summary>
    private ushort _min;
    private ushort _max;
    private ushort _ticktimer;
    private ushort _starttimer;

    private readonly object _semaphore = new object();
    /// <summary>
    /// Current level, read and written only under _semaphore.
    /// </summary>
    private ushort _analog;
    private Timer _timer;
    /// <summary>
    /// Bumped by invalidateTimer. A timer callback compares its captured copy against it and
    /// returns if they differ, which discards Elapsed events already queued when the timer was
    /// stopped.
    /// </summary>
    private int _ticket;

    /// <summary>
    /// _version counts changes and _lastdispatched records the change last sent. _dispatching is 1
    /// while some thread is inside the dispatch loop.
    /// </summary>
    private int _version;
    private int _lastdispatched;
    private int _dispatching;

    /// <summary>
    /// Defaults: steps between 0 and 100, first repeat after 250 ms, then one step every 100 ms.
    /// </summary>
    public SOLNOTECAnalog()
    {
        Min = 0;
        Max = 100;
        incrementTimer = 100;
        startTimer = 250;
    }

    /// <summary>
    /// Minimum Percentage To Ramp To
    /// </summary>
    public ushort Min
    {
        get { return _min; }
        set { _min = value; }
    }
    /// <summary>
    /// Maximum Percentage To Ramp To
    /// </summary>
    public ushort Max
    {
        get { return _max; }
        set { _max = value; }
    }

    /// <summary>
    /// Time Between Increment/Decrement In Ms
    /// </summary>
    public ushort incrementTimer
    {
        get { return _ticktimer; }
        set { _ticktimer = value; }
    }

    /// <summary>
    /// Defers The Time that Must Pass, While Holding The Button In Ms
    /// DEFAULT IS 250
    /// </summary>
    public ushort startTimer
    {
        get { return _starttimer; }
        set { _starttimer = value; }
    }

    /// <summary>
    /// Analog Value 
    /// </summary>
    public ushort uShortValue
    {
        get
        {
            lock (_semaphore)
            {
                return _analog;
            }
        }
        set
        {
            lock (_semaphore)
            {
                _analog = value;
            }
        }
    }

    public override string ToString()
    {
        return $"{base.ToString()}: {uShortValue}";
    }

    /// <summary>
    /// Increments Approx 1% Of Crestron Value
    /// </summary>
    /// <param name="press"></param>
    public void Raise(bool press)
    {
        // A press steps up once and may start repeating. A release stops any running timer,
        // whether it came from a hold or a ramp.
        if (press) { hold(true); }
        else { Stop(); }
    }

    /// <summary>
    /// Decrements Approx 1% Of Crestron Value
    /// </summary>
    public void Lower(bool press)
    {
        if (press) { hold(false); }
        else { Stop(); }
    }

    /// <summary>
    /// Sets the level directly without stopping a running hold or ramp, which continues from the
    /// new value.
    /// </summary>
    public void updateAnalog(ushort analog)
    {
        lock (_semaphore)
        {
			handleEvent(analog);
        }
        dispatchEvents();
    }

    public void Stop()
    {
        lock (_semaphore)
        {
            invalidateTimer();
        }
    }

    /// <summary>
    /// Only stops the timer, and onAnalog subscribers stay attached.
    /// </summary>
    public void Dispose()
    {
        Stop();
    }

    /// <summary>
    /// Ramps To A Percentage
    /// </summary>
    public void Ramp(ushort target)
    {
        // Paces the ramp from a 2000 ms budget split over the distance, but never ticks faster
        // than every 150 ms; when that floor applies, each tick moves further instead. Example:
        // from 10 to 50 the gap is 40 and tickTime is 50 ms, so increment becomes round(150/50)+1
        // = 4 at 150 ms per tick. From 10 to 20 it is 1 step per 200 ms.
        lock (_semaphore)
        {
            invalidateTimer();

            double tickTime;
            if (target != _analog)
            {
                tickTime = 2000.0 / Math.Abs(target - _analog);
                var increment = 1;
                if (tickTime < 150)
                {
                    increment = (int)Math.Round(150 / tickTime) + 1;
                    tickTime = 150;
                }

                var isRaising = target > _analog;
                var ticket = _ticket;
                _timer = new Timer(tickTime) { AutoReset = true };
                _timer.Elapsed += (s, e) =>
                {
                    lock (_semaphore)
                    {
                        if (ticket != _ticket) { return; }
                        // Clamps to target so the last step lands exactly on it, after which the
                        // timer is invalidated.
                        var next = isRaising ? Math.Min(_analog + increment, target) : Math.Max(_analog - increment, target);
                        handleEvent((ushort)next);
                        if (next == target) { invalidateTimer(); }
                    }
                    dispatchEvents();
                };
                _timer.Start();
                return;
            }

            // When the target equals the current level, no timer is made, but a change is still
            // recorded, so onAnalog fires with the same value.
            handleEvent(target);
        }

        dispatchEvents();
    }

    /// <summary>
    /// Converts A Percentage to a Crestron Value
    /// </summary>
    public static ushort ToCrestron(int percentage)
    {
        // Example: 50 gives 50 × 658 = 32900 and 99 gives 65142. 100 or above maps to 65535.
        if (percentage <= 0) { return Crestron0Percent; }
        if (percentage >= 100) { return Crestron100Percent; }
        return (ushort)(percentage * Crestron1Percent);
    }

    /// <summary>
    /// Converts A Crestron Value to a Percentage
    /// </summary>
    public static ushort FromCrestron(ushort value)
    {
        // Rounds to nearest: 32900 / 658 + 0.5 = 50.5, truncated to 50. 65535 maps to 100
        // directly.
        if (value == Crestron100Percent) { return 100; }
        return (ushort)(value / (float)Crestron1Percent + 0.5f);
    }

    /// <summary>
    /// Linear map from one range to another, truncated toward zero by the short cast. Example: 50
    /// in 0..100 mapped to 0..200 gives 0.5 × 200 + 0 = 100.
    /// </summary>
    public static short Scale(short value, short inLow, short inHigh, short outLow, short outHigh)
    {
        if (inHigh == inLow) { return outLow; } // Avoid division by zero

        return (short)(((value - inLow) / (float)(inHigh - inLow)) * (outHigh - outLow) + outLow);
    }

    /// <summary>
    /// Steps by one without passing Max, and DecrementCrestron does the same against Min. Neither
    /// touches the stored level.
    /// </summary>
    public ushort IncrementCrestron(ushort percentage)
    {
        if (percentage < Max) { percentage++; }
        return percentage;
    }

    public ushort DecrementCrestron(ushort percentage)
    {
        if (percentage > Min) { percentage--; }
        return percentage;
    }

    /* isRaising:
      true = increment
      false = decrement
    */
    private void hold(bool isRaising)
    {
        // Takes one step at once. Only if room remains does it start a one-shot startTimer delay,
        // whose callback replaces itself with a repeating incrementTimer timer under the ticket
        // that replacement moved to, so Stop at either stage cancels it. Math.Max keeps a zero setting from becoming
        // an invalid 0 ms interval.
        lock (_semaphore)
        {
            invalidateTimer();
            if (step(isRaising))
            {
                var ticket = _ticket;
                _timer = new Timer(Math.Max((int)startTimer, 1)) { AutoReset = false };
                _timer.Elapsed += (s, e) =>
                {
                    lock (_semaphore)
                    {
                        if (ticket != _ticket) { return; }
                        invalidateTimer();
                        ticket = _ticket;

                        _timer = new Timer(Math.Max((int)incrementTimer, 1)) { AutoReset = true };
                        _timer.Elapsed += (sender, args) =>
                        {
                            lock (_semaphore)
                            {
                                if (ticket != _ticket) { return; }
                                // Stops repeating once the step reaches Max or Min.
                                if (!step(isRaising)) { invalidateTimer(); }
                            }
                            dispatchEvents();
                        };
                        _timer.Start();
                    }

                    dispatchEvents();
                };
                _timer.Start();
            }
        }
        dispatchEvents();
    }

    /// <summary>
    /// Moves one step toward Max when isRaising is true, or toward Min otherwise, staying put at the
    /// bound. It returns whether another step is still possible. Example: with Max 100, level 99
    /// becomes 100 and the result is false. Caller must hold _semaphore.
    /// </summary>
    private bool step(bool isRaising)
    {
        var analog = _analog;
        var next = isRaising
            ? analog < Max ? (ushort)(analog + 1) : Max
            : analog > Min ? (ushort)(analog - 1) : Min;

        handleEvent(next);

        return isRaising ? next < Max : next > Min;
    }

    /// <summary>
    /// Caller must hold _semaphore. Every write bumps _version, even when the value is unchanged.
    /// </summary>
    private void handleEvent(ushort analog)
    {
        _analog = analog;
        _version++;
    }

    /// <summary>
    /// Works with no timer present, and the ticket still advances so pending callbacks lapse.
    /// </summary>
    private void invalidateTimer()
    {
        _ticket++;
        if (_timer == null) { return; }
        _timer.Stop();
        _timer.Dispose();
        _timer = null;
    }

    /// <summary>
    /// The compare-exchange lets one thread run the loop while others return, relying on it to pick
    /// up their change. After releasing the flag, the version is checked again. A change made just
    /// before the release may have seen the flag set and returned, and would otherwise go unsent
    /// until the next change.
    /// </summary>
    private void dispatchEvents()
    {
        while (true)
        {
            if (Interlocked.CompareExchange(ref _dispatching, 1, 0) != 0) { return; }
            try
            {
                for (; ; )
                {
                    ushort analog;
                    lock (_semaphore)
                    {
                        // Only the latest level is sent, so several changes since the last
                        // dispatch become one onAnalog call.
                        if (_version == _lastdispatched) { break; }
                        _lastdispatched = _version;
                        analog = _analog;
                    }

                    try { onAnalog?.Invoke(analog); }
                    catch (Exception ex) { onException?.Invoke($"SOLNOTECAnalog.dispatchEvents()", ex); }
                }
            }
            finally
            {
                Volatile.Write(ref _dispatching, 0);
            }

            lock (_semaphore)
            {
                if (_version == _lastdispatched) { break; }
            }
        }
    }
}
