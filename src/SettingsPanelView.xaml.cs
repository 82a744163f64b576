/*
 * A settings panel for editing a company URL, a scale connection and an iOS printer URL, one
 * section at a time. LoadSettings stores the given settings in _loadedSettings, fills every
 * control from them and opens Home. ShowSection then takes a text fingerprint of all controls,
 * which HasSectionChanges compares against later. TryRead starts from a copy of _loadedSettings
 * and overwrites only the active section's fields after validating them; the Detect and Test scale
 * buttons reuse it before calling PlatformScaleService. The raised events carry no data, and going
 * back discards edits by reloading _loadedSettings.
 */
using ZentaVia.Models;
using ZentaVia.Services;
using System.Collections;
using System.ComponentModel;

namespace ZentaVia;

public partial class SettingsPanelView : ContentView
{
    /// <summary>
    /// Index-0 entry of the port picker for non-Bluetooth types. TryRead maps index 0 to an empty
    /// WindowsScalePort.
    /// </summary>
    private const string AutomaticScalePortLabel = "Automatico por VID/PID";
    /// <summary>
    /// Index-0 entry for BluetoothClassic. Because index 0 still maps to an empty port, leaving it
    /// selected makes TryRead fail for Bluetooth.
    /// </summary>
    private const string SelectBluetoothScalePortLabel = "Selecciona el COM Bluetooth SPP";
    private readonly PlatformScaleService _scaleService = new();
    /// <summary>
    /// Items of the Bluetooth device picker. It is replaced with a new list on load and on refresh,
    /// then reassigned as ItemsSource.
    /// </summary>
    private List<ScaleDeviceOption> _bluetoothScaleChoices = [];
    /// <summary>
    /// The settings last given to LoadSettings. TryRead starts from them so fields of other
    /// sections pass through unchanged, and GoBackAsync reloads them to drop edits.
    /// </summary>
    private AppWebviewSettings _loadedSettings = AppWebviewSettings.CreateDefault();
    /// <summary>
    /// Fingerprint taken by ShowSection. HasSectionChanges compares against it.
    /// </summary>
    private string _sectionBaseline = "";

    public SettingsPanelView()
    {
        // Sources are set here because SelectScaleConnectionType and SelectPickerValue search them
        // by index when LoadSettings runs.
        InitializeComponent();
        ScaleConnectionTypePicker.ItemsSource = ScaleConnectionTypeOptions;
        ScaleDataBitsPicker.ItemsSource = ScaleDataBitsOptions;
        ScaleStopBitsPicker.ItemsSource = ScaleStopBitsOptions;
        ScaleParityPicker.ItemsSource = ScaleParityOptions;
    }

    public SettingsSection ActiveSection { get; private set; } = SettingsSection.None;
    /// <summary>
    /// The fingerprint covers every control, so a change to any control since the last ShowSection
    /// counts, not only changes to the visible section.
    /// </summary>
    public bool HasSectionChanges => ActiveSection != SettingsSection.None && SectionFingerprint() != _sectionBaseline;
    public event EventHandler? SaveRequested;
    public event EventHandler? ReloadRequested;
    public event EventHandler? CloseRequested;
    public event EventHandler? OpenPrintersRequested;

    public void LoadSettings(AppWebviewSettings settings)
    {
        _loadedSettings = settings.Copy();
        UrlEntry.Text = settings.AppUrl;
        // The picker selection must exist before UpdateScaleConnectionVisibility, which reads the
        // picker and not the settings.
        SelectScaleConnectionType(settings.ScaleConnectionType);
        LoadWindowsScalePorts(settings.WindowsScalePort, settings.ScaleConnectionType);
        LoadStoredBluetoothScaleChoice(settings);
        ScaleVendorIdEntry.Text = settings.ScaleVendorId.ToString();
        ScaleProductIdEntry.Text = settings.ScaleProductId.ToString();
        ScaleBaudRateEntry.Text = settings.ScaleBaudRate.ToString();
        SelectPickerValue(ScaleDataBitsPicker, settings.ScaleDataBits.ToString());
        SelectPickerValue(ScaleStopBitsPicker, settings.ScaleStopBits.ToString());
        SelectPickerValue(ScaleParityPicker, settings.ScaleParity);
        IosPrinterUrlEntry.Text = settings.IosPrinterUrl;
        UpdateScaleConnectionVisibility();
        ShowScaleStatus("Presiona Detectar para comprobar la balanza configurada.", false);
        CurrentCompanyLabel.Text = string.IsNullOrEmpty(settings.AppUrl) ? "Configura la empresa para comenzar." : settings.AppUrl;
        IosSettingsButton.IsVisible = OperatingSystem.IsIOS();
        // Runs after every control is filled, so the baseline fingerprint matches the loaded
        // values and HasSectionChanges starts false.
        ShowSection(SettingsSection.Home);
        HideStatus();
    }

    public void FocusUrl()
    {
        ShowSection(SettingsSection.Company);
        // Queued on the dispatcher, so focus happens after this call returns and the Company
        // section has been made visible.
        Dispatcher.Dispatch(() => UrlEntry.Focus());
    }

    public void FocusPrinters()
    {
        Dispatcher.Dispatch(() => OpenPrintersButton.Focus());
    }

    /// <summary>
    /// Validates and copies only the active section's fields. Company and Ios return early; any
    /// other section, including Home, takes the scale path. On failure `settings` still holds the
    /// unchanged copy and `error` holds the message.
    /// </summary>
    public bool TryRead(out AppWebviewSettings settings, out string error)
    {
        settings = _loadedSettings.Copy();
        error = string.Empty;

        if (ActiveSection == SettingsSection.Company)
        {
            if (!AppWebviewSettings.TryNormalizeAppUrl(UrlEntry.Text, out var normalizedUrl))
            {
                error = "Ingresa el nombre de la empresa o una URL http/https válida.";
                return false;
            }

            settings.AppUrl = normalizedUrl;
            return true;
        }

        if (ActiveSection == SettingsSection.Ios)
        {
            settings.IosPrinterUrl = IosPrinterUrlEntry.Text?.Trim() ?? string.Empty;
            return true;
        }

        settings.ScaleConnectionType = GetSelectedScaleConnectionType();
        // Index 0 (placeholder label) and -1 (no selection) both become an empty port.
        settings.WindowsScalePort = WindowsScalePortPicker.SelectedIndex <= 0
            ? string.Empty
            : WindowsScalePortPicker.SelectedItem?.ToString() ?? string.Empty;
        // The device picker is read for both connection types, so a stored Bluetooth device is
        // kept even for USB.
        var selectedBluetoothDevice = ScaleBluetoothDevicePicker.SelectedItem as ScaleDeviceOption;
        settings.ScaleBluetoothDeviceAddress = selectedBluetoothDevice?.Id.Trim() ?? string.Empty;
        settings.ScaleBluetoothDeviceName = selectedBluetoothDevice?.DisplayName.Trim() ?? string.Empty;
        if (settings.ScaleConnectionType == ScaleConnectionType.BluetoothClassic &&
            string.IsNullOrWhiteSpace(settings.WindowsScalePort))
        {
            error = "Empareja la balanza Bluetooth en Windows y selecciona su puerto COM SPP.";
            return false;
        }

        // These start from the stored values. For non-USB types the && short-circuits, TryParse
        // never runs, and the stored IDs are written back unchanged.
        var vendorId = settings.ScaleVendorId;
        var productId = settings.ScaleProductId;
        if (settings.ScaleConnectionType == ScaleConnectionType.UsbSerial &&
            (!int.TryParse(ScaleVendorIdEntry.Text, out vendorId) || vendorId is <= 0 or > ushort.MaxValue))
        {
            error = "El Vendor ID de la balanza debe estar entre 1 y 65535.";
            return false;
        }

        if (settings.ScaleConnectionType == ScaleConnectionType.UsbSerial &&
            (!int.TryParse(ScaleProductIdEntry.Text, out productId) || productId is <= 0 or > ushort.MaxValue))
        {
            error = "El Product ID de la balanza debe estar entre 1 y 65535.";
            return false;
        }

        // Only for these two types are the entries read. Any other type keeps the stored serial
        // values.
        var isSerialScale = settings.ScaleConnectionType == ScaleConnectionType.UsbSerial ||
                            settings.ScaleConnectionType == ScaleConnectionType.BluetoothClassic;
        var baudRate = settings.ScaleBaudRate;
        var dataBits = settings.ScaleDataBits;
        var stopBits = settings.ScaleStopBits;
        var parity = settings.ScaleParity;
        if (isSerialScale)
        {
            // For example, "9600" passes, while "0", "-1" or an empty entry fails.
            if (!int.TryParse(ScaleBaudRateEntry.Text, out baudRate) || baudRate <= 0)
            {
                error = "La velocidad de la balanza debe ser mayor a cero.";
                return false;
            }

            // Items are strings such as "8". With no selection SelectedItem is null, so TryParse
            // fails and the user gets this message.
            if (!int.TryParse(ScaleDataBitsPicker.SelectedItem?.ToString(), out dataBits))
            {
                error = "Selecciona los bits de datos de la balanza.";
                return false;
            }

            if (!int.TryParse(ScaleStopBitsPicker.SelectedItem?.ToString(), out stopBits))
            {
                error = "Selecciona los bits de parada de la balanza.";
                return false;
            }

            parity = ScaleParityPicker.SelectedItem?.ToString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(parity))
            {
                error = "Selecciona la paridad de la balanza.";
                return false;
            }
        }

        settings.ScaleVendorId = vendorId;
        settings.ScaleProductId = productId;
        settings.ScaleBaudRate = baudRate;
        settings.ScaleDataBits = dataBits;
        settings.ScaleStopBits = stopBits;
        settings.ScaleParity = parity;
        // The scale path also takes the iOS printer entry, even though that field belongs to the
        // Ios section.
        settings.IosPrinterUrl = IosPrinterUrlEntry.Text?.Trim() ?? string.Empty;
        return true;
    }

    /// <summary>
    /// Normalizes the stored URL, not the entry text, so unsaved edits in the Company section are
    /// ignored.
    /// </summary>
    public bool TryGetCompanyUrl(out string url)
        => AppWebviewSettings.TryNormalizeAppUrl(_loadedSettings.AppUrl, out url);

    private void OnOpenPrintersClicked(object? sender, EventArgs e)
        => OpenPrintersRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Builds the list as placeholder, then ports reported by the service, then the saved port if
    /// it is missing. For example, with available COM3 and saved "com7" the list is [label, COM3,
    /// com7] and index 2 is selected. A saved "com3" matches COM3 case-insensitively instead.
    /// </summary>
    private void LoadWindowsScalePorts(string selectedPort, ScaleConnectionType connectionType)
    {
        var ports = new List<string>
        {
            connectionType == ScaleConnectionType.BluetoothClassic
                ? SelectBluetoothScalePortLabel
                : AutomaticScalePortLabel
        };
        ports.AddRange(_scaleService.GetAvailableWindowsPorts());

        if (!string.IsNullOrWhiteSpace(selectedPort) &&
            !ports.Contains(selectedPort, StringComparer.OrdinalIgnoreCase))
        {
            ports.Add(selectedPort);
        }

        WindowsScalePortPicker.ItemsSource = ports;
        // A blank saved port selects the placeholder. Otherwise the match is searched, with the
        // check below falling back to 0.
        WindowsScalePortPicker.SelectedIndex = string.IsNullOrWhiteSpace(selectedPort)
            ? 0
            : ports.FindIndex(port => string.Equals(port, selectedPort, StringComparison.OrdinalIgnoreCase));
        if (WindowsScalePortPicker.SelectedIndex < 0)
        {
            WindowsScalePortPicker.SelectedIndex = 0;
        }
    }

    private void SelectScaleConnectionType(ScaleConnectionType connectionType)
    {
        // An unknown value falls back to index 0, which is USB / Serial.
        var options = ScaleConnectionTypeOptions.Cast<ScaleConnectionChoice>().ToList();
        var index = options.FindIndex(choice => choice.Value == connectionType);
        ScaleConnectionTypePicker.SelectedIndex = index >= 0 ? index : 0;
    }

    /// <summary>
    /// With no selection this treats the type as UsbSerial, matching option 0.
    /// </summary>
    private ScaleConnectionType GetSelectedScaleConnectionType()
        => (ScaleConnectionTypePicker.SelectedItem as ScaleConnectionChoice)?.Value
            ?? ScaleConnectionType.UsbSerial;

    private void LoadStoredBluetoothScaleChoice(AppWebviewSettings settings)
    {
        // A new list is created rather than cleared. Until a refresh, only the saved device, if
        // any, is offered.
        _bluetoothScaleChoices = [];
        if (!string.IsNullOrWhiteSpace(settings.ScaleBluetoothDeviceAddress))
        {
            var displayName = string.IsNullOrWhiteSpace(settings.ScaleBluetoothDeviceName)
                ? settings.ScaleBluetoothDeviceAddress
                : settings.ScaleBluetoothDeviceName;
            _bluetoothScaleChoices.Add(new ScaleDeviceOption(
                settings.ScaleBluetoothDeviceAddress,
                displayName));
        }

        ScaleBluetoothDevicePicker.ItemsSource = _bluetoothScaleChoices;
        // -1 leaves the picker empty when no device address is stored.
        ScaleBluetoothDevicePicker.SelectedIndex = _bluetoothScaleChoices.Count > 0 ? 0 : -1;
    }

    private void UpdateScaleConnectionVisibility()
    {
        var connectionType = GetSelectedScaleConnectionType();
        // The port picker and serial parameters are shown for both types; only the VID/PID block
        // depends on the type, and the Bluetooth device block stays hidden.
        WindowsScalePortContainer.IsVisible = true;
        UsbScaleSettingsContainer.IsVisible =
            connectionType == ScaleConnectionType.UsbSerial;
        BluetoothScaleSettingsContainer.IsVisible = false;
        SerialScaleSettingsContainer.IsVisible = true;
        ScaleConnectionHelpLabel.Text = connectionType == ScaleConnectionType.BluetoothClassic
            ? "Empareja la balanza Bluetooth SPP en Windows y selecciona el puerto COM que creo el sistema."
            : "Selecciona cualquier puerto COM serial o usa deteccion automatica por VID/PID.";
    }

    private void OnScaleConnectionTypeChanged(object? sender, EventArgs e)
    {
        // Keeps the user's current port across a type change. If the placeholder is selected, it
        // falls back to the saved port. For example, with COM5 selected and a switch to Bluetooth,
        // the list is rebuilt with the Bluetooth label and COM5 is selected again.
        var selectedPort = WindowsScalePortPicker.SelectedIndex <= 0
            ? _loadedSettings.WindowsScalePort
            : WindowsScalePortPicker.SelectedItem?.ToString() ?? string.Empty;
        var connectionType = GetSelectedScaleConnectionType();
        LoadWindowsScalePorts(selectedPort, connectionType);
        UpdateScaleConnectionVisibility();
        const string bluetoothStatus = "Selecciona el puerto COM Bluetooth SPP y presiona Conectar y probar.";
        const string serialStatus = "Configura el puerto serial y presiona Conectar y probar.";
        ShowScaleStatus(connectionType == ScaleConnectionType.BluetoothClassic
            ? bluetoothStatus
            : serialStatus,
            false);
    }

    /// <summary>
    /// An async void event handler. Errors are caught inside RefreshBluetoothScaleDevicesAsync, so
    /// none escape here.
    /// </summary>
    private async void OnRefreshBluetoothScaleClicked(object? sender, EventArgs e)
    {
        await RefreshBluetoothScaleDevicesAsync();
    }

    private async Task RefreshBluetoothScaleDevicesAsync()
    {
        // Prefers the current selection and otherwise uses the saved address, so the choice can be
        // restored after the list is replaced.
        var selectedAddress = (ScaleBluetoothDevicePicker.SelectedItem as ScaleDeviceOption)?.Id ??
                              _loadedSettings.ScaleBluetoothDeviceAddress;

        // Disabled for the duration of the query so it cannot start twice; the finally block
        // re-enables it on every outcome.
        RefreshBluetoothScaleButton.IsEnabled = false;
        ShowScaleStatus("Consultando dispositivos Bluetooth emparejados...", false);

        try
        {
            // After 20 seconds the token cancels, and the resulting OperationCanceledException is
            // reported as a timeout below.
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var devices = await _scaleService.GetAvailableBluetoothDevicesAsync(cancellation.Token);
            // The spread builds a new list, so appending the unavailable entry does not touch the
            // service's collection.
            _bluetoothScaleChoices = [.. devices];

            // A remembered device absent from the results is appended with a "(no disponible)"
            // suffix, so a saved choice survives a refresh. For example, a saved address AA with
            // name "Balanza" becomes "Balanza (no disponible)".
            if (!string.IsNullOrWhiteSpace(selectedAddress) &&
                _bluetoothScaleChoices.All(device => !string.Equals(device.Id, selectedAddress, StringComparison.OrdinalIgnoreCase)))
            {
                var displayName = string.IsNullOrWhiteSpace(_loadedSettings.ScaleBluetoothDeviceName)
                    ? selectedAddress + " (no disponible)"
                    : _loadedSettings.ScaleBluetoothDeviceName + " (no disponible)";
                _bluetoothScaleChoices.Add(new ScaleDeviceOption(selectedAddress, displayName));
            }

            ScaleBluetoothDevicePicker.ItemsSource = _bluetoothScaleChoices;
            ScaleBluetoothDevicePicker.SelectedIndex = _bluetoothScaleChoices.FindIndex(device =>
                string.Equals(device.Id, selectedAddress, StringComparison.OrdinalIgnoreCase));
            // Falls back to the first device when nothing matched, for example when no address was
            // known.
            if (ScaleBluetoothDevicePicker.SelectedIndex < 0 && _bluetoothScaleChoices.Count > 0)
            {
                ScaleBluetoothDevicePicker.SelectedIndex = 0;
            }

            // Counts only devices returned by the service, not the appended entry, and shows
            // success only when at least one was found.
            ShowScaleStatus(devices.Count == 0
                ? "No se encontraron dispositivos Bluetooth emparejados. Empareja la balanza en Android y vuelve a actualizar."
                : $"Se encontraron {devices.Count} dispositivos Bluetooth emparejados.",
                devices.Count > 0);
        }
        catch (OperationCanceledException)
        {
            ShowScaleStatus("La consulta Bluetooth excedio el tiempo de espera.", false);
        }
        catch (Exception exception)
        {
            ShowScaleStatus(
                "No se pudieron consultar los dispositivos Bluetooth: " + exception.Message,
                false);
        }
        finally
        {
            RefreshBluetoothScaleButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The list order is relied on: index 0 is the fallback in SelectScaleConnectionType and
    /// matches the null case in GetSelectedScaleConnectionType.
    /// </summary>
    private static readonly IList ScaleConnectionTypeOptions = new List<ScaleConnectionChoice>
    {
        new ScaleConnectionChoice(ScaleConnectionType.UsbSerial, "USB / Serial"),
        new ScaleConnectionChoice(ScaleConnectionType.BluetoothClassic, "Bluetooth clasico (SPP)")
    };

    /// <summary>
    /// Kept as strings so SelectPickerValue matches via ToString and TryRead parses them with
    /// int.TryParse.
    /// </summary>
    private static readonly IList ScaleDataBitsOptions = new List<string> { "5", "6", "7", "8" };
    private static readonly IList ScaleStopBitsOptions = new List<string> { "1", "2" };
    private static readonly IList ScaleParityOptions = new List<string> { "None", "Odd", "Even", "Mark", "Space" };

    private sealed record ScaleConnectionChoice(ScaleConnectionType Value, string DisplayName)
    {
        /// <summary>
        /// The picker displays each item's ToString, so this supplies the visible text.
        /// </summary>
        public override string ToString() => DisplayName;
    }

    /// <summary>
    /// Matches the ToString of each item ignoring case, and selects index 0 when nothing matches.
    /// For example, stored data bits 9 would select "5" and parity "even" selects "Even".
    /// </summary>
    private static void SelectPickerValue(Picker picker, string value)
    {
        var items = picker.ItemsSource?.Cast<object>().Select(item => item?.ToString() ?? string.Empty).ToList()
            ?? [];
        var index = items.FindIndex(item => string.Equals(item, value, StringComparison.OrdinalIgnoreCase));
        picker.SelectedIndex = index >= 0 ? index : 0;
    }

    public void ShowStatus(string message)
    {
        SettingsStatusLabel.Text = message;
        SettingsStatusLabel.IsVisible = true;
    }

    public void HideStatus()
    {
        SettingsStatusLabel.Text = string.Empty;
        SettingsStatusLabel.IsVisible = false;
    }

    private void OnSaveClicked(object? sender, EventArgs e) => SaveRequested?.Invoke(this, EventArgs.Empty);

    private void OnReloadClicked(object? sender, EventArgs e) => ReloadRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// TryRead validates whatever section is active and, on failure, its message is shown in the
    /// scale status.
    /// </summary>
    private void OnDetectScaleClicked(object? sender, EventArgs e)
    {
        if (!TryRead(out var options, out var error))
        {
            ShowScaleStatus(error, false);
            return;
        }

        // A synchronous status query; only the Test button awaits the service.
        var result = _scaleService.GetDeviceStatus(options);
        ShowScaleStatus(result.ToDisplayText(), result.DeviceDetected);
    }

    /// <summary>
    /// Both scale buttons stay disabled until the test finishes, whatever the outcome.
    /// </summary>
    private async void OnTestScaleClicked(object? sender, EventArgs e)
    {
        if (!TryRead(out var options, out var error))
        {
            ShowScaleStatus(error, false);
            return;
        }

        DetectScaleButton.IsEnabled = false;
        TestScaleButton.IsEnabled = false;
        const string bluetoothMessage = "Abriendo el puerto COM Bluetooth SPP. Coloca un peso...";
        const string serialMessage = "Abriendo el puerto serial. Coloca un peso...";
        ShowScaleStatus(options.ScaleConnectionType == ScaleConnectionType.BluetoothClassic
            ? bluetoothMessage
            : serialMessage,
            false);

        // The 35-second limit covers opening the port and waiting for a weight; on expiry the
        // timeout message is shown.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(35));
        try
        {
            var result = await _scaleService.TestConnectionAsync(options, cancellation.Token);
            ShowScaleStatus(result.ToDisplayText(), result.Success);
        }
        catch (OperationCanceledException)
        {
            ShowScaleStatus("La prueba excedio el tiempo de espera.", false);
        }
        catch (Exception exception)
        {
            ShowScaleStatus("La prueba fallo: " + exception.Message, false);
        }
        finally
        {
            DetectScaleButton.IsEnabled = true;
            TestScaleButton.IsEnabled = true;
        }
    }

    private void ShowScaleStatus(string message, bool success)
    {
        ScaleStatusLabel.Text = message;
        // One color for success and another for every other outcome, including plain progress
        // messages.
        ScaleStatusLabel.TextColor = success ? Color.FromArgb("#166534") : Color.FromArgb("#9A3412");
    }

    /// <summary>
    /// Back first tries to leave the current section. CloseRequested is raised only when
    /// GoBackAsync reports there was no section to leave.
    /// </summary>
    private async void OnCloseClicked(object? sender, EventArgs e)
    {
        if (!await GoBackAsync())
            CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns false only when ActiveSection is None. Any other section, Home included, returns
    /// true after either keeping the user editing or reloading.
    /// </summary>
    public async Task<bool> GoBackAsync()
    {
        if (ActiveSection == SettingsSection.None)
            return false;

        // Asks only when something changed and a page is available; with no page, changes are
        // dropped without asking. Choosing "Seguir editando" returns true without reloading, so
        // the edits stay on screen.
        if (HasSectionChanges && Window?.Page is { } page &&
            !await page.DisplayAlert(
                "Cambios sin guardar",
                "¿Deseas descartar los cambios de esta configuración?",
                "Descartar cambios",
                "Seguir editando"))
        {
            return true;
        }

        // Reloading refills every control from the stored settings and shows Home, so unsaved
        // edits in all sections are dropped.
        LoadSettings(_loadedSettings);
        return true;
    }

    private void OnOpenCompanyClicked(object? sender, EventArgs e)
        => FocusUrl();

    private void OnOpenScaleClicked(object? sender, EventArgs e)
    {
        ShowSection(SettingsSection.Scale);
        Dispatcher.Dispatch(() => DetectScaleButton.Focus());
    }

    private void OnOpenIosClicked(object? sender, EventArgs e)
        => ShowSection(SettingsSection.Ios);

    private void ShowSection(SettingsSection section)
    {
        // Closes the keyboard before the visible section changes.
        SettingsKeyboard.Hide();
        ActiveSection = section;
        HomeMenu.IsVisible = section == SettingsSection.Home;
        CompanySettings.IsVisible = section == SettingsSection.Company;
        ScaleSettings.IsVisible = section == SettingsSection.Scale;
        IosSettings.IsVisible = section == SettingsSection.Ios;
        // Save shows for every section except None, Home included. Reload shows only on Home.
        SectionSaveButton.IsVisible = section != SettingsSection.None;
        ReloadButton.IsVisible = section == SettingsSection.Home;
        BackButton.Text = section == SettingsSection.None ? "Cerrar" : "Volver";
        SectionTitle.Text = section switch
        {
            SettingsSection.Company => "Empresa y conexión",
            SettingsSection.Scale => "Balanza",
            SettingsSection.Ios => "AirPrint",
            _ => "Configuración"
        };
        HideStatus();
        // Taken last, after the visibility changes, so the baseline reflects the controls as they
        // stand when the section opens.
        _sectionBaseline = SectionFingerprint();
    }

    /// <summary>
    /// Joins the values of all editable controls into one string. Picker items go through ToString
    /// and null values become empty text, for example "acme|||1|COM3||...". Any single difference
    /// makes HasSectionChanges true, including reselecting an equal-looking item at another index.
    /// </summary>
    private string SectionFingerprint()
    {
        const string separator = "|";
        return string.Join(separator,
            UrlEntry.Text,
            IosPrinterUrlEntry.Text,
            ScaleConnectionTypePicker.SelectedIndex,
            WindowsScalePortPicker.SelectedItem,
            ScaleBluetoothDevicePicker.SelectedItem,
            ScaleVendorIdEntry.Text,
            ScaleProductIdEntry.Text,
            ScaleBaudRateEntry.Text,
            ScaleDataBitsPicker.SelectedIndex,
            ScaleStopBitsPicker.SelectedIndex,
            ScaleParityPicker.SelectedIndex);
    }
}
