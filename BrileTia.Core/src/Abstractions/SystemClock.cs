/*
 * IClock that reads the current UTC time on each access, exposed through a shared Instance.
 */
namespace BrileTia.Core.Abstractions;

public sealed class SystemClock : IClock
{
    public static readonly SystemClock Instance = new();
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
