/*
 * Checks SettingsTextValidator on script text and reply rules. Each result carries the cleaned
 * lines or rules, the text to write back, corrections and errors with 1-based line numbers, and an
 * error message. Reply lines are also round-tripped through ReplyEditorRow.ToLine.
 */
using DouyinInteraction.Core.Configuration;
using DouyinInteraction.Core.Models;
using DouyinInteraction.Core.Presentation;
using DouyinInteraction.Core.Replies;

namespace DouyinInteraction.Tests;

public class SettingsTextValidatorTests
{
    [Fact]
    public void ScriptsCorrectLeadingHashesAndRefuseHashOnlyLines()
    {
        var good = SettingsTextValidator.Scripts("  欢迎来到直播间 \r\n\r\n＃ 点击小黄车\n");
        Assert.True(good.IsValid);
        Assert.Equal(["欢迎来到直播间", "点击小黄车"], good.Lines);
        Assert.Equal("欢迎来到直播间\n点击小黄车", good.Text);
        Assert.Equal(3, Assert.Single(good.Corrections).Line);

        var wrong = SettingsTextValidator.Scripts("第一条\n\n# ＃ \n#第四条");
        Assert.False(wrong.IsValid);
        Assert.Equal(3, Assert.Single(wrong.Errors).Line);
        // The text written back keeps every line, so line 3 of the message is line 3 of the box.
        Assert.Equal("第一条\n\n# ＃\n第四条", wrong.Text);
        Assert.Equal(4, Assert.Single(wrong.Corrections).Line);
        Assert.Contains("第 3 行", wrong.ErrorMessage);
        // Null input gives no lines rather than throwing.
        Assert.Empty(SettingsTextValidator.Scripts(null).Lines);
    }

    [Fact]
    public void RepliesParseEditorLinesAndReportWrongOnes()
    {
        var good = SettingsTextValidator.Replies($"[{ReplyIntents.ShippingFee}] 运费 包邮  ----  全国包邮\n多少钱　价格——亲，以页面为准");
        Assert.True(good.IsValid);
        Assert.Equal(ReplyIntents.ShippingFee, good.Rules[0].Intent);
        Assert.Equal(["运费", "包邮"], good.Rules[0].Keywords);
        Assert.Equal("全国包邮", good.Rules[0].Reply);
        Assert.Null(good.Rules[1].Intent);
        Assert.Equal(2, Assert.Single(good.Corrections).Line);
        Assert.Equal("[运费] 运费 包邮 ---- 全国包邮\n多少钱 价格 ---- 亲，以页面为准", good.Text);

        // A round trip drops what the line syntax can't carry: a keyword's leading "#[", inner
        // spaces and an embedded "----". Intent and reply survive, and a second round trip is
        // stable.
        var rule = new ReplyRule(["几天发货", "#[发货]", "多久 寄出", "a----b"], "48小时内发货", ReplyIntents.PresaleShipping);
        var parsed = Assert.Single(SettingsTextValidator.Replies(new ReplyEditorRow(rule, 0).ToLine()).Rules);
        Assert.Equal(["几天发货", "发货]", "多久寄出", "ab"], parsed.Keywords);
        Assert.Equal((rule.Reply, rule.Intent), (parsed.Reply, parsed.Intent));
        var again = new ReplyRule(parsed.Keywords, parsed.Reply, parsed.Intent);
        Assert.Equal(new ReplyEditorRow(again, 0).ToLine(), SettingsTextValidator.Replies(new ReplyEditorRow(again, 0).ToLine()).Text);

        var wrong = SettingsTextValidator.Replies("多少钱 价格\n\n ---- 回复\n问题 ----\n[不存在] 问题 ---- 回复\n#");
        Assert.Equal([1, 3, 4, 5, 6], wrong.Errors.Select(error => error.Line));
        Assert.Empty(wrong.Rules);
        // RemoveTemplateHints strips the comment line and the format hint, keeping only the rule.
        Assert.Equal("a ---- b", SettingsTextValidator.RemoveTemplateHints("// 模板\r\n格式：关键词1 关键词2 ---- 回复内容\r\na ---- b"));
    }
}
