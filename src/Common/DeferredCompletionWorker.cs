namespace Common
{
    /// <summary>
    /// Runs work, such as completing waiters, on the thread pool rather than in the caller.
    /// </summary>
    public class DeferredCompletionWorker
    {
        public static DeferredCompletionWorker Instance { get; } = new DeferredCompletionWorker();

        public void QueueWork(Action work)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    work();
                }
                catch (Exception x)
                {
                    Log.CreateWarning()
                        .WithHeader("W5301-07: deferred work failed: {0}", x.Message)
                        .WithExceptionData(x)
                        .Submit();
                }
            });
        }
    }
}
