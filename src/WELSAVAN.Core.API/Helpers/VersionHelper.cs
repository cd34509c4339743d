/*
 * Returns an assembly's informational version string, either for this helper's assembly or for one
 * the caller passes, falling back to "Unknown" when the attribute is absent.
 */
namespace WELSAVAN.Core.API.Helpers;

using System.Reflection;

public static class VersionHelper
{
    /// <summary>
    /// GetExecutingAssembly resolves to the assembly containing this helper, not the caller's.
    /// </summary>
    public static string GetVersion()
    {
        // Read the informational version of the executing assembly
        var attr = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        return attr?.InformationalVersion ?? "Unknown";
    }

    public static string GetVersion(Assembly assembly)
    {
        var attr = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        return attr?.InformationalVersion ?? "Unknown";
    }
}
