using System.Diagnostics;
using Microsoft.Maui.Storage;
using ZentaVia.Models;
using ZentaVia.Services;

namespace ZentaVia.Tests;

/// <summary>
/// The jobs as a user does them: the app started on the host stand-in, driven through its screen
/// and through the messages that the company page posts.
/// </summary>
public sealed class AppJobTests
{
    [Fact]
    public async Task WithoutCompanyThePanelOpensOnCompanyAndNeitherClosesNorOpensPrinters()
    {
        // No company is saved, so both closing the panel and opening Impresoras must be refused
        // with a message.
        var session = await HostSession.StartAsync();

        var screen = await session.RunAsync("show");
        Assert.Contains("Empresa y conexión", screen);
        Assert.Contains("entrada [UrlEntry]", screen);

        await session.RunAsync("click BackButton");
        await session.RunAsync("click Cerrar");
        Assert.Contains("Configura una dirección web antes de continuar.", await session.RunAsync("show"));

        await session.RunAsync("click BackButton");
        await session.RunAsync("click Impresoras");
        Assert.Contains("Indica la empresa o su URL antes de configurar las impresoras.", await session.RunAsync("show"));
    }

    [Fact]
    public async Task SavingATenantStoresItsUrlLoadsThePageAndInstallsTheBridge()
    {
        var session = await HostSession.StartAsync();

        // Trace of type: the words are UrlEntry and acme, with no words kept back. "UrlEntry acme"
        // names no control, but "UrlEntry" matches the x:Name, so the text typed is "acme".
        await session.RunAsync("type UrlEntry acme");
        // A click split into target Guardar and rest cambios finds the button by its full text,
        // "Guardar cambios".
        await session.RunAsync("click Guardar cambios");

        // The bare name acme must have been stored as this full tenant address.
        const string url = "https://acme.app.tenants-host.example/";
        Assert.Equal(url, await session.OnUiAsync(() => Preferences.Default.Get("app_url", "")));
        var page = session.Host.CompanyPage!;
        Assert.Equal(url, page.Source);
        // The bridge must be among the scripts registered for every new document in the company
        // WebView.
        Assert.Contains(MainPage.CreateBridgeScript(), page.DocumentScripts);
    }

    [Fact]
    public async Task AnInvalidCompanyShowsItsError()
    {
        var session = await HostSession.StartAsync();

        // The ftp scheme must be refused. No http page is loaded afterwards, so CompanyPage stays
        // null.
        await session.RunAsync("type UrlEntry ftp://acme");
        await session.RunAsync("click Guardar cambios");

        Assert.Contains("Ingresa el nombre de la empresa o una URL http/https válida.", await session.RunAsync("show"));
        Assert.Null(session.Host.CompanyPage);
    }

    [Fact]
    public async Task ThePanelStartsOnHomeWhereItCanOnlyClose()
    {
        var session = await HostSession.StartAsync();

        // The panel is built and queried on the UI thread, and only plain values are returned from
        // it.
        var (title, save, back, wentBack) = await session.Host.Ui.InvokeAsync(async () =>
        {
            var panel = new SettingsPanelView();
            panel.LoadSettings(AppWebviewSettings.CreateDefault());
            var title = panel.FindByName<Label>("SectionTitle").Text;
            return (title, panel.FindByName<Button>("SectionSaveButton").IsVisible,
                panel.FindByName<Button>("BackButton").Text, await panel.GoBackAsync());
        });

        Assert.Equal("Configuración", title);
        Assert.False(save);
        Assert.Equal("Cerrar", back);
        // At home, GoBackAsync reports that there was nowhere to go back to.
        Assert.False(wentBack);
    }

    [Fact]
    public async Task OpenSettingsFromThePageShowsThePanel()
    {
        var session = await HostSession.StartAsync("acme");
        Assert.DoesNotContain("Impresoras", await session.RunAsync("show"));

        // The message is handled after RunAsync returns, so the screen is polled until the panel
        // shows.
        await session.RunAsync("""page {"type":"openSettings","payload":{}}""");

        Assert.Contains("botón [OpenPrintersButton]: Impresoras", await WaitForScreenAsync(session, "Impresoras"));
    }

    [Fact]
    public async Task SyncedDestinationsAreStoredForTheCompany()
    {
        var session = await HostSession.StartAsync("acme");

        // Expected storage: entries trimmed and upper-cased, the number 3 left out, and BAR before
        // COCINA.
        await session.RunAsync("""page {"type":"syncComandaDestinations","payload":{"destinos":[" cocina ","BAR",3]}}""");
        // No screen change follows a sync, so a fixed delay is used before reading the settings.
        await Task.Delay(300);

        var stored = await session.OnUiAsync(() => new AppWebviewSettingsService().Load().ComandaDestinations);
        Assert.Equal(["BAR", "COCINA"], stored);
    }

    [Fact]
    public async Task RefreshMergesTheDestinationsThatThePageReturns()
    {
        var session = await HostSession.StartAsync("acme");

        // Two codes come back, so the screen must report 2 and show one picker per destination.
        await OpenPrinterSettingsAsync(session, "COCINA", "BAR");

        var screen = await session.RunAsync("show");
        Assert.Contains("Destinos actualizados de Lanrera: 2.", screen);
        Assert.Contains("lista (Impresora para COCINA)", screen);
        Assert.Contains("lista (Impresora para BAR)", screen);
    }

    [Fact]
    public async Task LeavingPrintersWithAnUnsavedChangeAsksWhetherToDiscardIt()
    {
        var session = await HostSession.StartAsync("acme");
        await OpenPrinterSettingsAsync(session, "COCINA");
        // Trace of pick: one word is kept back for the item. "Impresora para COCINA Cocina" names
        // nothing, while "Impresora para COCINA" matches the picker title, so the item is "Cocina
        // 80mm".
        await session.RunAsync("pick Impresora para COCINA Cocina 80mm");

        await session.RunAsync("click Volver");
        Assert.Contains("alerta: Cambios sin guardar: Hay cambios en las impresoras. ¿Deseas descartarlos?", await session.RunAsync("show"));
        // Seguir editando is a button of the open alert, so the click is answered by the alert and
        // not searched for on the page.
        await session.RunAsync("click Seguir editando");
        var editing = await session.RunAsync("show");
        Assert.DoesNotContain("alerta:", editing);
        Assert.Contains("lista (Impresora para COCINA): Cocina 80mm", editing);

        await session.RunAsync("click Volver");
        await session.RunAsync("click Descartar cambios");
        var home = await session.RunAsync("show");
        Assert.Contains("botón [OpenPrintersButton]: Impresoras", home);
        Assert.DoesNotContain("Impresora para COCINA", home);
    }

    [Fact]
    public async Task ADestinationIsAddedInThePrinterPanelAndSavedForTheCompany()
    {
        var session = await HostSession.StartAsync("acme");
        await OpenPrinterSettingsAsync(session, "COCINA");
        // The leading + is part of the button text, so the whole text matches.
        await session.RunAsync("click + Agregar destino existente");

        // Three cases in order: an empty code is rejected, cocina duplicates COCINA in another
        // case and is rejected, and postres is added as POSTRES.
        await session.RunAsync("click Listo");
        Assert.Contains("Escribe el código del destino.", await session.RunAsync("show"));
        // The placeholder "Código existente en Lanrera" takes the first four words, and cocina is
        // the text typed.
        await session.RunAsync("type Código existente en Lanrera cocina");
        await session.RunAsync("click Listo");
        Assert.Contains("Este destino ya está en la lista.", await session.RunAsync("show"));
        await session.RunAsync("type Código existente en Lanrera postres");
        await session.RunAsync("click Listo");
        var screen = await session.RunAsync("show");
        Assert.Contains("lista (Impresora para POSTRES)", screen);
        Assert.Contains("Cambios sin guardar", screen);

        // The save button is found by its x:Name here, not by its text.
        await session.RunAsync("click SaveButton");
        var stored = await session.OnUiAsync(() => new AppWebviewSettingsService().Load().ComandaDestinations);
        Assert.Equal(["COCINA", "POSTRES"], stored);
    }

    [Fact]
    public async Task AComandaPrintsOnceOnItsDestinationsPrinterOnTheChosenPaper()
    {
        var session = await HostSession.StartAsync("acme");
        await OpenPrinterSettingsAsync(session, "COCINA");
        await session.RunAsync("pick Impresora para COCINA Cocina 80mm");
        await session.RunAsync("click SaveButton");

        // Both requests share claveUnica A-1 and both report success, yet exactly one spooled file
        // is expected, so the second request must not print again.
        var first = await PrintComandaAsync(session, "1", """ "destino":"cocina","claveUnica":"A-1" """);
        var second = await PrintComandaAsync(session, "2", """ "destino":"cocina","claveUnica":"A-1" """);

        Assert.Contains("\"success\":true", first);
        Assert.Contains("\"printerName\":\"Cocina 80mm\"", first);
        Assert.Contains("\"usedFallback\":false", first);
        Assert.Contains("\"success\":true", second);
        var spooled = Assert.Single(session.SpooledFiles("Cocina 80mm"));
        using var printed = PdfSharpCore.Pdf.IO.PdfReader.Open(spooled, PdfSharpCore.Pdf.IO.PdfDocumentOpenMode.Import);
        // Precision 0 compares the values rounded to whole millimetres, so the spooled page must
        // be 80 mm by 297 mm.
        Assert.Equal(80, printed.Pages[0].Width.Millimeter, 0);
        Assert.Equal(297, printed.Pages[0].Height.Millimeter, 0);
    }

    [Fact]
    public async Task APrinterThatIsNotInstalledFallsBackToTheWindowsDefault()
    {
        var session = await HostSession.StartAsync("acme");

        // No installed printer is named Perdida, so the result must name Caja and mark
        // usedFallback.
        var result = await PrintComandaAsync(session, "1", """ "printerName":"Perdida","idComanda":42 """);

        Assert.Contains("\"success\":true", result);
        Assert.Contains("\"printerName\":\"Caja\"", result);
        Assert.Contains("\"usedFallback\":true", result);
        Assert.Single(session.SpooledFiles("Caja"));
    }

    [Fact]
    public async Task AComandaWithoutKeyIsAnsweredWithTheJournalsMessage()
    {
        var session = await HostSession.StartAsync("acme");

        var result = await PrintComandaAsync(session, "1", """ "destino":"BAR" """);

        Assert.Contains("\"success\":false", result);
        Assert.Contains("La comanda necesita una clave unica o su identificador antes de imprimir.", result);
        // PrintAsync creates the spool folder, so its absence proves that nothing reached the
        // printer.
        Assert.False(Directory.Exists(session.Spool));
    }

    [Fact]
    public async Task PrintCurrentPrintsThePageAndPrintHtmlPrintsNothing()
    {
        var session = await HostSession.StartAsync("acme");

        await session.RunAsync("""page {"type":"printHtml","payload":{"html":"<p>x</p>"}}""");
        Assert.Contains("alerta: Lanrera App: La impresion HTML no esta habilitada.", await WaitForScreenAsync(session, "alerta:"));
        // OK is a button of the alert and dismisses it.
        await session.RunAsync("click OK");
        Assert.False(Directory.Exists(session.Spool));

        await session.RunAsync("""page {"type":"printCurrent","payload":{}}""");
        await Task.Delay(300);
        var page = Assert.Single(session.SpooledFiles("Caja"));
        Assert.Equal("https://acme.app.tenants-host.example/", File.ReadAllText(page));
    }

    [Fact]
    public async Task TestPrintsFromThePrinterManager()
    {
        var session = await HostSession.StartAsync("acme");
        // With no destinations passed, the list sent back is empty.
        await OpenPrinterSettingsAsync(session);
        await session.RunAsync("click Administrar impresoras");

        // Find checks the exact full text, so Probar does not match "Probar con vista previa", and
        // that longer click reaches its own button.
        await session.RunAsync("click Probar");
        Assert.Contains("Barra 58mm: Impreso en Barra 58mm.", await WaitForScreenAsync(session, "Impreso en"));
        Assert.Single(session.SpooledFiles("Barra 58mm"));

        await session.RunAsync("click Probar con vista previa");
        var preview = await WaitForScreenAsync(session, "Prueba de PDF original");
        Assert.Contains("botón: Imprimir…", preview);
        Assert.DoesNotContain("deshabilitado", preview);
    }

    [Fact]
    public async Task ReadScaleOnAMissingPortIsAnsweredWithTheServicesMessage()
    {
        // The extra fragment adds windows_scale_port set to COM9, which the service then reports
        // as unavailable.
        var session = await HostSession.StartAsync("acme", """, "windows_scale_port": "COM9" """);

        await session.RunAsync("""page {"type":"readScale","payload":{"requestId":"r1"}}""");

        // The answer reaches the page as a LanreraScale.__complete script carrying the request id
        // r1.
        var script = await session.WaitForScriptAsync("LanreraScale.__complete(\"r1\"");
        Assert.Contains("El puerto configurado (COM9) no esta disponible.", script);
    }

    [Fact]
    public async Task ReadScaleReturnsTheLastWeightOfAScaleThatSendsWithoutPause()
    {
        // The stand-in scale stands over a listed serial port in its own mount namespace, so the
        // app runs there as its own program (examples/Host), fed one command on its console.
        var folder = Directory.CreateTempSubdirectory("zentavia-test-").FullName;
        // HostStandIn reads this folder through ZENTAVIA_HOST_DATA, so the company and the scale
        // port are already saved when the app starts.
        File.WriteAllText(Path.Combine(folder, "preferences.json"), """{"app_url": "acme", "windows_scale_port": "/dev/ttyS0"}""");
        var scale = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/scale/scale.py"));
        // The script path climbs five folders from the test output to the repository. Everything
        // after -- is the command run under the scale.
        var start = new ProcessStartInfo("python3", [scale, "--weight", "2.5", "--continuous", "--", "dotnet", Path.Combine(AppContext.BaseDirectory, "Host.dll")])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            Environment = { ["ZENTAVIA_HOST_DATA"] = folder }
        };
        using var host = Process.Start(start)!;

        // Each line written to standard input is one console command for the host.
        await host.StandardInput.WriteLineAsync("""page {"type":"readScale","payload":{"requestId":"r1"}}""");
        string? line;
        // Lines are read until the completion script for r1 appears or output ends; a null line
        // then fails the final assertion.
        do
        {
            line = await host.StandardOutput.ReadLineAsync();
        }
        while (line is not null && !line.Contains("LanreraScale.__complete(\"r1\"", StringComparison.Ordinal));
        // Closing standard input gives the host end of input before the test waits for it to exit.
        host.StandardInput.Close();
        await host.WaitForExitAsync();

        // The weight 2.5 must come back written with three decimals, as 2.500.
        Assert.Contains("\"success\":true,\"weight\":2.500,", line);
    }

    [Fact]
    public async Task ABridgeLinkIsObeyedOnlyFromTheLoadedCompanyPage()
    {
        var session = await HostSession.StartAsync("acme");
        // Single also asserts that the page holds exactly one WebView.
        var view = await session.OnUiAsync(() => session.Host.Window.Page!.GetVisualTreeDescendants().OfType<WebView>().Single());
        const string openSettings = "lanreraapp://bridge?payload=%7B%22type%22%3A%22openSettings%22%7D";

        // Another site starts a navigation to the company and sends the link before that loads.
        await session.OnUiAsync(() =>
        {
            // The source is another site while Navigating is raised for the company address, which
            // stands for a navigation that has started but not finished. A link sent at that point
            // must not open settings.
            view.Source = "https://other-site.example/";
            return ((IWebView)view).Navigating(WebNavigationEvent.NewPage, "https://acme.app.tenants-host.example/");
        });
        await session.OnUiAsync(() => view.Source = openSettings);
        await Task.Delay(300);
        Assert.DoesNotContain("Impresoras", await session.RunAsync("show"));

        // Once the company page itself is the source, the same link must be obeyed.
        await session.OnUiAsync(() => view.Source = "https://acme.app.tenants-host.example/");
        await session.OnUiAsync(() => view.Source = openSettings);
        await WaitForScreenAsync(session, "Impresoras");
    }

    /// <summary>
    /// Opens Impresoras from the settings panel and answers, as the page would, the request for
    /// its destinations.
    /// </summary>
    private static async Task OpenPrinterSettingsAsync(HostSession session, params string[] destinations)
    {
        await session.RunAsync("""page {"type":"openSettings"}""");
        await WaitForScreenAsync(session, "Impresoras");
        await session.RunAsync("click Impresoras");
        var request = await session.WaitForScriptAsync("requestComandaDestinations(");
        // The id is taken from the first quoted argument: for requestComandaDestinations("7", …)
        // it is 7.
        var requestId = request.Split("requestComandaDestinations(\"")[1].Split('"')[0];
        var list = string.Join(",", destinations.Select(code => $"\"{code}\""));
        // With $$$, only the triple braces interpolate, so the single and double braces stay
        // literal JSON.
        await session.RunAsync($$$"""page {"type":"comandaDestinationsResult","payload":{"requestId":"{{{requestId}}}","success":true,"destinos":[{{{list}}}]}}""");
        await WaitForScreenAsync(session, "Destinos actualizados");
    }

    private static async Task<string> PrintComandaAsync(HostSession session, string requestId, string fields)
    {
        // HostSession.Pdf builds the document from the size pair (80, 100), and it is sent as a
        // PDF data URL.
        var pdf = Convert.ToBase64String(HostSession.Pdf((80, 100)));
        await session.RunAsync($$$"""page {"type":"printComanda","payload":{"requestId":"{{{requestId}}}","automatico":true,"base64":"data:application/pdf;base64,{{{pdf}}}",{{{fields}}}}}""");
        return await session.WaitForScriptAsync($"LanreraPrint.__complete(\"{requestId}\"");
    }

    /// <summary>
    /// The screen is polled up to 100 times 50 ms apart, about five seconds, and unlike
    /// AndroidScaleTests.WaitAsync it throws when the text never shows.
    /// </summary>
    private static async Task<string> WaitForScreenAsync(HostSession session, string text)
    {
        for (var attempt = 0; attempt < 100; attempt++)
        {
            var screen = await session.RunAsync("show");
            if (screen.Contains(text, StringComparison.Ordinal))
            {
                return screen;
            }

            await Task.Delay(50);
        }

        throw new TimeoutException("The screen never showed " + text);
    }
}
