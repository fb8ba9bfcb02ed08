/*
 * Collects source-tagged messages via Record and exports them, with a snapshot, to a destination.
 */
namespace DouyinInteraction.Core.Diagnostics;

public interface IDiagnosticExportService
{
    void Record(string source, string message);

    Task ExportAsync(
        string destination,
        DiagnosticSnapshot snapshot,
        CancellationToken cancellationToken);
}
