using Reloaded.Hooks.Definitions;

namespace MK11AccessKit.Core;

/// A game reader reconstructs game state for one build.
internal interface IGameReader
{
    /// Short name for diagnostics.
    string Name { get; }

    /// Install hooks against the game. False means this build is not one
    /// this reader knows.
    bool TryInstall(IReloadedHooks hooks);

    /// Called on every frame.
    void OnFrame();

    /// <summary>
    /// Declared directly rather than through IDisposable, so a using statement will not accept a
    /// reader.
    /// </summary>
    void Dispose();
}
