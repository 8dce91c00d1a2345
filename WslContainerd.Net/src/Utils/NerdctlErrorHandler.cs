/*
 * Turns the error text of a failed nerdctl run into short Chinese messages for a log callback, and
 * decides whether the failure is worth retrying and what to suggest. Everything works by substring
 * search on NerdctlResult.Error, checked in a fixed order where the first match wins. ShouldRetry
 * and GetRetrySuggestion test the same four substrings, so a new retryable case has to be added to
 * both.
 */
using WslContainerd.Net.Internal;

namespace WslContainerd.Net.Utils
{
    /// <summary>
    /// nerdctl 错误处理工具类
    /// </summary>
    internal static class NerdctlErrorHandler
    {
        /// <summary>
        /// 处理 nerdctl 执行结果中的错误
        /// </summary>
        /// <param name="result">nerdctl 执行结果</param>
        /// <param name="logCallback">日志回调</param>
        /// <param name="operationName">操作名称</param>
        public static void HandleError(NerdctlResult result, Action<string>? logCallback, string operationName = "操作")
        {
            // Successful runs, and failures with empty error text, log nothing.
            if (!result.Success && !string.IsNullOrEmpty(result.Error))
            {
                var errorMessage = GetErrorMessage(result.Error, operationName);
                logCallback?.Invoke($"📋 {errorMessage}");
            }
        }

        /// <summary>
        /// 根据错误内容获取友好的错误消息
        /// </summary>
        /// <param name="error">错误内容</param>
        /// <param name="operationName">操作名称</param>
        /// <returns>友好的错误消息</returns>
        public static string GetErrorMessage(string error, string operationName = "操作")
        {
            if (string.IsNullOrEmpty(error))
                return $"{operationName}错误: 未知错误";

            // 快照文件冲突错误
            if (error.Contains("file exists"))
            {
                return $"{operationName}错误: 快照文件冲突，需要清理后重试";
            }

            // 分发版未安装 runc（nerdctl/containerd 需要）
            if (error.Contains("runc", StringComparison.OrdinalIgnoreCase))
            {
                // Only a runc error that also says not found gets this message; other runc errors
                // continue to the later checks.
                if (error.Contains("not found", StringComparison.OrdinalIgnoreCase)
                    || error.Contains("executable file not found", StringComparison.OrdinalIgnoreCase))
                {
                    return $"{operationName}错误: 缺少 OCI 运行时 runc（请确认 tools/linux/bin/runc 已安装到分发版 /usr/local/bin）";
                }
            }

            if (error.Contains("failed to create shim task", StringComparison.OrdinalIgnoreCase)
                || error.Contains("OCI runtime create failed", StringComparison.OrdinalIgnoreCase))
            {
                // Shim and OCI failures keep up to 200 characters of the raw text, e.g. a
                // 350-character error shows its first 200 followed by "...".
                var detail = error.Length > 200 ? error[..200] + "..." : error;
                return $"{operationName}错误: 容器运行时创建失败 — {detail}";
            }

            // Checks are tried top to bottom and the first match decides. This one is
            // case-sensitive, so "No such file" matches here, while a lowercase "no such file or
            // directory" without "not found" goes on to the later check.
            if (error.Contains("No such file") || error.Contains("not found"))
            {
                return $"{operationName}错误: 文件或资源不存在";
            }

            // These matches are case-sensitive, so "Permission denied" with a capital P does not
            // land here.
            if (error.Contains("permission denied") || error.Contains("access denied") || error.Contains("拒绝访问"))
            {
                return $"{operationName}错误: 权限不足";
            }

            if (error.Contains("connection refused"))
            {
                return $"{operationName}错误: 连接被拒绝";
            }

            if (error.Contains("timeout"))
            {
                return $"{operationName}错误: 操作超时";
            }

            if (error.Contains("already exists"))
            {
                return $"{operationName}错误: 资源已存在";
            }

            if (error.Contains("invalid argument"))
            {
                return $"{operationName}错误: 参数无效";
            }

            if (error.Contains("no such file or directory", StringComparison.OrdinalIgnoreCase))
            {
                return $"{operationName}错误: 文件或镜像包不存在";
            }

            // Also reached for a "dial tcp" failure that matched nothing earlier, e.g. "dial tcp:
            // lookup host: no such host".
            if (error.Contains("i/o timeout", StringComparison.OrdinalIgnoreCase)
                || error.Contains("dial tcp", StringComparison.OrdinalIgnoreCase))
            {
                return $"{operationName}错误: 无法连接镜像仓库（网络超时），请使用本地 tar 或配置 registry 镜像";
            }

            if (error.Contains("failed to resolve reference", StringComparison.OrdinalIgnoreCase))
            {
                return $"{operationName}错误: 镜像不存在或无法从 registry 解析";
            }

            if (error.Contains("WSL 环境提示"))
            {
                return $"{operationName}错误: WSL 环境错误";
            }

            // 默认错误消息
            var shortError = error.Length > 160 ? error[..160] + "..." : error;
            return $"{operationName}错误: {shortError}";
        }

        /// <summary>
        /// 判断是否应该重试
        /// </summary>
        /// <param name="result">nerdctl 执行结果</param>
        /// <returns>是否应该重试</returns>
        public static bool ShouldRetry(NerdctlResult result)
        {
            // 快照冲突可以重试
            if (!result.Success && !string.IsNullOrEmpty(result.Error))
            {
                // Retry is advised for snapshot conflicts, refused connections, timeouts and
                // temporary failures; e.g. "dial tcp: i/o timeout" returns true through the
                // "timeout" match.
                return result.Error.Contains("file exists") || 
                       result.Error.Contains("connection refused") ||
                       result.Error.Contains("timeout") ||
                       result.Error.Contains("temporary failure");
            }
            return false;
        }

        /// <summary>
        /// 获取重试建议
        /// </summary>
        /// <param name="result">nerdctl 执行结果</param>
        /// <returns>重试建议</returns>
        public static string GetRetrySuggestion(NerdctlResult result)
        {
            // The first matching substring picks the advice, in the same order as ShouldRetry;
            // anything else, including a successful result, gets the generic advice to check the
            // logs.
            if (!result.Success && !string.IsNullOrEmpty(result.Error))
            {
                if (result.Error.Contains("file exists"))
                {
                    return "建议清理冲突的快照文件后重试";
                }
                if (result.Error.Contains("connection refused"))
                {
                    return "建议检查网络连接和服务状态后重试";
                }
                if (result.Error.Contains("timeout"))
                {
                    return "建议增加超时时间或检查系统负载后重试";
                }
                if (result.Error.Contains("temporary failure"))
                {
                    return "建议等待一段时间后重试";
                }
            }
            return "建议检查错误日志后重试";
        }
    }
}
