namespace Renrelia.Hostpanel.Plugins.Cwp.Domain.Enums;

/// <summary>
/// The verdict read off a CWP API reply.
/// </summary>
public enum CwpReplyKind
{
    /// <summary>The server accepted the request.</summary>
    Accepted = 1,

    /// <summary>The server refused the request.</summary>
    Refused = 2,

    /// <summary>The server denied access to the API.</summary>
    AccessDenied = 3,

    /// <summary>The server reported the account as missing.</summary>
    AccountMissing = 4,

    /// <summary>The reply could not be read; never treated as success.</summary>
    Unreadable = 5,
}
