/*
 * Lists the signed-in user sessions on the local machine and acts on them: sign-off of a
 * non-console session and the lock of the caller's own session. Sessions() walks the session table
 * once. For each kept session it runs several further queries for the name, domain, idle time and
 * lock state, plus the peer address for non-console sessions. Each native buffer is freed in a
 * finally block once it has been read. No state is kept between calls; every query runs afresh
 * against the local server.
 */
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using LansaVio.Core.Response;

namespace LansaVio.Platform.Windows;

/// <summary>
/// Session enumeration and sign-off through wtsapi32, and the visible lock
/// through user32. The console session is LockWorkStation's alone — this
/// process can never reach a session other than its own, so it never tries to.
/// The user services above may run as LocalSystem, so every query passes
/// WTS_CURRENT_SERVER_HANDLE rather than opening a server handle.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsSessionControl : ISessionControl
{
    /// <summary>
    /// Zero stands for the local server in every WTS call below, so no server handle is ever opened
    /// or closed.
    /// </summary>
    private static readonly IntPtr CurrentServer = IntPtr.Zero;

    [DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessionsW", SetLastError = true)]
    private static extern bool WTSEnumerateSessionsW(
        IntPtr server, int reserved, int version, out IntPtr sessions, out int count);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", SetLastError = true)]
    private static extern bool WTSQuerySessionInformationW(
        IntPtr server, int sessionId, WtsInfoClass infoClass, out IntPtr buffer, out int bytes);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSLogoffSession", SetLastError = true)]
    private static extern bool WTSLogoffSession(
        IntPtr server, int sessionId, bool wait);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
    private static extern void WTSFreeMemory(IntPtr memory);

    [DllImport("winsta.dll", EntryPoint = "WinStationQueryInformationW", SetLastError = true)]
    private static extern bool WinStationQueryInformationW(
        IntPtr server, int sessionId, int infoClass, byte[] buffer, int length, out int returned);

    [DllImport("kernel32.dll", EntryPoint = "WTSGetActiveConsoleSessionId")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("kernel32.dll", EntryPoint = "ProcessIdToSessionId", SetLastError = true)]
    private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

    [DllImport("user32.dll", EntryPoint = "LockWorkStation", SetLastError = true)]
    private static extern bool LockWorkStation();

    public IReadOnlyList<UserSession> Sessions()
    {
        // Reserved must be 0 and version 1. On failure no buffer was handed out, so throwing here
        // skips the free below.
        if (!WTSEnumerateSessionsW(CurrentServer, 0, 1, out var buffer, out var count))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        // If this returns 0xFFFFFFFF, the int cast below gives -1, which matches no listed
        // session.
        var consoleSession = WTSGetActiveConsoleSessionId();
        var sessions = new List<UserSession>();
        try
        {
            // Entries are packed back to back at the marshalled struct size. With 64-bit
            // sequential layout this is 24 bytes, so entry 2 starts at buffer + 48.
            var stride = Marshal.SizeOf<WtsSessionInfo>();
            for (var i = 0; i < count; i++)
            {
                var info = Marshal.PtrToStructure<WtsSessionInfo>(buffer + (i * stride));
                // Session 0 is skipped, and so is any session whose state is neither Active nor
                // Disconnected.
                if (info.SessionId == 0 || (info.State is WtsConnectState.Active or WtsConnectState.Disconnected) == false)
                    continue;
                var name = QueryString(info.SessionId, WtsInfoClass.UserName);
                // A session whose user name can't be read or is empty is left out of the result.
                if (string.IsNullOrEmpty(name)) continue;
                var domain = QueryString(info.SessionId, WtsInfoClass.DomainName);
                var isConsole = info.SessionId == (int)consoleSession;
                var (idle, locked) = InputAndLock(info.SessionId);
                // The account reads "domain\name", or the bare name when no domain comes back. A
                // peer address is queried only for non-console sessions.
                sessions.Add(new UserSession(
                    info.SessionId,
                    string.IsNullOrEmpty(domain) ? name : $"{domain}\\{name}",
                    isConsole,
                    isConsole ? null : RemoteAddress(info.SessionId),
                    idle, locked));
            }
        }
        finally
        {
            // The enumeration buffer is freed even if marshalling or a later query throws.
            WTSFreeMemory(buffer);
        }
        return sessions;
    }

    /// <summary>
    /// The range check keeps the uint cast from wrapping; 4294967296 would otherwise become 0.
    /// Zero, negative or too-large ids, and failed lookups, give null.
    /// </summary>
    public int? SessionOf(long processId)
        => processId > 0 && processId <= uint.MaxValue && ProcessIdToSessionId((uint)processId, out var session)
            ? (int)session
            : null;

    /// <summary>
    /// The call passes wait = false, so it returns once the logoff is requested rather than when it
    /// completes. The task is already finished on return.
    /// </summary>
    public Task<string> SignOffAsync(int sessionId, CancellationToken token)
    {
        if (sessionId == (int)WTSGetActiveConsoleSessionId() || sessionId == 0)
            throw new InvalidOperationException("the console session is never signed off");
        if (!WTSLogoffSession(CurrentServer, sessionId, false))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        return Task.FromResult("WTSLogoffSession " + sessionId);
    }

    public Task<string> LockConsoleAsync(int sessionId, CancellationToken token)
    {
        // LockWorkStation acts on the caller's own session, so any other requested id is refused
        // before the call.
        if (!ProcessIdToSessionId((uint)Environment.ProcessId, out var own) || (int)own != sessionId)
            throw new PlatformNotSupportedException("LockWorkStation works only inside the console session; the tray must lock it");
        if (!LockWorkStation())
            throw new Win32Exception(Marshal.GetLastWin32Error());
        return Task.FromResult("LockWorkStation");
    }

    /// <summary>
    /// Always completes at once with Unavailable; no banner is shown and verifyPin is never called.
    /// </summary>
    public Task<BannerResult> ShowBannerAsync(int sessionId, string message, TimeSpan duration,
        Func<string, bool> verifyPin, CancellationToken token)
        => Task.FromResult(new BannerResult(BannerOutcome.Unavailable, null));

    /// <summary>
    /// Returns an empty string when the query fails, so callers test with IsNullOrEmpty rather than
    /// for null.
    /// </summary>
    private static string QueryString(int session, WtsInfoClass kind)
    {
        if (!WTSQuerySessionInformationW(CurrentServer, session, kind, out var buffer, out _))
            return string.Empty;
        try
        {
            return Marshal.PtrToStringUni(buffer) ?? string.Empty;
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    /// <summary>
    /// Info class for WinStationQueryInformationW. The 32-byte size is also the shortest buffer
    /// ParseRemoteAddress accepts.
    /// </summary>
    private const int WinStationRemoteAddressClass = 29;
    private const int RemoteAddressSize = 32;

    /// <summary>
    /// WinStationQueryInformationW(WinStationRemoteAddress) returns a short
    /// address family followed by the port and the address itself; IPv6 adds
    /// the scope id, which is skipped here to keep the result usable as a bare
    /// literal address.
    /// </summary>
    public static string? RemoteAddress(int session)
    {
        var buffer = new byte[RemoteAddressSize];
        // The returned length is ignored; the parser relies on the fixed buffer size instead.
        if (!WinStationQueryInformationW(CurrentServer, session, WinStationRemoteAddressClass,
                buffer, buffer.Length, out _))
            return null;
        return ParseRemoteAddress(buffer);
    }

    /// <summary>
    /// The peer address a remote session reports, or null when the session has
    /// none — the console, or an RDP session that is not (yet) connected to one,
    /// whose client address reads back as all zeros.
    /// </summary>
    public static string? ParseRemoteAddress(ReadOnlySpan<byte> buffer)
    {
        if (buffer.Length < RemoteAddressSize) return null;
        // The family is read in machine byte order. Bytes 02 00 give 2 (IPv4); 17 00 give 23
        // (IPv6).
        var family = BitConverter.ToUInt16(buffer[..2]);
        // IPv4 takes bytes 8–11; IPv6 takes bytes 12–27, which still fits within the 32-byte
        // minimum. Any other family yields null.
        var address = family switch
        {
            2 => new IPAddress(buffer.Slice(8, 4)),    // AF_INET, address after the padded port
            23 => new IPAddress(buffer.Slice(12, 16)), // AF_INET6, after port+flowinfo, before scope id
            _ => null,
        };
        return address is null || Equals(address, IPAddress.Any) || Equals(address, IPAddress.IPv6Any)
            ? null
            : address.ToString();
    }

    /// <summary>
    /// A failed query reports zero idle time and unlocked.
    /// </summary>
    private static (TimeSpan Idle, bool Locked) InputAndLock(int session)
    {
        if (!WTSQuerySessionInformationW(CurrentServer, session, WtsInfoClass.SessionInfoEx,
                out var buffer, out _))
            return (TimeSpan.Zero, false);
        try
        {
            var info = Marshal.PtrToStructure<WtsInfoEx>(buffer);
            // A flags value of 0 reads as locked; any other value reads as unlocked.
            var locked = info.Data.SessionFlags == 0; // WTS_SESSIONSTATE_LOCK
            // Both times are 100-nanosecond counts, the same unit as TimeSpan ticks. A gap of
            // 600,000,000 gives 60 seconds. A missing or later-than-now input time gives zero.
            return (info.Data.LastInputTime > 0 && info.Data.CurrentTime >= info.Data.LastInputTime
                ? TimeSpan.FromTicks(info.Data.CurrentTime - info.Data.LastInputTime)
                : TimeSpan.Zero, locked);
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    private enum WtsConnectState { Active = 0, Connected = 1, ConnectQuery = 2, Shadow = 3, Disconnected = 4, Idle = 5, Listen = 6, Reset = 7, Down = 8, Init = 9 }
    /// <summary>
    /// Values follow the native info-class numbering passed straight to
    /// WTSQuerySessionInformationW.
    /// </summary>
    private enum WtsInfoClass { UserName = 5, DomainName = 7, SessionInfoEx = 25 }

    /// <summary>
    /// Mirrors one enumeration entry. WinStationName points into the enumeration buffer and is
    /// never read here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WtsSessionInfo
    {
        public int SessionId;
        public IntPtr WinStationName;
        public WtsConnectState State;
    }

    /// <summary>
    /// The longs inside Data give it 8-byte alignment, so Data starts at offset 8 after Level.
    /// Level itself is not checked.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WtsInfoEx
    {
        public int Level;
        public WtsInfoExLevel1 Data;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WtsInfoExLevel1
    {
        public int SessionId;
        public WtsConnectState SessionState;
        public int SessionFlags;
        /// <summary>
        /// SizeConst counts UTF-16 characters stored inline, so the later fields' offsets depend on
        /// these exact lengths.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string WinStationName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)] public string UserName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 18)] public string DomainName;
        /// <summary>
        /// The times are 100-nanosecond counts; only LastInputTime and CurrentTime are read.
        /// </summary>
        public long LogonTime;
        public long ConnectTime;
        public long DisconnectTime;
        public long LastInputTime;
        public long CurrentTime;
        /// <summary>
        /// The traffic counters are marshalled only to complete the layout and are not used.
        /// </summary>
        public int IncomingBytes;
        public int OutgoingBytes;
        public int IncomingFrames;
        public int OutgoingFrames;
        public int IncomingCompressedBytes;
        public int OutgoingCompressedBytes;
    }
}
