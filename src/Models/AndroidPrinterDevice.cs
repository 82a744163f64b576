/*
 * Immutable record for one printer found on the device, with optional USB identifiers; its
 * ToString returns only DisplayName.
 */
namespace ZentaVia.Models;

public sealed record AndroidPrinterDevice(
    string Address,
    string DisplayName,
    int VendorId = 0,
    int ProductId = 0,
    int InterfaceId = 0)
{
    public override string ToString() => DisplayName;
}
