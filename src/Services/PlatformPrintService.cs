/*
 * Lists the Windows printers through winspool and prints requests through the WebView2 behind a
 * caller's view. PrintWebViewAsync is the entry point. It computes a job key, lets one job through
 * the lock at a time, and skips a job the journal marks as printed. It then picks a printer from
 * the request, the destination map or the configured default, falling back to the Windows default.
 * Finally it either prints the page shown or fetches, lays out and prints a PDF. Only a Succeeded
 * print status is written to the journal, so a failed job can be tried again.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Web.WebView2.Core;
using ZentaVia.Models;

namespace ZentaVia.Services;

/// <summary>
/// Windows printing. Printers come from the print spooler; every job is printed silently by the
/// WebView2 behind the view that the caller hands in, PDFs after they are laid onto the chosen
/// printer's paper.
/// </summary>
public sealed class PlatformPrintService : IPrintService
{
    /// <summary>
    /// Journal value for a finished job; any other value, or none, lets the job print.
    /// </summary>
    private const string PrintedState = "printed";
    /// <summary>
    /// Win32 PRINTER_ENUM_LOCAL and PRINTER_ENUM_CONNECTIONS, combined in GetPrinterNames so both
    /// local printers and printer connections are listed.
    /// </summary>
    private const int PrinterEnumLocal = 2;
    private const int PrinterEnumConnections = 4;
    /// <summary>
    /// Win32 ERROR_INSUFFICIENT_BUFFER; GetDefaultPrinterName then retries with the size Windows
    /// reported.
    /// </summary>
    private const int ErrorInsufficientBuffer = 122;
    private static readonly HttpClient Http = new();
    // One job at a time: the print view can show only one document, and a repeated comanda must
    // see the journal entry of the one before it.
    private static readonly SemaphoreSlim PrintLock = new(1, 1);

    /// <summary>
    /// Level 4 yields PRINTER_INFO_4 records, which PrinterInfo4 mirrors; SetLastError lets
    /// Win32Exception read the failure code.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "EnumPrintersW")]
    private static extern bool EnumPrinters(
        int flags, string? name, int level, nint buffer, int bufferSize, out int needed, out int returned);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetDefaultPrinterW")]
    private static extern bool GetDefaultPrinter(StringBuilder? buffer, ref int size);

    /// <summary>
    /// Field order and types match PRINTER_INFO_4; the name pointers point into the enumeration
    /// buffer, so names are copied before that buffer is freed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PrinterInfo4
    {
        public nint PrinterName;
        public nint ServerName;
        public int Attributes;
    }

    /// <summary>
    /// The work is synchronous and returned as a completed task; the token is not checked. Printers
    /// are sorted by name ignoring case, and each one's id and label are both its name. The Windows
    /// default is flagged by a case-insensitive match; with no default the empty name matches
    /// nothing, because empty names are dropped.
    /// </summary>
    public Task<PrinterCatalogResult> GetAvailablePrintersAsync(CancellationToken cancellationToken)
    {
        try
        {
            var defaultName = GetDefaultPrinterName();
            var printers = GetPrinterNames()
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .Select(name => new PrinterOption(name, name,
                    string.Equals(name, defaultName, StringComparison.OrdinalIgnoreCase)))
                .ToArray();
            return Task.FromResult(PrinterCatalogResult.Ok(printers));
        }
        catch (Exception ex) when (ex is Win32Exception or DllNotFoundException or EntryPointNotFoundException)
        {
            // Only these interop failures become a Fail result; any other exception reaches the
            // caller.
            return Task.FromResult(PrinterCatalogResult.Fail(
                "No se pudo leer la lista de impresoras de Windows: " + ex.Message));
        }
    }

    public async Task<PrintResult> PrintWebViewAsync(
        View browserView,
        PrintRequest request,
        AppWebviewSettings settings,
        CancellationToken cancellationToken = default)
    {
        var journal = new DirectPrintJobJournal(Path.Combine(FileSystem.AppDataDirectory, "print-journal"));
        // Throws for an automatic comanda without claveUnica or idComanda.
        var jobKey = DirectPrintJobJournal.GetJobKey(request, settings.AppUrl);
        // The key is computed before waiting, so an invalid request fails without the lock.
        // Cancelling the wait throws before the try, so Release is never called for a lock that
        // was not taken.
        await PrintLock.WaitAsync(cancellationToken);
        try
        {
            // A repeated job returns Ok with no printer name, so the caller sees success.
            if (journal.Read(jobKey) == PrintedState)
            {
                return PrintResult.Ok("Esta comanda ya se imprimió; no se imprime de nuevo.");
            }

            var catalog = await GetAvailablePrintersAsync(cancellationToken);
            if (!catalog.Success)
            {
                return PrintResult.Fail(catalog.Message);
            }

            // First non-blank of the preferred printer, the printer mapped to the trimmed
            // destination, and the configured default; empty when all are blank. Example:
            // preferred "" and destination " Barra " mapped to "P1" gives "P1".
            var requested = new[]
            {
                request.PreferredPrinterName,
                settings.ComandaDestinationPrinters.GetValueOrDefault(request.Destination.Trim()),
                settings.ComandaDefaultPrinterName
            }.FirstOrDefault(name => !string.IsNullOrWhiteSpace(name))?.Trim() ?? string.Empty;
            // Null when no listed printer carries the system-default flag.
            var windowsDefault = catalog.Printers.FirstOrDefault(printer => printer.IsSystemDefault)?.Name;
            // Matching ignores case, but the installed spelling is used from here on; an empty
            // name matches nothing, so the Windows default is taken.
            var installed = catalog.Printers.FirstOrDefault(printer =>
                string.Equals(printer.Name, requested, StringComparison.OrdinalIgnoreCase))?.Name;
            var printerName = installed ?? windowsDefault;
            // Only a chosen printer that is missing counts as a fallback; with none chosen the
            // Windows default is simply the printer.
            var usedFallback = requested.Length > 0 && installed is null;
            // Reached only when the chosen printer is missing, or none was chosen, and Windows
            // also has no default.
            if (printerName is null)
            {
                return PrintResult.Fail(requested.Length > 0
                    ? $"La impresora {requested} no está instalada y Windows no tiene una impresora predeterminada."
                    : "Windows no tiene una impresora predeterminada.", requested);
            }

            // Printing needs the WinUI WebView2 behind the MAUI view; a view with no handler, or
            // with another platform view, fails here.
            if (browserView.Handler?.PlatformView is not Microsoft.UI.Xaml.Controls.WebView2 webView)
            {
                return PrintResult.Fail("La vista de impresión no está disponible.", printerName, usedFallback);
            }

            // CoreWebView2 stays null until the control is initialized, which
            // EnsureCoreWebView2Async does.
            if (webView.CoreWebView2 is null)
            {
                await webView.EnsureCoreWebView2Async();
            }

            var core = webView.CoreWebView2 ?? throw new InvalidOperationException("WebView2 no está disponible.");
            // A PDF is fetched or read from disk and laid onto paper first; any other request
            // prints whatever the view shows now, on the printer's own paper.
            var status = request.IsPdf
                ? await PrintPdfAsync(core, request, settings, printerName, cancellationToken)
                : await PrintShownPageAsync(core, printerName, null);
            // Any other status leaves the journal untouched, so the job can be retried.
            if (status != CoreWebView2PrintStatus.Succeeded)
            {
                return PrintResult.Fail($"La impresora {printerName} no pudo imprimir ({status}).", printerName, usedFallback);
            }

            // Written inside the lock, so the next job with this key already sees it.
            journal.Write(jobKey, PrintedState);
            return PrintResult.Ok(usedFallback
                ? $"La impresora {requested} no está disponible; se imprimió en {printerName}."
                : $"Impreso en {printerName}.", printerName, usedFallback);
        }
        finally
        {
            PrintLock.Release();
        }
    }

    /// <summary>
    /// Each job works in its own cache folder named by a new GUID, so concurrent or leftover jobs
    /// never share files. PrepareAsync gives the page size in inches, the layout writes print.pdf
    /// for the printer and returns the paper size, and that file is loaded into the view and
    /// printed at that size.
    /// </summary>
    private static async Task<CoreWebView2PrintStatus> PrintPdfAsync(
        CoreWebView2 core,
        PrintRequest request,
        AppWebviewSettings settings,
        string printerName,
        CancellationToken cancellationToken)
    {
        // Only an absolute URL is accepted; otherwise this throws rather than returning a print
        // status.
        if (!Uri.TryCreate(request.Url, UriKind.Absolute, out var pdfUri))
        {
            throw new InvalidOperationException("La solicitud de impresión no contiene la URL del PDF.");
        }

        var jobFolder = Path.Combine(FileSystem.CacheDirectory, "print-jobs", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(jobFolder);
        try
        {
            // PrepareAsync leaves the PDF as source.pdf in the job folder; a download goes there
            // directly.
            var preparedPath = Path.Combine(jobFolder, "source.pdf");
            if (!pdfUri.IsFile)
            {
                await DownloadAsync(core, pdfUri, preparedPath, cancellationToken);
            }

            var sourcePath = pdfUri.IsFile ? pdfUri.LocalPath : preparedPath;
            var (width, height) = await WindowsPdfPrintDocument.PrepareAsync(sourcePath, jobFolder, cancellationToken);
            // The size that the page measured wins over the one read from the file.
            if (request.PdfPageWidthInches > 0 && request.PdfPageHeightInches > 0)
            {
                (width, height) = (request.PdfPageWidthInches, request.PdfPageHeightInches);
            }

            var printPath = Path.Combine(jobFolder, "print.pdf");
            // Reads source.pdf in both cases: the download or the copy PrepareAsync left there.
            var paper = WindowsPrinterPdfLayout.Prepare(
                preparedPath, printPath, printerName, width, height, cancellationToken);
            // The print call prints what the view shows, so the laid-out file must finish loading
            // first; it replaces the page in the view.
            await NavigateAsync(core, new Uri(printPath).AbsoluteUri, cancellationToken);
            return await PrintShownPageAsync(core, printerName, paper);
        }
        finally
        {
            try
            {
                // Recursive, so source.pdf and print.pdf go with the folder.
                Directory.Delete(jobFolder, true);
            }
            catch (IOException)
            {
                // The print view may still hold the file; then the job folder stays in the cache.
            }
        }
    }

    /// <summary>
    /// With a paper size the document is printed at scale 1 with no margins, header or footer, as
    /// the layout placed it; without one the printer's own paper is used.
    /// </summary>
    private static async Task<CoreWebView2PrintStatus> PrintShownPageAsync(
        CoreWebView2 core,
        string printerName,
        (double WidthInches, double HeightInches)? paper)
    {
        // New settings for every print, so nothing from an earlier job carries over.
        var printSettings = core.Environment.CreatePrintSettings();
        printSettings.PrinterName = printerName;
        printSettings.ShouldPrintHeaderAndFooter = false;
        if (paper is { } size)
        {
            printSettings.PageWidth = size.WidthInches;
            printSettings.PageHeight = size.HeightInches;
            printSettings.MarginTop = 0;
            printSettings.MarginBottom = 0;
            printSettings.MarginLeft = 0;
            printSettings.MarginRight = 0;
            printSettings.ScaleFactor = 1;
        }

        return await core.PrintAsync(printSettings);
    }

    /// <summary>
    /// The company's PDFs may need the session of the page, so its cookies go with the request.
    /// </summary>
    private static async Task DownloadAsync(CoreWebView2 core, Uri url, string path, CancellationToken cancellationToken)
    {
        // Only cookies the view holds for this URL are sent, joined as name=value pairs separated
        // by "; ".
        var cookies = await core.CookieManager.GetCookiesAsync(url.AbsoluteUri);
        using var message = new HttpRequestMessage(HttpMethod.Get, url);
        if (cookies.Count > 0)
        {
            message.Headers.Add("Cookie", string.Join("; ", cookies.Select(cookie => $"{cookie.Name}={cookie.Value}")));
        }

        // Any non-success status throws before the file is created.
        using var response = await Http.SendAsync(message, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"No se pudo descargar el PDF ({(int)response.StatusCode}).");
        }

        // File.Create overwrites anything already at the path.
        await using var output = File.Create(path);
        await response.Content.CopyToAsync(output, cancellationToken);
    }

    private static async Task NavigateAsync(CoreWebView2 core, string url, CancellationToken cancellationToken)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inside the WebView2
        // event handler.
        var completed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnNavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs args) =>
            completed.TrySetResult(args.IsSuccess);

        // Subscribed before Navigate so a fast completion is not missed, and removed in finally so
        // later navigations cannot touch this task.
        core.NavigationCompleted += OnNavigationCompleted;
        try
        {
            core.Navigate(url);
            // A failed navigation gives false and throws. If nothing completes within 30 seconds,
            // WaitAsync throws TimeoutException, and cancellation also throws.
            if (!await completed.Task.WaitAsync(TimeSpan.FromSeconds(30), cancellationToken))
            {
                throw new InvalidOperationException("No se pudo abrir el PDF para imprimir.");
            }
        }
        finally
        {
            core.NavigationCompleted -= OnNavigationCompleted;
        }
    }

    private static List<string> GetPrinterNames()
    {
        const int flags = PrinterEnumLocal | PrinterEnumConnections;
        // The first call only reports how large the buffer must be.
        EnumPrinters(flags, null, 4, IntPtr.Zero, 0, out var needed, out _);
        // Math.Max keeps the allocation at least one byte when the first call reports that none is
        // needed.
        var buffer = Marshal.AllocHGlobal(Math.Max(needed, 1));
        try
        {
            if (!EnumPrinters(flags, null, 4, buffer, needed, out _, out var returned))
            {
                // Win32Exception picks up the last Win32 error, which SetLastError preserved.
                throw new Win32Exception();
            }

            var size = Marshal.SizeOf<PrinterInfo4>();
            // Records lie back to back at multiples of the struct size; null or empty names are
            // dropped.
            return Enumerable.Range(0, returned)
                .Select(index => Marshal.PtrToStructure<PrinterInfo4>(buffer + index * size))
                .Select(info => Marshal.PtrToStringUni(info.PrinterName) ?? string.Empty)
                .Where(name => name.Length > 0)
                .ToList();
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Empty when Windows has no default printer.
    /// </summary>
    private static string GetDefaultPrinterName()
    {
        // The size is counted in characters; when the buffer is too small, the API replaces it
        // with the length needed, including the terminating null.
        var size = 256;
        var buffer = new StringBuilder(size);
        if (GetDefaultPrinter(buffer, ref size))
        {
            return buffer.ToString();
        }

        // Any other error ends here with an empty name.
        if (Marshal.GetLastWin32Error() != ErrorInsufficientBuffer)
        {
            return string.Empty;
        }

        // A second try with the size Windows reported; failing again also gives empty.
        buffer = new StringBuilder(size);
        return GetDefaultPrinter(buffer, ref size) ? buffer.ToString() : string.Empty;
    }
}
