/*
 * Checks the Windows printing helpers directly: the printer catalog, the choice of paper that
 * PrepareForPapers makes for a PDF page, and the same-size page check with its size result from
 * WindowsPdfPrintDocument.PrepareAsync. The PDFs are built with HostSession.Pdf in temporary
 * folders, and sizes are passed in inches.
 */
using ZentaVia.Services;

namespace ZentaVia.Tests;

public sealed class PrintRuleTests
{
    [Fact]
    public async Task ThePrinterListMarksTheWindowsDefault()
    {
        // The test expects exactly these three names, in this order, with Caja as the only system
        // default.
        var catalog = await new PlatformPrintService().GetAvailablePrintersAsync(CancellationToken.None);

        Assert.True(catalog.Success);
        Assert.Equal(["Barra 58mm", "Caja", "Cocina 80mm"], catalog.Printers.Select(printer => printer.Name));
        Assert.Equal("Caja", Assert.Single(catalog.Printers, printer => printer.IsSystemDefault).Name);
    }

    [Fact]
    public void TheLayoutPicksTheLeastScaledPaperAndRefusesOneTooShort()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var source = Path.Combine(folder, "source.pdf");
        File.WriteAllBytes(source, HostSession.Pdf((80, 100)));
        var output = Path.Combine(folder, "print.pdf");
        // Millimetres per inch; dividing by it turns millimetre sizes into the inches
        // PrepareForPapers takes.
        const double mm = 25.4;

        // 58 mm paper would scale the page down; both 80 mm papers fit, the shorter one wins.
        var paper = WindowsPrinterPdfLayout.PrepareForPapers(source, output,
            [(58 / mm, 210 / mm), (80 / mm, 3276 / mm), (80 / mm, 297 / mm)], 80 / mm, 100 / mm, CancellationToken.None);
        Assert.Equal((80 / mm, 297 / mm), paper);
        Assert.True(File.Exists(output));

        // A 90 mm long paper is shorter than the 100 mm page, so no paper fits and the error
        // message must say the paper is not long enough.
        var error = Assert.Throws<InvalidOperationException>(() => WindowsPrinterPdfLayout.PrepareForPapers(
            source, output, [(80 / mm, 90 / mm)], 80 / mm, 100 / mm, CancellationToken.None));
        Assert.Contains("largo suficiente", error.Message);
    }

    [Fact]
    public async Task ThePdfCheckRefusesPagesOfDifferentSizes()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var mixed = Path.Combine(folder, "mixed.pdf");
        File.WriteAllBytes(mixed, HostSession.Pdf((80, 100), (80, 120)));
        var same = Path.Combine(folder, "same.pdf");
        File.WriteAllBytes(same, HostSession.Pdf((80, 100), (80, 100)));

        // Pages of 100 and 120 mm length in one file are rejected.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            WindowsPdfPrintDocument.PrepareAsync(mixed, folder, CancellationToken.None));
        // Matching pages give the page size in inches: 80 / 25.4 ≈ 3.150 and 100 / 25.4 ≈ 3.937.
        var (width, height) = await WindowsPdfPrintDocument.PrepareAsync(same, folder, CancellationToken.None);
        Assert.Equal(80 / 25.4, width, 3);
        Assert.Equal(100 / 25.4, height, 3);
        // PrepareAsync leaves a source.pdf in the work folder it was given.
        Assert.True(File.Exists(Path.Combine(folder, "source.pdf")));
    }
}
