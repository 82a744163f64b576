/*
 * Holds one saved Android printer configuration: the connection kind and address, network port,
 * paper and dot width, ESC/POS image mode, cut flag and USB identifiers. TryValidate checks the
 * fields in a fixed order and reports only the first failing rule, as a Spanish user-facing
 * message. Copy gives the per-profile duplicate that AppWebviewSettings.Copy uses for its
 * AndroidPrinters list.
 */
namespace ZentaVia.Models;

public sealed class AndroidPrinterProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public AndroidPrinterConnection Connection { get; set; } = AndroidPrinterConnection.NetworkTcp;
    public string Address { get; set; } = string.Empty;
    public int Port { get; set; } = AppWebviewSettings.DefaultAndroidNetworkPort;
    public int PaperWidthMm { get; set; } = 80;
    public int WidthDots { get; set; } = 576;
    public int UsbVendorId { get; set; }
    public int UsbProductId { get; set; }
    public int UsbInterfaceId { get; set; }
    public EscPosImageMode ImageMode { get; set; }
    public bool CutPaper { get; set; }
    /// <summary>
    /// MemberwiseClone is enough here because every property is a string, int, bool or enum, so
    /// editing the copy's properties leaves the original unchanged.
    /// </summary>
    public AndroidPrinterProfile Copy() => (AndroidPrinterProfile)MemberwiseClone();
    public override string ToString() => Name;

    public bool TryValidate(out string error)
    {
        error = string.Empty;
        // Id defaults to a 32-character hex GUID, so this check fails mainly on an empty or
        // whitespace-only Name.
        if (string.IsNullOrWhiteSpace(Id) || string.IsNullOrWhiteSpace(Name))
        {
            error = "Escribe un nombre para la impresora.";
        }
        else if (PaperWidthMm is not (58 or 80) ||
                 WidthDots is < 128 or > 832 ||
                 WidthDots % 8 != 0)
        {
            // Dots must be a multiple of 8 from 128 to 832, so the default 576 (72 × 8) passes,
            // while 580 fails on the remainder and 840 fails on the range.
            error = "Selecciona papel de 58 u 80 mm y un ancho imprimible de 128 a 832 puntos, multiplo de 8.";
        }
        else if (!Enum.IsDefined(ImageMode))
        {
            error = "Selecciona un modo de imagen ESC/POS compatible.";
        }
        else if (Connection == AndroidPrinterConnection.NetworkTcp &&
                (Uri.CheckHostName(Address.Trim()) == UriHostNameType.Unknown || Port is < 1 or > 65535))
        {
            // Uri.CheckHostName returns Unknown for an empty or malformed host, so IPv4, IPv6 and
            // DNS names pass; the port must be 1 to 65535.
            error = "Indica la IP o nombre de la impresora y un puerto entre 1 y 65535.";
        }
        else if (Connection == AndroidPrinterConnection.Bluetooth &&
                 !System.Text.RegularExpressions.Regex.IsMatch(Address, @"^([0-9A-Fa-f]{2}:){5}[0-9A-Fa-f]{2}$"))
        {
            // The pattern requires six colon-separated hex pairs, such as 00:11:22:AA:BB:CC, so
            // dash-separated or empty addresses fail.
            error = "Selecciona una impresora Bluetooth clasico emparejada.";
        }
        else if (Connection == AndroidPrinterConnection.Usb &&
                 (UsbVendorId is < 1 or > 65535 || UsbProductId is < 0 or > 65535 || UsbInterfaceId < 0))
        {
            // The vendor id must be 1 to 65535, while the product id may be 0 and the interface id
            // may be any non-negative value.
            error = "Selecciona una impresora USB conectada por OTG.";
        }
        else if (Connection is not (AndroidPrinterConnection.NetworkTcp or AndroidPrinterConnection.Bluetooth or AndroidPrinterConnection.Usb))
        {
            // Reached only when Connection is none of the three known values, for example an
            // undefined enum number.
            error = "Selecciona red, Bluetooth clasico o USB.";
        }

        // An empty message means every check passed.
        return error.Length == 0;
    }
}
