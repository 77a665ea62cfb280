/*
 * Reads the controller's software version by running the console "version" command and parsing its
 * output. The tag and the major and minor numbers are cached in static fields. version and atLeast
 * both call inspect under methodLock, so the cache is filled on first use and shared by every
 * caller. A failed read is retried on later calls, but after three attempts at most once per
 * minute.
 */
using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
    /// <summary>
    /// Inspects the version of software currently housed on the system processor.
    /// If we start running on systems reporting different information, we'll provide
    /// additional methods here.
    /// </summary>
    public static class SOLNOTECHomeVersion
    {

        /// major version number, minor version number
        private static int major;
        /// <summary>
        /// Both are valid only once home is non-empty; before that they hold 0.
        /// </summary>
        private static int minor;

        /// console logging hook
        public static Action<string> onConsole;

        /// <summary>
        /// Handles exceptions raised while inspecting the version.
        /// </summary>
        public static Action<string, Exception> onException;

        /// cached version string
        private static string home = string.Empty;

        /// number of inspection attempts
        private static int inspectAttempts = 0;

        /// time of the last inspection attempt
        private static int lastInspectTime = 0;

        /// <summary>
        /// Synchronizes inspections of the version
        /// </summary>
        private static readonly object methodLock = new object();

        /// <summary>
        /// Version string is small and cached. Note that this will
        /// start with a '-' on legacy control systems.
        /// </summary>
        /// <returns>The running version's tag</returns>
        public static string version()
        {
            onConsole?.Invoke("Inspecting system software version");
            lock (methodLock)
            {
                inspect();
                // Returns an empty string while the version is still unknown, so callers must
                // handle that case.
                return home;
            }
        }

        /// <summary>
        /// Compares the running version with the given one.
        /// </summary>
        /// <param name="major">The needed semantic major version level</param>
        /// <param name="minor">The needed semantic minor version level</param>
        /// <param name="unknown">
        /// What to return in case the running major and version numbers are unknown
        /// </param>
        /// <returns>
        /// Whether the running home version is at or above
        /// the given major and minor version numbers
        /// </returns>
        public static bool atLeast(int major, int minor, bool unknown = false)
        {
            onConsole?.Invoke($"Checking if at least v{major}.{minor}");
            lock (methodLock)
            {
                inspect();
                // Without a parsed version the caller's default is returned, which is false unless
                // stated otherwise.
                if (home == string.Empty)
                {
                    return unknown;
                }
                // Major is compared first and minor only on equal majors. For a running 2.8,
                // atLeast(2, 7) and atLeast(2, 8) are true, while atLeast(3, 0) is false.
                return (
                    SOLNOTECHomeVersion.major > major ||
                    (SOLNOTECHomeVersion.major == major && SOLNOTECHomeVersion.minor >= minor)
                    );
            }
        }

        /// <summary>
        /// Queries the control system for its version number
        /// </summary>
        private static void inspect()
        {
            // if we already have the answer, move on:
            if (home != string.Empty)
            {
                return;
            }

            // if we failed enough in the last minute, don't retry at this time:
            if (inspectAttempts >= 3 && Environment.TickCount - lastInspectTime < 60000)
            {
                // inspectAttempts is never reset, so after the third failure each further attempt
                // needs 60000 ms of ticks since the one before.
                return;
            }

            // otherwise, retry now
            inspectAttempts++;
            lastInspectTime = Environment.TickCount;
            onConsole?.Invoke($"First use or {inspectAttempts}. retry of inspecting version");

            try
            {

                // find the response string:
                string response = string.Empty;
                // The command's success flag is only logged; parsing goes on with whatever text
                // came back.
                bool success = CrestronConsole.SendControlSystemCommand("version", ref response);
                var result = regex(response);
                onConsole?.Invoke($"Success={success}, full={result.Success}");
                if (!result.Success)
                {
                    return;
                }

                // extract its high-level values:
                major = int.Parse(result.Groups[2].Value);
                minor = int.Parse(result.Groups[3].Value);

                // cache the answer
                home = result.Groups[1].Value;
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTEC version inspection", e);
            }

        }

        /// <summary>Matches the version command's output against the known formats</summary>
        /// <param name="response">The result of the version command output</param>
        /// <returns>The first successful match, or the last failed one</returns>
        private static Match regex(string response)
        {
            onConsole?.Invoke("Inspecting version regex");
            // If neither prefix matches, the failed Match from the last attempt is returned, and
            // its Success is false.
            Match match = Match.Empty;
            foreach (string prefix in new string[] { @"Software Version: ", @"Software Ver: " })
            {
                // After the prefix and an optional V, group 1 captures everything up to the last
                // colon. The minor number takes all its digits and must be followed by a character
                // other than a dot. For "Software Ver: V2.8 b12:" group 1 is "2.8 b12", group 2 is
                // 2 and group 3 is 8, while "2.8.1:" and "2.10.3:" do not match.
                match = Regex.Match(
                    response ?? string.Empty,
                    Regex.Escape(prefix) + 
                    @"V?((\d+)\.(\d+)[^.\d].*)" +
                    Regex.Escape(":")
                    );
                if (match.Success)
                {
                    break;
                }
            }
            return match;
        }


    }
}
