/*
 * Request record pairing a command id with an opening cash amount in kurus.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record OpenCashShiftRequest(Guid CommandId, long OpeningCashKurus);
