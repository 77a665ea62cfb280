/*
 * Calls onTimedout on one background thread once every period. PollNow calls it at once, Failed
 * doubles the next wait up to backoffMaximum seconds, and Succeeded returns to the period.
 * Exceptions from onTimedout go to onException. Dispose stops the thread after its current call.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECPolling : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onTimedout;

        /// the longest wait, in seconds, that Failed may reach
        public int backoffMaximum = 3600;

        /// whether the polling thread runs below normal priority
        public bool lowPriority = true;

        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private volatile bool disposed;
        private int period;
        private int wait;

        public void Start(int seconds)
        {
            onConsole?.Invoke($"SOLNOTECPolling.Start({seconds})");
            period = wait = Math.Max(1, seconds);
            var thread = new Thread(run)
            {
                IsBackground = true,
                Priority = lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal
            };
            thread.Start();
        }

        private void run()
        {
            while (!disposed)
            {
                wake.WaitOne(TimeSpan.FromSeconds(wait));
                if (disposed) { return; }
                try
                {
                    onTimedout?.Invoke();
                }
                catch (Exception e)
                {
                    onException?.Invoke(nameof(SOLNOTECPolling), e);
                }
            }
        }

        public void PollNow()
        {
            onConsole?.Invoke("SOLNOTECPolling.PollNow()");
            wake.Set();
        }

        public void Failed()
        {
            wait = Math.Max(period, Math.Min(wait * 2, backoffMaximum));
            onConsole?.Invoke($"SOLNOTECPolling.Failed(): next wait {wait}s");
        }

        public void Succeeded()
        {
            wait = period;
        }

        public void Dispose()
        {
            disposed = true;
            wake.Set();
        }
    }
}
