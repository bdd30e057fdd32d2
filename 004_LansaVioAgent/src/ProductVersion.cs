using System.Reflection;

namespace LansaVio.Agent;

/// <summary>The product version as the project file sets it.</summary>
public static class ProductVersion
{
    /// <summary>
    /// The assembly's informational version without the source-revision suffix the build may
    /// append ("1.0.0+abc123" gives "1.0.0"); the assembly version when there is none.
    /// </summary>
    public static string Of(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrEmpty(informational))
        {
            var plus = informational.IndexOf('+', StringComparison.Ordinal);
            return plus < 0 ? informational : informational[..plus];
        }
        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
