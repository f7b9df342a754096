using System.Linq;
using System.Net;
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Cwp.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Cwp.Infrastructure.Wire;

namespace Renrelia.Hostpanel.Plugins.Cwp.Infrastructure.Json;

/// <summary>
/// Reads the shapes CWP answers a call in, deliberately by hand rather than through a typed wire
/// record: the envelope is one <c>status</c> string and a <c>msj</c> that may be a sentence, a list or an
/// object. <c>/v1/user_session</c>, which does send back a typed envelope, keeps its own reader.
/// </summary>
internal static class CwpReplyReader
{
    /// <summary>
    /// Compared case-insensitively, so "ok" also counts as affirmative.
    /// </summary>
    private const string OkStatus = "OK";
    private const int MaxExcerptLength = 120;

    /// <summary>
    /// Longer messages get cut before scanning too, not just before producing an excerpt: the masking below
    /// walks every char of the input, and a body the panel echoes back can be arbitrarily long.
    /// </summary>
    private const int MaxScanLength = 1024;
    /// <summary>
    /// Raised for null or whitespace-only bodies before any parse is attempted.
    /// </summary>
    private const string EmptyBody = "The panel answered an empty body.";
    private const string NotPanelApi = "The panel answered something that is not its API.";

    /// <summary>
    /// The panel's own way of saying the named account is no longer on it — distinct from the access
    /// refusals below.
    /// </summary>
    private const string AccountMissingMarker = "user does not exist";

    /// <summary>
    /// Wording an access refusal arrives with when the panel did not send an HTTP status for it.
    /// Kept narrow on purpose, so that an unrecognised wording is not read as a key problem.
    /// </summary>
    private static readonly string[] AccessMarkers =
    [
        "api key required", "invalid api key", "wrong api key", "missing api key",
        "api key is not valid", "api key not valid", "api_key required", "invalid api_key",
        "missing api_key", "ip not allowed", "ip is not allowed", "key does not exist",
        "unauthorized host", "key off",
    ];

    /// <summary>
    /// The members a reply may carry its sentence in, in the order they are looked at.
    /// </summary>
    private static readonly string[] ErrorMessageMembers = [CwpWireFields.Message, CwpWireFields.Result, CwpWireFields.ErrorMessage];

    /// <summary>Whether an HTTP status means the request was refused access: <c>401</c> or <c>403</c>.</summary>
    public static bool IsAccessStatus(HttpStatusCode status) =>
        status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;

    /// <summary>
    /// <paramref name="excerpt"/> is the part of the panel's own sentence that survives the trip into a
    /// toast: control characters blanked, the secret masked, cut short. Empty when there is nothing worth
    /// showing.
    /// </summary>
    public static bool TryReadAccessRefusal(HttpStatusCode status, string? raw, string? apiKey, out string excerpt)
    {
        // ReadErrorMessage is null for OK replies, so marker wording is only looked for in non-OK
        // replies. A 401 or 403 counts as refused whatever the body says.
        var message = ReadErrorMessage(raw);
        // Markers match as case-insensitive substrings anywhere in the sentence.
        var refused = IsAccessStatus(status) || (message is not null
                                                 && AccessMarkers.Any(marker => message.Contains(marker, StringComparison.OrdinalIgnoreCase)));
        // A 401 or 403 with no readable sentence still returns true, with an empty excerpt.
        excerpt = refused ? Excerpt(message ?? string.Empty, apiKey) : string.Empty;
        return refused;
    }

    /// <summary>The panel's sentence of a non-OK reply as a safe excerpt; empty when there is none.</summary>
    public static string ReadErrorExcerpt(string? raw, string? apiKey)
    {
        var message = ReadErrorMessage(raw);
        return message is null ? string.Empty : Excerpt(message, apiKey);
    }

    /// <summary>
    /// The panel's own sentence of a reply, whatever its status, as a safe excerpt; empty when the reply
    /// carries none.
    /// </summary>
    public static string ReadSentenceExcerpt(string? raw, string? apiKey)
    {
        // Unlike ReadErrorExcerpt, this also reads the sentence of an OK reply.
        using var document = Parse(raw);
        var sentence = document is null ? null : ReadSentence(document.RootElement);
        return sentence is null ? string.Empty : Excerpt(sentence, apiKey);
    }

    /// <summary>Whether a non-OK reply names a missing account rather than refusing one.</summary>
    public static bool IsAccountMissing(string? raw) =>
        ReadErrorMessage(raw)?.Contains(AccountMissingMarker, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>Whether a reply's <c>status</c> is the affirmative one.</summary>
    public static bool IsOk(string status) => string.Equals(status, OkStatus, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The <c>status</c> of a PHP-API reply, which is the one thing every method answers in.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// Nothing at all came back, or it is not a CWP reply — both of which the caller reports as a panel
    /// fault rather than a refusal.
    /// </exception>
    public static CwpReplyKind ReadKind(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new InvalidOperationException(EmptyBody);
        }

        // Invalid JSON is reported as not the panel's API rather than as a refusal.
        using var document = Parse(raw) ?? throw new InvalidOperationException(NotPanelApi);

        var root = document.RootElement;
        // A status that is missing or not a string, such as a number, means the body is not a
        // panel reply.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty(CwpWireFields.Status, out var status)
            || status.ValueKind != JsonValueKind.String)
        {
            throw new InvalidOperationException(NotPanelApi);
        }

        // Every string status other than OK, including an empty one, is Refused.
        return IsOk(status.GetString()!) ? CwpReplyKind.Accepted : CwpReplyKind.Refused;
    }

    /// <summary>The panel's sentence of a non-OK reply; null when <paramref name="raw"/> is not shaped like one, or carries no string to show.</summary>
    private static string? ReadErrorMessage(string? raw)
    {
        using var document = Parse(raw);
        // Valid JSON that is not an object, such as an array or a bare string, carries no
        // sentence.
        if (document is null || document.RootElement.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var root = document.RootElement;
        return root.TryGetProperty(CwpWireFields.Status, out var status)
               && status.ValueKind == JsonValueKind.String
               && !IsOk(status.GetString()!)
            ? ReadSentence(root)
            : null;
    }

    /// <summary>The panel's sentence in whichever member the reply happens to carry it in; null when none of them holds a string.</summary>
    private static string? ReadSentence(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Order matters. If msj is a list or object, a string in result or message is used
        // instead. For example, {"status":"Error","msj":[],"message":"x"} gives "x".
        foreach (var member in ErrorMessageMembers)
        {
            if (root.TryGetProperty(member, out var value) && value.ValueKind == JsonValueKind.String)
            {
                return value.GetString();
            }
        }

        return null;
    }

    /// <summary>
    /// Cuts the message to at most <see cref="MaxScanLength" /> chars, masks the secret, blanks control
    /// characters and cuts the result to <see cref="MaxExcerptLength" />: this text reaches a toast, and the
    /// panel may echo the key back.
    /// </summary>
    private static string Excerpt(string message, string? apiKey)
    {
        // Bounding first caps the masking and flattening work at 1024 chars, however long the
        // echoed body is.
        var bounded = message.Length <= MaxScanLength ? message : message[..MaxScanLength];
        // Masking runs before the 120-char cut so the key is still whole when it is searched for.
        var masked = CwpSecretMask.Apply(bounded, apiKey);
        // Newlines, tabs and other control chars become spaces so the excerpt stays on one line.
        // Trim runs before the cut so padding does not use up the 120 chars.
        var flattened = new string(masked.Select(character => char.IsControl(character) ? ' ' : character).ToArray()).Trim();
        return flattened.Length <= MaxExcerptLength ? flattened : flattened[..MaxExcerptLength];
    }

    private static JsonDocument? Parse(string? raw)
    {
        try
        {
            // A null body and a JsonException are turned into null.
            return raw is null ? null : JsonDocument.Parse(raw);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
