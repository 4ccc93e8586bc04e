namespace Conflux.Launcher;

/// <summary>Installed-game seam used only by the self-update carrier, whose launcher is never started.</summary>
public sealed class AbsentGame : IInstalledGame
{
    public bool Exists => false;
    public bool IsRunning => false;
    /// <summary>
    /// Exists is false, so callers should not reach Start; it throws.
    /// </summary>
    public void Start() => throw new InvalidOperationException("There is no installation to start.");
}
