/*
 * Checks LauncherStorage's defaults and marker reading on fresh folders. It also checks
 * ContainedGamePath's rule that a path must stay under the game root without passing through a
 * symbolic link.
 */
using Xunit;

namespace Prilebex.Launcher.Bridge.Tests;

public class StorageAndPathTests
{
    [Fact]
    public async Task LauncherStorage_gives_defaults_and_no_session_when_nothing_is_saved()
    {
        string folder = Paths.NewTemp();
        var storage = new LauncherStorage(folder);

        LauncherSettings settings = await storage.GetSettingsAsync();

        // With nothing saved, the installation directory defaults to the storage folder itself.
        Assert.Equal(folder, settings.InstallationDirectory);
        Assert.Null(await storage.GetSessionAsync());
        Assert.Null(storage.GetRunningGameMarker());
    }

    [Fact]
    public void LauncherStorage_reads_an_unreadable_marker_as_none()
    {
        string folder = Paths.NewTemp();
        // Invalid JSON in the marker file gives null rather than an exception.
        File.WriteAllText(Path.Combine(folder, "running-game.json"), "{not json");

        Assert.Null(new LauncherStorage(folder).GetRunningGameMarker());
    }

    [Fact]
    public void ContainedGamePath_takes_the_root_and_paths_under_it()
    {
        string root = Path.Combine(Paths.NewTemp(), "game");

        // The root itself passes Ensure even though the folder does not exist yet.
        ContainedGamePath.Ensure(root, root);
        Assert.True(ContainedGamePath.IsSafe(root, Path.Combine(root, "mods", "a.jar")));
    }

    [Fact]
    public void ContainedGamePath_refuses_paths_outside_the_root_and_through_links()
    {
        string root = Paths.NewTemp();
        string outside = Paths.NewTemp();
        Directory.CreateSymbolicLink(Path.Combine(root, "mods"), outside);

        Assert.False(ContainedGamePath.IsSafe(root, Path.Combine(root, "..", "x")));
        // A sibling whose name merely extends the root's name is not inside the root.
        Assert.False(ContainedGamePath.IsSafe(root, root + "2"));
        // mods is a link to another temp folder, so a path through it is refused even though it
        // reads as under the root.
        Assert.False(ContainedGamePath.IsSafe(root, Path.Combine(root, "mods", "a.jar")));
        Assert.Throws<IOException>(() => ContainedGamePath.Ensure(root, Path.Combine(root, "mods")));
    }
}
