/*
 * Reads the version that a driver reports from its assembly.
 */
using System.Reflection;

namespace SOLNOTEC.License
{
    public static class SOLNOTECLicenseFiles
    {
        /// <summary>
        /// The assembly's version as "X.Y.Z_build", or empty when it has none.
        /// </summary>
        public static string driverVersion(Assembly assembly)
        {
            var version = assembly?.GetName().Version;
            return version == null ? string.Empty : $"{version.Major}.{version.Minor}.{version.Build}_{version.Revision}";
        }
    }
}
