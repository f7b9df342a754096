// Stands in for a CWP server: the /v1/ admin API the plug-in posts to, over accounts and packages kept in
// memory and seeded from a JSON file. Every call is a form POST carrying the API key.
//
//   dotnet run --project stubs/CwpServer -- --urls http://127.0.0.1:2304 --key KEY [--seed FILE] [--user-panel-port 2083]
using System.Security.Cryptography;
using System.Text.Json;

// Reads the API key, the user-panel port (2083 when unset or not a number) and the seed file at
// startup, and exits with code 2 when no key is given. All requests share one state object, and
// each request works under a lock on it, so changes to accounts last only as long as the process.
// After the key check, the user is matched without regard to case; a missing or unknown user is
// refused except for account add and list, packages and testconex. The endpoint and action pair
// then picks the branch. Replies are JSON with status "OK" or "Error" and a msj field, except
// accountdetail, which nests its figures under result; a session link is 32 random hex digits on
// the request's host and the user-panel port.
var builder = WebApplication.CreateBuilder(args);
var apiKey = builder.Configuration["key"];
if (string.IsNullOrEmpty(apiKey))
{
    Console.Error.WriteLine("Start it with --key <the API key it accepts>.");
    return 2;
}
var userPanelPort = int.TryParse(builder.Configuration["user-panel-port"], out var port) ? port : 2083;
var seedPath = builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
var state = JsonSerializer.Deserialize<CwpState>(File.ReadAllText(seedPath), CwpState.Json)
    ?? throw new InvalidOperationException($"{seedPath} holds no state.");

var app = builder.Build();

app.MapPost("/v1/{endpoint}", async (string endpoint, HttpRequest request) =>
{
    var form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
    if (form["key"] != apiKey)
    {
        return Error("invalid api key");
    }

    string? Field(string name) => string.IsNullOrEmpty(form[name]) ? null : form[name].ToString();
    var action = Field("action");
    var user = Field("user");
    lock (state)
    {
        var account = user is null ? null : state.Accounts.Find(held => Same(held.Username, user));
        if (account is null && !(endpoint == "account" && action is "add" or "list") && endpoint is not ("packages" or "testconex"))
        {
            return Error("user does not exist");
        }

        switch (endpoint, action)
        {
            case ("account", "add"):
                return Add(Field, account);
            case ("account", "susp" or "unsp"):
                var suspend = action == "susp";
                if (account!.Suspended == suspend)
                {
                    return Error(suspend ? "account is already suspended" : "account is not suspended");
                }
                account.Suspended = suspend;
                return Ok(suspend ? "account suspended" : "account unsuspended");
            case ("account", "del"):
                state.Accounts.Remove(account!);
                return Ok("account deleted");
            case ("account", "udp"):
                var package = state.FindPackage(Field("package"));
                if (package is null)
                {
                    return Error("package does not exist");
                }
                if (Same(account!.PackageName, package.PackageName))
                {
                    return Error("account already has this package");
                }
                account.PackageName = package.PackageName;
                return Ok("package changed");
            case ("account", "list"):
                var listed = state.Accounts.Where(held => user is null || held == account).Select(held => new
                {
                    username = held.Username,
                    domain = held.Domain,
                    status = held.Suspended ? "suspended" : "active",
                    package_name = held.PackageName,
                    ip_address = held.IpAddress,
                }).ToList();
                return listed.Count == 0 ? Ok("no records exist") : Ok(listed);
            case ("changepass", "udp"):
                if (Field("pass") is not { } pass)
                {
                    return Error("password can not be empty");
                }
                account!.Password = pass;
                return Ok("password changed");
            case ("accountdetail", "list"):
                var limits = state.FindPackage(account!.PackageName);
                return Results.Json(new
                {
                    status = "OK",
                    result = new
                    {
                        account_info = new
                        {
                            username = account.Username,
                            package_name = account.PackageName,
                            space_usage = account.SpaceUsage,
                            space_disk = limits?.DiskQuota ?? 0,
                            bandwidth_used = account.BandwidthUsed,
                            bandwidth = limits?.Bandwidth ?? 0,
                            email_accounts_used = account.EmailAccountsUsed,
                            email_accounts = limits?.EmailAccounts ?? 0,
                            db_used = account.DbUsed,
                            db_max = limits?.Databases ?? 0,
                            addons_domains = limits?.AddonsDomains ?? 0,
                        },
                        domains = new[] { new { domain = account.Domain } },
                    },
                }, CwpState.Json);
            case ("user_session", "list"):
                var url = $"https://{request.Host.Host}:{userPanelPort}/?session={RandomNumberGenerator.GetHexString(32, lowercase: true)}";
                return Ok(new { details = new[] { new { user = account!.Username, url } } });
            case ("packages", "list"):
                return Ok(state.Packages);
            case ("testconex", _):
                return Ok("connection ok");
            default:
                return Error("unknown action");
        }
    }
});

app.Run();
return 0;

IResult Add(Func<string, string?> field, CwpAccount? held)
{
    foreach (var required in new[] { "domain", "user", "pass", "package", "email" })
    {
        if (field(required) is null)
        {
            return Error($"{required} is required");
        }
    }
    if (held is not null)
    {
        return Error("user already exists");
    }
    if (state.FindPackage(field("package")) is not { } package)
    {
        return Error("package does not exist");
    }

    int? Number(string name) => int.TryParse(field(name), out var value) ? value : null;
    state.Accounts.Add(new CwpAccount
    {
        Username = field("user")!,
        Domain = field("domain")!,
        Password = field("pass")!,
        PackageName = package.PackageName,
        Email = field("email")!,
        IpAddress = field("server_ips"),
        Inode = Number("inode"),
        ProcessLimit = Number("limit_nproc"),
        OpenFileLimit = Number("limit_nofile"),
        AutoSsl = field("autossl") == "1",
        Backup = field("backup") == "on",
    });
    return Ok("account created");
}

static bool Same(string held, string asked) => string.Equals(held, asked, StringComparison.OrdinalIgnoreCase);

static IResult Ok(object msj) => Results.Json(new { status = "OK", msj }, CwpState.Json);

static IResult Error(string msj) => Results.Json(new { status = "Error", msj }, CwpState.Json);

/// <summary>The server's packages and accounts.</summary>
internal sealed class CwpState
{
    public static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public List<CwpPackage> Packages { get; init; } = [];

    public List<CwpAccount> Accounts { get; init; } = [];

    public CwpPackage? FindPackage(string? name) =>
        Packages.Find(package => string.Equals(package.PackageName, name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>A package, its disk and bandwidth in MB; 0 is unlimited.</summary>
internal sealed record CwpPackage(string PackageName, long DiskQuota, long Bandwidth, int EmailAccounts, int Databases, int AddonsDomains);

internal sealed class CwpAccount
{
    public required string Username { get; init; }
    public required string Domain { get; init; }
    public string Password { get; set; } = "";
    public required string PackageName { get; set; }
    public required string Email { get; init; }
    public string? IpAddress { get; init; }
    public bool Suspended { get; set; }
    public int? Inode { get; init; }
    public int? ProcessLimit { get; init; }
    public int? OpenFileLimit { get; init; }
    public bool AutoSsl { get; init; }
    public bool Backup { get; init; }
    public long SpaceUsage { get; init; }
    public long BandwidthUsed { get; init; }
    public int EmailAccountsUsed { get; init; }
    public int DbUsed { get; init; }
}
