// Stands in for the host program's SDK: the values a provisioning plug-in reports back.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>A package's quotas; null is unlimited.</summary>
public sealed record PanelPackageDetails(
    string Name,
    long? DiskQuotaBytes,
    long? BandwidthQuotaBytes,
    int? MailboxesQuota,
    int? DatabasesQuota,
    int? DomainsQuota);

public sealed record PanelLoginDetails(string Username, string? LoginUsername, string? Domain, string? IpAddress, string PanelUrl);

/// <summary>An account's usage; a null limit is unlimited.</summary>
public sealed record PanelUsage(
    long? DiskUsedBytes,
    long? DiskLimitBytes,
    long? BandwidthUsedBytes,
    long? BandwidthLimitBytes,
    DateTimeOffset ReadAt)
{
    public int? MailboxesUsed { get; init; }
    public int? MailboxesLimit { get; init; }
    public int? DatabasesUsed { get; init; }
    public int? DatabasesLimit { get; init; }
    public int? DomainsUsed { get; init; }
    public int? DomainsLimit { get; init; }
}

public sealed record PanelAccount(string Reference, string? Domain, PanelAccountStatus Status, string? Package, string PanelUrl)
{
    public string? IpAddress { get; init; }
}
