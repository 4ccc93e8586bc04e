/*
 * Builds an UpdateFlow that accepts a missing game, using AbsentGame when none is given.
 */
namespace Conflux.Launcher;

public static class SelfUpdateFallback
{
    public static UpdateFlow Create(IUpdateClient thinUpdates, IInstalledGame? game = null) =>
        new(thinUpdates, game ?? new AbsentGame(), requireGame: false);
}
