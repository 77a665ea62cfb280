/*
 * Stand-in for the control system's SDK (Crestron.*), which has no package here. It holds only what
 * the library calls: console lines go to standard output, and the "version" command answers with
 * the environment variable CONTROL_SYSTEM_VERSION. The other namespaces exist so the library's
 * using directives resolve; nothing in them is called.
 */
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        /// <summary>
        /// Writes one line to standard output.
        /// </summary>
        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// Answers "version" with CONTROL_SYSTEM_VERSION and true; any other command gets an empty
        /// response and false.
        /// </summary>
        public static bool SendControlSystemCommand(string command, ref string response)
        {
            if (command == "version")
            {
                response = Environment.GetEnvironmentVariable("CONTROL_SYSTEM_VERSION") ?? string.Empty;
                return true;
            }
            response = string.Empty;
            return false;
        }
    }
}

namespace Crestron.SimplSharpPro
{
}

namespace Crestron.DeviceDrivers.EntityModel
{
}
