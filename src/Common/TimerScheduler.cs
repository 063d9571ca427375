namespace Common
{
    /// <summary>
    /// One-shot timeouts under a key: a new timeout under a key replaces the pending one.
    /// </summary>
    public class TimerScheduler
    {
        private readonly Dictionary<object, Timer> _timers = new Dictionary<object, Timer>();

        /// <summary>
        /// One shared scheduler, so keys must be unique across all users of Instance.
        /// </summary>
        public static TimerScheduler Instance { get; } = new TimerScheduler();

        public void SetTimeout(object key, double seconds, Action action)
        {
            Timer timer = null;
            // The timer is created stopped, so it cannot fire before it is stored under the key.
            // Fire gets this instance to check that it is still current.
            timer = new Timer(_ => Fire(key, timer, action), null, Timeout.Infinite, Timeout.Infinite);
            lock (_timers)
            {
                // Disposing the old timer does not stop a callback already queued. Fire's check
                // keeps that callback from running.
                if (_timers.Remove(key, out Timer pending))
                {
                    pending.Dispose();
                }
                _timers[key] = timer;
                // The timer is started inside the lock, so Fire cannot look up the key before it
                // is stored.
                timer.Change(TimeSpan.FromSeconds(seconds), Timeout.InfiniteTimeSpan);
            }
        }

        public void CancelTimeout(object key)
        {
            lock (_timers)
            {
                if (_timers.Remove(key, out Timer pending))
                {
                    pending.Dispose();
                }
            }
        }

        private void Fire(object key, Timer timer, Action action)
        {
            lock (_timers)
            {
                // A timer replaced or cancelled after it was due does not run.
                if (!_timers.TryGetValue(key, out Timer current) || current != timer)
                {
                    return;
                }
                // The entry is removed before the action runs, so the action may set a new timeout
                // under the same key.
                _timers.Remove(key);
            }
            timer.Dispose();
            try
            {
                // The action runs outside the lock, so it may call SetTimeout or CancelTimeout.
                // Its exceptions are logged instead of escaping onto the timer thread.
                action();
            }
            catch (Exception x)
            {
                Log.CreateWarning()
                    .WithHeader("W5301-06: timeout [{0}] failed: {1}", key, x.Message)
                    .WithExceptionData(x)
                    .Submit();
            }
        }
    }
}
