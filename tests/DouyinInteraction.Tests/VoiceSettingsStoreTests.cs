/*
 * Exercises VoiceSettingsStore in a temporary directory, using the real WasapiVoicePlayer to probe
 * imported recordings and WriteWav to create small valid ones. The first test imports a recording,
 * validates, saves and reloads settings that refer to it, and checks they round-trip; the second
 * checks which imports and settings are refused.
 */
using DouyinInteraction.Audio.Windows;
using DouyinInteraction.Core.Voice;

namespace DouyinInteraction.Tests;

public sealed class VoiceSettingsStoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("voice-store-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task ImportedRecordingIsSavedAndLoadedAsThePageDoes()
    {
        var store = new VoiceSettingsStore(_dir);
        var source = Path.Combine(_dir, "发货.wav");
        WriteWav(source, seconds: 0.25);

        // ImportAsync returns a reference that ResolveAudio turns into the path of the stored
        // copy.
        var audio = await store.ImportAsync(source, new WasapiVoicePlayer());
        Assert.True(File.Exists(store.ResolveAudio(audio)));
        var settings = new VoiceSettings
        {
            ReplyEnabled = true,
            CommandsEnabled = true,
            Volume = 0.5f,
            Replies = [new("rule", VoiceReplyMode.TextAndAudio, audio, "发货.wav")],
            Commands = [new("c1", "发货说明", ["介绍一下发货时间"], audio, CooldownSeconds: 20)]
        };
        store.Validate(settings);
        await store.SaveAsync(settings);

        var loaded = await store.LoadAsync();
        // Record equality compares list properties by reference, so the lists are swapped in from
        // the loaded copy here and compared by element on the next lines.
        Assert.Equal(settings with { Replies = loaded.Replies, Commands = loaded.Commands }, loaded);
        Assert.Equal(settings.Replies, loaded.Replies);
        Assert.Equal(["介绍一下发货时间"], loaded.Commands.Single().Examples);
        // Examples is a list inside the command record, so it needs the same swap.
        Assert.Equal(settings.Commands.Single() with { Examples = loaded.Commands.Single().Examples }, loaded.Commands.Single());
    }

    [Fact]
    public async Task RecordingsThatAreMissingUnreadableOrOfAnotherTypeAreRefused()
    {
        var store = new VoiceSettingsStore(_dir);
        var player = new WasapiVoicePlayer();
        var other = Path.Combine(_dir, "clip.ogg");
        WriteWav(other, seconds: 0.25);
        var broken = Path.Combine(_dir, "broken.wav");
        await File.WriteAllTextAsync(broken, "not a wave file");

        // The .ogg file holds valid WAV bytes, so it is refused for its extension alone, before
        // any probe.
        await Assert.ThrowsAsync<InvalidDataException>(() => store.ImportAsync(other, player));
        // The copy of a file that fails the probe is removed again.
        await Assert.ThrowsAsync<FormatException>(() => store.ImportAsync(broken, player));
        // Neither failed import leaves a file in the store's audio folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(store.DirectoryPath, "audio")));

        // Refused: an audio reply with no recording, an enabled command with no recording, and a
        // recording path that climbs out with "..".
        VoiceSettings[] refused =
        [
            new() { Replies = [new("rule", VoiceReplyMode.Audio, "")] },
            new() { Commands = [new("c1", "发货说明", ["介绍一下发货时间"], "")] },
            new() { Replies = [new("rule", VoiceReplyMode.TextAndAudio, "../settings.json")] }
        ];
        Assert.All(refused, settings => Assert.Throws<InvalidDataException>(() => store.Validate(settings)));
        // Text-only replies and disabled commands need no recording.
        store.Validate(new() { Replies = [new("rule", VoiceReplyMode.Text, "")], Commands = [new("c1", "", [], "", Enabled: false)] });
    }

    /// <summary>
    /// Writes a 16 kHz 16-bit mono PCM WAV holding a 440 Hz tone.
    /// </summary>
    internal static void WriteWav(string path, double seconds)
    {
        const int rate = 16_000;
        var samples = (int)(rate * seconds);
        using var writer = new BinaryWriter(File.Create(path));
        // RIFF size is 36 header bytes plus data; for 0.25 s that is 4000 samples, 8000 data
        // bytes, so 8036.
        writer.Write("RIFF"u8); writer.Write(36 + samples * 2); writer.Write("WAVE"u8);
        // A 16-byte fmt chunk, format 1 (PCM), one channel.
        writer.Write("fmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
        // Byte rate 32000 (16000 samples of 2 bytes), block align 2, 16 bits per sample.
        writer.Write(rate); writer.Write(rate * 2); writer.Write((short)2); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(samples * 2);
        // Each sample is a sine scaled to 8000, well inside the 16-bit range.
        for (var i = 0; i < samples; i++) writer.Write((short)(Math.Sin(2 * Math.PI * 440 * i / rate) * 8000));
    }
}
