/*
 * Sends printer-language bytes to a named Windows printer through the spooler without rendering
 * them. SendAsync runs on a thread-pool task and calls winspool in a fixed order: open the
 * printer, start the document, start the page, write once per copy, end the page, end the
 * document, close the handle. A failed open, start, write or end-page call throws Win32Exception,
 * and the finally blocks still end the document and close the handle.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace CalvoNex.Agent;

/// <summary>
/// 프린터 명령 언어 바이트(ZPL·ESC/POS)를 렌더링 없이 Windows 스풀러로 보낸다(RAW 모드).
/// </summary>
public static class RawPrinter
{
    /// <summary>
    /// It is a class rather than a struct, so passing it marshals a pointer to its fields, as
    /// StartDocPrinter level 1 expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DOC_INFO_1
    {
        public string? pDocName;
        public string? pOutputFile;
        /// <summary>
        /// The value "RAW" makes the spooler pass the bytes to the printer unchanged.
        /// </summary>
        public string? pDatatype;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern bool OpenPrinter(string pPrinterName, out nint phPrinter, nint pDefault);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int StartDocPrinter(nint hPrinter, int level, [In] DOC_INFO_1 pDocInfo);

    [DllImport("winspool.drv", SetLastError = true, ExactSpelling = true)]
    private static extern bool StartPagePrinter(nint hPrinter);

    [DllImport("winspool.drv", SetLastError = true, ExactSpelling = true)]
    private static extern bool WritePrinter(nint hPrinter, byte[] pBuf, int cbBuf, out int pcWritten);

    [DllImport("winspool.drv", SetLastError = true, ExactSpelling = true)]
    private static extern bool EndPagePrinter(nint hPrinter);

    [DllImport("winspool.drv", SetLastError = true, ExactSpelling = true)]
    private static extern bool EndDocPrinter(nint hPrinter);

    [DllImport("winspool.drv", SetLastError = true, ExactSpelling = true)]
    private static extern bool ClosePrinter(nint hPrinter);

    /// <summary>
    /// One document holding the data once per copy, sent off the caller's thread. A failed
    /// spooler call throws Win32Exception.
    /// </summary>
    public static Task SendAsync(string printer, byte[] data, int copies, string jobName) => Task.Run(() =>
    {
        if (!OpenPrinter(printer, out var h, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            if (StartDocPrinter(h, 1, new DOC_INFO_1 { pDocName = jobName, pDatatype = "RAW" }) == 0)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                if (!StartPagePrinter(h)) throw new Win32Exception(Marshal.GetLastWin32Error());
                // For example, copies 3 writes the same bytes three times into one job, and copies
                // 0 writes nothing. A write that reports fewer bytes than data.Length counts as a
                // failure.
                for (int i = 0; i < copies; i++)
                    if (!WritePrinter(h, data, data.Length, out int written) || written != data.Length)
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                if (!EndPagePrinter(h)) throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            finally
            {
                // Runs even after a failed page or write, so the started job is closed; its result
                // is not checked.
                EndDocPrinter(h);
            }
        }
        finally
        {
            // Reached only after a successful open, because a failed open throws before this try.
            ClosePrinter(h);
        }
    });
}
