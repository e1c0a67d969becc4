namespace Resto.Front.Api.DravoRia.Helpers
{
    using System.Threading;

    internal static class BillRegisteredSemaphore
    {
        private static ManualResetEventSlim _manualResetEvent = new ManualResetEventSlim();
        private static readonly int _billRegistrationTimeoutMs = GetMillisecondsTimeout();

        private const int ToMilliseconds = 1000;
        private const int SecondsWaiting = 5;

        /// <summary>
        /// Returns after at most 5 * 1000 = 5000 ms whether signalled or not; the result is
        /// ignored.
        /// </summary>
        internal static void Wait()
        {
            _manualResetEvent.Wait(_billRegistrationTimeoutMs);
        }

        /// <summary>
        /// Releases current waiters: the event they wait on is set and stays set, and a fresh
        /// one takes its place, so later waits block again.
        /// </summary>
        internal static void Reset()
        {
            Interlocked.Exchange(ref _manualResetEvent, new ManualResetEventSlim()).Set();
        }

        private static int GetMillisecondsTimeout()
        {
            return SecondsWaiting * ToMilliseconds;
        }
    }
}
