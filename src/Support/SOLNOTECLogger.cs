/*
 * Hands each message logged between Start and Stop to displayMessage.
 */
using System;

namespace SOLNOTEC.Support
{
    public class SOLNOTECLogger
    {
        /// where logged messages go while the logger is started
        public Action<string> displayMessage;

        private volatile bool started;

        public void Start()
        {
            started = true;
        }

        public void Stop()
        {
            started = false;
        }

        public void Log(string message)
        {
            if (started) { displayMessage?.Invoke(message); }
        }
    }
}
