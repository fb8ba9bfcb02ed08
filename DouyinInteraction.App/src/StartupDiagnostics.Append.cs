using System.IO;

namespace DouyinInteraction.App;

internal sealed partial class StartupDiagnostics
{
    /// <summary>
    /// Adds one stamped entry ("[time] stage" then the details, indented) to a log file in
    /// LogDirectory. Without a writable directory, or when the write fails, the entry is dropped:
    /// logging must never stop the start.
    /// </summary>
    private void Append(string fileName, string stage, string? details)
    {
        if (LogDirectory == null) return;
        var entry = $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] {stage}{Environment.NewLine}";
        if (!string.IsNullOrWhiteSpace(details))
            entry += string.Concat(details.Replace("\r\n", "\n").Split('\n').Select(line => "    " + line + Environment.NewLine));
        lock (_sync)
        {
            try { File.AppendAllText(Path.Combine(LogDirectory, fileName), entry); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        }
    }
}
