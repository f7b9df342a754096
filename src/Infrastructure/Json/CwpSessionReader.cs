using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Cwp.Infrastructure.Wire;

namespace Renrelia.Hostpanel.Plugins.Cwp.Infrastructure.Json;

/// <summary>
/// Reads the single-use link out of <c>/v1/user_session</c>. Kept apart from the PHP-API readers, since this
/// reply is decoded into a typed envelope.
/// </summary>
internal static class CwpSessionReader
{
    /// <summary>
    /// The link for <paramref name="username"/>, or null when the panel did not send one. Matched on the
    /// reply's own <c>user</c> rather than read off the first row: the detail array carries an entry per
    /// name the call asked about, and a reply without the caller's account in it is treated like one the
    /// panel refused.
    /// </summary>
    public static string? ReadUrl(string raw, string username)
    {
        var wire = TryDeserialize(raw);
        // A blank body, JSON that does not fit the envelope, and a non-OK status all give null,
        // the same as a reply without the link.
        if (wire is null || !CwpReplyReader.IsOk(wire.Status))
        {
            return null;
        }

        // Case-insensitive match on user. A missing msj or details gives null.
        var detail = wire.Payload?.Details?.Find(entry => string.Equals(entry.User, username, StringComparison.OrdinalIgnoreCase));
        // A matched row whose url is blank counts as no link.
        return string.IsNullOrWhiteSpace(detail?.Url) ? null : detail.Url;
    }

    private static CwpSessionWire? TryDeserialize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        try
        {
            // A refusal whose msj is a sentence does not fit CwpSessionPayloadWire. That mismatch
            // throws JsonException, which is caught below. A JSON null literal returns null.
            return JsonSerializer.Deserialize<CwpSessionWire>(raw);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
