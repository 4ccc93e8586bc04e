using System.Text.Json;

namespace Dalrerix.Launcher;

public enum LauncherPhase { Checking, Downloading, Applying, Ready, GameRunning, Failed, Blocked }
