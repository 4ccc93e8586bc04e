using System.Diagnostics;
using Conflux.Launcher;

namespace Conflux.Tests;

public class SetupTests : TempFolder
{
    private string Data => Path.Combine(Temp, "data");
    private string Root => Path.Combine(Temp, "Conflux");

    public SetupTests() => Directory.CreateDirectory(Data);

    private (int Code, string Out, string Error) Setup(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ConfluxSetupSupport.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["XDG_DATA_HOME"] = Data;
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result.Trim(), error.Trim());
    }

    private void InstallWithGame()
    {
        Assert.Equal((0, "", ""), Setup("run-install", Root, Repo("stubs/inner-setup.sh")));
        var version = Directory.CreateDirectory(Path.Combine(Root, "Game", "versions", "1.0.0")).FullName;
        File.WriteAllText(Path.Combine(version, "Conflux.exe"), "#!/bin/sh\n");
        File.WriteAllText(Path.Combine(Root, "Game", "active.json"), """{"schemaVersion":1,"version":"1.0.0"}""");
    }

    [Fact]
    public void RunInstallLaysOutANestedInstallation()
    {
        Assert.Equal((0, "", ""), Setup("run-install", Root, Repo("stubs/inner-setup.sh")));

        Assert.Contains("\"nested\"", File.ReadAllText(Path.Combine(Root, "Launcher", InstallationLayout.MarkerFileName)));
        Assert.Equal((0, Path.Combine(Root, "Launcher"), ""), Setup("validate", Root));
    }

    [Fact]
    public async Task RepairBlocksTheLauncherAndCompleteRestoresTheState()
    {
        InstallWithGame();
        var marker = Path.Combine(Root, "Launcher", InstallationLayout.MarkerFileName);
        var original = File.ReadAllText(marker);

        var prepared = Setup("prepare-repair", Root);
        Assert.Equal(0, prepared.Code);
        Assert.True(File.Exists(Path.Combine(prepared.Out, "state", InstallationLayout.MarkerFileName)));
        Assert.Equal((2, "pending", ""), Setup("repair-status", Root));

        var launcher = Launcher.Join(Path.Combine(Root, "Launcher", "current"), new ReleaseServer(), Path.Combine(Data, "ConfluxSetup", "Recovery"));
        await launcher.Flow.RefreshAsync(default);
        Assert.Equal(GamePhase.Blocked, launcher.Flow.State.Phase);
        Assert.Equal("Installation repair must finish before continuing", launcher.Flow.State.Message);

        File.WriteAllText(marker, """{"schemaVersion":1,"packageId":"Conflux.Client","layout":"legacy"}""");
        Assert.Equal((0, "", ""), Setup("complete-repair", Root));
        Assert.Equal(original, File.ReadAllText(marker));
        Assert.Equal((0, "complete", ""), Setup("repair-status", Root));
        Assert.False(Directory.Exists(prepared.Out));
    }

    [Fact]
    public void ChangedGameFileKeepsTheRepairPending()
    {
        InstallWithGame();
        Assert.Equal(0, Setup("prepare-repair", Root).Code);
        File.WriteAllText(Path.Combine(Root, "Game", "versions", "1.0.0", "Conflux.exe"), "#!/bin/sx\n");

        Assert.Equal((1, "", "Repair hash differs: game/versions/1.0.0/Conflux.exe"), Setup("complete-repair", Root));
        Assert.Equal((2, "pending", ""), Setup("repair-status", Root));
    }

    [Fact]
    public void InvalidRootsAndNothingPendingExitOne()
    {
        Assert.Equal((1, "", "Choose a full local drive path."), Setup("validate", "relative/Conflux"));

        Directory.CreateDirectory(Root);
        File.WriteAllText(Path.Combine(Root, "notes.txt"), "mine");
        var unrelated = Setup("validate", Root);
        Assert.Equal(1, unrelated.Code);
        Assert.Equal("Choose an empty folder or an existing Conflux installation.", unrelated.Error);

        Assert.Equal(1, Setup("complete-repair", Path.Combine(Temp, "Other")).Code);
    }
}
