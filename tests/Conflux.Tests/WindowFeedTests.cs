using Conflux.Launcher;

namespace Conflux.Tests;

public class WindowFeedTests : TempFolder
{
    private const string Changelog = """
        # Changelog
        ## 1.2.0 - Storm Front
        ### Features
        - **Tempest:** A new **storm** class
          that calls lightning
        ### Fixes
        - Fixed a `crash`
        ## 1.1.0 - Embers
        - Plain note
        """;

    [Fact]
    public void ChangelogParsesIntoEntriesGroupsAndBullets()
    {
        var entries = ChangelogFeed.Parse(Changelog);

        Assert.Equal(["1.2.0", "1.1.0"], entries.Select(e => e.Version));
        Assert.Equal("Storm Front", entries[0].Title);
        Assert.Equal(["Features", "Fixes"], entries[0].Groups.Select(g => g.Name));
        Assert.Equal(new FeedBullet("Tempest", "A new storm class that calls lightning"), entries[0].Groups[0].Bullets.Single());
        Assert.Equal(new FeedBullet("", "Fixed a crash"), entries[0].Groups[1].Bullets.Single());
        Assert.Equal(new FeedBullet("", "Plain note"), entries[1].Groups.Single().Bullets.Single());
        Assert.Single(ChangelogFeed.Parse(Changelog, 1));
    }

    [Fact]
    public void GameChangelogIsPreferredAndAnOversizedOneIsIgnored()
    {
        var game = Directory.CreateDirectory(Path.Combine(Temp, "game")).FullName;
        var bundled = Directory.CreateDirectory(Path.Combine(Temp, "bundled")).FullName;
        File.WriteAllText(Path.Combine(bundled, "changelog.md"), "bundled");
        Assert.Equal("bundled", ChangelogFeed.ReadChangelog(game, bundled));

        File.WriteAllText(Path.Combine(game, "changelog.md"), "game");
        Assert.Equal("game", ChangelogFeed.ReadChangelog(game, bundled));

        File.WriteAllText(Path.Combine(game, "changelog.md"), new string('x', ChangelogFeed.MaxFileBytes + 1));
        Assert.Equal("bundled", ChangelogFeed.ReadChangelog(game, bundled));
    }

    [Fact]
    public void ReleaseNotesAreTheFallbackEntry()
    {
        var entry = ChangelogFeed.FromReleaseNotes("Spring patch\r\n- Faster loading\r\n* New music\n", "1.0.0").Single();

        Assert.Equal(("1.0.0", "Spring patch"), (entry.Version, entry.Title));
        Assert.Equal(["Faster loading", "New music"], entry.Groups.Single().Bullets.Select(b => b.Body));
        Assert.Empty(ChangelogFeed.FromReleaseNotes(" ", "1.0.0"));
    }

    [Fact]
    public void SlideCycleSkipsUnavailableSlidesAndWraps()
    {
        var cycle = new SlideCycle([true, false, true]);
        Assert.Equal(0, cycle.Current);
        Assert.Equal(2, cycle.Next());
        Assert.Equal(0, cycle.Next());
        Assert.Equal(0, cycle.Jump(1));
        Assert.Equal(2, cycle.Jump(2));

        var none = new SlideCycle([false, false, false]);
        Assert.Equal(-1, none.Current);
        Assert.Equal(-1, none.Next());
    }
}
