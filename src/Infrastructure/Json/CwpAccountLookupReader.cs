using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Cwp.Domain;
using Renrelia.Hostpanel.Plugins.Cwp.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Cwp.Infrastructure.Wire;

namespace Renrelia.Hostpanel.Plugins.Cwp.Infrastructure.Json;

/// <summary>
/// Reads a per-account row from CWP's account query reply.
/// </summary>
/// <remarks>
/// <para>
/// The reply's <c>msj</c> payload is either a single object or an array.  This reader
/// walks each shape: single object → matched by <c>user</c>; array → first matching
/// element by <c>user</c>.
/// </para>
/// <para>
/// The reported <c>suspended</c> flag is set when it is <c>1</c>, <c>true</c>, or one of
/// the strings <c>"1"</c>, <c>"yes"</c> or <c>"true"</c>.
/// </para>
/// </remarks>
internal static class CwpAccountLookupReader
{
    public static CwpAccountLookup Read(string raw, string username)
    {
        // Only malformed JSON maps to Unknown; any other exception propagates.
        try
        {
            using var document = JsonDocument.Parse(raw);
            var root = document.RootElement;

            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty(CwpWireFields.Status, out var statusProp)
                || statusProp.ValueKind != JsonValueKind.String
                || !CwpReplyReader.IsOk(statusProp.GetString())
                || !root.TryGetProperty(CwpWireFields.Message, out var msjProp))
            {
                return CwpAccountLookup.Unknown;
            }

            // A reply that is ok but whose msj is null, a string or a number counts as Unknown,
            // not NotFound.
            return msjProp.ValueKind switch
            {
                JsonValueKind.Object => Match(msjProp, username),
                JsonValueKind.Array => MatchAny(msjProp, username),
                _ => CwpAccountLookup.Unknown,
            };
        }
        catch (JsonException)
        {
            return CwpAccountLookup.Unknown;
        }
    }

    private static CwpAccountLookup Match(JsonElement entry, string username)
    {
        var user = CwpJson.ReadString(entry, "user");
        // Usernames match case-insensitively. An entry without a string user counts as NotFound,
        // so array scanning goes on.
        if (user is null || !string.Equals(user, username, StringComparison.OrdinalIgnoreCase))
        {
            return CwpAccountLookup.NotFound;
        }

        var suspended = entry.TryGetProperty("suspended", out var suspendedProp)
            && IsFlagSet(suspendedProp);

        // A missing domain becomes an empty string, while a missing package stays null.
        return CwpAccountLookup.Found(new CwpAccountDetail(
            user,
            CwpJson.ReadString(entry, CwpWireFields.Domain) ?? string.Empty,
            suspended,
            CwpJson.ReadString(entry, "package")));
    }

    private static CwpAccountLookup MatchAny(JsonElement entries, string username)
    {
        foreach (var item in entries.EnumerateArray())
        {
            // Non-object array items are skipped instead of failing the lookup.
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // The first matching object wins, so any later duplicates are ignored.
            var match = Match(item, username);
            if (match.Outcome == CwpLookupOutcome.Found)
            {
                return match;
            }
        }

        return CwpAccountLookup.NotFound;
    }

    private static bool IsFlagSet(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.Number => value.TryGetInt32(out var n) && n == 1,
            JsonValueKind.String => value.GetString() is { } text
                && (text == "1"
                    || text.Equals("yes", StringComparison.OrdinalIgnoreCase)
                    || text.Equals("true", StringComparison.OrdinalIgnoreCase)),
            JsonValueKind.True => true,
            _ => false,
        };
    }
}
