using System.Text;

namespace LansaVio.Core.Licensing;

/// <summary>
/// Checks, picks and saves licence files.
/// </summary>
public static class LicenseFiles
{
    /// <summary>
    /// The field a signed licence travels under when it rides another document.
    /// </summary>
    public const string WireField = "license";

    /// <summary>
    /// The console's gate on a licence it is asked to put on disk.
    /// </summary>
    /// <remarks>
    /// <para>The content is bounded before it is verified, and refused rather than saved if it does
    /// not verify.</para>
    /// <para>A licence that has <b>expired</b> is refused as well, as is one that does not include a
    /// required feature.</para>
    /// </remarks>
    /// <exception cref="LicenseInstallException">The file is too large, does not verify, has
    /// expired, or does not include the required feature.</exception>
    public static LicenseStatus CheckInstall(
        ReadOnlyMemory<byte> content,
        string publicKeyPem,
        DateTimeOffset now,
        string? requiredFeature)
    {
        ArgumentNullException.ThrowIfNull(publicKeyPem);

        // The bound comes first so that an oversized upload is refused before any parsing or
        // signature work is spent on it.
        if (content.Length > 16384)
        {
            throw new LicenseInstallException(
                "the licence file is larger than 16 KiB");
        }

        var status = LicenseVerifier.VerifyContent(content, publicKeyPem, now, LicenseVerifier.DefaultGrace);
        switch (status.State)
        {
            // A licence in its grace period is accepted for install just as a valid one is; only
            // the verdicts below refuse.
            case LicenseState.Valid or LicenseState.Grace:
                break;

            case LicenseState.Expired:
                throw new LicenseInstallException(
                    $"the licence has expired ({status.Detail})");

            // Invalid and Missing, and any state added later, land here as a verification failure.
            default:
                throw new LicenseInstallException(
                    $"the licence does not verify: {status.Detail}");
        }

        // The feature is checked only after the verdict, because Allows answers false for any
        // licence that is not usable.
        if (requiredFeature is not null && !status.Allows(requiredFeature))
        {
            throw new LicenseInstallException(
                $"the licence does not include the {requiredFeature} feature");
        }

        return status;
    }

    /// <summary>
    /// Picks the best of the licence files offered as candidates (first on a tie), or a rejection
    /// when none of them holds a licence.
    /// </summary>
    /// <remarks>
    /// <para>A usable licence outranks one that is not; among equals the most recently issued wins.</para>
    /// <para>When no candidate holds a licence, the first rejection is returned, unless it reports a
    /// missing file and a later one reports something else.</para>
    /// </remarks>
    public static (string Path, LicenseStatus Status) Best(
        IReadOnlyList<string> paths,
        string publicKeyPem,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(publicKeyPem);
        // With no paths there would be neither a chosen nor a rejected entry, and the final line
        // would have nothing to return.
        if (paths.Count == 0) { throw new ArgumentException("at least one licence path is needed", nameof(paths)); }

        (string Path, LicenseStatus Status)? chosen = null;
        (string Path, LicenseStatus Status)? rejected = null;
        foreach (var path in paths)
        {
            var status = LicenseVerifier.Verify(path, publicKeyPem, now);
            // A status with a licence is a candidate even when expired; only one with no licence
            // at all counts as a rejection.
            if (status.License is null)
            {
                // A missing file gives way to any other rejection.
                if (rejected is null || rejected.Value.Status.State == LicenseState.Missing && status.State != LicenseState.Missing)
                    rejected = (path, status);
                continue;
            }
            // Better needs a strict win, so on a tie the earlier path keeps its place.
            if (chosen is null || Better(status, chosen.Value.Status)) chosen = (path, status);
        }
        // One of the two is always set here, since at least one path was visited and every pass
        // sets one.
        return chosen ?? rejected!.Value;
    }

    /// <summary>
    /// Usability decides first; an expired licence issued later still loses to an older valid one.
    /// </summary>
    private static bool Better(LicenseStatus candidate, LicenseStatus chosen) =>
        candidate.Usable != chosen.Usable
            ? candidate.Usable
            : candidate.License!.Issued > chosen.License!.Issued;

    /// <summary>
    /// Adopts a licence offered by the server.
    /// </summary>
    /// <remarks>
    /// <para>The offered licence must verify and be newer than every licence already held in the
    /// current files. Written through <see cref="WriteAtomic"/>.</para>
    /// </remarks>
    public static LicenseAdoptionResult Adopt(
        string target,
        string? offered,
        IReadOnlyList<string> current,
        string publicKeyPem,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(publicKeyPem);

        if (offered is null)
        {
            return new LicenseAdoptionResult(LicenseAdoption.NotOffered, "the server sent no licence");
        }

        // The offer is verified from the same bytes that are written, so what is saved is exactly
        // what passed.
        var bytes = Encoding.UTF8.GetBytes(offered);
        var status = LicenseVerifier.VerifyContent(bytes, publicKeyPem, now, LicenseVerifier.DefaultGrace);
        if (status.License is not { } offeredLicense)
        {
            return new LicenseAdoptionResult(
                LicenseAdoption.Refused,
                $"the server's licence does not verify: {status.Detail}");
        }

        // Each current file is verified afresh; an unreadable or invalid file holds no licence and
        // cannot block the offer.
        foreach (var path in current)
        {
            var held = LicenseVerifier.Verify(path, publicKeyPem, now).License;
            // An equal issue time counts as not newer, so re-offering the licence already held is
            // never written again.
            if (held is not null && held.Issued >= offeredLicense.Issued)
            {
                return new LicenseAdoptionResult(
                    LicenseAdoption.NotNewer,
                    $"the server's licence {offeredLicense.Id} is not newer than the licence in {path}");
            }
        }

        // Only write failures are turned into a result; anything else thrown here propagates to
        // the caller.
        try
        {
            WriteAtomic(target, bytes);
        }
        // The content already verified, so this is the write that failed.
        catch (UnauthorizedAccessException ex)
        {
            return new LicenseAdoptionResult(LicenseAdoption.Refused,
                $"the server's licence {offeredLicense.Id} could not be saved to {target} ({ex.GetType().Name})");
        }
        catch (IOException ex)
        {
            return new LicenseAdoptionResult(LicenseAdoption.Refused,
                $"the server's licence {offeredLicense.Id} could not be saved to {target} ({ex.GetType().Name})");
        }

        return new LicenseAdoptionResult(
            LicenseAdoption.Saved,
            $"licence {offeredLicense.Id} from the server saved to {target} ({LicenseStatus.Wire(status.State)})");
    }

    /// <summary>
    /// Writes a file so that a reader sees the old content or the new content, never a half-written
    /// one and never nothing at all.
    /// </summary>
    /// <remarks>
    /// Same-directory temporary file, flushed to disk, then moved over the target.
    /// </remarks>
    public static void WriteAtomic(string path, ReadOnlySpan<byte> content)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);

        // The temporary file sits beside the target so the move stays on one volume; the random
        // part keeps concurrent writers apart.
        var temp = $"{full}.{Guid.NewGuid().ToString("N")[..8]}.tmp";
        try
        {
            // CreateNew fails rather than reusing a leftover temporary file of the same name.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(content);
                // The data is forced to disk before the move, so a crash cannot leave the target
                // renamed onto empty content.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, full, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary name is gone; it survives only when writing or
            // moving failed, and is removed then.
            if (File.Exists(temp)) { File.Delete(temp); }
        }
    }
}
