using System.Text;
using Android.Bluetooth;
using Android.Content;
using Android.Hardware.Usb;
using ZentaVia.Services;

namespace ZentaVia.Tests;

/// <summary>
/// The Android scale service on the Android stand-in.
/// </summary>
public sealed class AndroidScaleTests
{
    [Fact]
    public async Task UsbReportsEachWeightOfADeviceThatSendsParityBits()
    {
        // Even parity sets the high bit of '1', '2', '7' and 'k' (odd counts of ones).
        var bytes = Encoding.ASCII.GetBytes("1.250kg\u00032.750kg\u0003")
            .Select(value => (byte)(int.PopCount(value) % 2 == 1 ? value | 0x80 : value)).ToArray();
        // The device is keyed by its device name, and its vendor 0x1A86 and product 0x7523 are the
        // same values that are passed to ConnectUsbAsync below. Worked example of the parity
        // mapping above: '1' is 0x31, which has three ones, so it is sent as 0xB1, while '0'
        // (0x30, two ones) is sent unchanged.
        var manager = UsbContext(new UsbDevice("/dev/bus/usb/001/002", "CH340", 0x1A86, 0x7523, bytes));
        manager.UserGrantsPermission = true;
        var weights = new List<decimal>();
        await using var service = new ScalePlatformService();

        // Weights are delivered off the test thread, so the list is locked both while adding and
        // while it is read by the wait below.
        await service.ConnectUsbAsync(0x1A86, 0x7523, 9600, 8, 1, "par", weight =>
        {
            lock (weights)
            {
                weights.Add(weight);
            }
        });

        // WaitAsync never throws, so a missing weight shows up as a failed Assert.Equal rather
        // than as a timeout.
        await WaitAsync(() => weights.Count == 2);
        Assert.Equal([1.250m, 2.750m], weights);
    }

    [Fact]
    public async Task AnUnpluggedUsbReaderIsNoLongerRead()
    {
        var device = new UsbDevice("/dev/bus/usb/001/002", "CH340", 0x1A86, 0x7523, Encoding.ASCII.GetBytes("1.250kg\u0003"));
        UsbContext(device).UserGrantsPermission = true;
        var weights = new List<decimal>();
        await using var service = new ScalePlatformService();
        await service.ConnectUsbAsync(0x1A86, 0x7523, 9600, 8, 1, "None", weights.Add);
        await WaitAsync(() => weights.Count == 1);

        // Unplugging is simulated by clearing Attached. The first delay lets a read already under
        // way finish, and equal counts 300 ms apart then show that reading stopped.
        device.Attached = false;
        await Task.Delay(300);
        var reads = device.Reads;
        await Task.Delay(300);

        Assert.Equal(reads, device.Reads);
    }

    [Fact]
    public async Task ADeniedUsbPermissionFails()
    {
        // UserGrantsPermission is not set here, unlike in the USB tests above, so the request must
        // be refused with this message.
        UsbContext(new UsbDevice("/dev/bus/usb/001/002", "CH340", 0x1A86, 0x7523, [0x31]));
        await using var service = new ScalePlatformService();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.ConnectUsbAsync(0x1A86, 0x7523, 9600, 8, 1, "None", _ => { }));

        Assert.Equal("Permiso USB del lector denegado.", error.Message);
    }

    [Fact]
    public async Task BluetoothTriesTheSecondServiceReadsFramesAndRequestsAWeight()
    {
        // This UUID is the only service the device answers on; per the test's name, connecting
        // must get past a service tried first.
        var device = new BluetoothDevice("00001105-0000-1000-8000-00805f9b34fb", Encoding.ASCII.GetBytes("0.500kg\u0003"));
        BluetoothAdapter.DefaultAdapter = new BluetoothAdapter { Devices = { ["00:11:22:33:44:55"] = device } };
        var weights = new List<decimal>();
        await using var service = new ScalePlatformService();

        await service.ConnectBluetoothAsync("00:11:22:33:44:55", 0, weights.Add);
        service.PollRequestedWeight();

        await WaitAsync(() => weights.Count == 1);
        Assert.Equal(0.500m, weights[0]);
        // PollRequestedWeight must have written exactly one byte, 0x05, to the device.
        Assert.Equal([0x05], device.Received.ToArray());
    }

    [Fact]
    public async Task ThePortServiceOutsideAndroidListsNothingAndRefusesToConnect()
    {
        await using var service = new ScalePortService();

        Assert.Empty(service.ListPorts());
        // It throws before it returns a task.
        var error = Assert.Throws<InvalidOperationException>(() =>
        {
            // The discard keeps the lambda a statement; the exception has to come from the call
            // itself, not from awaiting a returned task.
            _ = service.ConnectUsbAsync(0x1A86, 0x7523, 9600, 8, 1, "None", _ => { });
        });
        Assert.Equal("La conexión USB de la báscula requiere Android 6.0 o superior.", error.Message);
    }

    /// <summary>
    /// This replaces the static Application.Context, so a test sees only the device it registered
    /// here.
    /// </summary>
    private static UsbManager UsbContext(UsbDevice device)
    {
        var manager = new UsbManager();
        manager.DeviceList![device.DeviceName] = device;
        var context = new Context();
        context.Services[Context.UsbService] = manager;
        Android.App.Application.Context = context;
        return manager;
    }

    /// <summary>
    /// At most 100 checks 50 ms apart, about five seconds, and then it returns quietly whether or
    /// not the condition holds.
    /// </summary>
    private static async Task WaitAsync(Func<bool> condition)
    {
        for (var attempt = 0; attempt < 100 && !condition(); attempt++)
        {
            await Task.Delay(50);
        }
    }
}
