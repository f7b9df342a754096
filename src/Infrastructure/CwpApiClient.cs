/*
 * Talks to the CWP admin API by POSTing form-encoded requests and turning each reply into either a
 * verdict kind or a typed answer. Each public method builds a CwpAccountForm that carries the
 * connection's API key and usually an action. It then calls SendAsync for verdict-only operations,
 * or PostAsync followed by Read for calls that parse a body. PostAsync is the one place that does
 * HTTP: it posts, lets access statuses through, reads a bounded body and flags access refusal and
 * a missing account. Read and SendAsync answer refusal first, then a missing account, and only
 * then parse the body.
 */
using System.Text;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Exceptions;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.Cwp.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Cwp.Domain;
using Renrelia.Hostpanel.Plugins.Cwp.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Cwp.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Cwp.Infrastructure.Enums;
using Renrelia.Hostpanel.Plugins.Cwp.Infrastructure.Json;
using Renrelia.Hostpanel.Plugins.Cwp.Infrastructure.Wire;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Cwp.Infrastructure;

/// <summary>The client for CWP's <c>/v1/</c> admin API.</summary>
internal sealed class CwpApiClient(IPanelTransport transport, PluginHttp http, ILogger logger) : ICwpApi
{
    /// <summary>
    /// The cap passed to ReadBoundedAsync: 8 × 1024 × 1024 = 8,388,608 bytes of reply body.
    /// </summary>
    private const int MaxBodyBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Sent as the form's timer field when a session URL is requested.
    /// </summary>
    private const int SessionTimerHours = 1;
    /// <summary>
    /// Passed to both the send and the bounded body read in PostAsync.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    /// <inheritdoc />
    public Task<CwpReplyKind> CreateAccountAsync(
        CwpConnection connection,
        CwpNewAccount account,
        CancellationToken ct)
    {
        var form = new CwpAccountForm
        {
            Key = connection.ApiKey,
            Action = CwpAction.Add,
            Domain = account.Domain,
            User = account.Username,
            Pass = account.Password,
            Package = account.Package,
            Email = account.Email,
            Inode = account.InodeLimit,
            LimitNproc = account.ProcessLimit,
            LimitNofile = account.OpenFileLimit,
            ServerIps = account.ServerIp,
            AutoSsl = account.AutoSsl,
            Backup = account.Backup,
        };

        // Fields left null here, such as an unset limit, are left out of the posted form, and
        // AutoSsl and Backup are sent only when true.
        return SendAsync(connection, CwpEndpoints.Account, form, ct);
    }

    /// <inheritdoc />
    public Task<CwpReplyKind> SuspendAccountAsync(
        CwpConnection connection,
        string username,
        CancellationToken ct)
    {
        return SendAsync(
            connection,
            CwpEndpoints.Account,
            new CwpAccountForm
            {
                Key = connection.ApiKey,
                Action = CwpAction.Suspend,
                User = username,
            },
            ct);
    }

    /// <inheritdoc />
    public Task<CwpReplyKind> UnsuspendAccountAsync(
        CwpConnection connection,
        string username,
        CancellationToken ct)
    {
        return SendAsync(
            connection,
            CwpEndpoints.Account,
            new CwpAccountForm
            {
                Key = connection.ApiKey,
                Action = CwpAction.Unsuspend,
                User = username,
            },
            ct);
    }

    /// <inheritdoc />
    public Task<CwpReplyKind> TerminateAccountAsync(
        CwpConnection connection,
        string username,
        CancellationToken ct)
    {
        return SendAsync(
            connection,
            CwpEndpoints.Account,
            new CwpAccountForm
            {
                Key = connection.ApiKey,
                Action = CwpAction.Delete,
                User = username,
            },
            ct);
    }

    /// <inheritdoc />
    public Task<CwpReplyKind> ChangePasswordAsync(
        CwpConnection connection,
        string username,
        string newPassword,
        CancellationToken ct)
    {
        // Uses the same update action as ChangePackageAsync, so only the ChangePassword endpoint
        // sets this request apart from a package change.
        return SendAsync(
            connection,
            CwpEndpoints.ChangePassword,
            new CwpAccountForm
            {
                Key = connection.ApiKey,
                Action = CwpAction.Update,
                User = username,
                Pass = newPassword,
            },
            ct);
    }

    /// <inheritdoc />
    public Task<CwpReplyKind> ChangePackageAsync(
        CwpConnection connection,
        string username,
        string package,
        CancellationToken ct)
    {
        return SendAsync(
            connection,
            CwpEndpoints.Account,
            new CwpAccountForm
            {
                Key = connection.ApiKey,
                Action = CwpAction.Update,
                User = username,
                Package = package,
            },
            ct);
    }

    /// <inheritdoc />
    public async Task<CwpAccountLookup> FindAccountAsync(
        CwpConnection connection,
        string username,
        CancellationToken ct)
    {
        // The username is sent to the panel as a filter, but the result is still matched locally
        // below.
        var list = await ReadAccountListAsync(connection, username, ct);

        // Refusal is checked before the missing-account flag because PostAsync never sets both on
        // one reply.
        if (list.AccessDenied)
        {
            return CwpAccountLookup.AccessDenied;
        }

        // The panel naming the user as nonexistent is not found.
        if (list.AccountMissing)
        {
            return CwpAccountLookup.NotFound;
        }

        // A null value means the reader returned nothing for the body, which is reported as
        // Unknown rather than NotFound.
        if (list.Value is null)
        {
            return CwpAccountLookup.Unknown;
        }

        // Matching ignores case, so a listed "Alice" satisfies a lookup for "alice"; a list that
        // lacks the user gives NotFound.
        var match = list.Value.FirstOrDefault(entry =>
            string.Equals(entry.User, username, StringComparison.OrdinalIgnoreCase));

        var lookup = match is null ? CwpAccountLookup.NotFound : CwpAccountLookup.Found(match);
        logger.LogDebug("CWP account lookup answered {Outcome}.", lookup.Outcome);
        return lookup;
    }

    /// <inheritdoc />
    public async Task<CwpAnswer<string>> CreateSessionUrlAsync(
        CwpConnection connection,
        string username,
        CancellationToken ct)
    {
        var form = new CwpAccountForm
        {
            Key = connection.ApiKey,
            Action = CwpAction.List,
            User = username,
            TimerHours = SessionTimerHours,
        };

        var reply = await PostAsync(connection, CwpEndpoints.UserSession, form, ct);
        // ReadUrl is called only when the reply is neither refused nor flagged as a missing
        // account.
        var answer = Read(reply, body => CwpSessionReader.ReadUrl(body, username));

        // Warns only when a readable reply produced no URL; refusal and a missing account are
        // already logged elsewhere or are expected outcomes.
        if (answer.Value is null && !answer.AccessDenied && !answer.AccountMissing)
        {
            logger.LogWarning(
                "CWP issued no session for the account; body length {Length}: {PanelMessage}",
                reply.Body.Length,
                CwpReplyReader.ReadErrorExcerpt(reply.Body, connection.ApiKey));
        }

        return answer;
    }

    /// <inheritdoc />
    public async Task<CwpAnswer<IReadOnlyList<CwpPackage>>> ListPackagesAsync(
        CwpConnection connection,
        CancellationToken ct)
    {
        var form = new CwpAccountForm { Key = connection.ApiKey, Action = CwpAction.List };
        var reply = await PostAsync(connection, CwpEndpoints.Packages, form, ct);
        var answer = Read(reply, CwpPackageListReader.Read);

        // A refused reply has no list to count, so nothing is logged for it here.
        if (!answer.AccessDenied)
        {
            // Count is null in the log when the reader returned no list.
            logger.LogDebug("CWP package list answered {Count} packages.", answer.Value?.Count);
        }

        return answer;
    }

    /// <inheritdoc />
    public async Task<CwpAnswer<CwpUsage>> ReadUsageAsync(
        CwpConnection connection,
        string username,
        CancellationToken ct)
    {
        var form = new CwpAccountForm { Key = connection.ApiKey, Action = CwpAction.List, User = username };
        var reply = await PostAsync(connection, CwpEndpoints.AccountDetail, form, ct);
        // This path does no logging of its own; refusal is logged in PostAsync.
        return Read(reply, CwpUsageReader.Read);
    }

    /// <inheritdoc />
    public Task<CwpReplyKind> TestConnectionAsync(CwpConnection connection, CancellationToken ct)
    {
        // Only the key is sent; no action is named.
        return SendAsync(connection, CwpEndpoints.TestConnection, new CwpAccountForm { Key = connection.ApiKey }, ct);
    }

    /// <inheritdoc />
    public Task<CwpAnswer<IReadOnlyList<CwpAccountDetail>>> ListAccountsAsync(
        CwpConnection connection,
        CancellationToken ct)
    {
        // A null username leaves the user field out of the form, so the request is for the whole
        // list.
        return ReadAccountListAsync(connection, username: null, ct);
    }

    private async Task<CwpAnswer<IReadOnlyList<CwpAccountDetail>>> ReadAccountListAsync(
        CwpConnection connection,
        string? username,
        CancellationToken ct)
    {
        var form = new CwpAccountForm { Key = connection.ApiKey, Action = CwpAction.List, User = username };
        var reply = await PostAsync(connection, CwpEndpoints.Account, form, ct);

        // This check only logs. Read still runs on the body afterwards. It is skipped for refusals
        // because that body is an access page, not a list.
        if (!reply.AccessRefused && !CwpAccountListReader.IsRecognised(reply.Body))
        {
            logger.LogWarning(
                "CWP answered the account list with something that is not a list; body length {Length}: {PanelMessage}",
                reply.Body.Length,
                CwpReplyReader.ReadSentenceExcerpt(reply.Body, connection.ApiKey));
        }

        var answer = Read(reply, CwpAccountListReader.Read);

        if (!answer.AccessDenied)
        {
            logger.LogDebug("CWP account list answered {Count} accounts.", answer.Value?.Count);
        }

        return answer;
    }

    /// <summary>Pairs a typed read of the body with the refusal and the missing account that read does not parse.</summary>
    private static CwpAnswer<T> Read<T>(CwpReply reply, Func<string, T> read)
        where T : class
    {
        // Checked first, so the read delegate never receives an access page.
        if (reply.AccessRefused)
        {
            return CwpAnswer<T>.Denied;
        }

        // A missing-account reply also bypasses the delegate, so each reader only ever sees an
        // ordinary payload.
        return reply.AccountMissing ? CwpAnswer<T>.Missing : CwpAnswer<T>.Of(read(reply.Body));
    }

    /// <summary>
    /// Performs a request whose outcome is a verdict pair rather than a body, resolving that pair to a kind.
    /// </summary>
    private async Task<CwpReplyKind> SendAsync(
        CwpConnection connection,
        string path,
        CwpAccountForm form,
        CancellationToken ct)
    {
        // Faults from PostAsync, including InvalidOperationException for a stream error or
        // timeout, are thrown from here and are not caught by the handler below.
        var reply = await PostAsync(connection, path, form, ct);

        if (reply.AccessRefused)
        {
            return CwpReplyKind.AccessDenied;
        }

        // Declared outside the try block so the value assigned inside it can be logged and
        // returned after it.
        CwpReplyKind kind;

        try
        {
            // The missing-account flag takes precedence over the body's verdict.
            kind = reply.AccountMissing ? CwpReplyKind.AccountMissing : CwpReplyReader.ReadKind(reply.Body);
        }
        catch (InvalidOperationException)
        {
            // A reply that carries no readable verdict is logged and answered as unreadable.
            logger.LogWarning(
                "CWP {Path} answered without a verdict; body length {Length}: {PanelMessage}",
                path,
                reply.Body.Length,
                CwpReplyReader.ReadSentenceExcerpt(reply.Body, connection.ApiKey));
            // Unreadable is returned instead of rethrowing, so callers always get a kind for a
            // reply that arrived.
            return CwpReplyKind.Unreadable;
        }

        logger.LogDebug("CWP {Path} answered {Kind}.", path, kind);
        return kind;
    }

    /// <summary>
    /// POSTs the form to one endpoint and answers the reply's body with its special cases already named.
    /// </summary>
    private async Task<CwpReply> PostAsync(
        CwpConnection connection,
        string path,
        CwpAccountForm form,
        CancellationToken ct)
    {
        // A client is created per request for the connection's server.
        var client = transport.CreateClient(connection.Server);
        // The API URL and path are joined as plain strings, with no separator added between them.
        var requestUri = new Uri(connection.ApiUrl + path);
        // Both the content and the request are disposed when the method returns, after the body
        // has been read.
        using var content = form.ToFormContent();
        using var request = new HttpRequestMessage(HttpMethod.Post, requestUri) { Content = content };

        try
        {
            using var response = await http.SendAsync(client, request, RequestTimeout, ct);
            // Called with the original request URI before the status or body is examined.
            PluginHttp.EnsureFinalHost(response, requestUri);

            // CWP signals a denial with a non-2xx status at some installations and not at others, so a
            // denial must reach the reader before the transport would convert the status into an
            // exception. Every other non-2xx status is an operational failure and still throws.
            if (!CwpReplyReader.IsAccessStatus(response.StatusCode))
            {
                // Throws HttpRequestException directly; that type is not a PluginHttpException, so
                // the catch below lets it through unchanged.
                response.EnsureSuccessStatusCode();
            }

            // The body is read even for an access status, so that the refusal check below can
            // inspect it.
            var raw = await http.ReadBoundedAsync(response, MaxBodyBytes, RequestTimeout, ct);
            // Decoded as UTF-8; with Encoding.UTF8's default fallback, invalid bytes become
            // replacement characters instead of throwing.
            var body = Encoding.UTF8.GetString(raw);

            // Refusal is decided from both the status and the body; the message returned is what
            // gets logged.
            if (CwpReplyReader.TryReadAccessRefusal(response.StatusCode, body, connection.ApiKey, out var message))
            {
                logger.LogWarning(
                    "CWP server {ServerId} refused the API key on {Endpoint} (HTTP {Status}): {PanelMessage}",
                    connection.Server.ServerId,
                    path,
                    (int)response.StatusCode,
                    message);
                // A refused reply never also reports a missing account.
                return new CwpReply(body, AccessRefused: true, AccountMissing: false);
            }

            // Missing accounts are detected from the body only, once refusal has been ruled out.
            return new CwpReply(body, AccessRefused: false, AccountMissing: CwpReplyReader.IsAccountMissing(body));
        }
        catch (PluginHttpException fault)
        {
            // Failure builds the exception and this line throws it. Only the fault's message
            // carries over.
            throw Failure(fault);
        }
    }

    /// <summary>
    /// Maps Status and Request faults to HttpRequestException and Stream and Timeout faults to
    /// InvalidOperationException. Any other fault value throws ArgumentOutOfRangeException from
    /// inside the switch instead of returning an exception.
    /// </summary>
    private static Exception Failure(PluginHttpException fault) => fault.Fault switch
    {
        PluginHttpFault.Status or PluginHttpFault.Request =>
            new HttpRequestException(fault.Message),
        PluginHttpFault.Stream or PluginHttpFault.Timeout =>
            new InvalidOperationException(fault.Message),
        _ => throw new ArgumentOutOfRangeException(nameof(fault), fault.Fault, "Unknown plugin HTTP fault."),
    };
}
