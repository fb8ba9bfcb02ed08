/*
 * Starts an update process with a file, arguments and directory, and reports whether it started.
 */
namespace DouyinInteraction.Core.Updates;

public interface IUpdateProcessLauncher
{
    bool Start(string fileName, string arguments, string workingDirectory);
}
