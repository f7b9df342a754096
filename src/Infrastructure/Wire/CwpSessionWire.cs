using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Cwp.Infrastructure.Wire;

/// <summary>
/// The reply envelope of <c>/v1/user_session</c>, which sends back a single-use login link for an account.
/// </summary>
internal sealed record CwpSessionWire
{
    /// <summary>
    /// Compared with CwpReplyReader.IsOk, so a reply that omits status keeps the empty default and
    /// reads as not OK.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; init; } = string.Empty;

    /// <summary>
    /// Stays null when msj is missing. ReadUrl then returns no link.
    /// </summary>
    [JsonPropertyName("msj")]
    public CwpSessionPayloadWire? Payload { get; init; }
}

/// <summary>
/// The <c>msj</c> object inside a successful <c>/v1/user_session</c> reply: <c>details</c> holds one row per
/// account named in the request, and the link to end up on is the row whose <c>user</c> matches.
/// </summary>
internal sealed record CwpSessionPayloadWire
{
    [JsonPropertyName("details")]
    public List<CwpSessionDetailWire>? Details { get; init; }
}

/// <summary>One account's entry inside a <c>/v1/user_session</c> reply's <c>details</c>.</summary>
internal sealed record CwpSessionDetailWire
{
    /// <summary>
    /// Matched case-insensitively against the username the caller asked for.
    /// </summary>
    [JsonPropertyName("user")]
    public string User { get; init; } = string.Empty;

    [JsonPropertyName("url")]
    public string Url { get; init; } = string.Empty;
}
