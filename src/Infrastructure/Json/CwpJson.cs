using System.Globalization;
using System.Text.Json;

namespace Renrelia.Hostpanel.Plugins.Cwp.Infrastructure.Json;

/// <summary>
/// Small readers over a <see cref="JsonElement"/>. CWP mixes strings and numbers freely inside the same
/// object, so every reader settles for either and returns null rather than throwing on the other.
/// </summary>
internal static class CwpJson
{
    /// <summary>A string-valued member, untrimmed; null when it is missing or not a string.</summary>
    public static string? ReadString(JsonElement entry, string name) =>
        entry.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// A non-negative whole number, whichever shape the panel answered it as. Null for every value that is
    /// not one — missing, fractional, negative or an empty string.
    /// </summary>
    public static long? ReadWholeNumber(JsonElement entry, string name)
    {
        // A missing member is null, the same as one that is present but unusable.
        if (!entry.TryGetProperty(name, out var value))
        {
            return null;
        }

        // TryGetInt64 fails for fractions and numbers beyond long, so 3.5 gives null.
        // NumberStyles.None allows digits only, so "-1", " 5", "1,000" and "" all give null.
        var whole = value.ValueKind switch
        {
            JsonValueKind.Number => value.TryGetInt64(out var number) ? (long?)number : null,
            JsonValueKind.String => long.TryParse(value.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) ? (long?)parsed : null,
            _ => null,
        };

        // Negative values can still arrive as JSON numbers. They are dropped here, so -5 gives
        // null.
        return whole is >= 0 ? whole : null;
    }
}
