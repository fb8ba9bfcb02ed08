/*
 * Describes each supported live-streaming platform with its display details and its login and
 * control page addresses, and looks up a descriptor by its kind in a fixed catalogue.
 */
namespace DouyinInteraction.Core.Platforms;

public sealed record PlatformDescriptor(
    PlatformKind Kind,
    string DisplayName,
    string DirectoryName,
    string AccentColor,
    string Description,
    string LoginUrl,
    string ControlUrl,
    bool IsAvailable = true)
{
    public const string DouyinEcommerceLoginUrl = "https://buyin.jinritemai.com/mpa/account/login?log_out=1&type=24";
    public const string DouyinEcommerceControlUrl = "https://buyin.jinritemai.com/dashboard/live/control";
    public const string DouyinLocalLoginUrl = "https://eos.douyin.com/livesite/login";
    public const string DouyinLocalControlUrl = "https://eos.douyin.com/livesite/live/current";

    /// <summary>
    /// Built once; callers that enumerate All see the entries in this order.
    /// </summary>
    public static IReadOnlyList<PlatformDescriptor> All { get; } =
    [
        new(PlatformKind.DouyinEcommerce, "DY电商", "DY电商", "#1677FF", "抖音电商直播中控", DouyinEcommerceLoginUrl, DouyinEcommerceControlUrl),
        new(PlatformKind.DouyinLocal, "DY来客", "DY来客", "#22A06B", "抖音来客独立环境", DouyinLocalLoginUrl, DouyinLocalControlUrl),
        new(PlatformKind.Hudiehao, "蝴蝶号", "蝴蝶号", "#6D5BD0", "蝴蝶号独立环境", DouyinEcommerceLoginUrl, DouyinEcommerceControlUrl, false),
        new(PlatformKind.KuaishouEcommerce, "KS电商", "KS电商", "#F59E0B", "快手电商独立环境", DouyinEcommerceLoginUrl, DouyinEcommerceControlUrl, false)
    ];

    /// <summary>
    /// Returns the first catalogue entry whose kind matches; a kind absent from All makes First
    /// throw InvalidOperationException.
    /// </summary>
    public static PlatformDescriptor FromKind(PlatformKind kind) =>
        All.First(platform => platform.Kind == kind);
}
