/*
 * Printer backend contract: read its status or print a manifest, both cancellable.
 */
namespace Bravera.BrotherAgent;

public interface IPrinterAdapter
{
    Task<AgentPrinterStatus> GetStatusAsync(CancellationToken cancellationToken);

    Task<PrintResult> PrintAsync(PrintManifest manifest, CancellationToken cancellationToken);
}
