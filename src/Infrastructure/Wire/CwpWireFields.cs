namespace Renrelia.Hostpanel.Plugins.Cwp.Infrastructure.Wire;

/// <summary>
/// CWP API: the response field names.
/// </summary>
internal static class CwpWireFields
{
    /// <summary>Verdict field.</summary>
    public const string Status = "status";

    /// <summary>Optional message on failures.</summary>
    public const string Message = "msj";

    // create / echo fields.
    public const string Domain = "domain";
    /// <summary>
    /// Failure text may arrive as "msj" (Message) or as "message" (this field); the two names
    /// differ.
    /// </summary>
    public const string ErrorMessage = "message";

    // list action: per-user row.
    public const string ListUser = "username";
    public const string PackageName = "package_name";
    public const string ListIpAddress = "ip_address";
    /// <summary>
    /// Same name as Status; in list replies it is the per-row value, not the reply verdict.
    /// </summary>
    public const string ListStatus = "status";

    // user session token.
    public const string Result = "result";

    // one account's detail + usage.
    public const string AccountInfo = "account_info";
    public const string DiskQuota = "space_disk";
    public const string DiskUsed = "space_usage";
    /// <summary>
    /// Separate from DiskQuota ("space_disk"); the two quotas come from different fields.
    /// </summary>
    public const string PackageDiskQuota = "disk_quota";
    public const string PackageDatabases = "databases";
    public const string Domains = "domains";
    public const string AddonDomains = "addons_domains";
    public const string EmailAccounts = "email_accounts";
    public const string EmailAccountsUsed = "email_accounts_used";
    public const string DatabasesMax = "db_max";
    public const string DatabasesUsed = "db_used";
    public const string BandwidthQuota = "bandwidth";
    public const string BandwidthUsed = "bandwidth_used";
}
