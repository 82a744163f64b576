/*
 * Contract for scale access: discovering Windows ports and Bluetooth devices, then checking
 * status, testing a connection and reading weight using the app settings.
 */
using ZentaVia.Models;

namespace ZentaVia.Services;

public interface IScaleService
{
    IReadOnlyList<string> GetAvailableWindowsPorts();

    Task<IReadOnlyList<ScaleDeviceOption>> GetAvailableBluetoothDevicesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Status is returned synchronously from the settings alone, unlike the cancellable connection
    /// test.
    /// </summary>
    ScaleDiagnosticResult GetDeviceStatus(AppWebviewSettings settings);

    Task<ScaleDiagnosticResult> TestConnectionAsync(AppWebviewSettings settings, CancellationToken cancellationToken);

    Task<ScaleReadResult> ReadWeightAsync(AppWebviewSettings settings, CancellationToken cancellationToken);
}
