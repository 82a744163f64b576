/*
 * Contract for listing available printers and for printing a given view with a request and app
 * settings, both async and cancellable.
 */
using ZentaVia.Models;

namespace ZentaVia.Services;

public interface IPrintService
{
    Task<PrinterCatalogResult> GetAvailablePrintersAsync(CancellationToken cancellationToken);

    Task<PrintResult> PrintWebViewAsync(View browserView, PrintRequest request, AppWebviewSettings settings, CancellationToken cancellationToken);
}
