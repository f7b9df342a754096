/*
 * These tests walk each rule the plug-in's jobs depend on, one path at a time. Several cover how a
 * step the panel refused is settled by reading the account back. Others cover the checks that
 * refuse a job before any post, how an API key refusal is told apart from other errors and kept
 * out of the log, and how SSO links, package figures, connection-test failures and list cursors
 * are read. Each test queues its replies in the order the posts will meet them and asserts both
 * the result and, where it matters, how many posts were made.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using static Renrelia.Hostpanel.Plugins.Cwp.Tests.CwpReplies;

namespace Renrelia.Hostpanel.Plugins.Cwp.Tests;

/// <summary>The rules the jobs rest on, each path once.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// This is a generic panel refusal, with no text the plug-in treats specially.
    /// </summary>
    private const string Refusal = """{"status":"Error","msj":"the operation failed"}""";
    /// <summary>
    /// This is the list reply for no matching account.
    /// </summary>
    private const string NoRecords = """{"status":"OK","msj":"no records exist"}""";
    /// <summary>
    /// This is the panel's reply to a key it rejects.
    /// </summary>
    private const string WrongKey = """{"status":"Error","msj":"invalid api key"}""";

    /// <summary>
    /// Each test gets a new instance, so posts and log lines start empty.
    /// </summary>
    private readonly CwpReplies _cwp = new();

    /// <summary>
    /// By default this builds a create that passes every early check. The arguments let a test
    /// change only the level, the client email or the server IP.
    /// </summary>
    private static PanelCreateAccountContext NewAccount(
        PanelAccountLevel level = PanelAccountLevel.User, string? email = "alice@example.com", string? ip = "203.0.113.10") =>
        new(Server with { IpAddress = ip }, Service with { ProvisioningRef = null }, new PanelClient(email), new PanelPackage("basic"),
            level, "alice.example.com", "alice", "pw");

    /// <summary>
    /// A null server or service falls back to the shared fixtures.
    /// </summary>
    private Task<PanelActionResult> Suspend(PanelServerConnection? server = null, PanelService? service = null) =>
        _cwp.Plugin().SuspendAccountAsync(new PanelSuspendContext(server ?? Server, service ?? Service), CancellationToken.None);

    [Theory]
    [InlineData("""{"status":"Error","msj":"user already exists"}""",
        """{"status":"OK","msj":[{"username":"alice","domain":"alice.example.net","status":"active","package_name":"basic"}]}""",
        PanelResultKind.AlreadyExists, null)]
    [InlineData(Refusal, NoRecords, PanelResultKind.Refused, PanelRefusalReason.RejectedByPanel)]
    [InlineData(Refusal, WrongKey, PanelResultKind.Refused, PanelRefusalReason.CredentialsRejected)]
    [InlineData(WrongKey, null, PanelResultKind.Refused, PanelRefusalReason.CredentialsRejected)]
    public async Task RefusedCreateIsSettledByReadingTheAccount(string create, string? lookup, PanelResultKind kind, PanelRefusalReason? reason)
    {
        _cwp.Answer(create).Answer(lookup ?? NoRecords);

        var result = await _cwp.Plugin().CreateAccountAsync(NewAccount(), CancellationToken.None);

        Assert.Equal((kind, reason), (result.Kind, result.Reason));
        // The domain of an account left behind is the panel's, not the one asked for.
        Assert.Equal(kind == PanelResultKind.AlreadyExists ? "alice.example.net" : null, result.Domain);
        Assert.Equal(lookup is null ? ["/v1/account"] : ["/v1/account", "/v1/account"], _cwp.Posts.Select(post => post.Path));
    }

    [Theory]
    [InlineData(PanelAccountLevel.Reseller, "alice@example.com", "203.0.113.10")]
    [InlineData(PanelAccountLevel.User, " ", "203.0.113.10")]
    [InlineData(PanelAccountLevel.User, "alice@example.com", null)]
    public async Task CreateIsRefusedBeforeAnyCall(PanelAccountLevel level, string? email, string? ip)
    {
        var result = await _cwp.Plugin().CreateAccountAsync(NewAccount(level, email, ip), CancellationToken.None);

        Assert.Equal(PanelCreateResult.Refused(PanelRefusalReason.RejectedByPanel), result);
        Assert.Empty(_cwp.Posts);
    }

    [Fact]
    public async Task CreatePostsTheLimitSettingsAndSwitches()
    {
        _cwp.Answer("""{"status":"OK"}""");

        // open_file_limit "0" still posts limit_nofile=150, so a zero setting leaves the default
        // in place. "True" and "true" both switch their options on, adding autossl=1 and backup=on
        // after server_ips. Only the end of the form is checked.
        await _cwp.Plugin(("inode_limit", "250000"), ("process_limit", "60"), ("open_file_limit", "0"),
            ("autossl_on_create", "True"), ("backup_on_create", "true")).CreateAccountAsync(NewAccount(), CancellationToken.None);

        Assert.EndsWith("&inode=250000&limit_nproc=60&limit_nofile=150&server_ips=203.0.113.10&autossl=1&backup=on", Assert.Single(_cwp.Posts).Fields);
    }

    [Theory]
    [InlineData(HttpStatusCode.Forbidden, "<html>Forbidden for k3y-Secret-0123456789</html>")]
    [InlineData(HttpStatusCode.OK, """{"status":"Error","msj":"Invalid API key: K3Y-SECRET-0123456789"}""")]
    public async Task AccessRefusalKeepsTheKeyOutOfTheLog(HttpStatusCode status, string body)
    {
        // Two ways the key can be refused: a 403 status with an HTML body, or a 200 status whose
        // error text names the key. Both give CredentialsRejected after a single post. The log
        // line is compared with case ignored, so an echo of the key in any case would also fail
        // the test.
        _cwp.Answer(body, status);

        Assert.Equal(PanelActionResult.Refused(PanelRefusalReason.CredentialsRejected), await Suspend());

        var logged = Assert.Single(_cwp.Logged, line => line.Contains("refused the API key"));
        Assert.DoesNotContain(Key, logged, StringComparison.OrdinalIgnoreCase);
        Assert.Single(_cwp.Posts);
    }

    [Fact]
    public async Task OtherErrorStatusesFail()
    {
        // Key-rejection text in a 500 reply is not read as a credentials refusal; the status alone
        // makes the job throw HttpRequestException.
        _cwp.Answer("""{"status":"Error","msj":"invalid api key"}""", HttpStatusCode.InternalServerError);

        await Assert.ThrowsAsync<HttpRequestException>(() => Suspend());
    }

    [Fact]
    public async Task UserDoesNotExistIsNotFound()
    {
        const string missing = """{"status":"Error","msj":"User does not exist"}""";
        // The "does not exist" text is capitalised here. Suspend settles as NotFound after one
        // post, without a read-back, and login details give NotFound as well.
        _cwp.Answer(missing).Answer(missing);

        Assert.Equal(PanelActionResult.NotFound(), await Suspend());
        Assert.Single(_cwp.Posts);
        Assert.Equal(ValueResult<PanelLoginDetails, PanelRefusalReason>.NotFound(),
            await _cwp.Plugin().GetLoginDetailsAsync(new PanelAccountContext(Server, Service), CancellationToken.None));
    }

    [Theory]
    [InlineData("suspend", "alice:suspended:basic", PanelResultKind.AlreadyDone)]
    [InlineData("suspend", "alice:active:basic", PanelResultKind.Refused)]
    [InlineData("unsuspend", "alice:active:basic", PanelResultKind.AlreadyDone)]
    [InlineData("unsuspend", "alice:suspended:basic", PanelResultKind.Refused)]
    [InlineData("change-package", "alice:active:BUSINESS", PanelResultKind.AlreadyDone)]
    [InlineData("change-package", "alice:active:basic", PanelResultKind.Refused)]
    [InlineData("terminate", null, PanelResultKind.AlreadyDone)]
    [InlineData("terminate", "alice:active:basic", PanelResultKind.Refused)]
    [InlineData("change-password", "alice:active:basic", PanelResultKind.Refused)]
    [InlineData("change-password", null, PanelResultKind.NotFound)]
    public async Task RefusedStepIsSettledByTheAccountsState(string job, string? account, PanelResultKind kind)
    {
        // The first reply refuses the step. The second answers the read-back, which is expected to
        // be the second post, listing alice. Suspend and unsuspend count as AlreadyDone when the
        // account is already in the target state. The package is compared with case ignored, so
        // BUSINESS matches "business". A terminated account that can no longer be found is
        // AlreadyDone. A password cannot be confirmed by reading, so an existing account gives
        // Refused and a missing one gives NotFound.
        _cwp.Answer(Refusal).Answer(account is null ? NoRecords : Listed(account));
        var plugin = _cwp.Plugin();

        var result = job switch
        {
            "suspend" => await plugin.SuspendAccountAsync(new PanelSuspendContext(Server, Service), CancellationToken.None),
            "unsuspend" => await plugin.UnsuspendAccountAsync(new PanelAccountContext(Server, Service), CancellationToken.None),
            "change-package" => await plugin.ChangePackageAsync(new PanelChangePackageContext(Server, Service, new PanelPackage("business")), CancellationToken.None),
            "terminate" => await plugin.TerminateAccountAsync(new PanelTerminateContext(Server, Service), CancellationToken.None),
            _ => await plugin.ChangePasswordAsync(new PanelChangePasswordContext(Server, Service, "N3w"), CancellationToken.None),
        };

        Assert.Equal(new PanelActionResult(kind, kind == PanelResultKind.Refused ? PanelRefusalReason.RejectedByPanel : null), result);
        Assert.Equal(Form("action=list&user=alice"), _cwp.Posts[1].Fields);
    }

    [Fact]
    public async Task NoReferenceOrNoAddressMakesNoCall()
    {
        // A blank reference gives NotFound for suspend, and a missing reference gives AlreadyDone
        // for terminate. A hostname with spaces, or port 70000 (above 65535), is refused. None of
        // these posts anything.
        Assert.Equal(PanelActionResult.NotFound(), await Suspend(service: Service with { ProvisioningRef = " " }));
        Assert.Equal(PanelActionResult.AlreadyDone(),
            await _cwp.Plugin().TerminateAccountAsync(new PanelTerminateContext(Server, Service with { ProvisioningRef = null }), CancellationToken.None));
        Assert.Equal(PanelActionResult.Refused(PanelRefusalReason.RejectedByPanel), await Suspend(Server with { Hostname = "cwp example com" }));
        Assert.Equal(PanelActionResult.Refused(PanelRefusalReason.RejectedByPanel), await Suspend(Server with { Port = 70000 }));
        Assert.Empty(_cwp.Posts);
    }

    [Theory]
    [InlineData("cwp.example.com", "203.0.113.10", "https://other.example.net:2083/?session=1", false)]
    [InlineData("cwp.example.com", "203.0.113.10", "http://cwp.example.com:2083/?session=1", false)]
    [InlineData("cwp.example.com", "203.0.113.10", "https://other.example.net@cwp.example.com:2083/?session=1", false)]
    [InlineData(null, "2001:db8::10", "https://[2001:DB8::10]:2083/?session=1", true)]
    [InlineData("bücher.example", "203.0.113.10", "https://xn--bcher-kva.example:2083/?session=1", true)]
    public async Task SsoLinkMustBeOnTheServersOwnHost(string? hostname, string ip, string url, bool issued)
    {
        _cwp.Answer($$$"""{"status":"OK","msj":{"details":[{"user":"alice","url":"{{{url}}}"}]}}""");

        var result = await _cwp.Plugin().CreateSsoLinkAsync(
            new PanelSsoContext(Server with { Hostname = hostname, IpAddress = ip }, Service), CancellationToken.None);

        Assert.Equal(issued ? PanelSsoResult.Issued(url) : PanelSsoResult.Refused(PanelRefusalReason.RejectedByPanel), result);
    }

    [Fact]
    public async Task UsageWithoutAccountInfoReadsTheAccount()
    {
        const string NoInfo = """{"status":"OK","result":{"domains":[]}}""";
        // The first usage call meets NoInfo and then an empty read-back, giving NotFound. The
        // second meets NoInfo and then a listed alice: the account exists but has no figures, so
        // the call throws.
        _cwp.Answer(NoInfo).Answer(NoRecords).Answer(NoInfo).Answer(Listed("alice:active:basic"));
        var plugin = _cwp.Plugin();

        Assert.Equal(PanelUsageResult.NotFound(), await plugin.GetUsageAsync(new PanelAccountContext(Server, Service), CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => plugin.GetUsageAsync(new PanelAccountContext(Server, Service), CancellationToken.None));
    }

    [Fact]
    public async Task PackageListDropsRepeatsAndReadsZeroAsUnlimited()
    {
        // A repeat of the same name is dropped and the first row is kept, yet "Basic" is kept
        // beside "basic", so the repeat check heeds case. 0, "0", -1 and "" all read as null. The
        // string "1" becomes 1,048,576 bytes. 3.5 and 3,000,000,000, which is beyond int range,
        // also read as null. A blank name and the bare string "gold" are dropped.
        _cwp.Answer("""
            {"status":"OK","msj":[
              {"package_name":"basic","disk_quota":0,"bandwidth":"0","email_accounts":0,"databases":-1,"addons_domains":""},
              {"package_name":"basic","disk_quota":9,"bandwidth":9,"email_accounts":9,"databases":9,"addons_domains":9},
              {"package_name":"Basic","disk_quota":"1","bandwidth":3.5,"email_accounts":3000000000,"databases":2,"addons_domains":3},
              {"package_name":" "},"gold"]}
            """);

        var result = await _cwp.Plugin().ListPackagesAsync(new PanelListPackagesContext(Server), CancellationToken.None);

        Assert.Equal(
            [new PanelPackageDetails("basic", null, null, null, null, null), new PanelPackageDetails("Basic", 1_048_576, null, null, 2, 3)],
            result.Value!);
        Assert.Equal(PanelRefusalReason.RejectedByPanel,
            (await _cwp.Answer(Refusal).Plugin().ListPackagesAsync(new PanelListPackagesContext(Server), CancellationToken.None)).Reason);
    }

    [Theory]
    [InlineData(null, "{}", PanelConnectionOutcome.NotConfigured)]
    [InlineData(Key, null, PanelConnectionOutcome.Unreachable)]
    [InlineData(Key, "<html>It works!</html>", PanelConnectionOutcome.Unreachable)]
    [InlineData(Key, WrongKey, PanelConnectionOutcome.AuthenticationFailed)]
    public async Task ConnectionTestTellsItsFailures(string? key, string? reply, PanelConnectionOutcome outcome)
    {
        _cwp.Answer(reply);

        var result = await _cwp.Plugin().TestConnectionAsync(new PanelTestConnectionContext(Server with { AccessHash = key }), CancellationToken.None);

        Assert.Equal(PanelConnectionTestResult.Failed(outcome), result);
    }

    [Theory]
    [InlineData(null, 50, "u000", "50")]
    [InlineData("-50", 50, "u000", "50")]
    [InlineData("100", 20, "u100", null)]
    public async Task AccountListWalksByCursor(string? cursor, int count, string first, string? next)
    {
        // There are 120 accounts and a page holds 50. A null cursor, or "-50", starts at u000 and
        // hands back "50". Cursor "100" gets the last 20 accounts from u100 on, and a null
        // NextCursor marks the end.
        _cwp.Answer(Listed(Enumerable.Range(0, 120).Select(index => $"u{index:000}:active:basic").ToArray()));

        var result = await _cwp.Plugin().ListAccountsAsync(new PanelListAccountsContext(Server, PanelAccountLevel.User, cursor), CancellationToken.None);

        Assert.Equal((count, first, next), (result.Accounts!.Count, result.Accounts[0].Reference, result.NextCursor));
    }

    [Fact]
    public async Task ResellerListIsRefusedBeforeAnyCall()
    {
        // Listing at reseller level is refused before any post.
        var result = await _cwp.Plugin().ListAccountsAsync(new PanelListAccountsContext(Server, PanelAccountLevel.Reseller, null), CancellationToken.None);

        Assert.Equal(PanelAccountListResult.Refused(PanelRefusalReason.RejectedByPanel), result);
        Assert.Empty(_cwp.Posts);
    }

    [Fact]
    public async Task UnreadableAccountListIsNotNoAccount()
    {
        // A list reply whose msj is an object rather than an array makes the job throw instead of
        // reporting no account. The next call meets a plain refusal and gives RejectedByPanel.
        _cwp.Answer("""{"status":"OK","msj":{"username":"alice"}}""").Answer(Refusal);
        var plugin = _cwp.Plugin();

        await Assert.ThrowsAsync<InvalidOperationException>(() => plugin.GetAccountAsync(new PanelAccountContext(Server, Service), CancellationToken.None));
        Assert.Equal(ValueResult<PanelAccount, PanelRefusalReason>.Refused(PanelRefusalReason.RejectedByPanel),
            await plugin.GetAccountAsync(new PanelAccountContext(Server, Service), CancellationToken.None));
    }
}
