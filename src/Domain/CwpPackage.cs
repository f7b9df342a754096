namespace Renrelia.Hostpanel.Plugins.Cwp.Domain;

/// <summary>
/// CWP package detail from <c>/v1/packages</c>.
/// </summary>
/// <param name="Name">Package name; equals the entry's <c>package_name</c>.</param>
/// <param name="DiskLimitBytes">Disk quota in bytes; null for unlimited.</param>
/// <param name="BandwidthLimitBytes">Bandwidth quota in bytes; null for unlimited.</param>
/// <param name="MailboxesLimit">Mailbox count; null for unlimited.</param>
/// <param name="DatabasesLimit">Database count; null for unlimited.</param>
/// <param name="DomainsLimit">Addon domain count; null for unlimited.</param>
public sealed record CwpPackage(
    string Name,
    long? DiskLimitBytes,
    long? BandwidthLimitBytes,
    int? MailboxesLimit,
    int? DatabasesLimit,
    int? DomainsLimit);
