/*
 * Interprets a print job's status flags. It polls the status until it shows a failure, a printed
 * or complete state, or the tries run out, and it maps failure bits to an error code and a Turkish
 * user message.
 */
namespace Albetro.LocalApi.Printing;

public static class PrintJobWatch
{
    public const uint Error = 0x00000002;
    public const uint Offline = 0x00000020;
    public const uint PaperOut = 0x00000040;
    public const uint Printed = 0x00000080;
    public const uint BlockedDevq = 0x00000200;
    public const uint UserIntervention = 0x00000400;
    public const uint Complete = 0x00001000;
    public const uint FailureMask = Error | Offline | PaperOut | BlockedDevq | UserIntervention;

    /// <summary>
    /// Reads up to attempts times, pausing only between reads. An unreadable status, a printed or
    /// complete flag, or exhausted tries all give null, and zero attempts give null without
    /// reading. Failure bits are tested first, so a status with both a failure and Printed still
    /// counts as a failure.
    /// </summary>
    public static uint? FindFailure(Func<uint?> readStatus, int attempts, Action pause)
    {
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            var status = readStatus();
            if (!status.HasValue) return null;
            if ((status.Value & FailureMask) != 0) return status.Value;
            if ((status.Value & (Printed | Complete)) != 0) return null;
            if (attempt < attempts - 1) pause();
        }
        return null;
    }

    public static string ErrorCodeFor(uint status)
    {
        // Checks run in priority order: a status with both Offline and PaperOut yields
        // PRINTER_OFFLINE, and Error alone falls through to PRINTER_ERROR.
        if ((status & Offline) != 0) return "PRINTER_OFFLINE";
        if ((status & PaperOut) != 0) return "PRINTER_PAPER_OUT";
        if ((status & BlockedDevq) != 0) return "PRINTER_DRIVER_REJECTED";
        if ((status & UserIntervention) != 0) return "PRINTER_NEEDS_ATTENTION";
        return "PRINTER_ERROR";
    }

    public static string Describe(uint status)
    {
        if ((status & Offline) != 0) return "yazıcı çevrimdışı";
        if ((status & PaperOut) != 0) return "kâğıt yok";
        if ((status & BlockedDevq) != 0) return "yazıcı sürücüsü işi basamadı";
        if ((status & UserIntervention) != 0) return "yazıcı müdahale bekliyor";
        return "yazıcı hata verdi";
    }
}
