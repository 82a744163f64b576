/*
 * Connects an Android device to a scale over USB serial or Bluetooth RFCOMM and turns incoming
 * bytes into weights. Each connect first calls DisconnectAsync, then starts one background read
 * task. That task runs received bytes through ScaleByteDecoder.Decode and into the shared
 * accumulator under _frameLock, and passes any valid weight to onFrame on that thread.
 * DisconnectAsync cancels the task, waits briefly for it and closes any open stream, socket or
 * port.
 */
using Android.Bluetooth;
using Android.Content;
using Android.Hardware.Usb;
using ZentaVia.Models;
using Hoho.Android.UsbSerial.Driver;
using Hoho.Android.UsbSerial.Extensions;
using Hoho.Android.UsbSerial.Util;
using System.Runtime.Versioning;
using UsbPermission = Android.Content.PM.Permission;

namespace ZentaVia.Services;

[SupportedOSPlatform("android23.0")]
public sealed class ScalePlatformService : IAsyncDisposable
{
    private const string ActionUsbPermission = "com.lanrera.appwebview.USB_PERMISSION";
    private static readonly Java.Util.UUID SerialPortServiceUuid =
        Java.Util.UUID.FromString("00001101-0000-1000-8000-00805f9b34fb")!;

    // UUID estándar y secundario para pasarela serial Bluetooth en este hardware

    private static readonly Java.Util.UUID SecondarySerialServiceUuid =
        Java.Util.UUID.FromString("00001105-0000-1000-8000-00805f9b34fb")!;

    /// <summary>
    /// ConnectBluetoothAsync tries these in order and keeps the first one that connects.
    /// </summary>
    private static readonly Java.Util.UUID[] RfcommServiceUuidCandidates =
    [
        SerialPortServiceUuid,
        SecondarySerialServiceUuid
    ];

    private readonly Context? _context = Android.App.Application.Context;
    private readonly object _frameLock = new();
    private readonly ScaleFrameAccumulator _frameAccumulator = new();
    /// <summary>
    /// Replaced on every connect; DisconnectAsync cancels and disposes it, and clears _readTask and
    /// the stream, socket and port fields.
    /// </summary>
    private CancellationTokenSource? _readCancellation;
    private Task? _readTask;
    private Stream? _bluetoothInput;
    private Stream? _bluetoothOutput;
    private BluetoothSocket? _bluetoothSocket;
    private IUsbSerialPort? _usbPort;
    /// <summary>
    /// Does nothing unless a Bluetooth connection is open, because only ConnectBluetoothAsync sets
    /// _bluetoothOutput; a failed write surfaces as InvalidOperationException.
    /// </summary>
    public void PollRequestedWeight()
    {
        var output = _bluetoothOutput;
        if (output is null)
        {
            return;
        }

        try
        {
            output.Write(ScaleRequestByte, 0, ScaleRequestByte.Length);
            output.Flush();
        }
        catch (IOException exception)
        {
            throw new InvalidOperationException(
                $"No se pudo solicitar lectura a la bascula ({exception.Message}).",
                exception);
        }
    }


    /// <summary>
    /// First lists the devices that UsbSerialProber recognizes, with their product names. Then it
    /// adds any other attached USB device not already listed by DeviceName. Ids print as four
    /// lower-case hex digits, so vendor 4660 and product 22136 show as 1234:5678.
    /// </summary>
    public IReadOnlyList<ScalePortInfo> ListPorts()
    {
        var ports = new List<ScalePortInfo>();
        var manager = (UsbManager?)_context?.GetSystemService(Context.UsbService);

        foreach (var driver in GetDrivers())
        {
            var device = driver.Device;
            var caption = $"{device.DeviceName} {device.ProductName} {device.VendorId:x4}:{device.ProductId:x4}";
            ports.Add(new ScalePortInfo(device.DeviceName, caption.Trim(), (device.VendorId, device.ProductId)));
        }

        if (manager is not null)
        {
            foreach (var device in manager.DeviceList?.Values ?? [])
            {
                if (ports.Any(port => port.PortName == device.DeviceName))
                {
                    continue;
                }

                ports.Add(new ScalePortInfo(
                    device.DeviceName,
                    $"{device.DeviceName} {device.VendorId:x4}:{device.ProductId:x4}",
                    (device.VendorId, device.ProductId)));
            }
        }

        return ports;
    }

    /// <summary>
    /// Finds the driver by vendor and product id and requests USB permission when it is missing.
    /// Then it opens the device, takes its first serial port, applies the line settings and starts
    /// ReadLoop. If opening or configuring the port fails, the port and connection are closed and
    /// the error is rethrown wrapped.
    /// </summary>
    public async Task ConnectUsbAsync(int vendorId, int productId, int baudRate, int dataBits, int stopBits, string parity, Action<decimal> onFrame)
    {
        await DisconnectAsync();
        _readCancellation = new CancellationTokenSource();

        var context = _context;
        if (context is null)
        {
            throw new InvalidOperationException("No hay un contexto Android disponible para acceder al lector.");
        }

        var driver = GetDrivers().FirstOrDefault(candidate =>
            candidate.Device.VendorId == vendorId && candidate.Device.ProductId == productId) ??
            throw new InvalidOperationException(
                $"No se encontró el lector USB-serial con {vendorId:x4}:{productId:x4}.");

        var manager = (UsbManager)context.GetSystemService(Context.UsbService)
                                   ?? throw new InvalidOperationException("UsbManager no está disponible.");

        if (manager.HasPermission(driver.Device) is false)
        {
            if (!await RequestPermissionAsync(context, manager, driver.Device))
            {
                throw new InvalidOperationException("Permiso USB del lector denegado.");
            }
        }

        var connection = manager.OpenDevice(driver.Device)
            ?? throw new InvalidOperationException("No se pudo abrir conexión USB con la báscula.");

        _usbPort = driver.Ports.FirstOrDefault()
                  ?? throw new InvalidOperationException("El dispositivo USB no expone un puerto serial.");

        try
        {
            _usbPort.Open(connection);
            // Stop bits other than 2 become one, and unknown parity names become none; see
            // ToStopBits and ToParity.
            _usbPort.SetParameters(baudRate, dataBits, ToStopBits(stopBits), ToParity(parity));
            // The task gets this port and token, not the fields, which a disconnect may clear
            // before it starts.
            var usbPort = _usbPort;
            var readToken = _readCancellation.Token;
            _readTask = Task.Run(() => ReadLoop(usbPort, onFrame, readToken));
        }
        catch (Exception exception)
        {
            try { _usbPort.Close(); } catch { }
            try { connection.Close(); } catch { }
            _usbPort = null;
            throw new InvalidOperationException(
                $"No se pudo configurar el puerto USB ({exception.Message}).",
                exception);
        }

    }
    /// <summary>
    /// Tries each service UUID, and the first socket that connects becomes the current connection,
    /// read by ReadStreamLoop. Each failure records the UUID with the IOException message, or the
    /// type name for other exceptions. If every attempt fails, the records are joined with "; "
    /// into one exception. A null socket throws at once, before the remaining UUIDs are tried.
    /// </summary>
    public async Task ConnectBluetoothAsync(
        string deviceAddress,
        decimal wakeDelaySeconds,
        Action<decimal> onFrame)
    {
        await DisconnectAsync();
        _readCancellation = new CancellationTokenSource();

        var adapter = BluetoothAdapter.DefaultAdapter
            ?? throw new InvalidOperationException("Este Android no dispone de Bluetooth.");
        if (!adapter.IsEnabled)
        {
            throw new InvalidOperationException("Activa el Bluetooth antes de conectar la báscula.");
        }

        var device = adapter.GetRemoteDevice(deviceAddress)
            ?? throw new InvalidOperationException("No se encontró el dispositivo Bluetooth seleccionado.");
        var failures = new List<string>();
        foreach (var serviceUuid in RfcommServiceUuidCandidates)
        {
            var socket = device.CreateRfcommSocketToServiceRecord(serviceUuid)
                ?? throw new InvalidOperationException("La báscula no expone un puerto serie Bluetooth compatible.");
            try
            {
                await socket.ConnectAsync();
                _bluetoothSocket = socket;
                _bluetoothInput = socket.InputStream;
                _bluetoothOutput = socket.OutputStream;
                var input = _bluetoothInput!;
                var readToken = _readCancellation.Token;
                _readTask = Task.Run(() => ReadStreamLoop(
                    input,
                    onFrame,
                    readToken));

                return;
            }
            catch (IOException exception)
            {
                failures.Add($"{serviceUuid}: {exception.Message}");
                try { socket.Close(); } catch { }
            }
            catch (Exception exception)
            {
                failures.Add($"{serviceUuid}: {exception.GetType().Name}");
                try { socket.Close(); } catch { }
            }
        }

        throw new InvalidOperationException(
            "No se pudo abrir el RFCOMM serie Bluetooth " +
            $"({string.Join("; ", failures)}).");
    }
    /// <summary>
    /// Nulling _readCancellation before cancelling keeps a second call from cancelling or disposing
    /// the same source again. The wait is capped at 1200 ms, and a timeout or read-task fault is
    /// ignored. A Bluetooth read blocked in Read does not check the token, so closing the streams
    /// and socket afterwards ends it.
    /// </summary>
    public async Task DisconnectAsync()
    {
        var cancellation = _readCancellation;
        _readCancellation = null;
        cancellation?.Cancel();

        if (_readTask is not null)
        {
            try
            {
                await _readTask.WaitAsync(TimeSpan.FromMilliseconds(1200));
            }
            catch
            {
            }
        }

        cancellation?.Dispose();
        _readTask = null;

        try { _bluetoothInput?.Close(); } catch { }
        try { _bluetoothOutput?.Close(); } catch { }
        try { _bluetoothSocket?.Close(); } catch { }
        _bluetoothInput = null;
        _bluetoothOutput = null;
        _bluetoothSocket = null;

        try
        {
            _usbPort?.Close();
        }
        catch
        {
        }

        _usbPort = null;
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync();
        GC.SuppressFinalize(this);
    }

    private IReadOnlyList<IUsbSerialDriver> GetDrivers()
    {
        var context = _context;
        if (context is null)
        {
            throw new InvalidOperationException("Android no pudo entregar el contexto de la aplicación.");
        }

        var manager = (UsbManager?)context.GetSystemService(Context.UsbService)
            ?? throw new InvalidOperationException("Android no pudo entregar el gestor USB.");
        var prober = UsbSerialProber.GetDefaultProber();
        return prober.FindAllDrivers(manager).ToList();
    }

    /// <summary>
    /// The 200 ms read timeout lets the loop notice cancellation within about that time; each byte
    /// goes to the accumulator separately.
    /// </summary>
    private void ReadLoop(
        IUsbSerialPort port,
        Action<decimal> onFrame,
        CancellationToken cancellationToken)
    {
        const int chunkSize = 16;

        var rx = new byte[chunkSize];

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var count = port.Read(rx, 200);

                for (var index = 0; index < count; index++)
                {
                    DecodeByte(ScaleByteDecoder.Decode(rx[index]), onFrame);
                }

                Array.Clear(rx, 0, rx.Length);
            }
            catch (Java.IO.IOException ex) when (
                ex.Message?.Contains(
                    "permission",
                    StringComparison.OrdinalIgnoreCase) == true)
            {
                // Android revocó el permiso USB. Reintentar no logra abrir
                // nada y dejaría este hilo consumiendo CPU.
                return;
            }
            catch (Java.IO.IOException)
            {
                // Un timeout devuelve 0 bytes, no una excepción: el lector se desconectó o falló, y
                // cada nueva lectura fallaría al instante.
                return;
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

    }

    /// <summary>
    /// Stops when Read returns 0 or throws IOException, for example after the socket is closed. Any
    /// other exception is wrapped and faults _readTask, which DisconnectAsync ignores.
    /// </summary>
    private void ReadStreamLoop(
        Stream input,
        Action<decimal> onFrame,
        CancellationToken cancellationToken)
    {
        var buffer = new byte[64];
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var count = input.Read(buffer, 0, buffer.Length);
                if (count == 0)
                {
                    break;
                }

                var decoded = new byte[count];
                for (var index = 0; index < count; index++)
                {
                    decoded[index] = ScaleByteDecoder.Decode(buffer[index]);
                }

                DecodeBytes(decoded, onFrame);
            }
            catch (IOException)
            {
                break;
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException(
                    $"Error leyendo báscula Bluetooth: {exception.Message}",
                    exception);
            }
        }
    }

    private void DecodeByte(byte value, Action<decimal> onFrame)
    {
        DecodeBytes(new[] { value }, onFrame);
    }

    /// <summary>
    /// Only the accumulator update runs under _frameLock; onFrame runs after the lock is released.
    /// </summary>
    private void DecodeBytes(byte[] bytes, Action<decimal> onFrame)
    {
        bool found;
        decimal weight;
        lock (_frameLock)
        {
            found = _frameAccumulator.TryAppend(bytes, out weight);
        }

        if (found)
        {
            onFrame(weight);
        }
    }

    /// <summary>
    /// Example: 0, 3 or any value other than 1 or 2 gives one stop bit.
    /// </summary>
    private static StopBits ToStopBits(int stopBits) => stopBits switch
    {
        1 => StopBits.One,
        2 => StopBits.Two,
        _ => StopBits.One,
    };

    /// <summary>
    /// Trims and lower-cases first, so " PAR " and "Even" both give Even; null, empty or unknown
    /// text gives None.
    /// </summary>
    private static Parity ToParity(string parity)
        => (parity ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "even" or "par" => Parity.Even,
            "odd" or "impar" => Parity.Odd,
            _ => Parity.None
        };

    /// <summary>
    /// Registers a receiver for the permission action, then has UsbManager answer through a
    /// broadcast PendingIntent limited to this package. The returned task belongs to
    /// completionSource, which only the receiver receives. When no PendingIntent is created, or a
    /// step throws, the receiver is disposed.
    /// </summary>
    private static Task<bool> RequestPermissionAsync(
        Context context,
        UsbManager manager,
        UsbDevice device)
    {
        var completionSource = new TaskCompletionSource<bool>();

        var receiver = new UsbPermissionBroadcastReceiver(completionSource, ActionUsbPermission);
        var filter = new IntentFilter(ActionUsbPermission);
        // The overload with flags exists only from Android 8.0 (API 26).
        if (OperatingSystem.IsAndroidVersionAtLeast(26))
        {
            context.RegisterReceiver(receiver, filter,
                Android.Content.PM.ReceiverFlags.NotExported);
        }
        else
        {
            context.RegisterReceiver(receiver, filter);
        }

        try
        {
            var intent = new Intent(ActionUsbPermission);
            intent.SetPackage(context.PackageName);
            // From API 31 a PendingIntent must declare its mutability; Mutable lets the system add
            // the permission result to the broadcast.
            var flags = Android.App.PendingIntentFlags.UpdateCurrent;
            if (OperatingSystem.IsAndroidVersionAtLeast(31))
            {
                flags |= Android.App.PendingIntentFlags.Mutable;
            }

            var pendingIntent = Android.App.PendingIntent.GetBroadcast(
                context,
                0,
                intent,
                flags);

            if (pendingIntent is null)
            {
                receiver.Dispose();
                return Task.FromResult(false);
            }

            manager.RequestPermission(device, pendingIntent);
            return completionSource.Task;
        }
        catch
        {
            receiver.Dispose();
            throw;
        }
    }

    private static readonly byte[] ScaleRequestByte = [0x05];
}
