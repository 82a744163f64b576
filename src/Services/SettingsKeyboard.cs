/*
 * Hide has an empty body, so calling it has no effect.
 */
namespace ZentaVia.Services;

internal static class SettingsKeyboard
{
    public static void Hide()
    {
    }
}
