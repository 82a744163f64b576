namespace ZentaVia;

/// <summary>
/// Numbers are explicit, so changing one alters any integer already stored or cast.
/// </summary>
public enum SettingsSection
{
    Home = 0,
    Company = 1,
    Scale = 2,
    Ios = 3
}
