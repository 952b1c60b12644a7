/*
 * Version text of a driver assembly, as the debug switch shows it: the informational version,
 * else the file version, else empty.
 */
using System.Reflection;

namespace SOLNOTEC.License
{
    public static class SOLNOTECLicenseFiles
    {
        public static string driverVersion(Assembly assembly)
        {
            return assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? assembly?.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version
                ?? string.Empty;
        }
    }
}
