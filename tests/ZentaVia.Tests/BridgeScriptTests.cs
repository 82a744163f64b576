/*
 * Runs the bridge script from MainPage against a stubbed browser page inside a Jint engine and
 * checks which messages reach chrome.webview.postMessage. Every test calls Load, which builds the
 * page stubs first and then executes the bridge script, so the script sees window, document and
 * pdfjsLib when it installs itself. The tests then drive the script through its globals, simulated
 * key events and timers that fire by hand. They assert on the recorded posted array. The
 * request/response objects (LanreraScale, LanreraPrint) are completed by calling their __complete
 * with the requestId taken from the posted payload.
 */
using Jint;

namespace ZentaVia.Tests;

/// <summary>
/// The bridge script that MainPage installs, run in a JavaScript interpreter with a minimal
/// window and document whose chrome.webview.postMessage records each message.
/// </summary>
public sealed class BridgeScriptTests
{
    /// <summary>
    /// Each posted message is round-tripped through JSON, so a test sees only plain data.
    /// setTimeout only stores the callback under its delay, and fireTimers(ms) runs the callbacks
    /// whose delay equals ms, so timer-based code runs only when a test asks. key() sends a fake
    /// event to every listener registered for that type. The pdfjsLib stub opens a one-page
    /// document whose viewport is 226.77 by 280.
    /// </summary>
    private const string Page = """
        var window = this;
        window.self = window;
        window.top = window;
        var console = { info: function () {} };
        var posted = [];
        window.chrome = { webview: { postMessage: function (message) { posted.push(JSON.parse(JSON.stringify(message))); } } };
        window.location = { origin: 'https://acme.app.tenants-host.example', href: 'https://acme.app.tenants-host.example/' };
        window.addEventListener = function () {};
        var timers = {}, nextTimer = 0;
        window.setTimeout = function (fn, ms) { timers[++nextTimer] = { fn: fn, ms: ms }; return nextTimer; };
        window.clearTimeout = function (id) { delete timers[id]; };
        window.setInterval = function () { return 0; };
        window.clearInterval = function () {};
        function fireTimers(ms) { for (var id in timers) { if (timers[id].ms === ms) { var t = timers[id]; delete timers[id]; t.fn(); } } }
        var listeners = {};
        var document = { title: 'Ventas', baseURI: 'https://acme.app.tenants-host.example/',
            addEventListener: function (type, fn) { (listeners[type] = listeners[type] || []).push(fn); } };
        function key(type, name, ctrl) { listeners[type].forEach(function (fn) { fn({ key: name, ctrlKey: !!ctrl, preventDefault: function () {}, stopPropagation: function () {} }); }); }
        window.lanreraPdfViewer = {};
        window.pdfjsLib = { getDocument: function () { return { promise: Promise.resolve({ numPages: 1,
            getPage: function () { return Promise.resolve({ getViewport: function () { return { width: 226.77, height: 280 }; } }); },
            destroy: function () { return Promise.resolve(); } }) }; } };
        """;

    /// <summary>
    /// The stub page must run first: the bridge script needs window, document and the PDF stubs to
    /// exist when it executes.
    /// </summary>
    private static Engine Load()
    {
        var engine = new Engine();
        engine.Execute(Page);
        engine.Execute(MainPage.CreateBridgeScript());
        return engine;
    }

    /// <summary>
    /// Returns the whole posted array as a JSON string, so substring checks see JSON-escaped text.
    /// </summary>
    private static string Posted(Engine engine) => engine.Evaluate("JSON.stringify(posted)").AsString();

    [Fact]
    public void EachPrintAndSettingsEntryPostsItsMessageAndTheScriptInstallsOnce()
    {
        var engine = Load();
        engine.Execute(MainPage.CreateBridgeScript());

        // The print() call and Ctrl+P each give printCurrent, and openSettings gives one
        // openSettings message.
        engine.Execute("window.print(); key('keydown', 'p', true); window.LanreraApp.openSettings();");
        // Two 'm' press sequences, each followed by the 1200 ms timers, add only one openSettings
        // to the expected list.
        engine.Execute("key('keydown', 'm'); key('keyup', 'm'); fireTimers(1200); key('keydown', 'M'); fireTimers(1200);");
        engine.Execute("window.printJS({ type: 'image', printable: 'ticket.png', documentTitle: 'Ticket' });");
        engine.Execute("window.lanreraBlazorPdfPrint.print('https://acme.app.tenants-host.example/a.pdf', 'A');");
        engine.Execute("window.lanreraPdfViewer.printUrl('https://acme.app.tenants-host.example/b.pdf', 'B');");

        var types = engine.Evaluate("posted.map(function (m) { return m.type; }).join(',')").AsString();
        Assert.Equal("printCurrent,printCurrent,openSettings,openSettings,printHtml,printPdf,printPdf", types);
        // After two installs, only one keydown listener is registered.
        Assert.Equal(1, engine.Evaluate("listeners.keydown.length").AsNumber());
        var posted = Posted(engine);
        // The quotes inside the generated img tag appear as \" because the array was stringified.
        Assert.Contains("<img src=\\\"ticket.png\\\"", posted);
        Assert.Contains("\"url\":\"https://acme.app.tenants-host.example/b.pdf\",\"fileName\":\"B\"", posted);
    }

    [Fact]
    public void ReadWeightPostsReadScaleAndResolvesWithWhatCompleteGives()
    {
        var engine = Load();

        // result stays undefined until a __complete call with the matching requestId.
        engine.Execute("var result; window.LanreraScale.readWeight().then(function (r) { result = r; });");
        // A completion with an unknown requestId must be ignored; otherwise result.weight would be
        // 9.
        engine.Execute("window.LanreraScale.__complete('other', { weight: 9 });");
        engine.Execute("window.LanreraScale.__complete(posted[0].payload.requestId, { success: true, weight: 1.25 });");

        Assert.Equal("readScale", engine.Evaluate("posted[0].type").AsString());
        Assert.Equal(1.25, engine.Evaluate("result.weight").AsNumber());
    }

    [Fact]
    public void PrintComandaPostsAnAutomaticRequestWithThePageSize()
    {
        var engine = Load();

        engine.Execute("var result; window.LanreraPrint.printComanda({ url: 'https://acme.app.tenants-host.example/c.pdf', destino: 'COCINA' }).then(function (r) { result = r; });");
        engine.Execute("window.LanreraPrint.__complete(posted[0].payload.requestId, { success: true, printerName: 'Cocina' });");

        Assert.Equal("printComanda", engine.Evaluate("posted[0].type").AsString());
        Assert.True(engine.Evaluate("posted[0].payload.automatico").AsBoolean());
        Assert.Equal("COCINA", engine.Evaluate("posted[0].payload.destino").AsString());
        // The stub viewport is in PDF points, at 72 per inch, so 226.77 / 72 ≈ 3.149606 inches.
        // The comparison uses 6 decimal places.
        Assert.Equal(226.77 / 72, engine.Evaluate("posted[0].payload.pdfPageWidthInches").AsNumber(), 6);
        Assert.Equal(280.0 / 72, engine.Evaluate("posted[0].payload.pdfPageHeightInches").AsNumber(), 6);
        Assert.Equal("Cocina", engine.Evaluate("result.printerName").AsString());
    }
}
