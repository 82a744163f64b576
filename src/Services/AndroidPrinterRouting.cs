/*
 * Picks the Android printer profile for a print request and returns a copy of it. It tries the
 * request's preferred printer, then the destination mapping, then the default name, and fails if
 * no valid profile matches.
 */
using ZentaVia.Models;

namespace ZentaVia.Services;

public static class AndroidPrinterRouting
{
    public static AndroidPrinterProfile Resolve(
        PrintRequest request, AppWebviewSettings settings)
    {
        var id = request.PreferredPrinterName.Trim();
        // Destination keys are looked up trimmed and upper-cased, so " bar " looks up "BAR"; a
        // missing key yields "" and falls through to the default.
        if (id.Length == 0 && !string.IsNullOrWhiteSpace(request.Destination))
            id = settings.ComandaDestinationPrinters
                .GetValueOrDefault(request.Destination.Trim().ToUpperInvariant()) ?? "";
        if (id.Length == 0) id = settings.ComandaDefaultPrinterName;
        // The profile id must match exactly, with case-sensitive ordinal comparison.
        var printer = settings.AndroidPrinters.FirstOrDefault(
            candidate => string.Equals(candidate.Id, id, StringComparison.Ordinal));
        if (printer is null)
            throw new InvalidOperationException(
                "Configura una impresora directa en MAUI y asignala a este destino o como " +
                "predeterminada. Los perfiles antiguos de RawBT deben reasignarse.");
        if (!printer.TryValidate(out var validationError))
            throw new InvalidOperationException(validationError);
        // Returns a copy rather than the stored profile held in settings.
        return printer.Copy();
    }
}
