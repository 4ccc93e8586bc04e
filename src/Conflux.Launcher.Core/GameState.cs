/*
 * Snapshot of game phase, message, available actions and transfer progress.
 */
namespace Conflux.Launcher;
public sealed record GameState(GamePhase Phase, string Message, bool CanPlay, bool CanInstall,
    long CompletedBytes = 0, long TotalBytes = 0, long ArchiveLength = 0);
