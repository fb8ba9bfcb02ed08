#nullable enable
namespace DouyinInteraction.Core.Voice
{
    public sealed class VoiceCommandMatcher
    {
        private global::DouyinInteraction.Core.Replies.IReplyEncoder _encoder;

        private VoiceCommandMatcher.Entry[] _entries;

        public VoiceCommandMatcher(global::DouyinInteraction.Core.Replies.IReplyEncoder encoder)
        {
            _encoder = encoder;
            _entries = global::System.Array.Empty<VoiceCommandMatcher.Entry>();
        }

        public async global::System.Threading.Tasks.Task InitializeAsync(global::System.Collections.Generic.IEnumerable<global::DouyinInteraction.Core.Voice.VoiceCommandRule> rules, global::System.Threading.CancellationToken token)
        {
            await _encoder.InitializeAsync(token).ConfigureAwait(false);
            global::System.Collections.Generic.List<VoiceCommandMatcher.Entry> entries = new global::System.Collections.Generic.List<VoiceCommandMatcher.Entry>();
            foreach (global::DouyinInteraction.Core.Voice.VoiceCommandRule rule in global::System.Linq.Enumerable.Where(rules, (global::DouyinInteraction.Core.Voice.VoiceCommandRule r) => r.Enabled))
            {
                foreach (string text in rule.Examples)
                {
                    string text2 = Normalize(text);
                    float[] item = await _encoder.EncodeAsync(text2, token).ConfigureAwait(false);
                    entries.Add(new VoiceCommandMatcher.Entry(rule, text2, item));
                }
            }

            _entries = entries.ToArray();
        }

        public async global::System.Threading.Tasks.Task<global::DouyinInteraction.Core.Voice.VoiceCommandRule?> MatchAsync(string text, global::System.Threading.CancellationToken token)
        {
            text = Normalize(text);
            if (text.Length < 2 || text.Length > 128)
            {
                return null;
            }

            if (global::System.Linq.Enumerable.Any((global::System.Collections.Generic.IEnumerable<string>)new string[]
            {
                "不要", "不用", "别播", "别放", "别讲", "别说", "别介绍", "不讲", "不说", "不介绍",
                "不播放", "不播", "不需要", "先不", "先别", "暂时不", "无需", "停止", "取消"
            }, new global::System.Func<string, bool>(text.Contains)))
            {
                return null;
            }

            global::DouyinInteraction.Core.Voice.VoiceCommandRule[] array = global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.DistinctBy(global::System.Linq.Enumerable.Select(global::System.Linq.Enumerable.Where((global::System.Collections.Generic.IEnumerable<VoiceCommandMatcher.Entry>)_entries, new global::System.Func<VoiceCommandMatcher.Entry, bool>((VoiceCommandMatcher.Entry e) => e.Text == text)), new global::System.Func<VoiceCommandMatcher.Entry, global::DouyinInteraction.Core.Voice.VoiceCommandRule>((VoiceCommandMatcher.Entry e) => e.Rule)), new global::System.Func<global::DouyinInteraction.Core.Voice.VoiceCommandRule, string>((global::DouyinInteraction.Core.Voice.VoiceCommandRule r) => r.Id)));
            if (array.Length == 1)
            {
                return array[0];
            }

            if (array.Length > 1 || _entries.Length == 0)
            {
                return null;
            }

            if (text.Length < 3)
            {
                return null;
            }

            float[] vector = await _encoder.EncodeAsync(text, token).ConfigureAwait(false);
            var array2 = global::System.Linq.Enumerable.ToArray(
                global::System.Linq.Enumerable.OrderByDescending(
                    global::System.Linq.Enumerable.Select(
                        global::System.Linq.Enumerable.GroupBy(_entries, (VoiceCommandMatcher.Entry e) => e.Rule.Id),
                        (global::System.Linq.IGrouping<string, VoiceCommandMatcher.Entry> group) => new
                        {
                            Rule = global::System.Linq.Enumerable.First(group).Rule,
                            Score = global::System.Linq.Enumerable.Max(group, (VoiceCommandMatcher.Entry e) => Cosine(vector, e.Vector))
                        }),
                    e => e.Score));
            if (array2[0].Score < 0.82 || (array2.Length != 1 && array2[0].Score - array2[1].Score < 0.08))
            {
                return null;
            }

            return array2[0].Rule;
        }

        internal static string Normalize(string text)
        {
            return global::System.Text.RegularExpressions.Regex.Replace(text.ToLowerInvariant(), "[\\s\\p{P}]", "");
        }

        private static double Cosine(float[] a, float[] b)
        {
            if (a.Length != b.Length)
            {
                return 0.0;
            }

            double num = 0.0;
            double num2 = 0.0;
            double num3 = 0.0;
            for (int i = 0; i < a.Length; i++)
            {
                num += (double)(a[i] * b[i]);
                num2 += (double)(a[i] * a[i]);
                num3 += (double)(b[i] * b[i]);
            }

            if ((num2 != 0.0) & (num3 != 0.0))
            {
                return num / global::System.Math.Sqrt(num2 * num3);
            }

            return 0.0;
        }

        private sealed record Entry(global::DouyinInteraction.Core.Voice.VoiceCommandRule Rule, string Text, float[] Vector);
    }
}
