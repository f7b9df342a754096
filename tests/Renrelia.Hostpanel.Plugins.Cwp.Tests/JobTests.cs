using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;

namespace Renrelia.Hostpanel.Plugins.Cwp.Tests;

/// <summary>One test a job, each through the real plug-in and the API client it builds.</summary>
public sealed class JobTests
{
    private readonly CwpReplies _cwp = new();

    [Fact]
    public async Task CreateAccountPostsTheNewAccount()
    {
        _cwp.Answer("""{"status":"OK","msj":"account created"}""");
        IProvisioningPanelAccountPlugin plugin = _cwp.Plugin();

        var result = await plugin.CreateAccountAsync(new PanelCreateAccountContext(
            CwpReplies.Server, CwpReplies.Service with { ProvisioningRef = null }, new PanelClient("alice@example.com"),
            new PanelPackage("basic"), PanelAccountLevel.User, "alice.example.com", "alice", "s3cret!"), CancellationToken.None);

        Assert.Equal(PanelCreateResult.Created("alice", "https://cwp.example.com:2083"), result);
        var post = Assert.Single(_cwp.Posts);
        Assert.Equal("/v1/account", post.Path);
        Assert.Equal(
            "key=k3y-Secret-0123456789&action=add&domain=alice.example.com&user=alice&pass=s3cret!&package=basic&email=alice@example.com"
            + "&inode=0&limit_nproc=40&limit_nofile=150&server_ips=203.0.113.10",
            string.Join('&', post.Form.AllKeys.Select(name => $"{name}={post.Form[name]}")));
    }
}
