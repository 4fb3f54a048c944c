namespace CalsaLin
{
    /// <summary>
    /// Holds a Monitor lock for the length of a using block, waiting at most the given time for
    /// it; a lock not had in that time throws TimeoutException.
    /// </summary>
    public sealed class HAL_Lock : IDisposable
    {
        private readonly object lockObject;

        public HAL_Lock(object lockObject, TimeSpan timeout)
        {
            if (!Monitor.TryEnter(lockObject, timeout))
                throw new TimeoutException($"Lock not obtained within {timeout.TotalSeconds} s");
            this.lockObject = lockObject;
        }

        public void Dispose() => Monitor.Exit(lockObject);
    }
}
