/*
 * Event data pairing a printer name with an AppWebviewSettings instance, both set once here and
 * exposed read-only.
 */
using System;
using ZentaVia.Models;
namespace ZentaVia 
{
    public sealed class PrinterTestEventArgs : EventArgs
    {
        public PrinterTestEventArgs(
            string printerName,
            AppWebviewSettings settings)
        {
            // Arguments are stored unchecked, so nulls reach handlers unchanged.
            PrinterName = printerName;
            Settings = settings;
        }

        public string PrinterName { get; }
        public AppWebviewSettings Settings { get; }
    }
}
