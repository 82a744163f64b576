// Stand-in for WinUI's WebView2 control and the WebView2 runtime (Microsoft.UI.Xaml.Controls and
// Microsoft.Web.WebView2.Core), for the net10.0 build only. It is no browser and runs no
// JavaScript: it reports each navigation and each script on the console, hands the host the
// messages that the shown page posts, and "prints" by copying the document that it shows into a
// spool folder per printer (ZENTAVIA_SPOOL, by default zentavia-spool in the temp folder).
using Windows.Foundation;

namespace Microsoft.UI.Xaml.Controls
{
    public class WebView2
    {
        public Microsoft.Web.WebView2.Core.CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async()
        {
            CoreWebView2 ??= new Microsoft.Web.WebView2.Core.CoreWebView2();
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PrintStatus
    {
        Succeeded,
        PrinterUnavailable,
        OtherError
    }

    public enum CoreWebView2PrintDialogKind
    {
        Browser,
        System
    }

    public sealed class CoreWebView2
    {
        private const int ShownScriptLength = 400;
        private readonly List<string> _documentScripts = [];

        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2Environment Environment { get; } = new();
        public CoreWebView2CookieManager CookieManager { get; } = new();
        public string Source { get; private set; } = "about:blank";

        /// <summary>
        /// The scripts registered for every new document, in order.
        /// </summary>
        public IReadOnlyList<string> DocumentScripts => _documentScripts;

        public event TypedEventHandler<CoreWebView2, CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event TypedEventHandler<CoreWebView2, CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        /// <summary>
        /// Raised with each script run in the shown page, so a host or a test can answer for the page.
        /// </summary>
        public event Action<CoreWebView2, string>? ScriptExecuted;

        public void Navigate(string uri)
        {
            Source = uri;
            // A local document must exist; a web page is taken as loaded, as there is no network.
            var success = !Uri.TryCreate(uri, UriKind.Absolute, out var parsed) || !parsed.IsFile || File.Exists(parsed.LocalPath);
            Console.WriteLine($"[webview] navega a {uri}{(success ? "" : " (no encontrado)")}");
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success));
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            _documentScripts.Add(javaScript);
            Console.WriteLine($"[webview] script registrado para cada documento ({javaScript.Length} caracteres)");
            return Task.FromResult(_documentScripts.Count.ToString());
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            var shown = javaScript.Length > ShownScriptLength ? javaScript[..ShownScriptLength] + "…" : javaScript;
            Console.WriteLine($"[webview] script en {Source}: {shown.ReplaceLineEndings(" ")}");
            ScriptExecuted?.Invoke(this, javaScript);
            return Task.FromResult("null");
        }

        /// <summary>
        /// Delivers a message posted by the shown page through chrome.webview.postMessage.
        /// </summary>
        public void PostMessageFromPage(string webMessageAsJson)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, webMessageAsJson));
        }

        public void ShowPrintUI(CoreWebView2PrintDialogKind printDialogKind)
        {
            Console.WriteLine($"[webview] diálogo de impresión abierto ({printDialogKind}) para {Source}");
        }

        public async Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings printSettings)
        {
            var spool = Path.Combine(
                System.Environment.GetEnvironmentVariable("ZENTAVIA_SPOOL") is { Length: > 0 } folder
                    ? folder
                    : Path.Combine(Path.GetTempPath(), "zentavia-spool"),
                printSettings.PrinterName);
            Directory.CreateDirectory(spool);
            var stamp = $"{DateTime.Now:yyyyMMdd-HHmmss-fff}";
            string file;
            if (Uri.TryCreate(Source, UriKind.Absolute, out var shown) && shown.IsFile)
            {
                file = Path.Combine(spool, $"{stamp}-{Path.GetFileName(shown.LocalPath)}");
                File.Copy(shown.LocalPath, file);
            }
            else
            {
                // A web page has no content here, so its address stands for it.
                file = Path.Combine(spool, $"{stamp}-pagina.txt");
                await File.WriteAllTextAsync(file, Source);
            }

            var paper = printSettings.PageWidth > 0 && printSettings.PageHeight > 0
                ? $"{printSettings.PageWidth * 25.4:0.#}x{printSettings.PageHeight * 25.4:0.#} mm"
                : "papel predeterminado";
            Console.WriteLine($"[impresora] {printSettings.PrinterName}: {file} ({paper})");
            return CoreWebView2PrintStatus.Succeeded;
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool IsWebMessageEnabled { get; set; }
    }

    public sealed class CoreWebView2Environment
    {
        public CoreWebView2PrintSettings CreatePrintSettings() => new();
    }

    public sealed class CoreWebView2PrintSettings
    {
        public string PrinterName { get; set; } = string.Empty;
        public double PageWidth { get; set; }
        public double PageHeight { get; set; }
        public double MarginTop { get; set; }
        public double MarginBottom { get; set; }
        public double MarginLeft { get; set; }
        public double MarginRight { get; set; }
        public double ScaleFactor { get; set; } = 1;
        public bool ShouldPrintHeaderAndFooter { get; set; }
    }

    /// <summary>
    /// A browser with no session: it holds no cookies.
    /// </summary>
    public sealed class CoreWebView2CookieManager
    {
        public Task<IReadOnlyList<CoreWebView2Cookie>> GetCookiesAsync(string uri) =>
            Task.FromResult<IReadOnlyList<CoreWebView2Cookie>>([]);
    }

    public sealed record CoreWebView2Cookie(string Name, string Value);

    public sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess) : EventArgs
    {
        public bool IsSuccess { get; } = isSuccess;
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson) : EventArgs
    {
        public string Source { get; } = source;
        public string WebMessageAsJson { get; } = webMessageAsJson;
    }
}
