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
        /// Set releases current waiters, then Reset re-arms so later waits block again.
        /// </summary>
        internal static void Reset()
        {
            _manualResetEvent.Set();
            _manualResetEvent.Reset();
        }

        private static int GetMillisecondsTimeout()
        {
            return SecondsWaiting * ToMilliseconds;
        }
    }
}
