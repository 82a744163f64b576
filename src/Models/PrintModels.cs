/*
 * Builds a print request from a JSON value received over a bridge, and describes how a print
 * attempt ended. FromBridgePayload takes a bare string as the document URL. For an object, it
 * reads each field through small helpers that check the JSON kind and fall back to null, empty
 * text, false or zero instead of throwing. Several fields accept more than one key, tried in a
 * fixed order so that the first string found wins. PrintResult pairs the success flag and message
 * with the printer used and whether a fallback was taken.
 */
using System.Text.Json;

namespace ZentaVia.Models;

public sealed class PrintRequest
{
    public string? Url { get; set; }
    public string? Base64Pdf { get; set; }
    public string? Html { get; set; }
    public string? FileName { get; set; }
    /// <summary>
    /// Kept when the payload is not an object, or when it names no job, document or file.
    /// </summary>
    public string JobName { get; set; } = "Lanrera";

    // Un identificador es un identificador: se tipa como texto y cualquier valor no
    // escalar se descarta.
    public string IdComanda { get; set; } = string.Empty;
    public string ComandaNumber { get; set; } = string.Empty;
    public string Destination { get; set; } = string.Empty;
    public string UniqueKey { get; set; } = string.Empty;
    public string PreferredPrinterName { get; set; } = string.Empty;

    public bool IsPdf { get; set; }

    public bool IsAutomaticComanda { get; set; }

    public double PdfPageWidthInches { get; set; }

    public double PdfPageHeightInches { get; set; }

    public static PrintRequest FromBridgePayload(JsonElement payload, Uri? baseUri)
    {
        var request = new PrintRequest();

        if (payload.ValueKind == JsonValueKind.Undefined || payload.ValueKind == JsonValueKind.Null)
        {
            return request;
        }

        if (payload.ValueKind == JsonValueKind.String)
        {
            request.Url = ResolveUrl(payload.GetString(), baseUri);
            return request;
        }

        if (payload.ValueKind != JsonValueKind.Object)
        {
            return request;
        }

        // Only string values count, so a numeric url is skipped and the next key is tried.
        var rawUrl = ReadString(payload, "url") ?? ReadString(payload, "pdfUrl") ?? ReadString(payload, "href");
        request.Url = ResolveUrl(rawUrl, baseUri);
        request.Base64Pdf = ReadBase64(payload);
        request.Html = ReadString(payload, "html");
        request.FileName = ReadString(payload, "fileName") ?? ReadString(payload, "filename");
        // The file name is used before the fixed default, so a payload with only fileName "a.pdf"
        // gets "a.pdf" as its job name.
        request.JobName = ReadString(payload, "jobName") ?? ReadString(payload, "documentName") ?? request.FileName ?? "Lanrera";
        request.IdComanda = ReadScalarAsString(payload, "idComanda");
        // numero wins only when it yields non-empty text. An empty string or a non-scalar numero
        // falls through to numeroComanda.
        request.ComandaNumber = ReadScalarAsString(payload, "numero") is { Length: > 0 } number
            ? number
            : ReadScalarAsString(payload, "numeroComanda");
        request.Destination = ReadString(payload, "destino")?.Trim().ToUpperInvariant() ?? string.Empty;
        request.UniqueKey = ReadString(payload, "claveUnica") ?? ReadString(payload, "uniqueKey") ?? string.Empty;
        request.PreferredPrinterName = ReadString(payload, "printerName")?.Trim() ?? string.Empty;
        // Only a JSON true counts, so the string "true" or the number 1 reads as false.
        request.IsAutomaticComanda = ReadBoolean(payload, "automatico") || ReadBoolean(payload, "automatic");
        request.PdfPageWidthInches = ReadPositiveDouble(payload, "pdfPageWidthInches");
        request.PdfPageHeightInches = ReadPositiveDouble(payload, "pdfPageHeightInches");

        return request;
    }

    /// <summary>
    /// Returns 0 for a missing, non-numeric, non-finite, zero or negative value, so 0 stands for no
    /// usable size.
    /// </summary>
    private static double ReadPositiveDouble(JsonElement payload, string propertyName)
    {
        return payload.TryGetProperty(propertyName, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetDouble(out var number)
            && !double.IsNaN(number)
            && !double.IsInfinity(number)
            && number > 0
            ? number
            : 0;
    }

    private static bool ReadBoolean(JsonElement payload, string propertyName)
    {
        return payload.TryGetProperty(propertyName, out var value)
            && value.ValueKind == JsonValueKind.True;
    }

    private static string ReadScalarAsString(JsonElement payload, string propertyName)
    {
        if (!payload.TryGetProperty(propertyName, out var value))
        {
            return string.Empty;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            // GetRawText() conserva el literal tal como vino ("42" y 42 son la misma
            // clave, no dos distintas).
            JsonValueKind.Number => value.GetRawText(),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Strips a data URL prefix: "data:application/pdf;base64,AAAA" yields "AAAA". The marker is
    /// matched case-insensitively at its first occurrence, and a blank value yields null.
    /// </summary>
    private static string? ReadBase64(JsonElement payload)
    {
        var raw = ReadString(payload, "base64") ?? ReadString(payload, "base64Pdf") ?? ReadString(payload, "data");
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        const string marker = "base64,";
        var markerIndex = raw.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        return markerIndex >= 0 ? raw[(markerIndex + marker.Length)..] : raw;
    }

    /// <summary>
    /// A number or a JSON null reads as absent, which lets the caller's ?? chain move on to the
    /// next key.
    /// </summary>
    private static string? ReadString(JsonElement payload, string propertyName)
    {
        return payload.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    private static string? ResolveUrl(string? rawUrl, Uri? baseUri)
    {
        if (string.IsNullOrWhiteSpace(rawUrl))
        {
            return null;
        }

        // A root-relative path such as "/comanda.pdf" parses as an absolute file URI on Unix, so
        // it is resolved against the page like any other relative URL.
        if (!rawUrl.StartsWith('/') && Uri.TryCreate(rawUrl, UriKind.Absolute, out var absolute))
        {
            return absolute.ToString();
        }

        return baseUri is not null && Uri.TryCreate(baseUri, rawUrl, out var combined)
            ? combined.ToString()
            : rawUrl;
    }
}

/// <summary>
/// PrinterName and UsedFallback have defaults, so a result can be built from the flag and message
/// alone. Ok and Fail differ only in Success.
/// </summary>
public sealed record PrintResult(bool Success, string Message, string PrinterName = "", bool UsedFallback = false)
{
    public static PrintResult Ok(string message, string printerName = "", bool usedFallback = false) => new(true, message, printerName, usedFallback);

    public static PrintResult Fail(string message, string printerName = "", bool usedFallback = false) => new(false, message, printerName, usedFallback);
}
