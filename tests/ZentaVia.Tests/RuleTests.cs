/*
 * Pins the rules that the print and scale jobs rely on. They cover parsing bridge payloads into
 * PrintRequest, normalizing company addresses, editing the printer draft and the per-company
 * routing stored in Preferences. The journal keys for automatic comandas, scale frame parsing,
 * ESC/POS image bytes and Android printer resolution and checks are covered too. Most tests are
 * pure calls on the services. RoutingIsStoredPerCompany starts a HostSession and runs on its UI
 * thread, because it uses Preferences.
 */
using System.Text.Json;
using Microsoft.Maui.Storage;
using ZentaVia.Models;
using ZentaVia.Services;

namespace ZentaVia.Tests;

/// <summary>
/// The rules that the jobs rest on.
/// </summary>
public sealed class RuleTests
{
    private const string Company = "https://acme.app.tenants-host.example/";

    /// <summary>
    /// Relative URLs in a payload resolve against the /ventas/ page, so "a.pdf" becomes
    /// …/ventas/a.pdf.
    /// </summary>
    private static PrintRequest Request(string json) =>
        PrintRequest.FromBridgePayload(JsonDocument.Parse(json).RootElement, new Uri("https://acme.app.tenants-host.example/ventas/"));

    [Fact]
    public void ABridgePayloadBecomesAPrintRequest()
    {
        // A numeric url is skipped, and pdfUrl wins over href.
        Assert.Equal("https://acme.app.tenants-host.example/ventas/a.pdf", Request("""{"url":5,"pdfUrl":"a.pdf","href":"b.pdf"}""").Url);
        Assert.Equal("https://acme.app.tenants-host.example/ventas/b.pdf", Request("""{"href":"b.pdf"}""").Url);
        // A bare JSON string counts as the URL; its leading slash resolves from the host root, not
        // from /ventas/.
        Assert.Equal("https://acme.app.tenants-host.example/comandas/c.pdf", Request("\"/comandas/c.pdf\"").Url);
        // The data: prefix is stripped from base64, and a plain data property is also accepted.
        Assert.Equal("QUJD", Request("""{"base64":"data:application/pdf;base64,QUJD"}""").Base64Pdf);
        Assert.Equal("QUJD", Request("""{"data":"QUJD"}""").Base64Pdf);

        // The empty numero falls back to numeroComanda (12 → "12"), and destino is trimmed and
        // upper-cased. The string "true" does not count as automatico, and a negative page width
        // becomes 0.
        var comanda = Request("""{"numero":"","numeroComanda":12,"destino":" cocina ","automatico":"true","pdfPageWidthInches":-1,"pdfPageHeightInches":3.5}""");
        Assert.Equal("12", comanda.ComandaNumber);
        Assert.Equal("COCINA", comanda.Destination);
        Assert.False(comanda.IsAutomaticComanda);
        Assert.Equal(0, comanda.PdfPageWidthInches);
        Assert.Equal(3.5, comanda.PdfPageHeightInches);
        // A non-empty numero wins over numeroComanda.
        Assert.Equal("7", Request("""{"numero":"7","numeroComanda":12,"automatico":true}""").ComandaNumber);
        Assert.True(Request("""{"automatico":true}""").IsAutomaticComanda);
    }

    [Fact]
    public void ACompanyIsATenantNameOrAnHttpUrl()
    {
        Assert.True(AppWebviewSettings.TryNormalizeAppUrl(" Acme-2 ", out var tenant));
        Assert.Equal("https://acme-2.app.tenants-host.example/", tenant);
        // An http(s) URL keeps its scheme, and its host is lower-cased and given a trailing slash.
        Assert.True(AppWebviewSettings.TryNormalizeAppUrl("http://Example.com", out var url));
        Assert.Equal("http://example.com/", url);
        // A name that starts with a hyphen fails, and the out value is then empty.
        Assert.False(AppWebviewSettings.TryNormalizeAppUrl("-acme", out var none));
        Assert.Equal("", none);
        Assert.False(AppWebviewSettings.TryNormalizeAppUrl("ftp://example.com", out _));
    }

    [Fact]
    public void ThePrinterDraftKeepsTheUsersDestinationsAndRefusesBadOnes()
    {
        var settings = new AppWebviewSettings { AppUrl = Company, ComandaDestinations = ["BAR", "COCINA"] };
        settings.ComandaDestinationPrinters["COCINA"] = "Cocina 80mm";
        var draft = new PrinterSettingsDraft(settings, false);

        // Only reordering the destinations is not counted as a change.
        draft.Destinations.Reverse();
        Assert.False(draft.HasChanges);

        // BAR is removed by the user, and the merge below must not bring it back even though the
        // incoming settings contain "bar".
        draft.Destinations.RemoveAll(row => row.Code == "BAR");
        // The merge matches the company URL even without the trailing slash. Only POSTRES is new,
        // and it is upper-cased.
        draft.MergeDestinations(new AppWebviewSettings { AppUrl = Company.TrimEnd('/'), ComandaDestinations = ["bar", "postres"] });
        // Destinations from another company are ignored.
        draft.MergeDestinations(new AppWebviewSettings { AppUrl = "https://otra.example/", ComandaDestinations = ["OTRA"] });
        Assert.Equal(["COCINA", "POSTRES"], draft.Destinations.Select(row => row.Code));

        // A printer still assigned to a destination cannot be removed, and the message names each
        // destination that uses it.
        Assert.False(draft.TryRemovePrinter("Cocina 80mm", out var inUse));
        Assert.Equal("Antes de quitarla, reasigna: COCINA.", inUse);
        Assert.True(draft.TryCreateSettings(out var saved, out _));
        Assert.Equal("Cocina 80mm", saved.ComandaDestinationPrinters["COCINA"]);

        // " cocina" normalizes to COCINA, which already exists.
        draft.Destinations.Add(new PrinterDestinationDraft(" cocina", ""));
        Assert.False(draft.TryCreateSettings(out _, out var repeated));
        Assert.Equal("El destino COCINA está repetido.", repeated);
        // A blank code gets its own message instead of a duplicate error.
        draft.Destinations[^1].Code = " ";
        Assert.False(draft.TryCreateSettings(out _, out var empty));
        Assert.Equal("Completa el código del destino o quita la fila vacía.", empty);
    }

    [Fact]
    public void TheSoleValidPrinterBecomesTheDefault()
    {
        // With one printer in the Windows catalog, that printer becomes the comanda default.
        var windows = new PrinterSettingsDraft(new AppWebviewSettings { AppUrl = Company }, false);
        windows.SetWindowsCatalog([new PrinterOption("Caja", "Caja")]);
        Assert.Equal("Caja", windows.Settings.ComandaDefaultPrinterName);

        // In Android mode, a profile with no address is rejected. A valid profile becomes the
        // default, stored by its Id, not by its name.
        var android = new PrinterSettingsDraft(new AppWebviewSettings { AppUrl = Company }, true);
        Assert.False(android.TryApplyProfile(new AndroidPrinterProfile { Name = "Mala", Address = "" }, out _));
        Assert.True(android.TryApplyProfile(new AndroidPrinterProfile { Id = "p1", Name = "Red", Address = "printer.local" }, out _));
        Assert.Equal("p1", android.Settings.ComandaDefaultPrinterName);
    }

    [Fact]
    public async Task RoutingIsStoredPerCompany()
    {
        // No company is given; the session only supplies the host whose UI thread and Preferences
        // the settings service uses.
        var session = await HostSession.StartAsync();
        await session.OnUiAsync(() =>
        {
            var service = new AppWebviewSettingsService();
            var acme = new AppWebviewSettings { AppUrl = Company, WindowsPrinterName = "Caja" };
            service.Save(acme);
            service.SaveComandaDestinationAssignment(acme, null, "cocina", "Cocina 80mm");
            // Printer settings saved for another company must not change what Load returns for
            // this one.
            var other = new AppWebviewSettings { AppUrl = "https://otra.example/", ComandaDefaultPrinterName = "Barra 58mm" };
            service.SavePrinterSettings(other);

            var loaded = service.Load();
            Assert.Equal("Cocina 80mm", loaded.ComandaDestinationPrinters["COCINA"]);
            Assert.Equal("Caja", loaded.WindowsPrinterName);

            // Saving a new comanda default also changes WindowsPrinterName, as Load shows next.
            acme.ComandaDefaultPrinterName = "Barra 58mm";
            service.SavePrinterSettings(acme);
            Assert.Equal("Barra 58mm", service.Load().WindowsPrinterName);

            var broken = new AppWebviewSettings { AppUrl = "https://rota.example/", WindowsPrinterName = " Caja " };
            service.Save(broken);
            // The routing key is this prefix plus the first 24 hex characters of the SHA-256 of
            // the company URL.
            var routingKey = "comanda_print_routing_v1_" +
                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData("https://rota.example/"u8))[..24];
            Assert.True(Preferences.Default.ContainsKey(routingKey));
            // Corrupt stored JSON must not throw. The trimmed WindowsPrinterName is used as the
            // comanda default instead.
            Preferences.Default.Set(routingKey, "{no es json");
            service.ApplyStoredComandaRouting(broken);
            Assert.Equal("Caja", broken.ComandaDefaultPrinterName);
            return true;
        });
    }

    [Fact]
    public void TheJournalKeysEachComandaAndKeepsItsState()
    {
        var journal = new DirectPrintJobJournal(Directory.CreateTempSubdirectory().FullName);
        var request = new PrintRequest { IsAutomaticComanda = true, UniqueKey = " A-1 ", Destination = "cocina" };
        // The key depends on the company and on the destination.
        var key = DirectPrintJobJournal.GetJobKey(request, Company);

        // Trimming, letter case and the trailing slash do not change the key.
        Assert.Equal(key, DirectPrintJobJournal.GetJobKey(
            new PrintRequest { IsAutomaticComanda = true, UniqueKey = "A-1", Destination = "COCINA" }, Company.ToUpperInvariant().TrimEnd('/')));
        Assert.NotEqual(key, DirectPrintJobJournal.GetJobKey(
            new PrintRequest { IsAutomaticComanda = true, UniqueKey = "A-1", Destination = "BAR" }, Company));
        // IdComanda stands in for UniqueKey when building the key.
        Assert.Equal(key, DirectPrintJobJournal.GetJobKey(
            new PrintRequest { IsAutomaticComanda = true, IdComanda = "A-1", Destination = "COCINA" }, Company));
        // A request that is not an automatic comanda has no key.
        Assert.Equal("", DirectPrintJobJournal.GetJobKey(new PrintRequest(), Company));
        // An automatic comanda without any identifier throws instead of getting a key.
        Assert.Throws<InvalidOperationException>(() =>
            DirectPrintJobJournal.GetJobKey(new PrintRequest { IsAutomaticComanda = true }, Company));

        Assert.Null(journal.Read(key));
        journal.Write(key, "printed");
        Assert.Equal("printed", journal.Read(key));
        Assert.Null(journal.Read(""));
        // A key that climbs out of the journal folder is rejected.
        Assert.Throws<ArgumentException>(() => journal.Read("../" + key[3..]));
    }

    [Fact]
    public void ScaleFramesAreParsedAndAccumulated()
    {
        // A leading space and an upper-case unit are accepted. The value must have three decimals
        // and be above zero, and a 33-byte frame is too long.
        Assert.True(ScaleFrameParser.TryParse(" 12.345KG"u8.ToArray(), out var weight));
        Assert.Equal(12.345m, weight);
        Assert.False(ScaleFrameParser.TryParse("1.23kg"u8.ToArray(), out _));
        Assert.False(ScaleFrameParser.TryParse("0.000kg"u8.ToArray(), out _));
        Assert.False(ScaleFrameParser.TryParse(new byte[33], out _));

        var accumulator = new ScaleFrameAccumulator();
        // An incomplete frame with no 0x03 terminator gives nothing yet. The next chunk completes
        // "1.000kg", and 2.500 is reported from that chunk. The trailing "bad" frame leaves it
        // unchanged.
        Assert.False(accumulator.TryAppend("1.0"u8.ToArray(), out _));
        Assert.True(accumulator.TryAppend("00kg\u00032.500kg\u0003bad\u0003"u8.ToArray(), out weight));
        Assert.Equal(2.500m, weight);
        // A buffer of 70 zero bytes followed by a partial weight gives no reading.
        Assert.False(accumulator.TryAppend([.. new byte[70], .. "3.000kg"u8.ToArray().Take(2)], out _));
        Assert.False(accumulator.TryAppend([(byte)'x', 3], out _));
    }

    [Fact]
    public void EscPosImagesAreEncodedInBothModes()
    {
        // 8 x 2 pixels: the first row black on the left half, the second row white.
        var pixels = Enumerable.Range(0, 16).Select(index => index < 4 ? unchecked((int)0xFF000000) : unchecked((int)0xFFFFFFFF)).ToArray();

        var raster = new MemoryStream();
        EscPosImageEncoder.WriteImage(raster, pixels, 8, 2, EscPosImageMode.RasterGsV0);
        // GS v 0 with mode 0, a width of 1 byte (8 pixels) and a height of 2 rows. It is followed
        // by 0xF0 for the four black pixels and 0x00 for the white row.
        Assert.Equal([0x1D, 0x76, 0x30, 0x00, 1, 0, 2, 0, 0xF0, 0x00], raster.ToArray());

        var columns = new MemoryStream();
        EscPosImageEncoder.WriteImage(columns, pixels, 8, 2, EscPosImageMode.ColumnEscStar24);
        var bytes = columns.ToArray();
        // ESC 3 24 sets line spacing to 24 dots. ESC * 33 then sends 24-dot columns, with 8
        // columns given as nL=8, nH=0.
        Assert.Equal([0x1B, 0x33, 24, 0x1B, 0x2A, 33, 8, 0], bytes[..8]);
        // Each column is 3 bytes with the top pixel in the high bit. Column 0 has only its top
        // pixel black, so it is 0x80. Column 4 starts at byte 8 + 4 × 3 = 20 and is white.
        Assert.Equal([0x80, 0, 0], bytes[8..11]);
        Assert.Equal([0, 0, 0], bytes[20..23]);
        // Line feed, then ESC 2 to restore the default line spacing.
        Assert.Equal([0x0A, 0x1B, 0x32], bytes[^3..]);

        // A width of 6 is not a multiple of 8, 15 pixels do not fill 8 × 2, and mode 7 is not a
        // defined mode.
        Assert.Throws<ArgumentException>(() => EscPosImageEncoder.WriteImage(new MemoryStream(), new int[12], 6, 2, EscPosImageMode.RasterGsV0));
        Assert.Throws<ArgumentException>(() => EscPosImageEncoder.WriteImage(new MemoryStream(), new int[15], 8, 2, EscPosImageMode.RasterGsV0));
        Assert.Throws<ArgumentOutOfRangeException>(() => EscPosImageEncoder.WriteImage(new MemoryStream(), pixels, 8, 2, (EscPosImageMode)7));
    }

    [Fact]
    public void AndroidPrintersAreResolvedAndValidated()
    {
        var kitchen = new AndroidPrinterProfile { Id = "k", Name = "Cocina", Address = "10.0.0.5" };
        var bar = new AndroidPrinterProfile { Id = "b", Name = "Barra", Connection = AndroidPrinterConnection.Bluetooth, Address = "00:11:22:33:44:55" };
        var settings = new AppWebviewSettings { AndroidPrinters = [kitchen, bar], ComandaDefaultPrinterName = "k" };
        settings.ComandaDestinationPrinters["BAR"] = "b";

        // Destination lookup trims and ignores case.
        Assert.Equal("b", AndroidPrinterRouting.Resolve(new PrintRequest { Destination = " bar " }, settings).Id);
        // An unassigned destination falls back to the default printer.
        Assert.Equal("k", AndroidPrinterRouting.Resolve(new PrintRequest { Destination = "POSTRES" }, settings).Id);
        // PreferredPrinterName overrides the destination's printer.
        Assert.Equal("k", AndroidPrinterRouting.Resolve(new PrintRequest { PreferredPrinterName = "k", Destination = "BAR" }, settings).Id);
        // Resolve returns a copy, not the stored profile.
        Assert.NotSame(kitchen, AndroidPrinterRouting.Resolve(new PrintRequest(), settings));
        // The preferred name is matched against Id with case intact, so "K" finds nothing.
        Assert.Throws<InvalidOperationException>(() => AndroidPrinterRouting.Resolve(new PrintRequest { PreferredPrinterName = "K" }, settings));
        bar.Address = "bad";
        var invalid = Assert.Throws<InvalidOperationException>(() => AndroidPrinterRouting.Resolve(new PrintRequest { Destination = "BAR" }, settings));
        Assert.Equal("Selecciona una impresora Bluetooth clasico emparejada.", invalid.Message);

        // Only 58 or 80 mm paper is accepted.
        Assert.False(new AndroidPrinterProfile { Name = "A", PaperWidthMm = 70 }.TryValidate(out var paper));
        Assert.StartsWith("Selecciona papel de 58 u 80 mm", paper);
        Assert.False(new AndroidPrinterProfile { Name = "A", WidthDots = 380 }.TryValidate(out _));
        // Port 0 is rejected for a network address.
        Assert.False(new AndroidPrinterProfile { Name = "A", Address = "host", Port = 0 }.TryValidate(out _));
        Assert.False(new AndroidPrinterProfile { Name = "A", Connection = AndroidPrinterConnection.Usb }.TryValidate(out var usb));
        Assert.Equal("Selecciona una impresora USB conectada por OTG.", usb);
        Assert.False(new AndroidPrinterProfile { Name = "A", Connection = AndroidPrinterConnection.SystemPrint }.TryValidate(out _));
        // USB passes once a vendor id is set.
        Assert.True(new AndroidPrinterProfile { Name = "A", Connection = AndroidPrinterConnection.Usb, UsbVendorId = 1 }.TryValidate(out _));

        Assert.Equal("Bluetooth", AndroidPrinterConnectionOption.AllLabels[AndroidPrinterConnectionOption.IndexOf(AndroidPrinterConnection.Bluetooth)]);
        Assert.Equal(AndroidPrinterConnection.Usb, AndroidPrinterConnectionOption.FromIndex(3));
        // An index outside the options resolves to SystemPrint.
        Assert.Equal(AndroidPrinterConnection.SystemPrint, AndroidPrinterConnectionOption.FromIndex(9));
    }
}
