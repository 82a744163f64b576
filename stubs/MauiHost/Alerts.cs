// Stand-in for the alert dialogs (DisplayAlert) that MAUI's Windows host shows. MAUI asks the
// window's services for a keyed delegate that shows an alert and returns its answer; here the alert
// is printed as it appears and waits until a `click` on one of its buttons answers it. MAUI hands
// a page's alert to its window only when both have a handler with the host's MauiContext: the two
// handlers below have no platform view.
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;

namespace ZentaVia.Host;

public sealed class HostAlerts(IServiceProvider services) : IKeyedServiceProvider
{
    // The key under which MAUI looks for the delegate that shows an alert.
    private const string DisplayAlertKey = "Microsoft.Maui.Controls.DisplayAlert";

    // Windows shows one dialog at a time: the first open alert is on screen, the rest wait.
    private readonly List<(AlertArguments Alert, TaskCompletionSource<bool> Answer)> _open = [];

    public object? GetService(Type serviceType) => services.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey) =>
        DisplayAlertKey.Equals(serviceKey) && serviceType == typeof(Func<Page, AlertArguments, Task<bool>>)
            ? new Func<Page, AlertArguments, Task<bool>>(Show)
            : (services as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        GetKeyedService(serviceType, serviceKey)
        ?? throw new InvalidOperationException($"No hay un servicio {serviceType} con la clave {serviceKey}.");

    /// <summary>
    /// The alert on screen with its buttons, one line each, or null when none is open.
    /// </summary>
    public string? Screen => _open.Count == 0
        ? null
        : string.Join('\n', [$"alerta: {_open[0].Alert.Title}: {_open[0].Alert.Message}",
            .. Buttons(_open[0].Alert).Select(button => $"botón: {button}")]);

    /// <summary>
    /// Answers the alert on screen when the text is one of its buttons: Accept is true, Cancel false.
    /// </summary>
    public bool TryAnswer(string button)
    {
        if (_open.Count == 0 || !Buttons(_open[0].Alert).Contains(button))
        {
            return false;
        }

        var (alert, answer) = _open[0];
        _open.RemoveAt(0);
        answer.SetResult(button == alert.Accept);
        return true;
    }

    private Task<bool> Show(Page page, AlertArguments alert)
    {
        var answer = new TaskCompletionSource<bool>();
        _open.Add((alert, answer));
        Console.WriteLine($"[alerta] {alert.Title}: {alert.Message} ({string.Join(" | ", Buttons(alert))})");
        return answer.Task;
    }

    // A one-button alert has no Accept.
    private static IEnumerable<string> Buttons(AlertArguments alert) =>
        new[] { alert.Accept, alert.Cancel }.OfType<string>();
}

internal sealed class HostWindowHandler() : ElementHandler<IWindow, object>(new PropertyMapper<IWindow>())
{
    protected override object CreatePlatformElement() => new();
}

internal sealed class HostPageHandler() : ViewHandler<IContentView, object>(new PropertyMapper<IContentView>())
{
    protected override object CreatePlatformView() => new();
}
