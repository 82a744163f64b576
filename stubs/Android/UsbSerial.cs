// Stand-in for the USB-serial library Hoho.Android.UsbSerial (not served here), for the net10.0
// build only: the called members, over the Android stand-in's USB devices. A device with a serial
// interface has one driver with one port, which reads the bytes that the device sends.
using global::Android.Hardware.Usb;

namespace Hoho.Android.UsbSerial.Driver
{
    public enum StopBits
    {
        One = 1,
        Two = 2
    }

    public enum Parity
    {
        None = 0,
        Odd = 1,
        Even = 2
    }

    public interface IUsbSerialPort
    {
        void Open(UsbDeviceConnection connection);
        void SetParameters(int baudRate, int dataBits, StopBits stopBits, Parity parity);
        int Read(byte[] dest, int timeoutMillis);
        void Close();
    }

    public interface IUsbSerialDriver
    {
        UsbDevice Device { get; }
        IList<IUsbSerialPort> Ports { get; }
    }

    public sealed class UsbSerialProber
    {
        public static UsbSerialProber GetDefaultProber() => new();

        public IList<IUsbSerialDriver> FindAllDrivers(UsbManager manager) =>
            [.. (manager.DeviceList?.Values ?? []).Where(device => device.SerialBytes is not null).Select(device => new SerialDriver(device))];
    }

    internal sealed class SerialDriver(UsbDevice device) : IUsbSerialDriver
    {
        public UsbDevice Device { get; } = device;
        public IList<IUsbSerialPort> Ports { get; } = [new SerialPort(device)];
    }

    internal sealed class SerialPort(UsbDevice device) : IUsbSerialPort
    {
        private MemoryStream? _input;

        public void Open(UsbDeviceConnection connection) => _input = new MemoryStream(device.SerialBytes!);

        public void SetParameters(int baudRate, int dataBits, StopBits stopBits, Parity parity)
        {
        }

        /// <summary>
        /// Returns 0 after the timeout when the device sends nothing more, and fails once it is
        /// unplugged, as the library does.
        /// </summary>
        public int Read(byte[] dest, int timeoutMillis)
        {
            device.CountRead();
            if (!device.Attached)
            {
                throw new Java.IO.IOException("USB device detached");
            }

            var count = _input?.Read(dest, 0, Math.Min(dest.Length, 8)) ?? 0;
            if (count == 0)
            {
                Thread.Sleep(timeoutMillis);
            }

            return count;
        }

        public void Close() => _input = null;
    }
}

// ScalePlatformService imports these namespaces of the library; it calls nothing in them.
namespace Hoho.Android.UsbSerial.Extensions
{
    internal static class Unused;
}

namespace Hoho.Android.UsbSerial.Util
{
    internal static class Unused;
}
