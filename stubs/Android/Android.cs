// Stand-in for the parts of Android's API (Mono.Android) that ScalePlatformService calls, for the
// net10.0 build only: there is no Android workload here. It behaves as the devices would: USB
// devices and paired Bluetooth devices whose bytes a test supplies, and a USB permission dialog
// whose answer a test sets, delivered through the PendingIntent broadcast.
namespace Android.App
{
    public static class Application
    {
        /// <summary>
        /// The app's context; a test sets the one that it has filled with devices.
        /// </summary>
        public static Android.Content.Context Context { get; set; } = new();
    }

    [Flags]
    public enum PendingIntentFlags
    {
        UpdateCurrent = 0x08000000,
        Mutable = 0x02000000
    }

    public sealed class PendingIntent
    {
        private PendingIntent(Android.Content.Context context, Android.Content.Intent intent)
        {
            Context = context;
            Intent = intent;
        }

        internal Android.Content.Context Context { get; }
        internal Android.Content.Intent Intent { get; }

        public static PendingIntent? GetBroadcast(Android.Content.Context context, int requestCode, Android.Content.Intent intent, PendingIntentFlags flags) =>
            new(context, intent);
    }
}

namespace Android.Content
{
    public class Context
    {
        public const string UsbService = "usb";
        private readonly List<(BroadcastReceiver Receiver, IntentFilter Filter)> _receivers = [];

        public string PackageName { get; set; } = "com.zentavia.app";

        /// <summary>
        /// System services by name; a test puts the UsbManager here.
        /// </summary>
        public Dictionary<string, object> Services { get; } = [];

        public object? GetSystemService(string name) => Services.GetValueOrDefault(name);

        /// <summary>
        /// Added in Android 8.0 (API 26); an older Android has no such method.
        /// </summary>
        public Intent? RegisterReceiver(BroadcastReceiver? receiver, IntentFilter? filter, Android.Content.PM.ReceiverFlags flags) =>
            OperatingSystem.IsAndroidVersionAtLeast(26)
                ? RegisterReceiver(receiver, filter)
                : throw new MissingMethodException("Context", "registerReceiver(BroadcastReceiver, IntentFilter, int)");

        public Intent? RegisterReceiver(BroadcastReceiver? receiver, IntentFilter? filter)
        {
            lock (_receivers)
            {
                _receivers.Add((receiver!, filter!));
            }

            return null;
        }

        public void UnregisterReceiver(BroadcastReceiver? receiver)
        {
            lock (_receivers)
            {
                _receivers.RemoveAll(entry => entry.Receiver == receiver);
            }
        }

        public void SendBroadcast(Intent intent)
        {
            List<BroadcastReceiver> receivers;
            lock (_receivers)
            {
                receivers = [.. _receivers.Where(entry => entry.Filter.Action == intent.Action).Select(entry => entry.Receiver)];
            }

            foreach (var receiver in receivers)
            {
                receiver.OnReceive(this, intent);
            }
        }
    }

    public abstract class BroadcastReceiver : IDisposable
    {
        public abstract void OnReceive(Context? context, Intent? intent);

        public void Dispose()
        {
        }
    }

    public sealed class IntentFilter(string action)
    {
        public string Action { get; } = action;
    }

    public sealed class Intent(string action)
    {
        private readonly Dictionary<string, bool> _extras = [];

        public string Action { get; } = action;
        public string? Package { get; private set; }

        public Intent SetPackage(string? packageName)
        {
            Package = packageName;
            return this;
        }

        public Intent PutExtra(string name, bool value)
        {
            _extras[name] = value;
            return this;
        }

        public bool GetBooleanExtra(string name, bool defaultValue) => _extras.GetValueOrDefault(name, defaultValue);
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ReceiverFlags
    {
        NotExported = 4
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }
}

namespace Android.Hardware.Usb
{
    /// <summary>
    /// A USB device; serialBytes are what its serial interface sends, null for a device that has none.
    /// </summary>
    public sealed class UsbDevice(string deviceName, string? productName, int vendorId, int productId, byte[]? serialBytes = null)
    {
        private int _reads;

        public string DeviceName { get; } = deviceName;
        public string? ProductName { get; } = productName;
        public int VendorId { get; } = vendorId;
        public int ProductId { get; } = productId;
        internal byte[]? SerialBytes { get; } = serialBytes;

        /// <summary>
        /// False once the device is unplugged: its port's reads then fail.
        /// </summary>
        public bool Attached { get; set; } = true;

        /// <summary>
        /// How many reads its serial port has been asked for.
        /// </summary>
        public int Reads => _reads;

        internal void CountRead() => Interlocked.Increment(ref _reads);
    }

    public sealed class UsbDeviceConnection(UsbDevice device)
    {
        internal UsbDevice Device { get; } = device;

        public void Close()
        {
        }
    }

    public sealed class UsbManager
    {
        public const string ExtraPermissionGranted = "permission";
        private readonly HashSet<UsbDevice> _permitted = [];

        public IDictionary<string, UsbDevice>? DeviceList { get; } = new Dictionary<string, UsbDevice>();

        /// <summary>
        /// What the user answers in the permission dialog.
        /// </summary>
        public bool UserGrantsPermission { get; set; }

        public bool HasPermission(UsbDevice? device) => device is not null && _permitted.Contains(device);

        public UsbDeviceConnection? OpenDevice(UsbDevice? device) =>
            HasPermission(device) ? new UsbDeviceConnection(device!) : null;

        /// <summary>
        /// The dialog answers later, on another thread, by sending the pending broadcast.
        /// </summary>
        public void RequestPermission(UsbDevice? device, Android.App.PendingIntent? pendingIntent)
        {
            var granted = UserGrantsPermission;
            _ = Task.Run(() =>
            {
                if (granted)
                {
                    _permitted.Add(device!);
                }

                pendingIntent!.Context.SendBroadcast(pendingIntent.Intent.PutExtra(ExtraPermissionGranted, granted));
            });
        }
    }
}

namespace Android.Bluetooth
{
    public sealed class BluetoothAdapter
    {
        /// <summary>
        /// The phone's adapter; null where the phone has no Bluetooth.
        /// </summary>
        public static BluetoothAdapter? DefaultAdapter { get; set; }

        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// Paired devices by address.
        /// </summary>
        public Dictionary<string, BluetoothDevice> Devices { get; } = new(StringComparer.OrdinalIgnoreCase);

        public BluetoothDevice? GetRemoteDevice(string? address) => Devices.GetValueOrDefault(address ?? string.Empty);
    }

    /// <summary>
    /// A device whose serial service answers only on serviceUuid, and then sends bytes.
    /// </summary>
    public sealed class BluetoothDevice(string serviceUuid, byte[] bytes)
    {
        internal string ServiceUuid { get; } = serviceUuid;
        internal byte[] Bytes { get; } = bytes;

        /// <summary>
        /// What the phone wrote to the device.
        /// </summary>
        public MemoryStream Received { get; } = new();

        public BluetoothSocket? CreateRfcommSocketToServiceRecord(Java.Util.UUID? uuid) => new(this, uuid!);
    }

    public sealed class BluetoothSocket(BluetoothDevice device, Java.Util.UUID uuid)
    {
        public Stream? InputStream { get; private set; }
        public Stream? OutputStream { get; private set; }

        public Task ConnectAsync()
        {
            if (!string.Equals(uuid.ToString(), device.ServiceUuid, StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromException(new IOException("read failed, socket might closed or timeout"));
            }

            InputStream = new MemoryStream(device.Bytes);
            OutputStream = device.Received;
            return Task.CompletedTask;
        }

        public void Close()
        {
        }
    }
}

namespace Java.Util
{
    public sealed class UUID
    {
        private readonly Guid _value;

        private UUID(Guid value) => _value = value;

        public static UUID? FromString(string? name) => new(Guid.Parse(name!));

        public override string ToString() => _value.ToString("D");
    }
}

namespace Java.IO
{
    public class IOException(string? message) : Exception(message);
}
