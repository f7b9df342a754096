namespace Renrelia.Hostpanel.Plugins.Cwp.Infrastructure.Json;

/// <summary>
/// Turns the megabyte quotas CWP hands back into bytes, and counts into <c>int</c> columns. Split into
/// plain conversions and limit readings, where a non-positive figure means no cap was reported.
/// </summary>
internal static class CwpQuota
{
    /// <summary>
    /// 2^20. Bytes multiplies only when megabytes is at most long.MaxValue / 1,048,576 =
    /// 8,796,093,022,207. A larger or null figure gives null instead of overflowing, and 2048 MB
    /// gives 2,147,483,648.
    /// </summary>
    private const long BytesPerMegabyte = 1_048_576;

    /// <summary>Megabytes as bytes; null when the value is missing or would overflow.</summary>
    public static long? Bytes(long? megabytes) => megabytes <= long.MaxValue / BytesPerMegabyte ? megabytes * BytesPerMegabyte : null;

    /// <summary>
    /// The figure for a disk or bandwidth quota. Anything not positive reads as unknown.
    /// </summary>
    public static long? ByteLimit(long? megabytes) => megabytes is > 0 ? Bytes(megabytes) : null;

    /// <summary>
    /// A count kept as an <c>int?</c>: a figure that does not fit the column is unknown rather than a
    /// reason to fail.
    /// </summary>
    public static int? Count(long? count) => count <= int.MaxValue ? (int?)count : null;

    /// <summary>
    /// <see cref="Count"/> for an allowance, where a non-positive count means CWP had no cap to report — the
    /// same reading <see cref="ByteLimit"/> puts on disk and bandwidth quotas.
    /// </summary>
    public static int? CountLimit(long? count) => count is > 0 ? Count(count) : null;
}
