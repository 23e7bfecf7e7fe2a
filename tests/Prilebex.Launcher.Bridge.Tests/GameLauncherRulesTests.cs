/*
 * Calls GameLauncher's file jobs directly, with no bridge process. These are a manifest sync over
 * a temporary game folder, the path rules of that sync, the servers.dat writer and the
 * branding-pack edit of options.txt. Put writes a file and returns a manifest entry built from its
 * content. Sync runs DownloadManifestAsync over such entries with a progress callback that ignores
 * every report. The last class checks VerifiedFileDownloader against the backend shared by the
 * "backend" collection.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Prilebex.Launcher.Bridge.Tests;

public class GameLauncherRulesTests
{
    /// <summary>
    /// The backend address is a freed loopback port, so no download can succeed, and the sync tests
    /// depend on the files Put has already written.
    /// </summary>
    private static readonly GameLauncher Launcher = new($"http://127.0.0.1:{Paths.FreePort()}");

    /// <summary>
    /// The hash is the uppercase hex SHA-1 of the UTF-8 content, and a path starting with "mods/"
    /// is flagged as a mod. The size is the character count, which equals the byte count only for
    /// ASCII text like the content these tests use.
    /// </summary>
    private static FileDto Put(string root, string relative, string content, bool optional = false)
    {
        string path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        string hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(content)));
        return new FileDto(relative, hash, content.Length, optional, relative.StartsWith("mods/"), null, null, null);
    }

    private static Task Sync(string root, params FileDto[] files) =>
        Launcher.DownloadManifestAsync(root, files, (_, _, _, _) => { }, CancellationToken.None);

    [Fact]
    public async Task DownloadManifest_keeps_user_files_and_disabled_mods_and_prunes_stale_mods()
    {
        string root = Paths.NewTemp();
        FileDto mod = Put(root, "mods/a.jar", "a");
        // The entry is given a hash unlike the file's, and the file is then overwritten with other
        // text. The assertions show that such a config file is left as the user wrote it.
        FileDto config = Put(root, "config/user.cfg", "shipped") with { Hash = new string('0', 40) };
        File.WriteAllText(Path.Combine(root, "config/user.cfg"), "the user's own");
        FileDto optional = Put(root, "mods/optional.jar", "opt", optional: true);
        // The optional mod is renamed to .disabled, and the sync must keep it that way rather than
        // bring the .jar back.
        File.Move(Path.Combine(root, "mods/optional.jar"), Path.Combine(root, "mods/optional.jar.disabled"));
        // stale.jar sits under mods but is not in the manifest, so the sync is expected to delete
        // it.
        Put(root, "mods/stale.jar", "old");

        await Sync(root, mod, config, optional);

        Assert.Equal("the user's own", File.ReadAllText(Path.Combine(root, "config/user.cfg")));
        Assert.True(File.Exists(Path.Combine(root, "mods/optional.jar.disabled")));
        Assert.False(File.Exists(Path.Combine(root, "mods/optional.jar")));
        Assert.False(File.Exists(Path.Combine(root, "mods/stale.jar")));
        Assert.True(File.Exists(Path.Combine(root, "mods/a.jar")));
    }

    [Fact]
    public async Task DownloadManifest_rejects_a_path_outside_the_game_folder_and_a_repeated_path()
    {
        string root = Paths.NewTemp();
        FileDto mod = Put(root, "mods/a.jar", "a");

        // "../escape.jar" resolves outside the root and gives IOException. "mods/./a.jar" names
        // the same file as the first entry and gives InvalidDataException.
        await Assert.ThrowsAsync<IOException>(() => Sync(root, mod with { Directory = "../escape.jar" }));
        await Assert.ThrowsAsync<InvalidDataException>(() => Sync(root, mod, mod with { Directory = "mods/./a.jar" }));
    }

    [Fact]
    public void WriteServersDat_leaves_the_default_port_out_of_the_address()
    {
        string root = Paths.NewTemp();

        // Port 25565 must be dropped from the first address, while 25570 is kept after a colon.
        Launcher.WriteServersDat(root, [new ServerDto("A", "play.example", 25565, true), new ServerDto("B", "other.example", 25570, false)]);

        string nbt = Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(root, "servers.dat")));
        // In the NBT bytes, the name "ip" and then its value each follow a big-endian two-byte
        // length: 12 for "play.example" and 19 for "other.example:25570".
        Assert.Contains("\u0002ip\0\u000cplay.example", nbt);
        Assert.Contains("\u0002ip\0\u0013other.example:25570", nbt);
    }

    [Fact]
    public void EnsureBrandingPack_extends_an_existing_resourcePacks_line_once()
    {
        string root = Paths.NewTemp();
        string options = Path.Combine(root, "options.txt");
        File.WriteAllLines(options, ["lang:ru_ru", "resourcePacks:[\"vanilla\"]"]);

        // Deleting the .prilebex-branding file makes the second call run its work again. The
        // expected lines then show the pack is still added to the existing resourcePacks list only
        // once.
        Launcher.EnsureBrandingPack(root);
        File.Delete(Path.Combine(root, ".prilebex-branding"));
        Launcher.EnsureBrandingPack(root);

        Assert.Equal(["lang:ru_ru", "resourcePacks:[\"vanilla\",\"file/prilebex-branding.zip\"]"], File.ReadAllLines(options));
    }
}

/// <summary>
/// Puts a blob in the shared backend's data folder and asks for it by its real SHA-1, but passes a
/// different expected hash, so the download completes and then fails the check.
/// </summary>
[Collection("backend")]
public class VerifiedFileDownloaderTests(BackendFixture backend)
{
    [Fact]
    public async Task A_download_whose_hash_does_not_match_is_discarded()
    {
        string blob = Path.Combine(backend.Data, "profiles", "Blobs", "blob.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(blob)!);
        File.WriteAllText(blob, "served bytes " + Guid.NewGuid());
        string served = Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(blob)));
        string root = Paths.NewTemp();
        string target = Path.Combine(root, "mods", "blob.bin");
        string expected = new('a', 40);
        using var http = new HttpClient();
        using var downloader = new VerifiedFileDownloader(http, TimeSpan.FromSeconds(10));

        await Assert.ThrowsAsync<InvalidDataException>(() => downloader.DownloadAsync(root, $"{backend.Url}/api/v1/file/{served}",
            target, expected, new FileInfo(blob).Length, (_, _, _, _) => { }, CancellationToken.None));

        // After the mismatch no file is left at the target. The partial file for that expected
        // hash still exists but has zero bytes.
        Assert.False(File.Exists(target));
        Assert.Equal(0, new FileInfo(VerifiedFileDownloader.PartialPath(root, target, expected)).Length);
    }
}
