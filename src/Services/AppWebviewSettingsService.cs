/*
 * Persists app settings as separate MAUI Preferences entries, and keeps comanda print routing as
 * one JSON entry per app URL: the default printer, Android printer profiles, destinations and
 * destination-to-printer mappings. Load reads every key with a default value, then
 * ApplyStoredComandaRouting overlays the routing stored for the loaded URL. When no routing is
 * stored, the default printer falls back to the Windows printer name. The save methods write
 * routing through SaveComandaRouting, which keys the JSON by a hash of the URL, so each URL keeps
 * its own routing. Destination names are trimmed and upper-cased, and lists and mappings compare
 * them ignoring case.
 */
using ZentaVia.Models;
using Microsoft.Maui.Storage;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZentaVia.Services;

public sealed class AppWebviewSettingsService
{
    private const string AppUrlKey = "app_url";
    private const string WindowsPrinterNameKey = "windows_printer_name";
    private const string WindowsScalePortKey = "windows_scale_port";
    private const string ScaleConnectionTypeKey = "scale_connection_type";
    private const string ScaleBluetoothDeviceAddressKey = "scale_bluetooth_device_address";
    private const string ScaleBluetoothDeviceNameKey = "scale_bluetooth_device_name";
    private const string ScaleVendorIdKey = "scale_vendor_id";
    private const string ScaleProductIdKey = "scale_product_id";
    private const string ScaleBaudRateKey = "scale_baud_rate";
    private const string ScaleDataBitsKey = "scale_data_bits";
    private const string ScaleStopBitsKey = "scale_stop_bits";
    private const string ScaleParityKey = "scale_parity";
    private const string AndroidPrinterConnectionKey = "android_printer_connection";
    private const string AndroidPrinterAddressKey = "android_printer_address";
    private const string AndroidNetworkPortKey = "android_network_port";
    private const string IosPrinterUrlKey = "ios_printer_url";

    /// <summary>
    /// Routing keys are this prefix followed by 24 hex characters of a SHA-256 of the URL; see
    /// CreateComandaRoutingKey.
    /// </summary>
    private const string ComandaRoutingPrefix = "comanda_print_routing_v1_";

    public AppWebviewSettings Load()
    {
        // A stored URL that TryNormalizeAppUrl rejects loads as empty, and SaveComandaRouting then
        // writes nothing while AppUrl stays empty.
        var appUrl = AppWebviewSettings.TryNormalizeAppUrl(Preferences.Default.Get(AppUrlKey, string.Empty), out var normalized)
            ? normalized
            : string.Empty;

        var settings = new AppWebviewSettings
        {
            AppUrl = appUrl,
            WindowsPrinterName = Preferences.Default.Get(WindowsPrinterNameKey, string.Empty),
            WindowsScalePort = Preferences.Default.Get(WindowsScalePortKey, string.Empty),
            ScaleConnectionType = NormalizeScaleConnectionType(Preferences.Default.Get(
                ScaleConnectionTypeKey,
                0)),
            ScaleBluetoothDeviceAddress = Preferences.Default.Get(ScaleBluetoothDeviceAddressKey, string.Empty),
            ScaleBluetoothDeviceName = Preferences.Default.Get(ScaleBluetoothDeviceNameKey, string.Empty),
            ScaleVendorId = Preferences.Default.Get(ScaleVendorIdKey, AppWebviewSettings.DefaultScaleVendorId),
            ScaleProductId = Preferences.Default.Get(ScaleProductIdKey, AppWebviewSettings.DefaultScaleProductId),
            ScaleBaudRate = Preferences.Default.Get(ScaleBaudRateKey, AppWebviewSettings.DefaultScaleBaudRate),
            ScaleDataBits = Preferences.Default.Get(ScaleDataBitsKey, AppWebviewSettings.DefaultScaleDataBits),
            ScaleStopBits = Preferences.Default.Get(ScaleStopBitsKey, AppWebviewSettings.DefaultScaleStopBits),
            ScaleParity = Preferences.Default.Get(ScaleParityKey, AppWebviewSettings.DefaultScaleParity),
            AndroidPrinterConnection = (AndroidPrinterConnection)Preferences.Default.Get(
                AndroidPrinterConnectionKey,
                0),
            AndroidPrinterAddress = Preferences.Default.Get(AndroidPrinterAddressKey, string.Empty),
            AndroidNetworkPort = Preferences.Default.Get(AndroidNetworkPortKey, AppWebviewSettings.DefaultAndroidNetworkPort),
            IosPrinterUrl = Preferences.Default.Get(IosPrinterUrlKey, string.Empty)
        };

        // Runs last because it needs AppUrl to build the routing key and WindowsPrinterName for
        // the fallback, and both are set above.
        ApplyStoredComandaRouting(settings);

        return settings;
    }

    public void Save(AppWebviewSettings settings)
    {
        // AppUrl is written exactly as given; Load normalizes it when reading it back.
        Preferences.Default.Set(AppUrlKey, settings.AppUrl);
        Preferences.Default.Set(WindowsPrinterNameKey, settings.WindowsPrinterName);
        Preferences.Default.Set(WindowsScalePortKey, settings.WindowsScalePort);
        Preferences.Default.Set(ScaleConnectionTypeKey, (int)settings.ScaleConnectionType);
        Preferences.Default.Set(ScaleBluetoothDeviceAddressKey, settings.ScaleBluetoothDeviceAddress);
        Preferences.Default.Set(ScaleBluetoothDeviceNameKey, settings.ScaleBluetoothDeviceName);
        Preferences.Default.Set(ScaleVendorIdKey, settings.ScaleVendorId);
        Preferences.Default.Set(ScaleProductIdKey, settings.ScaleProductId);
        Preferences.Default.Set(ScaleBaudRateKey, settings.ScaleBaudRate);
        Preferences.Default.Set(ScaleDataBitsKey, settings.ScaleDataBits);
        Preferences.Default.Set(ScaleStopBitsKey, settings.ScaleStopBits);
        Preferences.Default.Set(ScaleParityKey, settings.ScaleParity);
        Preferences.Default.Set(AndroidPrinterConnectionKey, (int)settings.AndroidPrinterConnection);
        Preferences.Default.Set(AndroidPrinterAddressKey, settings.AndroidPrinterAddress);
        Preferences.Default.Set(AndroidNetworkPortKey, settings.AndroidNetworkPort);
        Preferences.Default.Set(IosPrinterUrlKey, settings.IosPrinterUrl);
        // Routing is stored under the key for settings.AppUrl, and nothing is written for it when
        // AppUrl is blank.
        SaveComandaRouting(settings);
    }

    /// <summary>
    /// Always saves routing for settings.AppUrl. The comanda default printer is copied into the
    /// Windows printer key only when PrinterSettingsDraft.SameCompany accepts the settings URL
    /// together with the URL already stored; otherwise the stored Windows printer stays unchanged.
    /// </summary>
    public void SavePrinterSettings(AppWebviewSettings settings)
    {
        SaveComandaRouting(settings);

        if (PrinterSettingsDraft.SameCompany(
            settings.AppUrl,
            Preferences.Default.Get(AppUrlKey, string.Empty)))
        {
            Preferences.Default.Set(
                WindowsPrinterNameKey,
                settings.ComandaDefaultPrinterName);
        }
    }

    /// <summary>
    /// Example: a stored 99 that is not an enum member loads as UsbSerial.
    /// </summary>
    private static ScaleConnectionType NormalizeScaleConnectionType(int value)
    {
        return Enum.IsDefined(typeof(ScaleConnectionType), value)
            ? (ScaleConnectionType)value
            : ScaleConnectionType.UsbSerial;
    }

    /// <summary>
    /// Clears the four routing fields first, so nothing from a previously loaded URL survives, then
    /// fills them from the JSON stored for settings.AppUrl. Several cases leave the lists empty and
    /// take the default printer from WindowsPrinterName instead: a missing or blank entry, a JSON
    /// null, or text that throws JsonException.
    /// </summary>
    public void ApplyStoredComandaRouting(AppWebviewSettings settings)
    {
        settings.ComandaDefaultPrinterName = string.Empty;
        settings.AndroidPrinters = [];
        settings.ComandaDestinations = [];
        settings.ComandaDestinationPrinters = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase);

        var storageKey = CreateComandaRoutingKey(settings.AppUrl);
        var storedRouting = Preferences.Default.Get(storageKey, string.Empty);

        if (!string.IsNullOrWhiteSpace(storedRouting))
        {
            try
            {
                // JsonOptions uses the web defaults, so property names are camelCase and are
                // matched ignoring case.
                var routing = JsonSerializer.Deserialize<ComandaRoutingPreferences>(
                    storedRouting,
                    JsonOptions);

                if (routing is not null)
                {
                    settings.ComandaDefaultPrinterName =
                        routing.DefaultPrinterName?.Trim() ?? string.Empty;
                    // The deserialized printer list is used as it is; only destinations and
                    // mappings are normalized again.
                    settings.AndroidPrinters = routing.AndroidPrinters ?? [];
                    settings.ComandaDestinations = NormalizeDestinations(routing.Destinations);
                    settings.ComandaDestinationPrinters = NormalizeMappings(
                        routing.DestinationPrinters);

                    return;
                }
            }
            catch (JsonException)
            {
            }
        }

        settings.ComandaDefaultPrinterName = settings.WindowsPrinterName.Trim();
    }

    /// <summary>
    /// Merges the new destinations into the existing ones, then trims, upper-cases, deduplicates
    /// and sorts them. Example: ["BAR"] plus [" bar", "cocina", ""] becomes ["BAR", "COCINA"].
    /// </summary>
    public void SaveComandaDestinations(
        AppWebviewSettings settings,
        IEnumerable<string> destinations)
    {
        settings.ComandaDestinations = NormalizeDestinations(
            settings.ComandaDestinations.Concat(destinations));

        SaveComandaRouting(settings);
    }

    /// <summary>
    /// Adds or renames a destination and sets its printer. When originalDestination is given and
    /// differs from destination ignoring case, the old name and its mapping are removed first. A
    /// blank printerName removes the mapping instead of storing it. Example: original "bar",
    /// destination " Barra ", printer " Caja 1 " leaves "BARRA" mapped to "Caja 1" and drops "BAR".
    /// </summary>
    public void SaveComandaDestinationAssignment(
        AppWebviewSettings settings,
        string? originalDestination,
        string destination,
        string? printerName)
    {
        var normalizedDestination = NormalizeDestination(destination);
        // Throws before anything is changed when the destination is empty after trimming.
        if (string.IsNullOrWhiteSpace(normalizedDestination))
        {
            throw new ArgumentException("El destino es requerido.", nameof(destination));
        }

        var normalizedOriginal = NormalizeDestination(originalDestination);
        if (!string.IsNullOrWhiteSpace(normalizedOriginal) &&
            !string.Equals(
                normalizedOriginal,
                normalizedDestination,
                StringComparison.OrdinalIgnoreCase))
        {
            settings.ComandaDestinations.RemoveAll(
                item => string.Equals(
                    item,
                    normalizedOriginal,
                    StringComparison.OrdinalIgnoreCase));
            settings.ComandaDestinationPrinters.Remove(normalizedOriginal);
        }

        // Normalizing after the append keeps the list deduplicated and in the same sorted order as
        // everywhere else.
        settings.ComandaDestinations = NormalizeDestinations(
            settings.ComandaDestinations.Append(normalizedDestination));

        var normalizedPrinterName = printerName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalizedPrinterName))
        {
            settings.ComandaDestinationPrinters.Remove(normalizedDestination);
        }
        else
        {
            settings.ComandaDestinationPrinters[normalizedDestination] =
                normalizedPrinterName;
        }

        SaveComandaRouting(settings);
    }

    /// <summary>
    /// Removes a destination and its printer mapping, then saves; a name that is blank after
    /// trimming returns without saving.
    /// </summary>
    public void RemoveComandaDestination(
        AppWebviewSettings settings,
        string destination)
    {
        var normalizedDestination = NormalizeDestination(destination);
        if (string.IsNullOrWhiteSpace(normalizedDestination))
        {
            return;
        }

        settings.ComandaDestinations.RemoveAll(
            item => string.Equals(
                item,
                normalizedDestination,
                StringComparison.OrdinalIgnoreCase));
        settings.ComandaDestinationPrinters.Remove(normalizedDestination);

        SaveComandaRouting(settings);
    }

    /// <summary>
    /// Builds a snapshot with copied Android printer profiles and normalized destinations and
    /// mappings, then stores its JSON under the URL's routing key. When AppUrl is blank it returns
    /// without writing, so routing edits made then are kept only in memory.
    /// </summary>
    private static void SaveComandaRouting(AppWebviewSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.AppUrl))
        {
            return;
        }

        var routing = new ComandaRoutingPreferences
        {
            DefaultPrinterName = settings.ComandaDefaultPrinterName.Trim(),
            AndroidPrinters = [.. settings.AndroidPrinters.Select(printer => printer.Copy())],
            Destinations = NormalizeDestinations(settings.ComandaDestinations),
            DestinationPrinters = NormalizeMappings(settings.ComandaDestinationPrinters)
        };

        Preferences.Default.Set(
            CreateComandaRoutingKey(settings.AppUrl),
            JsonSerializer.Serialize(routing, JsonOptions));
    }

    /// <summary>
    /// Trimming and lower-casing first gives URLs that differ only in case or surrounding spaces
    /// the same key. Convert.ToHexString yields 64 upper-case hex characters, and only the first 24
    /// (12 bytes of the hash) are kept.
    /// </summary>
    private static string CreateComandaRoutingKey(string appUrl)
    {
        var normalizedUrl = appUrl.Trim().ToLowerInvariant();
        var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(normalizedUrl));
        return ComandaRoutingPrefix + Convert.ToHexString(hash)[..24];
    }

    /// <summary>
    /// Null input gives an empty list. Each name goes through NormalizeDestination, blanks are
    /// dropped, and duplicates are removed ignoring case before sorting.
    /// </summary>
    private static List<string> NormalizeDestinations(IEnumerable<string>? destinations)
    {
        return destinations?
                   .Select(NormalizeDestination)
                   .Where(destination => !string.IsNullOrWhiteSpace(destination))
                   .Distinct(StringComparer.OrdinalIgnoreCase)
                   .OrderBy(destination => destination, StringComparer.OrdinalIgnoreCase)
                   .ToList()
               ?? [];
    }

    /// <summary>
    /// Null becomes empty; otherwise the name is trimmed and upper-cased invariantly, so " cocina "
    /// becomes "COCINA".
    /// </summary>
    private static string NormalizeDestination(string? destination)
    {
        return (destination ?? string.Empty).Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Drops entries whose key or value is blank, and trims both sides. Keys are upper-cased to
    /// match NormalizeDestination, and the result is a case-insensitive dictionary; null input
    /// gives an empty one.
    /// </summary>
    private static Dictionary<string, string> NormalizeMappings(
        IReadOnlyDictionary<string, string>? mappings)
    {
        return mappings?
                   .Where(item => !string.IsNullOrWhiteSpace(item.Key) &&
                                  !string.IsNullOrWhiteSpace(item.Value))
                   .ToDictionary(
                       item => item.Key.Trim().ToUpperInvariant(),
                       item => item.Value.Trim(),
                       StringComparer.OrdinalIgnoreCase)
               ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shape of the routing JSON stored per URL. The initializers keep absent properties empty, but
    /// an explicit JSON null still sets null, which ApplyStoredComandaRouting handles.
    /// </summary>
    private sealed class ComandaRoutingPreferences
    {
        public string DefaultPrinterName { get; set; } = string.Empty;
        public List<AndroidPrinterProfile> AndroidPrinters { get; set; } = [];
        public List<string> Destinations { get; set; } = [];
        public Dictionary<string, string> DestinationPrinters { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
    }

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
