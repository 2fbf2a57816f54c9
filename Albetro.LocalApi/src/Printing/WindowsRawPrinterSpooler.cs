/*
 * Talks to the Windows spooler through winspool calls. Listing and both status reads probe once
 * for the buffer size, allocate native memory, call again to fill it and marshal the structures
 * out before freeing the buffer. Sending opens the printer, starts a RAW document and one page and
 * writes all bytes in a single call. The document and the handle are closed in finally blocks in
 * reverse order of opening. Listing and sending failures become PrinterSpoolException with the
 * Win32 error number, an error code and whether part of the document may have reached the printer.
 * Status reads return null instead of throwing.
 */
using System.Runtime.InteropServices;

namespace Albetro.LocalApi.Printing;

/// <summary>
/// The Windows print spooler through winspool: lists local and connected printers and writes
/// raw ESC/POS documents (datatype RAW), so the printer driver passes the bytes through untouched.
/// </summary>
public sealed class WindowsRawPrinterSpooler : IWindowsPrinterSpooler
{
    /// <summary>
    /// EnumPrinters flags: local printers plus the printer connections known to this account.
    /// </summary>
    private const uint PrinterEnumLocal = 0x00000002;
    private const uint PrinterEnumConnections = 0x00000004;
    /// <summary>
    /// The Win32 "work offline" printer attribute bit, folded into the status by StatusOf.
    /// </summary>
    private const uint PrinterAttributeWorkOffline = 0x00000400;
    /// <summary>
    /// Win32 ERROR_INVALID_PRINTER_NAME, reported as PRINTER_NOT_FOUND.
    /// </summary>
    private const int ErrorInvalidPrinterName = 1801;

    public IReadOnlyList<InstalledPrinter> GetInstalledPrinters()
    {
        const uint flags = PrinterEnumLocal | PrinterEnumConnections;
        // The first call only asks for the buffer size; it fails with no size when the spooler
        // cannot be read, and succeeds with none when no printer is installed.
        if (!EnumPrinters(flags, null, 2, IntPtr.Zero, 0, out var needed, out _) && needed == 0)
            throw Failure("Windows yazıcıları listelenemedi", null, false, Marshal.GetLastWin32Error(), "PRINTER_ENUM_FAILED");
        // Reached with zero only when the probe succeeded, meaning no printers are installed.
        if (needed == 0) return [];
        var buffer = Marshal.AllocHGlobal((int)needed);
        try
        {
            // The second call fills the buffer and gives the entry count; any failure throws the
            // same listing error.
            if (!EnumPrinters(flags, null, 2, buffer, needed, out _, out var count))
                throw Failure("Windows yazıcıları listelenemedi", null, false, Marshal.GetLastWin32Error(), "PRINTER_ENUM_FAILED");

            // Entries sit one after another at the start of the buffer, so entry 2 is read at
            // buffer + 2 × size.
            var size = Marshal.SizeOf<PrinterInfo2>();
            var printers = new List<InstalledPrinter>((int)count);
            for (var index = 0; index < count; index++)
            {
                var info = Marshal.PtrToStructure<PrinterInfo2>(buffer + (index * size));
                // Uses the same offline folding as GetPrinterStatus, so the list and the status
                // read agree.
                var status = StatusOf(info);
                printers.Add(new InstalledPrinter(
                    info.PrinterName ?? string.Empty,
                    info.DriverName ?? string.Empty,
                    info.PortName ?? string.Empty,
                    status,
                    (status & PrinterStatusWatch.Offline) != 0));
            }

            return printers;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    public SpoolResult SendRaw(string printerName, string documentName, byte[] content)
    {
        if (!OpenPrinter(printerName, out var printer, IntPtr.Zero))
        {
            var error = Marshal.GetLastWin32Error();
            // Nothing has been queued yet, so this failure is marked as not printed.
            throw Failure("Yazıcı açılamadı", printerName, false, error, error == ErrorInvalidPrinterName ? "PRINTER_NOT_FOUND" : "PRINTER_OPEN_FAILED");
        }

        try
        {
            // An OutputFile left null sends the document to the printer; datatype RAW keeps the
            // driver from altering the bytes.
            var document = new DocInfo1 { DocumentName = documentName, DataType = "RAW" };
            var jobId = StartDocPrinter(printer, 1, ref document);
            // StartDocPrinter returns the spool job id, or zero on failure.
            if (jobId == 0) throw Failure("Yazdırma işi başlatılamadı", printerName, false, Marshal.GetLastWin32Error(), "PRINTER_SPOOL_FAILED");
            try
            {
                if (!StartPagePrinter(printer))
                    throw Failure("Yazdırma işi başlatılamadı", printerName, false, Marshal.GetLastWin32Error(), "PRINTER_SPOOL_FAILED");
                // Once any byte is in the queue the printer may already be printing it, so a short
                // or failed write counts as possibly printed.
                if (!WritePrinter(printer, content, content.Length, out var written) || written != content.Length)
                    throw Failure("Fiş yazıcı kuyruğuna eksik yazıldı", printerName, written > 0, Marshal.GetLastWin32Error(), "PRINTER_WRITE_FAILED");
                // A failed write throws before this line, skipping the page end; the outer finally
                // still ends the document.
                EndPagePrinter(printer);
            }
            finally
            {
                // Runs after a failed page start or write too, so the spool document is always
                // closed before the handle.
                EndDocPrinter(printer);
            }

            // This job id is what GetJobStatus takes later.
            return new SpoolResult(jobId);
        }
        finally
        {
            // Runs on every path once OpenPrinter has succeeded.
            ClosePrinter(printer);
        }
    }

    public uint? GetJobStatus(string printerName, int windowsJobId)
    {
        if (!OpenPrinter(printerName, out var printer, IntPtr.Zero)) return null;
        try
        {
            // The probe's result is ignored and only the needed size is used; a size of zero or
            // less, as when the job has left the queue, gives null.
            GetJob(printer, windowsJobId, 1, IntPtr.Zero, 0, out var needed);
            if (needed <= 0) return null;
            var buffer = Marshal.AllocHGlobal(needed);
            try
            {
                // Only the Status bits of the job record are returned; a failed second call gives
                // null.
                return GetJob(printer, windowsJobId, 1, buffer, needed, out _)
                    ? Marshal.PtrToStructure<JobInfo1>(buffer).Status
                    : null;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            ClosePrinter(printer);
        }
    }

    public uint? GetPrinterStatus(string printerName)
    {
        if (!OpenPrinter(printerName, out var printer, IntPtr.Zero)) return null;
        try
        {
            // Same probe-then-fetch pattern at level 2 for the printer's own record.
            GetPrinter(printer, 2, IntPtr.Zero, 0, out var needed);
            if (needed <= 0) return null;
            var buffer = Marshal.AllocHGlobal(needed);
            try
            {
                // StatusOf adds the offline bit for printers set to work offline.
                return GetPrinter(printer, 2, buffer, needed, out _)
                    ? StatusOf(Marshal.PtrToStructure<PrinterInfo2>(buffer))
                    : null;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            ClosePrinter(printer);
        }
    }

    /// <summary>
    /// A printer set to "Use Printer Offline" keeps a clear status while holding every job, so
    /// that attribute is reported as the offline bit.
    /// </summary>
    private static uint StatusOf(PrinterInfo2 info) =>
        (info.Attributes & PrinterAttributeWorkOffline) != 0 ? info.Status | PrinterStatusWatch.Offline : info.Status;

    /// <summary>
    /// Builds, for example, "Yazıcı açılamadı: Kitchen (Windows hata kodu 1801)."; the printer part
    /// is left out when no name is given.
    /// </summary>
    private static PrinterSpoolException Failure(string message, string? printerName, bool mayHavePrinted, int nativeErrorCode, string errorCode) =>
        new($"{message}{(printerName is null ? "" : $": {printerName}")} (Windows hata kodu {nativeErrorCode}).", mayHavePrinted, nativeErrorCode, errorCode);

    /// <summary>
    /// Sequential Unicode layout marshals the strings as wide-char pointers; field order must match
    /// the native record, since winspool reads by offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo1
    {
        public string DocumentName;
        public string? OutputFile;
        public string DataType;
    }

    /// <summary>
    /// Marshal.SizeOf of this struct is the stride between entries when listing, so a missing,
    /// added or reordered field misreads every entry after the first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterInfo2
    {
        public string? ServerName;
        public string? PrinterName;
        public string? ShareName;
        public string? PortName;
        public string? DriverName;
        public string? Comment;
        public string? Location;
        public IntPtr DevMode;
        public string? SepFile;
        public string? PrintProcessor;
        public string? DataType;
        public string? Parameters;
        public IntPtr SecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint Jobs;
        public uint AveragePagesPerMinute;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct JobInfo1
    {
        public int JobId;
        public string? PrinterName;
        public string? MachineName;
        public string? UserName;
        public string? Document;
        public string? DataType;
        public string? StatusText;
        public uint Status;
        public uint Priority;
        public uint Position;
        public uint TotalPages;
        public uint PagesPrinted;
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report this call's error code; the W entry
    /// points take Unicode names.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrinters(uint flags, string? name, uint level, IntPtr printerEnum, uint bufferSize, out uint needed, out uint returned);

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr printer, int level, ref DocInfo1 document);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printer);

    /// <summary>
    /// written reports how many bytes the spooler accepted, which SendRaw compares against the
    /// content length.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, byte[] buffer, int count, out int written);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "GetJobW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetJob(IntPtr printer, int jobId, int level, IntPtr job, int bufferSize, out int needed);

    [DllImport("winspool.drv", EntryPoint = "GetPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetPrinter(IntPtr printer, int level, IntPtr printerInfo, int bufferSize, out int needed);
}
