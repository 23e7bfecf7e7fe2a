namespace Prilebex.Launcher.Bridge;

/// <summary>
/// A path is contained when it is the root itself or lies under it, and no entry that exists
/// between the root and the path, the path included, is a symbolic link or reparse point.
/// </summary>
public static class ContainedGamePath
{
    public static bool IsSafe(string root, string path)
    {
        root = Path.GetFullPath(root);
        string relative = Path.GetRelativePath(root, Path.GetFullPath(path));
        if (relative == ".") return true;
        if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(relative))
            return false;

        string current = root;
        foreach (string part in relative.Split(Path.DirectorySeparatorChar))
        {
            current = Path.Combine(current, part);
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    return false;
            }
            // Entries below a missing one cannot exist either.
            catch (FileNotFoundException) { return true; }
            catch (DirectoryNotFoundException) { return true; }
        }
        return true;
    }

    public static void Ensure(string root, string path)
    {
        if (!IsSafe(root, path))
            throw new IOException($"Путь выходит за каталог игры: {path}");
    }
}
