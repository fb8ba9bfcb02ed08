namespace DouyinInteraction.Core.Automation;

/// <summary>
/// A network response body seen by the browser, with the address it came from.
/// </summary>
public sealed class NetworkPayloadReceivedEventArgs(string url, string payload) : EventArgs
{
    public string Url { get; } = url;
    public string Payload { get; } = payload;
}
