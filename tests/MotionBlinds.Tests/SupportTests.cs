/*
 * Rules the driver rests on in SOLNOTEC.Support: address settings, the work queue, pollers and
 * timers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using SOLNOTEC.Support;
using SOLNOTEC.Tests.Support;
using Xunit;

namespace MotionBlinds.Tests
{
    public class AddressTests
    {
        [Theory]
        [InlineData("192.168.1.20", true)]
        [InlineData("192.168.1.20:32100", true)]
        [InlineData("192.168.1.256", false)]
        [InlineData("192.168.1", false)]
        [InlineData("192.168.1.20:0", false)]
        [InlineData("192.168.1.20:65536", false)]
        [InlineData("bridge.local", false)]
        [InlineData(null, false)]
        public void IsAddress_takes_IPv4_with_an_optional_port(string text, bool expected)
        {
            // Accepts four dotted numbers from 0 to 255 with an optional port from 1 to 65535;
            // host names are refused.
            Assert.Equal(expected, SOLNOTECUdp.isAddress(text));
        }

        [Fact]
        public void AddressList_splits_on_separators_and_marks_non_addresses_null()
        {
            // Spaces, commas, semicolons and tabs separate entries, and an entry that is not an
            // address becomes null in its place, so positions are kept; null text gives an empty
            // list.
            Assert.Equal(new[] { "10.0.0.1", "10.0.0.2", null, "10.0.0.3:9" }, SOLNOTECUdp.addressList(" 10.0.0.1, 10.0.0.2;bridge\t10.0.0.3:9 "));
            Assert.Empty(SOLNOTECUdp.addressList(null));
        }
    }

    public class QueueTests
    {
        [Fact]
        public void A_full_queue_refuses_and_Stop_still_runs_what_was_queued()
        {
            ManualResetEventSlim hold = new ManualResetEventSlim(), started = new ManualResetEventSlim();
            List<int> ran = new List<int>();
            // The last argument is the capacity, 2.
            PCQueue<int> q = new PCQueue<int>("test", ThreadPriority.Normal, 2);
            // started tells the test that item 1 has left the queue; hold keeps the worker busy
            // with it.
            q.onDequeued = i => { started.Set(); hold.Wait(); lock (ran) ran.Add(i); };
            Assert.True(q.TryEnqueue(1));
            started.Wait();
            // With item 1 taken, 2 and 3 fill both slots and 4 is refused.
            Assert.True(q.TryEnqueue(2) && q.TryEnqueue(3));
            Assert.False(q.TryEnqueue(4));
            hold.Set();
            // Stop(true) returns after the queued items have run, in order; after that nothing is
            // accepted.
            q.Stop(true);
            Assert.Equal(new[] { 1, 2, 3 }, ran);
            Assert.False(q.TryEnqueue(5));
        }

        [Fact]
        public void A_throwing_item_is_reported_and_the_next_one_runs()
        {
            List<string> errors = new List<string>(); ManualResetEventSlim second = new ManualResetEventSlim();
            using (PCQueue<int> q = new PCQueue<int>("test", ThreadPriority.Normal, 10))
            {
                q.onException = (where, e) => errors.Add(e.Message);
                // Item 1 throws; its message reaches onException and the worker moves on to item
                // 2.
                q.onDequeued = i => { if (i == 1) throw new InvalidOperationException("boom"); second.Set(); };
                q.TryEnqueue(1); q.TryEnqueue(2);
                Assert.True(second.Wait(2000));
                Assert.Equal(new[] { "boom" }, errors);
            }
        }

        [Fact]
        public void Dispose_from_the_worker_returns_and_drops_the_rest()
        {
            ManualResetEventSlim gate = new ManualResetEventSlim(), disposed = new ManualResetEventSlim();
            int runs = 0;
            PCQueue<int> q = new PCQueue<int>("test", ThreadPriority.Normal, 10);
            // The worker disposes its own queue; Dispose must return without waiting for that
            // worker, and item 2 is dropped.
            q.onDequeued = i => { Interlocked.Increment(ref runs); gate.Wait(); q.Dispose(); disposed.Set(); };
            q.TryEnqueue(1); q.TryEnqueue(2);
            gate.Set();
            Assert.True(disposed.Wait(1000));
            // Leaves time for a second run, if any, to show up.
            Thread.Sleep(100);
            Assert.Equal(1, runs);
            Assert.False(q.TryEnqueue(3));
        }
    }

    /// <summary>
    /// Shares the collection because ambient is static, process-wide state.
    /// </summary>
    [Collection(Ports.Name)]
    public class PollingTests
    {
        [Fact]
        public void Failed_backs_off_to_the_maximum_and_Succeeded_returns_to_the_start_interval()
        {
            Stopwatch clock = Stopwatch.StartNew(); List<double> calls = new List<double>();
            using (SOLNOTECPolling p = new SOLNOTECPolling())
            {
                p.backoffMaximum = 2;
                // Each tick calls Succeeded, returning the interval to the starting 1 s.
                p.onTimedout = () => { lock (calls) calls.Add(clock.Elapsed.TotalSeconds); p.Succeeded(); };
                p.Start(1);
                // The failures come before the first tick, so even the first wait is already
                // backed off.
                p.Failed(); p.Failed(); p.Failed();
                // 3.4 s fits the first tick at about 2 s and one more a second later, but not a
                // third.
                Thread.Sleep(3400);
            }
            // 2 s (capped, not 1 or 8), then back to every second.
            Assert.Equal(2, calls.Count);
            Assert.InRange(calls[0], 1.8, 2.6);
            Assert.InRange(calls[1] - calls[0], 0.8, 1.4);
        }

        [Fact]
        public void Release_disposes_the_pollers_of_one_scope_and_a_poller_may_dispose_itself()
        {
            object scope = new object(); int released = 0, other = 0, self = 0;
            // A poller built while ambient is set belongs to that scope; clearing it keeps b and c
            // out of it.
            SOLNOTECPolling.ambient = scope;
            SOLNOTECPolling a = new SOLNOTECPolling { onTimedout = () => Interlocked.Increment(ref released) };
            SOLNOTECPolling.ambient = null;
            SOLNOTECPolling b = new SOLNOTECPolling { onTimedout = () => Interlocked.Increment(ref other) };
            SOLNOTECPolling c = null;
            // The lambda reads c when it runs, after the assignment.
            c = new SOLNOTECPolling { onTimedout = () => { Interlocked.Increment(ref self); c.Dispose(); } };
            a.Start(1); b.Start(1); c.Start(1);

            // Releasing the scope disposes a before its first tick.
            SOLNOTECPolling.release(scope);
            Thread.Sleep(2400);
            b.Dispose();

            // Over 2.4 s, b fires at 1 s and 2 s, c fires once before disposing itself, and a
            // never fires.
            Assert.Equal((0, 2, 1), (released, other, self));
        }
    }

    public class TimerTests
    {
        // Timer callbacks run on the thread pool, which the test runner keeps busy on a small
        // machine; more ready threads keep pool latency out of the timings.
        static TimerTests() { ThreadPool.GetMinThreads(out int w, out int c); ThreadPool.SetMinThreads(Math.Max(w, 16), c); }

        [Fact]
        public void The_last_argument_makes_the_time_milliseconds()
        {
            ManualResetEventSlim ms = new ManualResetEventSlim(), seconds = new ManualResetEventSlim();
            // The second argument is the time, the third makes the timer repeat and the last
            // switches from seconds to milliseconds: 1 s here against 100 ms below.
            using (new SOLNOTECTimer(seconds.Set, 1, false, false))
            using (new SOLNOTECTimer(ms.Set, 100, false, true))
            {
                Assert.True(ms.Wait(3000));
                // The 100 ms timer has fired while the 1 s timer has not yet.
                Assert.False(seconds.IsSet);
                Assert.True(seconds.Wait(3000));
            }
        }

        [Fact]
        public void A_repeating_timer_may_dispose_itself_in_its_callback()
        {
            int calls = 0; SOLNOTECTimer t = null;
            // Fires every 20 ms and disposes itself on the third call.
            t = new SOLNOTECTimer(() => { if (Interlocked.Increment(ref calls) == 3) t.Dispose(); }, 20, true, true);
            for (int i = 0; i < 150 && calls < 3; i++) Thread.Sleep(20);
            // Ten more periods without a fourth call show that disposing from inside the callback
            // held.
            Thread.Sleep(200);
            Assert.Equal(3, calls);
        }
    }
}
