using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Cwp.Domain;
using Renrelia.Hostpanel.Plugins.Cwp.Infrastructure.Wire;

namespace Renrelia.Hostpanel.Plugins.Cwp.Infrastructure.Json;

/// <summary>
/// Reads the <c>account_info</c> block of <c>/v1/accountdetail</c> — CWP's one-call summary of an
/// account's usage and quotas — and counts the domain list by hand.
/// </summary>
internal static class CwpUsageReader
{
    /// <summary>
    /// Null when the reply carries no usable <c>account_info</c> block — anything not shaped like a
    /// successful answer.
    /// </summary>
    public static CwpUsage? Read(string raw)
    {
        try
        {
            // Malformed JSON gives null here, unlike the list readers, which throw.
            using var document = JsonDocument.Parse(raw);
            var root = document.RootElement;
            // Each condition must hold in turn: a string status that is OK, result an object, and
            // account_info an object inside it.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty(CwpWireFields.Status, out var status)
                || status.ValueKind != JsonValueKind.String
                || !CwpReplyReader.IsOk(status.GetString()!)
                || !root.TryGetProperty(CwpWireFields.Result, out var result)
                || result.ValueKind != JsonValueKind.Object
                || !result.TryGetProperty(CwpWireFields.AccountInfo, out var info)
                || info.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Used figures go through Bytes and Count, so zero usage stays 0. Limits go through
            // ByteLimit and CountLimit, so a zero limit reads as no cap. For example, space_usage
            // 0 gives 0 bytes and space_disk 0 gives null.
            return new CwpUsage(
                CwpQuota.Bytes(CwpJson.ReadWholeNumber(info, CwpWireFields.DiskUsed)),
                CwpQuota.ByteLimit(CwpJson.ReadWholeNumber(info, CwpWireFields.DiskQuota)),
                CwpQuota.Bytes(CwpJson.ReadWholeNumber(info, CwpWireFields.BandwidthUsed)),
                CwpQuota.ByteLimit(CwpJson.ReadWholeNumber(info, CwpWireFields.BandwidthQuota)),
                CwpQuota.Count(CwpJson.ReadWholeNumber(info, CwpWireFields.EmailAccountsUsed)),
                CwpQuota.CountLimit(CwpJson.ReadWholeNumber(info, CwpWireFields.EmailAccounts)),
                CwpQuota.Count(CwpJson.ReadWholeNumber(info, CwpWireFields.DatabasesUsed)),
                CwpQuota.CountLimit(CwpJson.ReadWholeNumber(info, CwpWireFields.DatabasesMax)),
                CountDomains(result),
                CwpQuota.CountLimit(CwpJson.ReadWholeNumber(info, CwpWireFields.AddonDomains)));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The number of entries in the reply's domain list. Null when the reply carries no domain list at all,
    /// so the column reads as unknown rather than as an account with nothing on it.
    /// </summary>
    private static int? CountDomains(JsonElement result) =>
        result.TryGetProperty(CwpWireFields.Domains, out var domains) && domains.ValueKind == JsonValueKind.Array ? domains.GetArrayLength() : null;
}
