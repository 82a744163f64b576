/*
 * Carries the outcome of listing printers: a success flag, the printer options and a message.
 */
namespace ZentaVia.Models;

public sealed record PrinterOption(
    string Name,
    string DisplayName,
    bool IsSystemDefault = false);

public sealed record PrinterCatalogResult(
    bool Success,
    IReadOnlyList<PrinterOption> Printers,
    string Message)
{
    public static PrinterCatalogResult Ok(IReadOnlyList<PrinterOption> printers, string message = "")
    {
        return new PrinterCatalogResult(true, printers, message);
    }

    public static PrinterCatalogResult Fail(string message)
    {
        // On failure Printers is an empty array rather than null, so callers can enumerate it
        // directly.
        return new PrinterCatalogResult(false, Array.Empty<PrinterOption>(), message);
    }
}
