/*
 * Checks UsageGuide.Search: a blank query gives back the Topics list itself, while word queries
 * give subsets of Topics, or nothing for unknown words.
 */
using DouyinInteraction.Core.Presentation;

namespace DouyinInteraction.Tests;

public class UsageGuideTests
{
    [Fact]
    public void SearchKeepsTopicsHoldingEveryWord()
    {
        // Assert.Same requires the very same instance, not an equal copy.
        Assert.Same(UsageGuide.Topics, UsageGuide.Search("  "));
        var hits = UsageGuide.Search("录音 冷却");
        Assert.NotEmpty(hits);
        Assert.All(hits, topic => Assert.Contains(topic, UsageGuide.Topics));
        Assert.Contains(hits, topic => topic.Title == "常见问题");
        Assert.Contains(UsageGuide.Search("obs"), topic => topic.Title == "音频设置");
        Assert.Empty(UsageGuide.Search("不存在的词语组合xyz"));
    }
}
