using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;

namespace LansaVio.Core.Alerts;

// Sends an alert as one plain-text e-mail to every recipient. The
// password is read fresh from its file on every attempt, so rotating it
// is just replacing the file.
public sealed class SmtpChannel : IAlertChannel
{
    /// <summary>
    /// One limit serves both the client's own Timeout and the linked cancellation deadline below,
    /// so either way the wait stops after 60 seconds.
    /// </summary>
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(60);

    private readonly SmtpSettings settings;
    private readonly TimeZoneInfo? zone;

    public SmtpChannel(string name, SmtpSettings settings, TimeZoneInfo? zone = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(settings);
        Name = name;
        this.settings = settings;
        this.zone = zone;
    }

    public string Name { get; }

    public async Task<AlertResult> SendAsync(AlertMessage message, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(message);
        NetworkCredential? credential = null;
        if (settings.Username is not null)
        {
            // Read fresh on every attempt, so rotating the password is
            // just replacing this file.
            string secret;
            try
            {
                // Only trailing CR and LF are trimmed, so spaces that belong to the password are
                // kept. A file holding nothing but a newline becomes empty and is refused below.
                secret = (await File.ReadAllTextAsync(settings.PasswordFile, token).ConfigureAwait(false))
                    .TrimEnd('\r', '\n');
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Non-retryable: a missing password does not fix itself.
                return AlertResult.Failed("PASSWORD_FILE");
            }
            if (secret.Length == 0)
            {
                return AlertResult.Failed("PASSWORD_FILE");
            }
            credential = new NetworkCredential(settings.Username, secret);
        }

        using MailMessage mail = new()
        {
            From = new MailAddress(settings.From),
            // Folding to one line is a security property here, not a
            // cosmetic one: a subject containing CRLF would otherwise
            // smuggle header lines of its own.
            Subject = AlertText.Clip(AlertText.OneLine(
                (settings.SubjectPrefix.Length > 0 ? settings.SubjectPrefix + " " : "")
                + AlertText.Line(message)), 250),
            Body = AlertText.Plain(message, zone),
            IsBodyHtml = false,
            BodyEncoding = Encoding.UTF8,
            SubjectEncoding = Encoding.UTF8,
        };
        // Each address is parsed when it is added, so a malformed entry throws here instead of
        // turning into a delivery result.
        foreach (string recipient in settings.To)
        {
            mail.To.Add(recipient);
        }
        // Tells every well-behaved auto-responder to stay silent.
        mail.Headers.Add("Auto-Submitted", "auto-generated");

        using SmtpClient client = new(settings.Host, settings.Port)
        {
            EnableSsl = settings.StartTls,
            DeliveryMethod = SmtpDeliveryMethod.Network,
            UseDefaultCredentials = false,
            Timeout = (int)SendTimeout.TotalMilliseconds,
        };
        if (credential is not null)
        {
            client.Credentials = credential;
        }

        using CancellationTokenSource deadline =
            CancellationTokenSource.CreateLinkedTokenSource(token);
        // The deadline is linked to the caller's token. A cancel from either one ends the send,
        // and the catch below tells the two apart.
        deadline.CancelAfter(SendTimeout);
        try
        {
            await client.SendMailAsync(mail, deadline.Token).ConfigureAwait(false);
            return AlertResult.Sent();
        }
        catch (SmtpFailedRecipientsException error)
        {
            // Retried only when every rejection is a transient 4xx; a
            // permanently rejected address stays rejected, so retrying
            // the list would never succeed.
            List<int> codes = error.InnerExceptions
                .Select(inner => (int)inner.StatusCode).ToList();
            // Each distinct code is listed once, in the order it first appears. For example,
            // rejections 450, 450 and 550 give SMTP_RECIPIENT_450_550.
            string detail = "SMTP_RECIPIENT_" + string.Join(
                "_", codes.Distinct().Select(
                    code => code.ToString(CultureInfo.InvariantCulture)));
            // An empty list of inner rejections counts as permanent.
            return codes.Count > 0 && codes.All(code => code is >= 400 and < 500)
                ? AlertResult.Retry(detail)
                : AlertResult.Failed(detail);
        }
        catch (SmtpFailedRecipientException error)
        {
            int code = (int)error.StatusCode;
            string detail = "SMTP_RECIPIENT_" + code.ToString(CultureInfo.InvariantCulture);
            return code is >= 400 and < 500
                ? AlertResult.Retry(detail)
                : AlertResult.Failed(detail);
        }
        catch (SmtpException error)
        {
            return Classify(error);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return AlertResult.Retry("SMTP_TIMEOUT");
        }
        catch (Exception error) when (error is IOException or SocketException)
        {
            return AlertResult.Retry("SMTP_CONNECTION");
        }
    }

    private static AlertResult Classify(SmtpException exception)
    {
        int code = (int)exception.StatusCode;
        // GeneralFailure is checked before the numeric range, because its code would otherwise
        // fall outside both ranges and always be retried.
        if (exception.StatusCode == SmtpStatusCode.GeneralFailure)
        {
            // The framework reports several very different conditions
            // as GeneralFailure; what they mean is in the inner
            // exception, which must be unwound to, not read from the
            // outer message.
            if (Inner<AuthenticationException>(exception))
            {
                return AlertResult.Failed("SMTP_TLS");
            }
            // A socket or IO error anywhere in the inner chain means the connection failed, which
            // is treated as transient. A TLS authentication failure is permanent and is checked
            // first.
            if (Inner<SocketException>(exception) || Inner<IOException>(exception))
            {
                return AlertResult.Retry("SMTP_CONNECTION");
            }
            // The framework message is folded to one line and clipped to 160 characters so it
            // cannot break a single-line detail.
            return AlertResult.Retry("SMTP_ERROR: "
                + AlertText.Clip(AlertText.OneLine(exception.Message), 160));
        }
        string detail = "SMTP_" + code.ToString(CultureInfo.InvariantCulture);
        // Only a permanent 5xx is terminal: a 4xx is a transient
        // server state, and retrying it is the whole point of
        // keeping the alert.
        return code is >= 500 and < 600 ? AlertResult.Failed(detail) : AlertResult.Retry(detail);
    }

    /// <summary>
    /// Walks the whole InnerException chain, not only the first level. The outer exception itself
    /// is never tested.
    /// </summary>
    private static bool Inner<T>(Exception exception) where T : Exception
    {
        for (Exception? cause = exception.InnerException;
             cause is not null;
             cause = cause.InnerException)
        {
            if (cause is T)
            {
                return true;
            }
        }
        return false;
    }
}
