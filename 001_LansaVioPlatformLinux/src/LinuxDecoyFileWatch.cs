/*
 * Watches bait files through Linux fanotify and queues each access so a caller can collect it
 * later. Start opens one fanotify descriptor and launches a background reader thread, and Watch
 * adds a mark for each bait path on that same descriptor. The thread polls the descriptor, decodes
 * records with Parse, resolves the file and the process that touched it from /proc, answers any
 * open-permission request, and enqueues a DecoyFileAccess that Drain hands out. Dispose stops the
 * thread before it closes the descriptor. AccountExists is a separate helper that checks for a
 * local account through /etc/passwd and getent.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using LansaVio.Core.Deception;
using LansaVio.Core.Response;

namespace LansaVio.Platform.Linux;

public sealed class LinuxDecoyFileWatch : IDisposable
{
    /// <summary>
    /// Flag values for fanotify_init and fanotify_mark as the Linux headers define them; the
    /// content class is the one that allows permission events.
    /// </summary>
    private const uint FanClassNotif = 0x00000000;
    private const uint FanClassContent = 0x00000004;
    private const uint FanCloexec = 0x00000001;
    private const uint FanNonblock = 0x00000002;
    private const uint FanMarkAdd = 0x00000001;

    /// <summary>
    /// Event mask bits as the kernel reports them in each record's mask field, and as Watch passes
    /// them to fanotify_mark.
    /// </summary>
    public const ulong FanModify = 0x00000002;
    public const ulong FanCloseWrite = 0x00000008;
    public const ulong FanOpen = 0x00000020;
    public const ulong FanOpenPerm = 0x00010000;

    private const uint FanAllow = 0x01;
    private const int EInval = 22;
    private const int AtFdcwd = -100;
    private const int ORdonly = 0x00000000;
    private const int OLargefile = 0x00008000;
    /// <summary>
    /// Records must match fanotify_event_metadata version 3, whose fixed part is 24 bytes: length,
    /// version, mask, descriptor and pid.
    /// </summary>
    private const int MetadataVersion = 3;
    private const int MetadataLength = 24;
    private const int EAgain = 11;
    private const int EIntr = 4;
    private const short PollIn = 0x0001;
    private const int PollMilliseconds = 250;
    /// <summary>
    /// Caps unread accesses; once Drain falls behind by this many, further accesses are only
    /// counted in dropped.
    /// </summary>
    private const int MaxQueued = 1024;
    private const string LibC = "libc.so.6";

    /// <summary>
    /// A 16 KiB read buffer, reused by the reader thread for every read.
    /// </summary>
    private readonly byte[] buffer = new byte[4096 * 4];
    private readonly ConcurrentQueue<DecoyFileAccess> found = new();
    /// <summary>
    /// The 8-byte fanotify_response buffer: event descriptor, then verdict. Only the reader thread
    /// writes it.
    /// </summary>
    private readonly byte[] answer = new byte[8];
    /// <summary>
    /// Volatile so the reader thread sees Dispose's request within one poll interval.
    /// </summary>
    private volatile bool stopping;
    private Thread? reader;
    private int descriptor = -1;
    private long dropped;
    /// <summary>
    /// True only while the descriptor is of the content class and the kernel has accepted
    /// permission marks.
    /// </summary>
    private bool permissionEvents;

    public string? Error { get; private set; }
    public bool Active => descriptor >= 0;
    public bool PermissionEvents => permissionEvents;
    public long Dropped => Interlocked.Read(ref dropped);

    [DllImport(LibC, SetLastError = true)]
    private static extern int fanotify_init(uint flags, int eventFlags);

    [DllImport(LibC, SetLastError = true, CharSet = CharSet.Ansi, BestFitMapping = false,
        ThrowOnUnmappableChar = true)]
    private static extern int fanotify_mark(int descriptor, uint flags, ulong mask, int directory, string path);

    [DllImport(LibC, EntryPoint = "read", SetLastError = true)]
    private static extern nint Read(int descriptor, byte[] buffer, nint count);

    [DllImport(LibC, EntryPoint = "write", SetLastError = true)]
    private static extern nint Write(int descriptor, byte[] buffer, nint count);

    [DllImport(LibC, SetLastError = true)]
    private static extern int close(int descriptor);

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd
    {
        public int Fd;
        public short Events;
        public short Revents;
    }

    [DllImport(LibC, SetLastError = true)]
    private static extern int poll([In, Out] PollFd[] descriptors, nuint count, int timeout);

    [SupportedOSPlatform("linux")]
    public bool Start()
    {
        if (descriptor >= 0) return true;
        try
        {
            // O_LARGEFILE applies to the descriptors the kernel opens for each event. If the
            // content class is refused with EINVAL, the plain notification class is tried next,
            // and open accesses are then only reported, never held.
            descriptor = fanotify_init(FanClassContent | FanCloexec | FanNonblock, OLargefile);
            permissionEvents = descriptor >= 0;
            if (descriptor < 0 && Marshal.GetLastPInvokeError() == EInval)
                descriptor = fanotify_init(FanClassNotif | FanCloexec | FanNonblock, OLargefile);
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            Error = "fanotify is not available (no glibc libc.so.6)";
            return false;
        }
        if (descriptor < 0)
        {
            var error = Marshal.GetLastPInvokeError();
            // errno 1 is EPERM, which fanotify_init returns to callers without CAP_SYS_ADMIN.
            Error = error == 1
                ? "fanotify needs root (CAP_SYS_ADMIN)"
                : "fanotify is not available (errno " + error.ToString(CultureInfo.InvariantCulture) + ")";
            return false;
        }
        Error = null;
        // The thread is only started once a descriptor exists. A second Start returns early at the
        // top, so it never adds a second reader.
        reader = new Thread(ReadLoop) { IsBackground = true, Name = "lansavio-bait-files" };
        reader.Start();
        return true;
    }

    [SupportedOSPlatform("linux")]
    public bool Watch(string path)
    {
        if (descriptor < 0) return false;
        // Permission marks ask the kernel to hold each open until Allow answers it. Any other
        // failure still falls through to a plain mark without clearing permissionEvents.
        if (permissionEvents
            && fanotify_mark(descriptor, FanMarkAdd, FanModify | FanOpenPerm, AtFdcwd, path) == 0)
            return true;
        // EINVAL means permission marks are unsupported, so this and every later Watch call use
        // FAN_OPEN instead.
        if (permissionEvents && Marshal.GetLastPInvokeError() == EInval) permissionEvents = false;
        if (fanotify_mark(descriptor, FanMarkAdd, FanModify | FanOpen, AtFdcwd, path) != 0)
        {
            Error = "could not watch " + path + " (errno " + Marshal.GetLastPInvokeError().ToString(
                CultureInfo.InvariantCulture) + ")";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Takes everything queued at this moment; entries the reader adds meanwhile may land in this
    /// list or the next.
    /// </summary>
    public IReadOnlyList<DecoyFileAccess> Drain()
    {
        var result = new List<DecoyFileAccess>();
        while (found.TryDequeue(out var access)) result.Add(access);
        return result;
    }

    [SupportedOSPlatform("linux")]
    private void ReadLoop()
    {
        var descriptors = new PollFd[1];
        while (!stopping)
        {
            // The 250 ms timeout bounds how long Dispose waits before the loop sees stopping.
            descriptors[0] = new PollFd { Fd = descriptor, Events = PollIn };
            var ready = poll(descriptors, 1, PollMilliseconds);
            if (stopping) return;
            if (ready < 0)
            {
                var error = Marshal.GetLastPInvokeError();
                // EINTR is a signal interrupting poll, so the wait is simply retried. Other errors
                // are recorded, and the loop backs off one second to avoid spinning.
                if (error == EIntr) continue;
                Error = "fanotify wait failed (errno " + error.ToString(CultureInfo.InvariantCulture) + ")";
                Thread.Sleep(1000);
                continue;
            }
            if (ready == 0) continue;
            try
            {
                ReadAvailable();
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                Error = "bait file reader: " + exception.GetType().Name;
            }
        }
    }

    [SupportedOSPlatform("linux")]
    private void ReadAvailable()
    {
        // The descriptor is non-blocking, so reads end at EAGAIN. The 64-read cap returns control
        // to poll, and so to the stopping check, even under a steady flood of events.
        for (var reads = 0; reads < 64; reads++)
        {
            var length = (int)Read(descriptor, buffer, buffer.Length);
            if (length <= 0)
            {
                if (length < 0)
                {
                    var error = Marshal.GetLastPInvokeError();
                    if (error != EAgain && error != EIntr)
                        Error = "fanotify read failed (errno " + error.ToString(CultureInfo.InvariantCulture) + ")";
                }
                return;
            }
            var occurredAt = DateTimeOffset.UtcNow;
            foreach (var (mask, eventDescriptor, pid) in Parse(buffer.AsSpan(0, length)))
            {
                string? path = null;
                var process = string.Empty;
                var account = string.Empty;
                try
                {
                    // The kernel opens each event's file and passes its descriptor. Reading the
                    // /proc/self/fd link to it gives the path the bait was reached by.
                    if (eventDescriptor >= 0)
                        path = Target("/proc/self/fd/" + eventDescriptor.ToString(CultureInfo.InvariantCulture));
                    if (path != null) (process, account) = ProcessOf(pid);
                }
                finally
                {
                    // Every permission event must be answered: Linux otherwise keeps
                    // the monitored process blocked, which a bait handle must never cause.
                    if ((mask & FanOpenPerm) != 0 && eventDescriptor >= 0) Allow(eventDescriptor);
                    if (eventDescriptor >= 0) close(eventDescriptor);
                }
                // Records whose path cannot be resolved are answered and closed but not reported.
                if (path != null)
                {
                    if (found.Count < MaxQueued)
                        found.Enqueue(new DecoyFileAccess(occurredAt, path, process, account, pid, (mask & (FanModify | FanCloseWrite)) != 0));
                    else
                        Interlocked.Increment(ref dropped);
                }
            }
        }
    }

    [SupportedOSPlatform("linux")]
    private void Allow(int eventDescriptor)
    {
        // fanotify_response is an int descriptor followed by an unsigned verdict, written here in
        // little-endian order.
        BinaryPrimitives.WriteInt32LittleEndian(answer, eventDescriptor);
        BinaryPrimitives.WriteUInt32LittleEndian(answer.AsSpan(4), FanAllow);
        if (Write(descriptor, answer, answer.Length) != answer.Length)
            Error = "fanotify answer failed (errno " + Marshal.GetLastPInvokeError().ToString(
                CultureInfo.InvariantCulture) + ")";
    }

    public static IReadOnlyList<(ulong Mask, int Descriptor, int Pid)> Parse(ReadOnlySpan<byte> data)
    {
        var result = new List<(ulong, int, int)>();
        var offset = 0;
        // Example: 48 bytes holding two 24-byte version-3 records yield two tuples. A record that
        // claims length 20, overruns the data, or has another version stops parsing, and anything
        // after it is ignored.
        while (data.Length - offset >= MetadataLength)
        {
            var length = (int)BinaryPrimitives.ReadUInt32LittleEndian(data[offset..]);
            var version = data[offset + 4];
            if (length < MetadataLength || length > data.Length - offset || version != MetadataVersion) break;
            var mask = BinaryPrimitives.ReadUInt64LittleEndian(data[(offset + 8)..]);
            var descriptor = BinaryPrimitives.ReadInt32LittleEndian(data[(offset + 16)..]);
            var pid = BinaryPrimitives.ReadInt32LittleEndian(data[(offset + 20)..]);
            result.Add((mask, descriptor, pid));
            // Only the fixed metadata is read; longer records are skipped by their
            // own length instead of being interpreted wrongly.
            offset += length;
        }
        return result;
    }

    public static bool AccountExists(string name)
    {
        return AccountExists(name, "/etc/passwd", RunGetent);
    }

    public static bool AccountExists(string name, string passwdPath, Func<string, int?> getent)
    {
        ArgumentNullException.ThrowIfNull(getent);
        try
        {
            // Only a line starting with the exact name followed by a colon counts, so "svc" does
            // not match "svc2".
            if (File.Exists(passwdPath) && File.ReadLines(passwdPath).Any(line => line.StartsWith(name + ":", StringComparison.Ordinal)))
                return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An unreadable passwd file is counted as the account existing.
            return true;
        }
        // NSS can provide accounts that /etc/passwd does not contain.
        return getent(name) switch { null => false, 0 => true, 2 => false, _ => true };
    }

    [SupportedOSPlatform("linux")]
    public void Dispose()
    {
        // Setting stopping first lets the reader exit within one poll interval, and the descriptor
        // is closed only after the join.
        stopping = true;
        reader?.Join(TimeSpan.FromSeconds(2));
        if (descriptor >= 0)
        {
            close(descriptor);
            descriptor = -1;
        }
    }

    private static int? RunGetent(string name)
    {
        var path = SystemPrograms.Find("getent");
        if (path == null) return null;
        try
        {
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path, new[] { "passwd", name }) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false });
            if (process == null) return 1;
            // Stdout is read to its end before waiting, so a full output pipe cannot keep getent
            // from exiting.
            process.StandardOutput.ReadToEnd();
            // A run longer than five seconds is killed and reported as 1.
            if (!process.WaitForExit(5000)) { process.Kill(); return 1; }
            return process.ExitCode;
        }
        catch (Exception exception) when (exception is IOException or System.ComponentModel.Win32Exception or InvalidOperationException) { return 1; }
    }

    private static (string Process, string Account) ProcessOf(int pid)
    {
        if (pid <= 0) return (string.Empty, string.Empty);
        var folder = "/proc/" + pid.ToString(CultureInfo.InvariantCulture);
        // The name comes from the executable link, then the command line, and is empty when
        // neither can be read.
        var name = Target(folder + "/exe") ?? CommandName(folder) ?? string.Empty;
        var account = string.Empty;
        try
        {
            // Picks the real uid, the first number after "Uid:". Example:
            // "Uid:\t1000\t1000\t1000\t1000" gives "1000". A passwd line whose third field is 1000
            // then supplies the account name; without one, the result is "uid 1000".
            var uid = File.ReadLines(folder + "/status").FirstOrDefault(line => line.StartsWith("Uid:", StringComparison.Ordinal))?
                .Split(['\t', ' '], StringSplitOptions.RemoveEmptyEntries)
                .ElementAtOrDefault(1);
            if (uid != null)
                account = File.ReadLines("/etc/passwd").Select(line => line.Split(':'))
                    .FirstOrDefault(fields => fields.Length > 2 && fields[2] == uid)?[0]
                    ?? "uid " + uid;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        return (name, account);
    }

    private static string? CommandName(string folder)
    {
        try
        {
            var command = File.ReadAllBytes(folder + "/cmdline");
            // Only the first NUL-terminated argument is used, trimmed and cut to 200 characters.
            // An empty cmdline falls back to the comm name.
            var nul = Array.IndexOf(command, (byte)0);
            var text = Encoding.UTF8.GetString(command, 0, nul < 0 ? command.Length : nul).Trim();
            if (text.Length > 0) return text.Length <= 200 ? text : text[..200];
            var comm = File.ReadAllText(folder + "/comm").Trim();
            return comm.Length > 0 ? comm : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }

    private static string? Target(string link)
    {
        try
        {
            // LinkTarget is null when the path is not a symbolic link.
            return new FileInfo(link).LinkTarget;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
