/*
 * These tests run each plug-in job once against canned CWP replies and check two things: the
 * result the job returns, and the exact sequence of posts it made, each as a path and a form body.
 * Every test queues its replies with _cwp.Answer, takes a new plug-in from _cwp.Plugin() through
 * the interface the job belongs to, and then compares _cwp.Posts with the expected list. The
 * Server and Service fixtures supply the connection and the account reference "alice" that the
 * expected forms name.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using static Renrelia.Hostpanel.Plugins.Cwp.Tests.CwpReplies;

namespace Renrelia.Hostpanel.Plugins.Cwp.Tests;

/// <summary>One test a job, each through the real plug-in and the API client it builds.</summary>
public sealed class JobTests
{
    /// <summary>
    /// This is the panel URL expected on every created, listed or found account built from the
    /// Server fixture.
    /// </summary>
    private const string PanelUrl = "https://cwp.example.com:2083";
    /// <summary>
    /// This is the smallest success reply. Its msj text is never checked.
    /// </summary>
    private const string Ok = """{"status":"OK","msj":"done"}""";

    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test starts with its own
    /// empty post and reply record.
    /// </summary>
    private readonly CwpReplies _cwp = new();

    private IProvisioningPanelAccountPlugin Accounts => _cwp.Plugin();

    private IProvisioningPanelLoginPlugin Login => _cwp.Plugin();

    /// <summary>
    /// The whole post sequence is compared, so an extra post or a post in another order fails the
    /// test as well.
    /// </summary>
    private void AssertPosted(params (string Path, string Fields)[] expected) =>
        Assert.Equal(expected, _cwp.Posts.Select(post => (post.Path, post.Fields)));

    [Fact]
    public async Task CreateAccountPostsTheNewAccount()
    {
        _cwp.Answer(Ok);

        // The service has no reference yet, as it would for an account that is still being
        // created.
        var result = await Accounts.CreateAccountAsync(new PanelCreateAccountContext(
            Server, Service with { ProvisioningRef = null }, new PanelClient("alice@example.com"),
            new PanelPackage("basic"), PanelAccountLevel.User, "alice.example.com", "alice", "s3cret!"), CancellationToken.None);

        Assert.Equal(PanelCreateResult.Created("alice", PanelUrl), result);
        // With no settings configured, the form ends with inode=0, limit_nproc=40 and
        // limit_nofile=150. The server's IP follows as server_ips, after the fields taken from the
        // context.
        AssertPosted(("/v1/account", Form("action=add&domain=alice.example.com&user=alice&pass=s3cret!&package=basic&email=alice@example.com"
            + "&inode=0&limit_nproc=40&limit_nofile=150&server_ips=203.0.113.10")));
    }

    [Fact]
    public async Task SuspendAccountPostsSusp()
    {
        _cwp.Answer(Ok);

        Assert.Equal(PanelActionResult.Done(), await Accounts.SuspendAccountAsync(new PanelSuspendContext(Server, Service), CancellationToken.None));
        AssertPosted(("/v1/account", Form("action=susp&user=alice")));
    }

    [Fact]
    public async Task UnsuspendAccountPostsUnsp()
    {
        _cwp.Answer(Ok);

        Assert.Equal(PanelActionResult.Done(), await Accounts.UnsuspendAccountAsync(new PanelAccountContext(Server, Service), CancellationToken.None));
        AssertPosted(("/v1/account", Form("action=unsp&user=alice")));
    }

    [Fact]
    public async Task TerminateAccountPostsDel()
    {
        _cwp.Answer(Ok);

        Assert.Equal(PanelActionResult.Done(), await Accounts.TerminateAccountAsync(new PanelTerminateContext(Server, Service), CancellationToken.None));
        AssertPosted(("/v1/account", Form("action=del&user=alice")));
    }

    [Fact]
    public async Task ChangePackagePostsTheNewPackage()
    {
        _cwp.Answer(Ok);

        // The expected form sends the new package name, with the same action "udp" that a password
        // change uses on another path.
        var result = await Accounts.ChangePackageAsync(new PanelChangePackageContext(Server, Service, new PanelPackage("business")), CancellationToken.None);

        Assert.Equal(PanelActionResult.Done(), result);
        AssertPosted(("/v1/account", Form("action=udp&user=alice&package=business")));
    }

    [Fact]
    public async Task ChangePasswordPostsToChangepass()
    {
        _cwp.Answer(Ok);

        var result = await Accounts.ChangePasswordAsync(new PanelChangePasswordContext(Server, Service, "N3w pass"), CancellationToken.None);

        Assert.Equal(PanelActionResult.Done(), result);
        // A password change posts to its own path, /v1/changepass, not /v1/account.
        AssertPosted(("/v1/changepass", Form("action=udp&user=alice&pass=N3w pass")));
    }

    [Fact]
    public async Task SsoLinkIsTheAccountsOwnRow()
    {
        // The reply lists bob before alice. The plug-in has to pick the row whose user is the
        // service's reference, not the first row.
        _cwp.Answer("""
            {"status":"OK","msj":{"details":[
              {"user":"bob","url":"https://cwp.example.com:2083/?session=b0b"},
              {"user":"alice","url":"https://cwp.example.com:2083/?session=a11ce"}]}}
            """);

        var result = await Login.CreateSsoLinkAsync(new PanelSsoContext(Server, Service), CancellationToken.None);

        Assert.Equal(PanelSsoResult.Issued("https://cwp.example.com:2083/?session=a11ce"), result);
        // The session request carries timer=1 besides the action and the user.
        AssertPosted(("/v1/user_session", Form("action=list&user=alice&timer=1")));
    }

    [Fact]
    public async Task UsageReadsFiguresAndLimits()
    {
        _cwp.Answer("""
            {"status":"OK","result":{"account_info":{"space_usage":"300","space_disk":1024,"bandwidth_used":2048,"bandwidth":0,
              "email_accounts_used":3,"email_accounts":10,"db_used":1,"db_max":5,"addons_domains":2},
              "domains":[{"domain":"alice.example.com"},{"domain":"alice.example.net"}]}}
            """);

        var result = await Accounts.GetUsageAsync(new PanelAccountContext(Server, Service), CancellationToken.None);

        Assert.Equal(PanelResultKind.Read, result.Kind);
        // The size figures are MB shifted into bytes: "300", sent as a string, gives 300 << 20 =
        // 314,572,800. A bandwidth limit of 0 comes back as null. The two listed domains give
        // DomainsUsed 2, and addons_domains gives DomainsLimit 2. ReadAt is blanked before
        // comparing because the plug-in sets it itself.
        Assert.Equal(new PanelUsage(300L << 20, 1024L << 20, 2048L << 20, null, default)
        {
            MailboxesUsed = 3, MailboxesLimit = 10, DatabasesUsed = 1, DatabasesLimit = 5, DomainsUsed = 2, DomainsLimit = 2,
        }, result.Usage! with { ReadAt = default });
        AssertPosted(("/v1/accountdetail", Form("action=list&user=alice")));
    }

    [Fact]
    public async Task LoginDetailsComeFromTheAccount()
    {
        _cwp.Answer(Listed("alice:active:basic"));

        var result = await Login.GetLoginDetailsAsync(new PanelAccountContext(Server, Service), CancellationToken.None);

        // The login details have no password, and their IP is the server's.
        Assert.Equal(ValueResult<PanelLoginDetails, PanelRefusalReason>.Done(
            new PanelLoginDetails("alice", null, "alice.example.com", "203.0.113.10", PanelUrl)), result);
        AssertPosted(("/v1/account", Form("action=list&user=alice")));
    }

    [Fact]
    public async Task PackageListIsInBytes()
    {
        _cwp.Answer("""
            {"status":"OK","msj":[{"package_name":"basic","disk_quota":500,"bandwidth":"2048","email_accounts":10,"databases":5,"addons_domains":1}]}
            """);

        IProvisioningPanelPackagesPlugin plugin = _cwp.Plugin();
        var result = await plugin.ListPackagesAsync(new PanelListPackagesContext(Server), CancellationToken.None);

        Assert.Equal(PanelResultKind.Done, result.Kind);
        // 500 MB becomes 500 × 1,048,576 = 524,288,000 bytes. The string "2048" is read as a
        // number too, giving 2,147,483,648.
        Assert.Equal([new PanelPackageDetails("basic", 524_288_000, 2_147_483_648, 10, 5, 1)], result.Value!);
        AssertPosted(("/v1/packages", Form("action=list")));
    }

    [Fact]
    public async Task ConnectionTestCountsTheAccounts()
    {
        // Two replies are queued: the first meets the testconex post, the second meets the account
        // list that follows it.
        _cwp.Answer("""{"status":"OK"}""").Answer(Listed("alice:active:basic", "bob:suspended:basic"));

        var result = await Accounts.TestConnectionAsync(new PanelTestConnectionContext(Server), CancellationToken.None);

        // Both listed accounts are counted, the suspended one as well.
        Assert.Equal(PanelConnectionTestResult.Connected(2), result);
        // The testconex post is expected to carry only the key field.
        AssertPosted(("/v1/testconex", $"key={Key}"), ("/v1/account", Form("action=list")));
    }

    [Fact]
    public async Task AccountListIsOnePage()
    {
        _cwp.Answer(Listed("alice:active:basic", "bob:suspended:gold"));

        var result = await Accounts.ListAccountsAsync(new PanelListAccountsContext(Server, PanelAccountLevel.User, null), CancellationToken.None);

        // With no cursor and only two accounts, everything fits on one page, so NextCursor is
        // null.
        Assert.Equal((PanelResultKind.Page, null), (result.Kind, result.NextCursor));
        Assert.Equal(
            [
                new PanelAccount("alice", "alice.example.com", PanelAccountStatus.Active, "basic", PanelUrl) { IpAddress = "203.0.113.10" },
                new PanelAccount("bob", "bob.example.com", PanelAccountStatus.Suspended, "gold", PanelUrl) { IpAddress = "203.0.113.10" },
            ],
            result.Accounts!);
        AssertPosted(("/v1/account", Form("action=list")));
    }

    [Fact]
    public async Task OneAccountIsFoundByItsReference()
    {
        // "alicia" is not taken even though it begins with "ali": the match is on the whole name.
        // "Alice" matches the reference "alice" with case ignored.
        _cwp.Answer(Listed("alicia:active:basic", "Alice:suspended:gold"));

        var result = await Accounts.GetAccountAsync(new PanelAccountContext(Server, Service), CancellationToken.None);

        // The found account keeps the reference that was asked for, "alice", while its domain,
        // status and package come from the panel's row.
        Assert.Equal(ValueResult<PanelAccount, PanelRefusalReason>.Done(
            new PanelAccount("alice", "Alice.example.com", PanelAccountStatus.Suspended, "gold", PanelUrl) { IpAddress = "203.0.113.10" }), result);
        AssertPosted(("/v1/account", Form("action=list&user=alice")));
    }
}
