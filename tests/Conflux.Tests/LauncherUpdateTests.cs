using Conflux.Launcher;

namespace Conflux.Tests;

public class LauncherUpdateTests
{
    private sealed class Updates(Exception? failure = null) : IUpdateClient
    {
        public UpdateCandidate Offered { get; } = new("2.0.0");
        public UpdateCandidate? Applied { get; private set; }
        public Task<UpdateCandidate> CheckAsync(CancellationToken cancellationToken) =>
            failure is null ? Task.FromResult(Offered) : Task.FromException<UpdateCandidate>(failure);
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
}
