using System.Globalization;
using Renrelia.Hostpanel.Plugins.Cwp.Infrastructure.Enums;

namespace Renrelia.Hostpanel.Plugins.Cwp.Infrastructure.Wire;

/// <summary>One form posted to CWP's <c>/v1/</c> entry point.</summary>
/// <remarks>
/// An account is created with <c>action=add</c>, its limits are the
/// <c>inode</c>/<c>limit_nproc</c>/<c>limit_nofile</c> fields, and a plan change is an update.
/// </remarks>
internal sealed class CwpAccountForm
{
    /// <summary>The panel administrator's API key.</summary>
    public required string Key { get; init; }

    /// <summary>The operation.</summary>
    public CwpAction? Action { get; init; }

    /// <summary>The account's domain.</summary>
    public string? Domain { get; init; }

    /// <summary>The system username the account is the record of.</summary>
    public string? User { get; init; }

    /// <summary>The panel password.</summary>
    public string? Pass { get; init; }

    /// <summary>The CWP package the account runs on.</summary>
    public string? Package { get; init; }

    /// <summary>The contact address.</summary>
    public string? Email { get; init; }

    /// <summary>The inode ceiling.</summary>
    public int? Inode { get; init; }

    /// <summary>The process ceiling.</summary>
    public int? LimitNproc { get; init; }

    /// <summary>The open-file ceiling.</summary>
    public int? LimitNofile { get; init; }

    /// <summary>The server IP the account binds to.</summary>
    public string? ServerIps { get; init; }

    /// <summary>Whether automatic SSL is requested for the account.</summary>
    public bool AutoSsl { get; init; }

    /// <summary>Whether CWP backs the new account up.</summary>
    /// <remarks>
    /// Sent as <c>on</c> only when set.
    /// </remarks>
    public bool Backup { get; init; }

    /// <summary>
    /// How long an issued session URL stays valid, in hours.
    /// </summary>
    public int? TimerHours { get; init; }

    /// <summary>
    /// The form's fields, each present only when it was set to something worth sending.
    /// </summary>
    public FormUrlEncodedContent ToFormContent()
    {
        // Key is the one field always posted; every other field below is left out when unset.
        var content = new List<KeyValuePair<string, string>>
        {
            new("key", Key),
        };

        // A null action leaves the field out, as the connection test does.
        AddIfSet(content, "action", (Action is { } action) ? WireAction(action) : null);
        AddIfSet(content, "domain", Domain);
        AddIfSet(content, "user", User);
        AddIfSet(content, "pass", Pass);
        AddIfSet(content, "package", Package);
        AddIfSet(content, "email", Email);
        // Written with the invariant culture so a limit such as 250000 never carries a group
        // separator.
        AddIfSet(content, "inode", Number(Inode));
        AddIfSet(content, "limit_nproc", Number(LimitNproc));
        AddIfSet(content, "limit_nofile", Number(LimitNofile));
        AddIfSet(content, "server_ips", ServerIps);
        // A false flag is left out rather than sent as 0 or off.
        AddIfSet(content, "autossl", AutoSsl ? "1" : null);
        AddIfSet(content, "backup", Backup ? "on" : null);
        AddIfSet(content, "timer", Number(TimerHours));

        return new FormUrlEncodedContent(content);
    }

    private static void AddIfSet(List<KeyValuePair<string, string>> fields, string name, string? value)
    {
        // An empty string is still sent; only null leaves the field out.
        if (value is not null)
        {
            fields.Add(new KeyValuePair<string, string>(name, value));
        }
    }

    private static string? Number(int? value) =>
        value?.ToString(CultureInfo.InvariantCulture);

    /// <summary>CWP's own spelling of the action.</summary>
    private static string WireAction(CwpAction action) => action switch
    {
        CwpAction.Add => "add",
        CwpAction.Suspend => "susp",
        CwpAction.Unsuspend => "unsp",
        CwpAction.Delete => "del",
        CwpAction.Update => "udp",
        CwpAction.List => "list",
        _ => throw new ArgumentOutOfRangeException(nameof(action), action, "The action has no wire spelling."),
    };
}
