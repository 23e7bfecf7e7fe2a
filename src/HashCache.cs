using System.Text.Json;

namespace Prilebex.Launcher.Bridge;

/// <summary>
/// A persisted map (<c>gameDir/.prilebex-hashcache.json</c>) from
/// a game-dir-relative artifact path to its last-VERIFIED (size, last-write ticks,
/// SHA-1). An incremental verify re-hashes only entries whose size/mtime changed, so steady-state
/// launch re-verify is ≈ a stat pass, not a full re-hash. A
/// corrupt/absent cache degrades to "re-verify" — never a false "verified". Written only when
/// <see cref="Save"/> is called and something changed; a missing key is safe.
/// </summary>
public sealed class HashCache
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    readonly string _path;
    readonly Dictionary<string, Entry> _entries;
    bool _dirty;
    readonly object _sync = new();

    HashCache(string path, Dictionary<string, Entry> entries) { _path = path; _entries = entries; }

    public static HashCache Load(string gameDir)
    {
        var p = Path.Combine(gameDir, ".prilebex-hashcache.json");
        try
        {
            // A cache path that fails containment is never read and falls back to an empty cache.
            if (ContainedGamePath.IsSafe(Path.GetFullPath(gameDir), p) && File.Exists(p))
            {
                var e = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(p), Json);
                // Deserialization produces a case-sensitive map, so it is copied to give lookups
                // the same ordinal-ignore-case keys as a new cache.
                if (e != null) return new HashCache(p, new Dictionary<string, Entry>(e, StringComparer.OrdinalIgnoreCase));
            }
        }
        catch { /* corrupt cache → just re-verify; never trust bad data */ }
        return new HashCache(p, new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase));
    }

    // True when the file currently exists with the same (size, last-write ticks) the cache recorded
    // at its last verify — so its prior SHA-1 is still current, and full verification can be skipped.
    public bool TryGetVerified(string relative, string target, string expectedHash)
    {
        try
        {
            var fi = new FileInfo(target);
            if (!fi.Exists) return false;
            // All four checks must match; a changed hash, size or last-write time means the file
            // is verified again.
            lock (_sync)
                return _entries.TryGetValue(relative, out var e)
                    && e.Sha1.Equals(expectedHash, StringComparison.OrdinalIgnoreCase)
                    && e.Size == fi.Length
                    && e.MtimeTicks == fi.LastWriteTimeUtc.Ticks;
        }
        catch { return false; }
    }

    // Record a verified file's current size/mtime/hash (call AFTER it verified/downloaded).
    public void Update(string relative, string target, string sha1)
    {
        try
        {
            var fi = new FileInfo(target);
            // A file gone since its verify is not recorded, so no entry can describe an absent
            // file.
            if (!fi.Exists) return;
            lock (_sync) { _entries[relative] = new Entry(fi.Length, fi.LastWriteTimeUtc.Ticks, sha1); _dirty = true; }
        }
        catch { /* a failed cache write just means re-verify next time */ }
    }

    // Best-effort, atomic (per-save unique temp + move), only if changed — so concurrent
    // writers don't clobber each other's temp file (the last writer wins, which is fine since the
    // cache is purely an optimization).
    public void Save()
    {
        lock (_sync)
        {
            if (!_dirty) return;
            try
            {
                var dir = Path.GetDirectoryName(_path)!;
                ContainedGamePath.Ensure(dir, _path);
                // A fresh GUID per save gives each writer its own temp file; CreateNew throws
                // rather than reuse an existing one.
                var tmp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (var s = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        JsonSerializer.Serialize(s, _entries, Json);
                    // Containment is checked again just before the move, since the directory may
                    // change while the temp file is written.
                    ContainedGamePath.Ensure(dir, _path);
                    File.Move(tmp, _path, overwrite: true);
                }
                finally
                {
                    // A successful move leaves no temp file here, so this delete only cleans up
                    // after a failed write or move.
                    if (ContainedGamePath.IsSafe(dir, tmp)) File.Delete(tmp);
                }
                // Cleared only after the move succeeds, so a failed save is retried on the next
                // call.
                _dirty = false;
            }
            catch { /* best-effort; never break a verify over the cache */ }
        }
    }

    sealed record Entry(long Size, long MtimeTicks, string Sha1);
}
