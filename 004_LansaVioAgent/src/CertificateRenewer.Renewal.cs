using System.Security.Cryptography;
using System.Text.Json;
using LansaVio.Core.Correlation;
using LansaVio.Core.Enrollment;
using LansaVio.Core.Protocol;
using LansaVio.Core.Upgrade;

namespace LansaVio.Agent;

public sealed partial class CertificateRenewer
{
    /// <summary>
    /// Renew now, whatever the dates and the backoff say: a new key, the server's certificate for it, the pair replaced as
    /// one and loaded into <paramref name="tls"/>. False, with the failure recorded and the next attempt put off, when it
    /// did not succeed.
    /// </summary>
    public async Task<bool> RenewNowAsync(CorrelationTls tls, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(tls);
        var started = this.time.GetUtcNow();
        bool upgrading;
        lock (this.gate)
        {
            this.lastAttempt = started;
            upgrading = this.upgradePending;
        }

        try
        {
            using (this.AcquireLock())
            using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                var renewed = await this.renew(tls, key, token).ConfigureAwait(false);
                // The licence is offered before the pair changes, as the server sent both in one answer.
                if (renewed.License is { } license)
                {
                    this.LicenseOffered?.Invoke(license);
                }

                CertificateFiles.Commit(this.settings.TlsCertFile, this.settings.TlsKeyFile, renewed.CertificatePem,
                    key.ExportPkcs8PrivateKeyPem());
                tls.ReloadCertificate(this.settings.TlsCertFile, this.settings.TlsKeyFile);
                var current = tls.Certificate;
                var stamp = this.Stamp();
                lock (this.gate)
                {
                    this.seenFile = stamp;
                    this.notBefore = new DateTimeOffset(current.NotBefore.ToUniversalTime(), TimeSpan.Zero);
                    this.notAfter = new DateTimeOffset(current.NotAfter.ToUniversalTime(), TimeSpan.Zero);
                    this.upgradePending = AegisUpgrade.CarriesAegisIdentity(current);
                    this.lastRenewal = started;
                    this.lastError = null;
                    this.failures = 0;
                    this.nextAttempt = null;
                    this.renewals++;
                }

                this.SaveState();
                this.log?.Write("certificate renewed by " + renewed.PeerId + ", valid until "
                    + Iso(renewed.Expires) + (upgrading ? "; " + AegisUpgrade.RenewalNote : ""));
                return true;
            }
        }
        catch (Exception exception) when (exception is CertificateRenewalException or CorrelationException
                                              or CryptographicException or IOException or UnauthorizedAccessException
                                              or ArgumentException
                                              || (exception is OperationCanceledException && !token.IsCancellationRequested))
        {
            int count;
            DateTimeOffset next;
            lock (this.gate)
            {
                this.failures++;
                count = this.failures;
                this.lastError = TextRules.SafeText(exception.Message, 300);
                // A server's Retry-After longer than the backoff is honoured.
                var wait = Backoff(this.failures);
                if (exception is CertificateRenewalException { RetryAfter: { } asked } && asked > wait)
                {
                    wait = asked < MaxBackoff ? asked : MaxBackoff;
                }

                next = started + wait;
                this.nextAttempt = next;
            }

            this.SaveState();
            this.log?.Write("certificate renewal failed (" + count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " in a row): " + exception.Message + "; next attempt " + Iso(next));
            return false;
        }
    }

    /// <summary>The attempt state as the last process left it; a state file that cannot be read starts afresh.</summary>
    private void LoadState()
    {
        if (!File.Exists(this.statePath))
        {
            return;
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(this.statePath));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("schema", out var schema) || schema.ValueKind != JsonValueKind.String
                || schema.GetString() != StateSchema)
            {
                throw new JsonException("not a " + StateSchema + " document");
            }

            lock (this.gate)
            {
                this.lastRenewal = Time(root, "last_renewal_utc");
                this.lastAttempt = Time(root, "last_attempt_utc");
                this.nextAttempt = Time(root, "next_attempt_utc");
                this.lastError = root.TryGetProperty("last_error", out var error) && error.ValueKind == JsonValueKind.String
                    ? error.GetString()
                    : null;
                this.failures = root.TryGetProperty("failures", out var failed) && failed.TryGetInt32(out var count) && count > 0
                    ? count
                    : 0;
                this.renewals = root.TryGetProperty("renewals", out var done) && done.TryGetInt64(out var total) && total > 0
                    ? total
                    : 0;
            }
        }
        catch (Exception exception) when (exception is JsonException or FormatException or IOException
                                              or UnauthorizedAccessException or InvalidOperationException)
        {
            this.log?.Write("certificate renewal state not read, starting afresh: " + exception.GetType().Name);
        }
    }

    /// <summary>
    /// Load the pair again when its certificate file changed on disk since it was last looked at, as after a renewal by
    /// the <c>renew</c> command in another process.
    /// </summary>
    private void ReloadIfChanged(CorrelationTls tls)
    {
        var stamp = this.Stamp();
        lock (this.gate)
        {
            // The first look only remembers the file: the pair in use was loaded from it.
            if (this.seenFile is null || stamp is null || this.seenFile == stamp)
            {
                this.seenFile ??= stamp;
                return;
            }

            // The stamp is taken whether or not the reload below succeeds, so a pair that does not load is tried
            // again only when the file changes again.
            this.seenFile = stamp;
        }

        try
        {
            tls.ReloadCertificate(this.settings.TlsCertFile, this.settings.TlsKeyFile);
            this.log?.Write("certificate reloaded from " + this.settings.TlsCertFile);
        }
        catch (Exception exception) when (exception is CryptographicException or CorrelationException or IOException
                                              or UnauthorizedAccessException or ArgumentException)
        {
            this.log?.Write("the changed certificate " + this.settings.TlsCertFile + " was not loaded, the one in use stays: "
                + exception.Message);
        }
    }
}
