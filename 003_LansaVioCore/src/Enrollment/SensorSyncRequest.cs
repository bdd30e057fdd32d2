using System.Globalization;
using LansaVio.Core.Feeds;
using LansaVio.Core.Response;

namespace LansaVio.Core.Enrollment;

/// <summary>
///   What the sensor asks of the server in a sync: whether it wants the address list, the list version and id it holds,
///   the licence it speaks for and when that licence was issued, and the public threat lists it asks after. It travels
///   as a query string – list=off, list_version, list_id, license_id, license_issued and public_lists, in that order.
/// </summary>
public sealed record SensorSyncRequest
{
	/// <summary>Whether the sensor wants the address list (on, the default) or not.</summary>
	public bool WantsList { get; init; } = true;

	/// <summary>The version the sensor holds, nil for a first fetch.</summary>
	public long? ListVersion { get; init; }

	/// <summary>The id of the list the agent holds, nil for none.</summary>
	public string? ListId { get; init; }

	/// <summary>The id of the licence the request speaks for, nil for none.</summary>
	public string? LicenseId { get; init; }

	/// <summary>The time the licence behind the request was issued, nil for none.</summary>
	public DateTimeOffset? LicenseIssued { get; init; }

	/// <summary>The validator the agent holds for each public threat list the request asks after, nil when it holds none.</summary>
	public IReadOnlyDictionary<string, string>? PublicLists { get; init; }

	/// <summary>The parts of the request as a query string, in the fixed order, skipping what is not there.</summary>
	public string ToQuery()
	{
		// Parts are added in the fixed order list, list_version, list_id, license_id,
		// license_issued, public_lists, the same order TryParse reads them.
		List<string> parts = [];
		if (!WantsList)
		{
			// With the list off, version and id are not sent even when held.
			parts.Add("list=off");
		}
		else
		{
			long? version = ListVersion;
			if (version.HasValue)
			{
				parts.Add("list_version=" + version.GetValueOrDefault().ToString(CultureInfo.InvariantCulture));
			}
			string? list = ListId;
			// An id that fails the list-id format is dropped silently rather than sent, so the
			// query stays parseable on the other side.
			if (list is not null && ServerAddressListFormat.IsListId(list))
			{
				parts.Add("list_id=" + list);
			}
		}
		string? license = LicenseId;
		if (license is not null && SensorSync.IsLicenseId(license))
		{
			parts.Add("license_id=" + license);
		}
		DateTimeOffset? issued = LicenseIssued;
		if (issued.HasValue)
		{
			parts.Add("license_issued=" + SensorSync.Stamp(issued.GetValueOrDefault()));
		}
		IReadOnlyDictionary<string, string>? lists = PublicLists;
		if (lists is not null)
		{
			// Pairs with a bad name or version are dropped; the rest are sorted by ordinal name
			// and capped at 32, the same limit TryPublicLists enforces.
			List<string> held = lists.Where(static pair => PublicThreatLists.IsName(pair.Key) && PublicThreatLists.IsVersion(pair.Value))
				.OrderBy(static pair => pair.Key, StringComparer.Ordinal)
				.Take(PublicThreatLists.MaxLists)
				.Select(static pair => pair.Key + ":" + pair.Value)
				.ToList();
			// When a dictionary is given but nothing in it survives, "on" is sent so the public
			// lists are still asked for.
			parts.Add("public_lists=" + (held.Count == 0 ? "on" : string.Join(',', held)));
		}
		return string.Join('&', parts);
	}

	/// <summary>
	///   One sync query's parts – list=on or off, list_version, list_id, license_id, license_issued and public_lists – read
	///   strictly off the raw query string.
	/// </summary>
	public static bool TryParse(string? query, out SensorSyncRequest request, out string error)
	{
		// Set before any early return, so a failed parse still hands back a default request rather
		// than leaving the out value unset; callers should read it only when true.
		request = new SensorSyncRequest();
		error = string.Empty;
		// A missing or empty query is a valid request: list on, nothing held, no licence, no
		// public lists.
		if (string.IsNullOrEmpty(query))
		{
			return true;
		}

		// The length cap is checked on the raw, still-escaped text, so escapes count toward the
		// 1024.
		if (query.Length > SensorSync.MaxQueryLength)
		{
			error = "the query is longer than " + SensorSync.MaxQueryLength.ToString(CultureInfo.InvariantCulture) + " characters";
			return false;
		}

		HashSet<string> seen = new(StringComparer.Ordinal);
		bool wantsList = true;
		long? version = null;
		string? listId = null;
		string? signed = null;
		DateTimeOffset? issued = null;
		IReadOnlyDictionary<string, string>? publicLists = null;
		// Empty segments such as "a=1&&b=2" or a trailing '&' are dropped rather than rejected.
		foreach (string pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
		{
			int equals = pair.IndexOf('=', StringComparison.Ordinal);
			// A part with no '=' keeps its whole text as the name and gets an empty value, so
			// "list" alone fails as not well formed.
			string name = equals < 0 ? pair : pair[..equals];
			string value;
			try
			{
				// Only the value is unescaped; names are matched as sent, so an escaped name never
				// matches a known part.
				value = Uri.UnescapeDataString(equals < 0 ? string.Empty : pair[(equals + 1)..]);
			}
			catch (UriFormatException)
			{
				error = "the query is not well formed";
				return false;
			}

			// Names outside the six known parts fall through and are ignored, so new parts from a
			// newer peer do not fail the parse.
			switch (name)
			{
				case "list":
				case "list_version":
				case "list_id":
				case "license_id":
				case "license_issued":
				case "public_lists":
					// A repeated known part fails the whole query rather than letting the last one
					// win.
					if (!seen.Add(name))
					{
						error = name + " appears more than once";
						return false;
					}
					switch (name)
					{
						case "list":
							if (value is "off" or "on")
							{
								wantsList = value == "on";
								break;
							}
							error = name + " is not well formed";
							return false;
						case "list_version":
							// Eighteen digits always fit a long, so this never overflows;
							// NumberStyles.None refuses signs, spaces and separators, e.g. "+5" or
							// " 5".
							if (value.Length is > 0 and <= 18 && long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out long number))
							{
								version = number;
								break;
							}
							error = name + " is not well formed";
							return false;
						case "list_id":
							if (ServerAddressListFormat.IsListId(value))
							{
								listId = value;
								break;
							}
							error = name + " is not well formed";
							return false;
						case "license_id":
							if (SensorSync.IsLicenseId(value))
							{
								signed = value;
								break;
							}
							error = name + " is not well formed";
							return false;
						case "license_issued":
							if (SensorSync.TryStamp(value, out DateTimeOffset at))
							{
								issued = at;
								break;
							}
							error = name + " is not well formed";
							return false;
						case "public_lists":
							if (TryPublicLists(value, out IReadOnlyDictionary<string, string> lists))
							{
								publicLists = lists;
								break;
							}
							error = name + " is not well formed";
							return false;
					}
					break;
			}
		}

		request = new SensorSyncRequest
		{
			WantsList = wantsList,
			ListVersion = version,
			ListId = listId,
			LicenseId = signed,
			LicenseIssued = issued,
			PublicLists = publicLists,
		};
		return true;
	}

	/// <summary>One public_lists value – on, or name:version pairs – read strictly off the raw query string.</summary>
	private static bool TryPublicLists(string value, out IReadOnlyDictionary<string, string> held)
	{
		SortedDictionary<string, string> lists = new(StringComparer.Ordinal);
		// Handed out before checking, so a failed read may leave a partly filled dictionary in
		// held.
		held = lists;
		// "off" is rejected here, so a request cannot send public_lists=off; leaving the part out
		// is the only way to ask for none.
		if (value is "off" or "on")
		{
			return value == "on";
		}

		string[] pairs = value.Split(',');
		// More than 32 pairs is refused outright, not trimmed.
		if (pairs.Length > PublicThreatLists.MaxLists)
		{
			return false;
		}

		foreach (string pair in pairs)
		{
			int colon = pair.IndexOf(':', StringComparison.Ordinal);
			// Splits at the first colon only, so a version holding ':' still reaches IsVersion; a
			// duplicate name fails through TryAdd.
			if (colon < 0
				|| !PublicThreatLists.IsName(pair[..colon])
				|| !PublicThreatLists.IsVersion(pair[(colon + 1)..])
				|| !lists.TryAdd(pair[..colon], pair[(colon + 1)..]))
			{
				return false;
			}
		}
		return true;
	}
}

/// <summary>
///   The server's answer to a sync: its time and id, the list version and id, the licence id and the peer URL, and
///   optionally the address list, the licence, the public threat lists, the session lock policy, the fleet's addresses
///   and a quarantine.
/// </summary>
public sealed record SensorSyncResult(DateTimeOffset ServerTimeUtc, string ServerId, long ListVersion, string ListId, string LicenseId, string PeerUrl)
{
	/// <summary>The server's current address list, nil when none came with the answer.</summary>
	public ServerAddressDocument? AddressList { get; init; }

	/// <summary>Whether the list is said to be unchanged.</summary>
	public bool ListNotModified { get; init; }

	/// <summary>The licence document text, nil when none came with the answer.</summary>
	public string? License { get; init; }

	/// <summary>Whether the licence is said to be unchanged.</summary>
	public bool LicenseNotModified { get; init; }

	/// <summary>The public threat lists that came with the answer.</summary>
	public IReadOnlyList<RelayedList> PublicLists { get; init; } = [];

	/// <summary>The session lock policy, nil when none came with the answer.</summary>
	public SessionLockPolicy? SessionLock { get; init; }

	/// <summary>The fleet's addresses.</summary>
	public IReadOnlyList<string> FleetAddresses { get; init; } = [];

	/// <summary>Until when the server is said to refuse the sensor, nil when it answered normally.</summary>
	public DateTimeOffset? QuarantineUntil { get; init; }

	/// <summary>The signal derived from the list version and the licence id.</summary>
	public string? Signal => SensorSync.Signal(ListVersion, LicenseId);
}
