using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Cwp.Domain;

/// <summary>
/// The resource limits handed to CWP's account <c>add</c>, parsed from per-server settings with fallbacks
/// when nothing usable is configured.
/// </summary>
public static class CwpAccountDefaults
{
    /// <summary>
    /// Returned by InodeLimit only when the setting does not parse. A configured 0 is kept too,
    /// unlike the positive-only fallbacks of Limit.
    /// </summary>
    public const int DefaultInodeLimit = 0;
    public const int DefaultProcessLimit = 40;
    public const int DefaultOpenFileLimit = 150;

    /// <summary>
    /// The configured positive whole number, or <paramref name="fallback"/> when the setting is missing,
    /// not a number, or not positive.
    /// </summary>
    public static int Limit(string? configured, int fallback) =>
        int.TryParse(configured, NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value > 0
            ? value
            : fallback;

    /// <summary>
    /// NumberStyles.None admits no sign, so negatives fall back to 0. Unlike Limit, an explicit 0
    /// is accepted.
    /// </summary>
    public static int InodeLimit(string? configured) =>
        int.TryParse(configured, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : DefaultInodeLimit;

    /// <summary>
    /// Only text bool.TryParse reads as true, such as "true" or "True", switches this on. Null,
    /// "1", "yes" and anything unparseable are false.
    /// </summary>
    public static bool Switch(string? configured) =>
        bool.TryParse(configured, out var value) && value;
}
