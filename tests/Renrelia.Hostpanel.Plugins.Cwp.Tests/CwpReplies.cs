using System.Collections.Specialized;
using System.Net;
using System.Web;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.Cwp.Application;

namespace Renrelia.Hostpanel.Plugins.Cwp.Tests;

/// <summary>One form the plug-in posted: its path and fields.</summary>
internal sealed record Posted(string Path, NameValueCollection Form)
{
    /// <summary>The fields in the order they were posted, as <c>name=value&amp;...</c>.</summary>
    public string Fields => string.Join('&', Form.AllKeys.Select(name => $"{name}={Form[name]}"));
}

/// <summary>
/// The host's part in the tests: a transport whose client answers each POST, in turn, with a CWP body the
/// test wrote, and a logger; both keep what the plug-in sent them.
/// </summary>
internal sealed class CwpReplies : HttpMessageHandler, IPanelTransport, ILogger<CwpProvisioningPlugin>
{
    public const string Key = "k3y-Secret-0123456789";

    private readonly Queue<(HttpStatusCode Status, string? Body)> _replies = new();

    public List<Posted> Posts { get; } = [];

    public List<string> Logged { get; } = [];

    public static PanelServerConnection Server { get; } =
        new("srv-1", "cwp.example.com", "203.0.113.10", null, UseSsl: true, AccessHash: Key, ApiToken: null);

    public static PanelService Service { get; } = new("svc-1", "alice");

    /// <summary>The form fields after the key.</summary>
    public static string Form(string fields) => $"key={Key}&{fields}";

    /// <summary>An account list reply holding the named accounts, each <c>user:status:package</c>.</summary>
    public static string Listed(params string[] accounts) =>
        """{"status":"OK","msj":[""" + string.Join(',', accounts.Select(account => account.Split(':')).Select(account =>
            $$"""{"username":"{{account[0]}}","domain":"{{account[0]}}.example.com","status":"{{account[1]}}","package_name":"{{account[2]}}","ip_address":"203.0.113.10"}""")) + "]}";

    /// <summary>A body, or with a null body a send that fails.</summary>
    public CwpReplies Answer(string? body, HttpStatusCode status = HttpStatusCode.OK)
    {
        _replies.Enqueue((status, body));
        return this;
    }

    /// <summary>The real plug-in, built as the host builds it, with its settings under <c>cwp:</c>.</summary>
    public CwpProvisioningPlugin Plugin(params (string Name, string Value)[] settings) =>
        new(new ConfigurationBuilder()
                .AddInMemoryCollection(settings.Select(setting => new KeyValuePair<string, string?>("cwp:" + setting.Name, setting.Value)))
                .Build(),
            this,
            this);

    public HttpClient CreateClient(PanelServerConnection server) => new(this, disposeHandler: false);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Posts.Add(new Posted(request.RequestUri!.AbsolutePath, HttpUtility.ParseQueryString(await request.Content!.ReadAsStringAsync(ct))));
        var (status, body) = _replies.Dequeue();
        return body is null
            ? throw new HttpRequestException("Connection refused")
            : new HttpResponseMessage(status) { Content = new StringContent(body), RequestMessage = request };
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
        Logged.Add(formatter(state, exception));
}
