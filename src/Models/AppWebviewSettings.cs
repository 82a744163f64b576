/*
 * Holds the app's settings: the web app URL, Windows printer and scale choices, scale serial
 * parameters, Android and iOS printer settings, and comanda routing to printers. Copy builds an
 * independent duplicate that clones each printer profile and copies the collections.
 * TryNormalizeAppUrl accepts either a bare tenant name, which it expands onto a fixed domain, or
 * an absolute http/https URL, and returns the URL in canonical form.
 */
namespace ZentaVia.Models;

public sealed class AppWebviewSettings
{
    public const string DefaultAppUrl = "";
    /// <summary>
    /// Suffix appended to a bare tenant name by TryNormalizeAppUrl; it starts with a dot so the
    /// name becomes the leftmost host label.
    /// </summary>
    private const string LanreraAppDomain = ".app.tenants-host.example";
    public const int DefaultAndroidNetworkPort = 9100;
    public const int DefaultScaleVendorId = 0x1A86;
    public const int DefaultScaleProductId = 0x7523;
    public const int DefaultScaleBaudRate = 9600;
    public const int DefaultScaleDataBits = 8;
    public const int DefaultScaleStopBits = 1;
    public const string DefaultScaleParity = "None";
    public string AppUrl { get; set; } = DefaultAppUrl;
    public string WindowsPrinterName { get; set; } = string.Empty;
    public string WindowsScalePort { get; set; } = string.Empty;
    public ScaleConnectionType ScaleConnectionType { get; set; }
    public string ScaleBluetoothDeviceAddress { get; set; } = string.Empty;
    public string ScaleBluetoothDeviceName { get; set; } = string.Empty;
    public int ScaleVendorId { get; set; } = DefaultScaleVendorId;
    public int ScaleProductId { get; set; } = DefaultScaleProductId;
    public int ScaleBaudRate { get; set; } = DefaultScaleBaudRate;
    public int ScaleDataBits { get; set; } = DefaultScaleDataBits;
    public int ScaleStopBits { get; set; } = DefaultScaleStopBits;
    public string ScaleParity { get; set; } = DefaultScaleParity;
    public AndroidPrinterConnection AndroidPrinterConnection { get; set; }
    public string AndroidPrinterAddress { get; set; } = string.Empty;
    public int AndroidNetworkPort { get; set; } = DefaultAndroidNetworkPort;
    public string IosPrinterUrl { get; set; } = string.Empty;
    /// <summary>
    /// Each profile is copied separately in Copy, so edits to a copy never reach the original list
    /// entries.
    /// </summary>
    public List<AndroidPrinterProfile> AndroidPrinters { get; set; } = [];
    public string ComandaDefaultPrinterName { get; set; } = string.Empty;
    public List<string> ComandaDestinations { get; set; } = [];
    /// <summary>
    /// Destination keys match without regard to case; Copy passes the same comparer so the copy
    /// keeps this behaviour.
    /// </summary>
    public Dictionary<string, string> ComandaDestinationPrinters { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public static AppWebviewSettings CreateDefault()
    {
        return new AppWebviewSettings();
    }

    /// <summary>
    /// The lists and the dictionary are rebuilt rather than shared, so adding or removing entries
    /// on the copy leaves this instance untouched.
    /// </summary>
    public AppWebviewSettings Copy()
    {
        return new AppWebviewSettings
        {
            AppUrl = AppUrl,
            WindowsPrinterName = WindowsPrinterName,
            WindowsScalePort = WindowsScalePort,
            ScaleConnectionType = ScaleConnectionType,
            ScaleBluetoothDeviceAddress = ScaleBluetoothDeviceAddress,
            ScaleBluetoothDeviceName = ScaleBluetoothDeviceName,
            ScaleVendorId = ScaleVendorId,
            ScaleProductId = ScaleProductId,
            ScaleBaudRate = ScaleBaudRate,
            ScaleDataBits = ScaleDataBits,
            ScaleStopBits = ScaleStopBits,
            ScaleParity = ScaleParity,
            AndroidPrinterConnection = AndroidPrinterConnection,
            AndroidPrinterAddress = AndroidPrinterAddress,
            AndroidNetworkPort = AndroidNetworkPort,
            IosPrinterUrl = IosPrinterUrl,
            AndroidPrinters = [.. AndroidPrinters.Select(printer => printer.Copy())],
            ComandaDefaultPrinterName = ComandaDefaultPrinterName,
            ComandaDestinations = [.. ComandaDestinations],
            ComandaDestinationPrinters = new Dictionary<string, string>(
                ComandaDestinationPrinters,
                StringComparer.OrdinalIgnoreCase)
        };
    }

    public static bool TryNormalizeAppUrl(string? value, out string normalizedUrl)
    {
        normalizedUrl = string.Empty;
        var raw = value?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        if (IsValidTenantName(raw))
        {
            normalizedUrl = "https://" + raw.ToLowerInvariant() + LanreraAppDomain + "/";
            return true;
        }

        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }

        normalizedUrl = uri.AbsoluteUri;
        return true;
    }

    /// <summary>
    /// Applies DNS label rules: 1 to 63 ASCII letters, digits or hyphens, with no hyphen at either
    /// end, so "-shop" and "shop_1" are rejected.
    /// </summary>
    private static bool IsValidTenantName(string value)
    {
        if (value.Length is < 1 or > 63 || value[0] == '-' || value[^1] == '-')
        {
            return false;
        }

        return value.All(character =>
            character is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '-');
    }

}
