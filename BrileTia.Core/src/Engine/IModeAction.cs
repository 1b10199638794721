/*
 * An identified action that runs against a TweakContext and states whether it needs admin rights.
 */
namespace BrileTia.Core.Engine;

public interface IModeAction
{
    string Id { get; }
    bool RequiresAdmin { get; }
    void Run(TweakContext ctx);
}
