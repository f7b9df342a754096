namespace Renrelia.Hostpanel.Plugins.Cwp.Infrastructure;

/// <summary>A CWP response once its special cases and its payload are told apart.</summary>
/// <remarks>
/// <paramref name="AccessRefused"/> names the access page, which carries no JSON and must be told apart before a
/// body is read as one; every caller answers that case before it reaches the body.
/// </remarks>
internal sealed record CwpReply(string Body, bool AccessRefused, bool AccountMissing);
