/*
 * Keeps two encrypted licence caches, a durable one and an installation copy, and hands back
 * whichever is newer. A save goes to the durable path first, and then the durable file's bytes are
 * copied unchanged over the installation file. A load reads the installation copy, then the
 * durable one. It prefers the copy that has a token, breaks ties by LastVerifiedAt and then by
 * file write time, and re-mirrors when the durable copy wins. One semaphore serialises loads and
 * saves, and when both paths resolve to the same file nothing is mirrored.
 */
using System.IO;

namespace DouyinInteraction.Core.Licensing;

/// <summary>
/// 写入耐久授权缓存后同步落到安装目录，保持既有激活入口和 Admin 可见副本。
/// </summary>
public sealed class InstallationLicenseStore : ILicenseStore
{
    private readonly string _installationPath;
    private readonly string _durablePath;
    private readonly DpapiLicenseStore _installation;
    private readonly DpapiLicenseStore _durable;
    private readonly Action<string>? _log;
    /// <summary>
    /// MirrorAsync is only ever called while this gate is held, so two mirror writes never overlap.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public InstallationLicenseStore(
        string installationPath, string durablePath, Action<string>? log = null)
    {
        // Paths are resolved in full so that SamePath compares the real locations rather than two
        // spellings of one file.
        _installationPath = Path.GetFullPath(installationPath);
        _durablePath = Path.GetFullPath(durablePath);
        _installation = new DpapiLicenseStore(_installationPath);
        _durable = new DpapiLicenseStore(_durablePath);
        _log = log;
    }

    public async Task<LicenseState> LoadAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var primary = await _installation.LoadAsync(cancellationToken).ConfigureAwait(false);
            if (SamePath) return primary;
            var backup = await _durable.LoadAsync(cancellationToken).ConfigureAwait(false);
            // If neither copy has a token, the durable state is returned along with whatever
            // reason it carries.
            if (string.IsNullOrWhiteSpace(backup.Token))
                return string.IsNullOrWhiteSpace(primary.Token) ? backup : primary;
            if (string.IsNullOrWhiteSpace(primary.Token))
            {
                // The installation copy has no token but the durable one does, so the installation
                // copy is refreshed before the durable state is returned.
                await MirrorAsync(cancellationToken).ConfigureAwait(false);
                return backup;
            }

            // Nullable.Compare ranks null below any value, so a primary with no LastVerifiedAt
            // loses to any verified backup. Only exact ties, including both null, fall through to
            // the file times.
            int order = Nullable.Compare(backup.LastVerifiedAt, primary.LastVerifiedAt);
            var backupIsNewer = order > 0
                || (order == 0 && File.GetLastWriteTimeUtc(_durablePath)
                    > File.GetLastWriteTimeUtc(_installationPath));
            if (!backupIsNewer) return primary;

            await MirrorAsync(cancellationToken).ConfigureAwait(false);
            return backup;
        }
        finally { _gate.Release(); }
    }

    public async Task SaveAsync(LicenseState state, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _durable.SaveAsync(state, cancellationToken).ConfigureAwait(false);
            // If the durable save throws, the mirror is skipped. Mirror failures themselves are
            // logged, not thrown.
            if (!SamePath) await MirrorAsync(cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    private bool SamePath => string.Equals(
        _installationPath, _durablePath, StringComparison.OrdinalIgnoreCase);

    /// <summary>额外镜像写入 Admin 旧读取点，不改变服务端授权语义。镜像不可用时保留耐久副本。</summary>
    private async Task MirrorAsync(CancellationToken cancellationToken)
    {
        try
        {
            var encrypted = await File.ReadAllBytesAsync(_durablePath, cancellationToken)
                .ConfigureAwait(false);
            if (!File.Exists(_installationPath))
            {
                await AtomicLicenseCacheFile.WriteAsync(
                    _installationPath, encrypted, cancellationToken).ConfigureAwait(false);
                return;
            }

            // An existing mirror that is a reparse point is refused; the IOException is caught
            // below and logged.
            var attrs = File.GetAttributes(_installationPath);
            if ((attrs & FileAttributes.ReparsePoint) != 0)
                throw new IOException("The installation license mirror must be a regular file.");
            await using var stream = new FileStream(
                _installationPath, FileMode.Open, FileAccess.Write, FileShare.Read, 4096,
                FileOptions.Asynchronous | FileOptions.WriteThrough);
            await stream.WriteAsync(encrypted, cancellationToken).ConfigureAwait(false);
            // The file is overwritten in place, so a longer old file must be cut down. For
            // example, 600 old bytes with 512 new ones leaves 88 stale bytes until this call trims
            // them.
            stream.SetLength(encrypted.Length);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            stream.Flush(true);
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Only IO, access and security errors are swallowed here; other exceptions, including
            // cancellation, still propagate to the caller.
            try { _log?.Invoke($"InstallationLicenseMirrorUnavailable: {error.GetType().Name}; durableCachePreserved=True"); }
            catch { }
        }
    }
}
