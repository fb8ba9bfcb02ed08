/*
 * Keeps voice settings as indented JSON, with enums written as names, in a "voice" folder under
 * the given directory, and keeps audio files in its "audio" subfolder. Loading returns defaults
 * when no file exists and otherwise validates what it reads. Saving validates first, runs one
 * write at a time, writes a temporary file, copies the previous file to ".bak", then moves the
 * temporary file into place. Settings, backup and audio paths are refused if the path or any
 * existing ancestor is a reparse point.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DouyinInteraction.Core.Voice;

public sealed class VoiceSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
    /// <summary>
    /// This gate orders SaveAsync calls within this instance only; LoadAsync does not wait on it,
    /// so a concurrent load may read either the old file or the new one.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    public string DirectoryPath { get; }
    public string SettingsPath => Path.Combine(DirectoryPath, "settings.json");

    /// <summary>
    /// The full path is fixed at construction, so a relative directory is resolved against the
    /// current directory at that moment.
    /// </summary>
    public VoiceSettingsStore(string platformDirectory)
        => DirectoryPath = Path.GetFullPath(Path.Combine(platformDirectory, "voice"));

    public async Task<VoiceSettings> LoadAsync(CancellationToken token = default)
    {
        // A missing file gives default settings without running Validate.
        if (!File.Exists(SettingsPath)) return new VoiceSettings();
        RejectLinks(SettingsPath);
        // A JSON literal null throws here, and parse errors propagate; in both cases the file on
        // disk is left unchanged.
        var value = JsonSerializer.Deserialize<VoiceSettings>(await File.ReadAllTextAsync(SettingsPath, token).ConfigureAwait(false), JsonOptions)
            ?? throw new InvalidDataException("语音配置为空，请恢复备份，原文件未改动。");
        Validate(value);
        return value;
    }

    public async Task SaveAsync(VoiceSettings settings, CancellationToken token = default)
    {
        Validate(settings);
        await _writeGate.WaitAsync(token).ConfigureAwait(false);
        // The temporary file sits beside the target, so the final Move stays on the same volume,
        // and the GUID keeps its name unique.
        var temporary = SettingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            RejectLinks(SettingsPath);
            RejectLinks(SettingsPath + ".bak");
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(settings, JsonOptions), token).ConfigureAwait(false);
            // A cancellation caught here leaves both the current file and the backup untouched,
            // and the finally block removes the temporary file.
            token.ThrowIfCancellationRequested();
            // The first save has no previous file, so it creates no backup.
            if (File.Exists(SettingsPath)) File.Copy(SettingsPath, SettingsPath + ".bak", overwrite: true);
            File.Move(temporary, SettingsPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
            _writeGate.Release();
        }
    }

    public string ResolveAudio(string relative)
    {
        // Paths are resolved from the voice folder, not the audio folder. For example,
        // "audio/a.wav" passes, while "../x.wav" and "audio" alone fail the prefix check because
        // neither lies under "audio" plus a separator.
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative)) throw new InvalidDataException("请重新选择语音文件。");
        var audio = Path.GetFullPath(Path.Combine(DirectoryPath, "audio"));
        var full = Path.GetFullPath(Path.Combine(DirectoryPath, relative));
        if (!full.StartsWith(audio + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("语音文件必须保存在本程序的语音目录中。");
        RejectLinks(full);
        return full;
    }

    public async Task<string> ImportAsync(string source, IAudioPlayer player, CancellationToken token = default)
    {
        var ext = Path.GetExtension(source).ToLowerInvariant();
        if (ext is not (".wav" or ".mp3")) throw new InvalidDataException("请选择 WAV 或 MP3 文件。");
        var info = new FileInfo(source);
        // The limit is 104,857,600 bytes.
        if (info.Length > 100L * 1024 * 1024) throw new InvalidDataException("单个语音文件不能超过 100MB。");
        // Fresh GUID names plus FileMode.CreateNew mean an import never overwrites an existing
        // file.
        var relative = Path.Combine("audio", Guid.NewGuid().ToString("N") + ext);
        var target = ResolveAudio(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        try
        {
            await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            await using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                await input.CopyToAsync(output, token).ConfigureAwait(false);
            var clip = await player.ProbeAsync(target, token).ConfigureAwait(false);
            if (clip.Duration <= TimeSpan.Zero || clip.Duration > TimeSpan.FromMinutes(10)) throw new InvalidDataException("语音时长应大于 0 秒且不超过 10 分钟。");
            return relative;
        }
        catch { if (File.Exists(target)) File.Delete(target); throw; }
    }

    public void Validate(VoiceSettings settings)
    {
        // Volume must be finite and between 0 and 1 inclusive.
        if (!float.IsFinite(settings.Volume) || settings.Volume is < 0 or > 1 || settings.Replies is null || settings.Commands is null) throw new InvalidDataException("语音设置格式错误。");
        if (settings.Commands.Length > 100 || settings.Replies.Length > 500) throw new InvalidDataException("语音指令最多 100 条，语音回复最多 500 条。");
        // Duplicates are compared case-sensitively, so "A" and "a" count as different keys.
        if (settings.Replies.Select(r=>r.RuleKey).Distinct(StringComparer.Ordinal).Count() != settings.Replies.Length ||
            settings.Commands.Select(r=>r.Id).Distinct(StringComparer.Ordinal).Count() != settings.Commands.Length)
            throw new InvalidDataException("语音规则重复，请合并重复规则。");
        foreach (var reply in settings.Replies)
        {
            // Enum.IsDefined rejects numeric modes that have no named member.
            if (!Enum.IsDefined(reply.Mode) || string.IsNullOrWhiteSpace(reply.RuleKey)) throw new InvalidDataException("语音回复规则无效。");
            // Only text mode may skip an audio file.
            if (reply.Mode != VoiceReplyMode.Text) ResolveAudio(reply.AudioFile);
        }
        foreach (var command in settings.Commands)
        {
            // Disabled commands skip every check, including the audio file, so they can be saved
            // while incomplete.
            if (!command.Enabled) continue;
            // Each enabled command needs 1 to 20 examples, each 2 to 128 characters long after
            // normalization, and a cooldown between 1 and 3600 seconds.
            if (string.IsNullOrWhiteSpace(command.Id) || string.IsNullOrWhiteSpace(command.Name) || command.Examples is not { Length: >= 1 and <= 20 } ||
                command.Examples.Any(s=>string.IsNullOrWhiteSpace(s) || VoiceCommandMatcher.Normalize(s).Length is < 2 or > 128) ||
                command.CooldownSeconds is < 1 or > 3600) throw new InvalidDataException("请为语音指令填写名称、2～128 字触发说法和 1～3600 秒冷却时间。");
            ResolveAudio(command.AudioFile);
        }
    }
    private void RejectLinks(string path)
    {
        // The loop walks from the full path up to the root, where GetDirectoryName returns null;
        // only items that exist are checked.
        for (var item = Path.GetFullPath(path); item is not null; item = Path.GetDirectoryName(item))
        if ((File.Exists(item) || Directory.Exists(item)) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("语音数据目录不能使用链接或共享目录。");
    }
}
