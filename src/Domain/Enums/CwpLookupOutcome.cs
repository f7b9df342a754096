namespace Renrelia.Hostpanel.Plugins.Cwp.Domain.Enums;

/// <summary>
/// Result of looking a CWP account up on the server.
/// </summary>
public enum CwpLookupOutcome
{
    /// <summary>The account exists on the server.</summary>
    Found = 1,

    /// <summary>The account is definitively absent.</summary>
    NotFound = 2,

    /// <summary>Neither answer present — could not be read.</summary>
    Unknown = 3,

    /// <summary>The server refused the read; nothing was learned.</summary>
    AccessDenied = 4,
}
