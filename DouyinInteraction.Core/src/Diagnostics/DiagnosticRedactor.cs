using System.Text.RegularExpressions;

namespace DouyinInteraction.Core.Diagnostics;

internal static partial class DiagnosticRedactor
{
    /// <summary>
    /// Removes what the capture script lets through that can name a person: runs of seven or more
    /// digits (phone numbers, user and order ids) inside attribute values or text.
    /// </summary>
    internal static string Redact(string html) => LongDigits().Replace(html ?? "", "[number omitted]");

    [GeneratedRegex(@"\d{7,}")]
    private static partial Regex LongDigits();
}
