/*
 * Base of every cloud driver: the host's delegates for console lines, errors and device events,
 * the online and linked flags the driver sets, and the polling period it overrides.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public abstract class SOLNOTECBaseActions : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onError;
        public Action onInvalidLogin;
        public Action onBegin;
        public Action onEnd;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;

        /// <summary>
        /// Whether the last request was answered by the service.
        /// </summary>
        public bool isOnline { get; protected set; }

        /// <summary>
        /// Whether a link has succeeded.
        /// </summary>
        public bool isLinked { get; protected set; }

        public abstract int pollingSeconds { get; set; }

        public abstract void Dispose();
    }
}
