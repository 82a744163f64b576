/*
 * Lets a user edit printer settings held in a PrinterSettingsDraft: which printer is the default,
 * and which printer each destination code uses. Edits go into the draft, and the view raises
 * events for save, close, refresh and test requests. RefreshSummary rebuilds every picker after
 * each change, and the _updatingChoices flag stops those rebuilds from triggering the pickers' own
 * change handlers. A single popup overlay replaces the main content for the printer manager and
 * the add-destination form, using accept and back actions stored in fields. LoadSettings sets the
 * draft and rows; SetCatalog and MergeDestinations add to that state later, and SetBusy blocks
 * input while outside work runs.
 */
using ZentaVia.Models;
using ZentaVia.Services;
using Microsoft.Maui.Graphics;

namespace ZentaVia;

public partial class PrinterSettingsView
{
    /// <summary>
    /// Starts from default settings so every member can be used before LoadSettings is called.
    /// </summary>
    private PrinterSettingsDraft _draft = new(AppWebviewSettings.CreateDefault(), false);
    /// <summary>
    /// Holds one entry per destination row, in the same order the rows were added to
    /// DestinationRows, so RefreshSummary can update each row's picker.
    /// </summary>
    private readonly List<DestinationControls> _rows = [];
    /// <summary>
    /// True while RefreshSummary sets picker items and indexes, so picker change handlers ignore
    /// those changes instead of writing them back and calling RefreshSummary again.
    /// </summary>
    private bool _updatingChoices;
    /// <summary>
    /// Set by OpenPopup and cleared by HidePopup; the accept button and TryClosePopup call
    /// whichever is current.
    /// </summary>
    private Action? _popupAccept, _popupBack;

    public PrinterSettingsView()
    {
        InitializeComponent();
    }

    public event EventHandler? SaveRequested;
    public event EventHandler? CloseRequested;
    public event EventHandler? RefreshRequested;
    public event EventHandler<PrinterTestEventArgs>? TestRequested;
    public event EventHandler<PrinterTestEventArgs>? PreviewTestRequested;

    public bool HasChanges => _draft.HasChanges;
    /// <summary>
    /// Changed only through SetBusy; while true, test requests are ignored and TryClosePopup leaves
    /// the popup open.
    /// </summary>
    public bool IsBusy { get; private set; }

    public string CompanyUrl => _draft.Settings.AppUrl;

    /// <summary>
    /// Replaces the whole draft and rebuilds every row, so _rows and the visual children are
    /// cleared together to stay in step.
    /// </summary>
    public void LoadSettings(AppWebviewSettings settings)
    {
        _draft = new PrinterSettingsDraft(settings, false);
        HidePopup();
        CompanyLabel.Text = settings.AppUrl;
        StatusLabel.IsVisible = false;
        SetDestinationStatus("Destinos guardados en este equipo.");
        DestinationRows.Children.Clear();
        _rows.Clear();
        foreach (var destination in _draft.Destinations)
            AddDestinationControls(destination);
        RefreshSummary();
    }

    public bool TryRead(out AppWebviewSettings settings, out string error)
        => _draft.TryCreateSettings(out settings, out error);

    /// <summary>
    /// Adds controls only for destinations past the old count. For example, 3 before and 5 after
    /// the merge builds rows for the entries at indexes 3 and 4.
    /// </summary>
    public void MergeDestinations(AppWebviewSettings incoming)
    {
        var before = _draft.Destinations.Count;
        _draft.MergeDestinations(incoming);
        foreach (var destination in _draft.Destinations.Skip(before))
            AddDestinationControls(destination);
        RefreshSummary();
    }

    public void SetDestinationStatus(string message)
    {
        DestinationStatusLabel.Text = message;
    }

    /// <summary>
    /// On failure, only the message is shown and the draft's printer list stays as it was.
    /// </summary>
    public void SetCatalog(PrinterCatalogResult catalog)
    {
        if (!catalog.Success)
        {
            ShowStatus(catalog.Message, false);
            return;
        }

        _draft.SetWindowsCatalog(catalog.Printers);
        RefreshSummary();
    }

    public void SetBusy(bool busy)
    {
        IsBusy = busy;
        MainContent.IsEnabled = !busy;
        PopupContent.IsEnabled = !busy;
        PopupAccept.IsEnabled = !busy;
        PopupClose.IsEnabled = !busy;
    }

    /// <summary>
    /// Writes to the popup's label while the overlay is visible, so the message shows on the screen
    /// in front. An empty or whitespace message hides the label.
    /// </summary>
    public void ShowStatus(string message, bool success)
    {
        var label = PopupOverlay.IsVisible ? PopupStatus : StatusLabel;
        label.Text = message;
        label.TextColor = Color.FromArgb(success ? "#166534" : "#9A3412");
        label.IsVisible = !string.IsNullOrWhiteSpace(message);
    }

    public void ShowTestResult(string printerId, string message, bool success)
    {
        ShowStatus(_draft.DisplayName(printerId) + ": " + message, success);
    }

    public void FocusFirstAction()
    {
        // Dispatch queues the focus call to run later on the UI thread, not during the current
        // call.
        Dispatcher.Dispatch(() =>
        {
            if (AddPrinterButton.IsVisible)
                AddPrinterButton.Focus();
            else
                RefreshButton.Focus();
        });
    }

    /// <summary>
    /// Rebuilds the default picker and every row picker from the draft. In each list, the first
    /// choice has an empty id, meaning "use the default".
    /// </summary>
    private void RefreshSummary()
    {
        // Runs before the lists are built, so any printer this call chooses is already in the
        // draft when the pickers read it.
        _draft.SelectSolePrinter();
        _updatingChoices = true;
        try
        {
            var saved = _draft.Settings.ComandaDefaultPrinterName;
            var choices = new List<PrinterChoice> { new("", _draft.IsAndroid ? "Selecciona una impresora" : "Usar predeterminada de Windows") };
            choices.AddRange(_draft.AvailablePrinters.Select(p => new PrinterChoice(p.Name, p.DisplayName)));
            // Keeps a saved printer that is no longer available selectable under its display name.
            // Without this, the picker would show nothing selected.
            AddMissingChoice(choices, saved);
            UpdatePicker(DefaultPicker, choices, saved);
            DefaultLabel.Text = string.IsNullOrEmpty(saved)
                ? _draft.IsAndroid ? "Se seleccionará automáticamente la primera impresora válida." : "Windows: " + _draft.DisplayName(_draft.EffectiveDefault)
                : "Predeterminada de Lanrera: " + _draft.DisplayName(saved);

            foreach (var row in _rows)
            {
                var rowChoices = new List<PrinterChoice> { new("", "Usar predeterminada — " + _draft.DisplayName(_draft.EffectiveDefault)) };
                rowChoices.AddRange(_draft.AvailablePrinters.Select(p => new PrinterChoice(p.Name, p.DisplayName)));
                AddMissingChoice(rowChoices, row.Draft.PrinterName);
                UpdatePicker(row.Picker, rowChoices, row.Draft.PrinterName);
            }
        }
        finally
        {
            // Cleared in finally so a failure while building lists cannot leave the pickers
            // ignoring user changes for good.
            _updatingChoices = false;
        }

        EmptyDestinationsLabel.IsVisible = _rows.Count == 0;
        PendingLabel.Text = HasChanges ? "Cambios sin guardar" : "Sin cambios pendientes";
    }

    /// <summary>
    /// Skips an empty id because the "use default" entry already covers it. The match ignores case,
    /// so a saved "cocina" matches an available "Cocina" and is not added again.
    /// </summary>
    private void AddMissingChoice(List<PrinterChoice> choices, string id)
    {
        if (id.Length > 0 && !choices.Any(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase)))
            choices.Add(new PrinterChoice(id, _draft.DisplayName(id)));
    }

    /// <summary>
    /// Records compare by value, so an unchanged list keeps the current ItemsSource instead of
    /// replacing it. If the id is not found, FindIndex gives -1 and nothing is selected.
    /// </summary>
    private static void UpdatePicker(Picker picker, List<PrinterChoice> choices, string id)
    {
        if (picker.ItemsSource is null || !picker.ItemsSource.Cast<PrinterChoice>().SequenceEqual(choices))
            picker.ItemsSource = choices;
        picker.SelectedIndex = choices.FindIndex(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    private void OnDefaultChanged(object? sender, EventArgs e)
    {
        if (_updatingChoices || DefaultPicker.SelectedItem is not PrinterChoice choice) return;
        _draft.Settings.ComandaDefaultPrinterName = choice.Id;
        RefreshSummary();
    }

    private void AddDestinationControls(PrinterDestinationDraft destination)
    {
        // Each destination gets its own picker, and the lambda below captures this draft object,
        // so a selection is written straight to it.
        var picker = new Picker { Title = "Impresora para " + destination.Code, FontSize = 13 };
        // Two columns split the width about 38 to 62 between the code label and the picker.
        var row = new Grid { ColumnDefinitions = { new ColumnDefinition(new GridLength(0.38, GridUnitType.Star)), new ColumnDefinition(new GridLength(0.62, GridUnitType.Star)) }, ColumnSpacing = 8 };
        row.Add(new Label { Text = destination.Code, FontSize = 14, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.WordWrap });
        row.Add(picker, 1, 0);
        _rows.Add(new DestinationControls(destination, picker));
        picker.SelectedIndexChanged += (_, _) =>
        {
            if (_updatingChoices || picker.SelectedItem is not PrinterChoice choice) return;
            destination.PrinterName = choice.Id;
            RefreshSummary();
        };
        DestinationRows.Children.Add(CardBorder(row));
    }

    private void OnManagePrintersClicked(object? sender, EventArgs e)
    {
        ShowPrinterManager();
    }

    /// <summary>
    /// Lists the available printers plus any printer id used by a destination or as the saved
    /// default that is missing from that list. Missing ones are added as non-system-default options
    /// so they can still be inspected and tested.
    /// </summary>
    private void ShowPrinterManager()
    {
        OpenPopup("Administrar impresoras");
        var printers = _draft.AvailablePrinters.ToList();
        foreach (var id in _draft.Destinations.Select(d => d.PrinterName).Append(_draft.Settings.ComandaDefaultPrinterName)
                     .Where(id => id.Length > 0)
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!printers.Any(p => string.Equals(p.Name, id, StringComparison.OrdinalIgnoreCase)))
                printers.Add(new PrinterOption(id, _draft.DisplayName(id), false));
        }

        // Shows a hint only when nothing at all is listed; the loop below then adds no cards.
        if (printers.Count == 0)
        {
            PopupContent.Children.Add(new Label
            {
                Text = _draft.IsAndroid
                    ? "Agrega una impresora para comenzar."
                    : "Instala las impresoras en Windows y pulsa Actualizar.",
            });
        }

        foreach (var printer in printers)
        {
            var id = printer.Name;
            var card = new VerticalStackLayout { Spacing = 6 };
            card.Children.Add(new Label { Text = _draft.DisplayName(id), FontSize = 17, FontAttributes = FontAttributes.Bold });
            // Printers with a matching profile show their connection details; the others are
            // described as Windows printers.
            var profile = _draft.Settings.AndroidPrinters.FirstOrDefault(p => p.Id == id);
            card.Children.Add(new Label
            {
                Text = profile is null
                    ? printer.IsSystemDefault ? "Predeterminada de Windows" : "Impresora de Windows"
                    : $"{ConnectionLabel(profile.Connection)} · {profile.Address} · {profile.PaperWidthMm} mm · Corte: {(profile.CutPaper ? "sí" : "no")}",
                FontSize = 12,
            });
            // A destination with an empty printer name counts as using the effective default, so
            // it is listed under that printer's card.
            var destinations = _draft.Destinations
                .Where(d => string.Equals(d.PrinterName.Length == 0 ? _draft.EffectiveDefault : d.PrinterName, id, StringComparison.OrdinalIgnoreCase))
                .Select(d => d.Code)
                .ToArray();
            card.Children.Add(new Label
            {
                Text = "Destinos: " + (destinations.Length == 0 ? "ninguno" : string.Join(" · ", destinations)),
                FontSize = 12,
            });
            var actions = new HorizontalStackLayout { Spacing = 8 };
            actions.Children.Add(ActionButton("Probar", () => RequestTest(id)));
            // Runs the same busy check and CanTest check as RequestTest, but raises
            // PreviewTestRequested instead.
            actions.Children.Add(ActionButton("Probar con vista previa", () =>
            {
                if (IsBusy) return;
                if (!_draft.CanTest(id, out var error))
                {
                    ShowTestResult(id, error, false);
                    return;
                }

                PreviewTestRequested?.Invoke(this, new PrinterTestEventArgs(id, _draft.Settings.Copy()));
            }, "#475569"));
            card.Children.Add(actions);
            PopupContent.Children.Add(CardBorder(card));
        }

    }
    /// <summary>
    /// Checks the draft before raising TestRequested, so a printer that cannot be tested gets an
    /// error message and no event is raised.
    /// </summary>
    private void RequestTest(string id)
    {
        if (IsBusy) return;
        if (!_draft.CanTest(id, out var error))
        {
            ShowTestResult(id, error, false);
            return;
        }

        TestRequested?.Invoke(this, new PrinterTestEventArgs(id, _draft.Settings.Copy()));
    }


    private void OnAddPrinterClicked(object? sender, EventArgs e)
    {
    }

    private void OnAddDestinationClicked(object? sender, EventArgs e)
    {
        var code = new Entry { Placeholder = "Código existente en Lanrera" };
        OpenPopup("Agregar destino existente", () =>
        {
            // Codes are normalized before the empty check and the duplicate check, so two codes
            // that normalize to the same value count as the same destination.
            var value = PrinterSettingsDraft.Normalize(code.Text);
            if (value.Length == 0) { ShowStatus("Escribe el código del destino.", false); return; }
            if (_draft.Destinations.Any(d => PrinterSettingsDraft.Normalize(d.Code) == value))
            {
                ShowStatus("Este destino ya está en la lista.", false);
                return;
            }

            // A new destination starts with an empty printer name, which means it uses the
            // default.
            var destination = new PrinterDestinationDraft(value, "");
            _draft.Destinations.Add(destination);
            AddDestinationControls(destination);
            HidePopup();
            RefreshSummary();
        });
        PopupContent.Children.Add(new Label
        {
            Text = "Utiliza el mismo código registrado en el negocio. Esta opción no crea destinos en Lanrera.",
            FontSize = 13,
        });
        PopupContent.Children.Add(code);
        Dispatcher.Dispatch(() => code.Focus());
    }

    /// <summary>
    /// Without an accept action, the accept button and save hint are hidden and the close button
    /// reads "Volver" instead of "Cancelar".
    /// </summary>
    private void OpenPopup(string title, Action? accept = null, Action? back = null)
    {
        SettingsKeyboard.Hide();
        _popupAccept = accept;
        _popupBack = back;
        PopupTitle.Text = title;
        PopupContent.Children.Clear();
        PopupStatus.IsVisible = false;
        PopupAccept.IsVisible = accept is not null;
        PopupSaveHint.IsVisible = accept is not null;
        PopupClose.Text = accept is null ? "Volver" : "Cancelar";
        MainContent.IsVisible = false;
        PopupOverlay.IsVisible = true;
    }

    private void HidePopup()
    {
        SettingsKeyboard.Hide();
        PopupOverlay.IsVisible = false;
        MainContent.IsVisible = true;
        PopupContent.Children.Clear();
        _popupAccept = null;
        _popupBack = null;
    }

    /// <summary>
    /// Returns true whenever the overlay is visible, even while busy and the popup stays open. The
    /// back action is read before HidePopup because HidePopup clears it.
    /// </summary>
    public bool TryClosePopup()
    {
        if (!PopupOverlay.IsVisible) return false;
        if (!IsBusy)
        {
            var back = _popupBack;
            HidePopup();
            back?.Invoke();
        }

        return true;
    }

    private void OnPopupAcceptClicked(object? sender, EventArgs e) => _popupAccept?.Invoke();

    private void OnPopupCloseClicked(object? sender, EventArgs e) => TryClosePopup();

    private void OnRefreshClicked(object? sender, EventArgs e) => RefreshRequested?.Invoke(this, EventArgs.Empty);
    private void OnSaveClicked(object? sender, EventArgs e) => SaveRequested?.Invoke(this, EventArgs.Empty);
    private void OnCloseClicked(object? sender, EventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Any connection value not listed, including an unset one, falls back to a "not configured"
    /// label.
    /// </summary>
    private static string ConnectionLabel(AndroidPrinterConnection connection)
        => connection switch
        {
            AndroidPrinterConnection.NetworkTcp => "Red TCP/IP",
            AndroidPrinterConnection.Bluetooth => "Bluetooth",
            AndroidPrinterConnection.Usb => "USB OTG",
            _ => "Conexión sin configurar",
        };

    /// <summary>
    /// Buttons without a given colour use the purple default.
    /// </summary>
    private static Button ActionButton(string text, Action action, string color = "#512BD4")
    {
        var button = new Button { Text = text, BackgroundColor = Color.FromArgb(color) };
        button.Clicked += (_, _) => action();
        return button;
    }

    private static Border CardBorder(View content) => new()
    {
        Content = content,
        BackgroundColor = Colors.White,
        Stroke = Color.FromArgb("#CBD5E1"),
        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
        Padding = 10,
    };

    /// <summary>
    /// The picker shows ToString, so each entry displays its label. Record equality on Id and Label
    /// is what lets UpdatePicker detect an unchanged list.
    /// </summary>
    private sealed record PrinterChoice(string Id, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Pairs a destination draft with the picker that edits it.
    /// </summary>
    private sealed record DestinationControls(PrinterDestinationDraft Draft, Picker Picker);
}
