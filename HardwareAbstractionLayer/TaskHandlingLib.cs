namespace CalsaLin
{
    /// <summary>
    /// Runs database calls on the thread pool with a time limit. ApiTimedOut tells the background
    /// sync that the last call ran out of time, so it waits before trying again.
    /// </summary>
    public static class TaskHandlingLib
    {
        public static TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);

        public static bool ApiTimedOut { get; private set; }

        /// <summary>
        /// The work's result; a TimeoutException when it takes longer than Timeout, and an
        /// OperationCanceledException when the token is cancelled first.
        /// </summary>
        public static async Task<T> Run<T>(Func<T> work, CancellationToken token = default)
        {
            var task = Task.Run(work, token);
            if (await Task.WhenAny(task, Task.Delay(Timeout, token)) != task)
            {
                token.ThrowIfCancellationRequested();
                ApiTimedOut = true;
                throw new TimeoutException($"Database call did not finish within {Timeout.TotalSeconds} s");
            }
            ApiTimedOut = false;
            return await task;
        }
    }
}
