/*
 * Hook for container creation: it returns arguments placed after the image, and turns a failed
 * creation's error text and exit code into a message.
 */
namespace WslContainerd.Net.Abstractions
{
    /// <summary>
    /// 由上层项目注入，用于在「创建容器」时提供镜像之后的附加参数，
    /// 并解释创建失败的原因。
    /// </summary>
    public interface IContainerRunCustomizer
    {
        string GetPostImageArguments(string imageName, string containerName);

        string InterpretCreationError(string containerName, string error, int exitCode);
    }
}
