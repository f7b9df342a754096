namespace Renrelia.Hostpanel.Plugins.Cwp.Domain;

/// <summary>
/// The account CWP reports for one username — the API's own record, compared with nothing else.
/// </summary>
public sealed record CwpAccountDetail(string User, string Domain, bool Suspended, string Package)
{
    /// <summary>The server's IP address — reported by CWP but of no use as a domain.</summary>
    public string? IpAddress { get; init; }

    /// <summary>The domain for the module's record — never the server's IP address.</summary>
    public string? ReportedDomain => string.IsNullOrEmpty(Domain) ? null : Domain;
}
