// Stand-in for MAUI's Windows host (WinUI): it starts the app on its UI thread with Preferences
// and FileSystem kept in a data folder, attaches the WebView handler to every WebView that a page
// adds, shows the app's alerts, and is the screen and keyboard on the console: `show`, `click X`
// (also a button of the open alert), `type X TEXT`, `pick X ITEM`, and `page JSON` for a message
// that the loaded page posts.
using System.Reflection;
using System.Text;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using Microsoft.Web.WebView2.Core;

namespace ZentaVia.Host;

public sealed class HostStandIn
{
    private readonly IMauiContext _context;
    private readonly HostAlerts _alerts;

    private HostStandIn(UiThread ui, IMauiContext context, HostAlerts alerts, Window window)
    {
        Ui = ui;
        _context = context;
        _alerts = alerts;
        Window = window;
    }

    public UiThread Ui { get; }
    public Window Window { get; }

    /// <summary>
    /// The page on screen: the top modal page, else the window's page.
    /// </summary>
    public Page Page => Window.Navigation.ModalStack.LastOrDefault() ?? Window.Page!;

    /// <summary>
    /// The data folder comes from ZENTAVIA_HOST_DATA, else zentavia-host in the user's data folder.
    /// </summary>
    public static async Task<HostStandIn> StartAsync(string? dataFolder = null)
    {
        dataFolder ??= Environment.GetEnvironmentVariable("ZENTAVIA_HOST_DATA") is { Length: > 0 } folder
            ? folder
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "zentavia-host");
        // Their setters are internal: the platform host sets them at start.
        SetInternal(typeof(Preferences), "SetDefault", new JsonFilePreferences(Path.Combine(dataFolder, "preferences.json")));
        SetInternal(typeof(FileSystem), "SetCurrent", new HostFileSystem(dataFolder));
        var ui = new UiThread();
        DispatcherProvider.SetCurrent(ui);
        return await ui.InvokeAsync(() =>
        {
            var mauiApp = MauiProgram.CreateMauiApp();
            var alerts = new HostAlerts(mauiApp.Services);
            var context = new MauiContext(alerts);
            var application = mauiApp.Services.GetRequiredService<IApplication>();
            var window = (Window)application.CreateWindow(new ActivationState(context));
            // With these the window's alert manager subscribes and the page's alerts reach it.
            window.Handler = WithContext(new HostWindowHandler(), context);
            window.Page!.Handler = WithContext(new HostPageHandler(), context);
            var host = new HostStandIn(ui, context, alerts, window);
            host.Attach(window.Page!);
            window.ModalPushed += (_, args) => host.Attach(args.Modal);
            Console.WriteLine($"[host] ventana abierta: {window.Page!.GetType().Name}");
            return host;
        });
    }

    /// <summary>
    /// Runs one console command on the UI thread and returns what it prints.
    /// </summary>
    public Task<string> RunAsync(string line) => Ui.InvokeAsync(() => Run(line.Trim()));

    /// <summary>
    /// The WebView2 core of the page that the company page shows: the WebView whose document is
    /// a web page.
    /// </summary>
    public CoreWebView2? CompanyPage => Window.Page!.GetVisualTreeDescendants().OfType<WebView>()
        .Select(view => (view.Handler as StandInWebViewHandler)?.Core)
        .FirstOrDefault(core => core?.Source.StartsWith("http", StringComparison.OrdinalIgnoreCase) == true);

    private string Run(string line)
    {
        var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        var command = parts.ElementAtOrDefault(0) ?? string.Empty;
        var target = parts.ElementAtOrDefault(1) ?? string.Empty;
        var rest = parts.ElementAtOrDefault(2) ?? string.Empty;
        // All that follows the command: a JSON message, or a name and a text that may have spaces.
        var argument = line[command.Length..].Trim();
        switch (command)
        {
            case "show":
                return Show();
            case "click" when _alerts.TryAnswer(argument):
                return $"[host] alerta respondida: {argument}";
            case "click" when Find<Button>(target, rest, button => button.Text) is { } button:
                if (!button.IsEnabled)
                {
                    return $"[host] {button.Text} está deshabilitado";
                }

                button.SendClicked();
                return $"[host] clic en {button.Text}";
            case "type" when FindByLeadingWords<Entry>(argument, 0, entry => entry.Placeholder) is var (entry, text):
                entry.Text = text;
                return $"[host] escrito en {Name(entry) ?? entry.Placeholder}";
            case "pick" when FindByLeadingWords<Picker>(argument, 1, picker => picker.Title) is var (picker, item):
                var index = picker.Items.IndexOf(item);
                if (index < 0)
                {
                    return $"[host] {item} no está en la lista";
                }

                picker.SelectedIndex = index;
                return $"[host] elegido {item}";
            case "page":
                if (CompanyPage is not { } core)
                {
                    return "[host] no hay una página de empresa cargada";
                }

                core.PostMessageFromPage(argument);
                return $"[host] la página envió {argument}";
            case "click" or "type" or "pick":
                return $"[host] no hay un control visible llamado {target}";
            default:
                return "[host] comandos: show, click X, type X TEXTO, pick X ELEMENTO, page JSON";
        }
    }

    /// <summary>
    /// The first visible control whose x:Name, or whose text (a button's may have spaces), is the
    /// one given.
    /// </summary>
    private T? Find<T>(string target, string rest, Func<T, string?> text) where T : VisualElement
    {
        var full = (target + " " + rest).Trim();
        var controls = Visible(Page).OfType<T>().ToList();
        return controls.FirstOrDefault(control => Name(control) == target)
            ?? controls.FirstOrDefault(control => text(control) == full)
            ?? controls.FirstOrDefault(control => text(control) == target);
    }

    /// <summary>
    /// A picker's title or an entry's placeholder may have spaces: the longest leading words that
    /// name a control are taken, and the rest, of at least the words given, is the item or text.
    /// </summary>
    private (T, string)? FindByLeadingWords<T>(string text, int restWords, Func<T, string?> title) where T : VisualElement
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var count = words.Length - restWords; count > 0; count--)
        {
            var name = string.Join(' ', words[..count]);
            if (Find(name, "", title) is { } control)
            {
                return (control, string.Join(' ', words[count..]));
            }
        }

        return null;
    }

    private string Show()
    {
        var screen = new StringBuilder($"== {Page.Title ?? Page.GetType().Name} ==\n");
        foreach (var element in Visible(Page))
        {
            var name = Name(element) is { } id ? $" [{id}]" : string.Empty;
            var line = element switch
            {
                Label label when !string.IsNullOrWhiteSpace(label.Text) => $"{label.Text}",
                Entry entry => $"entrada{name}: \"{entry.Text}\" ({entry.Placeholder})",
                Picker picker => $"lista{name} ({picker.Title}): {picker.SelectedItem} <{string.Join(" | ", picker.Items)}>",
                Button button => $"botón{name}: {button.Text}{(button.IsEnabled ? "" : " (deshabilitado)")}",
                WebView webView => $"web{name}: {(webView.Handler as StandInWebViewHandler)?.Core.Source}",
                _ => null
            };
            if (line is not null)
            {
                screen.AppendLine("  " + line);
            }
        }

        if (_alerts.Screen is { } alert)
        {
            screen.AppendLine("  " + alert.Replace("\n", "\n  "));
        }

        return screen.ToString().TrimEnd();
    }

    private static IEnumerable<VisualElement> Visible(IVisualTreeElement parent)
    {
        foreach (var child in parent.GetVisualChildren().OfType<VisualElement>().Where(child => child.IsVisible))
        {
            yield return child;
            foreach (var descendant in Visible(child))
            {
                yield return descendant;
            }
        }
    }

    private static string? Name(Element element) => string.IsNullOrEmpty(element.StyleId) ? null : element.StyleId;

    /// <summary>
    /// Gives every WebView of the page, now and later, the stand-in handler, as the platform does
    /// once a view is on screen.
    /// </summary>
    private void Attach(Page page)
    {
        foreach (var webView in page.GetVisualTreeDescendants().OfType<WebView>())
        {
            AttachHandler(webView);
        }

        page.DescendantAdded += (_, args) =>
        {
            if (args.Element is WebView webView)
            {
                AttachHandler(webView);
            }
        };
    }

    private void AttachHandler(WebView webView)
    {
        if (webView.Handler is null)
        {
            webView.Handler = WithContext(new StandInWebViewHandler(), _context);
        }
    }

    private static T WithContext<T>(T handler, IMauiContext context) where T : IElementHandler
    {
        handler.SetMauiContext(context);
        return handler;
    }

    private static void SetInternal(Type type, string method, object value) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [value]);
}
