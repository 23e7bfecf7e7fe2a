using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Prilebex.Launcher.Bridge;

public static class SystemProbe
{
    /// <summary>A SHA-256 of facts of this machine that stay the same from one start to the next.</summary>
    public static string GetHwid()
    {
        string facts = string.Join("|", Environment.MachineName, Environment.UserName,
            Environment.ProcessorCount, RuntimeInformation.OSArchitecture, Environment.OSVersion.Platform);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(facts)));
    }

    /// <summary>
    /// requestedMb, or recommendedMb when requestedMb is 0 or less (2048 when both are), no more
    /// than the machine's memory less 1024 MB and no less than 1024.
    /// </summary>
    public static int ClampRam(int requestedMb, int recommendedMb)
    {
        int wanted = requestedMb > 0 ? requestedMb : recommendedMb > 0 ? recommendedMb : 2048;
        long machineMb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024);
        return (int)Math.Max(1024, Math.Min(wanted, machineMb - 1024));
    }
}
