using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DouyinInteraction.Core.Licensing;

/// <summary>
/// The lower-case hex SHA-256 of machine name, user name, OS family and, on Windows, the machine's
/// MachineGuid. It stays the same for one user on one machine; the OS family is used rather than
/// the OS version, so a system update does not change it.
/// </summary>
public sealed class DeviceFingerprintService : IDeviceFingerprintService
{
    private readonly Lazy<string> _fingerprint = new(Compute);

    public string GetDeviceFingerprint() => _fingerprint.Value;

    private static string Compute()
    {
        var parts = string.Join('\n',
            Environment.MachineName, Environment.UserName, Environment.OSVersion.Platform, MachineGuid());
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(parts)));
    }

    /// <summary>
    /// Read from the 64-bit registry view, as a 32-bit process would otherwise look under
    /// WOW6432Node, where the value does not exist. Empty off Windows.
    /// </summary>
    private static string MachineGuid()
    {
        if (!OperatingSystem.IsWindows()) return string.Empty;
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string ?? string.Empty;
    }
}
