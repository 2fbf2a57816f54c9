namespace Albetro.LocalApi.Printing;

/// <summary>
/// Spooler'a fiş GÖNDERMEK, yazıcının basabildiği anlamına gelmez: çevrimdışı /
/// kâğıtsız / hatalı yazıcı da işi kabul edebilir.
/// GetJob'un status'unda DEĞİL, GetPrinter'ın status'unda okunan bit’ler; kaynak:
/// Win32 printer status sabitleri.
/// </summary>
public static class PrinterStatusWatch
{
    /// <summary>
    /// These are printer status bits; for example, Offline here is 0x80, while in PrintJobWatch
    /// 0x80 means Printed.
    /// </summary>
    public const uint Paused = 0x00000001;
    public const uint Error = 0x00000002;
    public const uint PaperJam = 0x00000008;
    public const uint PaperOut = 0x00000010;
    public const uint PaperProblem = 0x00000040;
    public const uint Offline = 0x00000080;
    public const uint NotAvailable = 0x00001000;
    public const uint NoToner = 0x00040000;
    public const uint UserIntervention = 0x00100000;
    public const uint DoorOpen = 0x00400000;

    /// <summary>Başarısızlık sayılan bit’ler (duraklatılmış dahil).</summary>
    public const uint FailureMask =
        Paused | Error | PaperJam | PaperOut | PaperProblem | Offline | NotAvailable
        | NoToner | UserIntervention | DoorOpen;

    /// <summary>"Yazıcı hazır değil" bit’leri → hata kodu.</summary>
    public static string? ErrorCodeFor(uint status) => (status & FailureMask) == 0
        ? null
        : (status & (Offline | NotAvailable)) != 0 ? "PRINTER_OFFLINE"
        : (status & PaperJam) != 0 ? "PRINTER_PAPER_JAM"
        : (status & (PaperOut | PaperProblem)) != 0 ? "PRINTER_PAPER_OUT"
        : (status & Paused) != 0 ? "PRINTER_PAUSED"
        : (status & (NoToner | UserIntervention | DoorOpen)) != 0 ? "PRINTER_NEEDS_ATTENTION"
        : "PRINTER_ERROR";

    /// <summary>Kullanıcıya gösterilen kısa açıklama.</summary>
    public static string Describe(uint status) => (status & (Offline | NotAvailable)) != 0
        ? "yazıcı çevrimdışı"
        : (status & PaperJam) != 0
            ? "kâğıt sıkıştı"
            : (status & (PaperOut | PaperProblem)) != 0
                ? "kâğıt yok"
                : (status & Paused) != 0
                    ? "yazıcı Windows'ta duraklatılmış"
                    : (status & DoorOpen) != 0
                        ? "yazıcının kapağı açık"
                        : (status & (NoToner | UserIntervention)) != 0
                            ? "yazıcı müdahale bekliyor"
                            : "yazıcı hata bildiriyor";

    /// <summary>
    /// İş durumu ve yazıcı durumu okunabildiyse ve iş basılmış/tamamlanmış değilse
    /// yazıcı durumundan hata kodu türetir; aksi halde null.
    /// </summary>
    public static string? StuckJobFailure(uint? jobStatus, uint? printerStatus) =>
        jobStatus is null || (jobStatus.Value & (PrintJobWatch.Printed | PrintJobWatch.Complete)) != 0 || printerStatus is null
            ? null
            : ErrorCodeFor(printerStatus.Value);
}
