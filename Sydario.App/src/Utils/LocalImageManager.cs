/*
 * Makes sure the three container images listed in ImageManifests exist in the runtime under their
 * target names. Each image is handled concurrently and takes the first route that applies: skip if
 * already present (unless forceReload), load a prepackaged tar found under resources/ or the
 * application folder, otherwise pull from a registry. Progress goes to logCallback as text and to
 * imageStatusCallback keyed by each entry's display name.
 */
using WslContainerd.Net.Abstractions;

namespace Sydario.App.Utils;

/// <summary>
/// 本地预打包 tar 镜像加载（resources/ 优先，其次程序根目录）。
/// 镜像拉取直接调用 WslContainerdRuntime。
/// </summary>
public class LocalImageManager(IWslContainerdRuntime containerRuntime)
{
	/// <summary>
	/// WSL form of the application folder with any trailing slash removed, so joining it with a
	/// relative path needs exactly one '/'.
	/// </summary>
	private readonly string _resourcesPath = WslPathConverter.ConvertToWslPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd('/');
	private readonly string _windowsBaseDir = AppDomain.CurrentDomain.BaseDirectory;

	/// <summary>
	/// relativePath — 相对 resources/ 或程序根目录的 tar 路径；
	/// sourceImage — 出现在 *.tar 注册表索引里的完整名（含 registry 前缀）；
	/// targetImage — 实际运行态默认镜像名。
	/// </summary>
	private static readonly (string relativePath, string sourceImage, string targetImage, string serviceDisplayName)[] ImageManifests =
	{
		("postgresql/postgres-15.tar", "postgres:15", "sydario/postgres:15", "记忆系统组件"),
		("milvus/milvus-v2.3.3.tar", "milvusdb/milvus:v2.3.3", "sydario/milvus:v2.3.3", "语义解析组件"),
		("ollama/ollama-0.32.15.tar", "ollama/ollama:0.32.15", "sydario/ollama:0.32.15", "AI推理组件")
	};

	public async Task<bool> LoadLocalImagesAsync(
		Action<string>? logCallback = null,
		bool forceReload = false,
		Action<string, string>? imageStatusCallback = null)
	{
		try
		{
			logCallback?.Invoke("开始加载本地预打包镜像...");

			// Runs all three entries at once; the result is true only if each one succeeds, and
			// the completion message is logged either way.
			var tasks = ImageManifests.Select(m =>
				EnsureImageAsync(m.relativePath, m.sourceImage, m.targetImage, m.serviceDisplayName, forceReload, logCallback, imageStatusCallback));
			var results = await Task.WhenAll(tasks);
			var ok = results.All(r => r);

			if (!ok)
				logCallback?.Invoke("部分镜像未就绪，服务启动可能失败");

			logCallback?.Invoke("本地镜像加载完成");
			return ok;
		}
		catch (Exception ex)
		{
			// An exception escaping any entry, such as one from the pull call, which has no
			// handler of its own, faults Task.WhenAll and turns the whole result false.
			logCallback?.Invoke($"加载本地镜像失败: {ex.Message}");
			return false;
		}
	}

	private async Task<bool> EnsureImageAsync(
		string relativePath,
		string sourceImage,
		string targetImage,
		string serviceDisplayName,
		bool forceReload,
		Action<string>? logCallback,
		Action<string, string>? imageStatusCallback)
	{
		// A failed existence check counts as missing, so the image is loaded or pulled rather than
		// skipped.
		if (!forceReload && await ImageExistsQuietAsync(targetImage))
		{
			logCallback?.Invoke($"镜像 {targetImage} 已存在，跳过加载");
			imageStatusCallback?.Invoke(serviceDisplayName, "运行包已就绪，等待启动…");
			return true;
		}

		var localTar = ResolveLocalTarPath(relativePath);
		if (localTar != null)
		{
			logCallback?.Invoke($"加载镜像: {targetImage}");
			imageStatusCallback?.Invoke(serviceDisplayName, "正在从本地准备运行所需组件…");
			// The tar path is taken relative to the Windows application folder and rebased onto
			// its WSL form: resources\postgresql\postgres-15.tar becomes <WSL
			// base>/resources/postgresql/postgres-15.tar.
			var relWslPath = Path.GetRelativePath(_windowsBaseDir, localTar).Replace('\\', '/');
			var wslPath = $"{_resourcesPath}/{relWslPath}";
			var loadedOk = await LoadImageAsync(wslPath, targetImage, logCallback);
			if (loadedOk)
				imageStatusCallback?.Invoke(serviceDisplayName, "本地组件已准备完成，等待启动…");
			return loadedOk;
		}

		logCallback?.Invoke($"本地镜像包不存在: {relativePath}（已查 resources/ 与根路径）");
		logCallback?.Invoke($"尝试从 registry 拉取: {sourceImage}（将标记为 {targetImage}）");
		imageStatusCallback?.Invoke(serviceDisplayName, "正在在线获取运行所需组件，请稍候…");
		var pullOk = await PullAndTagAsync(targetImage, logCallback);
		if (pullOk)
			imageStatusCallback?.Invoke(serviceDisplayName, "运行组件已准备完成，等待启动…");
		return pullOk;
	}

	private string? ResolveLocalTarPath(string relativePath)
	{
		// Checks resources/ first, then the application folder itself; returns null when the tar
		// is in neither.
		var normalized = relativePath.Replace('/', Path.DirectorySeparatorChar);
		var candidates = new[]
		{
			Path.Combine(_windowsBaseDir, "resources", normalized),
			Path.Combine(_windowsBaseDir, normalized)
		};
		return candidates.FirstOrDefault(File.Exists);
	}

	private async Task<bool> ImageExistsQuietAsync(string imageName)
	{
		try
		{
			return await containerRuntime.ImageExistsAsync(imageName);
		}
		catch
		{
			return false;
		}
	}

	private async Task<bool> LoadImageAsync(string imagePath, string imageName, Action<string>? logCallback = null)
	{
		try
		{
			logCallback?.Invoke($"正在加载镜像: {Path.GetFileName(imagePath)}");

			var success = await containerRuntime.LoadImageAsync(imagePath, imageName, logCallback);

			logCallback?.Invoke(success ? $"镜像加载成功: {imageName}" : $"镜像加载失败: {imageName}");
			return success;
		}
		catch (Exception ex)
		{
			logCallback?.Invoke($"加载镜像异常: {ex.Message}");
			return false;
		}
	}

	private async Task<bool> PullAndTagAsync(string targetImage, Action<string>? logCallback)
	{
		// With forceReload and no local tar, an image that already exists still ends here as
		// success without pulling.
		if (await ImageExistsQuietAsync(targetImage))
			return true;

		var pulled = await containerRuntime.PullImageAsync(targetImage, logCallback);
		if (pulled)
			return true;

		logCallback?.Invoke($"镜像拉取失败: {targetImage}");
		logCallback?.Invoke("可运行 scripts/download-containers.ps1（WSL + nerdctl，无需 Docker）预打包本地 tar，或检查网络/registry 镜像配置");
		return false;
	}
}
