/*
 * Carries scale readings and diagnostics as immutable results, and formats a diagnostic as Spanish
 * text. ScaleReadResult always reports kilograms, and Fail leaves Success false and Weight zero.
 * ScaleDiagnosticResult records each step of reaching the device, and ToDisplayText prints one
 * line per step.
 */
using System.Text;

namespace ZentaVia.Models;

public sealed record ScaleDeviceOption(string Id, string DisplayName)
{
    /// <summary>
    /// Replaces the record's generated text, so an option prints as its display name alone.
    /// </summary>
    public override string ToString() => DisplayName;
}

public sealed class ScaleReadResult
{
    public bool Success { get; init; }
    public decimal Weight { get; init; }
    public string Unit { get; init; } = "kg";
    public string Message { get; init; } = string.Empty;
    public string Device { get; init; } = string.Empty;

    /// <summary>
    /// Formats three decimals in the current culture, so 1.5 becomes "Peso recibido: 1.500 kg.", or
    /// uses a comma where the culture does.
    /// </summary>
    public static ScaleReadResult Ok(decimal weight, string device) => new()
    {
        Success = true,
        Weight = weight,
        Device = device,
        Message = $"Peso recibido: {weight:0.000} kg."
    };

    public static ScaleReadResult Fail(string message) => new() { Message = message };
}

public sealed class ScaleDiagnosticResult
{
    public string Device { get; init; } = string.Empty;
    public int VendorId { get; init; }
    public int ProductId { get; init; }
    public bool DeviceDetected { get; init; }
    public bool DriverSupported { get; init; }
    public bool PermissionGranted { get; init; }
    public bool PortOpened { get; init; }
    public bool BytesReceived { get; init; }
    public int BytesCount { get; init; }
    public string RawData { get; init; } = string.Empty;
    public decimal Weight { get; init; }
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;

    public string ToDisplayText()
    {
        var builder = new StringBuilder();
        builder.AppendLine($"Dispositivo: {(string.IsNullOrWhiteSpace(Device) ? "No identificado" : Device)}");
        // Shown when either id is set, in decimal and as four hex digits: 1234 prints as 1234 and
        // 0x04D2.
        if (VendorId > 0 || ProductId > 0)
        {
            builder.AppendLine($"VID/PID: {VendorId} / {ProductId} (0x{VendorId:X4} / 0x{ProductId:X4})");
        }
        builder.AppendLine($"Detectado: {YesNo(DeviceDetected)}");
        builder.AppendLine($"Driver compatible: {YesNo(DriverSupported)}");
        builder.AppendLine($"Permiso USB: {YesNo(PermissionGranted)}");
        builder.AppendLine($"Puerto abierto: {YesNo(PortOpened)}");
        // When BytesReceived is false the line shows "No", even if a count is stored.
        builder.AppendLine($"Bytes recibidos: {(BytesReceived ? BytesCount.ToString() : "No")}");
        if (!string.IsNullOrWhiteSpace(RawData))
        {
            builder.AppendLine($"Dato recibido: {RawData}");
        }
        if (Weight > 0)
        {
            builder.AppendLine($"Peso interpretado: {Weight:0.000} kg");
        }
        // Append leaves no trailing newline after the last line.
        builder.Append($"Resultado: {Message}");
        return builder.ToString();
    }

    private static string YesNo(bool value) => value ? "Si" : "No";
}
