namespace Renrelia.Hostpanel.Plugins.Cwp.Domain;

/// <summary>
/// CWP package detail from <c>GET /index.php?module=api&amp;action=packages_list&amp;key=v_package&amp;package=NAME</c>.
/// </summary>
/// <param name="Name">Package name; equals <c>success.v_package[NAME].name</c>.</param>
/// <param name="DiskLimitBytes">DISK quota in bytes; null for unlimited.</param>
/// <param name="BandwidthLimitBytes">BANDWIDTH quota in bytes; null for unlimited.</param>
/// <param name="MailboxesLimit">NMAIL count; null for unlimited.</param>
/// <param name="DatabasesLimit">NDB count; null for unlimited.</param>
/// <param name="DomainsLimit">NDOM count; null for unlimited.</param>
public sealed record CwpPackage(
    string Name,
    long? DiskLimitBytes,
    long? BandwidthLimitBytes,
    int? MailboxesLimit,
    int? DatabasesLimit,
    int? DomainsLimit);
