/*
 * Process categories; Ignored is value zero, so an unset role reads as Ignored.
 */
namespace BrileTia.Core.Processes
{
    public enum ProcessRole
    {
        Ignored,
        Protected,
        Game,
        Boosted,
        Foreground,
        Background,
        Windows,
    }
}
