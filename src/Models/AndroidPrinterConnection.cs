/*
 * Lists the ways an Android printer can be reached, each with a fixed numeric value.
 */
namespace ZentaVia.Models;

public enum AndroidPrinterConnection
{
    SystemPrint = 0,
    NetworkTcp = 1,
    Bluetooth = 2,
    Usb = 3
}
