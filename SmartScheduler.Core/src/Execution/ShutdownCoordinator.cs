/*
 * Shares one shutdown cancellation token and a thread-safe count of running backups: BeginBackup
 * raises the count, and disposing the returned scope lowers it again.
 */
namespace SmartScheduler.Core.Execution
{
    /// <summary>
    /// Counts the backups currently running and lets the shutdown service signal
    /// that all of them must stop.
    /// </summary>
    public sealed class ShutdownCoordinator
    {
        private readonly CancellationTokenSource _cts = new();
        private int _active;

        public CancellationToken Token => _cts.Token;
        /// <summary>
        /// Volatile.Read pairs with the Interlocked updates, so any thread reads a current count.
        /// </summary>
        public int ActiveBackups => Volatile.Read(ref _active);

        public IDisposable BeginBackup()
        {
            Interlocked.Increment(ref _active);
            return new ActiveScope(this);
        }

        public void RequestCancel()
        {
            // A second call is harmless, and an ObjectDisposedException is swallowed instead of
            // reaching the shutdown service.
            try { _cts.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        private void End() => Interlocked.Decrement(ref _active);

        private sealed class ActiveScope : IDisposable
        {
            private readonly ShutdownCoordinator _owner;
            private int _disposed;
            public ActiveScope(ShutdownCoordinator owner) => _owner = owner;
            public void Dispose()
            {
                // Exchange lets only the first Dispose decrement, so disposing a scope twice
                // cannot undercount.
                if (Interlocked.Exchange(ref _disposed, 1) == 0)
                    _owner.End();
            }
        }
    }
}
