using ZentaVia.WinUI;
using Microsoft.UI.Xaml;

namespace ZentaVia.WinUI;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : MauiWinUIApplication
{
	/// <summary>
	/// Initializes the singleton application object.  This is the first line of authored code
	/// executed, and as such is the logical equivalent of main() or WinMain().
	/// </summary>
    public App()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Windows starts from the same shared MAUI app setup as the other platforms.
    /// </summary>
    protected override Microsoft.Maui.Hosting.MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
