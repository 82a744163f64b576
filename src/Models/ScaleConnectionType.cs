/*
 * Lists how a scale is attached, USB serial or classic Bluetooth, numbered explicitly.
 */
namespace ZentaVia.Models;

public enum ScaleConnectionType
{
    UsbSerial = 0,
    BluetoothClassic = 1
}
