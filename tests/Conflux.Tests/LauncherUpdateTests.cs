using Conflux.Launcher;

namespace Conflux.Tests;

public class LauncherUpdateTests : TempFolder
{
    private sealed class Updates(Exception? failure = null, bool offers = true) : IUpdateClient
    {
        public UpdateCandidate Offered { get; } = new("2.0.0");
        public UpdateCandidate? Applied { get; private set; }
        public Task<UpdateCandidate> CheckAsync(CancellationToken cancellationToken) =>
            failure is null ? Task.FromResult(offers ? Offered : null!) : Task.FromException<UpdateCandidate>(failure);
        public Task DownloadAsync(UpdateCandidate candidate, Action<int> progress, CancellationToken cancellationToken)
        {
            progress(40);
            return Task.CompletedTask;
        }
        public void ApplyAndRestart(UpdateCandidate candidate) => Applied = candidate;
    }

    [Fact]
    public async Task CandidateIsDownloadedWithProgressThenApplied()
    {
        var updates = new Updates();
        var flow = SelfUpdateFallback.Create(updates);
        var seen = new List<LauncherState>();
        flow.StateChanged += seen.Add;

        await flow.RefreshAsync(default);

        Assert.Equal([LauncherPhase.Checking, LauncherPhase.Downloading, LauncherPhase.Downloading, LauncherPhase.Applying], seen.Select(s => s.Phase));
        Assert.Equal(40, seen[2].Progress);
        Assert.Same(updates.Offered, updates.Applied);
    }

    [Fact]
    public async Task FailedCheckEndsFailedWithItsMessage()
    {
        var flow = SelfUpdateFallback.Create(new Updates(new HttpRequestException("offline")));

        await flow.RefreshAsync(default);

        Assert.Equal(LauncherPhase.Failed, flow.State.Phase);
        Assert.Equal("Update check failed: offline", flow.State.Message);
    }

    [Fact]
    public async Task PlayStartsTheGameWhenTheRepairGateFindsNoRepair()
    {
        var root = Path.Combine(Temp, "Conflux");
        var exe = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "game")).FullName, "Conflux.exe");
        File.WriteAllText(exe, "#!/bin/sh\necho played > played.txt\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var repair = new Conflux.Setup.RepairTransaction(Path.Combine(Temp, "recovery")).Gate(root);
        var flow = new UpdateFlow(new Updates(offers: false), new InstalledGame(root), repair: repair);

        await flow.RefreshAsync(default);
        Assert.True(flow.State.CanPlay);
        flow.Play();

        Assert.Equal(LauncherPhase.GameRunning, flow.State.Phase);
        var played = Path.Combine(root, "game", "played.txt");
        for (var wait = 0; wait < 100 && !File.Exists(played); wait++) await Task.Delay(50);
        Assert.True(File.Exists(played));
    }
}
