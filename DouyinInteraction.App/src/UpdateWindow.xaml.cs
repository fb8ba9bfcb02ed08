/*
 * Shows the current version, the manifest version, the package size and the release notes. It
 * reports the user's choice through DialogResult, and notes that are empty or whitespace get a
 * default line.
 */
using System.Windows;
using DouyinInteraction.Core.Updates;

namespace DouyinInteraction.App;

public partial class UpdateWindow : Window
{
    public UpdateWindow(UpdateManifest manifest, string currentVersion)
    {
        InitializeComponent();
        VersionText.Text = $"当前版本 {currentVersion}  →  最新版本 {manifest.Version}";
        PackageText.Text = "更新包大小：" + FormatSize(manifest.PackageSize);
        NotesText.Text = string.IsNullOrWhiteSpace(manifest.ReleaseNotes)
            ? "本次更新包含稳定性改进。"
            : manifest.ReleaseNotes.Trim();
    }

    private void Update_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Non-positive sizes show "--". Sizes of at least 1 MiB show in MB with one decimal, so
    /// 5242880 gives 5.0 MB and 512000 gives 500.0 KB.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes <= 0) return "--";
        var megabytes = bytes / 1024d / 1024d;
        return megabytes >= 1 ? $"{megabytes:0.0} MB" : $"{bytes / 1024d:0.0} KB";
    }
}
