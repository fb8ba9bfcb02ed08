using System.Runtime.InteropServices;
using DouyinInteraction.Core.Voice;
using NAudio.CoreAudioApi;

namespace DouyinInteraction.Audio.Windows;

/// <summary>
/// Lists and opens WASAPI endpoints by their endpoint id.
/// </summary>
public static class AudioDevices
{
    /// <summary>
    /// The system default (id "", which Resolve opens as the default device) followed by the active
    /// capture endpoints when input is true, else the active render endpoints, as id and friendly name.
    /// </summary>
    public static IReadOnlyList<AudioEndpoint> List(bool input)
    {
        using var enumerator = new MMDeviceEnumerator();
        var endpoints = new List<AudioEndpoint> { new("", input ? "系统默认麦克风" : "系统默认输出设备") };
        foreach (var device in enumerator.EnumerateAudioEndPoints(input ? DataFlow.Capture : DataFlow.Render, DeviceState.Active))
        {
            using (device) endpoints.Add(new(device.ID, device.FriendlyName));
        }
        return endpoints;
    }

    /// <summary>
    /// Opens the active endpoint with this id. An empty id, or one that is unknown or no longer
    /// active, falls back to a default device: communications asks for the default
    /// communications microphone (capture), otherwise the default multimedia output (render).
    /// The caller disposes the device.
    /// </summary>
    public static MMDevice Resolve(string? id, bool communications)
    {
        using var enumerator = new MMDeviceEnumerator();
        if (!string.IsNullOrWhiteSpace(id))
        {
            try
            {
                var device = enumerator.GetDevice(id);
                if (device.State == DeviceState.Active) return device;
                device.Dispose();
            }
            catch (COMException) { }
        }
        return communications
            ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications)
            : enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
    }
}
