/*
 * Builds a model list by merging the models the Ollama service reports as downloaded with a small
 * built-in catalog of entries not yet downloaded, and classifies each downloaded model's type,
 * capabilities and size band from its name and size text. Search and recommendations both start
 * from that merged list. Validation asks for a downloaded model's info, runs two short generations
 * and times the whole run. The batch methods work through their names one at a time and report
 * through an optional string callback, and most public methods turn exceptions into log entries,
 * recorded issues or empty results rather than throwing.
 */
using WslContainerd.Logging.Abstractions;
using WslContainerd.Ollama;

namespace Sydario.App.Services;

/// <summary>
/// Each set field narrows the search, and an unset or empty field applies no filter, so criteria
/// with nothing set return every known model sorted by name.
/// </summary>
public class ModelSearchCriteria
{
	public string Name { get; set; }
	public ModelSizeRange? SizeRange { get; set; }
	public ModelType? Type { get; set; }
	public bool? IsDownloaded { get; set; }
	public ModelCapability? Capability { get; set; }
}
public class AdvancedModelManagementService
{
	private readonly IOllamaService _ollamaService;
	private readonly IWslContainerdLogger _logger;
	/// <summary>
	/// Filled once by the constructor; the same entry objects are handed out by every search and
	/// recommendation call.
	/// </summary>
	private readonly List<ExtendedModelInfo> _modelCatalog = [];
	public AdvancedModelManagementService(
	IOllamaService ollamaService,
	IWslContainerdLogger logger)
	{
		_ollamaService = ollamaService;
		_logger = logger ?? throw new
		ArgumentNullException(nameof(logger));
		// The catalog has to be populated here, because GetAllAvailableModelsAsync reads it on
		// every call and never fills it itself.
		InitializeModelCatalog();
	}
	/// <summary>
	/// 搜索和过滤模型
	/// </summary>
	public async Task<List<ExtendedModelInfo>> SearchModelsAsync(ModelSearchCriteria
	criteria)
	{
		try
		{
			var models = await GetAllAvailableModelsAsync();
			// The Where calls below are deferred, so no filter runs until the list is built at the
			// return, and anything they throw there is still caught below.
			var filteredModels = models.AsEnumerable();
			// 按名称过滤
			if (!string.IsNullOrEmpty(criteria.Name))
			{
				// The term matches case-insensitively against the name, the description or any
				// tag, so "code" finds the catalog's codellama through its "code" tag.
				filteredModels = filteredModels.Where(m =>
				m.Name.Contains(criteria.Name, StringComparison.OrdinalIgnoreCase)
				||
				m.Description.Contains(criteria.Name, StringComparison.OrdinalIgnoreCase)
				||
				m.Tags.Any(tag => tag.Contains(criteria.Name,
				StringComparison.OrdinalIgnoreCase)));
			}
			// 按大小过滤
			if (criteria.SizeRange.HasValue)
			{
				filteredModels = filteredModels.Where(m =>
				m.SizeRange == criteria.SizeRange.Value);
			}
			// 按类型过滤
			if (criteria.Type.HasValue)
			{
				filteredModels = filteredModels.Where(m => m.Type ==
				criteria.Type.Value);
			}
			// 按下载状态过滤
			if (criteria.IsDownloaded.HasValue)
			{
				filteredModels = filteredModels.Where(m =>
				m.IsDownloaded == criteria.IsDownloaded.Value);
			}
			// 按能力过滤
			if (criteria.Capability.HasValue)
			{
				filteredModels = filteredModels.Where(m =>
				m.Capabilities.Contains(criteria.Capability.Value));
			}
			return [.. filteredModels.OrderBy(m => m.Name)];
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "搜索模型时发生错误");
			return [];
		}
	}
	/// <summary>
	/// 验证模型文件完整性和格式
	/// </summary>
	public async Task<ModelValidationResult> ValidateModelAsync(string modelName)
	{
		var result = new ModelValidationResult { ModelName = modelName };
		var startTime = DateTime.Now;
		try
		{
			// 检查模型是否存在
			var downloadedModels = await _ollamaService.GetDownloadedModelsAsync();
			// Exact, case-sensitive name comparison.
			var model = downloadedModels.FirstOrDefault(m => m.Name == modelName);
			if (model == null)
			{
				result.Issues.Add("模型未找到或未下载");
				result.IsValid = false;
				return result;
			}
			// 验证文件完整性
			result.FileIntegrityValid = await CheckFileIntegrityAsync(modelName);
			if (!result.FileIntegrityValid)
			{
				result.Issues.Add("模型文件完整性检查失败");
			}
			// 验证模型格式
			result.FormatValid = await ValidateModelFormatAsync(modelName);
			if (!result.FormatValid)
			{
				result.Issues.Add("模型格式验证失败");
			}
			// 运行性能测试
			result.PerformanceTestPassed = await RunPerformanceTestAsync(modelName);
			if (!result.PerformanceTestPassed)
			{
				result.Warnings.Add("性能测试未达到预期标准");
			}
			result.IsValid = result.FileIntegrityValid && result.FormatValid;
		}
		catch (Exception ex)
		{
			result.Issues.Add($"验证过程中发生异常: {ex.Message}");
			result.IsValid = false;
		}
		finally
		{
			// Runs on every exit path, including the early return for a missing model and the
			// exception path.
			result.ValidationTime = DateTime.Now - startTime;
		}
		return result;
	}
	/// <summary>
	/// 检查模型更新
	/// </summary>
	public async Task<List<ModelUpdateInfo>> CheckForUpdatesAsync()
	{
		var updates = new List<ModelUpdateInfo>();
		try
		{
			var downloadedModels = await _ollamaService.GetDownloadedModelsAsync();
			foreach (var model in downloadedModels)
			{
				// Models are checked one after another, awaiting each before the next.
				var updateInfo = await CheckModelUpdateAsync(model.Name);
				if (updateInfo.UpdateAvailable)
				{
					updates.Add(updateInfo);
				}
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "检查更新时发生错误");
		}
		return updates;
	}
	/// <summary>
	/// 获取推荐模型
	/// </summary>
	public async Task<List<ExtendedModelInfo>> GetRecommendedModelsAsync()
	{
		try
		{
			var allModels = await GetAllAvailableModelsAsync();
			// 根据评分和下载量推荐
			var recommended = allModels
			.Where(m => m.Rating >= 4.0f && m.DownloadCount > 1000)
			.OrderByDescending(m => m.Rating)
			.ThenByDescending(m => m.DownloadCount)
			.Take(10)
			.ToList();
			return recommended;
		}
		catch
		{
			return [];
		}
	}
	/// <summary>
	/// 批量下载模型
	/// </summary>
	public async Task<bool> BatchDownloadModelsAsync(List<string> modelNames,
	Action<string> progressCallback = null)
	{
		// A failed or throwing download clears this flag but does not stop the remaining
		// downloads.
		var allSuccess = true;
		foreach (var modelName in modelNames)
		{
			progressCallback?.Invoke($"正在下载模型: {modelName}");
			try
			{
				var success = await _ollamaService.DownloadModelAsync(modelName, progressInfo =>
				{
					progressCallback?.Invoke(progressInfo.StatusMessage);
				});
				if (!success)
				{
					allSuccess = false;
					progressCallback?.Invoke($"模型 {modelName} 下载失败");
				}
			}
			catch (Exception ex)
			{
				allSuccess = false;
				progressCallback?.Invoke($"下载 {modelName} 时发生错误: {ex.Message}");
			}
		}
		return allSuccess;
	}
	/// <summary>
	/// 批量验证模型
	/// </summary>
	public async Task<List<ModelValidationResult>> BatchValidateModelsAsync(List<string>
	modelNames, Action<string> progressCallback = null)
	{
		var results = new List<ModelValidationResult>();
		foreach (var modelName in modelNames)
		{
			progressCallback?.Invoke($"正在验证模型: {modelName}");
			try
			{
				// ValidateModelAsync already catches its own exceptions, so this catch only sees
				// ones that escape it.
				var result = await ValidateModelAsync(modelName);
				results.Add(result);
			}
			catch (Exception ex)
			{
				results.Add(new ModelValidationResult
				{
					ModelName = modelName,
					IsValid = false,
					Issues = { $"验证过程异常: {ex.Message}" }
				});
			}
		}
		return results;
	}
	private async Task<List<ExtendedModelInfo>> GetAllAvailableModelsAsync()
	{
		var downloadedModels = await _ollamaService.GetDownloadedModelsAsync();
		var extendedModels = new List<ExtendedModelInfo>();
		foreach (var model in downloadedModels)
		{
			var extended = ConvertToExtendedModel(model);
			// Overrides whatever download flag the converted model carried.
			extended.IsDownloaded = true;
			extendedModels.Add(extended);
		}
		// 添加目录中的未下载模型
		foreach (var catalogModel in _modelCatalog)
		{
			// A catalog entry is skipped when a downloaded model has exactly the same name, so the
			// downloaded version wins.
			if (!extendedModels.Any(m => m.Name == catalogModel.Name))
			{
				// This resets the flag on the shared catalog object itself before adding it.
				catalogModel.IsDownloaded = false;
				extendedModels.Add(catalogModel);
			}
		}
		return extendedModels;
	}
	private ExtendedModelInfo ConvertToExtendedModel(OllamaModel model)
	{
		var extended = new ExtendedModelInfo
		{
			Name = model.Name,
			Size = model.Size,
			ModifiedAt = model.ModifiedAt,
			Digest = model.Digest,
			IsDownloaded = model.IsDownloaded,
			Status = model.Status
		};
		// 根据模型名称推断类型和能力
		var nameLower = model.Name.ToLower();
		// Checks run in order, so a name containing both "code" and "chat" is classed as Code;
		// names matching neither still count as Chat with only TextGeneration.
		if (nameLower.Contains("code") || nameLower.Contains("coding"))
		{
			extended.Type = ModelType.Code;
			extended.Capabilities.AddRange([ModelCapability.CodeGeneration,
			ModelCapability.TextGeneration]);
		}
		else if (nameLower.Contains("chat") || nameLower.Contains("instruct"))
		{
			extended.Type = ModelType.Chat;
			extended.Capabilities.AddRange([ModelCapability.ChatCompletion,
			ModelCapability.TextGeneration]);
		}
		else
		{
			extended.Type = ModelType.Chat;
			extended.Capabilities.Add(ModelCapability.TextGeneration);
		}
		// 根据大小分类
		if (model.Size.Contains("MB") || model.Size.Contains("GB") &&
		ExtractSizeInGB(model.Size) < 1)
		{
			// Any size text containing "MB" lands here, as does "0.5 GB"; "3.8 GB" gives 3.8 and
			// falls to Medium, and "12 GB" to Large.
			extended.SizeRange = ModelSizeRange.Small;
		}
		else if (ExtractSizeInGB(model.Size) < 7)
		{
			extended.SizeRange = ModelSizeRange.Medium;
		}
		else if (ExtractSizeInGB(model.Size) < 30)
		{
			extended.SizeRange = ModelSizeRange.Large;
		}
		else
		{
			extended.SizeRange = ModelSizeRange.ExtraLarge;
		}
		return extended;
	}
	private float ExtractSizeInGB(string sizeString)
	{
		// 简单的大小提取逻辑
		try
		{
			var parts = sizeString.Split(' ');
			// Only the first space-separated token is parsed: "512 MB" gives 0.5, "3.8 GB" gives
			// 3.8, and text with no MB or GB unit, or an unparseable number, gives 0.
			if (parts.Length >= 1 && float.TryParse(parts[0], out var size))
			{
				if (sizeString.Contains("MB"))
					return size / 1024f;
				if (sizeString.Contains("GB"))
					return size;
			}
		}
		catch { }
		return 0f;
	}
	private async Task<bool> CheckFileIntegrityAsync(string modelName)
	{
		// 简化实现：检查模型是否可以获取信息
		try
		{
			var modelInfo = await _ollamaService.GetModelInfoAsync(modelName);
			// Integrity is reduced to whether the service returns any info for the model.
			return modelInfo != null;
		}
		catch
		{
			return false;
		}
	}
	private async Task<bool> ValidateModelFormatAsync(string modelName)
	{
		// 简化实现：尝试生成简单文本来验证格式
		try
		{
			var testResponse = await _ollamaService.GenerateSimpleTextAsync(modelName,
			"test", 0.1f);
			// Any non-empty reply to the prompt counts as a valid format.
			return !string.IsNullOrEmpty(testResponse);
		}
		catch
		{
			return false;
		}
	}
	private async Task<bool> RunPerformanceTestAsync(string modelName)
	{
		// 简化实现：运行简单的性能测试
		try
		{
			var startTime = DateTime.Now;
			var response = await _ollamaService.GenerateSimpleTextAsync(modelName,
			"Hello, this is a performance test.", 0.1f);
			var duration = DateTime.Now - startTime;
			// The time is measured with wall-clock DateTime around the single generation call.
			return !string.IsNullOrEmpty(response) && duration.TotalSeconds < 5; // 期望响应时间小于5秒
		}
		catch
		{
			return false;
		}
	}
	/// <summary>
	/// Always reports no update, so CheckForUpdatesAsync currently returns an empty list.
	/// </summary>
	private Task<ModelUpdateInfo> CheckModelUpdateAsync(string modelName)
	{
		// 简化实现：返回没有更新
		return Task.FromResult(new ModelUpdateInfo
		{
			ModelName = modelName,
			CurrentVersion = "1.0.0",
			LatestVersion = "1.0.0",
			UpdateAvailable = false
		});
	}
	private void InitializeModelCatalog()
	{
		// 初始化模型目录
		_modelCatalog.AddRange([
		new ExtendedModelInfo
		{
			Name = "llama3.2",
			Type = ModelType.Chat,
			SizeRange = ModelSizeRange.Medium,
			Description = "Meta的最新开源大语言模型",
			Author = "Meta",
			Rating = 4.5f,
			DownloadCount = 10000,
			Capabilities = { ModelCapability.ChatCompletion,
			ModelCapability.TextGeneration },
			Tags = { "chat", "general", "meta" }
		},
		new ExtendedModelInfo
		{
			Name = "codellama",
			Type = ModelType.Code,
			SizeRange = ModelSizeRange.Large,
			Description = "专门用于代码生成的大语言模型",
			Author = "Meta",
			Rating = 4.3f,
			DownloadCount = 8000,
			Capabilities = { ModelCapability.CodeGeneration,
			ModelCapability.TextGeneration },
			Tags = { "code", "programming", "development" }
		},
		new ExtendedModelInfo
		{
			Name = "mistral",
			Type = ModelType.Chat,
			SizeRange = ModelSizeRange.Medium,
			Description = "高效的开源对话模型",
			Author = "Mistral AI",
			Rating = 4.4f,
			DownloadCount = 6000,
			Capabilities = { ModelCapability.ChatCompletion,
			ModelCapability.TextGeneration, ModelCapability.QuestionAnswering },
			Tags = { "chat", "efficient", "mistral" }
		}]);
	}
	public void Dispose()
	{
	}
}
