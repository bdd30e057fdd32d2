using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace LansaVio.Core.Licensing;

/// <summary>
/// The revocation list: licence ids (the 32 hex characters of License.Id), signed by the same key as the licences,
/// served as a small JSON file and held in memory. Membership is the whole check: anything not on the list is not
/// revoked.
///
/// RunAsync is the one part that touches the network. It does nothing without a vendor key, and its address can be
/// changed (the test suite points it at a local server).
/// </summary>
public static partial class LicenseRevocations
{
    /// <summary>The address the list is fetched from unless another one is passed.</summary>
    public const string DefaultUrl = "https://revocations.example/api/store/revoked.json";

    // A revocation file names a few ids, so anything this large is not one, and the read is bounded the same way
    // the licence file's is.
    public const int MaxBytes = 1024 * 1024;

    /// <summary>
    /// The wait between fetches, counted from the end of each attempt, so the requests drift later
    /// by the time each fetch takes.
    /// </summary>
    private static readonly TimeSpan Every = TimeSpan.FromHours(24);

    /// <summary>
    /// A lookup reads this field without taking the lock. A writer therefore swaps in a whole new
    /// set instead of changing the set in place, and volatile makes the new reference visible to
    /// other threads.
    /// </summary>
    private static volatile HashSet<string> revoked = new(StringComparer.Ordinal);

    // The issue time of the newest revocation list accepted so far, so that an older list replayed later is not
    // mistaken for the current one.
    private static DateTimeOffset issued = DateTimeOffset.MinValue;

    // One lock guards the list and its issue time together.
    private static readonly object Gate = new();

    /// <summary>True when <paramref name="licenseId"/> names a licence the vendor has revoked.</summary>
    public static bool IsRevoked(string licenseId) => licenseId is not null && revoked.Contains(licenseId);

    /// <summary>Empty the list and forget its issue time.</summary>
    public static void Reset()
    {
        lock (Gate)
        {
            revoked = new HashSet<string>(StringComparer.Ordinal);
            issued = DateTimeOffset.MinValue;
        }
    }

    /// <summary>
    /// The bytes a revocation file carries its signature over. <paramref name="issuedAt"/> is written in the
    /// licence time format, so only its whole seconds count; the ids are lower-cased, de-duplicated and put in
    /// ordinal order.
    /// </summary>
    public static byte[] SigningBytes(DateTimeOffset issuedAt, IEnumerable<string> ids)
        => Encoding.UTF8.GetBytes(
            "lansavio-revocations\n"
            + LicenseFormat.FormatTime(issuedAt)
            + "\n"
            + string.Join("\n", ids.Select(id => id.ToLowerInvariant()).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)));

    /// <summary>
    /// A revocation file: the issue time, the revoked ids (lower case and in ordinal order, so one list has one
    /// spelling), and the P1363 P-256 signature over the signing bytes.
    /// </summary>
    public static byte[] Document(DateTimeOffset issuedAt, IReadOnlyCollection<string> ids, ReadOnlySpan<byte> signature)
    {
        // Ids are written exactly as SigningBytes orders them, so a reader can rebuild the signed
        // bytes from the file's own list.
        var sorted = ids.Select(id => id.ToLowerInvariant()).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        // SortedDictionary with ordinal order writes the keys as issued, revoked, signature,
        // whatever order they are added in.
        return JsonSerializer.SerializeToUtf8Bytes(new SortedDictionary<string, object>(StringComparer.Ordinal)
        {
            ["issued"] = LicenseFormat.FormatTime(issuedAt),
            ["revoked"] = sorted,
            ["signature"] = Convert.ToBase64String(signature),
        });
    }

    /// <summary>
    /// Keep the list current while a process runs: read the cached copy where one exists, then ask the server for
    /// the newest one and write it over the cache by an atomic replace. Returns only when
    /// <paramref name="cancellation"/> does, and is a no-op without a key or when the environment variable
    /// LANSAVIO_NO_REVOCATION_CHECK is "1".
    ///
    /// The request is made once, then once a day, and any failure (no network, a bad status, a bad signature) is
    /// swallowed and retried on the next day, leaving the last good copy in force rather than clearing it.
    /// </summary>
    public static async Task RunAsync(
        string cacheFile,
        string publicKeyPem,
        CancellationToken cancellation,
        string url = DefaultUrl)
    {
        if (string.IsNullOrWhiteSpace(publicKeyPem)
            || Environment.GetEnvironmentVariable("LANSAVIO_NO_REVOCATION_CHECK") == "1")
        {
            return;
        }

        try
        {
            // The size is checked before reading, so an oversized cache is skipped instead of
            // being loaded into memory.
            if (File.Exists(cacheFile) && new FileInfo(cacheFile).Length <= MaxBytes)
            {
                TryAccept(await File.ReadAllBytesAsync(cacheFile, cancellation).ConfigureAwait(false), publicKeyPem);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        // MaxResponseContentBufferSize makes an over-large reply fail as an HttpRequestException,
        // which the loop treats like any other failed fetch.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = MaxBytes };
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                var body = await client.GetByteArrayAsync(new Uri(url), cancellation).ConfigureAwait(false);
                if (TryAccept(body, publicKeyPem))
                {
                    try
                    {
                        // The cache is written only after the body has been accepted, so it never
                        // holds a list that failed verification.
                        LicenseFiles.WriteAtomic(cacheFile, body);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // A cache that cannot be written costs nothing else: the list above is in force either way.
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
            {
                // Cancellation surfaces here as TaskCanceledException, so it ends the loop. A
                // timeout throws the same type and is only retried after the daily delay.
                if (cancellation.IsCancellationRequested)
                {
                    return;
                }
            }

            try
            {
                await Task.Delay(Every, cancellation).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                return;
            }
        }
    }
}
