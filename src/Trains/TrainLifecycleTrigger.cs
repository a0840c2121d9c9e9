/*
 * Immutable record, compared by value, holding an optional company id and an optional train type
 * id.
 */
namespace ValteBex.Trains;

public sealed record TrainLifecycleTrigger(Guid? CompanyId, string? TrainTypeId);
