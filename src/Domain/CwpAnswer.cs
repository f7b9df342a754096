namespace Renrelia.Hostpanel.Plugins.Cwp.Domain;

/// <summary>A CWP API reply, reduced to the three places the module needs to tell apart.</summary>
/// <remarks>
/// CWP reports "no such account" and "not allowed to read that account" as distinct things, and
/// answers a status check for a username it does not hold — which a bare <c>.Data</c> unwrap would
/// misread as the account being gone. Keeping the three together lets a lookup park the service
/// rather than report it absent.
/// </remarks>
public sealed record CwpAnswer<T> where T : class
{
    /// <summary>
    /// Private, so only the three factories build one: at most one flag is set, and only Of sets
    /// Value.
    /// </summary>
    private CwpAnswer(bool accessDenied, bool accountMissing, T? value)
    {
        AccessDenied = accessDenied;
        AccountMissing = accountMissing;
        Value = value;
    }

    /// <summary>
    /// Denied and Missing are each one shared instance per closed type T, and neither carries a
    /// value.
    /// </summary>
    public static CwpAnswer<T> Denied { get; } = new(accessDenied: true, accountMissing: false, value: null);

    public static CwpAnswer<T> Missing { get; } = new(accessDenied: false, accountMissing: true, value: null);

    /// <summary>An answer that carries the account CWP reported.</summary>
    public static CwpAnswer<T> Of(T value) => new(accessDenied: false, accountMissing: false, value);

    /// <summary>CWP reported a permissions problem rather than an answer about the account.</summary>
    public bool AccessDenied { get; }

    /// <summary>CWP reported that no such account is held (the API shape of a 404).</summary>
    public bool AccountMissing { get; }

    /// <summary>
    /// The account, when CWP answered about it.
    /// </summary>
    /// <remarks>
    /// Only ever set by <see cref="Of"/>, so where neither <see cref="AccessDenied"/> nor
    /// <see cref="AccountMissing"/> holds the value is guaranteed non-null — the nullable
    /// type only does not say so to the compiler.
    /// </remarks>
    public T? Value { get; }
}
