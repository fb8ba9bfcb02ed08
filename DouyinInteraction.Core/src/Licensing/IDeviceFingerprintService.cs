/*
 * Returns a string fingerprint of the current device, synchronously.
 */
namespace DouyinInteraction.Core.Licensing;

public interface IDeviceFingerprintService
{
    string GetDeviceFingerprint();
}
