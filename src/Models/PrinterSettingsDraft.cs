/*
 * Keeps an editable copy of printer settings and turns it back into settings once the copy is
 * valid. The constructor copies the settings twice: one copy to edit, and one as the baseline that
 * HasChanges compares against. It then builds one destination row per code. Printer choices come
 * from the stored Android profiles, or from a Windows catalog supplied later through
 * SetWindowsCatalog. SelectSolePrinter fills an empty default whenever exactly one usable printer
 * exists. MergeDestinations adds codes from incoming settings of the same company, and
 * TryCreateSettings validates everything before producing new settings.
 */
using System.Linq;
using System.Text.Json;

namespace ZentaVia.Models;

public sealed class PrinterSettingsDraft
{
    /// <summary>
    /// Every normalised code seen so far. Because merges skip any code already recorded here, a
    /// code the user deleted from Destinations is not brought back by a later merge.
    /// </summary>
    private readonly HashSet<string> _observedDestinations =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Copied at construction and never edited afterwards; only MergeDestinations extends its
    /// destination list.
    /// </summary>
    private readonly AppWebviewSettings _baseline;
    /// <summary>
    /// Empty until SetWindowsCatalog runs, so on Windows no printer passes CanTest or appears as
    /// available before then.
    /// </summary>
    private IReadOnlyList<PrinterOption> _windowsPrinters =
        Array.Empty<PrinterOption>();

    public PrinterSettingsDraft(AppWebviewSettings settings, bool isAndroid)
    {
        Settings = settings.Copy();
        _baseline = settings.Copy();
        IsAndroid = isAndroid;
        Destinations.AddRange(RowsFrom(settings));
        _observedDestinations.UnionWith(Destinations.Select(d => Normalize(d.Code)));
        // The Windows catalog is still empty at this point, so on Windows only the later
        // SetWindowsCatalog call can pick a sole printer.
        SelectSolePrinter();
    }

    public AppWebviewSettings Settings { get; }
    public bool IsAndroid { get; }
    public List<PrinterDestinationDraft> Destinations { get; } = [];

    // Compara contra la base cargada, no contra el último guardado.
    public bool HasChanges =>
        Fingerprint(Settings, Destinations) != Fingerprint(_baseline, RowsFrom(_baseline));

    /// <summary>
    /// On Android the options are rebuilt from the stored profiles on every read.
    /// </summary>
    public IReadOnlyList<PrinterOption> AvailablePrinters => IsAndroid
        ? Settings.AndroidPrinters.Select(p => new PrinterOption(p.Id, p.Name, false)).ToArray()
        : _windowsPrinters;

    /// <summary>
    /// The configured default wins. Otherwise the catalog entry flagged as system default is used,
    /// or empty text when there is none.
    /// </summary>
    public string EffectiveDefault =>
        !string.IsNullOrWhiteSpace(Settings.ComandaDefaultPrinterName)
            ? Settings.ComandaDefaultPrinterName
            : _windowsPrinters.FirstOrDefault(p => p.IsSystemDefault)?.Name ?? string.Empty;

    public void SetWindowsCatalog(IReadOnlyList<PrinterOption> printers)
    {
        // ToArray takes a snapshot, so later changes to the caller's list do not alter the
        // catalog.
        _windowsPrinters = printers.ToArray();
        SelectSolePrinter();
    }

    /// <summary>
    /// An explicit default is never replaced. The default is set only when exactly one printer
    /// exists and it passes CanTest, so zero printers, several printers or an Android profile that
    /// fails validation leave it empty.
    /// </summary>
    public void SelectSolePrinter()
    {
        if (!string.IsNullOrWhiteSpace(Settings.ComandaDefaultPrinterName))
        {
            return;
        }

        var printers = AvailablePrinters;
        if (printers.Count == 1 && CanTest(printers[0].Name, out _))
        {
            Settings.ComandaDefaultPrinterName = printers[0].Name;
        }
    }

    /// <summary>
    /// An empty id shows as "sin seleccionar", and an id missing from the list as "&lt;id&gt; (no
    /// disponible)", so a stale assignment stays visible.
    /// </summary>
    public string DisplayName(string id)
    {
        var printer = AvailablePrinters.FirstOrDefault(p => string.Equals(
            p.Name, id, StringComparison.OrdinalIgnoreCase));
        return printer?.DisplayName ?? (string.IsNullOrEmpty(id)
            ? "sin seleccionar"
            : id + " (no disponible)");
    }

    /// <summary>
    /// On Android the id must match a profile that validates; on Windows the name must be in the
    /// catalog, ignoring case. Every other case, including an Android id with no profile, gets the
    /// same not-available error.
    /// </summary>
    public bool CanTest(string id, out string error)
    {
        error = string.Empty;
        if (IsAndroid)
        {
            var profile = Settings.AndroidPrinters
                .FirstOrDefault(p => p.Id == id);
            if (profile is not null)
            {
                return profile.TryValidate(out error);
            }
        }
        else if (_windowsPrinters.Any(p => string.Equals(
            p.Name, id, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }
        error = "Esta impresora no está disponible. Revisa su configuración y actualiza la lista.";
        return false;
    }

    /// <summary>
    /// Refuses while the printer is the default or assigned to a destination, listing the default
    /// first. Example: a default printer used by BAR and COCINA gives "Antes de quitarla, reasigna:
    /// impresora predeterminada, BAR, COCINA." Comparisons here are exact and case-sensitive. Only
    /// Android profiles are removed, so on Windows a successful call changes nothing.
    /// </summary>
    public bool TryRemovePrinter(string id, out string error)
    {
        var usage = Destinations
            .Where(d => d.PrinterName == id)
            .Select(d => Normalize(d.Code))
            .ToList();

        if (Settings.ComandaDefaultPrinterName == id)
        {
            usage.Insert(0, "impresora predeterminada");
        }

        if (usage.Count > 0)
        {
            error = "Antes de quitarla, reasigna: " + string.Join(", ", usage) + ".";
            return false;
        }

        Settings.AndroidPrinters.RemoveAll(p => p.Id == id);
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Adds or replaces a profile by Id after validation. A name already used by another Id is
    /// rejected, comparing trimmed text and ignoring case. The stored object is the Copy result
    /// with its name and address trimmed.
    /// </summary>
    public bool TryApplyProfile(AndroidPrinterProfile profile, out string error)
    {
        if (!profile.TryValidate(out error))
        {
            return false;
        }

        if (Settings.AndroidPrinters.Any(p => p.Id != profile.Id &&
            string.Equals(p.Name.Trim(), profile.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            error = $"Ya existe otra impresora llamada {profile.Name.Trim()}.";
            return false;
        }

        var saved = profile.Copy();
        saved.Name = saved.Name.Trim();
        saved.Address = saved.Address.Trim();

        var existing = Settings.AndroidPrinters.FindIndex(p => p.Id == saved.Id);
        if (existing < 0)
        {
            Settings.AndroidPrinters.Add(saved);
        }
        else
        {
            Settings.AndroidPrinters[existing] = saved;
        }

        // Storing the first usable profile can make it the default.
        SelectSolePrinter();
        return true;
    }

    // Añade los destinos nuevos de la configuración entrante. Nunca borra.
    public void MergeDestinations(AppWebviewSettings incoming)
    {
        // Settings for a different company URL are ignored entirely.
        if (!SameCompany(Settings.AppUrl, incoming.AppUrl))
        {
            return;
        }

        // Example: an incoming " bar ", never seen before, adds a row BAR with no printer. Blank
        // codes are dropped.
        foreach (var code in incoming.ComandaDestinations.Select(Normalize)
            .Where(c => c.Length > 0))
        {
            if (!_observedDestinations.Add(code))
            {
                continue;
            }

            // A row with this code may have been added after construction; in that case only the
            // baseline grows.
            if (!Destinations.Any(d => Normalize(d.Code) == code))
            {
                Destinations.Add(new PrinterDestinationDraft(code, ""));
            }

            // Ya está combinado; sumarlo al punto de partida evita reconocerlo como un
            // cambio del usuario si todo lo demás queda igual.
            _baseline.ComandaDestinations.Add(code);
        }
    }

    /// <summary>
    /// Works on a copy, so a failure leaves Settings untouched. On Android every profile must
    /// validate and names must be unique after trimming. The destination lists are then rebuilt
    /// from the rows alone. Example: rows " bar " and "Bar" both normalise to BAR and give "El
    /// destino BAR está repetido."
    /// </summary>
    public bool TryCreateSettings(out AppWebviewSettings settings, out string error)
    {
        settings = Settings.Copy();
        error = string.Empty;

        if (IsAndroid)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var printer in settings.AndroidPrinters)
            {
                if (!printer.TryValidate(out error))
                {
                    error = $"{printer.Name}: {error}";
                    return false;
                }
                if (!names.Add(printer.Name.Trim()))
                {
                    error = $"Ya existe otra impresora llamada {printer.Name}.";
                    return false;
                }
            }
        }

        settings.ComandaDestinations = [];
        settings.ComandaDestinationPrinters.Clear();
        var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in Destinations)
        {
            var code = Normalize(row.Code);
            if (code.Length == 0)
            {
                error = "Completa el código del destino o quita la fila vacía.";
                return false;
            }
            if (!codes.Add(code))
            {
                error = $"El destino {code} está repetido.";
                return false;
            }

            settings.ComandaDestinations.Add(code);
            // A row without a printer keeps its code but gets no entry in the mapping.
            if (!string.IsNullOrWhiteSpace(row.PrinterName))
            {
                settings.ComandaDestinationPrinters[code] = row.PrinterName;
            }
        }

        return true;
    }

    /// <summary>
    /// Throws instead of mixing two companies' settings. Each printing collection in the target is
    /// replaced with a new one, and the mapping ignores case whatever comparer the source used.
    /// </summary>
    public static void CopyPrinting(AppWebviewSettings source, AppWebviewSettings target)
    {
        if (!SameCompany(source.AppUrl, target.AppUrl))
        {
            throw new InvalidOperationException("La configuración corresponde a otra empresa.");
        }

        target.AndroidPrinters =
            source.AndroidPrinters.Select(p => p.Copy()).ToList();
        target.ComandaDefaultPrinterName = source.ComandaDefaultPrinterName;
        target.ComandaDestinations = [.. source.ComandaDestinations];
        target.ComandaDestinationPrinters = new Dictionary<string, string>(
            source.ComandaDestinationPrinters,
            StringComparer.OrdinalIgnoreCase);
    }

    public static bool SameCompany(string first, string second) => string.Equals(
        first.TrimEnd('/'),
        second.TrimEnd('/'),
        StringComparison.OrdinalIgnoreCase);

    public static string Normalize(string? code) => (code ?? string.Empty)
        .Trim().ToUpperInvariant();

    /// <summary>
    /// Codes come from both the destination list and the mapping keys, so a mapped code missing
    /// from the list still gets a row. The codes are normalised, deduplicated and sorted.
    /// </summary>
    private static IEnumerable<PrinterDestinationDraft> RowsFrom(AppWebviewSettings settings)
    {
        return settings.ComandaDestinations.Concat(settings.ComandaDestinationPrinters.Keys)
            .Select(Normalize)
            .Where(c => c.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
            .Select(c => new PrinterDestinationDraft(
                c,
                settings.ComandaDestinationPrinters.GetValueOrDefault(c) ?? ""));
    }

    /// <summary>
    /// Orders profiles by Id and rows by code, then by printer, before serialising, so the same
    /// content in a different order compares equal. Only the default printer, the profiles and the
    /// rows affect HasChanges.
    /// </summary>
    private static string Fingerprint(
        AppWebviewSettings settings,
        IEnumerable<PrinterDestinationDraft> rows)
    {
        return JsonSerializer.Serialize(new
        {
            settings.ComandaDefaultPrinterName,
            Printers = settings.AndroidPrinters.OrderBy(p => p.Id),
            Rows = rows.OrderBy(d => d.Code).ThenBy(d => d.PrinterName)
        });
    }
}

/// <summary>
/// A mutable row. Code is stored as given and is normalised only when the draft's methods read it.
/// </summary>
public sealed class PrinterDestinationDraft(string code, string printerName)
{
    public string Code { get; set; } = code;
    public string PrinterName { get; set; } = printerName;
}
