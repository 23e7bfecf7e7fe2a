// Stand-in for CmlLib.Core's launch options and install progress (see MinecraftLauncher.cs).
using CmlLib.Core.Auth;

namespace CmlLib.Core.ProcessBuilder
{
    public sealed class MLaunchOption
    {
        public MSession? Session { get; set; }
        public int MaximumRamMb { get; set; }
        public bool FullScreen { get; set; }
        public int ScreenWidth { get; set; }
        public int ScreenHeight { get; set; }
        public string? ServerIp { get; set; }
        public int ServerPort { get; set; }
        public IEnumerable<MArgument> ExtraJvmArguments { get; set; } = [];
        public IEnumerable<MArgument> ExtraGameArguments { get; set; } = [];
    }

    public sealed record MArgument(string Value);
}

namespace CmlLib.Core.Installers
{
    public sealed record InstallerProgressChangedEventArgs(string? Name, int ProgressedTasks, int TotalTasks);
}
