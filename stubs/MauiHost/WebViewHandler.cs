// Stand-in for MAUI's Windows WebView handler: its platform view is the stand-in WebView2. A new
// Source navigates the way the platform does (Navigating, which may cancel, then the WebView2
// navigation and Navigated), and EvaluateJavaScriptAsync runs in CoreWebView2.ExecuteScriptAsync.
using Microsoft.Maui.Handlers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace ZentaVia.Host;

public sealed class StandInWebViewHandler() : ViewHandler<IWebView, WebView2>(Mapper, Commands), IWebViewDelegate
{
    private static readonly PropertyMapper<IWebView, StandInWebViewHandler> Mapper = new()
    {
        [nameof(IWebView.Source)] = (handler, view) => view.Source?.Load(handler)
    };

    private static readonly CommandMapper<IWebView, StandInWebViewHandler> Commands = new()
    {
        [nameof(IWebView.EvaluateJavaScriptAsync)] = async (handler, _, argument) =>
        {
            if (argument is EvaluateJavaScriptAsyncRequest request)
            {
                request.SetResult(await handler.Core.ExecuteScriptAsync(request.Script));
            }
        }
    };

    public CoreWebView2 Core => PlatformView.CoreWebView2!;

    protected override WebView2 CreatePlatformView()
    {
        var webView = new WebView2();
        webView.EnsureCoreWebView2Async();
        return webView;
    }

    protected override void ConnectHandler(WebView2 platformView)
    {
        platformView.CoreWebView2!.NavigationCompleted += OnNavigationCompleted;
    }

    protected override void DisconnectHandler(WebView2 platformView)
    {
        platformView.CoreWebView2!.NavigationCompleted -= OnNavigationCompleted;
    }

    public void LoadUrl(string? url)
    {
        if (string.IsNullOrEmpty(url) || VirtualView.Navigating(WebNavigationEvent.NewPage, url))
        {
            return;
        }

        Core.Navigate(url);
    }

    /// <summary>
    /// This stub ignores the HTML and navigates only to the base address, else about:blank, while
    /// MAUI's Windows handler displays the HTML itself.
    /// </summary>
    public void LoadHtml(string? html, string? baseUrl) => LoadUrl(baseUrl ?? "about:blank");

    private void OnNavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs args) =>
        VirtualView.Navigated(WebNavigationEvent.NewPage, sender.Source,
            args.IsSuccess ? WebNavigationResult.Success : WebNavigationResult.Failure);
}
