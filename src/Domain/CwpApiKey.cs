using Hostpanel.Sdk.Plugins.Provisioning;

namespace Renrelia.Hostpanel.Plugins.Cwp.Domain;

/// <summary>
/// The secret CWP authenticates a call with, picked from whatever the server form filled in.
/// </summary>
public static class CwpApiKey
{
    /// <summary>The key to pass, or <c>null</c> when the server record carries neither credential form.</summary>
    /// <remarks>
    /// A key may be stored under either <see cref="PanelServerConnection.AccessHash"/> or
    /// <see cref="PanelServerConnection.ApiToken"/>, with <c>AccessHash</c> taking precedence. Check
    /// both so a server configured with a key is not reported as one with none.
    /// </remarks>
    public static string? Of(PanelServerConnection server) =>
        !string.IsNullOrWhiteSpace(server.AccessHash) ? server.AccessHash
        : !string.IsNullOrWhiteSpace(server.ApiToken) ? server.ApiToken
        : null;
}
