/*
 * Records activity entries, each with a severity level, a key and format arguments.
 */
namespace BrileTia.Core.Diagnostics;

public enum ActivityLevel { Info, Success, Warning, Error }

public interface IActivityLog
{
    void Add(ActivityLevel level, string key, params object[] args);
}
