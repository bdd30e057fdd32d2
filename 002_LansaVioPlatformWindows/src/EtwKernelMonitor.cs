using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using LansaVio.Core.Kernel;

namespace LansaVio.Platform.Windows;

/// <summary>
/// The kernel's own view of process starts, outbound connections and one process reaching into
/// another, read from a real-time ETW session of the kernel's manifest providers.
///
/// Built directly on the ETW API (StartTrace, EnableTraceEx2, OpenTrace, ProcessTrace) with the
/// event fields read by name through TDH, so no trace library is needed. ProcessTrace runs on its
/// own thread and fills a bounded queue that the sensor drains each cycle. Opening a session needs
/// administrator rights (or the Performance Log Users group); without them Start returns false and
/// State says why.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class EtwKernelMonitor : IDisposable
{
    /// <summary>The session's name, as logman and the sensor's log show it.</summary>
    private const string SessionName = "LansaVio Kernel";

    /// <summary>Past this many undrained events new ones are dropped and counted.</summary>
    private const int MaxQueued = 20_000;

    /// <summary>Microsoft-Windows-Kernel-Process: event 1 is a process start (keyword WINEVENT_KEYWORD_PROCESS).</summary>
    private static readonly Guid KernelProcess = new("22FB2CD6-0E7B-422B-A0C7-2FAD1FD0E716");
    /// <summary>Microsoft-Windows-Kernel-Network: events 12 and 28 are TCP connects over IPv4 and IPv6.</summary>
    private static readonly Guid KernelNetwork = new("7DD42A49-5329-4832-8DFD-43D979153A88");
    /// <summary>Microsoft-Windows-Kernel-Audit-API-Calls: event 2 terminates another process, event 5 opens one.</summary>
    private static readonly Guid KernelAuditApiCalls = new("E02A841C-75A3-4FA7-AFC8-AE09CF9B7F23");

    /// <summary>Opening a process with any of these rights lets the opener read, write or run code in
    /// it: VM_READ, VM_WRITE, VM_OPERATION, CREATE_THREAD. Other opens (querying a name) are normal.</summary>
    private const uint IntrusiveAccess = 0x0010 | 0x0020 | 0x0008 | 0x0002;

    private const uint ErrorAlreadyExists = 183;
    private const uint ControlStop = 1;                  // EVENT_TRACE_CONTROL_STOP
    private const uint EnableProvider = 1;               // EVENT_CONTROL_CODE_ENABLE_PROVIDER
    private const byte LevelInformation = 4;             // TRACE_LEVEL_INFORMATION
    private const uint RealTimeMode = 0x100;             // EVENT_TRACE_REAL_TIME_MODE, PROCESS_TRACE_MODE_REAL_TIME
    private const uint EventRecordMode = 0x10000000;     // PROCESS_TRACE_MODE_EVENT_RECORD
    private const uint TracedGuid = 0x00020000;          // WNODE_FLAG_TRACED_GUID
    private const uint FilterEventIds = 0x80000200;      // EVENT_FILTER_TYPE_EVENT_ID

    private readonly ConcurrentQueue<KernelEvent> queue = new();
    private readonly List<string> providers = [];
    // Held in a field for as long as ProcessTrace may call it, so the collector never frees it.
    private readonly EventRecordCallback callback;
    private ulong session;
    private ulong trace = ulong.MaxValue;
    private IntPtr loggerName;
    private Thread? reader;
    private volatile bool stopping;
    private long received;
    private long dropped;

    public EtwKernelMonitor() => callback = OnEvent;

    /// <summary>"etw" while the session delivers; "not started", "unavailable: …", or "stopped: …"
    /// once the session ended without this process closing it.</summary>
    public string State { get; private set; } = "not started";

    /// <summary>Events taken from the session, including those dropped on a full queue.</summary>
    public long Received => Interlocked.Read(ref received);

    /// <summary>Opens the session, enables the providers and starts reading; false when the session
    /// cannot be opened, with State saying why.</summary>
    public bool Start()
    {
        try
        {
            var status = StartSession();
            if (status == ErrorAlreadyExists)
            {
                // A session of this name outlives a sensor that crashed; it is ours to replace.
                StopSession(0);
                status = StartSession();
            }
            if (status != 0)
            {
                State = "unavailable: StartTrace: " + new Win32Exception((int)status).Message;
                return false;
            }

            Enable(KernelProcess, "process", 0x10, [1]);
            Enable(KernelNetwork, "network", 0x10 | 0x20, [12, 28]);
            Enable(KernelAuditApiCalls, "process access", 0, [2, 5]);
            if (providers.Count == 0)
            {
                StopSession(session);
                session = 0;
                State = "unavailable: no kernel provider could be enabled";
                return false;
            }

            loggerName = Marshal.StringToHGlobalUni(SessionName);
            var logfile = new EventTraceLogfile
            {
                LoggerName = loggerName,
                ProcessTraceMode = RealTimeMode | EventRecordMode,
                EventRecordCallback = Marshal.GetFunctionPointerForDelegate(callback),
            };
            trace = OpenTraceW(ref logfile);
            // INVALID_PROCESSTRACE_HANDLE, and its 32-bit form.
            if (trace is ulong.MaxValue or 0xFFFFFFFF)
            {
                var error = Marshal.GetLastPInvokeError();
                trace = ulong.MaxValue;
                StopSession(session);
                session = 0;
                State = "unavailable: OpenTrace: " + new Win32Exception(error).Message;
                return false;
            }

            State = "etw";
            reader = new Thread(Process) { IsBackground = true, Name = "lansavio-etw" };
            reader.Start();
            return true;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            State = "unavailable: " + exception.Message;
            return false;
        }
    }

    /// <summary>Up to <paramref name="max"/> events, oldest first.</summary>
    public IReadOnlyList<KernelEvent> Drain(int max)
    {
        var drained = new List<KernelEvent>();
        while (drained.Count < max && queue.TryDequeue(out var item)) drained.Add(item);
        return drained;
    }

    public IReadOnlyDictionary<string, object?> Status() => new SortedDictionary<string, object?>(StringComparer.Ordinal)
    {
        ["state"] = State, ["events"] = Received, ["dropped"] = Interlocked.Read(ref dropped), ["session"] = SessionName,
        ["providers"] = providers.ToArray(),
    };

    public void Dispose()
    {
        stopping = true;
        if (session != 0) StopSession(session);
        session = 0;
        if (trace != ulong.MaxValue) CloseTrace(trace);
        trace = ulong.MaxValue;
        reader?.Join(TimeSpan.FromSeconds(5));
        if (loggerName != IntPtr.Zero) Marshal.FreeHGlobal(loggerName);
        loggerName = IntPtr.Zero;
        if (State == "etw") State = "closed";
    }

    /// <summary>ProcessTrace returns only when the session ends: by Dispose, or by someone
    /// stopping it from outside, which the sensor reports.</summary>
    private void Process()
    {
        var status = ProcessTrace([trace], 1, IntPtr.Zero, IntPtr.Zero);
        if (!stopping)
        {
            State = "stopped: the event trace session ended" + (status == 0 ? "" : " (" + new Win32Exception((int)status).Message + ")");
        }
    }

    private void OnEvent(IntPtr record)
    {
        // An exception must not unwind into ProcessTrace; a record that cannot be read is skipped.
        try
        {
            if (Decode(record) is not { } kernelEvent) return;
            Interlocked.Increment(ref received);
            if (queue.Count >= MaxQueued)
            {
                Interlocked.Increment(ref dropped);
                return;
            }
            queue.Enqueue(kernelEvent);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>The kernel event an EVENT_RECORD stands for, or null for one the rules have no use for.</summary>
    private static KernelEvent? Decode(IntPtr record)
    {
        // EVENT_HEADER: ProcessId at 12, TimeStamp at 16 (FILETIME, since no raw timestamps were
        // asked for), ProviderId at 24, EventDescriptor.Id at 40.
        var pid = Marshal.ReadInt32(record, 12);
        var stamp = Marshal.ReadInt64(record, 16);
        var provider = Marshal.PtrToStructure<Guid>(record + 24);
        var id = (ushort)Marshal.ReadInt16(record, 40);
        var at = stamp > 0 ? new DateTimeOffset(DateTime.FromFileTimeUtc(stamp), TimeSpan.Zero) : DateTimeOffset.UtcNow;

        if (provider == KernelProcess && id == 1)
        {
            var child = (int)UInt32(record, "ProcessID");
            var parent = (int)UInt32(record, "ParentProcessID");
            // The Win32 path when the process can still be opened; otherwise the device path the
            // event carries.
            var image = ProcessImage.Path(child) ?? Text(record, "ImageName");
            return new KernelEvent(KernelEventKind.ProcessStart, at, child, image)
            {
                ParentPid = parent, ParentImage = ProcessImage.Path(parent) ?? "",
            };
        }
        if (provider == KernelNetwork && id is 12 or 28)
        {
            var owner = (int)UInt32(record, "PID");
            var address = Property(record, "daddr");
            var port = Property(record, "dport");
            if (address is not { Length: 4 or 16 } || port is not { Length: 2 }) return null;
            return new KernelEvent(KernelEventKind.Connect, at, owner, ProcessImage.Path(owner) ?? "")
            {
                // The port is carried in network byte order.
                RemoteAddress = new IPAddress(address).ToString(), RemotePort = (port[0] << 8) | port[1],
            };
        }
        if (provider == KernelAuditApiCalls && id is 2 or 5)
        {
            var target = (int)UInt32(record, "TargetProcessId");
            // Refused calls changed nothing; a process acting on itself is not reaching into another.
            if (UInt32(record, "ReturnCode") != 0 || target == pid || target <= 4) return null;
            if (id == 5 && (UInt32(record, "DesiredAccess") & IntrusiveAccess) == 0) return null;
            return new KernelEvent(id == 5 ? KernelEventKind.ProcessAccess : KernelEventKind.ProcessControl, at, pid, ProcessImage.Path(pid) ?? "")
            {
                TargetPid = target, TargetImage = ProcessImage.Path(target) ?? "",
            };
        }
        return null;
    }

    private static uint UInt32(IntPtr record, string name)
        => Property(record, name) is { Length: >= 4 } raw ? BitConverter.ToUInt32(raw) : uint.MaxValue;

    private static string Text(IntPtr record, string name)
        => Property(record, name) is { } raw ? Encoding.Unicode.GetString(raw).TrimEnd('\0') : "";

    /// <summary>One named field of the event, as the provider's manifest lays it out.</summary>
    private static byte[]? Property(IntPtr record, string name)
    {
        var namePointer = Marshal.StringToHGlobalUni(name);
        try
        {
            var descriptor = new PropertyDataDescriptor { PropertyName = (ulong)namePointer.ToInt64(), ArrayIndex = uint.MaxValue };
            if (TdhGetPropertySize(record, 0, IntPtr.Zero, 1, ref descriptor, out var size) != 0 || size is 0 or > 4096) return null;
            var buffer = new byte[size];
            return TdhGetProperty(record, 0, IntPtr.Zero, 1, ref descriptor, size, buffer) == 0 ? buffer : null;
        }
        finally
        {
            Marshal.FreeHGlobal(namePointer);
        }
    }

    private uint StartSession()
    {
        var properties = Properties();
        try
        {
            return StartTraceW(out session, SessionName, properties);
        }
        finally
        {
            Marshal.FreeHGlobal(properties);
        }
    }

    /// <summary>Stops the session by its handle, or by its name when the handle is 0.</summary>
    private static void StopSession(ulong handle)
    {
        var properties = Properties();
        try
        {
            ControlTraceW(handle, handle == 0 ? SessionName : null, properties, ControlStop);
        }
        finally
        {
            Marshal.FreeHGlobal(properties);
        }
    }

    /// <summary>EVENT_TRACE_PROPERTIES for a real-time session, with room after it for the name.</summary>
    private static IntPtr Properties()
    {
        var size = Marshal.SizeOf<EventTraceProperties>();
        var total = size + (SessionName.Length + 1) * 2;
        var buffer = Marshal.AllocHGlobal(total);
        Marshal.Copy(new byte[total], 0, buffer, total);
        Marshal.StructureToPtr(new EventTraceProperties
        {
            WnodeBufferSize = (uint)total,
            WnodeGuid = Guid.NewGuid(),
            WnodeClientContext = 1, // query-performance-counter timestamps
            WnodeFlags = TracedGuid,
            BufferSize = 64,
            LogFileMode = RealTimeMode,
            FlushTimer = 1,
            LoggerNameOffset = (uint)size,
        }, buffer, false);
        return buffer;
    }

    /// <summary>Enables one provider for the listed event ids only (the ids are filtered inside
    /// ETW, so a connection's sends and receives never reach this process).</summary>
    private void Enable(Guid provider, string label, ulong keywords, ushort[] ids)
    {
        var filter = Marshal.AllocHGlobal(4 + (2 * ids.Length));
        var descriptor = Marshal.AllocHGlobal(Marshal.SizeOf<EventFilterDescriptor>());
        try
        {
            // EVENT_FILTER_EVENT_ID: FilterIn, Reserved, Count, then the ids.
            Marshal.WriteByte(filter, 0, 1);
            Marshal.WriteByte(filter, 1, 0);
            Marshal.WriteInt16(filter, 2, (short)ids.Length);
            for (var i = 0; i < ids.Length; i++) Marshal.WriteInt16(filter, 4 + (2 * i), (short)ids[i]);
            Marshal.StructureToPtr(new EventFilterDescriptor { Ptr = (ulong)filter.ToInt64(), Size = (uint)(4 + (2 * ids.Length)), Type = FilterEventIds }, descriptor, false);
            var parameters = new EnableTraceParameters { Version = 2, EnableFilterDesc = descriptor, FilterDescCount = 1 };
            if (EnableTraceEx2(session, ref provider, EnableProvider, LevelInformation, keywords, 0, 0, ref parameters) == 0)
                providers.Add(label);
        }
        finally
        {
            Marshal.FreeHGlobal(descriptor);
            Marshal.FreeHGlobal(filter);
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void EventRecordCallback(IntPtr eventRecord);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint StartTraceW(out ulong session, string name, IntPtr properties);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ControlTraceW(ulong session, string? name, IntPtr properties, uint code);

    [DllImport("advapi32.dll")]
    private static extern uint EnableTraceEx2(ulong session, ref Guid provider, uint code, byte level, ulong matchAnyKeyword,
        ulong matchAllKeyword, uint timeout, ref EnableTraceParameters parameters);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ulong OpenTraceW(ref EventTraceLogfile logfile);

    [DllImport("advapi32.dll")]
    private static extern uint ProcessTrace(ulong[] handles, uint count, IntPtr start, IntPtr end);

    [DllImport("advapi32.dll")]
    private static extern uint CloseTrace(ulong handle);

    [DllImport("tdh.dll")]
    private static extern uint TdhGetPropertySize(IntPtr eventRecord, uint contextCount, IntPtr context, uint descriptorCount,
        ref PropertyDataDescriptor descriptor, out uint size);

    [DllImport("tdh.dll")]
    private static extern uint TdhGetProperty(IntPtr eventRecord, uint contextCount, IntPtr context, uint descriptorCount,
        ref PropertyDataDescriptor descriptor, uint size, byte[] buffer);

    /// <summary>EVENT_TRACE_PROPERTIES with its WNODE_HEADER inlined.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct EventTraceProperties
    {
        public uint WnodeBufferSize;
        public uint WnodeProviderId;
        public ulong WnodeHistoricalContext;
        public long WnodeTimeStamp;
        public Guid WnodeGuid;
        public uint WnodeClientContext;
        public uint WnodeFlags;
        public uint BufferSize;
        public uint MinimumBuffers;
        public uint MaximumBuffers;
        public uint MaximumFileSize;
        public uint LogFileMode;
        public uint FlushTimer;
        public uint EnableFlags;
        public int AgeLimit;
        public uint NumberOfBuffers;
        public uint FreeBuffers;
        public uint EventsLost;
        public uint BuffersWritten;
        public uint LogBuffersLost;
        public uint RealTimeBuffersLost;
        public IntPtr LoggerThreadId;
        public uint LogFileNameOffset;
        public uint LoggerNameOffset;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct EnableTraceParameters
    {
        public uint Version;
        public uint EnableProperty;
        public uint ControlFlags;
        public Guid SourceId;
        public IntPtr EnableFilterDesc;
        public uint FilterDescCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct EventFilterDescriptor
    {
        public ulong Ptr;
        public uint Size;
        public uint Type;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PropertyDataDescriptor
    {
        public ulong PropertyName;
        public uint ArrayIndex;
        public uint Reserved;
    }

    /// <summary>EVENT_TRACE_LOGFILEW; only the logger name, the mode and the callback are set.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct EventTraceLogfile
    {
        public IntPtr LogFileName;
        public IntPtr LoggerName;
        public long CurrentTime;
        public uint BuffersRead;
        public uint ProcessTraceMode;
        public EventTrace CurrentEvent;
        public TraceLogfileHeader LogfileHeader;
        public IntPtr BufferCallback;
        public uint BufferSize;
        public uint Filled;
        public uint EventsLost;
        public IntPtr EventRecordCallback;
        public uint IsKernelTrace;
        public IntPtr Context;
    }

    /// <summary>EVENT_TRACE with its EVENT_TRACE_HEADER inlined.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct EventTrace
    {
        public ushort Size;
        public ushort FieldTypeFlags;
        public uint Version;
        public uint ThreadId;
        public uint ProcessId;
        public long TimeStamp;
        public Guid Guid;
        public ulong ProcessorTime;
        public uint InstanceId;
        public uint ParentInstanceId;
        public Guid ParentGuid;
        public IntPtr MofData;
        public uint MofLength;
        public uint ClientContext;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TraceLogfileHeader
    {
        public uint BufferSize;
        public uint Version;
        public uint ProviderVersion;
        public uint NumberOfProcessors;
        public long EndTime;
        public uint TimerResolution;
        public uint MaximumFileSize;
        public uint LogFileMode;
        public uint BuffersWritten;
        public Guid LogInstanceGuid;
        public IntPtr LoggerName;
        public IntPtr LogFileName;
        public TimeZoneInformation TimeZone;
        public long BootTime;
        public long PerfFreq;
        public long StartTime;
        public uint ReservedFlags;
        public uint BuffersLost;
    }

    /// <summary>TIME_ZONE_INFORMATION (172 bytes), never read here.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 172)]
    private struct TimeZoneInformation
    {
        public int Bias;
    }
}
