using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using LansaVio.Core.Model;
using LansaVio.Core.Response;

namespace LansaVio.Core.Deception;

/// <summary>Listeners on ports that no real service uses. Nothing legitimate connects to
/// them, so a connection here is something scanning.
///
/// <para>Each port can answer with a banner and read the first line the caller sends back.
/// One port may be the credential port: a hello there is the use of a planted login, and is
/// reported as such rather than as a scan.</para></summary>
public sealed class DecoyPorts : IDisposable
{
	public const string Category = "deception.decoy_port";

	/// <summary>How long after it was last reported a source is reported again.</summary>
	public static readonly TimeSpan RepeatAfter = TimeSpan.FromMinutes(30);

	/// <summary>How long a dialogue may take, banner and answer together.</summary>
	private static readonly TimeSpan HelloWait = TimeSpan.FromSeconds(4);

	private const int MaxQueued = 1024;
	private const int MaxRemembered = 4096;

	private readonly IReadOnlyList<int> ports;
	private readonly IPAddress? bindAddress;
	private readonly IReadOnlyDictionary<int, string> banners;
	private readonly int? credentialPort;
	private readonly Func<IReadOnlyCollection<string>> localAddresses;
	private readonly List<TcpListener> listeners = [];
	private readonly List<int> listening = [];
	private readonly SortedDictionary<int, string> failed = [];

	/// <summary>Port, source, time, and what the caller said first (null when nothing
	/// was read).</summary>
	private readonly ConcurrentQueue<(int Port, IPAddress Source, DateTimeOffset At, string? Hello)>
		touches = new();

	/// <summary>How many dialogues may be open at once.
	///
	/// Holding a connection open for a banner is work, and anyone may ask for it. So past
	/// this many, a port is plain again: the connection is recorded at once without talking.
	/// </summary>
	private const int MaxTalking = 32;

	private readonly SemaphoreSlim talking = new(MaxTalking, MaxTalking);
	private readonly CancellationTokenSource stop = new();

	private long touchCount;

	private long dropped;

	/// <summary>When each source (the credential port kept apart) was last reported, so it
	/// can repeat.</summary>
	private readonly Dictionary<string, DateTimeOffset> reported = new(StringComparer.Ordinal);

	public DecoyPorts(
		IReadOnlyList<int> ports,
		IPAddress? bindAddress = null)
		: this(ports, new SortedDictionary<int, string>(), null, bindAddress)
	{
	}

	public DecoyPorts(
		IReadOnlyList<int> ports,
		IReadOnlyDictionary<int, string> banners,
		int? credentialPort,
		IPAddress? bindAddress = null,
		Func<IReadOnlyCollection<string>>? localAddresses = null)
	{
		ArgumentNullException.ThrowIfNull(ports);
		ArgumentNullException.ThrowIfNull(banners);
		this.ports = ports;
		this.bindAddress = bindAddress;
		this.banners = banners;
		this.credentialPort = credentialPort;
		this.localAddresses = localAddresses ?? (static () => Array.Empty<string>());
	}

	/// <summary>What each service says first.
	///
	/// Sent as soon as a connection is taken, so a caller that reads it answers as it
	/// would to the real service.
	/// </summary>
	public static byte[] Banner(string kind)
	{
		var encoding = System.Text.Encoding.ASCII;
		return kind switch
		{
			"ssh" => encoding.GetBytes("SSH-2.0-OpenSSH_8.9p1 Ubuntu-3ubuntu0.10\r\n"),
			"ftp" => encoding.GetBytes("220 (vsFTPd 3.0.5)\r\n"),
			"smtp" => encoding.GetBytes("220 mail.localdomain ESMTP Postfix (Ubuntu)\r\n"),
			"telnet" => encoding.GetBytes("\r\nUbuntu 22.04.4 LTS\r\nlogin: "),
			_ => throw new ArgumentException("unknown banner " + kind, nameof(kind)),
		};
	}

	/// <summary>What the peer sent, reduced to the text of it.
	///
	/// Control bytes are dropped rather than escaped: a client hello is text,
	/// and what a scanner sent reads as itself rather than as escape noise.
	/// Only the first line is kept, at most 80 characters of it.
	/// </summary>
	public static string? CleanHello(ReadOnlySpan<byte> received)
	{
		var text = new System.Text.StringBuilder();
		foreach (var value in received)
		{
			if (value is (byte)'\n' or (byte)'\r')
			{
				// Keep the first line; line breaks before any text are skipped.
				if (text.Length > 0)
				{
					break;
				}

				continue;
			}

			// Bytes outside printable ASCII are dropped, and past 80 characters the rest of the
			// line is skipped rather than ending the loop, so a line break after it still stops
			// nothing new being kept. Example: "SSH-2.0-x\r\nmore" gives "SSH-2.0-x".
			if (value >= 0x20 && value < 0x7F && text.Length < 80)
			{
				text.Append((char)value);
			}
		}

		// Empty or all-control input yields null, which IsCredentialUse treats as nothing said.
		return text.Length == 0 ? null : text.ToString();
	}

	/// <summary>The ports that are answering.</summary>
	public IReadOnlyList<int> Listening => this.listening.ToArray();

	/// <summary>Ports that could not be opened, with why (already in use, not permitted).</summary>
	public IReadOnlyDictionary<int, string> Failed => this.failed;

	/// <summary>Connections taken so far.</summary>
	public long Touches => Interlocked.Read(ref touchCount);

	/// <summary>Detections that were actually reported (first, repeat, other address).</summary>
	public long Reported { get; private set; }

	/// <summary>Open the ports. A port that cannot be opened is recorded in <see cref="Failed"/>.</summary>
	public void Start()
	{
		foreach (var port in this.ports)
		{
				try
				{
					var listener = this.Open(port);
					this.listeners.Add(listener);
					// The port is read back from the bound endpoint, so a port of 0 is listed as
					// the one the system chose.
					this.listening.Add(((IPEndPoint)listener.LocalEndpoint).Port);
					// The accept loop runs unawaited; it ends on cancellation from Dispose.
					_ = this.AcceptLoop(listener, ((IPEndPoint)listener.LocalEndpoint).Port, this.stop.Token);
				}
				catch (SocketException socket)
				{
					// A failed port is recorded and the others still open; other exceptions from
					// Open propagate out of Start.
					this.failed[port] = socket.SocketErrorCode switch
					{
						SocketError.AddressAlreadyInUse => "already in use by another program",
						SocketError.AccessDenied => "not permitted",
						_ => socket.SocketErrorCode.ToString(),
					};
				}
		}
	}

	/// <summary>Everything that touched a decoy port since the last call.
	///
	/// A source is remembered by when it was last reported. A fresh source is
	/// reported at once; one last reported at least <see cref="RepeatAfter"/> ago
	/// is reported again, so a host still being scanned does not read as idle
	/// forever.
	/// </summary>
	public IReadOnlyList<Detection> Drain(DateTimeOffset now)
	{
		var detections = new List<Detection>();
		var counts = new Dictionary<string, int>(StringComparer.Ordinal);
		var firsts = new List<(int Port, string? Source, DateTimeOffset At, string? Hello)>();
		IReadOnlyCollection<string> locals;
		try
		{
			// A failing address lookup degrades to no local addresses, so this machine's own
			// non-loopback connections may then be reported with their address.
			locals = this.localAddresses();
		}
		catch (InvalidOperationException)
		{
			locals = Array.Empty<string>();
		}
		catch (System.Net.NetworkInformation.NetworkInformationException)
		{
			locals = Array.Empty<string>();
		}

		while (this.touches.TryDequeue(out var touch))
		{
			var source = Remote(touch.Source);
			// An address that belongs to this machine counts as local, like loopback, so its own
			// traffic is not reported as an outside source.
			if (source is not null && locals.Contains(source))
			{
				source = null;
			}

			// The credential port gets its own key, so a source that scans and also uses the
			// planted login is reported once for each.
			var key = (touch.Port == this.credentialPort ? "credential:" : "") + (source ?? "local");
			// Only the first touch per key in a drain becomes a detection; the count carries how
			// many connections that key made in this batch.
			counts[key] = counts.GetValueOrDefault(key, 0) + 1;
			if (counts[key] == 1)
			{
				firsts.Add((touch.Port, source, touch.At, touch.Hello));
			}
		}

		foreach (var first in firsts)
		{
			var (port, source, at, hello) = first;
			var key = (port == this.credentialPort ? "credential:" : "")
				+ (source ?? "local");
			// A stored time later than this touch (clock stepped back) does not suppress it; only
			// a touch 0 to 30 minutes after the last report is held back.
			if (this.reported.TryGetValue(key, out var last)
				&& at - last < RepeatAfter
				&& at >= last)
			{
				continue;
			}

			// The table is pruned only when full. Entries at least RepeatAfter older than now
			// would be reported again anyway, so dropping them changes nothing.
			if (this.reported.Count >= MaxRemembered)
			{
				foreach (var stale in this.reported
					.Where(pair => now - pair.Value >= RepeatAfter)
					.Select(pair => pair.Key)
					.ToList())
				{
					this.reported.Remove(stale);
				}

				if (this.reported.Count >= MaxRemembered)
				{
					// Nothing is old enough to let go; do not grow without bound
					// while drains are infrequent or clocks disagree.
					this.reported.Clear();
				}
			}

			// Keyed by the time of the touch, not now, so the repeat window runs from when the
			// source was seen.
			this.reported[key] = at;
			this.Reported++;
			detections.Add(
				port == this.credentialPort && IsCredentialUse(true, source, hello)
					? CredentialUse(first.Port, first.Source, counts[key], first.At, first.Hello)
					: ToDetection(first.Port, first.Source, counts[key], first.At,
						this.banners.GetValueOrDefault(first.Port), first.Hello));
		}

		return detections;
	}

	/// <summary>Whether a touch is the use of the planted login: something was said on the
	/// credential port, and the source is this machine or not on the internet.</summary>
	public static bool IsCredentialUse(bool onCredentialPort, string? source, string? hello)
	{
		if (!onCredentialPort || hello is null)
		{
			return false;
		}

		// A null source is this machine. Private-network sources also count, since the planted
		// login is only reachable through this machine's saved logins.
		return source is null || DecoyAccounts.Scope(source) != "internet";
	}

	/// <summary>What a touch is worth. There is no asset behind a decoy: the thing contacted
	/// is the sensor, not an exposed service of yours, so it goes back as a Detection for the
	/// caller to collect and store alongside everything else.
	///
	/// A connection this machine made itself has no source, and is reported as something on
	/// this machine scanning rather than as an outside address.</summary>
	public static Detection ToDetection(
		int port, string? source, int connections, DateTimeOffset at)
		=> ToDetection(port, source, connections, at, null, null);

	public static Detection ToDetection(
		int port, string? source, int connections, DateTimeOffset at,
		string? banner, string? hello)
	{
		var scope = DecoyAccounts.Scope(source);
		var evidence = new Dictionary<string, object?>(StringComparer.Ordinal)
		{
			["port"] = port,
			["connections"] = connections,
			["scope"] = scope,
		};
		if (banner is not null)
		{
			evidence["banner"] = banner;
		}

		if (hello is not null)
		{
			evidence["client_hello"] = hello;
		}

		var portText = port.ToString(System.Globalization.CultureInfo.InvariantCulture);
		if (source is null)
		{
			return new Detection(
				Category,
				Severity.Medium,
				"A program on this machine connected to decoy port " + portText + ". Nothing real" +
				" listens there, so something here is scanning ports.",
				evidence: evidence,
				observedAt: Detection.FormatTimestamp(at));
		}

		// Two scopes: internet / localnet. Most of what opens a port from the internet is a
		// port scanner. On localnet the same address is a device on your network, so it says
		// different things at each scope.
		var text = scope == "internet"
			? $"Decoy port {portText} was connected to from {source}. Nothing real listens there, so that"
				+ " address is scanning this machine."
			: $"Decoy port {portText} was connected to from {source} on your own network. Nothing real"
				+ " listens there: that device is scanning this machine, which can mean it is infected.";
		// A scan from inside your own network ranks higher than one from the internet.
		var severity = scope == "internet" ? Severity.High : Severity.Critical;
		return new Detection(
			Category,
			severity,
			text,
			source: source,
			evidence: evidence,
			observedAt: Detection.FormatTimestamp(at));
	}

	/// <summary>A login taken at a port that accepts nothing, so no honest program ever
	/// reaches one.</summary>
	public static Detection CredentialUse(
		int port, string? source, int connections, DateTimeOffset at, string? hello)
	{
		var evidence = new Dictionary<string, object?>(StringComparer.Ordinal)
		{
			["port"] = port,
			["connections"] = connections,
			["scope"] = DecoyAccounts.Scope(source),
			["decoy_user"] = "svc_backup",
		};
		if (hello is not null) 
		{
			evidence["client_hello"] = hello;
		}

		var portText = port.ToString(System.Globalization.CultureInfo.InvariantCulture);
		if (source is null)
		{
			return new Detection(
				"deception.honey_credential",
				Severity.Critical,
				"A fake saved login planted on this machine was used (port " + portText + "): a program"
					+ " here read the saved logins and tried one. Nothing legitimate knows that login"
					+ " exists, so treat this machine as compromised.",
				evidence: evidence,
				observedAt: Detection.FormatTimestamp(at));
		}

		return new Detection(
			"deception.honey_credential",
			Severity.Critical,
			$"A fake saved login planted on this machine was used from {source} (port {portText}). Someone"
				+ " copied the saved logins from this " + "machine and is trying them: treat this machine as compromised and check " + source + ".",
			source: source,
			evidence: evidence,
			observedAt: Detection.FormatTimestamp(at));
	}

	/// <summary>Where the ports are, what answers them, and what they have seen.</summary>
	public IReadOnlyDictionary<string, object?> Status()
	{
		var status = new SortedDictionary<string, object?>(StringComparer.Ordinal)
		{
			["listening"] = this.Listening,
			["banners"] = this.banners.ToDictionary(pair => pair.Key.ToString(System.Globalization.CultureInfo.InvariantCulture), pair => pair.Value),
			["credential_port"] = this.credentialPort,
			["failed"] = this.failed.ToDictionary(pair => pair.Key.ToString(System.Globalization.CultureInfo.InvariantCulture), pair => pair.Value),
			["connections"] = this.Touches,
			["reported"] = this.Reported,
			["dropped"] = Interlocked.Read(ref this.dropped),
		};

		return status;
	}

	public void Dispose()
	{
		// Cancel first, so the accept loops end by cancellation rather than by
		// a closed listener.
		this.stop.Cancel();
		foreach (var listener in this.listeners)
		{
			listener.Stop();
		}

		this.listeners.Clear();
		this.listening.Clear();
		this.stop.Dispose();
	}

	private TcpListener Open(int port)
	{
		// Specific address: bound as given. Default binding uses dual-stack where the
		// platform supports it so an IPv6 scan does not look like silence on the port;
		// otherwise IPv4 only.
		if (this.bindAddress is not null)
		{
			var listener = new TcpListener(this.bindAddress, port);
			Exclusive(listener);
			// Backlog 16: a scan bursting past this may see refusals, which is accepted for a
			// decoy.
			listener.Start(16);
			return listener;
		}

		try
		{
			// DualMode must be set before Start; a platform without IPv6 throws and the IPv4
			// fallback below is used.
			var dual = new TcpListener(IPAddress.IPv6Any, port);
			dual.Server.DualMode = true;
			Exclusive(dual);
			dual.Start(16);
			return dual;
		}
		catch (SocketException protocol)
			when (protocol.SocketErrorCode is SocketError.ProtocolNotSupported
				or SocketError.AddressFamilyNotSupported)
		{
			var ipv4 = new TcpListener(IPAddress.Any, port);
			Exclusive(ipv4);
			ipv4.Start(16);
			return ipv4;
		}
	}

	private static void Exclusive(TcpListener listener)
	{
		if (OperatingSystem.IsWindows())
		{
			// On Windows this keeps another program from binding the same port over the decoy;
			// elsewhere the default is left as is.
			listener.ExclusiveAddressUse = true;
		}
	}

	private async Task AcceptLoop(TcpListener listener, int port, CancellationToken token)
	{
		Socket? client = null;
		while (!token.IsCancellationRequested)
		{
			try
			{
				client = await listener.AcceptSocketAsync(token).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				break;
			}
			catch (ObjectDisposedException)
			{
				break;
			}
			catch (InvalidOperationException)
			{
				// Stop() was called.
				break;
			}
			catch (SocketException)
			{
				// A single refused accept should not end the whole listener.
				try
				{
					// Short pause so a repeating accept error does not spin the loop.
					await Task.Delay(100, token).ConfigureAwait(false);
				}
				catch (OperationCanceledException)
				{
					break;
				}

				continue;
			}

			// Every accepted connection is counted. A port with a banner gets a short
			// dialogue while a slot is free; the touch is recorded when it ends.
			Interlocked.Increment(ref this.touchCount);
			// A slot is taken with Wait(0), never blocking the accept loop; once all MaxTalking
			// are busy the connection is handled as a plain touch. Converse releases the slot.
			if (this.banners.TryGetValue(port, out var kind)
				&& client.RemoteEndPoint is IPEndPoint remote
				&& this.talking.Wait(0))
			{
				_ = this.Converse(client, port, kind, remote.Address, token);
				continue;
			}

			// Every other connection is recorded and closed at once, without
			// reading from it.
			using (client)
			{
				var remoteEndPoint = client.RemoteEndPoint as IPEndPoint;
				// Count and Enqueue are not atomic, so under concurrent accepts the queue can go
				// slightly past MaxQueued; it stays roughly bounded.
				if (remoteEndPoint is not null && this.touches.Count < MaxQueued)
				{
					this.touches.Enqueue((port, remoteEndPoint.Address, DateTimeOffset.UtcNow, null));
				}
				else
				{
					// Do not enqueue an anonymous, unbounded evidence stream while the
					// daemon is only attempting to drain it every few seconds.
					Interlocked.Increment(ref this.dropped);
				}

				// Do not leave a TIME_WAIT entry for every one-way poke. A scanner
				// should never get a hold on a canary listener.
				try
				{
					// Linger on with zero timeout makes Dispose reset the connection instead of
					// closing it gracefully.
					client.LingerState = new LingerOption(true, 0);
				}
				catch (SocketException)
				{
					// Some platforms reject this for already-closed connections;
					// nothing is left to recover from here.
				}
			}

			// Clears the variable so a later pass that fails to accept is not left holding a
			// disposed socket.
			client = null;
		}
	}

	/// <summary>Send the banner and read what the peer says first, within
	/// <see cref="HelloWait"/>. The touch is recorded whether or not anything was said.</summary>
	private async Task Converse(Socket client, int port, string kind, IPAddress remote, CancellationToken token)
	{
		// The time is taken on accept, before the dialogue, so a slow peer is dated by when it
		// connected.
		var at = DateTimeOffset.UtcNow;
		string? hello = null;
		try
		{
			using (client)
			using (var limit = CancellationTokenSource.CreateLinkedTokenSource(token))
			{
				// One deadline covers send and receive together; a peer that never writes ends in
				// OperationCanceledException, caught below, and is still recorded with a null
				// hello.
				limit.CancelAfter(HelloWait);
				await client.SendAsync(Banner(kind), SocketFlags.None, limit.Token).ConfigureAwait(false);
				var buffer = new byte[256];
				// Only one receive is made, so the hello is whatever arrived in the first read, up
				// to 256 bytes; a line split across packets is cut short.
				var read = await client.ReceiveAsync(buffer, SocketFlags.None, limit.Token).ConfigureAwait(false);
				hello = CleanHello(buffer.AsSpan(0, read));
				try
				{
					client.LingerState = new LingerOption(true, 0);
				}
				catch (SocketException)
				{
					// Nothing is left to recover from here.
				}
			}
		}
		catch (Exception failure)
			when (failure is OperationCanceledException or SocketException or ObjectDisposedException)
		{
			// A peer that says nothing in time, or hangs up, is still a touch.
		}
		finally
		{
			// Released in finally so a failing dialogue never leaks a slot; the touch is queued
			// after that.
			this.talking.Release();
		}

		// Record after the slot is freed: the queue check happens even when the dialogue threw.
		if (this.touches.Count < MaxQueued)
		{
			this.touches.Enqueue((port, remote, at, hello));
		}
		else
		{
			Interlocked.Increment(ref this.dropped);
		}
	}

	/// <summary>The address as text, or null when it is this machine's loopback or unspecified.</summary>
	private static string? Remote(IPAddress address)
	{
		var unmapped = ResponseAddress.Unmap(address);
		if (!IPAddress.IsLoopback(unmapped)
			&& !unmapped.Equals(IPAddress.Any)
			&& !unmapped.Equals(IPAddress.IPv6Any))
		{
			return unmapped.ToString();
		}

		return null;
	}
}
