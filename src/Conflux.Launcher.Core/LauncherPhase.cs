/*
 * Lists the launcher's own states: update checking, downloading and applying, readiness, a running
 * game, failure and blocking.
 */
namespace Conflux.Launcher;

public enum LauncherPhase { Checking, Downloading, Applying, Ready, GameRunning, Failed, Blocked }
