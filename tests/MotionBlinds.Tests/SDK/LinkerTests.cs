/*
 * CPLLCSDKLinker: background links per key, and retries with back-off until linkDone. The retry
 * poller waits minutes, so its timeout is run by hand through the private poller.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SOLNOTEC.SDK;
using SOLNOTEC.Support;
using SOLNOTEC.Tests.Support;
using Xunit;

namespace MotionBlinds.Tests
{
    [Collection(Ports.Name)]
    public class LinkerTests
    {
        /// <summary>
        /// Reads the linker's private `_linkPolling` field by reflection, so the tests can fire the
        /// retry timeout at once instead of waiting minutes for it.
        /// </summary>
        static SOLNOTECPolling poller(CPLLCSDKLinker linker) { return (SOLNOTECPolling)Reflect.get(linker, "_linkPolling"); }

        [Fact]
        public void LinkInBackground_runs_the_latest_key_on_its_queue_and_skips_replaced_ones()
        {
            // `started` shows that A's action is running, `hold` keeps A blocked while B and C are
            // queued behind it, and `last` shows that C has finished.
            List<string> ran = new List<string>(); ManualResetEventSlim started = new ManualResetEventSlim(), hold = new ManualResetEventSlim(), last = new ManualResetEventSlim();
            // `worker` starts equal to `caller`, so the `NotEqual` check at the end passes only if
            // A's action recorded a different thread.
            int caller = Thread.CurrentThread.ManagedThreadId, worker = caller;
            using (CPLLCSDKLinker linker = new CPLLCSDKLinker(this, "host", "module"))
            {
                linker.linkInBackground("A", () => { worker = Thread.CurrentThread.ManagedThreadId; started.Set(); hold.Wait(); lock (ran) ran.Add("A"); });
                Assert.True(started.Wait(2000));
                // B is queued while A is still blocked, and C replaces it before it can run, so
                // `ran` ends up as A then C with no B.
                linker.linkInBackground("B", () => { lock (ran) ran.Add("B"); });
                linker.linkInBackground("C", () => { lock (ran) ran.Add("C"); last.Set(); });
                hold.Set();
                Assert.True(last.Wait(2000));
                // `linkedKey` reports the last key queued, not the first one that ran.
                Assert.Equal("C", linker.linkedKey);
            }
            // This is checked after the `using` block has disposed the linker, so a late run of B
            // would also show up here.
            Assert.Equal(new[] { "A", "C" }, ran);
            Assert.NotEqual(caller, worker);
        }

        [Fact]
        public void LinkAgain_retries_the_latest_link_and_backs_off_to_the_maximum_until_linkDone()
        {
            int first = 0, second = 0; List<int> intervals = new List<int>();
            using (CPLLCSDKLinker linker = new CPLLCSDKLinker(this, "host", "module"))
            {
                // The first call creates the poller, and each later call below reads the interval
                // before registering a newer action.
                linker.linkAgain(() => first++);
                SOLNOTECPolling p = poller(linker);
                for (int i = 0; i < 5; i++)
                {
                    // The readings go 120, 240, 480, then 960 is held at 900, and the last call
                    // stays at 900.
                    intervals.Add((int)Reflect.get(p, "_interval"));
                    linker.linkAgain(() => second++);
                }
                // Later `linkAgain` calls reuse the same poller rather than creating a new one.
                Assert.Same(p, poller(linker));
                // One timeout runs only the latest registered action, so `first` stays 0 and
                // `second` becomes 1 even though five actions were registered.
                p.onTimedout();
                Assert.Equal((0, 1), (first, second));
                // Retrying goes on after a timeout until `linkDone` is called.
                Assert.True(linker.isRetrying);

                linker.linkDone();
                Assert.False(linker.isRetrying);
                // After `linkDone` the same poller's timeout runs nothing, so `second` stays 1.
                p.onTimedout();
                Assert.Equal(1, second);
            }
            // Started at 60 s and failed at once, then doubled up to 15 minutes.
            Assert.Equal(new[] { 120, 240, 480, 900, 900 }, intervals);
        }

        [Theory]
        [InlineData("linkDone")]
        [InlineData("new key")]
        [InlineData("same key")]
        [InlineData("Dispose")]
        public void A_new_key_or_Dispose_or_linkDone_stops_older_retries(string stop)
        {
            int runs = 0;
            CPLLCSDKLinker linker = new CPLLCSDKLinker(this, "host", "module");
            // Key A is made current with no action, so the cases can compare a different key with
            // a repeated one.
            linker.linkInBackground("A", null);
            linker.linkAgain(() => runs++);
            // The handler is captured before the stop step, so the timeout that fires is the one
            // from the retry started above.
            Action timeout = poller(linker).onTimedout;
            switch (stop)
            {
                case "linkDone": linker.linkDone(); break;
                case "new key": linker.linkInBackground("B", null); break;
                case "same key": linker.linkInBackground("A", null); break;
                case "Dispose": linker.Dispose(); break;
            }
            timeout();
            // Repeating the key keeps the pending retry.
            Assert.Equal(stop == "same key" ? 1 : 0, runs);
            Assert.Equal(stop == "same key", linker.isRetrying);
            if (stop == "Dispose")
            {
                // After `Dispose`, `linkAgain` does not start a new retry.
                linker.linkAgain(() => runs++);
                Assert.False(linker.isRetrying);
            }
            // In the `Dispose` case this is a second `Dispose`, and any exception from it fails
            // the test.
            linker.Dispose();
        }
    }
}
