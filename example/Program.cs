// The host's part: builds what the host hands the CWP plug-in, runs one job through the SDK's
// interfaces and prints the result the plug-in returned.
//
//   dotnet run --project example -- <job> [name=value ...]
using System.Text.Json;
using System.Text.Json.Serialization;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.Cwp.Application;

// The first argument must be one of these names. Every name but "account" has its own arm in the
// switch below, so "account" is the one that reaches the discard arm and GetAccountAsync.
string[] jobs = ["create", "suspend", "unsuspend", "terminate", "change-package", "change-password", "sso", "usage",
    "login-details", "packages", "test", "accounts", "account"];
// Only these names become plug-in configuration; every other name=value pair is read through Get
// to fill the contexts.
string[] settings = ["user_panel_port", "process_limit", "open_file_limit", "inode_limit", "autossl_on_create", "backup_on_create"];

// Exit codes: 2 for a missing or unknown job, 1 for a job that threw, 0 for a printed result.
if (args.Length == 0 || !jobs.Contains(args[0]))
{
    Console.Error.WriteLine($"usage: dotnet run --project example -- <{string.Join('|', jobs)}> [name=value ...]");
    Console.Error.WriteLine("names: host ip port ssl key token server-id service-id ref user pass domain email package level cursor "
        + string.Join(' ', settings));
    return 2;
}

// Split('=', 2) cuts at the first '=' only, so "pass=a=b" gives pass "a=b", and a bare "ssl" gives
// an empty string. A name given twice makes ToDictionary throw here, before the try, so it ends
// the run without the exit code 1 path.
var given = args.Skip(1).Select(arg => arg.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : "");
// A name not given stays null, so the plug-in's own checks meet it.
string? Get(string name) => given.GetValueOrDefault(name);

// Each given setting is filed under "<PluginId>:<name>", e.g. process_limit=60 becomes the key
// "{PluginId}:process_limit" with value "60". Settings that are not given are left out, not set to
// empty.
var configuration = new ConfigurationBuilder()
    .AddInMemoryCollection(settings.Where(given.ContainsKey).Select(name => new KeyValuePair<string, string?>($"{CwpProvisioningPlugin.PluginId}:{name}", given[name])))
    .Build();
var loggers = LoggerFactory.Create(logging => logging.AddSimpleConsole(console => console.SingleLine = true).SetMinimumLevel(LogLevel.Debug));
// The plug-in gets its settings, a logger and the transport it asks for HttpClients.
var plugin = new CwpProvisioningPlugin(configuration, loggers.CreateLogger<CwpProvisioningPlugin>(), new Transport());

// Server and service ids fall back to "1". A port that does not parse as an int becomes null. SSL
// is on only for the exact text "true", so "ssl=True" leaves it off.
var server = new PanelServerConnection(Get("server-id") ?? "1", Get("host"), Get("ip"),
    int.TryParse(Get("port"), out var port) ? port : null, Get("ssl") == "true", Get("key"), Get("token"));
var service = new PanelService(Get("service-id") ?? "1", Get("ref"));
// An unknown level name makes Enum.Parse throw outside the try, so the program stops there instead
// of printing and returning 1.
var level = Enum.Parse<PanelAccountLevel>(Get("level") ?? nameof(PanelAccountLevel.User), ignoreCase: true);
// One plug-in object, seen through the three SDK interfaces its jobs are split across.
IProvisioningPanelAccountPlugin accounts = plugin;
IProvisioningPanelLoginPlugin login = plugin;
IProvisioningPanelPackagesPlugin packages = plugin;
var ct = CancellationToken.None;

object result;
try
{
    // The ! after Get only quiets the compiler: a name not given still reaches the context as
    // null.
    result = args[0] switch
    {
        "create" => await accounts.CreateAccountAsync(new PanelCreateAccountContext(server, service, new PanelClient(Get("email")),
            new PanelPackage(Get("package")!), level, Get("domain")!, Get("user")!, Get("pass")!), ct),
        "suspend" => await accounts.SuspendAccountAsync(new PanelSuspendContext(server, service), ct),
        "unsuspend" => await accounts.UnsuspendAccountAsync(new PanelAccountContext(server, service), ct),
        "terminate" => await accounts.TerminateAccountAsync(new PanelTerminateContext(server, service), ct),
        "change-package" => await accounts.ChangePackageAsync(new PanelChangePackageContext(server, service, new PanelPackage(Get("package")!)), ct),
        "change-password" => await accounts.ChangePasswordAsync(new PanelChangePasswordContext(server, service, Get("pass")!), ct),
        "sso" => await login.CreateSsoLinkAsync(new PanelSsoContext(server, service), ct),
        "usage" => await accounts.GetUsageAsync(new PanelAccountContext(server, service), ct),
        "login-details" => await login.GetLoginDetailsAsync(new PanelAccountContext(server, service), ct),
        "packages" => await packages.ListPackagesAsync(new PanelListPackagesContext(server), ct),
        "test" => await accounts.TestConnectionAsync(new PanelTestConnectionContext(server), ct),
        "accounts" => await accounts.ListAccountsAsync(new PanelListAccountsContext(server, level, Get("cursor")), ct),
        _ => await accounts.GetAccountAsync(new PanelAccountContext(server, service), ct),
    };
}
catch (Exception ex)
{
    loggers.Dispose();
    // The failure goes to standard output as the exception's full type name and message.
    Console.WriteLine($"{ex.GetType().FullName}: {ex.Message}");
    return 1;
}

// Disposing the loggers writes out their lines before the result.
loggers.Dispose();
// Enums print as names and null properties are dropped, so PanelActionResult.Done() prints as
// {"Kind":"Done"}.
Console.WriteLine(JsonSerializer.Serialize(result, new JsonSerializerOptions
{
    Converters = { new JsonStringEnumConverter() },
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
}));
return 0;

/// <summary>The host's transport: one client for every server.</summary>
internal sealed class Transport : IPanelTransport
{
    /// <summary>
    /// A single static client serves every call. CreateClient ignores the server it is given and
    /// always returns this same instance.
    /// </summary>
    private static readonly HttpClient Client = new();

    public HttpClient CreateClient(PanelServerConnection server) => Client;
}
