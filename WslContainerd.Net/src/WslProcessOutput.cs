using System;
using System.Text;
using WslContainerd.Net.Abstractions;

namespace WslContainerd.Net;

/// <summary>
/// WSL 子进程输出解码。
/// <para>
/// <c>wsl.exe</c> 宿主消息（含 UTF-16 LE 下的中文错误）：UTF-16 LE。
/// 发行版 stdout（<c>bash</c> / <c>dnf</c> 等）：<see cref="DistroStdoutEncoding"/> 为 UTF-8。
/// </para>
/// </summary>
internal static class WslProcessOutput
{
        /// <summary>
        /// <c>wsl.exe</c> stderr/stdout 宿主消息（含路径与中文系统提示）。
        /// Windows 下为 UTF-16 LE。
        /// </summary>
        public static Encoding HostMessageEncoding { get; } = Encoding.Unicode;

        /// <summary>
        /// 分发版内执行命令的 stdout（bash/dnf 等），使用 UTF-8。
        /// </summary>
        public static Encoding DistroStdoutEncoding { get; } = Encoding.UTF8;

        /// <summary>
        /// 清理 WSL 宿主消息：去掉 NUL、归纳已知错误短语、去除控制字符。
        /// </summary>
        public static string NormalizeWslMessage(string text)
        {
                // Null, empty and whitespace-only input all return an empty string, so callers
                // never get null back.
                if (string.IsNullOrWhiteSpace(text))
                {
                        return string.Empty;
                }

                // NUL characters are removed before the emptiness check, so output made only of
                // NULs and spaces also returns an empty string.
                text = text.Replace("\0", string.Empty).Trim();
                if (text.Length == 0)
                {
                        return string.Empty;
                }

                // A message is treated as starting with a proxy notice only when it mentions
                // localhost and also contains "proxy", "代理" or starts with "wsl:". The notice line
                // is dropped and any text after it goes on to the later checks; a message holding
                // only the notice is summarised as that notice. Any other localhost text passes
                // through to the later checks.
                if (text.Contains("localhost", StringComparison.OrdinalIgnoreCase))
                {
                        bool isProxyNotice = text.Contains("proxy", StringComparison.OrdinalIgnoreCase)
                                || text.Contains("代理", StringComparison.Ordinal)
                                || text.StartsWith("wsl:", StringComparison.OrdinalIgnoreCase);
                        if (isProxyNotice)
                        {
                                int newline = text.IndexOf('\n');
                                string rest = newline >= 0 ? text.Substring(newline + 1).Trim() : string.Empty;
                                if (rest.Length == 0)
                                {
                                        return "WSL 环境提示（localhost 代理，可忽略）";
                                }

                                text = rest;
                        }
                }

                // The known-error checks run in order, and the first match replaces the whole
                // message with a fixed label. Text that holds both a distro code and a path code
                // is reported as distro-not-found.
                if (text.Contains("WSL_E_DISTRO_NOT_FOUND", StringComparison.OrdinalIgnoreCase))
                {
                        return "WSL_E_DISTRO_NOT_FOUND（分发版不存在）";
                }

                // The bare "PATH_NOT_FOUND" also matches any longer code that contains it, not
                // only ERROR_PATH_NOT_FOUND.
                if (text.Contains("ERROR_PATH_NOT_FOUND", StringComparison.OrdinalIgnoreCase)
                        || text.Contains("PATH_NOT_FOUND", StringComparison.OrdinalIgnoreCase))
                {
                        return "ERROR_PATH_NOT_FOUND（路径不存在）";
                }

                if (text.Contains("distribution not found", StringComparison.OrdinalIgnoreCase)
                        || text.Contains("There is no distribution", StringComparison.OrdinalIgnoreCase))
                {
                        return "distribution not found（分发版不存在）";
                }

                // If no known phrase matches, the text is kept, but control characters are dropped
                // except CR, LF and tab, so line breaks survive.
                StringBuilder sb = new StringBuilder(text.Length);
                foreach (char ch in text)
                {
                        if (ch == '\r' || ch == '\n' || ch == '\t')
                        {
                                sb.Append(ch);
                                continue;
                        }

                        if (!char.IsControl(ch))
                        {
                                sb.Append(ch);
                        }
                }

                return sb.ToString().Trim();
        }

        public static bool IsDistroNotFoundMessage(string? text)
        {
                if (string.IsNullOrEmpty(text))
                {
                        return false;
                }

                // The text is normalized first, so raw English codes and the fixed Chinese labels
                // from NormalizeWslMessage are both caught.
                string normalized = NormalizeWslMessage(text);
                return normalized.Contains("WSL_E_DISTRO_NOT_FOUND", StringComparison.OrdinalIgnoreCase)
                        || normalized.Contains("distribution not found", StringComparison.OrdinalIgnoreCase)
                        || normalized.Contains("分发版不存在", StringComparison.Ordinal);
        }

        public static bool IsPathNotFoundMessage(string? text)
        {
                if (string.IsNullOrEmpty(text))
                {
                        return false;
                }

                // The "MountDisk" and "系统找不到" checks are broader than path-not-found and also
                // count other messages that contain them.
                string normalized = NormalizeWslMessage(text);
                return normalized.Contains("ERROR_PATH_NOT_FOUND", StringComparison.OrdinalIgnoreCase)
                        || normalized.Contains("PATH_NOT_FOUND", StringComparison.OrdinalIgnoreCase)
                        || normalized.Contains("MountDisk", StringComparison.OrdinalIgnoreCase)
                        || normalized.Contains("cannot find the path", StringComparison.OrdinalIgnoreCase)
                        || normalized.Contains("找不到指定的路径", StringComparison.Ordinal)
                        || normalized.Contains("系统找不到", StringComparison.Ordinal);
        }

        /// <summary>
        /// wsl 宿主输出的解码编码（UTF-16 LE）。
        /// </summary>
        public static Encoding GetWslConsoleEncoding()
        {
                return HostMessageEncoding;
        }
}
