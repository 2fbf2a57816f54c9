/*
 * Print claim request naming the terminal; the printer inventory may be omitted and then defaults
 * to null.
 */
using System.ComponentModel.DataAnnotations;

namespace Albetro.LocalApi.Contracts;

public sealed record TerminalPrintClaimRequest(
    string TerminalName,
    IReadOnlyList<HeartbeatPrinterInventory>? Printers = null);
