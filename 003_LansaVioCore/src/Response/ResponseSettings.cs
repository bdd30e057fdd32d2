using System.Globalization;
using System.Text;
using System.Text.Json;

namespace LansaVio.Core.Response;

// /etc/lansavio/lansavio.json, response section:
//
//   {
//     "response": {
//       "enabled": true,
//       "dry_run": false,
//       "block_private": true,
//       "management_addresses": ["10.90.0.1"],
//       "allowlist": ["192.0.2.45"],
//       "max_active": 200,
//       "default_duration_minutes": 60,
//       "max_duration_minutes": 10080,
//       "freeze_processes": false,
//       "stop_file": "/etc/lansavio/DISABLED",
//       "categories": { "deception.honey_credential": "in", "server.address_list": "in" }
//     }
//   }
//
// Absent or disabled changes nothing; dry_run is on unless the document turns it off, so change stays opt-in.
public sealed record ResponseSettings
{
    // One place for the numbers a reader would otherwise hunt for: an hour to hold an address by default, a week
    // at most.
    public static readonly TimeSpan DefaultDefaultDuration = TimeSpan.FromHours(1);
    public static readonly TimeSpan DefaultMaxDuration = TimeSpan.FromDays(7);

    // The categories that act out of the box, with the direction each acts in. Inward families map to `in`;
    // `host.malware_contact` and `server.address_list` cut both ways.
    public static IReadOnlyDictionary<string, string> DefaultCategories { get; } = new SortedDictionary<string, string>(StringComparer.Ordinal)
    {
        ["host.brute_force"] = "in",
        ["auth.ssh_bruteforce"] = "in",
        ["auth.ssh_preauth_hold"] = "in",
        ["host.malware_contact"] = "both",
        ["server.address_list"] = "both",
        ["deception.decoy_account"] = "in",
        ["deception.decoy_port"] = "in",
        ["deception.honey_credential"] = "in",
        ["deception.decoy_share"] = "in",
    };

    public const int DefaultMaxActive = 200;
    public const int MaxActiveLimit = 10_000;
    // One ceiling for every duration in the document: 30 days.
    public const int LongestMinutes = 43_200;

    /// <summary>
    /// The off state still reports dry run as on, so anything that checks only DryRun also leaves
    /// the host unchanged.
    /// </summary>
    public static ResponseSettings Off { get; } = new(
        Enabled: false, DryRun: true, Allowlist: Array.Empty<IpNetwork>(),
        ManagementAddresses: Array.Empty<IpNetwork>(), BlockPrivate: false, MaxActive: DefaultMaxActive,
        DefaultDuration: DefaultDefaultDuration, MaxDuration: DefaultMaxDuration,
        StopFile: null, Categories: DefaultCategories);

    public ResponseSettings(
        bool Enabled, bool DryRun, IReadOnlyList<IpNetwork> Allowlist,
        IReadOnlyList<IpNetwork> ManagementAddresses, bool BlockPrivate, int MaxActive,
        TimeSpan DefaultDuration, TimeSpan MaxDuration, string? StopFile,
        IReadOnlyDictionary<string, string> Categories)
    {
        this.Enabled = Enabled;
        this.DryRun = DryRun;
        this.Allowlist = Allowlist;
        this.ManagementAddresses = ManagementAddresses;
        this.BlockPrivate = BlockPrivate;
        this.MaxActive = MaxActive;
        this.DefaultDuration = DefaultDuration;
        this.MaxDuration = MaxDuration;
        this.StopFile = StopFile;
        this.Categories = Categories;
        // Quarantine and Escalation are not constructor parameters. They start at their off and
        // default values, and FromJson's initializer overrides them after construction.
        Quarantine = QuarantineSettings.Off;
        Escalation = EscalationSettings.Default;
    }

    public bool Enabled { get; init; }
    public bool DryRun { get; init; }
    public IReadOnlyList<IpNetwork> Allowlist { get; init; }
    public IReadOnlyList<IpNetwork> ManagementAddresses { get; init; }
    public bool BlockPrivate { get; init; }
    public int MaxActive { get; init; }
    public TimeSpan DefaultDuration { get; init; }
    public TimeSpan MaxDuration { get; init; }
    public string? StopFile { get; init; }
    public IReadOnlyDictionary<string, string> Categories { get; init; }
    public QuarantineSettings Quarantine { get; init; }
    public bool FreezeProcesses { get; init; }
    public EscalationSettings Escalation { get; init; }

    /// <summary>
    /// Deconstruction yields only the ten constructor values. Quarantine, FreezeProcesses and
    /// Escalation are left out.
    /// </summary>
    public void Deconstruct(
        out bool Enabled, out bool DryRun, out IReadOnlyList<IpNetwork> Allowlist,
        out IReadOnlyList<IpNetwork> ManagementAddresses, out bool BlockPrivate, out int MaxActive,
        out TimeSpan DefaultDuration, out TimeSpan MaxDuration, out string? StopFile,
        out IReadOnlyDictionary<string, string> Categories)
    {
        Enabled = this.Enabled;
        DryRun = this.DryRun;
        Allowlist = this.Allowlist;
        ManagementAddresses = this.ManagementAddresses;
        BlockPrivate = this.BlockPrivate;
        MaxActive = this.MaxActive;
        DefaultDuration = this.DefaultDuration;
        MaxDuration = this.MaxDuration;
        StopFile = this.StopFile;
        Categories = this.Categories;
    }

    // The time a client is held given how many times it has been filed before. The first filing gets the
    // shortest hold, so a bumped home address or a scanner that gave up clears on its own; a client that comes
    // back gets a longer one. A category the deployment named takes the longest hold allowed.
    public TimeSpan EscalatedDuration(int previous, string? category)
    {
        // With escalation off every filing gets the same hold, and the previous count is ignored.
        if (!Escalation.Enabled) return DefaultDuration;
        // A named category gets the ceiling whatever its history, even on a first filing.
        if (category is not null && Escalation.MaxCategories.Contains(category)) return MaxDuration;
        // With no steps configured the ladder is the default hold, then one day, then the ceiling,
        // and one day never exceeds the ceiling. With 60 and 10080 minutes that gives 1 hour, 1
        // day, 7 days. With 60 and 120 minutes it gives 60, 120, 120.
        var steps = Escalation.Steps.Count > 0 ? Escalation.Steps : new[] { DefaultDuration, TimeSpan.FromDays(1) < MaxDuration ? TimeSpan.FromDays(1) : MaxDuration, MaxDuration };
        // A negative count takes the first step, and any count past the end stays on the last
        // step. With three steps, previous = 5 picks index 2.
        var chosen = steps[Math.Clamp(previous, 0, steps.Count - 1)];
        // Configured steps are capped here as well, so no returned hold is ever longer than
        // MaxDuration.
        return chosen > MaxDuration ? MaxDuration : chosen;
    }

    // Everything that must never be added, with what to tell the owner when something tries: the ranges that
    // are always protected, the private ranges unless block_private is set, and the allowlist.
    public IReadOnlyList<ProtectedNetwork> ProtectedNetworks()
    {
        // The list is copied so the shared AlwaysProtected ranges are never modified.
        // Always-protected ranges come first, then private ranges, then allowlist entries.
        var protections = new List<ProtectedNetwork>(ResponseAddress.AlwaysProtected);
        // Setting block_private removes the private ranges from protection, which is why
        // management addresses become mandatory in FromJson.
        if (!BlockPrivate) protections.AddRange(ResponseAddress.PrivateRanges);
        protections.AddRange(Allowlist.Select(network => new ProtectedNetwork(network, $"allowlist {network}")));
        return protections;
    }

    public static ResponseSettings FromJson(JsonElement value)
    {
        // Anything but a JSON object, null included, is refused before any key is read.
        if (value.ValueKind != JsonValueKind.Object) throw new ArgumentException("response must be an object");

        // Unknown keys are rejected, because a typo in an option that controls whether the host blocks
        // addresses should not pass silently. `_comment` is the place for notes in a file that has none.
        foreach (var property in value.EnumerateObject())
            switch (property.Name)
            {
                case "_comment" or "enabled" or "dry_run" or "allowlist" or "management_addresses"
                    or "categories" or "quarantine" or "default_duration_minutes" or "freeze_processes"
                    or "escalation" or "max_duration_minutes" or "block_private" or "max_active" or "stop_file":
                    break;
                default: throw new ArgumentException($"response.{property.Name} is not a known setting");
            }

        // Leaving enabled out means off.
        var enabled = value.TryGetProperty("enabled", out var enabledValue) && Boolean(enabledValue, "response.enabled");
        // Leaving dry_run out keeps dry run on, and only an explicit false turns it off. Any value
        // that is not a boolean is refused.
        var dryRun = !value.TryGetProperty("dry_run", out var dryRunValue) || Boolean(dryRunValue, "response.dry_run");
        var blockPrivate = value.TryGetProperty("block_private", out var blockPrivateValue) && Boolean(blockPrivateValue, "response.block_private");
        var allowlist = value.TryGetProperty("allowlist", out var allowlistValue) ? Networks(allowlistValue, "response.allowlist") : new List<IpNetwork>();
        var managementAddresses = value.TryGetProperty("management_addresses", out var managementValue) ? Networks(managementValue, "response.management_addresses") : new List<IpNetwork>();

        var maxActive = value.TryGetProperty("max_active", out var maxActiveValue) ? Integer(maxActiveValue, "response.max_active", 1, MaxActiveLimit) : DefaultMaxActive;
        var defaultDuration = value.TryGetProperty("default_duration_minutes", out var defaultDurationValue) ? Integer(defaultDurationValue, "response.default_duration_minutes", 1, LongestMinutes) : (int)DefaultDefaultDuration.TotalMinutes;
        // When only the default is given, the ceiling falls back to the larger of a week and that
        // default. So default_duration_minutes = 20000 alone gives a ceiling of 20000 and passes
        // the check below.
        var maxDuration = value.TryGetProperty("max_duration_minutes", out var maxDurationValue) ? Integer(maxDurationValue, "response.max_duration_minutes", 1, LongestMinutes) : Math.Max((int)DefaultMaxDuration.TotalMinutes, defaultDuration);
        // An explicit ceiling below the default is refused rather than lowered.
        if (maxDuration < defaultDuration)
            throw new ArgumentException("response.max_duration_minutes must be at least response.default_duration_minutes");

        string? stopFile = null;
        if (value.TryGetProperty("stop_file", out var stopFileValue))
        {
            // A stop_file that is present but not a string, null included, becomes null here and
            // is then refused. Presence therefore always demands an absolute path.
            stopFile = stopFileValue.ValueKind == JsonValueKind.String ? stopFileValue.GetString() : null;
            if (string.IsNullOrWhiteSpace(stopFile) || !Path.IsPathFullyQualified(stopFile))
                throw new ArgumentException("response.stop_file must be an absolute path");
        }

        // A categories map replaces the defaults outright rather than merging with them. Any
        // category it leaves out does not act.
        var categories = value.TryGetProperty("categories", out var categoriesValue) ? CategoryMap(categoriesValue) : DefaultCategories;
        // A document that turns response on and the private exclusion off without saying which address the owner
        // reaches this machine on would lock the owner out of every connection they already have the moment the
        // next change is decided. Refusing the document is the only safe behaviour; quietly adding a default
        // would be just as wrong.
        if (enabled && !dryRun && blockPrivate && managementAddresses.Count == 0)
            throw new ArgumentException("response.management_addresses must list how the owner reaches this machine when response.block_private is true");

        // Escalation is read against the ceiling set above.
        var escalation = value.TryGetProperty("escalation", out var escalationValue) ? EscalationSettings.FromJson(escalationValue, maxDuration) : EscalationSettings.Default;

        // The object initializer runs after the constructor, so these three values replace the
        // constructor's defaults.
        return new ResponseSettings(
            enabled, dryRun, allowlist, managementAddresses, blockPrivate, maxActive,
            TimeSpan.FromMinutes(defaultDuration), TimeSpan.FromMinutes(maxDuration), stopFile, categories)
            {
                Escalation = escalation,
                Quarantine = value.TryGetProperty("quarantine", out var quarantineValue) ? QuarantineSettings.FromJson(quarantineValue) : QuarantineSettings.Off,
                FreezeProcesses = value.TryGetProperty("freeze_processes", out var freezeProcessesValue) && Boolean(freezeProcessesValue, "response.freeze_processes"),
            };
    }

    private static List<IpNetwork> Networks(JsonElement value, string name)
    {
        var shape = $"{name} must be a list of addresses or networks, like \"198.51.100.0/24\"";
        if (value.ValueKind != JsonValueKind.Array) throw new ArgumentException(shape);
        var result = new List<IpNetwork>();
        foreach (var item in value.EnumerateArray())
        {
            // The first bad entry rejects the whole document, and no partial list is kept.
            // Non-string entries are reported by their JSON kind.
            if (item.ValueKind != JsonValueKind.String || !IpNetwork.TryParse(item.GetString(), out var network))
                throw new ArgumentException($"{name} holds an entry that is not an address or network: {(item.ValueKind == JsonValueKind.String ? Printable(item.GetString()!) : item.ValueKind.ToString())}");
            result.Add(network);
        }
        // The count is checked only after every entry has parsed, so a bad entry is reported
        // before an oversized list.
        if (result.Count > 1000) throw new ArgumentException($"{name} must hold at most 1000 entries");
        return result;
    }

    private static SortedDictionary<string, string> CategoryMap(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("response.categories must map detection categories to \"in\", \"out\" or \"both\"");
        var result = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            // Hold the key to the category alphabet and the direction to the words it can take.
            if (property.Name.Length > 96 || property.Name.Length == 0 || !property.Name.All(character
                => (character is >= 'a' and <= 'z') || (character is >= '0' and <= '9') || character is '_' or '.' or '-'))
                throw new ArgumentException($"response.categories holds an invalid category name: {Printable(property.Name)}");
            var direction = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : null;
            if (direction is not ("in" or "out" or "both"))
                throw new ArgumentException($"response.categories.{property.Name} must be \"in\", \"out\" or \"both\"");
            // If a key appears twice, the indexer keeps the later direction.
            result[property.Name] = direction;
        }
        return result;
    }

    // The bytes in a document go into exception messages, so cap the length and keep them printable.
    private static string Printable(string text)
    {
        // Only ASCII from space to '~' is kept, so newlines, tabs and non-ASCII letters are
        // dropped before the 60-character cut.
        var kept = new string(text.Where(character => character is >= ' ' and <= '~').ToArray());
        return kept.Length <= 60 ? kept : kept[..60];
    }

    private static int Integer(JsonElement value, string name, int minimum, int maximum) =>
        value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) && number >= minimum && number <= maximum
            ? number
            : throw new ArgumentException(string.Create(CultureInfo.InvariantCulture, $"{name} must be an integer between {minimum} and {maximum}"));

    private static bool Boolean(JsonElement value, string name) => value.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => throw new ArgumentException($"{name} must be true or false"),
    };
}
