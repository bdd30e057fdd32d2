using System.Text;
using LansaVio.Core.Persistence;
using Microsoft.Win32;

namespace LansaVio.Platform.Windows;

public sealed partial class WindowsPersistence
{
    /// <summary>Where the service control manager keeps every service and driver it starts.</summary>
    private const string ServicesPath = @"SYSTEM\CurrentControlSet\Services";

    /// <summary>Services and drivers (HKLM\SYSTEM\CurrentControlSet\Services): the program or
    /// driver each one loads, and the DLL a shared service host loads for it.</summary>
    private static void Services(List<PersistenceEntry> result, List<string> unreadable)
    {
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(ServicesPath);
            if (root is null) return;
            foreach (var name in root.GetSubKeyNames().Take(5_000))
            {
                try
                {
                    using var key = root.OpenSubKey(name);
                    var image = ValueText(key, "ImagePath");
                    // Keys without an ImagePath are settings (event-log sources, protocols), not
                    // something the service control manager starts.
                    if (string.IsNullOrWhiteSpace(image)) continue;
                    string? library;
                    using (var parameters = key!.OpenSubKey("Parameters"))
                        library = ValueText(parameters, "ServiceDll") ?? ValueText(key, "ServiceDll");
                    // Types 1 and 2 are kernel and file-system drivers; everything else runs in a process.
                    var kind = key.GetValue("Type") is int type && (type & 0x3) != 0 ? "driver" : "service";
                    var command = string.IsNullOrWhiteSpace(library) ? image : image + " (" + library + ")";
                    // Shipped with Windows: the image, and any service DLL, live in the system folder.
                    var vendor = InSystemFolder(image) && (string.IsNullOrWhiteSpace(library) || InSystemFolder(library));
                    result.Add(new PersistenceEntry(kind, name, Clip(command), Hash(Encoding.UTF8.GetBytes(image + "\n" + library)), vendor));
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                    unreadable.Add(@"HKLM\" + ServicesPath + @"\" + name);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            unreadable.Add("services");
        }
    }

    /// <summary>Whether a service's path, in any of the forms the registry holds it (quoted,
    /// %SystemRoot%, \SystemRoot\, system32\…, or a drive path), points into the Windows system folder.</summary>
    private static bool InSystemFolder(string path)
    {
        var text = path.Trim().TrimStart('"').Replace('/', '\\');
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        return text.StartsWith(@"%SystemRoot%\System32\", StringComparison.OrdinalIgnoreCase)
               || text.StartsWith(@"%windir%\System32\", StringComparison.OrdinalIgnoreCase)
               || text.StartsWith(@"\SystemRoot\System32\", StringComparison.OrdinalIgnoreCase)
               || text.StartsWith(@"System32\", StringComparison.OrdinalIgnoreCase)
               || (windows.Length > 0 && text.StartsWith(windows + @"\System32\", StringComparison.OrdinalIgnoreCase));
    }
}
