using System.Collections.Specialized;
using System.Net;
using System.Web;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.Cwp.Application;

namespace Renrelia.Hostpanel.Plugins.Cwp.Tests;

/// <summary>One form the plug-in posted: its path and fields.</summary>
internal sealed record Posted(string Path, NameValueCollection Form);

/// <summary>
/// The host's transport in the tests: its client answers each POST, in turn, with a CWP body the test
/// wrote, and keeps what was posted.
/// </summary>
internal sealed class CwpReplies : HttpMessageHandler, IPanelTransport
{
    public const string Key = "k3y-Secret-0123456789";

    private readonly Queue<(HttpStatusCode Status, string Body)> _replies = new();

    public List<Posted> Posts { get; } = [];

    public static PanelServerConnection Server { get; } =
        new("srv-1", "cwp.example.com", "203.0.113.10", null, UseSsl: true, AccessHash: Key, ApiToken: null);

    public static PanelService Service { get; } = new("svc-1", "alice");

    public CwpReplies Answer(string body, HttpStatusCode status = HttpStatusCode.OK)
    {
        _replies.Enqueue((status, body));
        return this;
    }

    /// <summary>The real plug-in, built as the host builds it, with its settings under <c>cwp:</c>.</summary>
    public CwpProvisioningPlugin Plugin(params (string Name, string Value)[] settings) =>
        new(new ConfigurationBuilder()
                .AddInMemoryCollection(settings.Select(setting => new KeyValuePair<string, string?>("cwp:" + setting.Name, setting.Value)))
                .Build(),
            NullLogger<CwpProvisioningPlugin>.Instance,
            this);

    public HttpClient CreateClient(PanelServerConnection server) => new(this, disposeHandler: false);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Posts.Add(new Posted(request.RequestUri!.AbsolutePath, HttpUtility.ParseQueryString(await request.Content!.ReadAsStringAsync(ct))));
        var (status, body) = _replies.Dequeue();
        return new HttpResponseMessage(status) { Content = new StringContent(body), RequestMessage = request };
    }
}
