/*
 * Checks two behaviours that need no browser. The first is PageFailureEvidence saving a failure
 * snapshot under an AppPaths root and reading it back with long digit runs replaced. The second is
 * the set of rules that turn pasted text, or a status JSON reply, into a canonical audience URL.
 * The evidence test works in its own temp directory, which finally deletes even when an assertion
 * fails.
 */
using DouyinInteraction.Core.Automation;
using DouyinInteraction.Core.Configuration;
using DouyinInteraction.Core.Diagnostics;

namespace DouyinInteraction.Tests;

public class DiagnosticsAndLiveRoomRulesTests
{
    [Fact]
    public void SavedPageEvidenceHasLongDigitRunsRedacted()
    {
        var root = Directory.CreateTempSubdirectory("evidence-").FullName;
        try
        {
            var evidence = new PageFailureEvidence(new AppPaths(root));
            Assert.True(evidence.Save(new(DateTimeOffset.UtcNow, "comment", "no input", "https://live.douyin.com/", "<p id=\"u13812345678\">123456</p>", false)));
            // The 11-digit run inside the id attribute is replaced while the 6-digit text content
            // stays, so the cut-off lies somewhere from seven to eleven digits. Read returns
            // exactly one entry for the one Save.
            Assert.Equal("<p id=\"u[number omitted]\">123456</p>", Assert.Single(evidence.Read()).Snapshot.Html);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Only https input survives: an http scheme or a bare host yields an empty string. A room_id
    /// query or a link buried in free text is rebuilt into the canonical room link, and a link of
    /// another form comes back unchanged, escapes included.
    /// </summary>
    [Theory]
    [InlineData("  ", "")]
    [InlineData("room_id=7300000000000000001", "https://live.douyin.com/7300000000000000001")]
    [InlineData("https://eos.douyin.com/x?a=1&room_id=12345&b=2", "https://live.douyin.com/12345")]
    [InlineData("进入 https://LIVE.douyin.com/123456789/?enter_from=share，看看", "https://live.douyin.com/123456789")]
    [InlineData("https://v.douyin.com/a%20b/", "https://v.douyin.com/a%20b/")]
    [InlineData("http://live.douyin.com/123456789", "")]
    [InlineData("live.douyin.com/123456789", "")]
    public void AudienceUrlIsNormalised(string pasted, string expected) =>
        Assert.Equal(expected, LiveRoomTargetNormalizer.NormalizeAudienceUrl(pasted));

    /// <summary>
    /// Null means the reply was unusable (a non-zero status_code, or not JSON). An empty string
    /// means a readable reply with no room to watch: status 4 rather than 1, or a room_id only
    /// seven digits long.
    /// </summary>
    [Theory]
    [InlineData("""{"status_code":0,"data":{"status":1,"room_id":"73000000001"}}""", "https://live.douyin.com/73000000001")]
    [InlineData("""{"status_code":0,"data":{"status":1,"room_id":73000000001}}""", "https://live.douyin.com/73000000001")]
    [InlineData("""{"status_code":0,"data":{"status":1,"room_id":"1234567"}}""", "")]
    [InlineData("""{"status_code":0,"data":{"status":4,"room_id":"73000000001"}}""", "")]
    [InlineData("""{"status_code":8,"data":{"status":1}}""", null)]
    [InlineData("not json", null)]
    public void StatusResponseGivesTheAudienceUrl(string payload, string? expected) =>
        Assert.Equal(expected, DouyinLocalLiveRoomTarget.FromStatusResponse(payload));
}
