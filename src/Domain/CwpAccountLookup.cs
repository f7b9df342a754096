using Renrelia.Hostpanel.Plugins.Cwp.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Cwp.Domain;

/// <summary>What CWP reported for one username, with the outcome kept apart from the account itself.</summary>
public sealed record CwpAccountLookup(CwpLookupOutcome Outcome, CwpAccountDetail? Account)
{
    public static CwpAccountLookup Found(CwpAccountDetail account) =>
        new(CwpLookupOutcome.Found, account);

    /// <summary>
    /// The outcomes other than Found carry no account, so each is one shared instance, and only
    /// Found ever holds an account.
    /// </summary>
    public static CwpAccountLookup NotFound { get; } = new(CwpLookupOutcome.NotFound, null);

    public static CwpAccountLookup AccessDenied { get; } = new(CwpLookupOutcome.AccessDenied, null);

    public static CwpAccountLookup Unknown { get; } = new(CwpLookupOutcome.Unknown, null);
}
