using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Cwp.Domain;
using Renrelia.Hostpanel.Plugins.Cwp.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Cwp.Infrastructure.Wire;

namespace Renrelia.Hostpanel.Plugins.Cwp.Infrastructure.Json;

/// <summary>
/// Reads CWP's <c>/v1/account</c> list reply — the answer to "do you know this login already?".
/// </summary>
internal static class CwpAccountListReader
{
    private const string SuspendedState = "suspended";
    private const string NoRecordsSentence = "no records exist";
    private const string NotAList = "The panel answered something that is not its account list.";

    /// <summary>
    /// Every account in the reply, or <c>null</c> when the panel refused the call. An empty list means the
    /// reply named no accounts: <c>msj</c> was missing, a sentence, or null.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The panel answered with nothing we recognise, so the caller surfaces it instead of concluding
    /// anything about the account.
    /// </exception>
    public static IReadOnlyList<CwpAccountDetail>? Read(string raw)
    {
        // This runs first because ReadKind throws on a blank body, invalid JSON, or a root without
        // a string status. Only a well-formed envelope reaches the parse below.
        if (CwpReplyReader.ReadKind(raw) == CwpReplyKind.Refused)
        {
            return null;
        }

        using var document = JsonDocument.Parse(raw);
        // A missing msj, a null msj, or any sentence at all counts as no accounts. The sentence is
        // not compared with NoRecordsSentence here; only IsRecognised does that.
        if (!document.RootElement.TryGetProperty(CwpWireFields.Message, out var payload)
            || payload.ValueKind is JsonValueKind.String or JsonValueKind.Null)
        {
            return Array.Empty<CwpAccountDetail>();
        }

        // An object, number or boolean msj throws rather than reporting an empty list. Otherwise a
        // caller could wrongly conclude the login is unknown.
        if (payload.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidOperationException(NotAList);
        }

        var accounts = new List<CwpAccountDetail>();
        foreach (var entry in payload.EnumerateArray())
        {
            // Entries that are not objects, or that lack a non-blank string username, are skipped
            // without failing the rest of the list.
            var username = entry.ValueKind == JsonValueKind.Object ? CwpJson.ReadString(entry, CwpWireFields.ListUser) : null;
            if (string.IsNullOrWhiteSpace(username))
            {
                continue;
            }

            // Only a status of "suspended" in any letter case marks the account suspended. A
            // missing or other status reads as active.
            var state = CwpJson.ReadString(entry, CwpWireFields.ListStatus);
            accounts.Add(new CwpAccountDetail(
                username,
                CwpJson.ReadString(entry, CwpWireFields.Domain) ?? string.Empty,
                string.Equals(state, SuspendedState, StringComparison.OrdinalIgnoreCase),
                CwpJson.ReadString(entry, CwpWireFields.PackageName))
            {
                IpAddress = ReadIpAddress(entry),
            });
        }

        return accounts;
    }

    /// <summary>
    /// Whether a reply is recognisable as the panel's account list: an object whose <c>msj</c> is either a
    /// list or the panel's own sentence for an empty one.
    /// </summary>
    public static bool IsRecognised(string raw)
    {
        // Unlike Read, malformed JSON returns false here instead of throwing.
        try
        {
            using var document = JsonDocument.Parse(raw);
            // The empty-list sentence is matched after trimming and case-insensitively. Any other
            // sentence makes the reply unrecognised.
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty(CwpWireFields.Message, out var payload)
                && (payload.ValueKind == JsonValueKind.Array
                    || (payload.ValueKind == JsonValueKind.String
                        && string.Equals(payload.GetString()?.Trim(), NoRecordsSentence, StringComparison.OrdinalIgnoreCase)));
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// The account's own <c>ip_address</c>, or <c>null</c> when the panel left it blank or answered something
    /// that is not an IP address. An IPv4 address must be a plain dotted quad.
    /// </summary>
    private static string? ReadIpAddress(JsonElement entry)
    {
        // IPAddress.TryParse also accepts short IPv4 forms such as "10.1" or a bare number.
        // Requiring exactly three dots rejects those, while IPv6 passes unchecked.
        var address = CwpJson.ReadString(entry, CwpWireFields.ListIpAddress)?.Trim();

        return System.Net.IPAddress.TryParse(address, out var parsed)
            && (parsed.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
                || address!.Count(static character => character == '.') == 3)
                ? address
                : null;
    }
}
