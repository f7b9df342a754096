using System.Net;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.Cwp.Infrastructure;

/// <summary>
/// Scrubs an account's API key out of text that may be made public, wherever it appears and in whatever form
/// it was written in.
/// </summary>
internal static class CwpSecretMask
{
    /// <summary>
    /// The shortest run of the key's characters that is masked on its own.
    /// </summary>
    public const int MinFragmentLength = 8;

    /// <summary>The placeholder written in the place of a removed token.</summary>
    public const string Mask = "[key]";

    /// <summary>
    /// Replaces every spelling of <paramref name="secret"/> in <paramref name="text"/> with
    /// <see cref="Mask"/>.
    /// </summary>
    public static string Apply(string text, string secret)
    {
        // With no key there is nothing to mask, and the fragment pass is skipped as well.
        if (string.IsNullOrEmpty(secret))
        {
            return text;
        }

        // Longest form first, so the longer encoded spelling is replaced as a whole rather than having the
        // short one cut out of the middle of it and leave its own tail behind.
        var spellings = new[] { secret, secret.Trim(), Uri.EscapeDataString(secret), WebUtility.UrlEncode(secret) }
            .Where(form => form.Length > 0)
            .Distinct()
            .OrderByDescending(form => form.Length);

        foreach (var form in spellings)
        {
            // Matching ignores case, so the key written in another letter case is still replaced.
            text = text.Replace(form, Mask, StringComparison.OrdinalIgnoreCase);
        }

        // Runs after the whole spellings, to catch a key that appears cut short or split.
        return MaskFragments(text, secret);
    }

    /// <summary>
    /// Masks runs of the key's own characters that the spellings above never see.
    /// </summary>
    private static string MaskFragments(string text, string secret)
    {
        var masked = new StringBuilder(text.Length);
        var index = 0;

        while (index < text.Length)
        {
            var length = LongestFragment(text, index, secret);

            // Shorter runs stay, so text sharing only a few characters with the key survives: a
            // run of 7 key characters is kept, a run of 8 becomes the mask.
            if (length >= MinFragmentLength)
            {
                masked.Append(Mask);
                index += length;
                continue;
            }

            masked.Append(text[index]);
            index++;
        }

        return masked.ToString();
    }

    /// <summary>The length of the longest run of the key's own characters at a point in the text.</summary>
    private static int LongestFragment(string text, int start, string secret)
    {
        var length = 0;

        // The run grows one character at a time while it is still a substring of the key, ignoring
        // case.
        while (start + length < text.Length
            && secret.AsSpan().IndexOf(text.AsSpan(start, length + 1), StringComparison.OrdinalIgnoreCase) >= 0)
        {
            length++;
        }

        return length;
    }
}
