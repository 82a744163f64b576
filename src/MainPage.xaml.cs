/*
 * Hosts a web app inside a MAUI WebView and connects it to native printing, scale reading and two
 * settings overlays. CreateBridgeScript builds a JavaScript bridge that is injected after each
 * successful navigation and, on WebView2, also registered for every new document. Page messages
 * arrive either as WebView2 web messages or as navigations to the custom scheme. They are checked
 * against the configured app origin and then dispatched by HandleBridgePayloadAsync according to
 * their "type". Print, scale and destination requests are matched by requestId, and results go
 * back through a __complete script call. PDF jobs print through a hidden WebView that is separate
 * from the visible page.
 */
using ZentaVia.Models;
using ZentaVia.Services;
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Maui.Controls;
using System.Threading.Tasks;
using System.Text.Json;

namespace ZentaVia;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Created on the first successful OnOpenPrinterSettings and kept afterwards. Its IsBusy flag
    /// stops refresh, test, preview, save and close from overlapping.
    /// </summary>
    private PrinterSettingsView? _printerSettingsPanel;
    /// <summary>
    /// Set while the discard confirmation is open, so a second close request during that await
    /// returns at once.
    /// </summary>
    private bool _confirmingPrinterClose;
    /// <summary>
    /// Id of the destination refresh in flight. CompleteDestinationRefresh ignores any reply
    /// carrying another id, and the finally block of RefreshPrinterSettingsAsync clears it, so late
    /// replies are dropped.
    /// </summary>
    private string? _destinationRequestId;
    /// <summary>
    /// Completed by CompleteDestinationRefresh when the page answers, and awaited with a timeout by
    /// RefreshPrinterSettingsAsync.
    /// </summary>
    private TaskCompletionSource<DestinationRefreshResult>? _destinationRefresh;
    /// <summary>
    /// Web defaults write camelCase property names, which the page-side __complete handlers receive
    /// as plain objects.
    /// </summary>
    private static readonly JsonSerializerOptions BridgeJsonOptions = new(JsonSerializerDefaults.Web);
    private const string BridgeScheme = "lanreraapp";
    private readonly AppWebviewSettingsService _settingsService = new();
    private readonly PlatformPrintService _printService = new();
    private readonly PlatformScaleService _scaleService = new();
    /// <summary>
    /// The visible page WebView. It stays null until LoadLanrera or TestPrinterAsync calls
    /// EnsureBrowserView, and PrintAsync refuses every job while it is null.
    /// </summary>
    private View? _browserView;
    private SettingsPanelView? _settingsPanel;
    /// <summary>
    /// Replaced by LoadSettings and OnSettingsSaveRequested. The printer panel edits a copy, and
    /// only OnPrinterSettingsSave copies printing values back into it.
    /// </summary>
    private AppWebviewSettings _settings = AppWebviewSettings.CreateDefault();
    /// <summary>
    /// Last URL taken as shown in the page. HandleBridgeMessageAsync uses it for the origin check,
    /// and TryCreateCurrentUri passes it to print requests.
    /// </summary>
    private string _currentUrl = string.Empty;
    /// <summary>
    /// Hidden WebView used for PDF jobs, created on the first PDF print by
    /// GetPrintBrowserViewAsync.
    /// </summary>
    private WebView? _windowsPrintWebView;
    /// <summary>
    /// Native controls already subscribed to WebMessageReceived. HashSet.Add returns false for a
    /// repeat, so repeated HandlerChanged calls never attach the handler twice.
    /// </summary>
    private readonly HashSet<Microsoft.UI.Xaml.Controls.WebView2> _configuredWindowsWebViews = [];

    /// <summary>
    /// Shows the generated test PDF on a modal page with its own viewer and lets the user open the
    /// browser print dialog for it. SetBusy(false) in the finally block runs once the modal is
    /// pushed and its source is set, so the panel is no longer busy while the preview is still
    /// open.
    /// </summary>
    private async Task PreviewPrinterTestAsync(PrinterTestEventArgs args)
    {
        if (_printerSettingsPanel is null || _printerSettingsPanel.IsBusy)
        {
            return;
        }

        _printerSettingsPanel.SetBusy(true);
        try
        {
            var testDocument = new PrintRequest
            {
                Base64Pdf = Convert.ToBase64String(CreatePrinterTestPdf()),
                FileName = "Lanrera-prueba-vista-previa.pdf",
                IsPdf = true
            };
            // Writes the PDF to the cache directory and returns its file URI, which the viewer
            // loads below.
            var pdfUrl = await SaveBase64PdfAsync(testDocument);
            // Uma instância independente: evita disputar com o WebView oculto usado na impressão real.
            var viewer = new WebView();
            var message = new Label
            {
                Text = $"Comprueba que el PDF se vea completo. Luego pulsa Imprimir y selecciona {args.PrinterName} en el diálogo. Esta prueba no cambia la impresora predeterminada.",
                TextColor = Colors.Black
            };
            // Stays disabled until the viewer reports a successful navigation, so the dialog
            // cannot be opened over an empty viewer.
            var print = new Button { Text = "Imprimir…", IsEnabled = false };
            var close = new Button { Text = "Volver" };
            var footer = new HorizontalStackLayout
            {
                Spacing = 12, Children = { print, close }
            };
            var layout = new Grid
            {
                Padding = 12, RowSpacing = 10,
                RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) }
            };
            layout.Add(message, 0, 0);
            layout.Add(viewer, 0, 1);
            layout.Add(footer, 0, 2);
            var previewPage = new ContentPage { Title = "Prueba de PDF original", BackgroundColor = Colors.White, Content = layout };

            viewer.Navigated += (_, e) =>
            {
                // A failed load leaves printing disabled and replaces the instructions with an
                // error message.
                print.IsEnabled = e.Result == WebNavigationResult.Success;
                if (!print.IsEnabled)
                {
                    message.Text = "No se pudo abrir el PDF de prueba. Vuelve e informa este resultado.";
                }
            };
            print.Clicked += (_, _) =>
            {
                try
                {
                    // The platform view is a WebView2 only on Windows with the handler attached
                    // and its core created; otherwise the throw turns into the message below.
                    if (viewer.Handler?.PlatformView is not Microsoft.UI.Xaml.Controls.WebView2 native || native.CoreWebView2 is null)
                    {
                        throw new InvalidOperationException("El visor todavía no está disponible.");
                    }

                    // The Browser kind opens the WebView2 print preview for the loaded PDF rather
                    // than sending to a printer directly, so the user picks the printer there.
                    native.CoreWebView2.ShowPrintUI(Microsoft.Web.WebView2.Core.CoreWebView2PrintDialogKind.Browser);
                }
                catch (Exception ex)
                {
                    message.Text = "No se pudo abrir el diálogo: " + ex.Message;
                }
            };
            close.Clicked += async (_, _) =>
            {
                // Disabled first so a quick second tap cannot pop the modal twice.
                close.IsEnabled = false;
                await Navigation.PopModalAsync();
            };

            // Source is assigned only after the page is pushed, so the Navigated handler above is
            // already attached when the load finishes.
            await Navigation.PushModalAsync(previewPage);
            viewer.Source = pdfUrl;
        }
        catch (Exception ex)
        {
            // Covers failures while writing the file or pushing the page; handler errors after
            // that are shown in the preview's own message.
            _printerSettingsPanel.ShowTestResult(args.PrinterName, "No se pudo abrir la prueba: " + ex.Message, false);
        }
        finally
        {
            _printerSettingsPanel.SetBusy(false);
        }
    }

    /// <summary>
    /// Opens the printer panel for the company URL currently entered in the general panel, even
    /// before that URL is saved.
    /// </summary>
    private void OnOpenPrinterSettings(object? sender, EventArgs e)
    {
        // Without a usable company URL the printer panel is not created or shown.
        if (_settingsPanel is null || !_settingsPanel.TryGetCompanyUrl(out var companyUrl))
        {
            // FocusUrl opens the company section, which clears the status, so it goes first.
            _settingsPanel?.FocusUrl();
            _settingsPanel?.ShowStatus("Indica la empresa o su URL antes de configurar las impresoras.");
            return;
        }

        if (_printerSettingsPanel is null)
        {
            // ZIndex 110 places it above the general settings panel, which uses 100. Handlers are
            // attached here only, because the panel is created once.
            _printerSettingsPanel = new PrinterSettingsView { ZIndex = 110 };
            _printerSettingsPanel.SaveRequested += OnPrinterSettingsSave;
            _printerSettingsPanel.CloseRequested += async (_, _) => await ClosePrinterSettingsAsync();
            _printerSettingsPanel.RefreshRequested += async (_, _) => await RefreshPrinterSettingsAsync();
            _printerSettingsPanel.TestRequested += async (_, args) => await TestPrinterAsync(args);
            _printerSettingsPanel.PreviewTestRequested += async (_, args) => await PreviewPrinterTestAsync(args);
            RootGrid.Children.Add(_printerSettingsPanel);
        }

        // Parte da configuração atual e troca apenas a URL para conservar impressora, margens e destinos salvos.
        var initial = _settings.Copy();
        // Only the URL is overridden on the copy, so the running _settings stay untouched until a
        // save.
        initial.AppUrl = companyUrl;
        // The stored comanda routing is applied to the copy before the panel loads it, so saved
        // destination assignments appear in the form.
        _settingsService.ApplyStoredComandaRouting(initial);
        _printerSettingsPanel.LoadSettings(initial);
        _settingsPanel.IsVisible = false;
        _printerSettingsPanel.IsVisible = true;
        _printerSettingsPanel.FocusFirstAction();
        // Started without awaiting. RefreshPrinterSettingsAsync makes its own busy check and
        // reports through the panel status.
        _ = RefreshPrinterSettingsAsync();
    }

    /// <summary>
    /// Persists the printer form. It changes the running settings only when the form's company
    /// matches the active one.
    /// </summary>
    private void OnPrinterSettingsSave(object? sender, EventArgs e)
    {
        if (_printerSettingsPanel is null || _printerSettingsPanel.IsBusy)
        {
            return;
        }

        // Validation errors stay on the printer panel and nothing is saved.
        if (!_printerSettingsPanel.TryRead(out var settings, out var error))
        {
            _printerSettingsPanel.ShowStatus(error, false);
            return;
        }

        try
        {
            // The save happens even for another company, so its configuration is stored for later
            // but not applied now.
            _settingsService.SavePrinterSettings(settings);
            if (PrinterSettingsDraft.SameCompany(settings.AppUrl, _settings.AppUrl))
            {
                // Só aplica ao app em execução quando a empresa ativa é a mesma da configuração lida/gravada.
                PrinterSettingsDraft.CopyPrinting(settings, _settings);
                // WindowsPrinterName follows the default comanda printer, the same rule
                // OnSettingsSaveRequested applies.
                _settings.WindowsPrinterName = settings.ComandaDefaultPrinterName;
            }
            // Switches panels before writing the status, so the confirmation appears on the
            // general panel that is now visible.
            ReturnToGeneralSettings();
            _settingsPanel?.ShowStatus("Configuración de impresoras guardada.");
        }
        catch (Exception ex)
        {
            // On failure the printer panel stays open with the error, and _settings may already
            // hold the copied printing values if only the save threw.
            _printerSettingsPanel.ShowStatus("No se pudo guardar: " + ex.Message, false);
        }
    }

    /// <summary>
    /// Closes the printer panel. An open popup is closed first, and unsaved changes are confirmed
    /// before leaving.
    /// </summary>
    private async Task ClosePrinterSettingsAsync()
    {
        if (_printerSettingsPanel is null || _printerSettingsPanel.IsBusy || _confirmingPrinterClose)
        {
            return;
        }

        // Fechar um seletor/handle não confirma o salvamento da página.
        if (_printerSettingsPanel.TryClosePopup())
        {
            return;
        }

        // Evita duas caixas de confirmação acumuladas em toques rápidos no cabeçalho/hardware back.
        _confirmingPrinterClose = true;
        try
        {
            // With no changes, discard is true without a dialog. Otherwise DisplayAlert returns
            // true only for "Descartar cambios".
            var discard = !_printerSettingsPanel.HasChanges || await DisplayAlert(
                "Cambios sin guardar",
                "Hay cambios en las impresoras. ¿Deseas descartarlos?",
                "Descartar cambios",
                "Seguir editando");
            if (!discard)
            {
                return;
            }

            // Discarding just hides the panel; the form keeps its edits until the next
            // LoadSettings call replaces them.
            ReturnToGeneralSettings();
        }
        finally
        {
            _confirmingPrinterClose = false;
        }
    }

    /// <summary>
    /// Hides the printer panel and shows the general panel focused on its printers section. Both
    /// panels are kept for reuse.
    /// </summary>
    private void ReturnToGeneralSettings()
    {
        if (_printerSettingsPanel is not null)
        {
            _printerSettingsPanel.IsVisible = false;
        }

        if (_settingsPanel is not null)
        {
            _settingsPanel.IsVisible = true;
            _settingsPanel.FocusPrinters();
        }
    }

    /// <summary>
    /// Completes the pending destination refresh from a comandaDestinationsResult message. Only a
    /// payload object whose requestId equals the current _destinationRequestId is accepted.
    /// </summary>
    private void CompleteDestinationRefresh(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object ||
            !payload.TryGetProperty("requestId", out var id) ||
            id.GetString() != _destinationRequestId)
        {
            return;
        }

        // Only a JSON true counts as success; a missing flag or the string "true" is a failure.
        var success = payload.TryGetProperty("success", out var state) &&
                      state.ValueKind == JsonValueKind.True;
        // Non-string items are dropped. For example ["Cocina", 3, "Bar"] becomes ["Cocina",
        // "Bar"], and a missing or non-array "destinos" gives an empty array.
        var destinations = payload.TryGetProperty("destinos", out var values) &&
                           values.ValueKind == JsonValueKind.Array
            ? values.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => item.GetString() ?? string.Empty)
                .ToArray()
            : [];
        var message = payload.TryGetProperty("message", out var messageElement) &&
                      messageElement.ValueKind == JsonValueKind.String
            ? messageElement.GetString() ?? string.Empty
            : string.Empty;
        // TrySetResult does nothing when the source is null or already completed, so a duplicate
        // reply is harmless.
        _destinationRefresh?.TrySetResult(new DestinationRefreshResult(success, destinations, message));
    }

    /// <summary>
    /// Refreshes the printer catalog from the platform, then asks the loaded page for its comanda
    /// destinations through the bridge and merges them into the panel. Existing destinations stay
    /// on screen when any step fails.
    /// </summary>
    private async Task RefreshPrinterSettingsAsync()
    {
        var panel = _printerSettingsPanel;
        if (panel is null || panel.IsBusy)
        {
            return;
        }

        panel.SetBusy(true);
        panel.SetDestinationStatus("Consultando los destinos de Lanrera…");
        // Valida no fim do carregamento se o usuário não trocou a URL no formulário enquanto aguardava.
        var requestCompanyUrl = panel.CompanyUrl;
        try
        {
            // Limits the printer catalog query to 15 seconds.
            using var catalogCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var catalog = await _printService.GetAvailablePrintersAsync(catalogCancellation.Token);
            panel.SetCatalog(catalog);

            // The destinations come from the open page, so the form's company must be the one
            // currently loaded.
            if (_browserView is null ||
                !PrinterSettingsDraft.SameCompany(requestCompanyUrl, _settings.AppUrl))
            {
                throw new InvalidOperationException("Abre la empresa en Lanrera y vuelve a actualizar.");
            }

            // A fresh id per refresh lets CompleteDestinationRefresh reject replies to earlier
            // refreshes.
            _destinationRequestId = Guid.NewGuid().ToString("N");
            // RunContinuationsAsynchronously keeps the rest of this method from running inline
            // inside the bridge handler that calls TrySetResult.
            _destinationRefresh = new TaskCompletionSource<DestinationRefreshResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // When the view is not a WebView, no request is sent and the wait below ends in a
            // timeout.
            if (_browserView is WebView companyView)
            {
                // Le a lista exata salva pelo navegador, sem depender de outra área do app.
                await companyView.EvaluateJavaScriptAsync(
                    "window.LanreraPrint && window.LanreraPrint.requestComandaDestinations(" +
                    JsonSerializer.Serialize(_destinationRequestId) + ");");
            }

            // WaitAsync throws TimeoutException after 18 seconds, which the catch block below
            // turns into the no-response message.
            var result = await _destinationRefresh.Task.WaitAsync(TimeSpan.FromSeconds(18));
            if (!result.Success)
            {
                // A page-side failure carries its own message, such as the prompt to open the
                // session.
                throw new InvalidOperationException(result.Message);
            }

            // The form's company may have changed during the await; in that case the result is
            // dropped without saving or merging.
            if (!PrinterSettingsDraft.SameCompany(panel.CompanyUrl, _settings.AppUrl))
            {
                return;
            }

            // Stored under the running settings, then merged so saved printer assignments for
            // known destinations are kept.
            _settingsService.SaveComandaDestinations(_settings, result.Destinations);
            panel.MergeDestinations(_settings);
            panel.SetDestinationStatus($"Destinos actualizados de Lanrera: {result.Destinations.Length}. Se conservan las asignaciones guardadas.");
        }
        catch (Exception ex)
        {
            // Every failure keeps the previously saved destinations and only explains why they
            // were not updated.
            panel.SetDestinationStatus("Se muestran los últimos destinos guardados. " +
                (ex is TimeoutException
                    ? "No hubo respuesta de Lanrera; revisa la conexión y vuelve a actualizar."
                    : ex.Message));
        }
        finally
        {
            // Cleared so any reply arriving after this point fails the id check in
            // CompleteDestinationRefresh.
            _destinationRequestId = null;
            _destinationRefresh = null;
            panel.SetBusy(false);
        }
    }
    /// <summary>
    /// Sends the generated test PDF straight to the chosen printer using the panel's unsaved
    /// settings, after confirming the printer is still listed.
    /// </summary>
    private async Task TestPrinterAsync(PrinterTestEventArgs args)
    {
        if (_printerSettingsPanel is null || _printerSettingsPanel.IsBusy)
        {
            return;
        }

        _printerSettingsPanel.SetBusy(true);
        _printerSettingsPanel.ShowStatus("Enviando prueba a la impresora seleccionada…", true);
        try
        {
            using var catalogCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var catalog = await _printService.GetAvailablePrintersAsync(catalogCancellation.Token);
            // The name match ignores case. A failed catalog query is reported the same way as a
            // missing printer.
            if (!catalog.Success || !catalog.Printers.Any(p => string.Equals(
                p.Name, args.PrinterName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("La impresora seleccionada ya no está disponible. Actualiza la lista.");
            }

            // The page size matches the test PDF's MediaBox: 226.77 / 72 ≈ 3.15 in (80 mm) wide
            // and 280 / 72 ≈ 3.89 in high. A new UniqueKey gives every test its own job key.
            var request = new PrintRequest
            {
                Base64Pdf = Convert.ToBase64String(CreatePrinterTestPdf()),
                FileName = "Lanrera-prueba-impresora.pdf",
                JobName = "Lanrera - prueba de impresora",
                IsPdf = true,
                IsAutomaticComanda = true,
                PdfPageWidthInches = 226.77 / 72,
                PdfPageHeightInches = 280.0 / 72,
                PreferredPrinterName = args.PrinterName,
                UniqueKey = $"test:{Guid.NewGuid():N}"
            };

            // PrintAsync refuses to print without a browser view, so one is created here even when
            // no company page has loaded yet.
            EnsureBrowserView();
            // No alert is shown, because the outcome is reported in the panel. args.Settings
            // replaces _settings for this job only.
            var result = await PrintAsync(request, false, args.Settings);
            _printerSettingsPanel.ShowTestResult(args.PrinterName, result.Message, result.Success);
        }
        catch (Exception ex)
        {
            _printerSettingsPanel.ShowTestResult(args.PrinterName, "La prueba falló: " + ex.Message, false);
        }
        finally
        {
            _printerSettingsPanel.SetBusy(false);
        }
    }

    /// <summary>
    /// Without a saved app URL the settings panel opens instead of the page; otherwise the page
    /// loads right away.
    /// </summary>
    public MainPage()
    {
        InitializeComponent();
        LoadSettings();

        if (string.IsNullOrWhiteSpace(_settings.AppUrl))
        {
            ShowSettingsPanel();
            return;
        }

        LoadLanrera();
    }

    /// <summary>
    /// Builds the visible WebView with navigation hooks for the bridge. HandlerChanged wires the
    /// native WebView2 channel once a platform view exists.
    /// </summary>
    private View CreateBrowserView()
    {
        var webView = new WebView();
        webView.Navigating += OnLanreraWebViewNavigating;
        webView.Navigated += OnLanreraWebViewNavigated;
        webView.HandlerChanged += OnWebViewHandlerChanged;
        return webView;
    }

    /// <summary>
    /// Creates the visible WebView once and adds it to RootGrid; later calls return the same
    /// instance.
    /// </summary>
    private View EnsureBrowserView()
    {
        if (_browserView is not null)
        {
            return _browserView;
        }

        _browserView = CreateBrowserView();
        RootGrid.Children.Add(_browserView);
        return _browserView;
    }

    /// <summary>
    /// HandlerChanged also fires when a handler is removed. The configure step then finds no
    /// WebView2 and returns.
    /// </summary>
    private void OnWebViewHandlerChanged(object? sender, EventArgs e)
    {
        if (sender is WebView webView)
        {
            ConfigureNativeWebViewBridge(webView);
        }
    }

    /// <summary>
    /// Started without awaiting, so the handler event returns before the native core is ready.
    /// </summary>
    private void ConfigureNativeWebViewBridge(WebView webView)
    {
        _ = ConfigureWindowsWebViewBridgeAsync(webView);
    }

    private void LoadSettings()
    {
        _settings = _settingsService.Load();
        // _currentUrl starts as the configured URL, before any navigation has happened.
        _currentUrl = _settings.AppUrl;
    }

    /// <summary>
    /// Normalizes the configured URL and points the visible WebView at it; an invalid URL opens the
    /// settings panel instead.
    /// </summary>
    private void LoadLanrera()
    {
        if (!AppWebviewSettings.TryNormalizeAppUrl(_settings.AppUrl, out var url))
        {
            ShowSettingsPanel();
            return;
        }

        // The normalized form replaces AppUrl in memory only; the settings service is not called
        // here.
        _settings.AppUrl = url;
        _currentUrl = url;
        if (EnsureBrowserView() is WebView webView)
        {
            webView.Source = url;
        }
    }

    /// <summary>
    /// Intercepts custom-scheme bridge navigations and tracks navigations that leave the app
    /// origin.
    /// </summary>
    private void OnLanreraWebViewNavigating(object? sender, WebNavigatingEventArgs e)
    {
        if (TryHandleBridgeNavigation(e.Url))
        {
            // Cancelling keeps the page where it is; the message itself is handled asynchronously.
            e.Cancel = true;
            return;
        }

        // A navigation away from the company is recorded at once for the origin checks on
        // custom-scheme messages; one toward the company counts only once it has loaded
        // (Navigated), because until then the page that started it still sends the messages.
        if (!IsAppOrigin(e.Url))
        {
            _currentUrl = e.Url;
        }
    }

    /// <summary>
    /// Runs only for successful loads. It records the loaded URL and injects the bridge script into
    /// the new document. Failed loads leave _currentUrl unchanged.
    /// </summary>
    private async void OnLanreraWebViewNavigated(object? sender, WebNavigatedEventArgs e)
    {
        if (e.Result != WebNavigationResult.Success)
        {
            return;
        }

        _currentUrl = e.Url;
        await InjectBridgeAsync();
    }

    private bool TryHandleBridgeNavigation(string url)
    {
        if (string.IsNullOrWhiteSpace(url) ||
            !url.StartsWith($"{BridgeScheme}://bridge", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Queued rather than awaited, so Navigating can cancel synchronously while the message
        // runs later.
        _ = MainThread.InvokeOnMainThreadAsync(() => HandleBridgeMessageAsync(url));
        return true;
    }

    /// <summary>
    /// Handles a custom-scheme message. The URL carries no sender, so the sender is taken to be the
    /// page in _currentUrl and must share the app origin.
    /// </summary>
    private async Task HandleBridgeMessageAsync(string url)
    {
        if (!IsAppOrigin(_currentUrl))
        {
            return;
        }

        var payload = ExtractBridgePayload(url);

        // A URL without "payload=" or with an empty value is ignored.
        if (string.IsNullOrWhiteSpace(payload))
        {
            return;
        }

        await HandleBridgePayloadAsync(payload);
    }

    /// <summary>
    /// Parses one bridge message and dispatches it by its case-insensitive "type". Unknown types
    /// and messages without "type" are ignored, and any exception ends in an alert.
    /// </summary>
    private async Task HandleBridgePayloadAsync(string payload)
    {
        try
        {
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            // A message posted as a JSON string, such as the one sent by
            // LanreraAppNative.postMessage(JSON.stringify(...)), arrives as a string root. It is
            // parsed once more as the real message.
            if (root.ValueKind == JsonValueKind.String)
            {
                var nestedPayload = root.GetString();
                if (!string.IsNullOrWhiteSpace(nestedPayload))
                {
                    await HandleBridgePayloadAsync(nestedPayload);
                }

                return;
            }

            if (!root.TryGetProperty("type", out var typeElement))
            {
                return;
            }

            var type = typeElement.GetString();
            if (string.Equals(type, "openSettings", StringComparison.OrdinalIgnoreCase))
            {
                ShowSettingsPanel();
                return;
            }

            if (string.Equals(type, "readScale", StringComparison.OrdinalIgnoreCase))
            {
                // A missing payload passes default(JsonElement), whose Undefined kind
                // ReadScaleAsync treats as having no requestId.
                await ReadScaleAsync(root.TryGetProperty("payload", out var payloadElement) ? payloadElement : default);
                return;
            }

            if (string.Equals(type, "syncComandaDestinations", StringComparison.OrdinalIgnoreCase))
            {
                SyncComandaDestinations(root.TryGetProperty("payload", out var syncPayloadElement) ? syncPayloadElement : default);
                return;
            }

            if (string.Equals(type, "comandaDestinationsResult", StringComparison.OrdinalIgnoreCase))
            {
                CompleteDestinationRefresh(root.GetProperty("payload"));
                return;
            }

            // printComanda is a request/response call: the page awaits a promise that is settled
            // through CompletePrintRequestAsync.
            if (string.Equals(type, "printComanda", StringComparison.OrdinalIgnoreCase))
            {
                var payloadElement = root.TryGetProperty("payload", out var current) ? current : default;
                var requestId = payloadElement.ValueKind == JsonValueKind.Object &&
                    payloadElement.TryGetProperty("requestId", out var requestElement)
                        ? requestElement.GetString()
                        : null;
                // Without a requestId nothing is printed and no reply is sent; the page promise
                // then ends on its own 90-second timer.
                if (string.IsNullOrWhiteSpace(requestId))
                {
                    return;
                }

                // The current page URI is passed along, or null when _currentUrl is not absolute.
                var request = PrintRequest.FromBridgePayload(payloadElement, TryCreateCurrentUri());
                // Comanda jobs are always treated as automatic PDF prints, whatever the payload
                // says.
                request.IsPdf = true;
                request.IsAutomaticComanda = true;
                PrintResult result;
                try
                {
                    // No alert here; every exception becomes a failed result, so the page receives
                    // a reply either way.
                    result = await PrintAsync(request, false);
                }
                catch (Exception exception)
                {
                    result = PrintResult.Fail(
                        "No se pudo completar la impresion nativa: " + exception.Message,
                        string.Empty,
                        false);
                }

                await CompletePrintRequestAsync(requestId, result);
                return;
            }

            // These three types are fire-and-forget: failures appear as native alerts and nothing
            // is sent back to the page. Only printPdf marks the job as PDF, and printHtml jobs
            // carrying HTML are refused by PrintAsync.
            if (string.Equals(type, "printHtml", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(type, "printPdf", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(type, "printCurrent", StringComparison.OrdinalIgnoreCase))
            {
                var request = PrintRequest.FromBridgePayload(
                    root.TryGetProperty("payload", out var current) ? current : default,
                    TryCreateCurrentUri());
                request.IsPdf = string.Equals(type, "printPdf", StringComparison.OrdinalIgnoreCase);
                await PrintAsync(request);
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Lanrera App", $"No se pudo procesar el puente nativo: {ex.Message}", "OK");
        }
    }

    /// <summary>
    /// Reads the scale for a readScale message and always answers the page, turning timeouts and
    /// errors into failed results.
    /// </summary>
    private async Task ReadScaleAsync(JsonElement payload)
    {
        var requestId = payload.ValueKind == JsonValueKind.Object &&
            payload.TryGetProperty("requestId", out var idElement)
                ? idElement.GetString()
                : null;
        if (string.IsNullOrWhiteSpace(requestId))
        {
            return;
        }

        // The 30-second native limit is shorter than the page's 35-second timer, so a native
        // timeout reply can reach the page before it gives up.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        ScaleReadResult result;
        try
        {
            result = await _scaleService.ReadWeightAsync(_settings, cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation by the token lands here, including TaskCanceledException, which derives
            // from OperationCanceledException.
            result = ScaleReadResult.Fail("Se agoto el tiempo para leer la balanza o conceder el permiso USB.");
        }
        catch (Exception exception)
        {
            result = ScaleReadResult.Fail("No se pudo leer la balanza: " + exception.Message);
        }

        await CompleteScaleRequestAsync(requestId, result);
    }

    /// <summary>
    /// Delivers a scale result to the page promise matched by requestId. The page-side __complete
    /// ignores ids it no longer tracks.
    /// </summary>
    private async Task CompleteScaleRequestAsync(string requestId, ScaleReadResult result)
    {
        // Both values are serialized as JSON, so they can be placed directly in the script as
        // JavaScript literals.
        var resultJson = JsonSerializer.Serialize(result, BridgeJsonOptions);
        var idJson = JsonSerializer.Serialize(requestId);
        var script = $"window.LanreraScale && window.LanreraScale.__complete({idJson}, {resultJson});";

        try
        {
            if (_browserView is WebView webView)
            {
                // EvaluateJavaScriptAsync is marshalled to the main thread because this may run
                // after an await on another context.
                await MainThread.InvokeOnMainThreadAsync(() => webView.EvaluateJavaScriptAsync(script));
            }
        }
        catch
        {
            // A página pode ter sido recarregada enquanto o peso era lido.
        }
    }

    /// <summary>
    /// Stores the destination list pushed by the page. A payload without a "destinos" array is
    /// ignored, but an empty array is still saved.
    /// </summary>
    private void SyncComandaDestinations(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object ||
            !payload.TryGetProperty("destinos", out var values) ||
            values.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        // Non-string entries are skipped, the same way CompleteDestinationRefresh filters them.
        var destinations = values.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => item.GetString() ?? string.Empty)
            .ToList();
        _settingsService.SaveComandaDestinations(_settings, destinations);
        // An open printer panel merges the new list at once; a hidden one gets it on its next
        // load.
        if (_printerSettingsPanel?.IsVisible == true)
        {
            _printerSettingsPanel.MergeDestinations(_settings);
        }
    }

    /// <summary>
    /// Settles the page promise from printComanda with the print result, matched by requestId, in
    /// the same way as the scale reply.
    /// </summary>
    private async Task CompletePrintRequestAsync(string requestId, PrintResult result)
    {
        var resultJson = JsonSerializer.Serialize(result, BridgeJsonOptions);
        var idJson = JsonSerializer.Serialize(requestId);
        var script = $"window.LanreraPrint && window.LanreraPrint.__complete({idJson}, {resultJson});";

        try
        {
            if (_browserView is WebView webView)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                    webView.EvaluateJavaScriptAsync(script));
            }
        }
        catch
        {
            // A página do Lanrera pode ter sido recarregada antes da resposta ser entregue.
        }
    }

    /// <summary>
    /// Takes the value after the first "payload=" up to the next '&amp;' and URL-decodes it. For
    /// example "...bridge?payload=%7B%22type%22%3A%22openSettings%22%7D&amp;x=1" yields
    /// {"type":"openSettings"}. encodeURIComponent in the script encodes '&amp;', so the first raw
    /// '&amp;' ends the value.
    /// </summary>
    private static string? ExtractBridgePayload(string url)
    {
        var marker = "payload=";
        var markerIndex = url.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (markerIndex < 0)
        {
            return null;
        }

        var value = url[(markerIndex + marker.Length)..];
        var ampersandIndex = value.IndexOf('&');
        if (ampersandIndex >= 0)
        {
            value = value[..ampersandIndex];
        }

        return Uri.UnescapeDataString(value);
    }

    /// <summary>
    /// Returns null when _currentUrl is empty or relative.
    /// </summary>
    private Uri? TryCreateCurrentUri()
    {
        return Uri.TryCreate(_currentUrl, UriKind.Absolute, out var uri) ? uri : null;
    }

    /// <summary>
    /// True only when both URLs are absolute and share scheme, host and port; paths and queries are
    /// ignored. An empty or relative AppUrl makes every check fail.
    /// </summary>
    private bool IsAppOrigin(string? url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var source) &&
            Uri.TryCreate(_settings.AppUrl, UriKind.Absolute, out var app) &&
            Uri.Compare(source, app, UriComponents.SchemeAndServer, UriFormat.Unescaped,
                StringComparison.OrdinalIgnoreCase) == 0;
    }

    private Task InjectBridgeAsync()
    {
        return InjectMauiWebViewBridgeAsync();
    }

    /// <summary>
    /// Errors are swallowed, because a failed injection only leaves the page without the bridge
    /// until the next navigation.
    /// </summary>
    private async Task InjectMauiWebViewBridgeAsync()
    {
        try
        {
            if (_browserView is WebView webView)
            {
                await webView.EvaluateJavaScriptAsync(CreateBridgeScript());
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the bridge script with its two placeholders filled. Both the injection after
    /// navigation and WebView2 document-created registration use it.
    /// </summary>
    internal static string CreateBridgeScript()
    {
        // The script installs itself once per document, guarded by __lanreraAppBridgeVersion (12).
        // send() tries, in order: a flag-gated window.postMessage path, chrome.webview.postMessage
        // (received by OnWindowsWebMessageReceived), LanreraAppNative.postMessage with a JSON
        // string (hence the nested parse in HandleBridgePayloadAsync), relaying to the top window
        // from frames, and finally the custom-scheme navigation. Frames only replace window.print.
        // The top window relays same-origin frame messages and exposes LanreraScale and
        // LanreraPrint, whose promises resolve through __complete or after 35 and 90 seconds.
        var registrationScript = """
(function () {
	var bridgeVersion = 12;
	var automaticComandaAvailable = __LANRERA_AUTO_COMANDA__;
	var pdfSizeRequired = __LANRERA_PDF_SIZE_REQUIRED__;
	if (window.__lanreraAppBridgeVersion === bridgeVersion) {
		return;
	}

	var isTopWindow = true;
	try {
		isTopWindow = window.self === window.top;
	} catch (error) {
		isTopWindow = false;
	}

	window.__lanreraAppBridgeVersion = bridgeVersion;
	console.info('[ZentaVia] puente nativo instalado');

	function send(type, payload) {
		var messageObject = {
			type: type,
			payload: payload || {}
		};

		if (window.__lanreraGeckoBridgeAvailable === true &&
			typeof window.postMessage === 'function') {
			window.postMessage({
				__lanreraGeckoBridge: true,
				message: messageObject
			}, '*');
			return;
		}

		if (window.chrome && window.chrome.webview && typeof window.chrome.webview.postMessage === 'function') {
			window.chrome.webview.postMessage(messageObject);
			return;
		}

		if (window.LanreraAppNative && typeof window.LanreraAppNative.postMessage === 'function') {
			window.LanreraAppNative.postMessage(JSON.stringify(messageObject));
			return;
		}

		if (!isTopWindow && window.top && typeof window.top.postMessage === 'function') {
			window.top.postMessage({
				__lanreraAppBridge: true,
				type: type,
				payload: payload || {}
			}, '*');
			return;
		}

		var message = encodeURIComponent(JSON.stringify(messageObject));
		window.location.href = 'lanreraapp://bridge?payload=' + message;
	}

	window.print = function () {
		send('printCurrent', {});
	};

	if (!isTopWindow) {
		return;
	}

	window.addEventListener('message', function (event) {
		if (event.origin !== window.location.origin) {
			return;
		}

		var data = event.data;
		if (!data || data.__lanreraAppBridge !== true || !data.type) {
			return;
		}

		send(data.type, data.payload || {});
	});

	var scaleRequests = Object.create(null);
	window.LanreraScale = window.LanreraScale || {};
	window.LanreraScale.isAvailable = true;
	window.LanreraScale.readWeight = function () {
		return new Promise(function (resolve) {
			var requestId = Date.now().toString(36) + '-' + Math.random().toString(36).slice(2);
			var timeoutId = window.setTimeout(function () {
				delete scaleRequests[requestId];
				resolve({
					success: false,
					weight: 0,
					unit: 'kg',
					device: '',
					message: 'Se agoto el tiempo para leer la balanza.'
				});
			}, 35000);

			scaleRequests[requestId] = {
				resolve: resolve,
				timeoutId: timeoutId
			};
			send('readScale', { requestId: requestId });
		});
	};

	window.LanreraScale.__complete = function (requestId, result) {
		var pending = scaleRequests[requestId];
		if (!pending) {
			return;
		}

		window.clearTimeout(pending.timeoutId);
		delete scaleRequests[requestId];
		pending.resolve(result || {
			success: false,
			weight: 0,
			unit: 'kg',
			device: '',
			message: 'La app no devolvio una lectura de balanza.'
		});
	};

	window.LanreraPrint = window.LanreraPrint || {};
	var printRequests = Object.create(null);
	window.LanreraPrint.isAvailable = automaticComandaAvailable;
	window.LanreraPrint.printComanda = async function (payload) {
		if (!automaticComandaAvailable) {
			return Promise.reject(new Error('La impresion automatica requiere MAUI Windows o Android.'));
		}

		var preparedPayload = await attachPdfPageSize(payload || {});
		return new Promise(function (resolve) {
			var requestId = Date.now().toString(36) + '-' + Math.random().toString(36).slice(2);
			var timeoutId = window.setTimeout(function () {
				delete printRequests[requestId];
				resolve({
					success: false,
					printerName: '',
					usedFallback: false,
					message: 'Se agoto el tiempo para recibir la respuesta de impresion.'
				});
			}, 90000);

			printRequests[requestId] = {
				resolve: resolve,
				timeoutId: timeoutId
			};
			var request = Object.assign({}, preparedPayload, {
				requestId: requestId,
				automatico: true
			});
			send('printComanda', request);
		});
	};

	window.LanreraPrint.__complete = function (requestId, result) {
		var pending = printRequests[requestId];
		if (!pending) {
			return;
		}

		window.clearTimeout(pending.timeoutId);
		delete printRequests[requestId];
		pending.resolve(result || {
			success: false,
			printerName: '',
			usedFallback: false,
			message: 'La app no devolvio el resultado de impresion.'
		});
	};

	window.LanreraPrint.requestComandaDestinations = async function (requestId) {
	    var result;
	    try {
	        if (!window.lanreraPrinterSettings || !window.lanreraPrinterSettings.getDestinations) {
	            throw new Error('Abre tu sesión en Lanrera. Si ya está abierta, actualiza también la aplicación web.');
	        }
	        result = await window.lanreraPrinterSettings.getDestinations();
	    } catch (error) {
	        result = { success: false, destinos: [], message: error.message || 'No se pudieron actualizar los destinos.' };
	    }
	    send('comandaDestinationsResult', {
	        requestId: requestId,
	        success: result && result.success === true,
	        destinos: result && Array.isArray(result.destinos) ? result.destinos : [],
	        message: result && result.message || ''
	    });
	};

	window.LanreraPrint.syncComandaDestinations = function (destinos) {
		if (!automaticComandaAvailable) {
			throw new Error('La asignacion por destino requiere MAUI Windows o Android.');
		}

		send('syncComandaDestinations', {
			destinos: Array.isArray(destinos) ? destinos : []
		});
	};

	window.LanreraPrint.printPdf = async function (payload) {
		var preparedPayload = await attachPdfPageSize(payload || {});
		send('printPdf', preparedPayload);
	};

	window.LanreraPrint.printCurrent = function () {
		send('printCurrent', {});
	};

	function toAbsoluteUrl(url) {
		try {
			return new URL(url, document.baseURI).href;
		} catch (error) {
			return url;
		}
	}

	var pdfJsModulePromise = null;

	async function getPdfJsModule() {
		if (window.pdfjsLib && typeof window.pdfjsLib.getDocument === 'function') {
			return window.pdfjsLib;
		}

		if (!pdfJsModulePromise) {
			pdfJsModulePromise = import('/lib/pdfjs-legacy/pdf.min.mjs');
		}

		var pdfjs = await pdfJsModulePromise;
		if (pdfjs.GlobalWorkerOptions) {
			pdfjs.GlobalWorkerOptions.workerSrc = '/lib/pdfjs-legacy/pdf.worker.min.mjs';
		}

		return pdfjs;
	}

	async function attachPdfPageSize(payload) {
		var request = Object.assign({}, payload || {});
		if (!request.url) {
			throw new Error('La solicitud de impresion no contiene la URL del PDF.');
		}

		request.url = toAbsoluteUrl(request.url);
		if (!pdfSizeRequired) {
			return request;
		}

		var pdfjs = await getPdfJsModule();
		var loadingTask = pdfjs.getDocument({
			url: request.url,
			withCredentials: true
		});
		var pdf = await loadingTask.promise;
		try {
			if (!pdf.numPages) {
				throw new Error('El PDF no contiene paginas imprimibles.');
			}

			var page = await pdf.getPage(1);
			var viewport = page.getViewport({ scale: 1 });
			request.pdfPageWidthInches = viewport.width / 72;
			request.pdfPageHeightInches = viewport.height / 72;
			return request;
		} finally {
			if (typeof pdf.destroy === 'function') {
				await pdf.destroy();
			}
		}
	}

	async function sendPdf(url, documentTitle) {
		if (!url) {
			send('printCurrent', {});
			return;
		}

		var name = documentTitle || document.title || 'Reporte.pdf';
		console.info('[ZentaVia] PDF enviado al puente nativo', url);
		var request = await attachPdfPageSize({
			url: toAbsoluteUrl(url),
			fileName: name,
			jobName: name
		});
		send('printPdf', request);
	}

	function escapeAttribute(value) {
		return String(value || '')
			.replace(/&/g, '&amp;')
			.replace(/"/g, '&quot;')
			.replace(/</g, '&lt;')
			.replace(/>/g, '&gt;');
	}

	function buildPrintJsHtml(options) {
		var printable = options && options.printable;
		var items = Array.isArray(printable) ? printable : [printable];
		var imageStyle = options.imageStyle || 'display:block;height:auto;margin:0 auto;max-width:100%;page-break-inside:avoid;width:100%;';
		var style = options.style || '@page { margin: 0; } html, body { margin: 0; padding: 0; }';
		var title = options.documentTitle || document.title || 'Lanrera';
		var body = items
			.filter(function (item) { return !!item; })
			.map(function (item) {
				return '<div><img src="' + escapeAttribute(item) + '" style="' + escapeAttribute(imageStyle) + '" /></div>';
			})
			.join('');

		return '<!doctype html><html><head><meta charset="utf-8"><title>' +
			escapeAttribute(title) +
			'</title><style>' +
			style +
			'</style></head><body>' +
			body +
			'</body></html>';
	}

	var originalPrintJs = typeof window.printJS === 'function' ? window.printJS : null;
	function nativePrintJs(options) {
		if (options && (options.type === 'image' || Array.isArray(options.printable))) {
			var title = options.documentTitle || document.title || 'Lanrera';
			console.info('[ZentaVia] printJS enviado al puente nativo');
			send('printHtml', {
				html: buildPrintJsHtml(options),
				fileName: title,
				jobName: title
			});
			return;
		}

		if (typeof originalPrintJs === 'function') {
			return originalPrintJs.apply(this, arguments);
		}

		send('printCurrent', {});
	}

	try {
		Object.defineProperty(window, 'printJS', {
			configurable: true,
			enumerable: true,
			get: function () {
				return nativePrintJs;
			},
			set: function (value) {
				if (typeof value === 'function' && value !== nativePrintJs) {
					originalPrintJs = value;
				}
			}
		});
	} catch (error) {
		window.printJS = nativePrintJs;
	}

	var pdfPrinterObject = window.lanreraBlazorPdfPrint || {};
	var pdfPrinterMethods = ['printActualSize', 'printFit', 'print'];

	function nativePdfPrint(url, documentTitle) {
		return sendPdf(url, documentTitle);
	}
	nativePdfPrint.__lanreraAppWrapped = true;

	function protectPdfPrinterMethod(name) {
		try {
			Object.defineProperty(pdfPrinterObject, name, {
				configurable: true,
				enumerable: true,
				get: function () {
					return nativePdfPrint;
				},
				set: function (value) {
					pdfPrinterObject['__lanreraAppOriginal_' + name] = value;
				}
			});
		} catch (error) {
			pdfPrinterObject[name] = nativePdfPrint;
		}
	}

	function protectPdfPrinterObject() {
		pdfPrinterMethods.forEach(protectPdfPrinterMethod);

		try {
			Object.defineProperty(window, 'lanreraBlazorPdfPrint', {
				configurable: true,
				enumerable: true,
				get: function () {
					return pdfPrinterObject;
				},
				set: function (value) {
					if (value && value !== pdfPrinterObject) {
						pdfPrinterMethods.forEach(function (name) {
							if (typeof value[name] === 'function') {
								pdfPrinterObject['__lanreraAppOriginal_' + name] = value[name];
							}
						});
					}

					pdfPrinterMethods.forEach(protectPdfPrinterMethod);
				}
			});
		} catch (error) {
			window.lanreraBlazorPdfPrint = pdfPrinterObject;
		}
	}

	protectPdfPrinterObject();

	function protectPdfViewerPrintUrl() {
		var pdfViewer = window.lanreraPdfViewer;
		if (!pdfViewer) {
			return false;
		}

		var nativePdfViewerPrintUrl = function (url, documentTitle) {
			sendPdf(url, documentTitle);
			return Promise.resolve();
		};

		try {
			Object.defineProperty(pdfViewer, 'printUrl', {
				configurable: true,
				enumerable: true,
				get: function () {
					return nativePdfViewerPrintUrl;
				},
				set: function (value) {
					pdfViewer.__lanreraAppOriginalPrintUrl = value;
				}
			});
		} catch (error) {
			pdfViewer.printUrl = nativePdfViewerPrintUrl;
		}

		return true;
	}

	protectPdfViewerPrintUrl();

	var pdfViewerProtectionAttempts = 0;
	var pdfViewerProtectionTimer = null;

	if (!window.lanreraPdfViewer) {
		pdfViewerProtectionTimer = window.setInterval(function () {
			pdfViewerProtectionAttempts++;

			if (protectPdfViewerPrintUrl() || pdfViewerProtectionAttempts >= 20) {
				window.clearInterval(pdfViewerProtectionTimer);
				pdfViewerProtectionTimer = null;
			}
		}, 250);
	}

	window.LanreraApp = window.LanreraApp || {};
	window.LanreraApp.openSettings = function () {
		send('openSettings', {});
	};

	var holdTimer = null;
	function isMKey(event) {
		return ((event.key || '').toLowerCase() === 'm');
	}

	document.addEventListener('keydown', function (event) {
		if ((event.ctrlKey || event.metaKey) && ((event.key || '').toLowerCase() === 'p')) {
			event.preventDefault();
			event.stopPropagation();
			send('printCurrent', {});
			return;
		}

		if (!isMKey(event) || holdTimer) {
			return;
		}
		holdTimer = window.setTimeout(function () {
			holdTimer = null;
			send('openSettings', {});
		}, 1200);
	}, true);

	document.addEventListener('keyup', function (event) {
		if (!isMKey(event) || !holdTimer) {
			return;
		}
		window.clearTimeout(holdTimer);
		holdTimer = null;
	}, true);
})();
""";

        // Both placeholders become true. LanreraPrint.isAvailable is therefore true, and
        // attachPdfPageSize always loads the PDF to measure its first page; a 612×792-point page
        // yields 8.5 × 11 inches. Ordinal replacement matches the placeholder text exactly.
        return registrationScript
            .Replace(
                "__LANRERA_AUTO_COMANDA__",
                "true",
                StringComparison.Ordinal)
            .Replace(
                "__LANRERA_PDF_SIZE_REQUIRED__",
                "true",
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Prints one request on a copy of the settings, optionally overridden, so later edits cannot
    /// change a running job. Order: require the browser view, turn Base64 content into a cached
    /// file URL, refuse HTML, pick the view, then print.
    /// </summary>
    private async Task<PrintResult> PrintAsync(
        PrintRequest request,
        bool showFailureAlert = true,
        AppWebviewSettings? settingsOverride = null)
    {
        var printSettings = (settingsOverride ?? _settings).Copy();

        if (_browserView is null)
        {
            var missingBrowser = PrintResult.Fail("Configura una dirección web antes de imprimir.");
            if (showFailureAlert)
            {
                await DisplayAlert("Lanrera App", missingBrowser.Message, "OK");
            }

            return missingBrowser;
        }

        if (!string.IsNullOrWhiteSpace(request.Base64Pdf))
        {
            request.IsPdf = true;
            // The cached file's URI replaces any Url in the request, so the PDF prints from local
            // storage.
            request.Url = await SaveBase64PdfAsync(request);
        }

        // HTML is refused even when Base64 content was also converted above.
        if (!string.IsNullOrWhiteSpace(request.Html))
        {
            var htmlUnavailable = PrintResult.Fail(
                "La impresion HTML no esta habilitada. Genera o envia el documento como PDF para conservar su calidad.");
            if (showFailureAlert)
            {
                await DisplayAlert("Lanrera App", htmlUnavailable.Message, "OK");
            }

            return htmlUnavailable;
        }

        // PDF jobs get the hidden WebView; all other jobs print from the visible page.
        var browserView = await GetPrintBrowserViewAsync(request);
        var result = await _printService.PrintWebViewAsync(browserView, request, printSettings);
        // Failures are alerted only when the caller asked for it; the result is returned in both
        // cases.
        if (!result.Success && showFailureAlert)
        {
            await DisplayAlert("Lanrera App", result.Message, "OK");
        }

        return result;
    }

    /// <summary>
    /// Returns the hidden PDF WebView, creating it and waiting for its native handler the first
    /// time, or returns the visible page view for non-PDF jobs.
    /// </summary>
    private async Task<View?> GetPrintBrowserViewAsync(PrintRequest request)
    {
        if (request.IsPdf)
        {
            if (_windowsPrintWebView is null)
            {
                // A 1×1 transparent view that ignores input; it stays in the layout so its native
                // control exists, but the user never sees it.
                _windowsPrintWebView = new WebView
                {
                    Opacity = 0,
                    InputTransparent = true,
                    WidthRequest = 1,
                    HeightRequest = 1,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start
                };
                // Inserted at index 0 so it sits beneath every other RootGrid child.
                RootGrid.Children.Insert(0, _windowsPrintWebView);
            }

            // Printing needs a native control. The wait lasts at most 5 seconds, after which
            // WaitAsync throws TimeoutException to the caller.
            if (_windowsPrintWebView.Handler is null)
            {
                var handlerReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                void OnHandlerChanged(object? sender, EventArgs args)
                {
                    if (_windowsPrintWebView.Handler is not null)
                    {
                        handlerReady.TrySetResult();
                    }
                }

                _windowsPrintWebView.HandlerChanged += OnHandlerChanged;
                try
                {
                    // Checked again after subscribing, in case the handler attached between the
                    // first check and the subscription.
                    if (_windowsPrintWebView.Handler is not null)
                    {
                        handlerReady.TrySetResult();
                    }

                    await handlerReady.Task.WaitAsync(TimeSpan.FromSeconds(5));
                }
                finally
                {
                    // Unsubscribed in every case, so repeated prints never stack handlers.
                    _windowsPrintWebView.HandlerChanged -= OnHandlerChanged;
                }
            }

            return _windowsPrintWebView;
        }

        return _browserView;
    }

    /// <summary>
    /// Writes the request's Base64 PDF into the cache directory under a unique name and returns it
    /// as a file URI. Invalid Base64 throws a FormatException to the caller.
    /// </summary>
    private async Task<string> SaveBase64PdfAsync(PrintRequest request)
    {
        // An empty name becomes a timestamped default; for example "ticket" becomes "ticket.pdf".
        var fileName = string.IsNullOrWhiteSpace(request.FileName)
            ? $"lanrera-{DateTimeOffset.Now:yyyyMMddHHmmss}.pdf"
            : request.FileName;

        if (!fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            fileName += ".pdf";
        }

        // Nome único evita conflito quando uma requisição ainda segura um arquivo igualmente nomeado.
        var filePath = Path.Combine(FileSystem.CacheDirectory, $"{Guid.NewGuid():N}-{Path.GetFileName(fileName)}");
        var bytes = Convert.FromBase64String(request.Base64Pdf ?? string.Empty);
        await File.WriteAllBytesAsync(filePath, bytes);
        return new Uri(filePath).AbsoluteUri;
    }
    /// <summary>
    /// Shows the general settings panel, creating it on first use, unless one of the panels is
    /// already visible.
    /// </summary>
    private void ShowSettingsPanel()
    {
        if (_printerSettingsPanel?.IsVisible == true || _settingsPanel?.IsVisible == true)
        {
            // Reabrir a configuração não deve desfazer edição de impressoras nem duplicar overlays já visíveis.
            return;
        }

        if (_settingsPanel is null)
        {
            // ZIndex 100 keeps it below the printer panel, which uses 110.
            _settingsPanel = new SettingsPanelView { ZIndex = 100 };
            _settingsPanel.SaveRequested += OnSettingsSaveRequested;
            _settingsPanel.ReloadRequested += OnSettingsReloadRequested;
            _settingsPanel.CloseRequested += OnSettingsCloseRequested;
            _settingsPanel.OpenPrintersRequested += OnOpenPrinterSettings;
            RootGrid.Children.Add(_settingsPanel);
        }

        // The panel is reloaded from _settings each time it opens, so unsaved edits from an
        // earlier visit are replaced.
        _settingsPanel.LoadSettings(_settings);
        _settingsPanel.IsVisible = true;

        // Without a URL the user is sent to the URL field first; otherwise the printers section
        // gets focus.
        if (string.IsNullOrWhiteSpace(_settings.AppUrl))
        {
            _settingsPanel.FocusUrl();
        }
        else
        {
            _settingsPanel.FocusPrinters();
        }
    }

    /// <summary>
    /// The panel cannot be closed while no app URL is saved, because nothing could be shown behind
    /// it.
    /// </summary>
    private void OnSettingsCloseRequested(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_settings.AppUrl))
        {
            _settingsPanel?.FocusUrl();
            _settingsPanel?.ShowStatus("Configura una dirección web antes de continuar.");
            return;
        }

        HideSettingsPanel();
    }

    /// <summary>
    /// Reloads from the in-memory settings, so only saved values take effect.
    /// </summary>
    private void OnSettingsReloadRequested(object? sender, EventArgs e)
    {
        HideSettingsPanel();
        LoadLanrera();
    }

    /// <summary>
    /// Saves the general form. The page reloads only when the company changes, so saving
    /// printer-related values keeps the current page.
    /// </summary>
    private void OnSettingsSaveRequested(object? sender, EventArgs e)
    {
        if (_settingsPanel is null)
        {
            return;
        }

        if (!_settingsPanel.TryRead(out var draftSettings, out var error))
        {
            _settingsPanel.ShowStatus(error);
            return;
        }

        // Stored comanda routing is applied to the draft before saving, so routing saved earlier
        // for that company is carried over.
        _settingsService.ApplyStoredComandaRouting(draftSettings);
        draftSettings.WindowsPrinterName = draftSettings.ComandaDefaultPrinterName;
        // Computed before _settings is replaced, because the comparison needs the old company.
        var companyChanged = !PrinterSettingsDraft.SameCompany(_settings.AppUrl, draftSettings.AppUrl);
        _settingsService.Save(draftSettings);
        _settings = draftSettings;
        _settingsPanel.LoadSettings(_settings);
        _settingsPanel.ShowStatus("Configuración guardada.");

        if (companyChanged)
        {
            LoadLanrera();
        }
    }

    private void HideSettingsPanel()
    {
        if (_settingsPanel is null)
        {
            return;
        }

        _settingsPanel.IsVisible = false;
        _settingsPanel.HideStatus();
    }

    /// <summary>
    /// Builds a one-page PDF 1.4 by hand: five objects, a cross-reference table of their byte
    /// offsets, and a trailer. The MediaBox is 226.77 × 280 points, about 80 mm wide, and the page
    /// shows two text lines and the current time in Helvetica.
    /// </summary>
    private static byte[] CreatePrinterTestPdf()
    {
        var content = "BT /F1 14 Tf 18 250 Td (LANRERA) Tj 0 -24 Td /F1 10 Tf (Prueba de impresion directa) Tj 0 -18 Td " +
            $"({DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss}) Tj ET";

        var objects = new[]
        {
            "1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n",
            "2 0 obj << /Type /Pages /Kids [3 0 R] /Count 1 >> endobj\n",
            "3 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 226.77 280] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >> endobj\n",
            $"4 0 obj << /Length {System.Text.Encoding.ASCII.GetByteCount(content)} >> stream\n{content}\nendstream endobj\n",
            "5 0 obj << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> endobj\n"
        };

        var pdf = new System.Text.StringBuilder("%PDF-1.4\n");
        // Entry 0 holds a placeholder, so offsets[i] is the offset of object i.
        var offsets = new List<int> { 0 };
        foreach (var item in objects)
        {
            // Offsets must be byte positions, so each is the ASCII byte count of everything
            // written before the object. The 9-byte header puts object 1 at offset 9.
            offsets.Add(System.Text.Encoding.ASCII.GetByteCount(pdf.ToString()));
            pdf.Append(item);
        }

        var xref = System.Text.Encoding.ASCII.GetByteCount(pdf.ToString());
        // "0 6" covers the free object 0 plus the five objects, which matches /Size 6 in the
        // trailer.
        pdf.Append("xref\n0 6\n0000000000 65535 f \n");
        for (var i = 1; i < offsets.Count; i++)
        {
            // Each entry is a 10-digit offset, generation 00000 and "n" with its trailing space,
            // giving the fixed 20 bytes per entry the format expects.
            pdf.Append(offsets[i].ToString("D10")).Append(" 00000 n \n");
        }

        // startxref points to the byte where the "xref" keyword begins.
        pdf.Append("trailer << /Size 6 /Root 1 0 R >>\nstartxref\n")
           .Append(xref)
           .Append("\n%%EOF\n");
        return System.Text.Encoding.ASCII.GetBytes(pdf.ToString());
    }

    /// <summary>
    /// Wires a WebView's native WebView2 control to the bridge: it creates the core if needed,
    /// subscribes to web messages once per control, and installs the script. Other platform views
    /// return at once.
    /// </summary>
    private async Task ConfigureWindowsWebViewBridgeAsync(WebView webView)
    {
        var platformView = webView.Handler?.PlatformView;
        if (platformView is not Microsoft.UI.Xaml.Controls.WebView2 nativeWebView)
        {
            return;
        }

        if (nativeWebView.CoreWebView2 is null)
        {
            // Creating the core can still leave it null, which the check below handles.
            await nativeWebView.EnsureCoreWebView2Async();
        }

        if (nativeWebView.CoreWebView2 is null)
        {
            return;
        }

        if (_configuredWindowsWebViews.Add(nativeWebView))
        {
            nativeWebView.CoreWebView2.Settings.IsWebMessageEnabled = true;
            nativeWebView.CoreWebView2.WebMessageReceived += OnWindowsWebMessageReceived;
        }

        var script = CreateBridgeScript();
        // Registering makes every future document run the script. Executing it now covers the
        // document that is already loaded; the version guard turns repeated runs into no-ops.
        await nativeWebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(script);
        await nativeWebView.CoreWebView2.ExecuteScriptAsync(script);
    }

    /// <summary>
    /// Receives chrome.webview.postMessage calls. Here the sender is e.Source, so the origin check
    /// uses the real document URL instead of _currentUrl.
    /// </summary>
    private void OnWindowsWebMessageReceived(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!IsAppOrigin(e.Source))
        {
            return;
        }

        // An object posted from the page arrives as JSON object text; a posted string arrives as a
        // JSON string and is parsed again by HandleBridgePayloadAsync.
        var payload = e.WebMessageAsJson;
        if (string.IsNullOrWhiteSpace(payload))
        {
            return;
        }

        _ = MainThread.InvokeOnMainThreadAsync(() => HandleBridgePayloadAsync(payload));
    }

    /// <summary>
    /// Outcome of one destination refresh. Message is empty on success and carries the page's
    /// explanation on failure.
    /// </summary>
    private sealed record DestinationRefreshResult(
        bool Success,
        string[] Destinations,
        string Message);
}
