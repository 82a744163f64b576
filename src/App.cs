namespace ZentaVia;

/// <summary>
/// The app has a single window whose page is MainPage.
/// </summary>
public class App : Application
{
    protected override Window CreateWindow(IActivationState? activationState) => new(new MainPage());
}
