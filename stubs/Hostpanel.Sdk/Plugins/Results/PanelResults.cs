// Stands in for the host program's SDK: the results a provisioning plug-in answers its jobs with.
// Each keeps what it was made with, so that the host can read and print it.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Hostpanel.Sdk.Plugins.Results;

/// <summary>
/// PanelResultKind names the outcomes, and each result record pairs a kind with the fields that
/// outcome fills: a refusal reason, a created name and URL, usage, or a page of accounts with its
/// next cursor. The static factories set one kind and fill only its fields, leaving the rest null;
/// ValueResult gives that shape to any class value and enum reason, and PanelConnectionTestResult
/// carries a connection outcome in place of a reason.
/// </summary>
public enum PanelResultKind
{
    Done,
    AlreadyDone,
    Created,
    AlreadyExists,
    Issued,
    Read,
    Connected,
    Page,
    NotFound,
    Refused,
    Failed,
}

public sealed record PanelCreateResult(
    PanelResultKind Kind, PanelRefusalReason? Reason = null, string? Username = null, string? Domain = null, string? PanelUrl = null)
{
    public static PanelCreateResult Created(string username, string panelUrl) =>
        new(PanelResultKind.Created, Username: username, PanelUrl: panelUrl);

    public static PanelCreateResult AlreadyExists(string username, string? domain, string panelUrl) =>
        new(PanelResultKind.AlreadyExists, Username: username, Domain: domain, PanelUrl: panelUrl);

    public static PanelCreateResult Refused(PanelRefusalReason reason) => new(PanelResultKind.Refused, reason);
}

public sealed record PanelActionResult(PanelResultKind Kind, PanelRefusalReason? Reason = null)
{
    public static PanelActionResult Done() => new(PanelResultKind.Done);

    public static PanelActionResult AlreadyDone() => new(PanelResultKind.AlreadyDone);

    public static PanelActionResult NotFound() => new(PanelResultKind.NotFound);

    public static PanelActionResult Refused(PanelRefusalReason reason) => new(PanelResultKind.Refused, reason);
}

public sealed record PanelSsoResult(PanelResultKind Kind, PanelRefusalReason? Reason = null, string? Url = null)
{
    public static PanelSsoResult Issued(string url) => new(PanelResultKind.Issued, Url: url);

    public static PanelSsoResult NotFound() => new(PanelResultKind.NotFound);

    public static PanelSsoResult Refused(PanelRefusalReason reason) => new(PanelResultKind.Refused, reason);
}

public sealed record PanelUsageResult(PanelResultKind Kind, PanelRefusalReason? Reason = null, PanelUsage? Usage = null)
{
    public static PanelUsageResult Read(PanelUsage usage) => new(PanelResultKind.Read, Usage: usage);

    public static PanelUsageResult NotFound() => new(PanelResultKind.NotFound);

    public static PanelUsageResult Refused(PanelRefusalReason reason) => new(PanelResultKind.Refused, reason);
}

public sealed record ValueResult<TValue, TReason>(PanelResultKind Kind, TReason? Reason = null, TValue? Value = null)
    where TValue : class
    where TReason : struct, Enum
{
    public static ValueResult<TValue, TReason> Done(TValue value) => new(PanelResultKind.Done, Value: value);

    public static ValueResult<TValue, TReason> NotFound() => new(PanelResultKind.NotFound);

    public static ValueResult<TValue, TReason> Refused(TReason reason) => new(PanelResultKind.Refused, reason);
}

public sealed record PanelConnectionTestResult(PanelResultKind Kind, PanelConnectionOutcome? Failure = null, int? AccountsUsed = null)
{
    public static PanelConnectionTestResult Connected(int? accountsUsed) => new(PanelResultKind.Connected, AccountsUsed: accountsUsed);

    public static PanelConnectionTestResult Failed(PanelConnectionOutcome outcome) => new(PanelResultKind.Failed, outcome);
}

public sealed record PanelAccountListResult(
    PanelResultKind Kind, PanelRefusalReason? Reason = null, IReadOnlyList<PanelAccount>? Accounts = null, string? NextCursor = null)
{
    public static PanelAccountListResult Page(IReadOnlyList<PanelAccount> accounts, string? nextCursor) =>
        new(PanelResultKind.Page, Accounts: accounts, NextCursor: nextCursor);

    public static PanelAccountListResult Refused(PanelRefusalReason reason) => new(PanelResultKind.Refused, reason);
}
