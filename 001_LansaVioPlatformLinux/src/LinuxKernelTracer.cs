using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using LansaVio.Core.Kernel;

namespace LansaVio.Platform.Linux;

/// <summary>
/// No-dependency tracepoint reader built directly on perf_event_open.
///
/// The kernel emits the tracepoints; perf_event_open hands each one a ring the
/// kernel writes and this process reads, with field layouts taken from
/// /sys/kernel/tracing/events/*/format rather than from any compiled-in
/// table. Nothing here needs clang, libbpf, or a CO-RE runtime.
/// </summary>
public sealed class LinuxKernelTracer : IDisposable {
    private readonly ConcurrentQueue<KernelEvent> queue = new();
    private readonly ConcurrentDictionary<int, int> parents = new();
    private readonly ConcurrentDictionary<int, string> images = new();
    private readonly ConcurrentDictionary<int, string> comms = new();
    // Whether a kernel pid still names the same process under /proc. Only true when both
    // sides see the host pid namespace; otherwise none of the /proc-derived fallbacks are consulted.
    private bool procMatchesKernel = true;
    public const int MaxQueued = 20_000;
    private readonly List<Ring> rings = [];
    private Thread? reader;
    private volatile bool stopping;
    private long received;
    private long lost;

    public string State { get; private set; } = "not started";
    public long Received => Interlocked.Read(ref received);
    public long Lost => Interlocked.Read(ref lost);

    // Events are timestamped on every CPU, but a process can open a connection on one CPU and exit
    // on another whose copy of the same event has not been consumed yet. Treating each ring as an
    // independent stream makes an exit visibly precede the connections it produced, so everything
    // read shortly before the newest timestamp is held back for this long before it is decoded.
    private const ulong HoldBackNanoseconds = 50_000_000;

    // --- perf_event_open, driven by raw syscalls ----------------------------------

    [DllImport("libc", SetLastError = true)]
    private static extern IntPtr mmap(IntPtr address, nuint length, int protection, int flags, int descriptor, IntPtr offset);

    [DllImport("libc", SetLastError = true)] private static extern int munmap(IntPtr address, nuint length);
    [DllImport("libc", SetLastError = true)] private static extern int ioctl(int descriptor, ulong request, IntPtr argument);
    [DllImport("libc", SetLastError = true)] private static extern int close(int descriptor);
    [DllImport("libc", EntryPoint = "syscall", SetLastError = true)] private static extern long syscall(long number, IntPtr attributes, int pid, int cpu, int group, ulong flags);

    private const int PerfTypeTracepoint = 2;
    private const ulong SampleTid = 1UL << 1, SampleTime = 1UL << 2, SampleCpu = 1UL << 7, SampleRaw = 1UL << 10;
    private const uint RecordSample = 9, RecordLost = 2;
    // PERF_EVENT_IOC_ENABLE and PERF_EVENT_IOC_DISABLE.
    private const ulong IocEnable = 0x2400, IocDisable = 0x2401;
    // Data pages per ring, on top of the control page.
    private const int RingPages = 8;

    private enum Kind { Fork, Exec, SockState, Ptrace }

    // A tracepoint's wire layout, exactly as the kernel describes it: the byte offset of each named
    // member inside the raw record, the member's width, and whether the kernel stores it signed.
    // Signedness decides how a 32-bit field's top half is filled when it is promoted to 64 bits, so
    // reading an unsigned member through a signed type corrupts any value with its top bit set.
    public sealed record Field(int Offset, int Size, bool Signed);

    // The wire layout is described by the running kernel rather than assumed, so the same reader
    // works across kernel versions. A field the kernel describes but this reader does not use is
    // skipped; one the reader needs and the kernel does not describe reads as missing instead
    // of decoding whatever bytes happen to sit at the last known offset.
    private static readonly Regex FieldPattern = new(@"field:(?<decl>.+?);\s*offset:(?<offset>\d+);\s*size:(?<size>\d+);\s*signed:(?<signed>[01]);");

    [SupportedOSPlatform("linux")]
    private sealed class Ring : IDisposable {
        private readonly int descriptor;
        private readonly IntPtr mapping;
        private readonly long length, dataOffset, dataSize;
        public Kind Kind { get; }
        public IReadOnlyDictionary<string, Field> Fields { get; }

        private Ring(int descriptor, IntPtr mapping, long length, Kind kind, IReadOnlyDictionary<string, Field> fields) {
            this.descriptor = descriptor; this.mapping = mapping; this.length = length; Kind = kind; Fields = fields;
            var page = Environment.SystemPageSize;
            // data_offset and data_size follow data_head and data_tail in the control page.
            var declaredOffset = Marshal.ReadInt64(mapping, 0x400 + 16);
            var declaredSize = Marshal.ReadInt64(mapping, 0x400 + 24);
            // A control page reporting zero for either value falls back to the classic layout:
            // data right after the single control page, filling the rest of the mapping.
            dataOffset = declaredOffset > 0 ? declaredOffset : page;
            dataSize = declaredSize > 0 ? declaredSize : length - page;
        }

        public static Ring Open(int tracepoint, int cpu, Kind kind, IReadOnlyDictionary<string, Field> fields) {
            // struct perf_event_attr, sized to at least the fields the current kernel reads
            // (120 bytes is PERF_ATTR_SIZE_VER7); sample_id_all makes every record carry TIME and TID.
            var attr = new byte[120];
            BitConverter.TryWriteBytes(attr.AsSpan(0), (uint)PerfTypeTracepoint);
            BitConverter.TryWriteBytes(attr.AsSpan(4), (uint)attr.Length);
            BitConverter.TryWriteBytes(attr.AsSpan(8), (ulong)tracepoint);
            BitConverter.TryWriteBytes(attr.AsSpan(16), 1UL);  // sample_period
            BitConverter.TryWriteBytes(attr.AsSpan(24), SampleTid | SampleTime | SampleCpu | SampleRaw);
            // disabled at open; the ring is enabled once it is mapped.
            BitConverter.TryWriteBytes(attr.AsSpan(40), 1UL);
            BitConverter.TryWriteBytes(attr.AsSpan(48), 1u);  // sample_id_all

            // The perf_event_open syscall number differs per architecture; any other architecture
            // fails the start.
            long number = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture switch {
                Architecture.X64 => 298, Architecture.Arm64 => 241,
                var other => throw new InvalidOperationException($"perf_event_open is not supported on {RuntimeInformation.ProcessArchitecture}"),
            };
            var handle = GCHandle.Alloc(attr, GCHandleType.Pinned);
            long fd;
            try { fd = syscall(number, handle.AddrOfPinnedObject(), -1, cpu, -1, 1UL << 3); } finally { handle.Free(); }
            if (fd < 0) {
                var errno = Marshal.GetLastPInvokeError();
                throw new UnauthorizedAccessException($"perf_event_open refused (errno {errno.ToString(CultureInfo.InvariantCulture)}" +
                    (errno is 1 or 13 ? ": needs root or CAP_PERFMON, or kernel.perf_event_paranoid is too strict" : "") + ")");
            }
            // One control page plus RingPages data pages; the data part must be a power of two
            // pages for the kernel to accept the mapping.
            var length = Environment.SystemPageSize * (1L + RingPages);
            // PROT_READ | PROT_WRITE, MAP_SHARED
            var address = mmap(IntPtr.Zero, (nuint)length, 3, 1, (int)fd, IntPtr.Zero);
            if (address == new IntPtr(-1)) { close((int)fd); throw new IOException($"mmap of the perf ring failed (errno {Marshal.GetLastPInvokeError().ToString(CultureInfo.InvariantCulture)})"); }
            // Enabled only after the mapping exists, so no record is produced before there is a
            // ring to receive it.
            ioctl((int)fd, IocEnable, IntPtr.Zero);
            return new Ring((int)fd, address, length, kind, fields);
        }

        public IEnumerable<(int Process, ulong Time, byte[] Raw)> Read(ref long lost) {
            // data_head sits at 0x400 of the control page and data_tail right after it.
            var results = new List<(int, ulong, byte[])>();
            var headOffset = Marshal.ReadInt64(mapping, 0x400);
            // The head must be read before any record bytes, or the copy could see data the kernel
            // has not finished writing.
            Thread.MemoryBarrier();
            var tailOffset = Marshal.ReadInt64(mapping, 0x400 + 8);
            // A head behind the tail, or more than one ring's worth ahead of it, means the
            // position cannot be trusted, so everything unread is skipped rather than decoding
            // overwritten bytes.
            if (headOffset < tailOffset || headOffset - tailOffset > dataSize) tailOffset = headOffset;
            // At most 4096 records per call, so one busy ring cannot starve the other rings in the
            // same pass; the rest stays in the ring for the next pass.
            while (tailOffset < headOffset && results.Count < 4096) {
                var header = Copy(tailOffset, 8);
                var recordType = BitConverter.ToUInt32(header, 0);
                var recordLength = BitConverter.ToUInt16(header, 6);
                // A length below the 8-byte header, or one running past the head, cannot be
                // walked, so reading stops and the remainder is dropped.
                if (recordLength < 8 || tailOffset + recordLength > headOffset) { tailOffset = headOffset; break; }
                var body = Copy(tailOffset + 8, recordLength - 8);
                tailOffset += recordLength;
                // A lost record's body is the 8-byte id followed by the 8-byte count of records
                // the kernel dropped.
                if (recordType == RecordLost && body.Length >= 16) lost += BitConverter.ToInt64(body, 8);
                else if (recordType == RecordSample && body.Length >= 28) {
                    var process = BitConverter.ToInt32(body, 0);
                    var time = BitConverter.ToUInt64(body, 8);
                    var rawSize = BitConverter.ToInt32(body, 24);
                    // A raw size that is negative or runs past the body is discarded rather than
                    // truncated.
                    if (rawSize >= 0 && rawSize <= body.Length - 28) results.Add((process, time, body.AsSpan(28, rawSize).ToArray()));
                }
            }
            // The tail is published only after every record up to it has been copied; once the
            // kernel sees the new tail it may overwrite that space.
            Thread.MemoryBarrier();
            Marshal.WriteInt64(mapping, 0x400 + 8, tailOffset);
            return results;
        }

        /// <summary>
        /// Disabled first so the kernel stops writing before the mapping goes away.
        /// </summary>
        public void Dispose() { ioctl(descriptor, IocDisable, IntPtr.Zero); munmap(mapping, (nuint)length); close(descriptor); }

        /// <summary>
        /// Positions grow without bound and are taken modulo the data size. With 32768 data bytes,
        /// 16 bytes at position 32760 come as 8 from the end and 8 from the start of the data area.
        /// </summary>
        private byte[] Copy(long offset, int count) {
            var result = new byte[count];
            var start = offset % dataSize;
            var first = (int)Math.Min(count, dataSize - start);
            Marshal.Copy(mapping + (int)(dataOffset + start), result, 0, first);
            if (first < count) Marshal.Copy(mapping + (int)dataOffset, result, first, count - first);
            return result;
        }
    }

    // --- tracepoint formats --------------------------------------------------------

    public static IReadOnlyDictionary<string, Field> ParseFormat(string text) {
        var fields = new Dictionary<string, Field>(StringComparer.Ordinal);
        foreach (Match match in FieldPattern.Matches(text)) {
            // The member name is the last identifier in the declaration; pointers and array
            // declarators put the `*` or `[N]` after it.
            var name = Regex.Match(match.Groups["decl"].Value.Trim(), @"([A-Za-z_][A-Za-z0-9_]*)\s*(\[[^\]]*\])?\s*$").Groups[1].Value;
            if (name.Length == 0
                || !int.TryParse(match.Groups["offset"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var offset)
                || !int.TryParse(match.Groups["size"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var size)
                || offset > ushort.MaxValue || size > ushort.MaxValue) continue;
            // A name described twice keeps the later description.
            fields[name] = new Field(offset, size, match.Groups["signed"].Value == "1");
        }
        return fields;
    }

    public IReadOnlyList<KernelEvent> Drain(int limit = 5000) {
        var drained = new List<KernelEvent>();
        while (drained.Count < limit && queue.TryDequeue(out var item)) drained.Add(item);
        return drained;
    }

    public IReadOnlyDictionary<string, object?> Status() => new SortedDictionary<string, object?>(StringComparer.Ordinal) {
        ["state"] = State, ["events"] = Received, ["lost"] = Lost, ["rings"] = rings.Count,
    };

    [SupportedOSPlatform("linux")]
    public bool Start() {
        try {
            // The modern tracefs mount is preferred; the debugfs path covers kernels that only
            // expose it there.
            var tracingRoot = new[] { "/sys/kernel/tracing", "/sys/kernel/debug/tracing" }.FirstOrDefault(Directory.Exists)
                ?? throw new InvalidOperationException("tracefs is not mounted");
            var cpus = OnlineCpus();
            (string Source, string Point, Kind Kind)[] wanted = [
                ("sched", "sched_process_fork", Kind.Fork),
                ("sched", "sched_process_exec", Kind.Exec),
                ("sock", "inet_sock_set_state", Kind.SockState),
                ("syscalls", "sys_enter_ptrace", Kind.Ptrace),
            ];
            foreach (var (source, point, kind) in wanted) {
                var directory = Path.Combine(tracingRoot, "events", source, point);
                // A missing tracepoint just removes that kind of event; startup fails only when
                // none exist.
                if (!Directory.Exists(directory)) continue;
                var tracepoint = int.Parse(File.ReadAllText(Path.Combine(directory, "id")).Trim(), CultureInfo.InvariantCulture);
                var format = ParseFormat(File.ReadAllText(Path.Combine(directory, "format")));
                // perf_event_open with pid -1 and one CPU watches every process on that CPU, so
                // each tracepoint needs one ring per processor.
                foreach (var cpu in cpus) rings.Add(Ring.Open(tracepoint, cpu, kind, format));
            }
            if (rings.Count == 0) throw new InvalidOperationException("none of the tracepoints exist on this kernel");

            // /proc only names the kernel's pids when this process sees the host pid namespace.
            try { procMatchesKernel = IsHostPidNamespace(new FileInfo("/proc/self/ns/pid").LinkTarget); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { procMatchesKernel = true; }
            stopping = false;
            reader = new Thread(ReadLoop) { IsBackground = true, Name = "lansavio-kernel-tracer" };
            reader.Start();
            State = "perf_event (" + string.Join(", ", rings.Select(ring => ring.Kind).Distinct()) + ")";
            return true;
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or FormatException or DllNotFoundException or EntryPointNotFoundException) {
            // Rings opened before the failure are closed, so a failed start leaves no descriptors
            // or mappings behind.
            foreach (var ring in rings) ring.Dispose();
            rings.Clear();
            State = "unavailable: " + error.Message;
            return false;
        }
    }

    // Every online CPU of the host, not only those this process may run on, since events are
    // raised on all of them. Falls back to the processor count when the list cannot be read.
    private static IReadOnlyList<int> OnlineCpus() {
        try {
            var ids = new List<int>();
            foreach (var part in File.ReadAllText("/sys/devices/system/cpu/online").Trim().Split(',', StringSplitOptions.RemoveEmptyEntries)) {
                var bounds = part.Split('-');
                var first = int.Parse(bounds[0], CultureInfo.InvariantCulture);
                var last = bounds.Length > 1 ? int.Parse(bounds[1], CultureInfo.InvariantCulture) : first;
                for (var id = first; id <= last; id++) ids.Add(id);
            }
            if (ids.Count > 0) return ids;
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException or FormatException or OverflowException) { }
        return Enumerable.Range(0, Environment.ProcessorCount).ToList();
    }

    [SupportedOSPlatform("linux")]
    public void Dispose() {
        stopping = true;
        // The reader is given time to leave its loop before the rings it reads are unmapped.
        reader?.Join(TimeSpan.FromSeconds(2));
        foreach (var ring in rings) ring.Dispose();
        rings.Clear();
    }

    // The initial pid namespace, as /proc/self/ns/pid spells it on the host.
    public const string HostPidNamespace = "pid:[4026531836]";

    /// <summary>
    /// A missing link is treated as the host namespace, so /proc lookups stay on.
    /// </summary>
    public static bool IsHostPidNamespace(string? namespaceLink) => string.IsNullOrEmpty(namespaceLink) || namespaceLink == HostPidNamespace;

    [SupportedOSPlatform("linux")]
    private void ReadLoop() {
        // Events from every CPU's ring are decoded in timestamp order.
        var pending = new List<(ulong Time, Ring Ring, int Pid, byte[] Raw, long Cycle)>();
        long cycle = 0;
        while (!stopping) {
            cycle++;
            foreach (var ring in rings) foreach (var (process, time, raw) in ring.Read(ref lost)) {
                Interlocked.Increment(ref received);
                pending.Add((time, ring, process, raw, cycle));
            }
            // An event is released once an earlier cycle read it or it is older than the
            // hold-back window measured from the newest event.
            if (pending.Count > 0) {
                // Sorting the whole pending list each pass puts events read in different passes
                // and from different CPUs into one time order before the release cut-off.
                pending.Sort((first, second) => first.Time.CompareTo(second.Time));
                var newest = pending[^1].Time;
                var released = 0;
                // An event is released if a previous pass already read it, since every ring has
                // been read again since then, or if it is at least the hold-back older than the
                // newest. With newest at 1,000,000,000 ns, an event at 940,000,000 ns is 60 ms
                // older and goes out; one at 980,000,000 ns read this pass waits.
                while (released < pending.Count && (pending[released].Cycle < cycle || newest - pending[released].Time >= HoldBackNanoseconds)) {
                    var (_, ring, process, raw, _) = pending[released++];
                    // Fork records still update the tables even when the queue is full; only
                    // decoded events past MaxQueued are dropped.
                    if (Decode(ring, process, raw) is { } decoded && queue.Count < MaxQueued) queue.Enqueue(decoded);
                }
                pending.RemoveRange(0, released);
            }
            // Polling instead of waiting on the descriptors; the ring must hold 200 ms of traffic
            // per CPU or the kernel reports lost records.
            Thread.Sleep(200);
        }
    }

    [SupportedOSPlatform("linux")]
    private KernelEvent? Decode(Ring ring, int pid, byte[] raw) {
        var now = DateTimeOffset.UtcNow;
        var fields = ring.Fields;
        switch (ring.Kind) {
            case Kind.Fork: {
                // Remember the parent of the child the kernel just created.
                var child = (int)Integer(raw, fields, "child_pid");
                if (child > 0) {
                    // The tables are cleared wholesale rather than evicted one by one; after a
                    // clear, older processes fall back to /proc or to an empty name.
                    if (parents.Count >= 65536) parents.Clear();
                    var parent = (int)Integer(raw, fields, "parent_pid");
                    parents[child] = parent;
                    // An exec can arrive after its parent exited; remember the name the kernel
                    // reported at fork time so the ancestry is still a real program name.
                    if (comms.Count >= 65536) comms.Clear();
                    if (TaskName(raw, fields, "parent_comm") is { Length: > 0 } name) comms[parent] = name;
                }
                return null;
            }
            case Kind.Exec: {
                var image = DataLocString(raw, fields, "filename");
                var execPid = (int)Integer(raw, fields, "pid");
                int parent; string parentImage;
                // A fork recorded since the tracer started is consumed here, so each child pid is
                // resolved at most once through the fork table.
                if (parents.TryRemove(execPid, out parent)) parentImage = Program(parent, out parent);
                else if (images.TryGetValue(execPid, out var previous)) { parent = execPid; parentImage = previous; }
                else {
                    // A process that existed before the tracer started has no table entry and
                    // no exec record to inherit, so the parent pid is read from procfs, but only
                    // when kernel and procfs provably share a pid namespace.
                    parent = procMatchesKernel ? Parent(execPid) : 0;
                    parentImage = parent > 0 ? Program(parent, out parent) : "";
                }
                // Recorded before the size check, so the table can be emptied right after this
                // entry is added.
                images[execPid] = image;
                if (images.Count > 65536) images.Clear();
                return new KernelEvent(KernelEventKind.ProcessStart, now, execPid, image) { ParentPid = parent, ParentImage = parentImage };
            }
            case Kind.SockState: {
                // Only one old state, one new state and one protocol value produce an event; every
                // other socket transition returns null.
                if (Integer(raw, fields, "oldstate") != 7 || Integer(raw, fields, "newstate") != 2 || Integer(raw, fields, "protocol") != 6) return null;
                // Anything other than the two address families handled here has no address to
                // report and is dropped.
                var address = Integer(raw, fields, "family") == 2 ? Bytes(raw, fields, "daddr", 4)
                    : Integer(raw, fields, "family") == 10 ? Bytes(raw, fields, "daddr_v6", 16) : null;
                if (address is null) return null;
                var remotePort = (int)Integer(raw, fields, "dport");
                return new KernelEvent(KernelEventKind.Connect, now, pid, Program(pid, out var owner)) { RemoteAddress = new IPAddress(address).ToString(), RemotePort = remotePort };
            }
            case Kind.Ptrace: {
                var request = Integer(raw, fields, "request");
                // Only these four request values are reported; other ptrace requests return null.
                if (request is not (4 or 5 or 16 or 0x4206)) return null;
                var target = (int)Integer(raw, fields, "pid");
                return new KernelEvent(KernelEventKind.ProcessAccess, now, pid, Program(pid, out var owner)) { TargetPid = target, TargetImage = Program(target, out owner) };
            }
            default: return null;
        }
    }

    public static long Integer(byte[] raw, IReadOnlyDictionary<string, Field> fields, string name) {
        // A member the kernel did not describe, or one lying past the end of the record, reads as
        // -1.
        if (!fields.TryGetValue(name, out var field) || field.Offset + field.Size > raw.Length) return -1;
        // The signedness recorded for each member decides how it is widened to 64 bits; using the
        // signed type unconditionally turns any port or address with its top bit set negative.
        return field.Size switch {
            1 => field.Signed ? unchecked((sbyte)raw[field.Offset]) : raw[field.Offset],
            2 => field.Signed ? unchecked(BitConverter.ToInt16(raw, field.Offset)) : BitConverter.ToUInt16(raw, field.Offset),
            4 => field.Signed ? BitConverter.ToInt32(raw, field.Offset) : (long)BitConverter.ToUInt32(raw, field.Offset),
            8 => BitConverter.ToInt64(raw, field.Offset),
            _ => -1,
        };
    }

    private static byte[]? Bytes(byte[] raw, IReadOnlyDictionary<string, Field> fields, string name, int length) {
        return fields.TryGetValue(name, out var field) && field.Size == length && field.Offset + length <= raw.Length ? raw.AsSpan(field.Offset, length).ToArray() : null;
    }

    // A __data_loc string is a 32-bit word whose low half is the string's offset within the
    // record and whose high half is its length.
    public static string DataLocString(byte[] raw, IReadOnlyDictionary<string, Field> fields, string name) {
        if (!fields.TryGetValue(name, out var field) || field.Offset + 4 > raw.Length) return "";
        var encoded = BitConverter.ToUInt32(raw, field.Offset);
        var offset = (int)(encoded & 0xffff);
        var length = (int)(encoded >> 16);
        return offset + length > raw.Length || length == 0 ? "" : Encoding.UTF8.GetString(raw, offset, length).TrimEnd('\0');
    }

    /// <summary>Reads a task name stored either inline or as a __data_loc string, keeping only
    /// printable ASCII characters and at most 64 of them.</summary>
    public static string TaskName(byte[] raw, IReadOnlyDictionary<string, Field> fields, string name) {
        ArgumentNullException.ThrowIfNull(fields);
        if (!fields.TryGetValue(name, out var field)) return "";
        // A 4-byte member can only be a __data_loc word, since an inline name is wider.
        var text = field.Size == 4 ? DataLocString(raw, fields, name) : FixedString(raw, fields, name);
        text = new string(text.Where(character => character is > ' ' and <= '~').ToArray());
        return text.Length <= 64 ? text : text[..64];
    }

    public static string FixedString(byte[] raw, IReadOnlyDictionary<string, Field> fields, string name) {
        ArgumentNullException.ThrowIfNull(raw);
        ArgumentNullException.ThrowIfNull(fields);
        // Inline strings wider than 64 bytes are refused; the name ends at the first NUL or at the
        // member's width.
        if (!fields.TryGetValue(name, out var field) || field.Size is <= 0 or > 64 || field.Offset + field.Size > raw.Length) return "";
        var end = Array.IndexOf(raw, (byte)0, field.Offset, field.Size);
        return new string(Encoding.ASCII.GetString(raw, field.Offset, (end < 0 ? field.Offset + field.Size : end) - field.Offset).Where(character => character is > ' ' and <= '~').ToArray());
    }

    // Within the tracer's own pid namespace the kernel pid and the /proc pid agree, so /proc
    // answers the questions left unanswered at exec time.
    private static int Parent(int pid) {
        // The name in stat is parenthesised and may itself contain ')' or spaces, so fields are
        // split only after the last ')'; the text two characters later starts with the state, and
        // the second field is the parent pid.
        try { var stat = File.ReadAllText($"/proc/{pid}/stat"); return int.Parse(stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[1], CultureInfo.InvariantCulture); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or FormatException or IndexOutOfRangeException or ArgumentOutOfRangeException) { return 0; }
    }

    private string Program(int pid, out int owner) {
        owner = pid;
        // Climbs at most 8 recorded parents to the nearest process with a known exec image, so a
        // forked child that never execed is attributed to the program it came from.
        for (int depth = 0; depth < 8 && !images.ContainsKey(owner) && parents.TryGetValue(owner, out var parent); depth++) owner = parent;
        if (images.TryGetValue(owner, out var known)) return known;
        // /proc is read by the original pid, not the ancestor found above, and is skipped when the
        // pid numbers may belong to another namespace.
        if (procMatchesKernel && pid > 0) {
            var exe = Exe(pid);
            if (!string.IsNullOrEmpty(exe)) { owner = pid; return exe; }
        }
        // A name reported at an earlier fork still names the program when the process it produced
        // has already execed away and the exec record itself was missed.
        return comms.TryGetValue(pid, out var name) || comms.TryGetValue(owner, out name) ? name : "";
    }

    private static string Exe(int pid) { try { return new FileInfo($"/proc/{pid}/exe").LinkTarget ?? ""; } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return ""; } }
}
