// Stands in for the host program's SDK: the provisioning server as the host saved it.
using System.Net;
using System.Net.Sockets;

namespace Hostpanel.Sdk.Plugins.Provisioning;

public sealed record PanelServerConnection(
    string ServerId,
    string? Hostname,
    string? IpAddress,
    int? Port,
    bool UseSsl,
    string? AccessHash,
    string? ApiToken)
{
    /// <summary>
    /// <c>http://host:port</c>, or https when <see cref="UseSsl"/>, with no trailing slash: the host name,
    /// else the IP address; the saved port, else <paramref name="defaultPort"/>.
    /// </summary>
    /// <exception cref="ArgumentException">The host is missing or malformed, or the port is outside 1 to 65535.</exception>
    public string BaseUrl(int defaultPort)
    {
        var host = (string.IsNullOrWhiteSpace(Hostname) ? IpAddress : Hostname)?.Trim();
        if (string.IsNullOrEmpty(host))
        {
            throw new ArgumentException("The server has neither a host name nor an IP address.");
        }

        var port = Port ?? defaultPort;
        if (port is < 1 or > 65535)
        {
            throw new ArgumentException($"The port {port} is outside 1 to 65535.");
        }

        if (IPAddress.TryParse(host, out var address) && address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            host = $"[{host.Trim('[', ']')}]";
        }

        var url = $"{(UseSsl ? "https" : "http")}://{host}:{port}";
        // A host that carries a path, userinfo or a port of its own does not make this address.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.PathAndQuery != "/" || uri.UserInfo.Length > 0 || uri.Port != port)
        {
            throw new ArgumentException($"The host '{host}' does not make an address.");
        }
        return url;
    }
}
