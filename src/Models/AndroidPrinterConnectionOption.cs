/*
 * Maps each AndroidPrinterConnection value to its position in AllLabels and back, so a picker
 * bound to these labels can round-trip the selection.
 */
using System.Collections;
using System.Collections.Generic;

namespace ZentaVia.Models;

public static class AndroidPrinterConnectionOption
{
    public static IList AllLabels { get; } = new List<string> { "Sistema Android", "Red TCP/IP", "Bluetooth", "USB" };

    /// <summary>
    /// Any value without its own case maps to 0, and FromIndex maps any other index, such as -1 or
    /// 4, to SystemPrint.
    /// </summary>
    public static int IndexOf(AndroidPrinterConnection connection) => connection switch
    {
        AndroidPrinterConnection.NetworkTcp => 1,
        AndroidPrinterConnection.Bluetooth => 2,
        AndroidPrinterConnection.Usb => 3,
        _ => 0
    };

    public static AndroidPrinterConnection FromIndex(int index) => index switch
    {
        1 => AndroidPrinterConnection.NetworkTcp,
        2 => AndroidPrinterConnection.Bluetooth,
        3 => AndroidPrinterConnection.Usb,
        _ => AndroidPrinterConnection.SystemPrint
    };
}
