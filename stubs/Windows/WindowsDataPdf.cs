// Stand-in for Windows.Storage.StorageFile and Windows.Data.Pdf (the Windows PDF reader), for the
// net10.0 build only. It hands on to PdfSharpCore to count the pages and read their sizes, which
// are reported in DIPs (96 per inch) as Windows does.
using PdfSharpCore.Pdf.IO;
using Windows.Foundation;
using Size = Windows.Foundation.Size;

namespace Windows.Storage
{
    public interface IStorageFile
    {
        string Path { get; }
    }

    public sealed class StorageFile : IStorageFile
    {
        private StorageFile(string path) => Path = path;

        public string Path { get; }

        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path) =>
            new TaskAsyncOperation<StorageFile>(File.Exists(path)
                ? Task.FromResult(new StorageFile(path))
                : Task.FromException<StorageFile>(new FileNotFoundException("No se encontró el archivo.", path)));
    }
}

namespace Windows.Data.Pdf
{
    public sealed class PdfDocument
    {
        private readonly List<Size> _pageSizes;

        private PdfDocument(List<Size> pageSizes) => _pageSizes = pageSizes;

        public uint PageCount => (uint)_pageSizes.Count;

        public static IAsyncOperation<PdfDocument> LoadFromFileAsync(Windows.Storage.IStorageFile file) =>
            new TaskAsyncOperation<PdfDocument>(Task.Run(() =>
            {
                using var document = PdfReader.Open(file.Path, PdfDocumentOpenMode.Import);
                // PDF points are 72 per inch.
                return new PdfDocument(document.Pages.Cast<PdfSharpCore.Pdf.PdfPage>()
                    .Select(page => new Size(page.Width.Point * 96 / 72, page.Height.Point * 96 / 72))
                    .ToList());
            }));

        public PdfPage GetPage(uint pageIndex) => new(_pageSizes[(int)pageIndex]);
    }

    public sealed class PdfPage(Size size) : IDisposable
    {
        public Size Size { get; } = size;

        public void Dispose()
        {
        }
    }
}
