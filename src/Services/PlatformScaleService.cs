/*
 * Finds a serial scale on Windows and reads one weight from it. GetCandidatePorts picks the
 * configured COM port if one is set. Otherwise it takes USB serial ports whose registry entries
 * match the configured vendor and product ids. GetDeviceStatus reports whether any candidate
 * exists. TestConnectionAsync opens candidates in order and listens passively until a weight is
 * parsed and the stream goes quiet, or until a fixed timeout. ReadWeightAsync turns that
 * diagnostic into a read result. Up to 256 raw bytes are kept so a failed read can show what
 * arrived.
 */
using System.IO.Ports;
using System.Linq;
using System.Security.Principal;
using System.Text;
using ZentaVia.Models;
using Microsoft.Win32;

namespace ZentaVia.Services;

public class PlatformScaleService : IScaleService
{
    /// <summary>
    /// Caps only the bytes kept for display; reading and parsing continue past this limit.
    /// </summary>
    private const int MaximumDiagnosticBytes = 256;
    /// <summary>
    /// After the first parsed weight, the read loop ends once this long passes with no newer
    /// weight.
    /// </summary>
    protected static readonly TimeSpan ReadingInactivityWindow = TimeSpan.FromMilliseconds(750);
    /// <summary>
    /// Hard upper bound on one read, whether or not a weight has arrived.
    /// </summary>
    private static readonly TimeSpan FrameTimeout = TimeSpan.FromSeconds(6);

    /// <summary>
    /// An explicit port wins outright: if it is set but absent from the current port names, the
    /// result is empty and the USB search is not tried.
    /// </summary>
    private static IReadOnlyList<string> GetCandidatePorts(AppWebviewSettings settings)
    {
        var availablePorts = SerialPort.GetPortNames();

        if (!string.IsNullOrWhiteSpace(settings.WindowsScalePort))
        {
            var selectedPort = availablePorts.FirstOrDefault(port =>
                string.Equals(port, settings.WindowsScalePort.Trim(), StringComparison.OrdinalIgnoreCase));
            return selectedPort is null ? [] : [selectedPort];
        }

        // Bluetooth Classic without an explicit port yields nothing, because only the USB registry
        // search can find ports automatically.
        if (settings.ScaleConnectionType == ScaleConnectionType.BluetoothClassic)
            return [];

        // Registry hits are kept only if SerialPort reports the port as present now, and
        // duplicates are removed ignoring case.
        return FindUsbSerialPorts(settings.ScaleVendorId, settings.ScaleProductId)
            .Where(port => availablePorts.Contains(port, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static IReadOnlyList<string> FindUsbSerialPorts(int vendorId, int productId)
    {
        var ports = new List<string>();
        // For example, vendorId 0x1234 and productId 0xABCD give "VID_1234&PID_ABCD"; the prefix
        // match also accepts longer key names starting with it.
        var devicePrefix = $"VID_{vendorId:X4}&PID_{productId:X4}";

        try
        {
            using var usbEnumeration = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\USB");
            if (usbEnumeration is null)
                return ports;

            // Each matching device key holds instance subkeys, and each instance may carry a
            // PortName under "Device Parameters".
            foreach (var deviceId in usbEnumeration.GetSubKeyNames().Where(name =>
                         name.StartsWith(devicePrefix, StringComparison.OrdinalIgnoreCase)))
            {
                using var device = usbEnumeration.OpenSubKey(deviceId);
                if (device is null)
                    continue;

                foreach (var instanceId in device.GetSubKeyNames())
                {
                    using var instance = device.OpenSubKey(instanceId);
                    using var parameters = instance?.OpenSubKey("Device Parameters");
                    var portName = parameters?.GetValue("PortName")?.ToString();
                    if (!string.IsNullOrWhiteSpace(portName))
                        ports.Add(portName.Trim().ToUpperInvariant());
                }
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or IOException)
        {
            // Some computers do not allow this informational USB enumeration.
            // The configured COM port remains an explicit and valid fallback.
        }

        return ports;
    }

    private static Task<ScaleDiagnosticResult> ReadNextWeightDiagnosticAsync(
        string portName,
        AppWebviewSettings settings,
        CancellationToken cancellationToken)
    {
        // Runs on a worker thread because SerialPort reads block; the token is also checked on
        // each loop pass, at most about 100 ms apart given ReadTimeout.
        return Task.Run(() =>
        {
            // Do not write, reset, handshake or toggle control lines; only
            // accept bytes emitted by the scale itself.
            using var serialPort = new SerialPort(
                portName,
                settings.ScaleBaudRate,
                ParseWindowsParity(settings.ScaleParity),
                settings.ScaleDataBits,
                ParseWindowsStopBits(settings.ScaleStopBits))
            {
                Handshake = Handshake.None,
                DtrEnable = false,
                RtsEnable = false,
                ReadTimeout = 100
            };

            // Open failures, such as a port held by another program, propagate to
            // TestConnectionAsync, which records them and tries the next port.
            serialPort.Open();
            var accumulator = new ScaleFrameAccumulator();
            var rawBytes = new List<byte>();
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            decimal? lastWeight = null;
            TimeSpan? lastReadingElapsed = null;

            // Wait up to FrameTimeout overall, so a scale that sends without pause still returns its
            // last weight; after the first weight, stop sooner once no new weight has arrived for
            // ReadingInactivityWindow.
            while (stopwatch.Elapsed < FrameTimeout &&
                (lastReadingElapsed is null ||
                 stopwatch.Elapsed - lastReadingElapsed.Value < ReadingInactivityWindow))
            {
                // Cancellation surfaces as OperationCanceledException and ends the read without a
                // result.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var nextByte = serialPort.ReadByte();
                    if (nextByte < 0) continue;

                    // Feeds bytes one at a time so each is logged and a weight is reported as soon
                    // as its frame completes.
                    var singleByte = new[] { (byte)nextByte };
                    AppendDiagnosticBytes(rawBytes, singleByte);
                    if (!accumulator.TryAppend(singleByte, out var weight)) continue;

                    // Overwritten on every parsed frame, so the newest weight wins; e.g. weights
                    // at 200 ms and 500 ms, then silence, end the loop near 1250 ms with the
                    // second weight.
                    lastWeight = weight;
                    lastReadingElapsed = stopwatch.Elapsed;
                }
                catch (TimeoutException)
                {
                    // SerialPort.ReadByte raises TimeoutException while the
                    // scale is connected but has no following byte yet.
                    // Keep polling during the diagnostic window; do not
                    // interpret a temporary absence of bytes as a failure.
                }
            }

            // With no parsed weight, the result reports failure and weight 0; its message still
            // tells silence apart from unparseable data.
            return lastWeight is decimal detectedWeight
                ? CreateWindowsDiagnostic(portName, settings, rawBytes, detectedWeight, true)
                : CreateWindowsDiagnostic(portName, settings, rawBytes, 0, false);
        }, cancellationToken);
    }

    /// <summary>
    /// Reached only after the port opened, so the detection, permission and opening flags are all
    /// set true.
    /// </summary>
    private static ScaleDiagnosticResult CreateWindowsDiagnostic(
        string portName,
        AppWebviewSettings settings,
        IReadOnlyList<byte> rawBytes,
        decimal weight,
        bool success)
    {
        return new ScaleDiagnosticResult
        {
            DeviceDetected = true,
            DriverSupported = true,
            PermissionGranted = true,
            PortOpened = true,
            BytesReceived = rawBytes.Count > 0,
            Success = success,
            Device = portName,
            VendorId = settings.ScaleVendorId,
            ProductId = settings.ScaleProductId,
            BytesCount = rawBytes.Count,
            RawData = FormatDiagnosticBytes(rawBytes),
            Weight = weight,
            Message = success
                ? "Conexion y lectura correctas."
                : rawBytes.Count == 0
                    ? "El puerto se abrio, pero la balanza no envio ningun byte."
                    : "Se recibieron datos, pero no coinciden con el formato de peso esperado."
        };
    }

    /// <summary>
    /// Case-insensitive, so "even" gives Parity.Even; unrecognised text falls back to Parity.None.
    /// </summary>
    private static Parity ParseWindowsParity(string parity) =>
        Enum.TryParse<Parity>(parity, true, out var parsed) ? parsed : Parity.None;

    /// <summary>
    /// Any value other than 2, including 0 or 3, maps to one stop bit.
    /// </summary>
    private static StopBits ParseWindowsStopBits(int stopBits) =>
        stopBits == 2 ? StopBits.Two : StopBits.One;

    public IReadOnlyList<string> GetAvailableWindowsPorts() =>
        SerialPort.GetPortNames().OrderBy(port => port, StringComparer.OrdinalIgnoreCase).ToArray();

    public Task<IReadOnlyList<ScaleDeviceOption>> GetAvailableBluetoothDevicesAsync(
        CancellationToken cancellationToken)
    {
        // No Bluetooth device discovery is offered here; the list is always empty.
        return Task.FromResult<IReadOnlyList<ScaleDeviceOption>>(Array.Empty<ScaleDeviceOption>());
    }

    public ScaleDiagnosticResult GetDeviceStatus(AppWebviewSettings settings)
    {
        // Only the first candidate is reported, although TestConnectionAsync may go on to try the
        // others.
        var selectedPort = GetCandidatePorts(settings).FirstOrDefault() ?? string.Empty;
        var detected = !string.IsNullOrWhiteSpace(selectedPort);

        return new ScaleDiagnosticResult
        {
            DeviceDetected = detected,
            DriverSupported = detected,
            PermissionGranted = detected,
            Device = selectedPort,
            VendorId = settings.ScaleVendorId,
            ProductId = settings.ScaleProductId,
            Message = detected
                ? settings.ScaleConnectionType == ScaleConnectionType.BluetoothClassic
                    ? $"Puerto Bluetooth SPP detectado en {selectedPort}. Ejecuta la prueba para leer el peso."
                    : $"Balanza serial detectada en {selectedPort}. Ejecuta la prueba para abrir el puerto y leer el peso."
                : string.IsNullOrWhiteSpace(settings.WindowsScalePort)
                    ? settings.ScaleConnectionType == ScaleConnectionType.BluetoothClassic
                        ? "Empareja la balanza Bluetooth en Windows y selecciona el puerto COM SPP creado."
                        : "No se encontro el USB serial configurado en Windows."
                    : $"El puerto configurado ({settings.WindowsScalePort}) no esta disponible."
        };
    }

    public async Task<ScaleDiagnosticResult> TestConnectionAsync(
        AppWebviewSettings settings,
        CancellationToken cancellationToken)
    {
        // Without a candidate, the status, with its explanatory message and Success left unset, is
        // returned as is.
        var status = GetDeviceStatus(settings);
        if (!status.DeviceDetected)
            return status;

        var candidatePorts = GetCandidatePorts(settings);
        var errors = new List<string>();
        // Returns from the first port whose read finishes, even without a weight; only the caught
        // exceptions move on to the next port.
        foreach (var portName in candidatePorts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return await ReadNextWeightDiagnosticAsync(
                    portName, settings, cancellationToken);
            }
            catch (UnauthorizedAccessException)
            {
                errors.Add($"{portName}: el puerto esta siendo usado por otra aplicacion");
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException)
            {
                errors.Add($"{portName}: {ex.Message}");
            }
        }

        // Reached only when every candidate threw one of the caught exceptions.
        return new ScaleDiagnosticResult
        {
            DeviceDetected = true,
            DriverSupported = true,
            PermissionGranted = true,
            Device = status.Device,
            VendorId = settings.ScaleVendorId,
            ProductId = settings.ScaleProductId,
            Message = errors.Count == 0
                ? "No se pudo abrir la balanza en Windows."
                : string.Join("; ", errors)
        };
    }

    public async Task<ScaleReadResult> ReadWeightAsync(
        AppWebviewSettings settings,
        CancellationToken cancellationToken)
    {
        // Every weight read runs the full status check and port probe.
        var diagnostic = await TestConnectionAsync(settings, cancellationToken);
        return diagnostic.Success
            ? ScaleReadResult.Ok(diagnostic.Weight, diagnostic.Device)
            : ScaleReadResult.Fail(diagnostic.Message);
    }

    private static void AppendDiagnosticBytes(List<byte> destination, byte[] bytes)
    {
        var remaining = MaximumDiagnosticBytes - destination.Count;
        // Once the cap is reached, further bytes are dropped silently.
        if (remaining <= 0) return;

        destination.AddRange(bytes.Take(remaining));
    }

    private static string FormatDiagnosticBytes(IReadOnlyList<byte> bytes)
    {
        if (bytes.Count == 0) return string.Empty;

        var result = new StringBuilder();
        foreach (var value in bytes)
        {
            // The frame terminator is checked first, then printable ASCII 0x20–0x7E is shown as
            // text; e.g. 0x0D becomes "<0x0D>".
            if (value == ScaleFrameParser.EndOfFrame)
                result.Append("<ETX>");
            else if (value is >= 0x20 and <= 0x7E)
                result.Append((char)value);
            else
                result.Append($"<0x{value:X2}>");
        }

        return result.ToString();
    }
}
