using Hostpanel.Sdk.Plugins.Provisioning;

namespace Renrelia.Hostpanel.Plugins.Cwp.Domain;

/// <summary>A configured server, with the URLs and key the module calls it with.</summary>
public sealed record CwpConnection(
    string ApiUrl,
    string ApiKey,
    string UserPanelUrl,
    PanelServerConnection Server)
{
    /// <summary>Keeps the key out of any log line built with <see cref="object.ToString"/>.</summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Server is left out as well as the key, since it holds the AccessHash and ApiToken the
        // key is taken from.
        builder
            .Append("ApiUrl = ").Append(ApiUrl)
            .Append(", ApiKey = ").Append("***")
            .Append(", UserPanelUrl = ").Append(UserPanelUrl);
        return true;
    }
}
