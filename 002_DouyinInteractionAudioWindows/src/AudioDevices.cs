using DouyinInteraction.Core.Voice;
using NAudio.CoreAudioApi;

namespace DouyinInteraction.Audio.Windows;

// SHELL: to be written (issue 2).
public static class AudioDevices
{
    public static IReadOnlyList<AudioEndpoint> List(bool input) => throw new NotImplementedException();
    public static MMDevice Resolve(string? id, bool communications) => throw new NotImplementedException();
}
