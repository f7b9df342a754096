/*
 * Reads the package list reply: a refused status gives null, a reply whose msj is not an array
 * throws, and otherwise each object entry with a non-blank name becomes a package. Only the first
 * entry per name is kept, matched case-sensitively. Each quota passes through
 * CwpJson.ReadWholeNumber and then CwpQuota, so disk and bandwidth megabytes become bytes, and
 * missing or non-positive figures become null.
 */
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Cwp.Domain;
using Renrelia.Hostpanel.Plugins.Cwp.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Cwp.Infrastructure.Wire;

namespace Renrelia.Hostpanel.Plugins.Cwp.Infrastructure.Json;

/// <summary>Reads CWP's <c>/v1/packages</c> reply.</summary>
internal static class CwpPackageListReader
{
    private const string NotAList = "The panel answered something that is not its package list.";

    /// <summary>
    /// The host's packages, de-duplicated by name, or <c>null</c> when the panel refused the call.
    /// </summary>
    /// <exception cref="InvalidOperationException">The reply carried no package list.</exception>
    public static IReadOnlyList<CwpPackage>? Read(string raw)
    {
        // ReadKind throws on an empty or non-JSON body, so by the parse below the text is known to
        // be valid JSON.
        if (CwpReplyReader.ReadKind(raw) == CwpReplyKind.Refused)
        {
            return null;
        }

        using var document = JsonDocument.Parse(raw);
        // Unlike the account list, a sentence or null msj is not read as an empty list here.
        if (!document.RootElement.TryGetProperty(CwpWireFields.Message, out var payload) || payload.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidOperationException(NotAList);
        }

        var packages = new List<CwpPackage>();
        // Ordinal comparison keeps "Basic" and "basic" as two packages.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in payload.EnumerateArray())
        {
            var name = entry.ValueKind == JsonValueKind.Object ? CwpJson.ReadString(entry, CwpWireFields.PackageName) : null;
            if (string.IsNullOrWhiteSpace(name) || !seen.Add(name))
            {
                continue;
            }

            // A disk quota of "1024" becomes 1,073,741,824 bytes; 0 becomes null.
            packages.Add(new CwpPackage(
                name,
                DiskLimitBytes: CwpQuota.ByteLimit(CwpJson.ReadWholeNumber(entry, CwpWireFields.PackageDiskQuota)),
                BandwidthLimitBytes: CwpQuota.ByteLimit(CwpJson.ReadWholeNumber(entry, CwpWireFields.BandwidthQuota)),
                MailboxesLimit: CwpQuota.CountLimit(CwpJson.ReadWholeNumber(entry, CwpWireFields.EmailAccounts)),
                DatabasesLimit: CwpQuota.CountLimit(CwpJson.ReadWholeNumber(entry, CwpWireFields.PackageDatabases)),
                DomainsLimit: CwpQuota.CountLimit(CwpJson.ReadWholeNumber(entry, CwpWireFields.AddonDomains))));
        }

        return packages;
    }
}
