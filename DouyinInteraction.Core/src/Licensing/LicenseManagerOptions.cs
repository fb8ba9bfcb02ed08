namespace DouyinInteraction.Core.Licensing;

/// <summary>配置项以 record 表达，构造后默认值仍可由主机程序使用。</summary>
public sealed record LicenseManagerOptions(
    string ClientVersion = "3.0.0",
    TimeSpan? HeartbeatInterval = null,
    int MaxConsecutiveFailures = 3,
    string SessionId = "");
