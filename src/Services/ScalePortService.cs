/*
 * Wraps ScalePlatformService only on Android 6.0 (API 23) or later. On older systems ListPorts
 * returns an empty list, polling and disconnecting do nothing, and ConnectUsbAsync throws
 * InvalidOperationException.
 */
using System.Runtime.Versioning;
using ZentaVia.Models;

namespace ZentaVia.Services;

[SupportedOSPlatform("android23.0")]
public sealed class ScalePortService : IAsyncDisposable
{
    private readonly ScalePlatformService? _platformService = OperatingSystem.IsAndroidVersionAtLeast(23)
        ? new ScalePlatformService()
        : null;

    public void PollRequestedWeight() => _platformService?.PollRequestedWeight();

    public IReadOnlyList<ScalePortInfo> ListPorts()
        => _platformService?.ListPorts() ?? [];

    public Task ConnectUsbAsync(int vendorId, int productId, int baudRate, int dataBits, int stopBits, string parity, Action<decimal> onFrame)
    {
        if (_platformService is null)
        {
            throw new InvalidOperationException("La conexión USB de la báscula requiere Android 6.0 o superior.");
        }

        return _platformService.ConnectUsbAsync(vendorId, productId, baudRate, dataBits, stopBits, parity, onFrame);
    }

    public Task DisconnectAsync() => _platformService?.DisconnectAsync() ?? Task.CompletedTask;

    /// <summary>
    /// Disposing also disconnects any open scale connection through
    /// ScalePlatformService.DisposeAsync.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        GC.SuppressFinalize(this);
        return _platformService?.DisposeAsync() ?? ValueTask.CompletedTask;
    }
}
