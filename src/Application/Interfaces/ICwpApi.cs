/*
 * Declares the asynchronous calls the plugin makes to a CWP server. Each call takes the target
 * connection and a cancellation token, so every request names its server explicitly. Write
 * operations report a CwpReplyKind verdict, while reads wrap their data in CwpAnswer or
 * CwpAccountLookup.
 */
using Renrelia.Hostpanel.Plugins.Cwp.Domain;
using Renrelia.Hostpanel.Plugins.Cwp.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Cwp.Application.Interfaces;

/// <summary>The CWP API operations the plugin uses. Every operation returns a
/// <see cref="CwpReplyKind"/>; read outcomes are domain records.</summary>
public interface ICwpApi
{
    /// <summary>
    /// As with every write here, an Unreadable verdict leaves the outcome unknown and is never to
    /// be read as success.
    /// </summary>
    Task<CwpReplyKind> CreateAccountAsync(CwpConnection connection, CwpNewAccount account, CancellationToken ct);

    Task<CwpReplyKind> SuspendAccountAsync(CwpConnection connection, string username, CancellationToken ct);

    Task<CwpReplyKind> UnsuspendAccountAsync(CwpConnection connection, string username, CancellationToken ct);

    Task<CwpReplyKind> TerminateAccountAsync(CwpConnection connection, string username, CancellationToken ct);

    Task<CwpReplyKind> ChangePasswordAsync(
        CwpConnection connection, string username, string newPassword, CancellationToken ct);

    Task<CwpReplyKind> ChangePackageAsync(
        CwpConnection connection, string username, string package, CancellationToken ct);

    /// <summary>
    /// Unlike the writes, lookup answers with its own record type rather than a CwpReplyKind.
    /// </summary>
    Task<CwpAccountLookup> FindAccountAsync(CwpConnection connection, string username, CancellationToken ct);

    /// <summary>User panel login URL.</summary>
    Task<CwpAnswer<string>> CreateSessionUrlAsync(CwpConnection connection, string username, CancellationToken ct);

    Task<CwpAnswer<IReadOnlyList<CwpPackage>>> ListPackagesAsync(CwpConnection connection, CancellationToken ct);

    Task<CwpAnswer<CwpUsage>> ReadUsageAsync(CwpConnection connection, string username, CancellationToken ct);

    Task<CwpAnswer<IReadOnlyList<CwpAccountDetail>>> ListAccountsAsync(CwpConnection connection, CancellationToken ct);

    Task<CwpReplyKind> TestConnectionAsync(CwpConnection connection, CancellationToken ct);
}
