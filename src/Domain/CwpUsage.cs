namespace Renrelia.Hostpanel.Plugins.Cwp.Domain;

/// <summary>
/// Current resource usage for a CWP user, sourced from the
/// <c>/v1/accountdetail</c>
/// endpoint.
/// </summary>
/// <remarks>
/// Each limit is null when it is unlimited; the matching <c>Used</c> field
/// may still carry a value.
/// </remarks>
public sealed record CwpUsage(
    long? DiskUsedBytes,
    long? DiskLimitBytes,
    long? BandwidthUsedBytes,
    long? BandwidthLimitBytes,
    int? MailboxesUsed,
    int? MailboxesLimit,
    int? DatabasesUsed,
    int? DatabasesLimit,
    int? DomainsUsed,
    int? DomainsLimit);
