using Conflux.Launcher;

namespace Conflux.Tests;

public class GameJobsTests : TempFolder
{
    private readonly ReleaseServer server = new();
    private string Recovery => Path.Combine(Temp, "recovery");

    private async Task<(Launcher Launcher, string Current)> Installed(string version, Dictionary<string, byte[]> files)
    {
        var current = Launcher.Nested(Path.Combine(Temp, "Conflux"));
        server.Publish(version, files);
        var launcher = Launcher.Join(current, server, Recovery);
        await launcher.Flow.RefreshAsync(default);
        await launcher.Flow.InstallAsync(default);
        Assert.Equal(version, launcher.Store.ReadActive()?.Version);
        return (launcher, current);
    }

    [Fact]
    public async Task CheckShowsAbsentThenInstallActivatesTheRelease()
    {
        server.Publish("1.0.0", Files("#!/bin/sh\n"));
        var launcher = Launcher.Join(Launcher.Nested(Path.Combine(Temp, "Conflux")), server, Recovery);

        await launcher.Flow.RefreshAsync(default);
        Assert.Equal(GamePhase.Absent, launcher.Flow.State.Phase);
        Assert.True(launcher.Flow.State.CanInstall);

        await launcher.Flow.InstallAsync(default);
        Assert.Equal(GamePhase.Playable, launcher.Flow.State.Phase);
        Assert.Equal("1.0.0", launcher.Store.ReadActive()?.Version);
        Assert.True(File.Exists(Path.Combine(launcher.Layout.GameRoot, "versions", "1.0.0", "data", "pak0.bin")));
    }

    [Fact]
    public async Task UpdateFetchesOnlyTheChangedEntriesByRange()
    {
        var data = System.Security.Cryptography.RandomNumberGenerator.GetBytes(256 * 1024);
        var (_, current) = await Installed("1.0.0", Files("#!/bin/sh\n", data));
        server.Publish("1.1.0", Files("#!/bin/sh\n# 1.1.0\n", data));
        server.Requests.Clear();
        var launcher = Launcher.Join(current, server, Recovery);

        await launcher.Flow.RefreshAsync(default);

        Assert.Equal(GamePhase.Playable, launcher.Flow.State.Phase);
        Assert.Equal("1.1.0", launcher.Store.ReadActive()?.Version);
        var archive = server.Requests.Where(r => r.Path.EndsWith(".zip")).ToList();
        Assert.NotEmpty(archive);
        Assert.All(archive, request => Assert.True(request.Range));
    }

    [Fact]
    public async Task PlayStartsTheActiveVersion()
    {
        var (launcher, _) = await Installed("1.0.0", Files("#!/bin/sh\necho played > played.txt\n"));
        var active = launcher.Store.ReadActive()!.Directory;
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(Path.Combine(active, "Conflux.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        await launcher.Flow.PlayAsync(default);

        Assert.Equal(GamePhase.Running, launcher.Flow.State.Phase);
        var played = Path.Combine(active, "played.txt");
        for (var wait = 0; wait < 100 && !File.Exists(played); wait++) await Task.Delay(50);
        Assert.True(File.Exists(played));
    }

    private string Legacy(Dictionary<string, byte[]> files)
    {
        var launcher = Path.Combine(Temp, "install", "Conflux");
        var game = Path.Combine(launcher, "current", "game");
        Directory.CreateDirectory(Path.Combine(launcher, "packages"));
        File.WriteAllText(Path.Combine(launcher, "Update.exe"), "");
        foreach (var (name, data) in files) { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(game, name))!); File.WriteAllBytes(Path.Combine(game, name), data); }
        server.Publish("1.0.0", files);
        File.WriteAllBytes(Path.Combine(launcher, "current", "bridge-game-manifest.json"), server["/game/releases/1.0.0/manifest.json"]);
        return Path.Combine(launcher, "current");
    }

    [Fact]
    public async Task BridgeMigrationMovesTheLegacyGameIntoVersions()
    {
        var launcher = Launcher.Join(Legacy(Files("#!/bin/sh\n")), server, Recovery);

        await launcher.Flow.RefreshAsync(default);

        Assert.Equal(GamePhase.Playable, launcher.Flow.State.Phase);
        Assert.Equal("1.0.0", launcher.Store.ReadActive()?.Version);
        Assert.True(File.Exists(Path.Combine(launcher.Layout.Root, "Game", "versions", "1.0.0", "Conflux.exe")));
        Assert.True(File.Exists(Path.Combine(launcher.Layout.LauncherRoot, "bridge-migration.json")));
        Assert.Contains("\"legacy\"", File.ReadAllText(Path.Combine(launcher.Layout.LauncherRoot, InstallationLayout.MarkerFileName)));
    }

    [Fact]
    public async Task FailedMigrationFallsBackToTheVerifiedLegacyGame()
    {
        var launcher = Launcher.Join(Legacy(Files("#!/bin/sh\n")), server, Recovery);
        var conflicting = Path.Combine(launcher.Layout.GameRoot, "versions", "1.0.0");
        Directory.CreateDirectory(conflicting);
        File.WriteAllText(Path.Combine(conflicting, "Conflux.exe"), "other");

        await launcher.Flow.RefreshAsync(default);

        Assert.Equal(GamePhase.Failed, launcher.Flow.State.Phase);
        Assert.True(launcher.Flow.State.CanPlay);
        Assert.Equal(Path.Combine(launcher.Layout.LegacyGameRoot, "Conflux.exe"), launcher.Game.GamePath);
        Assert.False(File.Exists(Path.Combine(launcher.Layout.LauncherRoot, "bridge-migration.json")));
    }

    [Fact]
    public async Task ManifestWhoseHashDiffersFromTheIndexIsRefused()
    {
        server.Publish("1.0.0", Files("#!/bin/sh\n"), wrongIndexHash: true);
        var launcher = Launcher.Join(Launcher.Nested(Path.Combine(Temp, "Conflux")), server, Recovery);

        await launcher.Flow.RefreshAsync(default);

        Assert.Equal(GamePhase.Failed, launcher.Flow.State.Phase);
        Assert.Equal("Manifest SHA256 does not match.", launcher.Flow.State.Message);
        Assert.Null(launcher.Store.ReadActive());
    }

    [Fact]
    public async Task FileWhoseHashDiffersFailsTheUpdateAndKeepsThePreviousVersion()
    {
        var (_, current) = await Installed("1.0.0", Files("#!/bin/sh\n"));
        server.Publish("1.1.0", Files("#!/bin/sh\n# 1.1.0\n"), wrongHashFor: "Conflux.exe");
        var launcher = Launcher.Join(current, server, Recovery);

        await launcher.Flow.RefreshAsync(default);

        Assert.Equal(GamePhase.Failed, launcher.Flow.State.Phase);
        Assert.True(launcher.Flow.State.CanPlay);
        Assert.Equal("1.0.0", launcher.Store.ReadActive()?.Version);
        Assert.False(Directory.Exists(Path.Combine(launcher.Layout.GameRoot, "versions", "1.1.0")));
    }

    [Fact]
    public async Task ReleaseForANewerLauncherIsBlocked()
    {
        server.Publish("1.0.0", Files("#!/bin/sh\n"), minimumLauncherVersion: "2.0.0");
        var launcher = Launcher.Join(Launcher.Nested(Path.Combine(Temp, "Conflux")), server, Recovery);

        await launcher.Flow.RefreshAsync(default);

        Assert.Equal(GamePhase.Blocked, launcher.Flow.State.Phase);
        Assert.False(launcher.Flow.State.CanInstall);
    }
}
