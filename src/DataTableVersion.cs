/*
 * Reads the assembly's version once, when the type is initialized, and exposes it as a string.
 */
using System.Reflection;

namespace Stingray.Components.DataTable
{
    /// <summary>
    /// Exposes the Stingray.DataTable package version.
    /// </summary>
    public static class DataTableVersion
    {
        /// <summary>
        /// Drops any '+' build suffix, so "1.4.0+abc" becomes "1.4.0". Falls back to the assembly
        /// version, then to "0".
        /// </summary>
        private static readonly string _current = typeof(DataTableVersion).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
            .Split('+')[0]
            ?? typeof(DataTableVersion).Assembly.GetName().Version?.ToString()
            ?? "0";

        public static string Current => _current;
    }
}
