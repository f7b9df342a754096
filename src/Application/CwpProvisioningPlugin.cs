/*
 * Connects the host's provisioning calls to a CWP server: creating accounts, suspending and
 * unsuspending them, terminating them, changing packages and passwords, sign-in links, usage,
 * login details, listing packages and accounts, and a connection test. Most account calls follow
 * the same path. The service's stored reference becomes a username, Connect turns the server
 * record into a CwpConnection, and one request goes out through the ICwpApi client built in the
 * constructor. An accepted reply maps straight to success. Other unclear replies are settled by
 * reading the account back with FindAccountAsync, and AfterRefusalAsync shares that step for the
 * action calls.
 */
using System.Globalization;
using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.Cwp.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Cwp.Domain;
using Renrelia.Hostpanel.Plugins.Cwp.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Cwp.Infrastructure;
using Renrelia.Hostpanel.Plugins.Cwp.Infrastructure.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Cwp.Application;

/// <summary>
/// Drives one CWP Pro server through the host's panel.
/// </summary>
public sealed class CwpProvisioningPlugin : ProvisioningProviderBase,
    IProvisioningPanelLoginPlugin, IProvisioningPanelPackagesPlugin, IProvisioningPanelAccountPlugin
{
    /// <summary>
    /// Passed to the base constructor as this provider's id.
    /// </summary>
    public const string PluginId = "cwp";

    /// <summary>
    /// Message for the exception raised when an account lookup ends in an outcome that no switch in
    /// this class handles.
    /// </summary>
    private const string UnknownState = "The state of the account on the panel could not be established.";
    /// <summary>
    /// Message for the exception Connect raises when the server record has no API key.
    /// </summary>
    private const string NoApiKey = "The server has no API key saved.";

    /// <summary>
    /// Number of accounts returned per ListAccountsAsync page. The page cursor is a plain offset
    /// into the full list.
    /// </summary>
    private const int ListPageSize = 50;

    /// <summary>
    /// All panel traffic goes through this client. It is built in the constructor from the injected
    /// transport rather than injected itself.
    /// </summary>
    private readonly ICwpApi _api;
    private readonly ILogger<CwpProvisioningPlugin> _logger;
    /// <summary>
    /// The system clock. It is shared by the HTTP helper and by the timestamp stamped on usage
    /// readings.
    /// </summary>
    private readonly TimeProvider _time;

    /// <summary>
    /// Configuration and logger go to the base class, which serves GetConfig. The transport is
    /// wrapped into the CWP client.
    /// </summary>
    public CwpProvisioningPlugin(IConfiguration configuration, ILogger<CwpProvisioningPlugin> logger, IPanelTransport transport)
        : base(PluginId, configuration, logger)
    {
        _logger = logger;
        _time = TimeProvider.System;
        // The HTTP helper gets the same time provider as the rest of the class, so one clock is in
        // use throughout.
        _api = new CwpApiClient(transport, new PluginHttp(_time), logger);
    }

    /// <summary>
    /// Puts the client's account on the panel. When the create is not accepted it reads
    /// the account, because CWP answers a repeated create with the same answer it
    /// gives a refusal and the two look the same on the wire.
    /// </summary>
    public async Task<PanelCreateResult> CreateAccountAsync(PanelCreateAccountContext context, CancellationToken ct)
    {
        // Checked before Connect, so a reseller request is refused even for a server with no saved
        // key, and nothing is sent to the panel.
        if (context.Level == PanelAccountLevel.Reseller)
        {
            _logger.LogWarning("CWP does not create reseller accounts; refused for service {ServiceId}.", context.Service.ServiceId);
            return PanelCreateResult.Refused(PanelRefusalReason.RejectedByPanel);
        }

        // Connect throws when no API key is saved. It returns null when the saved host name or
        // port cannot form an address, and that case becomes a refusal here.
        var connection = Connect(context.Server);
        if (connection is null)
        {
            return PanelCreateResult.Refused(PanelRefusalReason.RejectedByPanel);
        }

        // This check runs after Connect, so a missing key still ends in Connect's exception before
        // the email or IP address is looked at.
        if (string.IsNullOrWhiteSpace(context.Client.Email) || string.IsNullOrWhiteSpace(context.Server.IpAddress))
        {
            _logger.LogWarning("CWP create for service {ServiceId} needs the client's email and the server's IP address.", context.Service.ServiceId);
            return PanelCreateResult.Refused(PanelRefusalReason.RejectedByPanel);
        }

        // Inode, process and open-file limits and the two on/off switches come from plugin
        // configuration through CwpAccountDefaults. The process and open-file limits fall back to
        // the named defaults. The package name is sent as it stands.
        var account = new CwpNewAccount(
            context.DomainName,
            context.Username,
            context.Password,
            context.Package.Name,
            context.Client.Email!,
            CwpAccountDefaults.InodeLimit(GetConfig(CwpConfigKeys.InodeLimit)),
            CwpAccountDefaults.Limit(GetConfig(CwpConfigKeys.ProcessLimit), CwpAccountDefaults.DefaultProcessLimit),
            CwpAccountDefaults.Limit(GetConfig(CwpConfigKeys.OpenFileLimit), CwpAccountDefaults.DefaultOpenFileLimit),
            context.Server.IpAddress!,
            CwpAccountDefaults.Switch(GetConfig(CwpConfigKeys.AutoSslOnCreate)),
            CwpAccountDefaults.Switch(GetConfig(CwpConfigKeys.BackupOnCreate)));

        var reply = await _api.CreateAccountAsync(connection, account, ct);
        // Only an accepted reply counts as a fresh create. The panel's user URL is returned so the
        // client has somewhere to sign in.
        if (reply == CwpReplyKind.Accepted)
        {
            _logger.LogInformation("CWP account created for service {ServiceId}.", context.Service.ServiceId);
            return PanelCreateResult.Created(context.Username, connection.UserPanelUrl);
        }
        // A credentials refusal is final. Reading the account with the same key would be refused
        // too, so no lookup is made.
        if (reply == CwpReplyKind.AccessDenied)
        {
            return PanelCreateResult.Refused(PanelRefusalReason.CredentialsRejected);
        }

        // Anything else may still have built the account: the create runs the setup
        // script, which does real work before it can fail. Read the account to tell a
        // refusal from an account left behind.
        var existing = await _api.FindAccountAsync(connection, context.Username, ct);
        // Found, NotFound and AccessDenied are handled. Any other outcome drops through to the
        // UnknownState exception below.
        switch (existing.Outcome)
        {
            case CwpLookupOutcome.Found:
                _logger.LogInformation("CWP account for service {ServiceId} already exists.", context.Service.ServiceId);
                var detail = existing.Account!;
                // Reports the domain the panel holds for the account, which need not match the
                // domain asked for in the context.
                return PanelCreateResult.AlreadyExists(context.Username, detail.ReportedDomain, connection.UserPanelUrl);
            case CwpLookupOutcome.NotFound:
                _logger.LogWarning("CWP create was refused for service {ServiceId}.", context.Service.ServiceId);
                return PanelCreateResult.Refused(PanelRefusalReason.RejectedByPanel);
            case CwpLookupOutcome.AccessDenied:
                return PanelCreateResult.Refused(PanelRefusalReason.CredentialsRejected);
        }

        throw new InvalidOperationException(UnknownState);
    }

    /// <summary>
    /// Suspends the account named by the service's reference. A service with no reference reports
    /// NotFound, and an unusable address reports a panel refusal.
    /// </summary>
    public async Task<PanelActionResult> SuspendAccountAsync(PanelSuspendContext context, CancellationToken ct)
    {
        var username = Reference(context.Service);
        if (username is null)
        {
            return PanelActionResult.NotFound();
        }

        var connection = Connect(context.Server);
        if (connection is null)
        {
            return PanelActionResult.Refused(PanelRefusalReason.RejectedByPanel);
        }

        var reply = await _api.SuspendAccountAsync(connection, username, ct);
        if (reply == CwpReplyKind.Accepted)
        {
            _logger.LogInformation("CWP account suspended for service {ServiceId}.", context.Service.ServiceId);
            return PanelActionResult.Done();
        }

        // A missing account reports NotFound. An account found already suspended counts as
        // AlreadyDone. An account found still active means the suspend really was refused.
        return await AfterRefusalAsync(CwpOperation.Suspend, context.Service, reply, connection, username,
            PanelActionResult.NotFound(),
            account => account.Suspended ? PanelActionResult.AlreadyDone() : null,
            ct);
    }

    /// <summary>
    /// Lifts a suspension, following the same path as SuspendAccountAsync with the account check
    /// reversed.
    /// </summary>
    public async Task<PanelActionResult> UnsuspendAccountAsync(PanelAccountContext context, CancellationToken ct)
    {
        var username = Reference(context.Service);
        if (username is null)
        {
            return PanelActionResult.NotFound();
        }

        var connection = Connect(context.Server);
        if (connection is null)
        {
            return PanelActionResult.Refused(PanelRefusalReason.RejectedByPanel);
        }

        var reply = await _api.UnsuspendAccountAsync(connection, username, ct);
        if (reply == CwpReplyKind.Accepted)
        {
            _logger.LogInformation("CWP account unsuspended for service {ServiceId}.", context.Service.ServiceId);
            return PanelActionResult.Done();
        }

        // The check is reversed from the suspend: an account that is no longer suspended counts as
        // AlreadyDone, and one still suspended is a refusal.
        return await AfterRefusalAsync(CwpOperation.Unsuspend, context.Service, reply, connection, username,
            PanelActionResult.NotFound(),
            account => account.Suspended ? null : PanelActionResult.AlreadyDone(),
            ct);
    }

    /// <summary>
    /// Removes the account. Unlike the other actions, an account that cannot be found counts as the
    /// goal already reached.
    /// </summary>
    public async Task<PanelActionResult> TerminateAccountAsync(PanelTerminateContext context, CancellationToken ct)
    {
        var username = Reference(context.Service);
        if (username is null)
        {
            // There is no account to remove, and the service is ending either way.
            return PanelActionResult.AlreadyDone();
        }

        var connection = Connect(context.Server);
        if (connection is null)
        {
            return PanelActionResult.Refused(PanelRefusalReason.RejectedByPanel);
        }

        var reply = await _api.TerminateAccountAsync(connection, username, ct);
        if (reply == CwpReplyKind.Accepted)
        {
            _logger.LogInformation("CWP account terminated for service {ServiceId}.", context.Service.ServiceId);
            return PanelActionResult.Done();
        }

        // A missing account counts as AlreadyDone. An account still present after a non-accepted
        // reply is always a refusal, because whenPresent never returns a result.
        return await AfterRefusalAsync(CwpOperation.Terminate, context.Service, reply, connection, username,
            PanelActionResult.AlreadyDone(),
            _ => null,
            ct);
    }

    /// <summary>
    /// Moves the account to the package named in the context. Anything other than an accepted reply
    /// is settled by checking the package the panel reports.
    /// </summary>
    public async Task<PanelActionResult> ChangePackageAsync(PanelChangePackageContext context, CancellationToken ct)
    {
        var username = Reference(context.Service);
        if (username is null)
        {
            return PanelActionResult.NotFound();
        }

        var connection = Connect(context.Server);
        if (connection is null)
        {
            return PanelActionResult.Refused(PanelRefusalReason.RejectedByPanel);
        }

        var reply = await _api.ChangePackageAsync(connection, username, context.Package.Name, ct);
        if (reply == CwpReplyKind.Accepted)
        {
            _logger.LogInformation("CWP package changed for service {ServiceId}.", context.Service.ServiceId);
            return PanelActionResult.Done();
        }

        // The package names are compared ignoring case, so a panel reporting "basic" when "Basic"
        // was asked for is taken as already applied. Any other name means the change was refused.
        return await AfterRefusalAsync(CwpOperation.ChangePackage, context.Service, reply, connection, username,
            PanelActionResult.NotFound(),
            account => string.Equals(account.Package, context.Package.Name, StringComparison.OrdinalIgnoreCase)
                ? PanelActionResult.AlreadyDone()
                : null,
            ct);
    }

    /// <summary>
    /// Sets a new password. A password cannot be seen by reading the account, so a found account
    /// after a non-accepted reply is always a refusal.
    /// </summary>
    public async Task<PanelActionResult> ChangePasswordAsync(PanelChangePasswordContext context, CancellationToken ct)
    {
        var username = Reference(context.Service);
        if (username is null)
        {
            return PanelActionResult.NotFound();
        }

        var connection = Connect(context.Server);
        if (connection is null)
        {
            return PanelActionResult.Refused(PanelRefusalReason.RejectedByPanel);
        }

        var reply = await _api.ChangePasswordAsync(connection, username, context.NewPassword, ct);
        if (reply == CwpReplyKind.Accepted)
        {
            _logger.LogInformation("CWP password changed for service {ServiceId}.", context.Service.ServiceId);
            return PanelActionResult.Done();
        }

        return await AfterRefusalAsync(CwpOperation.ChangePassword, context.Service, reply, connection, username,
            PanelActionResult.NotFound(),
            _ => null,
            ct);
    }

    /// <summary>
    /// Asks the panel for a one-time sign-in URL for the account and only passes on one that points
    /// at this server.
    /// </summary>
    public async Task<PanelSsoResult> CreateSsoLinkAsync(PanelSsoContext context, CancellationToken ct)
    {
        var username = Reference(context.Service);
        if (username is null)
        {
            return PanelSsoResult.NotFound();
        }

        var connection = Connect(context.Server);
        if (connection is null)
        {
            return PanelSsoResult.Refused(PanelRefusalReason.RejectedByPanel);
        }

        // The answer carries two flags, one for a credentials refusal and one for a missing
        // account, and a URL that may be null. The flags are checked before the URL.
        var link = await _api.CreateSessionUrlAsync(connection, username, ct);
        if (link.AccessDenied)
        {
            return PanelSsoResult.Refused(PanelRefusalReason.CredentialsRejected);
        }
        if (link.AccountMissing)
        {
            return PanelSsoResult.NotFound();
        }

        var url = link.Value;
        if (url is not null)
        {
            // The URL is checked against the server's saved host name and IP address before it is
            // given to the client.
            if (CwpAddress.IsOwnSessionUrl(url, context.Server.Hostname, context.Server.IpAddress))
            {
                return PanelSsoResult.Issued(url);
            }

            // Handing the client somewhere the panel did not name is not a sign-in.
            _logger.LogWarning("CWP returned a sign-in link on another host for service {ServiceId}.", context.Service.ServiceId);
            return PanelSsoResult.Refused(PanelRefusalReason.RejectedByPanel);
        }

        // No link and no refusal means the account was not read; the exchange cannot
        // tell a missing account from a misdirected answer on its own.
        var existing = await _api.FindAccountAsync(connection, username, ct);
        // Found here means the account exists but the panel gave no link, which is treated as the
        // panel refusing the request.
        switch (existing.Outcome)
        {
            case CwpLookupOutcome.NotFound:
                return PanelSsoResult.NotFound();
            case CwpLookupOutcome.Found:
                _logger.LogWarning("CWP issued no sign-in link for service {ServiceId}.", context.Service.ServiceId);
                return PanelSsoResult.Refused(PanelRefusalReason.RejectedByPanel);
            case CwpLookupOutcome.AccessDenied:
                return PanelSsoResult.Refused(PanelRefusalReason.CredentialsRejected);
        }

        throw new InvalidOperationException(UnknownState);
    }

    /// <summary>
    /// Reads disk, bandwidth, mailbox, database and domain usage and limits for the account.
    /// </summary>
    public async Task<PanelUsageResult> GetUsageAsync(PanelAccountContext context, CancellationToken ct)
    {
        var username = Reference(context.Service);
        if (username is null)
        {
            return PanelUsageResult.NotFound();
        }

        var connection = Connect(context.Server);
        if (connection is null)
        {
            return PanelUsageResult.Refused(PanelRefusalReason.RejectedByPanel);
        }

        var answer = await _api.ReadUsageAsync(connection, username, ct);
        if (answer.AccessDenied)
        {
            return PanelUsageResult.Refused(PanelRefusalReason.CredentialsRejected);
        }
        if (answer.AccountMissing)
        {
            return PanelUsageResult.NotFound();
        }

        var usage = answer.Value;
        if (usage is not null)
        {
            // The reading is stamped with the current UTC time from the shared clock when it is
            // built, not with a time reported by the panel.
            return PanelUsageResult.Read(new PanelUsage(
                usage.DiskUsedBytes, usage.DiskLimitBytes, usage.BandwidthUsedBytes, usage.BandwidthLimitBytes, _time.GetUtcNow())
            {
                MailboxesUsed = usage.MailboxesUsed,
                MailboxesLimit = usage.MailboxesLimit,
                DatabasesUsed = usage.DatabasesUsed,
                DatabasesLimit = usage.DatabasesLimit,
                DomainsUsed = usage.DomainsUsed,
                DomainsLimit = usage.DomainsLimit
            });
        }

        // A blank account answer may mean the account is gone, or that the panel
        // handed back something that is not its account. Only the account holds the
        // difference, so read it.
        var existing = await _api.FindAccountAsync(connection, username, ct);
        // Only NotFound and AccessDenied are handled here. Any other outcome, Found included, ends
        // in the UnknownState exception.
        switch (existing.Outcome)
        {
            case CwpLookupOutcome.NotFound:
                return PanelUsageResult.NotFound();
            case CwpLookupOutcome.AccessDenied:
                return PanelUsageResult.Refused(PanelRefusalReason.CredentialsRejected);
        }

        throw new InvalidOperationException(UnknownState);
    }

    /// <inheritdoc />
    public async Task<ValueResult<PanelLoginDetails, PanelRefusalReason>> GetLoginDetailsAsync(PanelAccountContext context, CancellationToken ct)
    {
        // Builds login details from a single account read. No separate login username is given,
        // and the IP address comes from the saved server record rather than from the panel.
        var username = Reference(context.Service);
        if (username is null)
        {
            return ValueResult<PanelLoginDetails, PanelRefusalReason>.NotFound();
        }

        var connection = Connect(context.Server);
        if (connection is null)
        {
            return ValueResult<PanelLoginDetails, PanelRefusalReason>.Refused(PanelRefusalReason.RejectedByPanel);
        }

        var existing = await _api.FindAccountAsync(connection, username, ct);
        switch (existing.Outcome)
        {
            case CwpLookupOutcome.Found:
                var detail = existing.Account!;
                return ValueResult<PanelLoginDetails, PanelRefusalReason>.Done(new PanelLoginDetails(
                    username, LoginUsername: null, detail.ReportedDomain, context.Server.IpAddress, connection.UserPanelUrl));
            case CwpLookupOutcome.NotFound:
                return ValueResult<PanelLoginDetails, PanelRefusalReason>.NotFound();
            case CwpLookupOutcome.AccessDenied:
                return ValueResult<PanelLoginDetails, PanelRefusalReason>.Refused(PanelRefusalReason.CredentialsRejected);
        }

        throw new InvalidOperationException(UnknownState);
    }

    /// <inheritdoc />
    public async Task<ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason>> ListPackagesAsync(PanelListPackagesContext context, CancellationToken ct)
    {
        // Needs no service reference because the package list belongs to the server, not to one
        // account.
        var connection = Connect(context.Server);
        if (connection is null)
        {
            return ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason>.Refused(PanelRefusalReason.RejectedByPanel);
        }

        var answer = await _api.ListPackagesAsync(connection, ct);
        var packages = answer.Value;
        // A null list with the credentials flag set is a key problem. A null list without it is
        // logged and passed on as a panel refusal.
        if (packages is null)
        {
            if (!answer.AccessDenied)
            {
                _logger.LogWarning("CWP refused the package list for server {ServerId}.", context.Server.ServerId);
                return ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason>.Refused(PanelRefusalReason.RejectedByPanel);
            }
            return ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason>.Refused(PanelRefusalReason.CredentialsRejected);
        }

        // Each CWP package becomes a host package with the same quotas. The list is materialised
        // before it is returned.
        return ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason>.Done(packages.Select(package =>
            new PanelPackageDetails(package.Name, DiskQuotaBytes: package.DiskLimitBytes, BandwidthQuotaBytes: package.BandwidthLimitBytes,
                MailboxesQuota: package.MailboxesLimit, DatabasesQuota: package.DatabasesLimit, DomainsQuota: package.DomainsLimit)).ToList());
    }

    /// <summary>
    /// Checks the saved key and address and makes one test call. On success it also reports how
    /// many accounts the panel holds.
    /// </summary>
    public async Task<PanelConnectionTestResult> TestConnectionAsync(PanelTestConnectionContext context, CancellationToken ct)
    {
        var server = context.Server;
        // Checked here, before the try block, so a missing key reports NotConfigured. Otherwise
        // Connect's exception would be caught below and reported as Unreachable.
        if (CwpApiKey.Of(server) is null)
        {
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.NotConfigured);
        }

        try
        {
            var connection = Connect(server);
            if (connection is null)
            {
                return PanelConnectionTestResult.Failed(PanelConnectionOutcome.NotConfigured);
            }

            var reply = await _api.TestConnectionAsync(connection, ct);
            // A reply that could not be read at all means the panel did not answer as CWP, so the
            // server is reported as unreachable rather than as a key problem.
            if (reply == CwpReplyKind.Unreadable)
            {
                return PanelConnectionTestResult.Failed(PanelConnectionOutcome.Unreachable);
            }

            if (reply == CwpReplyKind.Accepted)
            {
                // Listing the accounts is a read the key is already allowed to make.
                return PanelConnectionTestResult.Connected(accountsUsed: await CountAccountsAsync(connection, ct));
            }

            // Replies other than accepted, unreadable or a credentials refusal are logged, but
            // every one of them reports AuthenticationFailed.
            if (reply != CwpReplyKind.AccessDenied)
            {
                _logger.LogWarning("CWP refused the connection test for server {ServerId}.", server.ServerId);
            }
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.AuthenticationFailed);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // The filter lets exceptions raised after cancellation propagate. Any other failure,
            // including Connect's or CountAccountsAsync's, is logged by type name only and
            // reported as Unreachable.
            _logger.LogWarning("CWP connection test failed for server {ServerId} ({ErrorType}).", server.ServerId, ex.GetType().Name);
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.Unreachable);
        }
    }

    /// <inheritdoc />
    public async Task<PanelAccountListResult> ListAccountsAsync(PanelListAccountsContext context, CancellationToken ct)
    {
        // The reseller level is refused before any connection is made.
        if (context.Level == PanelAccountLevel.Reseller)
        {
            // CWP keeps no reseller list, so there is nothing to walk.
            _logger.LogWarning("CWP does not list reseller accounts for server {ServerId}.", context.Server.ServerId);
            return PanelAccountListResult.Refused(PanelRefusalReason.RejectedByPanel);
        }

        var connection = Connect(context.Server);
        if (connection is null)
        {
            return PanelAccountListResult.Refused(PanelRefusalReason.RejectedByPanel);
        }

        var answer = await _api.ListAccountsAsync(connection, ct);
        if (answer.AccessDenied)
        {
            return PanelAccountListResult.Refused(PanelRefusalReason.CredentialsRejected);
        }

        // A null list without the credentials flag is logged and reported as a panel refusal.
        var accounts = answer.Value;
        if (accounts is null)
        {
            _logger.LogWarning("CWP refused the account list for server {ServerId}.", context.Server.ServerId);
            return PanelAccountListResult.Refused(PanelRefusalReason.RejectedByPanel);
        }

        // The cursor must be plain digits. A null, empty, signed, spaced or too-large cursor
        // parses to nothing and the walk restarts at 0.
        var offset = int.TryParse(context.Cursor, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;

        // The full list is fetched on every call and sliced here. Each account's own User field
        // becomes its reference. For example, with 120 accounts and cursor "50", the page holds
        // accounts 50 to 99.
        var page = accounts.Skip(offset).Take(ListPageSize)
            .Select(account => ToPanelAccount(account, account.User, connection))
            .ToList();
        // Continuing the example, next is 50 + 50 = 100, which is below 120, so the cursor
        // returned is "100". The following call gets 20 accounts, next becomes 120, and the null
        // cursor ends the walk.
        var next = offset + page.Count;

        // An offset past the end yields an empty page whose next value is not below the count, so
        // no cursor is returned.
        return PanelAccountListResult.Page(page, next < accounts.Count ? next.ToString(CultureInfo.InvariantCulture) : null);
    }

    /// <inheritdoc />
    public async Task<ValueResult<PanelAccount, PanelRefusalReason>> GetAccountAsync(PanelAccountContext context, CancellationToken ct)
    {
        // Reads one account by the stored reference and maps it with the same shape the account
        // list uses.
        var username = Reference(context.Service);
        if (username is null)
        {
            return ValueResult<PanelAccount, PanelRefusalReason>.NotFound();
        }

        var connection = Connect(context.Server);
        if (connection is null)
        {
            return ValueResult<PanelAccount, PanelRefusalReason>.Refused(PanelRefusalReason.RejectedByPanel);
        }

        var existing = await _api.FindAccountAsync(connection, username, ct);
        switch (existing.Outcome)
        {
            case CwpLookupOutcome.Found:
                return ValueResult<PanelAccount, PanelRefusalReason>.Done(ToPanelAccount(existing.Account!, username, connection));
            case CwpLookupOutcome.NotFound:
                return ValueResult<PanelAccount, PanelRefusalReason>.NotFound();
            case CwpLookupOutcome.AccessDenied:
                return ValueResult<PanelAccount, PanelRefusalReason>.Refused(PanelRefusalReason.CredentialsRejected);
        }

        // A refusal here is one CWP gave for a reason that is not about the account, so
        // it is passed along rather than called "no account".
        _logger.LogWarning("CWP refused the account read for service {ServiceId}.", context.Service.ServiceId);
        // Reached for lookup outcomes other than the three handled above, which here become a
        // logged panel refusal rather than an exception.
        return ValueResult<PanelAccount, PanelRefusalReason>.Refused(PanelRefusalReason.RejectedByPanel);
    }

    /// <summary>
    /// How many accounts the panel holds, to say what one connection carries.
    /// </summary>
    private async Task<int?> CountAccountsAsync(CwpConnection connection, CancellationToken ct)
    {
        try
        {
            var answer = await _api.ListAccountsAsync(connection, ct);
            return answer.Value?.Count;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The API and user panel addresses and the key saved for the server. A saved host
    /// name that does not make an address is treated as a server that cannot be reached.
    /// </summary>
    private CwpConnection? Connect(PanelServerConnection server)
    {
        // A missing key throws rather than returning null, so callers see it as an exception, not
        // as a refusal.
        var key = CwpApiKey.Of(server) ?? throw new InvalidOperationException(NoApiKey);
        // The user panel port comes from plugin configuration through CwpAddress.
        var port = CwpAddress.UserPanelPort(GetConfig(CwpConfigKeys.UserPanelPort));

        try
        {
            // The API address uses the saved server record with CWP's default API port as its
            // fallback.
            var api = server.BaseUrl(CwpAddress.DefaultApiPort)!;
            // The user panel address is built from a copy of the server record with the configured
            // port and SSL forced on. The saved record itself is left unchanged.
            var userPanel = (server with { Port = port, UseSsl = true }).BaseUrl(port)!;
            return new CwpConnection(api, key, userPanel, server);
        }
        catch (ArgumentException)
        {
            // Deleting a provisioning server does not touch the hosting accounts that
            // still belong to the client, so a saved address that has gone missing
            // would otherwise end every call made for any of those accounts.
            _logger.LogWarning("CWP server {ServerId} has a saved host name or port that cannot make an address.", server.ServerId);
            // A null connection makes each caller return a refusal instead of throwing.
            return null;
        }
    }

    /// <summary>
    /// The reference is passed in separately. Listing uses the account's own User field, while a
    /// single read uses the stored username.
    /// </summary>
    private static PanelAccount ToPanelAccount(CwpAccountDetail account, string reference, CwpConnection connection) =>
        new(reference, account.ReportedDomain,
            account.Suspended ? PanelAccountStatus.Suspended : PanelAccountStatus.Active, account.Package,
            connection.UserPanelUrl)
        {
            IpAddress = account.IpAddress
        };

    /// <summary>
    /// The user name Hostpanel keeps with the service, or none when it was never kept.
    /// </summary>
    private static string? Reference(PanelService service) =>
        string.IsNullOrWhiteSpace(service.ProvisioningRef) ? null : service.ProvisioningRef;

    /// <summary>
    /// CWP answers a refusal and an account left behind with the same page, so a lost
    /// connection or a page that says neither is settled by reading the account.
    /// </summary>
    private async Task<PanelActionResult> AfterRefusalAsync(
        CwpOperation operation,
        PanelService service,
        CwpReplyKind reply,
        CwpConnection connection,
        string username,
        PanelActionResult whenAbsent,
        Func<CwpAccountDetail, PanelActionResult?> whenPresent,
        CancellationToken ct)
    {
        // A credentials refusal is returned first, and no account read is made because the same
        // key would be refused.
        if (reply == CwpReplyKind.AccessDenied)
        {
            return PanelActionResult.Refused(PanelRefusalReason.CredentialsRejected);
        }
        // A reply that already says the account is missing is trusted without a second read.
        if (reply == CwpReplyKind.AccountMissing)
        {
            return whenAbsent;
        }

        // Any other reply is settled by reading the account with the same connection.
        var existing = await _api.FindAccountAsync(connection, username, ct);
        switch (existing.Outcome)
        {
            case CwpLookupOutcome.NotFound:
                return whenAbsent;
            case CwpLookupOutcome.Found:
                // whenPresent decides whether the account already shows the wanted change. A null
                // result means it does not, so the reply is taken as a real refusal.
                var handled = whenPresent(existing.Account!);
                if (handled is not null)
                {
                    _logger.LogInformation("CWP {Operation} for service {ServiceId} was already applied.", operation, service.ServiceId);
                    return handled;
                }

                _logger.LogWarning("CWP {Operation} was refused for service {ServiceId}.", operation, service.ServiceId);
                return PanelActionResult.Refused(PanelRefusalReason.RejectedByPanel);
            case CwpLookupOutcome.AccessDenied:
                return PanelActionResult.Refused(PanelRefusalReason.CredentialsRejected);
        }

        // Lookup outcomes outside the three handled above end here.
        throw new InvalidOperationException(UnknownState);
    }
}
