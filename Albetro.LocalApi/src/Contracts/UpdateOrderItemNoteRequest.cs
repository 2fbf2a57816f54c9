/*
 * Immutable note-update request record; kitchen notification stays off unless NotifyKitchen is set
 * true.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record UpdateOrderItemNoteRequest(Guid CommandId, int ExpectedCheckVersion, string Note, bool NotifyKitchen = false);
