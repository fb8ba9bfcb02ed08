namespace DouyinInteraction.Core.Models;

/// <summary>
/// The live-room engine's configuration; no member of it is read yet.
/// </summary>
public sealed record AppConfig;
