namespace ZentaVia;

/// <summary>
/// Numbers are explicit, so changing one alters any integer already stored or cast.
/// </summary>
public enum SettingsSection
{
    // None is Home: the panel shows Home after LoadSettings, and Home is where it can be closed.
    None = 0,
    Home = 0,
    Company = 1,
    Scale = 2,
    Ios = 3
}
