/*
 * Brings up the app's three containers and then checks them from the host, reporting each step
 * through UI callbacks supplied by the caller. StartAllServicesAsync loads local images, starts
 * PostgreSQL and Milvus in parallel with one parallel retry for failures, and then starts Ollama.
 * FinalizeHostDependentServicesAsync must come afterwards, once host ports are reachable. It runs
 * the Milvus health, cleanup and collection steps and then confirms the Ollama API and warms
 * models. StopAllServicesAsync shuts the containers down in reverse order. Every status update
 * goes to _updateServiceStatus keyed by the display names from GetServiceDisplayName, so literal
 * names used elsewhere must match that mapping.
 */
using Sydario.App.Models;
using Sydario.Logging.Utils;
using Sydario.ModelManagement.Interfaces;
using Sydario.PostgreSQL;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Milvus;
using WslContainerd.Net.Abstractions;
using WslContainerd.Ollama;

namespace Sydario.App.Utils;

/// <summary>
/// 容器服务管理器
/// 负责启动、停止和重试容器服务
/// </summary>
public class ContainerServiceManager
{
    /// <summary>
    /// Container services are required. The user-preference and model-configuration services and
    /// the warmup options may be null, in which case WarmupOllamaModelsAsync skips warming.
    /// </summary>
    private readonly IWslContainerdRuntime _containerRuntimeService;
    private readonly IPostgreSQLService _postgresqlService;
    private readonly IMilvusService _milvusService;
    private readonly IOllamaService _ollamaService;
    private readonly IModelManagementService _modelManagementService;
    private readonly IUserPreferencesService? _userPreferencesService;
    private readonly IModelConfigurationService? _modelConfigurationService;
    private readonly WarmupOptions? _warmupOptions;
    
    // UI更新回调
    private readonly Action<string, ServiceState, string> _updateServiceStatus;
    /// <summary>
    /// _addLog receives every progress and error line and is also passed into the container
    /// services as their log sink. The phase callbacks are optional and only bracket the model
    /// warmup.
    /// </summary>
    private readonly Action<string> _addLog;
    private readonly Action<string>? _recordPhaseStart;
    private readonly Action<string>? _recordPhaseEnd;

    /// <summary>
    /// 构造函数
    /// </summary>
    public ContainerServiceManager(
        IWslContainerdRuntime containerRuntimeService,
        IPostgreSQLService postgresqlService,
        IMilvusService milvusService,
        IOllamaService ollamaService,
        IModelManagementService modelManagementService,
        Action<string, ServiceState, string> updateServiceStatus,
        Action<string> addLog,
        IUserPreferencesService? userPreferencesService = null,
        IModelConfigurationService? modelConfigurationService = null,
        WarmupOptions? warmupOptions = null,
        Action<string>? recordPhaseStart = null,
        Action<string>? recordPhaseEnd = null)
    {
        _containerRuntimeService = containerRuntimeService;
        _postgresqlService = postgresqlService;
        _milvusService = milvusService;
        _ollamaService = ollamaService;
        _modelManagementService = modelManagementService;
        _userPreferencesService = userPreferencesService;
        _modelConfigurationService = modelConfigurationService;
        _warmupOptions = warmupOptions;
        _updateServiceStatus = updateServiceStatus;
        _addLog = addLog;
        _recordPhaseStart = recordPhaseStart;
        _recordPhaseEnd = recordPhaseEnd;
    }

    /// <summary>
    /// 启动所有服务（并行启动无依赖的服务）
    /// [FIX-SPEED-007] 使用Task.WhenAll并行启动PostgreSQL和Milvus
    /// [FIX-SPEED-008] 容器启动与宿主侧校验分离：本方法只负责容器就绪；
    /// PostgreSQL 或 Milvus 未就绪时仍返回 true 以继续降级启动，AI 推理组件启动失败时返回 false。
    /// </summary>
    public async Task<bool> StartAllServicesAsync(Action<string, int>? progressCallback = null)
    {
        // Any exception not handled inside the steps ends here and yields false, the same result
        // as an Ollama start failure.
        try
        {
            _addLog("🚀 启动所有容器服务...");
            progressCallback?.Invoke("启动容器服务", 10);

            // 1. 先加载本地预打包的镜像
            _addLog("📦 开始加载本地预打包镜像...");
            progressCallback?.Invoke("正在准备容器镜像", 15);
            // All three components are set to Starting before image loading, so the UI shows a
            // neutral message while images are prepared.
            MarkContainerServicesPreparingImages();
            var localImageManager = new LocalImageManager(_containerRuntimeService);
            // A false result from image loading only logs a warning. Services are still started,
            // and each start call reports its own failure if an image is really missing.
            if (!await localImageManager.LoadLocalImagesAsync(_addLog, false, OnImagePrepareProgress))
            {
                _addLog("⚠️ 部分镜像未就绪，继续尝试启动服务");
            }
            else
            {
                _addLog("✅ 本地镜像加载完成");
            }
            progressCallback?.Invoke("容器镜像已就绪", 25);

            // 2. 并行启动PostgreSQL和Milvus（互不依赖）
            _addLog("🚀 并行启动无依赖服务...");
            
            // [FIX-SPEED-007] 并行启动无依赖的容器服务
            var parallelServices = new[] { "postgresql", "milvus" };
            // Both lambdas start right away, and Task.WhenAll waits for both. A failure in one
            // does not cancel the other, because StartServiceAsync turns exceptions into false.
            var startTasks = parallelServices.Select(async serviceName =>
            {
                _addLog($"📦 启动 {serviceName} 服务...");
                _updateServiceStatus(GetServiceDisplayName(serviceName), ServiceState.Starting, GetStartingMessage(serviceName));

                var success = await StartServiceAsync(serviceName);

                if (success)
                {
                    _addLog($"✅ {serviceName} 服务启动成功");
                    // After the first start, Milvus gets a holding message rather than the normal
                    // running text, because its real check happens later in
                    // FinalizeMilvusAfterHostPortsAsync.
                    var runningMessage = serviceName.Equals("milvus", StringComparison.OrdinalIgnoreCase)
                        ? "语义解析组件已启动，等待本机端口连通后完成校验…"
                        : GetRunningMessage(serviceName);
                    _updateServiceStatus(GetServiceDisplayName(serviceName), ServiceState.Running, runningMessage);
                }
                else
                {
                    _addLog($"❌ {serviceName} 服务启动失败");
                    _updateServiceStatus(GetServiceDisplayName(serviceName), ServiceState.Error,
                        GetFailedMessage(serviceName));
                }

                return new { ServiceName = serviceName, Success = success };
            });

            var parallelResults = await Task.WhenAll(startTasks);

            // 3. 检查并行启动的结果，记录失败的服务
            var failedServices = parallelResults.Where(r => !r.Success).Select(r => r.ServiceName).ToArray();
            
            var stillFailedServices = new List<string>();

            if (failedServices.Length > 0)
            {
                _addLog($"⚠️ 以下服务启动失败: {string.Join(", ", failedServices)}");
                _addLog("🔄 尝试重试失败的服务...");

                var retryResults = await RetryFailedServicesAsync(failedServices);
                // The retry results come back typed as dynamic, so the anonymous-type members are
                // read late-bound and cast back to bool and string.
                stillFailedServices.AddRange(retryResults.Where(result => !(bool)result.Success).Select(r => (string)r.ServiceName));

                if (stillFailedServices.Count > 0)
                {
                    _addLog($"❌ 重试后仍有服务启动失败: {string.Join(", ", stillFailedServices)}");
                    _addLog("⚠️ 应用程序将在降级模式下运行");
                }
                else
                {
                    _addLog("✅ 所有服务重试成功");
                }
            }

            _addLog("📦 启动 AI 推理组件...");
            _updateServiceStatus("AI推理组件", ServiceState.Starting, "正在启动 AI 推理组件...");

            // Ollama starts only after the parallel pair and their retry have finished, and it
            // gets no retry.
            var ollamaStarted = await StartServiceAsync("ollama");
            // Only an Ollama failure makes the method return false. PostgreSQL or Milvus failures
            // still return true below, so the app carries on in degraded mode.
            if (!ollamaStarted)
            {
                _addLog("❌ AI 推理组件启动失败");
                _updateServiceStatus("AI推理组件", ServiceState.Error, "AI 推理组件启动失败");
                return false;
            }

            _addLog("✅ AI 推理组件容器已启动（宿主 API 将在本机端口连通后确认）");
            _updateServiceStatus("AI推理组件", ServiceState.Running, "AI 推理组件已启动，等待本机端口连通后完成校验…");

            // [FIX-SPEED-008] PostgreSQL/Milvus 失败时仍返回 true，以降级模式继续
            if (stillFailedServices.Count > 0)
            {
                _addLog($"⚠️ 容器服务部分就绪（失败: {string.Join(", ", stillFailedServices)}），以降级模式继续");
                progressCallback?.Invoke("部分服务启动失败（降级模式）", 100);
                return true;
            }

            _addLog("✅ 所有容器服务启动完成（宿主侧校验待端口门闩）");
            progressCallback?.Invoke("容器服务已启动", 100);
            return true;
        }
        catch (Exception ex)
        {
            _addLog($"❌ 启动所有服务异常: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Splash 完成后执行本机端口相关校验（Milvus / Ollama 宿主健康检查等）。
    /// 取消或超时后停止后续耗时步骤，避免卡在「正在确认 AI 推理接口」。
    /// </summary>
    public async Task FinalizeHostDependentServicesAsync(
        Action<string, int>? progressCallback = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _addLog("🔗 开始宿主侧服务校验（依赖本机端口）…");
            progressCallback?.Invoke("正在校验本机服务…", 10);

            // Milvus is checked fully before Ollama. The token is checked between them because the
            // Milvus step may finish normally after cancellation was requested.
            await FinalizeMilvusAfterHostPortsAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            progressCallback?.Invoke("正在确认 AI 推理接口…", 55);
            await FinalizeOllamaAfterHostPortsAsync(cancellationToken).ConfigureAwait(false);

            progressCallback?.Invoke("宿主侧服务校验完成", 100);
            _addLog("✅ 宿主侧服务校验完成");
        }
        catch (OperationCanceledException)
        {
            _addLog("⏸️ 宿主侧服务校验已取消或超时，停止后续步骤");
            throw;
        }
        catch (Exception ex)
        {
            _addLog($"⚠️ 宿主侧服务校验异常: {ex.Message}");
        }
    }

    /// <summary>
    /// The Milvus service calls here do not take the token, so cancellation is checked after each
    /// await. Every non-cancellation failure in the optional steps is logged and skipped, and the
    /// component ends Running once the self-check has passed.
    /// </summary>
    private async Task FinalizeMilvusAfterHostPortsAsync(CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A container that is not running is reported as Error, and none of the later steps
            // are attempted.
            if (!await _milvusService.IsRunningAsync())
            {
                _addLog("⚠️ Milvus 容器未运行，跳过宿主侧向量校验");
                _updateServiceStatus("语义解析组件", ServiceState.Error, GetFailedMessage("milvus"));
                return;
            }

            _updateServiceStatus("语义解析组件", ServiceState.Starting, "正在校验语义解析组件…");
            var serviceHealthy = await _milvusService.SelfCheckAsync(_addLog);
            cancellationToken.ThrowIfCancellationRequested();

            // When the self-check fails, the method returns with a Warning. The cleanup, sampling,
            // loading and prescan steps would each need a reachable service.
            if (serviceHealthy)
            {
                _addLog("✅ Milvus 服务健康检查通过");
            }
            else
            {
                _addLog("⚠️ Milvus 服务健康检查未通过，向量检索将降级为 PostgreSQL");
                // [FIX-SPEED-VEC] 服务不可达时，后续的清理/预热/预检都会失败，直接跳过。
                _addLog("⏸️ 跳过后续 Milvus 清理/预热步骤，避免重复建连空转");
                _updateServiceStatus("语义解析组件", ServiceState.Warning, "语义解析组件不可用，向量能力将降级");
                return;
            }

            // [FIX-NEUTRAL-004] 方案1：启动时清理Milvus中的旧数据
            _addLog("🧹 开始清理Milvus中的旧数据...");
            // A cleanup failure is only logged, and the readiness steps still run.
            var cleanupSuccess = await _milvusService.CleanupOldDataAsync(_addLog);
            cancellationToken.ThrowIfCancellationRequested();
            _addLog(cleanupSuccess ? "✅ Milvus数据清理完成" : "⚠️ Milvus数据清理失败，但不影响正常使用");

            // [FIX-VEC-HEX-READINESS] 首问之前强校验：确保 memory_vectors 至少可采样到真实 UUID。
            // 未通过时由首轮检索继续走 Milvus -> PostgreSQL 降级链，剩余 32-hex 残留在首次检索时同步清理。
            var vectorSearchReady = false;
            try
            {
                _addLog("🔒 校验 Milvus 首问前就绪（必须可采样到 UUID 样本）...");
                // Asks for a UUID sample from memory_vectors with a sample size of 10. A false
                // result does not stop the later steps.
                var ready = await _milvusService.EnsureUuidSampleReadyAsync("memory_vectors", 10, _addLog);
                cancellationToken.ThrowIfCancellationRequested();
                if (ready)
                {
                    _addLog("✅ Milvus 首问前就绪确认：memory_vectors 可采样 UUID 样本");
                    vectorSearchReady = true;
                }
                else
                {
                    _addLog("⚠️ Milvus 首问前就绪未通过：可能仍含 32-hex 残留，将在首次检索时同步清理一次");
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _addLog($"⚠️ Milvus 首问前就绪校验异常：{ex.Message}");
            }

            // 预加载Milvus业务集合（预热向量搜索路径）
            try
            {
                _addLog("📥 预加载 Milvus 业务集合: memory_vectors...");
                // A successful load also sets vectorSearchReady, so either this step or the UUID
                // check is enough for the ready message below.
                var loaded = await _milvusService.LoadCollectionAsync("memory_vectors");
                cancellationToken.ThrowIfCancellationRequested();
                if (loaded)
                {
                    _addLog("✅ Milvus 业务集合 memory_vectors 预加载完成");
                    vectorSearchReady = true;
                }
                else
                {
                    _addLog("⚠️ Milvus 业务集合 memory_vectors 预加载失败，可稍后重试");
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _addLog($"⚠️ Milvus 集合预加载异常: {ex.Message}");
            }

            // [FIX-NEUTRAL-004] 方案2：首问前预检扫描，小样本清理 32-hex 残留数据
            try
            {
                _addLog("🔎 首问前预检 Milvus（小样本清理 32-hex）...");
                // This prescan uses a sample of 5. Its result is only logged and does not affect
                // vectorSearchReady.
                var pre = await _milvusService.PrescanAndPurgeHexAsync("memory_vectors", 5, _addLog);
                cancellationToken.ThrowIfCancellationRequested();
                _addLog(pre ? "✅ 首问前预检完成" : "⚠️ 首问前预检失败（不中断）");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _addLog($"⚠️ 首问前预检异常: {ex.Message}");
            }

            // The serviceHealthy test here always holds, since an unhealthy service returned
            // earlier. So this branch depends only on vectorSearchReady.
            if (serviceHealthy && vectorSearchReady)
            {
                _addLog("✅ Milvus 向量检索已就绪（基于 memory_vectors 业务集合）");
            }
            else if (serviceHealthy)
            {
                _addLog("⚠️ Milvus 服务可用，但 memory_vectors 尚未完全就绪，首轮可能回退 PostgreSQL 检索");
            }

            // [FIX-KB-VECTOR-001] 确保 Knowledge Base 向量集合存在。
            try
            {
                _addLog("📚 确保 Knowledge Base 向量集合: sydario_kb_chunks...");
                // Ensures the knowledge-base collection named here with a vector dimension of
                // 1536. A failure is logged, and retrieval falls back as the message says.
                var ensured = await _milvusService.EnsureKnowledgeCollectionAsync(
                    "sydario_kb_chunks", 1536, _addLog);
                cancellationToken.ThrowIfCancellationRequested();
                _addLog(ensured
                    ? "✅ Knowledge Base 集合 sydario_kb_chunks 已就绪"
                    : "⚠️ Knowledge Base 集合 sydario_kb_chunks 未就绪（检索将回退内存索引）");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _addLog($"⚠️ Knowledge Base 集合确保异常: {ex.Message}");
            }

            // Running is set even if loading, sampling or the knowledge-base step failed, because
            // those outcomes are only logged above.
            _updateServiceStatus("语义解析组件", ServiceState.Running, GetRunningMessage("milvus"));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // An unexpected exception leaves the component in Warning rather than Error, since the
            // container itself was found running.
            _addLog($"⚠️ Milvus 宿主侧校验异常: {ex.Message}");
            _updateServiceStatus("语义解析组件", ServiceState.Warning, "语义解析组件校验未完成，向量能力可能降级");
        }
    }

    /// <summary>
    /// Runs the container check, then the host API wait, then model warmup. The component is set to
    /// Running only after all three pass.
    /// </summary>
    private async Task FinalizeOllamaAfterHostPortsAsync(CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!await _ollamaService.IsRunningAsync())
            {
                _addLog("⚠️ Ollama 容器未运行，跳过宿主 API 确认");
                _updateServiceStatus("AI推理组件", ServiceState.Error, "AI 推理组件启动失败");
                return;
            }

            _updateServiceStatus("AI推理组件", ServiceState.Starting, "正在确认 AI 推理接口…");
            // WaitForHostApiReadyAsync does not receive the token, so cancellation is only noticed
            // after it returns.
            var hostReady = await _ollamaService.WaitForHostApiReadyAsync(_addLog);
            cancellationToken.ThrowIfCancellationRequested();

            if (!hostReady)
            {
                _addLog("❌ Ollama 宿主 API 不可达");
                _updateServiceStatus("AI推理组件", ServiceState.Error, "AI 推理组件本机接口不可用");
                return;
            }

            // Warmup swallows its own ordinary failures, so a failed warmup still leads to Running
            // below. Only cancellation escapes it.
            await WarmupOllamaModelsAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            _updateServiceStatus("AI推理组件", ServiceState.Running, GetRunningMessage("ollama"));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _addLog($"⚠️ Ollama 宿主侧校验异常: {ex.Message}");
            _updateServiceStatus("AI推理组件", ServiceState.Warning, "AI 推理组件校验未完成");
        }
    }

    /// <summary>
    /// 启动单个服务
    /// </summary>
    private async Task<bool> StartServiceAsync(string serviceName)
    {
        try
        {
            // The name is matched after lowercasing, so callers may pass any casing. An unknown
            // name logs and returns false instead of throwing.
            switch (serviceName.ToLower())
            {
                case "postgresql":
                    return await _postgresqlService.StartAsync(_addLog);
                    
                case "milvus":
                    return await _milvusService.StartAsync(_addLog);
                    
                case "ollama":
                    // [修复-存储路径配置] 从模型管理服务获取存储路径
                    try
                    {
                        _addLog("🔍 获取模型存储路径配置...");
                        // If the storage-path lookup throws, Ollama is started through the
                        // overload without a path. A failure inside that fallback start is caught
                        // by the outer handler.
                        var storagePath = await _modelManagementService.GetDefaultStoragePathAsync();
                        _addLog($"📁 模型存储路径: {storagePath}");

                        // 将存储路径传递给Ollama服务
                        return await _ollamaService.StartAsync(storagePath, _addLog);
                    }
                    catch (Exception ex)
                    {
                        _addLog($"⚠️ 获取模型存储路径失败，使用默认配置: {ex.Message}");
                        return await _ollamaService.StartAsync(_addLog);
                    }
                    
                default:
                    _addLog($"❌ 未知服务: {serviceName}");
                    return false;
            }
        }
        catch (Exception ex)
        {
            _addLog($"❌ 启动 {serviceName} 服务异常: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 停止所有服务
    /// 按与启动相反的顺序停止（先停 Ollama）
    /// </summary>
    public async Task<bool> StopAllServicesAsync(Action<string, int>? progressCallback = null)
    {
        try
        {
            _addLog("⏹️ 停止所有容器服务...");
            progressCallback?.Invoke("停止容器服务", 10);

            // 保持停止顺序：与启动相反
            var stopOrder = new[] { "ollama", "milvus", "postgresql" };

            // The loop goes on past a failed stop, so each container gets a stop attempt. The
            // method still returns true when some stops fail.
            foreach (var serviceName in stopOrder)
            {
                _addLog($"⏹️ 停止 {serviceName} 服务...");
                // There is no separate stopping state, so Starting is reused with a stopping
                // message while the stop is in progress.
                _updateServiceStatus(GetServiceDisplayName(serviceName), ServiceState.Starting, "正在停止服务...");

                var result = await StopServiceAsync(serviceName);

                if (result)
                {
                    _addLog($"✅ {serviceName} 服务停止成功");
                    _updateServiceStatus(GetServiceDisplayName(serviceName), ServiceState.Stopped, "服务已停止");
                }
                else
                {
                    _addLog($"⚠️ {serviceName} 服务停止失败");
                    _updateServiceStatus(GetServiceDisplayName(serviceName), ServiceState.Error, "服务停止失败");
                }

                // 每个服务之间延迟1秒
                await Task.Delay(1000);
                // Progress is 30 plus 20 times the position in stopOrder, giving 30 after ollama,
                // 50 after milvus and 70 after postgresql, then 100 at the end.
                progressCallback?.Invoke($"停止 {serviceName} 完成", 30 + Array.IndexOf(stopOrder, serviceName) * 20);
            }

            _addLog("✅ 所有容器服务停止完成");
            progressCallback?.Invoke("所有服务停止完成", 100);
            return true;
        }
        catch (Exception ex)
        {
            _addLog($"❌ 停止所有服务异常: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 停止单个服务
    /// </summary>
    private async Task<bool> StopServiceAsync(string serviceName)
    {
        try
        {
            switch (serviceName.ToLower())
            {
                case "postgresql":
                    return await _postgresqlService.StopAsync();
                    
                case "milvus":
                    return await _milvusService.StopAsync();
                    
                case "ollama":
                    return await _ollamaService.StopAsync();
                    
                default:
                    _addLog($"❌ 未知服务: {serviceName}");
                    return false;
            }
        }
        catch (Exception ex)
        {
            _addLog($"❌ 停止 {serviceName} 服务异常: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 重试失败的服务（并行重试）
    /// [FIX-SPEED-005] 使用Task.WhenAll并行重试，而非串行
    /// </summary>
    private async Task<dynamic[]> RetryFailedServicesAsync(string[] failedServices)
    {
        // Each failed service gets one more StartServiceAsync call, all running in parallel. A
        // success here shows the normal running message, including for Milvus.
        var retryTasks = failedServices.Select(async serviceName =>
        {
            _addLog($"🔄 重试启动 {serviceName} 服务...");
            _updateServiceStatus(GetServiceDisplayName(serviceName), ServiceState.Starting, "正在重试启动…");

            var success = await StartServiceAsync(serviceName);

            if (success)
            {
                _addLog($"✅ {serviceName} 服务重试成功");
                _updateServiceStatus(GetServiceDisplayName(serviceName), ServiceState.Running, GetRunningMessage(serviceName));
            }
            else
            {
                _addLog($"❌ {serviceName} 服务重试失败");
                _updateServiceStatus(GetServiceDisplayName(serviceName), ServiceState.Error, GetFailedMessage(serviceName));
            }

            return new { ServiceName = serviceName, Success = success };
        });

        // Returns one result per input name, in input order. An empty array gives an empty result.
        return await Task.WhenAll(retryTasks);
    }

    /// <summary>
    /// 准备运行组件时先给用户一条通用提示，详细技术日志仍写在文件日志中。
    /// </summary>
    private void MarkContainerServicesPreparingImages()
    {
        // Covers all three services, including Ollama, which is not started until after the
        // parallel pair.
        foreach (var serviceName in new[] { "postgresql", "milvus", "ollama" })
        {
            _updateServiceStatus(
                GetServiceDisplayName(serviceName),
                ServiceState.Starting,
                "正在准备运行所需组件…");
        }
    }

    /// <summary>
    /// Passed to LoadLocalImagesAsync as its progress callback. It turns raw image-preparation
    /// messages into user-facing text before setting the component to Starting.
    /// </summary>
    private void OnImagePrepareProgress(string serviceDisplayName, string message)
    {
        var softened = string.IsNullOrWhiteSpace(message)
            ? "正在准备运行所需组件…"
            : SoftenTechnicalMessage(message);

        _updateServiceStatus(serviceDisplayName, ServiceState.Starting, softened);
    }

    /// <summary>
    /// 获取服务显示名称
    /// </summary>
    private string GetServiceDisplayName(string serviceName)
    {
        // Unknown names are passed through unchanged. The three mapped names are the keys the UI
        // receives, and they match the literal names used in the Finalize methods.
        return serviceName.ToLower() switch
        {
            "postgresql" => "记忆系统组件",
            "milvus" => "语义解析组件",
            "ollama" => "AI推理组件",
            _ => serviceName
        };
    }

    private static string GetStartingMessage(string serviceName)
    {
        return serviceName.ToLower() switch
        {
            "postgresql" => "正在启动记忆系统组件…",
            "milvus" => "正在启动语义解析组件…",
            "ollama" => "正在启动 AI 推理组件…",
            _ => "正在启动相关组件…"
        };
    }

    private static string GetRunningMessage(string serviceName)
    {
        return serviceName.ToLower() switch
        {
            "postgresql" => "记忆系统组件运行正常，可保存对话与个人记忆",
            "milvus" => "语义解析组件运行正常，可辅助理解与检索相关内容",
            "ollama" => "AI 推理组件运行正常",
            _ => "相关组件运行正常"
        };
    }

    private static string GetFailedMessage(string serviceName)
    {
        return serviceName.ToLower() switch
        {
            "postgresql" => "记忆系统组件启动失败",
            "milvus" => "语义解析组件启动失败",
            "ollama" => "AI 推理组件启动失败",
            _ => "相关组件启动失败"
        };
    }

    /// <summary>
    /// Replacements run in order, so "container 镜像 ready" becomes "组件 运行包 ready". Any message that
    /// contains 拉取 or 加载 is replaced by a fixed wait message. That check runs after the
    /// replacements, which do not touch those words.
    /// </summary>
    private static string SoftenTechnicalMessage(string message)
    {
        var softened = message;
        softened = softened.Replace("registry", "在线资源", StringComparison.OrdinalIgnoreCase);
        softened = softened.Replace("container", "组件", StringComparison.OrdinalIgnoreCase);
        softened = softened.Replace("镜像", "运行包");
        if (softened.Contains("拉取", StringComparison.Ordinal) ||
            softened.Contains("加载", StringComparison.Ordinal))
        {
            return "正在准备运行所需组件，请稍候…";
        }

        return softened;
    }

    /// <summary>
    /// 模型预热方法
    /// [FIX-SPEED-004] P0优化: Ollama启动后自动预热关键模型，避免首轮冷启动延迟
    /// </summary>
    private async Task WarmupOllamaModelsAsync(CancellationToken cancellationToken = default)
    {
        // Checked before the phase callbacks, so skipped warmups record no phase start or end.
        if (_warmupOptions is null || !_warmupOptions.Enabled)
        {
            _addLog("[Warmup] 模型预热已禁用或未配置，跳过");
            return;
        }

        // 需要UserPreferencesService和ModelConfigurationService来解析正确的模型名称
        if (_userPreferencesService is null || _modelConfigurationService is null)
        {
            _addLog("[Warmup] 缺少模型配置服务，跳过预热（首轮响应可能较慢）");
            return;
        }

        _recordPhaseStart?.Invoke("模型预热");
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            _addLog("[Warmup] 开始解析需要预热的模型...");

            // 创建SimpleLogger包装器
            var logger = new SimpleLogger(_addLog);

            // [FIX-SPEED-003] 仅预热已安装且已绑定的模型
            var resolver = new ModelNameResolver(_userPreferencesService, _modelConfigurationService, logger);
            // An empty list means no chat model is both installed and bound, and the phase ends
            // without calling Ollama.
            var modelsToWarmup = await resolver.ResolveModelsForWarmupAsync();
            cancellationToken.ThrowIfCancellationRequested();

            if (modelsToWarmup.Count == 0)
            {
                _addLog("[Warmup] 没有已配置且已安装的聊天模型，跳过预热（请先在模型管理中下载并绑定）");
                return;
            }

            _addLog($"[Warmup] 准备预热 {modelsToWarmup.Count} 个模型: {string.Join(", ", modelsToWarmup)}");

            var warmupResult = await _ollamaService.WarmupAsync(modelsToWarmup, _warmupOptions, _addLog);
            cancellationToken.ThrowIfCancellationRequested();

            if (warmupResult.Success)
            {
                _addLog($"[Warmup] ✅ 模型预热完成，总耗时: {warmupResult.TotalDurationMs}ms");

                foreach (var result in warmupResult.ModelResults)
                {
                    if (result.Success)
                    {
                        // LoadDurationNs is in nanoseconds and is turned into whole milliseconds
                        // by integer division. For example, 2_500_000_000 ns is logged as 2500ms.
                        _addLog($"[Warmup] ✅ {result.ModelName}: {result.DurationMs}ms (加载: {result.LoadDurationNs / 1_000_000}ms)");
                    }
                    else
                    {
                        _addLog($"[Warmup] ⚠️ {result.ModelName}: 失败 - {result.ErrorMessage}");
                    }
                }
            }
            else
            {
                // failedCount counts the per-model results marked unsuccessful, and it is shown
                // against the number of models requested.
                var failedCount = warmupResult.ModelResults.Count(r => !r.Success);
                _addLog($"[Warmup] ⚠️ 模型预热部分失败: {failedCount}/{modelsToWarmup.Count} 个模型预热失败");

                foreach (var result in warmupResult.ModelResults.Where(r => !r.Success))
                {
                    _addLog($"[Warmup] ⚠️ {result.ModelName}: {result.ErrorMessage}");
                }

                // BlockUntilWarm only adds a log line here. It changes no control flow in this
                // method.
                if (_warmupOptions.BlockUntilWarm && failedCount > 0)
                {
                    _addLog($"[Warmup] ⚠️ 关键模型预热失败，首轮响应可能较慢");
                }
            }
        }
        catch (OperationCanceledException)
        {
            _addLog("[Warmup] 模型预热已取消或超时");
            throw;
        }
        catch (Exception ex)
        {
            _addLog($"[Warmup] ❌ 模型预热过程中发生异常: {ex.Message}");
            // 预热失败不影响主启动流程，只记录日志
        }
        finally
        {
            // Runs on success, skip after the guards, error and cancellation alike, so every
            // recorded phase start is paired with an end.
            _recordPhaseEnd?.Invoke("模型预热");
        }
    }

    /// <summary>
    /// 简单的日志记录器包装器，用于预热服务
    /// </summary>
    private class SimpleLogger : IWslContainerdLogger
    {
        private readonly Action<string> _logCallback;

        public SimpleLogger(Action<string> logCallback)
        {
            _logCallback = logCallback;
        }

        public void LogDebug(string message, params object[] args)
        {
            // Formatting is used only when arguments are present. A null or empty args array logs
            // the message text unchanged.
            if (args?.Length > 0)
            {
                string formattedMessage = SafeStringFormatter.Format(message, args);
                _logCallback?.Invoke($"[DEBUG] {formattedMessage}");
            }
            else
            {
                _logCallback?.Invoke($"[DEBUG] {message}");
            }
        }

        public void LogInformation(string message, params object[] args)
        {
            if (args?.Length > 0)
            {
                string formattedMessage = SafeStringFormatter.Format(message, args);
                _logCallback?.Invoke($"[INFO] {formattedMessage}");
            }
            else
            {
                _logCallback?.Invoke($"[INFO] {message}");
            }
        }

        public void LogWarning(string message, params object[] args)
        {
            if (args?.Length > 0)
            {
                string formattedMessage = SafeStringFormatter.Format(message, args);
                _logCallback?.Invoke($"[WARN] {formattedMessage}");
            }
            else
            {
                _logCallback?.Invoke($"[WARN] {message}");
            }
        }

        public void LogError(string message, params object[] args)
        {
            if (args?.Length > 0)
            {
                string formattedMessage = SafeStringFormatter.Format(message, args);
                _logCallback?.Invoke($"[ERROR] {formattedMessage}");
            }
            else
            {
                _logCallback?.Invoke($"[ERROR] {message}");
            }
        }

        /// <summary>
        /// Appends only the exception's Message after a colon. The stack trace and inner exceptions
        /// are not logged.
        /// </summary>
        public void LogError(Exception exception, string message, params object[] args)
        {
            // [LOG-FORMAT-FIX-003] 安全格式化日志消息
            string formattedMessage = args?.Length > 0 
                ? SafeStringFormatter.Format(message, args) 
                : message;
            _logCallback?.Invoke($"[ERROR] {formattedMessage}: {exception.Message}");
        }

        public void LogCritical(string message, params object[] args)
        {
            if (args?.Length > 0)
            {
                string formattedMessage = SafeStringFormatter.Format(message, args);
                _logCallback?.Invoke($"[CRITICAL] {formattedMessage}");
            }
            else
            {
                _logCallback?.Invoke($"[CRITICAL] {message}");
            }
        }

        public void LogCritical(Exception exception, string message, params object[] args)
        {
            // [LOG-FORMAT-FIX-003] 安全格式化日志消息
            string formattedMessage = args?.Length > 0 
                ? SafeStringFormatter.Format(message, args) 
                : message;
            _logCallback?.Invoke($"[CRITICAL] {formattedMessage}: {exception.Message}");
        }

        /// <summary>
        /// Every level reports enabled, so filtering is left to whatever handles _addLog.
        /// </summary>
        public bool IsEnabled(WslContainerdLogLevel level) => true;
    }
}
