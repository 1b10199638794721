/*
 * Persists a Journal through load and save, and deletes it, with a bool reporting the deletion
 * result.
 */
namespace BrileTia.Core.Engine;

public interface IJournalStore
{
    Journal Load();
    void Save(Journal journal);
    bool Delete();
}
