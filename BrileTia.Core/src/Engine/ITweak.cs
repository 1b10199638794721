/*
 * Prepare builds a JournalEntry. Commit, Revert and Summarize then take that entry, and so does
 * Refresh for dynamic tweaks, each alongside a TweakContext.
 */
namespace BrileTia.Core.Engine;

public enum JournalStatus { Applying, Active, Reverting }

public interface ITweak
{
    string Id { get; }
    bool RequiresAdmin { get; }
    JournalEntry Prepare(TweakContext ctx);
    void Commit(JournalEntry entry, TweakContext ctx);
    void Revert(JournalEntry entry, TweakContext ctx);
    TweakSummary Summarize(JournalEntry entry);
}

public interface IDynamicTweak : ITweak
{
    void Refresh(JournalEntry entry, TweakContext ctx);
}
