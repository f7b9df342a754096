using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Cwp.Domain;

/// <summary>
/// The ports CWP listens on and the check that keeps a session link on this server.
/// </summary>
/// <remarks>
/// CWP is normally reached on its API port (2304), but a link the server hands a customer goes to
/// the user-panel port (2083).
/// </remarks>
public static class CwpAddress
{
    /// <summary>The port CWP's own API listens on.</summary>
    public const int DefaultApiPort = 2304;

    /// <summary>The port the user-panel login a customer is sent to is served on.</summary>
    public const int DefaultUserPanelPort = 2083;

    /// <summary>
    /// Ports outside 1 to 65535 fall back to the default, and NumberStyles.None also turns away a
    /// sign or surrounding spaces.
    /// </summary>
    private const int MinPort = 1;
    private const int MaxPort = 65535;

    /// <summary>Whether <paramref name="url"/> is a link to this CWP server's own user-panel login.</summary>
    /// <remarks>
    /// A session link has to go to this CWP server and nothing else: it must be https, carry no
    /// userinfo (a <c>other.example@host</c> URL "leads" with a host that is really something else),
    /// and name the hostname or the IP address the server answers on.
    /// </remarks>
    public static bool IsOwnSessionUrl(string url, string? hostname, string? ipAddress)
    {
        // A relative URL, plain http, or any userinfo fails before the host is looked at.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            !string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }

        var host = Normalise(uri.IdnHost);
        // A null hostname or IP never matches, so with both null every URL is refused.
        return (hostname is not null && host == Normalise(hostname))
               || (ipAddress is not null && host == Normalise(ipAddress));
    }

    /// <summary>
    /// The port the user-panel login is served on, from the configured value — falling back
    /// to the standard 2083 where it is empty or not a port.
    /// </summary>
    public static int UserPanelPort(string configured) =>
        int.TryParse(configured, NumberStyles.None, CultureInfo.InvariantCulture, out var port)
        && port is >= MinPort and <= MaxPort
            ? port
            : DefaultUserPanelPort;

    /// <summary>An IDNA (punycode) host, so a unicode hostname compares as ASCII.</summary>
    private static string Normalise(string host)
    {
        // Brackets are stripped so an IPv6 literal compares equal whether or not it was written
        // with them.
        var bare = host.Trim().Trim('[', ']');
        try
        {
            return new IdnMapping().GetAscii(bare).ToLowerInvariant();
        }
        catch (ArgumentException)
        {
            // A host IdnMapping rejects is still compared, lowercased but not mapped.
            return bare.ToLowerInvariant();
        }
    }
}
