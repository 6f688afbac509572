/*
 * Generic record pairing a Guid with a NullObject; its LastBatch flag may be null.
 */
namespace Tallatix.Sbr.OsAgent.Models;

public record RestoreNullObject<T>(
    string Guid,
    bool? LastBatch,
    NullObject<T, object> NullObject);
