/*
 * Built-in address of the update manifest and the file name of the main executable.
 */
namespace DouyinInteraction.Core.Updates;

public static class UpdateDefaults
{
    public const string ManifestUrl =
        "https://update-host.example/changkong/bundle-version.json";

    public const string MainExecutableName = "财神场控大师.exe";
}
