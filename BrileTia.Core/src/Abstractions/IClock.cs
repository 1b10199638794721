/*
 * Supplies the current UTC time through an injectable interface for callers.
 */
namespace BrileTia.Core.Abstractions;

public interface IClock
{
    DateTimeOffset UtcNow { get; }
}
