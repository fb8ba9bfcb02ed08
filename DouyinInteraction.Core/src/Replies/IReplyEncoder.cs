/*
 * Encodes text into a float array, exposes the model identity and status strings, and prepares
 * itself through InitializeAsync.
 */
namespace DouyinInteraction.Core.Replies;

public interface IReplyEncoder
{
    string ModelIdentity { get; }
    string Status { get; }
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task<float[]> EncodeAsync(string text, CancellationToken cancellationToken = default);
}
