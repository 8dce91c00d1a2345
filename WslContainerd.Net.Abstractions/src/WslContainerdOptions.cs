namespace WslContainerd.Net.Abstractions
{
    /// <summary>
    /// WslContainerd 配置选项
    /// </summary>
    public class WslContainerdOptions
    {
        /// <summary>
        /// 默认的 WSL 发行版名称
        /// </summary>
        public const string DefaultDistributionName = "WslContainerd";

        /// <summary>
        /// containerd 工具目录（Linux 路径，WSL 内部使用）
        /// </summary>
        public string? ToolsDirectory { get; set; }

        /// <summary>
        /// Windows 工具目录
        /// </summary>
        public string? ToolsDirectoryWindows { get; set; }

        /// <summary>
        /// 启动脚本目录（Linux 路径）
        /// </summary>
        public string? ScriptsDirectory { get; set; }

        /// <summary>
        /// Windows 上的 rootfs.tar 路径（打包后指向 resources 下 custom-distro）
        /// </summary>
        public string? RootfsTarPathWindows { get; set; }

        /// <summary>
        /// 自定义 WSL 发行版安装目录（Windows 路径）
        /// </summary>
        public string? DistributionInstallDirectoryWindows { get; set; }

        /// <summary>
        /// nerdctl 工具路径（如果为 null，使用 ToolsDirectory + /nerdctl）
        /// </summary>
        public string? NerdctlPathOverride { get; set; }

        /// <summary>
        /// ctr 工具路径（如果为 null，使用 ToolsDirectory + /ctr）
        /// </summary>
        public string? CtrPathOverride { get; set; }

        /// <summary>
        /// containerd 工具路径（如果为 null，使用 ToolsDirectory + /containerd）
        /// </summary>
        public string? ContainerdPathOverride { get; set; }

        /// <summary>
        /// 提权辅助程序路径
        /// </summary>
        public string? ElevationHelperPath { get; set; }

        /// <summary>
        /// Windows 上的 WSL 发行版名称
        /// </summary>
        public string WslDistributionName { get; set; } = DefaultDistributionName;

        /// <summary>
        /// containerd 配置文件路径
        /// </summary>
        public string ContainerdConfigPath { get; set; } = "/etc/containerd/config.toml";

        /// <summary>
        /// containerd UNIX 套接字路径
        /// </summary>
        public string ContainerdSocketPath { get; set; } = "/run/containerd/containerd.sock";

        /// <summary>
        /// containerd ttrpc UNIX 套接字路径
        /// </summary>
        public string ContainerdTtrpcSocketPath { get; set; } = "/run/containerd/containerd.sock.ttrpc";

        /// <summary>
        /// containerd 数据目录
        /// </summary>
        public string ContainerdDataDirectory { get; set; } = "/var/lib/containerd";

        /// <summary>
        /// containerd 运行时目录
        /// </summary>
        public string ContainerdRunDirectory { get; set; } = "/run/containerd";

        /// <summary>
        /// 是否将宿主端口映射延后交由宿主端处理。
        /// </summary>
        public bool DeferPortProxyToHostGate { get; set; } = true;

        /// <summary>
        /// 创建 WslContainerdOptions 实例，自动配置工具路径并支持自定义 WSL 发行版名称
        /// </summary>
        /// <param name="appBaseDirectory">应用基础目录（AppContext.BaseDirectory）</param>
        /// <param name="wslDistributionName">WSL 发行版名称（如果为 null，使用默认名称）</param>
        /// <returns>配置好的 WslContainerdOptions</returns>
        public static WslContainerdOptions FromAppBaseDirectory(string appBaseDirectory, string? wslDistributionName = null)
        {
            return FromAppBaseDirectory(appBaseDirectory, wslDistributionName, null);
        }

        /// <summary>
        /// 创建 WslContainerdOptions 实例，自动配置工具路径并支持自定义 WSL 发行版名称和安装目录
        /// </summary>
        /// <param name="appBaseDirectory">应用基础目录（AppContext.BaseDirectory）</param>
        /// <param name="wslDistributionName">WSL 发行版名称（如果为 null，使用默认名称）</param>
        /// <param name="distributionInstallDirectoryWindows">WSL 发行版安装目录（Windows 路径）</param>
        /// <returns>配置好的 WslContainerdOptions</returns>
        public static WslContainerdOptions FromAppBaseDirectory(string appBaseDirectory, string? wslDistributionName, string? distributionInstallDirectoryWindows)
        {
            // Tools and scripts come from the app directory and are turned into /mnt/<drive> paths
            // so the subsystem can reach them through the Windows drive mount.
            var toolsDir = Path.Combine(appBaseDirectory, "tools", "linux", "bin");
            var scriptsDir = Path.Combine(appBaseDirectory, "scripts");
            // The rootfs tar keeps its Windows path, since it is read from the Windows side.
            var rootfsTar = Path.Combine(appBaseDirectory, "resources", "container-runtime", "custom-distro", "rootfs.tar");

            var options = new WslContainerdOptions
            {
                ToolsDirectory = WslPathConverter.ConvertToWslPath(toolsDir),
                ToolsDirectoryWindows = toolsDir,
                ScriptsDirectory = WslPathConverter.ConvertToWslPath(scriptsDir),
                RootfsTarPathWindows = rootfsTar,
                DistributionInstallDirectoryWindows = distributionInstallDirectoryWindows
            };

            // A null, empty or blank name keeps the default distribution name instead of
            // overwriting it.
            if (!string.IsNullOrWhiteSpace(wslDistributionName))
            {
                options.WslDistributionName = wslDistributionName;
            }

            return options;
        }

        /// <summary>
        /// 获取解析后的 Linux 工具目录路径
        /// </summary>
        /// <returns>Linux 格式的工具目录路径</returns>
        public string ResolveToolsDirectoryWsl()
        {
            // Throws instead of returning an empty path, so tool paths are never built on an unset
            // directory.
            if (string.IsNullOrWhiteSpace(ToolsDirectory))
            {
                throw new InvalidOperationException("WslContainerdOptions.ToolsDirectory is not configured.");
            }
            // A value that does not start with / is treated as a Windows path and converted. A
            // Linux absolute path is used as given.
            if (!ToolsDirectory.StartsWith("/", StringComparison.Ordinal))
            {
                return WslPathConverter.ConvertToWslPath(ToolsDirectory).TrimEnd('/');
            }
            // The trailing slash is removed so the tool name can be appended with one slash, e.g.
            // /mnt/c/app/bin/ gives /mnt/c/app/bin/nerdctl.
            return ToolsDirectory.TrimEnd('/');
        }

        /// <summary>
        /// 获取解析后的 Linux 脚本目录路径
        /// </summary>
        /// <returns>Linux 格式的脚本目录路径</returns>
        public string ResolveScriptsDirectoryWsl()
        {
            if (string.IsNullOrWhiteSpace(ScriptsDirectory))
            {
                throw new InvalidOperationException("WslContainerdOptions.ScriptsDirectory is not configured.");
            }
            // Same rule as the tools directory: anything not starting with / goes through the
            // converter.
            if (!ScriptsDirectory.StartsWith("/", StringComparison.Ordinal))
            {
                return WslPathConverter.ConvertToWslPath(ScriptsDirectory).TrimEnd('/');
            }
            return ScriptsDirectory.TrimEnd('/');
        }

        /// <summary>
        /// 获取 nerdctl 实际路径
        /// </summary>
        /// <returns>nerdctl 在 WSL 中的路径</returns>
        public string NerdctlPath => NerdctlPathOverride ?? $"{ResolveToolsDirectoryWsl()}/nerdctl";

        /// <summary>
        /// 获取 ctr 实际路径
        /// </summary>
        /// <returns>ctr 在 WSL 中的路径</returns>
        public string CtrPath => CtrPathOverride ?? $"{ResolveToolsDirectoryWsl()}/ctr";

        /// <summary>
        /// 获取 containerd 实际路径
        /// </summary>
        /// <returns>containerd 在 WSL 中的路径</returns>
        public string ContainerdPath => ContainerdPathOverride ?? $"{ResolveToolsDirectoryWsl()}/containerd";

        /// <summary>
        /// 获取 start-containerd.sh 实际路径
        /// </summary>
        /// <returns>启动脚本在 WSL 中的路径</returns>
        public string StartScriptPath => $"{ResolveScriptsDirectoryWsl()}/start-containerd.sh";

        /// <summary>
        /// 获取 fix-containerd-config.sh 实际路径
        /// </summary>
        /// <returns>配置修复脚本在 WSL 中的路径</returns>
        public string FixScriptPath => $"{ResolveScriptsDirectoryWsl()}/fix-containerd-config.sh";
    }
}
