/*
 * Fits a PDF onto a paper size that a Windows printer driver offers. Prepare asks the driver for
 * its paper list through DeviceCapabilitiesW and converts each entry to inches. PrepareForPapers
 * then chooses the paper needing the least shrinking to fit the PDF width whose length still holds
 * a scaled page. It redraws every page at the top-left of that paper and returns the chosen paper
 * size.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace ZentaVia.Services;

internal static class WindowsPrinterPdfLayout
{
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode,
        EntryPoint = "DeviceCapabilitiesW")]
    private static extern int DeviceCapabilities(
        string device, string? port, short capability, nint output, nint devMode);

    internal static (double WidthInches, double HeightInches) Prepare(
        string source, string destination, string printerName,
        double widthInches, double heightInches, CancellationToken token)
    {
        const short DcPaperSize = 3;
        // The first call, with a null buffer, returns only the entry count used to size the
        // buffer.
        var capabilityCount = DeviceCapabilities(printerName, null, DcPaperSize,
            IntPtr.Zero, IntPtr.Zero);
        if (capabilityCount <= 0 || capabilityCount > 4096)
            throw new InvalidOperationException("El controlador no informó tamaños de papel válidos.");
        // Each paper entry is two 32-bit ints (width, height), which is why entry i is read at
        // offset i * 8.
        var buffer = Marshal.AllocHGlobal(capabilityCount * sizeof(int) * 2);
        var papers = new List<(double Width, double Height)>();
        try
        {
            var count = DeviceCapabilities(printerName, null, DcPaperSize, buffer, IntPtr.Zero);
            if (count < 0) throw new Win32Exception();
            // Printer drivers can update this value after the buffer is sized.
            // Refuse a larger count instead of reading beyond the buffer.
            if (count > capabilityCount)
                throw new InvalidOperationException("Cambió la configuración de papel. Vuelve a intentar.");
            for (var i = 0; i < count; i++)
            {
                // Sizes come in tenths of a millimetre, and 254 of them make an inch; e.g. 800
                // gives about 3.15.
                var w = Marshal.ReadInt32(buffer, i * 8) / 254.0;
                var h = Marshal.ReadInt32(buffer, i * 8 + 4) / 254.0;
                if (w > 0 && h > 0) papers.Add((w, h));
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
        return PrepareForPapers(source, destination, papers, widthInches, heightInches, token);
    }

    internal static (double WidthInches, double HeightInches) PrepareForPapers(
        string source, string destination,
        IEnumerable<(double Width, double Height)> papers,
        double widthInches, double heightInches, CancellationToken token)
    {
        const double tolerance = 0.0001;
        if (!double.IsFinite(widthInches) || !double.IsFinite(heightInches) ||
            widthInches <= 0 || heightInches <= 0)
            throw new InvalidDataException("El PDF no tiene dimensiones válidas.");

        // Prefer the paper needing the least scaling, then the closest width,
        // then the shortest sufficient height.
        var candidates = papers
            .Where(p => double.IsFinite(p.Width) && double.IsFinite(p.Height) &&
                        p.Width > 0 && p.Height > 0)
            .Select(p => (p.Width, p.Height,
                ScaleToWidth: Math.Min(1.0, p.Width / widthInches)))
            .Where(p => p.Height + tolerance >= heightInches * p.ScaleToWidth)
            .OrderByDescending(p => p.ScaleToWidth)
            .ThenBy(p => Math.Abs(p.Width - widthInches))
            .ThenBy(p => p.Height)
            .ToList();
        if (candidates.Count == 0)
            throw new InvalidOperationException(
                "El controlador no ofrece un papel con largo suficiente para el PDF ajustado al " +
                "ancho. Configura un formato más largo.");
        var paper = candidates[0];
        token.ThrowIfCancellationRequested();
        using var input = XPdfForm.FromFile(source);
        using var output = new PdfDocument();
        for (var i = 1; i <= input.PageCount; i++)
        {
            token.ThrowIfCancellationRequested();
            input.PageNumber = i;
            var page = output.AddPage();
            // Each output page takes the chosen paper size, not the PDF's own size.
            page.Width = XUnit.FromInch(paper.Width);
            page.Height = XUnit.FromInch(paper.Height);
            using var graphics = XGraphics.FromPdfPage(page);
            // XGraphics works in points, 72 per inch, so the PDF width and height are converted
            // and shrunk by the chosen scale.
            graphics.DrawImage(input, 0, 0,
                widthInches * 72 * paper.ScaleToWidth,
                heightInches * 72 * paper.ScaleToWidth);
        }
        output.Save(destination);
        return (paper.Width, paper.Height);
    }
}
