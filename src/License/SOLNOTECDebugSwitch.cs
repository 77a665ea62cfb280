/*
 * Decides whether debug logging is on by combining four sources with OR: the atStart flag passed
 * to the constructor, the host predicate alsoOn, and two flag files watched through
 * SOLNOTECFileFlag. The constructor must come first, then any alsoOn assignment, then Start,
 * because Start builds the polling only when alsoOn is already set. Polling calls checkHost,
 * which caches the host's answer, and file events call scan. scan works out the combined state
 * under eventLock, starts the logger when it turns on and stops it when it turns off, and calls
 * onChanged only on a transition. Dispose stops the watchers and the logger, and isDisposed turns
 * any later callback into a no-op.
 */
using System;
using System.Reflection;
using Crestron.SimplSharp;
using SOLNOTEC.Support;

using static SOLNOTEC.Messages;

namespace SOLNOTEC.License
{
    /// <summary>
    /// Controls logging at the behest of SOLNOTEC Services or the workspace user (or both)
    /// </summary>
    public class SOLNOTECDebugSwitch : IDisposable
    {

        #region PUBLIC PROPERTIES
    
        /// notifies the host when logging is turned on or off
        public Action<bool> onChanged;
        
        /// exception handler for polling and flagging
        public Action<string, Exception> onException;

        /// console logging hooks
        public Action<string> onConsole;

        /// whether logging is active, due to either external or internal enablement
        public bool isOn { get; private set; } = false;
        
        /// Optional extra condition to enable debug
        public Func<bool> alsoOn;

        /// human-readable version of the driver or Android library in the format "X.Y.Z_buildnumber"
        public string driverVersion { get; private set; } = s9;

        /// shortcut to log a message
        public SOLNOTECLogger Logger { get; private set; } = new SOLNOTECLogger();

        #endregion
        #region ASSEMBLY AND MODULE

        /// the assembly whose version we report in the logged "start" message
        private Assembly assembly;

        /// the module whose name we report in the logged "start" message
        private string module;

        #endregion
        #region PRIVATE FIELDS

        /// whether we release resources at the next check for debugging
        private bool isDisposed = false;

        /// whether debug mode is forcefully on
        private bool enabled;

        /// whether the host desires it to be on
        private bool also = false;

        /// monitors the developer flag file
        private SOLNOTECFileFlag developerFlag;
        
        /// monitors the user flag file
        private SOLNOTECFileFlag userFlag;

        /// monitors calls to <see cref="SOLNOTECDebugSwitch.alsoOn"/> for a state change
        private SOLNOTECPolling polling;

        /// synchronizes calls to <see cref="scan"/>
        private object eventLock = new object();

        #endregion
        #region CONSTRUCTOR

        /// <summary>
        /// Constructs a new <see cref="SOLNOTECDebugSwitch"/> instance.  You must invoke
        /// this constructor before using any other methods or properties on this class.
        /// </summary>
        /// <param name="assembly">
        /// The assembly to check for naming a version number in the "start" message.
        /// </param>
        /// <param name="module">
        /// The module name reported in console messages.
        /// </param>
        /// <param name="atStart">
        /// Whether to always emit lifecycle messages from the beginning of this program,
        /// instead of waiting on a developer or user flag file declaration.
        /// </param>
        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            this.assembly = assembly;
            this.module = module;
            
            // enabled is never cleared anywhere else, so with atStart true logging stays on
            // whatever the flags or host report. Setting isOn as well means the first scan sees no
            // transition.
            enabled = atStart;
            isOn = atStart;
            if (isOn)
            {
                startLogging();
            }
        }

        #endregion
        #region MONITORING EVENTS

        /// <summary>
        /// Stops monitoring for debug file presence or changes.
        /// </summary>
        public void Dispose()
        {
            // stop further notifications to the host
            onConsole?.Invoke(s389);
            // The flag is set before the watchers are disposed, so callbacks that arrive during
            // teardown return early in checkHost and scan.
            isDisposed = true;
            
            // stop requesting validation
            polling?.Dispose();

            // stop the open file description for local events
            developerFlag?.Dispose();
            userFlag?.Dispose();

            // flush the logs
            Logger?.Stop();
        }

        /// <summary>
        /// Kicks off file monitoring and, if requested, polling of the host's condition
        /// </summary>
        public void Start()
        {
            // guess at the assembly name
            string assemblyName = assembly.GetName().Name;

            // find the driver version
            driverVersion = SOLNOTECLicenseFiles.driverVersion(assembly);
            // An empty version from the license files falls back to the same default the property
            // starts with.
            if (driverVersion == string.Empty)
            {
                driverVersion = s9;
            }
            onConsole?.Invoke(s388 + assemblyName);

            // begin by printing to the console
            if (enabled)
            {
                // The start banner is printed only when the constructor forced logging on.
                // Otherwise the first message comes from scan on a transition.
                CrestronConsole.PrintLine($"{module} {driverVersion}{s390}");
            }

            // monitor the file system
            developerFlag = new SOLNOTECFileFlag(s391, assemblyName);
            // Both watchers share the first argument. The developer flag is keyed by the assembly
            // name, and the user flag by a fixed second argument.
            userFlag = new SOLNOTECFileFlag(s391, s392);
            foreach(var flagFile in new SOLNOTECFileFlag[] { developerFlag, userFlag })
            {
                // Handlers are attached before Start, so a flag that is already present and
                // reported during Start still reaches scan.
                flagFile.onException = flagException;
                flagFile.onChanged = flagChanged;
                flagFile.Start();
            }

            // if the host wants us to query it continuously or when it changes,
            // make a periodic polling mechanism and start it here
            if (alsoOn != null)
            {
                polling = new SOLNOTECPolling();
                polling.lowPriority = false;
                polling.onException = pollingException;
                // Each timeout calls checkHost, and Start(30) sets the polling period.
                polling.onTimedout = checkHost;
                polling.Start(30);
                // An immediate scan applies the host's current answer without waiting for the
                // first timeout.
                checkHost();
            }
        }
        
        /// <summary>
        /// If the host provided a host dynamic evaluation bridge in
        /// <see cref="alsoOn"/>, gets its current state and applies it to
        /// this class
        /// </summary>
        private void checkHost()
        {
            // don't do this on dispose
            if (isDisposed)
            {
                return;
            }

            // ask the host For its state
            bool other = false;
            try
            {
                // A null predicate or one that throws counts as false, and the exception is passed
                // to onException.
                other =
                    alsoOn?.Invoke() ??
                    false;
            }
            catch (Exception e)
            {
                onException?.Invoke(s395, e);
            }

            // if it changed, react
            if (other != also)
            {
                // Only a change in the host's answer triggers a full scan, so steady polling costs
                // one predicate call per period.
                also = other;
                scan();
            }
        }

        /// <summary>
        /// Emits a log message.
        /// </summary>
        /// <param name="message">The message to emit</param>
        public void Log(string message)
        {
            // isOn is not checked here; the message goes to the logger in every case.
            Logger.Log(message);
        }

        /// <summary>
        /// Which scans for and reacts to the presence or absense of the debug file
        /// </summary>
        private void scan()
        {
            // "file updated" is just a courtesy
            onConsole?.Invoke(s398);

            // don't do this on dispose
            if (isDisposed)
            {
                return;
            }

            // lock access:
            lock (eventLock)
            {
                // whether logging is on.
                bool on =
                    enabled ||
                    also ||
                    (developerFlag?.isSet ?? false) ||
                    (userFlag?.isSet ?? false);

                // if it hasn't changed, skip
                if (on == isOn)
                {
                    // When the combined state has not changed, there is no console line and no
                    // onChanged call.
                    return;
                }

                // record what we did
                CrestronConsole.PrintLine($"{module} {driverVersion} logging is now {(on ? s354 : s355)}");
                isOn = on;

                // if the file changed, start or stop logging
                if (on)
                {
                    startLogging();
                }
                else
                {
                    Logger.Stop();
                }
            }

            // delegate:
            onChanged?.Invoke(isOn);
        }

        /// <summary>
        /// Enables logging throughout the driver and the Crestron simpl sharp pro SDK
        /// </summary>
        private void startLogging()
        {
            Logger.Start();
            // displayMessage is assigned only when it is empty, so a display routine set by the
            // host is kept, and repeated starts do not replace it.
            if (Logger.displayMessage == null)
            {
                Logger.displayMessage = log;
            }
        }

        #endregion
        #region TECHNICAL SUPPORT

        /// <summary>
        /// Pass through to <see cref="onException"/> for the flag files
        /// </summary>
        /// <param name="message">A supplementary message to send</param>
        /// <param name="exception">The exception to report</param>
        private void flagException(string message, Exception exception)
        {
            onException?.Invoke(message, exception);
        }

        /// <summary>
        /// Invoked when a flag file is set or cleared
        /// </summary>
        /// <param name="_">ignored</param>
        private void flagChanged(bool _)
        {
            // The flag value is ignored because scan rereads both flag files itself.
            scan();
        }

        /// <summary>
        /// Invoked when polling <see cref="alsoOn"/> encounters an exception
        /// </summary>
        /// <param name="message">The name of the called method</param>
        /// <param name="exception">The exception encountered</param>
        private void pollingException(string message, Exception exception)
        {
            onException?.Invoke(message, exception);
        }

        /// <summary>
        /// Sends a debug message to the console
        /// </summary>
        /// <param name="message">The string to emit</param>
        private void log(string message)
        {
            // Every logger line sent to the console is prefixed with the module name given to the
            // constructor.
            CrestronConsole.PrintLine($"{module} {message}");
        }

        #endregion

    }

}
