/*
 * Tests AppUpdateService in two ways. The first test checks that a manifest is accepted only when
 * its signature verifies against the given key, and that a tampered or malformed one is rejected.
 * The second checks that starting an update backs up the licence file and launches a copy of the
 * updater with the expected arguments. ManifestHandler replaces the network with fixed JSON, and
 * RecordingLauncher records the launch instead of starting a process. SignedManifest makes a fresh
 * key pair on each call, so a public key only verifies the manifest signed alongside it.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DouyinInteraction.Core.Updates;

namespace DouyinInteraction.Tests;

public class AppUpdateServiceTests
{
    private sealed class ManifestHandler(string json) : HttpMessageHandler
    {
        /// <summary>
        /// Answers every request with 200 and the same JSON, whatever URL was asked for.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
    }

    private sealed class RecordingLauncher : IUpdateProcessLauncher
    {
        /// <summary>
        /// Stays null until Start is called. The second test reads it with .Value, which throws on
        /// null, so a missing launch fails that test.
        /// </summary>
        public (string File, string Arguments, string Directory)? Started;
        public bool Start(string fileName, string arguments, string workingDirectory)
        {
            Started = (fileName, arguments, workingDirectory);
            return true;
        }
    }

    private static (UpdateManifest Manifest, string PublicKey) SignedManifest()
    {
        // The private key exists only inside this method; callers get the signed manifest and the
        // public key PEM.
        using var rsa = RSA.Create(2048);
        var manifest = new UpdateManifest
        {
            Version = "1.2.0",
            PackageUrl = "https://updates.test/package.zip",
            PackageSha256 = new string('a', 64),
            PackageSize = 1024,
            ReleaseNotes = "修复问题\r\n优化体验",
            PublishedAt = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.FromHours(8)),
        };
        // The signature is SHA-256 with PKCS#1 v1.5 over BuildPayload, so every field must be set
        // before signing.
        manifest.Signature = Convert.ToBase64String(rsa.SignData(
            Encoding.UTF8.GetBytes(UpdateManifestSignature.BuildPayload(manifest)), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        return (manifest, rsa.ExportSubjectPublicKeyInfoPem());
    }

    private static Task<UpdateCheckResult> Check(string json, string publicKey) =>
        new AppUpdateService(new HttpClient(new ManifestHandler(json)),
            new("https://updates.test/manifest.json", "1.0.0", publicKey, "", "", "")).CheckAsync(CancellationToken.None);

    [Fact]
    public async Task CheckAcceptsOnlyTheSignedManifest()
    {
        var (manifest, publicKey) = SignedManifest();
        var json = JsonSerializer.Serialize(manifest);
        var result = await Check(json, publicKey);
        Assert.Equal(UpdateCheckStatus.UpdateAvailable, result.Status);
        Assert.Equal("1.2.0", result.Manifest!.Version);

        // Replacing the version text after signing leaves the old signature in place. The test
        // therefore expects InvalidManifest even though 9.9.9 is higher than 1.2.0.
        Assert.Equal(UpdateCheckStatus.InvalidManifest, (await Check(json.Replace("\"1.2.0\"", "\"9.9.9\""), publicKey)).Status);
        // A null hash is a malformed manifest, not a crash.
        Assert.Equal(UpdateCheckStatus.InvalidManifest, (await Check(json.Replace($"\"{manifest.PackageSha256}\"", "null"), publicKey)).Status);
    }

    [Fact]
    public async Task StartUpdateBacksUpTheLicenceAndLaunchesACopiedUpdater()
    {
        // A fresh temporary root per run; the finally block removes it even when an assertion
        // fails.
        var root = Directory.CreateTempSubdirectory("update-").FullName;
        try
        {
            var (manifest, publicKey) = SignedManifest();
            var app = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
            var updater = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "updater")).FullName, "update.exe");
            // The distinct byte contents of the updater (1,2,3) and the licence (9,8,7) let the
            // test tell the copies apart from each other.
            File.WriteAllBytes(updater, [1, 2, 3]);
            var licence = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "data", "app_data")).FullName, "license.dat");
            File.WriteAllBytes(licence, [9, 8, 7]);
            var launcher = new RecordingLauncher();
            var service = new AppUpdateService(new HttpClient(),
                new("https://updates.test/manifest.json", "1.0.0", publicKey, app, updater, Path.Combine(app, "main.exe"), Path.Combine(root, "data")),
                launcher);

            Assert.True(await service.StartUpdateAsync(manifest, CancellationToken.None));

            Assert.Equal([9, 8, 7], File.ReadAllBytes(licence + ".update-backup"));
            var (file, arguments, directory) = launcher.Started!.Value;
            // The launched file is the copy inside the runner directory, not the updater path
            // passed in the options.
            Assert.Equal(Path.Combine(directory, "update.exe"), file);
            Assert.StartsWith(Path.Combine(app, "app_data", "updates", "runner-"), directory);
            Assert.Equal([1, 2, 3], File.ReadAllBytes(file));
            Assert.True(File.Exists(Path.Combine(directory, "update-request.json")));
            // The expected command line has the quoted app folder, this test process's id and the
            // quoted path of main.exe.
            Assert.Equal($"--app-dir \"{app}\" --pid {Environment.ProcessId} --restart-exe \"{Path.Combine(app, "main.exe")}\"", arguments);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
