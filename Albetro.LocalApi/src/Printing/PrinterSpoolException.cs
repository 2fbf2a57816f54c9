/*
 * Exception for a failed spool attempt that carries whether output may have printed and a native
 * error number.
 */
namespace Albetro.LocalApi.Printing;

public sealed class PrinterSpoolException : Exception
{
    public PrinterSpoolException(string message, bool mayHavePrinted, int nativeErrorCode, string? errorCode = null) : base(message)
    {
        MayHavePrinted = mayHavePrinted;
        NativeErrorCode = nativeErrorCode;
        ErrorCode = errorCode;
    }

    public bool MayHavePrinted { get; }
    public int NativeErrorCode { get; }
    /// <summary>
    /// Null whenever the optional errorCode argument is omitted.
    /// </summary>
    public string? ErrorCode { get; }
}
