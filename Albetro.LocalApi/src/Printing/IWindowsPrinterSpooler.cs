namespace Albetro.LocalApi.Printing;

/// <summary>
/// The server's printer spooler: installed printers, raw ESC/POS jobs, and the status bits
/// <see cref="PrintJobWatch"/> and <see cref="PrinterStatusWatch"/> read.
/// </summary>
public interface IWindowsPrinterSpooler
{
    IReadOnlyList<InstalledPrinter> GetInstalledPrinters();

    /// <summary>
    /// Hands the bytes to the printer's queue as one RAW document; throws
    /// <see cref="PrinterSpoolException"/> when the spooler refuses or takes only part of it.
    /// </summary>
    SpoolResult SendRaw(string printerName, string documentName, byte[] content);

    /// <summary>The job's status bits, or null when the job cannot be read (for example once it has left the queue).</summary>
    uint? GetJobStatus(string printerName, int windowsJobId);

    /// <summary>The printer's status bits, or null when the printer cannot be read.</summary>
    uint? GetPrinterStatus(string printerName);
}
