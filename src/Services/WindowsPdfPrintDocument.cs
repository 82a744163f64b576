/*
 * Checks that a PDF has between 1 and 100 pages, all of one size, and copies it into the output
 * folder as source.pdf. It returns that shared page size in inches. Sizes are read with
 * Windows.Data.Pdf. The copy is skipped when the source already is that target file.
 */
using Windows.Data.Pdf;
using Windows.Storage;

namespace ZentaVia.Services;

internal static class WindowsPdfPrintDocument
{
    public static async Task<(double WidthInches, double HeightInches)> PrepareAsync(
        string pdfPath,
        string outputFolder,
        CancellationToken cancellationToken)
    {
        var file = await StorageFile.GetFileFromPathAsync(pdfPath).AsTask(cancellationToken);
        var pdf = await PdfDocument.LoadFromFileAsync(file).AsTask(cancellationToken);

        var pageCount = pdf.PageCount;
        if (pageCount is < 1 or > 100)
            throw new InvalidDataException("El PDF debe tener entre 1 y 100 paginas.");

        // PDF page sizes are reported in DIPs: 96 per inch.
        double expectedWidth = 0;
        double expectedHeight = 0;
        for (uint pageIndex = 0; pageIndex < pdf.PageCount; pageIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var page = pdf.GetPage(pageIndex);
            // For example, a width of 816 DIPs gives 816 / 96 = 8.5 inches.
            var widthInches = page.Size.Width / 96.0;
            var heightInches = page.Size.Height / 96.0;
            if (pageIndex == 0)
            {
                expectedWidth = widthInches;
                expectedHeight = heightInches;
            }

            // Page 0 sets the reference size, so a zero-sized first page fails here too; later
            // pages may differ by at most 0.01 inch.
            if (expectedWidth <= 0 || expectedHeight <= 0 ||
                Math.Abs(widthInches - expectedWidth) > 0.01 ||
                Math.Abs(heightInches - expectedHeight) > 0.01)
            {
                throw new InvalidDataException("El PDF debe tener paginas del mismo tamaño para esta impresion.");
            }
        }

        var preparedPath = Path.Combine(outputFolder, "source.pdf");
        // Copying a file onto itself would have File.Create truncate the source before it is read.
        if (!string.Equals(Path.GetFullPath(pdfPath), Path.GetFullPath(preparedPath),
            StringComparison.OrdinalIgnoreCase))
        {
            await using var input = File.OpenRead(pdfPath);
            // File.Create replaces any existing source.pdf.
            await using var output = File.Create(preparedPath);
            await input.CopyToAsync(output, cancellationToken);
        }

        return (expectedWidth, expectedHeight);
    }
}
