using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace LansaVio.Platform.Windows;

/// <summary>
/// The image path of a running process, by its PID.
///
/// A process that exits before we ask returns null, and that is not an error: callers treat a
/// null image as "the process is gone".
/// </summary>
[SupportedOSPlatform("windows")]
public static class ProcessImage
{
    /// <summary>
    /// The limited-information right is enough for the image name and is granted for more processes
    /// than a full query right.
    /// </summary>
    private const int QueryLimitedInformation = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(int access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(nint process, int flags, StringBuilder name, ref int size);

    /// <summary>
    /// The full path of the executable, or null when the process has already exited, is
    /// System or Idle, or cannot be opened by the caller.
    /// </summary>
    public static string? Path(int pid)
    {
        // 0 is the Idle process and 4 is System; neither has an image file.
        if (pid <= 4)
        {
            return null;
        }

        var handle = OpenProcess(QueryLimitedInformation, inherit: false, pid);
        // A zero handle covers exited PIDs and access denied alike; both surface as null.
        if (handle == nint.Zero)
        {
            return null;
        }

        try
        {
            // The Win32 path of the image; the buffer is not limited to MAX_PATH.
            var name = new StringBuilder(1024);
            // Capacity on entry, characters written on return; the string is cut to that length.
            var size = name.Capacity;

            return QueryFullProcessImageNameW(handle, 0, name, ref size) ? name.ToString(0, size) : null;
        }
        finally
        {
            // Runs on success and failure alike, so the handle is never left open.
            CloseHandle(handle);
        }
    }
}
