using System.Globalization;
using System.Text;

namespace DouyinInteraction.Core.Text;

public static class TextNormalizer
{
    /// <summary>
    /// Folds full-width forms (NFKC) and case, and keeps only letters and digits, so "发货？ " and
    /// "发货" compare alike.
    /// </summary>
    public static string NormalizeCommentText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var builder = new StringBuilder(text.Length);
        foreach (var ch in text.Normalize(NormalizationForm.FormKC))
        {
            if (char.IsLetterOrDigit(ch)) builder.Append(char.ToLower(ch, CultureInfo.InvariantCulture));
        }
        return builder.ToString();
    }
}
