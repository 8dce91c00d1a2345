/*
 * Hooks into container startup through IContainerRunCustomizer: it supplies a start command for
 * Milvus images and turns known creation errors into short Chinese messages. Both decisions rest
 * on case-insensitive substring matches on the image or container name. Returning null means no
 * extra arguments, or no matching message.
 */
using WslContainerd.Net.Abstractions;

namespace Sydario.App.Utils;

/// <summary>
/// 容器启动定制
/// 为 Milvus 注入启动命令，并将容器创建错误解析为可读的中文提示
/// </summary>
public sealed class SydarioContainerRunCustomizer : IContainerRunCustomizer
{
    public string? GetPostImageArguments(string imageName, string containerName)
    {
        // Milvus 需要显式指定启动命令
        if (imageName.Contains("milvus", StringComparison.OrdinalIgnoreCase))
        {
            // Returned for any image name containing milvus in any case, including the
            // sydario/milvus retag.
            return "milvus run standalone";
        }

        return null;
    }

    /// <summary>
    /// 解析容器启动/创建错误，返回有意义的中文错误信息而不是原始技术错误
    /// </summary>
    public string? InterpretCreationError(string containerName, string? error, int exitCode)
    {
        if (string.IsNullOrEmpty(error))
            return null;

        // Lowered once so each keyword test below is case-insensitive; a rule needs both of its
        // keywords anywhere in the text, and the first rule that matches wins.
        var errorLower = error.ToLowerInvariant();

        // PostgreSQL 特定错误
        if (containerName.Contains("postgresql", StringComparison.OrdinalIgnoreCase))
        {
            if (errorLower.Contains("unknown flag") && errorLower.Contains("lc-collate"))
            {
                return "PostgreSQL初始化参数错误，已修复配置";
            }
            // Example: an error reading "initdb: ... failed" for a container whose name contains
            // postgresql returns the initialization-failure text.
            if (errorLower.Contains("initdb") && errorLower.Contains("failed"))
            {
                return "PostgreSQL数据库初始化失败";
            }
            if (errorLower.Contains("permission denied") && errorLower.Contains("data"))
            {
                return "PostgreSQL数据目录权限不足";
            }
        }

        // Milvus 特定错误
        if (containerName.Contains("milvus", StringComparison.OrdinalIgnoreCase))
        {
            if (errorLower.Contains("etcd") && errorLower.Contains("failed"))
            {
                return "Milvus依赖的etcd服务启动失败";
            }
            if (errorLower.Contains("minio") && errorLower.Contains("failed"))
            {
                return "Milvus依赖的MinIO服务启动失败";
            }
        }

        // Ollama 特定错误
        if (containerName.Contains("ollama", StringComparison.OrdinalIgnoreCase))
        {
            if (errorLower.Contains("gpu") && errorLower.Contains("not found"))
            {
                return "GPU设备未找到，将使用CPU模式";
            }
            if (errorLower.Contains("model") && errorLower.Contains("not found"))
            {
                return "模型文件未找到，请检查模型路径";
            }
        }

        // Container names that match none of the three services, and errors that match no rule,
        // fall through to null.
        return null;
    }
}
