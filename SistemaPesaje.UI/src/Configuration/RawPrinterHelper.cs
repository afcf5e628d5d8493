/*
 * Sends a byte array straight to a Windows print queue through the spooler API, with the data type
 * set to RAW so the bytes are passed through unprocessed. SendBytes opens the printer, starts a
 * document and then a page, copies the bytes into unmanaged memory and writes them. It then
 * unwinds in reverse order: page, document, printer handle. Nested finally blocks close each stage
 * that was opened, even when a later stage throws. Failures surface as InvalidOperationException
 * carrying the Win32 error code.
 */
using System;
using System.Runtime.InteropServices;

namespace SistemaPesaje.UI.Configuration;

public static class RawPrinterHelper
{
    [DllImport("winspool.Drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pd);

    [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In] DOCINFOW di);

    [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

    public static void SendBytes(string printerName, byte[] bytes)
    {
        SendBytes(printerName, bytes, "RAW Document");
    }

    /// <summary>
    /// A null or whitespace printer name is rejected before any spooler call is made. A blank
    /// documentName falls back to "RAW Document".
    /// </summary>
    public static void SendBytes(string printerName, byte[] bytes, string documentName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
            throw new InvalidOperationException("Nombre de impresora vacío.");

        // The Win32 error is read right after the failed call, because SetLastError keeps it only
        // until the next interop call.
        if (!OpenPrinter(printerName, out var hPrinter, IntPtr.Zero))
            throw new InvalidOperationException($"No se pudo abrir la impresora. Win32={Marshal.GetLastWin32Error()}");

        try
        {
            var di = new DOCINFOW
            {
                pDocName = string.IsNullOrWhiteSpace(documentName) ? "RAW Document" : documentName,
                pDataType = "RAW"
            };

            if (!StartDocPrinter(hPrinter, 1, di))
                throw new InvalidOperationException($"StartDocPrinter falló. Win32={Marshal.GetLastWin32Error()}");

            try
            {
                if (!StartPagePrinter(hPrinter))
                    throw new InvalidOperationException($"StartPagePrinter falló. Win32={Marshal.GetLastWin32Error()}");

                // WritePrinter needs a native pointer, so the managed array is copied into a
                // CoTaskMem block of exactly bytes.Length.
                var pUnmanaged = Marshal.AllocCoTaskMem(bytes.Length);
                try
                {
                    Marshal.Copy(bytes, 0, pUnmanaged, bytes.Length);

                    // Only the boolean result is checked; the count of bytes written is discarded.
                    if (!WritePrinter(hPrinter, pUnmanaged, bytes.Length, out _))
                        throw new InvalidOperationException($"WritePrinter falló. Win32={Marshal.GetLastWin32Error()}");
                }
                finally
                {
                    // The buffer is freed first. EndPagePrinter then runs whether or not the write
                    // succeeded, and its result is ignored.
                    Marshal.FreeCoTaskMem(pUnmanaged);
                    EndPagePrinter(hPrinter);
                }
            }
            finally
            {
                // This is reached only after StartDocPrinter succeeded, so every document that was
                // started is ended.
                EndDocPrinter(hPrinter);
            }
        }
        finally
        {
            // Runs for every handle that opened successfully, including when document or page
            // setup threw.
            ClosePrinter(hPrinter);
        }
    }

    /// <summary>
    /// Field order and the Unicode layout must match DOC_INFO_1W, since the W entry point is used.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class DOCINFOW
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string? pDocName = "RAW Document";
        /// <summary>
        /// Left null so the job goes to the printer port rather than to a file.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string? pOutputFile;
        /// <summary>
        /// SendBytes overwrites pDocName and pDataType, so these initial values act only as
        /// defaults.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string? pDataType = "RAW";
    }
}
