namespace WslContainerd.Net.Abstractions
{
    /// <summary>
    /// Windows 路径到 WSL 路径转换工具
    /// </summary>
    public static class WslPathConverter
    {
        /// <summary>
        /// 将 Windows 路径转换为 WSL 路径
        /// </summary>
        /// <param name="windowsPath">Windows 格式路径</param>
        /// <returns>WSL 格式路径</returns>
        public static string ConvertToWslPath(string windowsPath)
        {
            // Null or empty input is returned unchanged, before Path.GetFullPath could throw on
            // it.
            if (string.IsNullOrEmpty(windowsPath))
            {
                return windowsPath;
            }

            // 规范化路径并改用正斜杠
            var path = Path.GetFullPath(windowsPath).Replace('\\', '/');

            // 将驱动器字母转换为 WSL 格式
            // 例如：C:/Users/... → /mnt/c/Users/...
            if (path.Length >= 2 && path[1] == ':')
            {
                // The drive letter is lowercased to match the subsystem mount name, e.g. D:/x
                // becomes /mnt/d/x.
                var driveLetter = char.ToLower(path[0]);
                var rest = path.Substring(2);
                return $"/mnt/{driveLetter}{rest}";
            }

            // Paths with no drive letter, such as UNC paths, only have their slashes changed.
            return path;
        }

        /// <summary>
        /// 检查路径是否是 Windows 路径
        /// </summary>
        /// <param name="path">要检查的路径</param>
        /// <returns>如果是 Windows 路径返回 true</returns>
        public static bool IsWindowsPath(string path)
        {
            // Checks only the "X:" pattern and never touches the file system.
            if (string.IsNullOrEmpty(path) || path.Length < 2)
            {
                return false;
            }

            return path[1] == ':' && char.IsLetter(path[0]);
        }

        /// <summary>
        /// 规范化路径分隔符
        /// </summary>
        /// <param name="path">要规范化的路径</param>
        /// <returns>使用正斜杠的规范化路径</returns>
        public static string NormalizePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            // Each "//" becomes a single "/" in one pass, so "///" turns into "//". A leading "//"
            // from a UNC path is collapsed too.
            return path.Replace('\\', '/').Replace("//", "/");
        }
    }
}
