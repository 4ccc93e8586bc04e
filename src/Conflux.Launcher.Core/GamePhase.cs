/*
 * Declares the game's states and the interfaces the launcher works through: checking and
 * installing packages from a GameManifest with transfer progress, querying and starting the
 * installed game, a repair check, and checking, downloading and applying an update with a restart.
 */
namespace Conflux.Launcher;

public enum GamePhase { Checking, Absent, Installing, Playable, UpdateAvailable, Failed, Running, Blocked }

public interface IGamePackages { Task<GameManifest> CheckAsync(CancellationToken cancellationToken); Task InstallAsync(GameManifest manifest, IProgress<GameTransferProgress> progress, CancellationToken cancellationToken); }
public interface IInstalledGame { bool Exists { get; } bool IsRunning { get; } void Start(); }
public interface IInstallationRepairGate { Task<bool> CheckAsync(CancellationToken cancellationToken); }
public interface IUpdateClient { Task<UpdateCandidate> CheckAsync(CancellationToken cancellationToken); Task DownloadAsync(UpdateCandidate candidate, Action<int> progress, CancellationToken cancellationToken); void ApplyAndRestart(UpdateCandidate candidate); }
