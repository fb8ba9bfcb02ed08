/*
 * Matches spoken text to a configured command rule, first by exact text and then by embedding
 * similarity. InitializeAsync must run first: it normalizes and encodes every example of each
 * enabled rule into entries. MatchAsync normalizes its input the same way, rejects out-of-range
 * lengths and negating phrases, then tries exact matches before ranking rules by cosine score.
 */
using System.Text.RegularExpressions;
using DouyinInteraction.Core.Replies;

namespace DouyinInteraction.Core.Voice;

public sealed class VoiceCommandMatcher
{
    private IReplyEncoder _encoder;

    private Entry[] _entries;

    public VoiceCommandMatcher(IReplyEncoder encoder)
    {
        _encoder = encoder;
        _entries = [];
    }

    /// <summary>
    /// Disabled rules are skipped, and each stored example is normalized before encoding, so exact
    /// comparison against normalized input in MatchAsync works.
    /// </summary>
    public async Task InitializeAsync(IEnumerable<VoiceCommandRule> rules, CancellationToken token)
    {
        await _encoder.InitializeAsync(token).ConfigureAwait(false);
        List<Entry> entries = new List<Entry>();
        foreach (VoiceCommandRule rule in rules.Where(r => r.Enabled))
        {
            foreach (string text in rule.Examples)
            {
                string normalized = Normalize(text);
                float[] vector = await _encoder.EncodeAsync(normalized, token).ConfigureAwait(false);
                entries.Add(new Entry(rule, normalized, vector));
            }
        }

        _entries = entries.ToArray();
    }

    public async Task<VoiceCommandRule?> MatchAsync(string text, CancellationToken token)
    {
        text = Normalize(text);
        if (text.Length < 2 || text.Length > 128)
        {
            return null;
        }

        // Any input containing one of these phrases as a substring yields no match, even if it
        // also contains a command example.
        if (new[]
            {
                "不要", "不用", "别播", "别放", "别讲", "别说", "别介绍", "不讲", "不说", "不介绍",
                "不播放", "不播", "不需要", "先不", "先别", "暂时不", "无需", "停止", "取消"
            }.Any(text.Contains))
        {
            return null;
        }

        // DistinctBy collapses several identical examples of one rule; the same text under two
        // rules is ambiguous and returns null.
        VoiceCommandRule[] exactMatches = _entries.Where(e => e.Text == text).Select(e => e.Rule).DistinctBy(r => r.Id).ToArray();
        if (exactMatches.Length == 1)
        {
            return exactMatches[0];
        }

        if (exactMatches.Length > 1 || _entries.Length == 0)
        {
            return null;
        }

        // A two-character input can only match exactly, never by similarity.
        if (text.Length < 3)
        {
            return null;
        }

        float[] vector = await _encoder.EncodeAsync(text, token).ConfigureAwait(false);
        // Each rule's score is the best cosine across its examples.
        var ranked = _entries
            .GroupBy(e => e.Rule.Id)
            .Select(group => new
            {
                Rule = group.First().Rule,
                Score = group.Max(e => Cosine(vector, e.Vector))
            })
            .OrderByDescending(e => e.Score)
            .ToArray();
        // Example: top 0.90, second 0.85 gives a gap of 0.05, below 0.08, so null.
        if (ranked[0].Score < 0.82 || (ranked.Length != 1 && ranked[0].Score - ranked[1].Score < 0.08))
        {
            return null;
        }

        return ranked[0].Rule;
    }

    internal static string Normalize(string text)
    {
        return Regex.Replace(text.ToLowerInvariant(), "[\\s\\p{P}]", "");
    }

    /// <summary>
    /// Mismatched lengths or a zero vector give 0.0, which never passes the threshold.
    /// </summary>
    private static double Cosine(float[] a, float[] b)
    {
        if (a.Length != b.Length)
        {
            return 0.0;
        }

        double dot = 0.0;
        double normA = 0.0;
        double normB = 0.0;
        for (int i = 0; i < a.Length; i++)
        {
            dot += a[i] * b[i];
            normA += a[i] * a[i];
            normB += b[i] * b[i];
        }

        if (normA != 0.0 && normB != 0.0)
        {
            return dot / Math.Sqrt(normA * normB);
        }

        return 0.0;
    }

    private sealed record Entry(VoiceCommandRule Rule, string Text, float[] Vector);
}
