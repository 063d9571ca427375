using Common;
using Common.Stateful;
using Xunit;

namespace Security.Tests
{
    public class StatefulTests
    {
        /// <summary>
        /// Upper bound on every wait, so a lost completion fails the test instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        private class Machine : StatefulObject
        {
            public class Ping : WaitableEventTaskBase<string> { }

            public class LoudPing : Ping { }

            public class Echo : WaitableEventTaskBase<string, string>
            {
                public Echo(string text) : base(text) { }
            }

            public class Boom : WaitableEventTaskBase<int> { }

            public class Unknown : WaitableEventTaskBase<int> { }

            public Machine()
            {
                AddHandler<Ping>(e => { e.Result = "ping " + e; e.Complete(); });
                AddHandler<Echo>(e => { e.Result = e.Parameters; e.Complete(); });
                // The exception faults this event's task and the loop goes on with the next event.
                AddHandler<Boom>(e => throw new ApplicationException("boom"));
            }

            /// <summary>
            /// QueueEvent returns the event, so callers can await its Task.
            /// </summary>
            public E Send<E>(E e) where E : EventBase => QueueEvent(e);
        }

        private class Parked : StatefulObject.WaitableEventTaskBase<int>
        {
            /// <summary>
            /// Result set up front serves as the event's identifying number in the queue tests.
            /// </summary>
            public Parked(int n) { Result = n; }
        }

        [Fact]
        public async Task EventsGoToTheHandlerOfTheirTypeAndFaultsDoNotStopTheLoop()
        {
            var machine = new Machine();
            Assert.Equal("x", await machine.Send(new Machine.Echo("x")).Task.WaitAsync(Wait));
            // A derived event without a handler of its own goes to its base type's.
            Assert.Equal("ping LoudPing", await machine.Send(new Machine.LoudPing()).Task.WaitAsync(Wait));

            // An event with no handler for its type or any base type faults with E5301-03.
            var unhandled = await Assert.ThrowsAsync<InvalidOperationException>(() => machine.Send(new Machine.Unknown()).Task.WaitAsync(Wait));
            Assert.Contains("E5301-03", unhandled.Message);

            var thrown = await Assert.ThrowsAsync<ApplicationException>(() => machine.Send(new Machine.Boom()).Task.WaitAsync(Wait));
            Assert.Equal("boom", thrown.Message);
            Assert.Equal("after", await machine.Send(new Machine.Echo("after")).Task.WaitAsync(Wait));
        }

        [Fact]
        public async Task RequeueKeepsOrderAndCompleteReleasesEveryWaiter()
        {
            var queue = new WaitableEventQueue<Parked>();
            foreach (int n in new[] { 3, 1, 2 })
            {
                Assert.True(queue.Enqueue(new Parked(n)));
            }
            var order = new List<int>();
            // Requeue hands the events over in arrival order and leaves the queue empty.
            queue.Requeue(e => order.Add(e.Result));
            Assert.Equal(new[] { 3, 1, 2 }, order);
            Assert.Equal(0, queue.Count);

            var ok = new Parked(0);
            var failed = new Parked(0);
            queue.Enqueue(ok);
            // Detach takes the current members away, so failed, enqueued later, stays in the queue
            // and gets the exception, while ok gets the value.
            var detached = queue.Detach();
            queue.Enqueue(failed);
            detached.Complete(null, e => e.Result = 7);
            queue.Complete(new TimeoutException());
            Assert.Equal(7, await ok.Task.WaitAsync(Wait));
            await Assert.ThrowsAsync<TimeoutException>(() => failed.Task.WaitAsync(Wait));
        }

        [Fact]
        public async Task ATimeoutUnderAKeyReplacesThePendingOne()
        {
            var scheduler = new TimerScheduler();
            var fired = new List<string>();
            var second = new TaskCompletionSource();
            // Both timeouts use key "k". The second replaces the first, and the 500 ms delay
            // outlasts the first's 0.3 s, so a late "first" would show.
            scheduler.SetTimeout("k", 0.3, () => { lock (fired) fired.Add("first"); });
            scheduler.SetTimeout("k", 0.1, () => { lock (fired) fired.Add("second"); second.SetResult(); });
            await second.Task.WaitAsync(Wait);
            await Task.Delay(500);
            lock (fired)
            {
                Assert.Equal(new[] { "second" }, fired);
            }
        }
    }
}
