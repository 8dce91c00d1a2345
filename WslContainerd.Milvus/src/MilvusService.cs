/*
 * Manages a Milvus vector database that runs as a container through the injected container
 * runtime, and talks to it over gRPC on port 19530. Starting creates or reuses a standalone Milvus
 * container with embedded etcd and local storage kept under the application directory, then polls
 * the runtime for about a minute to confirm the container stays up. Stopping asks the runtime to
 * stop the Milvus, etcd and MinIO containers in that order. Container checks use the container
 * name taken from the options, while health, self-check and collection listing share one
 * MilvusClient that is created lazily and cached once a health probe succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WslContainerd.Services.Abstractions;
using WslContainerd.Net.Abstractions;
using WslContainerd.Logging.Abstractions;
using Milvus.Client;
using Grpc.Net.Client;
using System.Net.Http;
using Grpc.Core;

namespace WslContainerd.Milvus
{
    /// <summary>
    /// Milvus 服务实现
    /// </summary>
    public partial class MilvusService : IMilvusService, IServiceModule
    {
        private readonly IWslContainerdLogger _logger;
        private readonly IWslContainerdRuntime _containerRuntime;
        private readonly MilvusServiceOptions _options;
        /// <summary>
        /// Set only by CreateMilvusClientAsync after a health probe reports healthy; once set it is
        /// handed out again without re-probing, so callers that need the current health call
        /// HealthAsync on it themselves.
        /// </summary>
        private MilvusClient? _milvusClient;
        /// <summary>
        /// Taken from the options when the service is built, so a new instance can check and stop
        /// a container that an earlier run started. While it is empty, IsRunningAsync,
        /// GetVersionAsync and CheckVectorDatabaseHealthAsync report not running, "Unknown" or
        /// unhealthy without asking the runtime.
        /// </summary>
        private string _milvusContainerName = string.Empty;
        
        // Milvus及其依赖服务的容器镜像和名称
        private const string EtcdImageName = "quay.io/coreos/etcd:v3.5.5";
        /// <summary>
        /// Together with the etcd image above, used only when StartEtcdAsync or StartMinioAsync
        /// finds no existing container; the Milvus image comes from the options instead.
        /// </summary>
        private const string MinioImageName = "minio/minio:RELEASE.2023-03-20T20-16-18Z";
        
        /// <summary>
        /// Ports are mapped one-to-one between host and container; the client endpoints below also
        /// write 19530 out literally, so changing this constant alone does not move the gRPC
        /// connection.
        /// </summary>
        private const int MilvusPort = 19530;
        private const int EtcdPort = 2379;
        private const int MinioPort = 9000;

        /// <summary>
        /// 服务名称
        /// </summary>
        public string ServiceName => "milvus";

        /// <summary>
        /// 服务显示名称
        /// </summary>
        public string DisplayName => "Milvus 向量数据库";

        /// <summary>
        /// 初始化 Milvus 服务
        /// </summary>
        /// <param name="logger">日志记录器</param>
        /// <param name="containerRuntime">容器运行时</param>
        /// <param name="options">服务配置选项</param>
        public MilvusService(IWslContainerdLogger logger, IWslContainerdRuntime containerRuntime, MilvusServiceOptions? options = null)
        {
            _logger = logger;
            _containerRuntime = containerRuntime;
            // A null options argument falls back to defaults, so later reads of _options need no
            // null check.
            _options = options ?? new MilvusServiceOptions();
            _milvusContainerName = _options.MilvusContainerName;
        }

        /// <summary>
        /// 创建 Milvus 客户端连接
        /// </summary>
        /// <returns>Milvus 客户端实例</returns>
        private async Task<MilvusClient?> CreateMilvusClientAsync()
        {
            try
            {
                // 严格限制：只允许容器默认端口 19530，绝不探测/回退到任意端口
                if (_milvusClient != null)
                {
                    // A client cached by an earlier successful call is returned here without
                    // another health probe.
                    return _milvusClient;
                }

                // 快速 TCP 探活，避免无限重试拖垮 UI
                try
                {
                    // One-second TCP connect probe on the loopback port. Its outcome only produces
                    // a warning: whether it times out, fails or connects, the gRPC retry loop
                    // below runs the same way.
                    using (var tcp = new System.Net.Sockets.TcpClient())
                    {
                        // 兼容低版本：用 CancellationTokenSource 替代直接 TimeSpan 重载
                        using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(1)))
                        {
                            var connectTask = tcp.ConnectAsync("127.0.0.1", MilvusPort);
                            // Races the connect against a one-second delay; the token, also set to
                            // one second, cancels only the delay task, and WhenAny does not throw
                            // when that task is canceled.
                            var completed = await Task.WhenAny(connectTask, Task.Delay(1000, cts.Token));
                            if (completed != connectTask)
                            {
                                _logger.LogWarning("Milvus TCP 探活超时");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("Milvus TCP 探活失败: {0}", ex.Message);
                }

                // 允许 gRPC 使用未加密的 HTTP/2
                AppContext.SetSwitch("System.Net.Http.SocketsHttpHandler.Http2UnencryptedSupport", true);

                // 通过主机映射将 19530 暴露到 127.0.0.1
                var endpoints = new[] { "http://127.0.0.1:19530", "http://localhost:19530" };
                const int maxAttempts = 15; // 增加重试次数
                const int baseDelayMs = 1000; // 减少基础延迟
                for (int attempt = 1; attempt <= maxAttempts; attempt++)
                {
                    try
                    {
                        foreach (var endpoint in endpoints)
                        {
                            try
                            {
                                _logger.LogDebug("尝试连接 Milvus 客户端: {Endpoint} (尝试 {Attempt}/{MaxAttempts})", endpoint, attempt, maxAttempts);
                                // A new channel and client are built for every endpoint in every
                                // round; only the one that passes the health probe is kept.
                                var channel = GrpcChannel.ForAddress(endpoint);
                                var client = new MilvusClient(channel);

                                // 探测有效性
                                var state = await client.HealthAsync();
                                // An unhealthy answer is logged and the next endpoint is tried; a
                                // throwing call reaches the catch below and has the same effect.
                                if (state.IsHealthy)
                                {
                                    _milvusClient = client;
                                    _logger.LogInformation("Milvus客户端连接成功: {Endpoint}", endpoint);
                                    return client;
                                }
                                else
                                {
                                    _logger.LogWarning("Milvus服务健康检查失败: {Endpoint}, 状态: {Status}", endpoint, state.ToString());
                                }
                            }
                            catch (Exception epEx)
                            {
                                _logger.LogWarning("连接 Milvus 客户端时发生异常: {Endpoint} (尝试 {Attempt}/{MaxAttempts}): {Message}", endpoint, attempt, maxAttempts, epEx.Message);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Each endpoint already has its own catch, so this only takes errors
                        // raised outside that block; either way the round ends and the backoff
                        // delay follows.
                        _logger.LogWarning("Milvus健康检查失败(尝试 {Attempt}/{MaxAttempts}): {Message}", attempt, maxAttempts, ex.Message);
                    }

                    // Wait is min(8000, 1000 × 2^(attempt−1)) ms: 1000, 2000, 4000, then 8000 from
                    // round 4 on. It also follows round 15, so a full failure sleeps 1+2+4+12×8 =
                    // 103 seconds, plus probe time, before returning null.
                    await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(8000, baseDelayMs * Math.Pow(2, attempt - 1))));
                }

                _logger.LogWarning("Milvus客户端连接失败");
                // Failure is reported as null rather than an exception, so callers treat an
                // unreachable server as not healthy.
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "创建Milvus客户端连接时发生异常");
                return null;
            }
        }

        /// <summary>
        /// 检查 Milvus 是否正在运行
        /// </summary>
        /// <returns>运行状态，true 表示正在运行，false 表示未运行</returns>
        public async Task<bool> IsRunningAsync()
        {
            try
            {
                if (string.IsNullOrEmpty(_milvusContainerName))
                {
                    return false;
                }
                // Runtime errors are logged and reported as false, so callers get the same answer
                // for a stopped container and a failed check.
                return await _containerRuntime.IsContainerRunningAsync(_milvusContainerName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "检查 Milvus 运行状态时发生异常");
                return false;
            }
        }

        /// <summary>
        /// 启动 Milvus 服务
        /// </summary>
        /// <param name="logCallback">日志回调函数，用于输出启动过程中的日志信息</param>
        /// <returns>启动是否成功</returns>
        public async Task<bool> StartAsync(Action<string>? logCallback = null)
        {
            // Starting goes entirely through StartMilvusWithDependenciesAsync.
            return await StartMilvusWithDependenciesAsync(logCallback);
        }

        /// <summary>
        /// 启动 Milvus 及其所有依赖服务（etcd 和 MinIO）
        /// </summary>
        /// <param name="logCallback">日志回调函数，用于输出启动过程中的日志信息</param>
        /// <returns>启动是否成功</returns>
        public async Task<bool> StartMilvusWithDependenciesAsync(Action<string>? logCallback = null)
        {
            try
            {
                logCallback?.Invoke("🚀 启动 Milvus 及其依赖服务...");
                _logger.LogInformation("启动 Milvus 及其依赖服务");

                // On this path only the Milvus container is started; it relies on the embedded
                // etcd and local storage set up in StartMilvusAsync rather than on the separate
                // etcd and MinIO containers.
                logCallback?.Invoke("📦 暂时跳过 etcd 和 MinIO，直接启动 Milvus...");
                
                // 暂时跳过外部依赖，让 Milvus 使用本地文件存储

                // 2. 启动 Milvus 主服务
                logCallback?.Invoke("📦 启动 Milvus 服务...");
                if (!await StartMilvusAsync(logCallback))
                {
                    logCallback?.Invoke("❌ Milvus 服务启动失败");
                    return false;
                }

                // 3. 等待 Milvus 服务就绪
                logCallback?.Invoke("🔍 等待Milvus服务就绪...");
                const int maxAttempts = 15; // 增加等待时间
                // Readiness is judged only by the container staying up: 15 checks 4 seconds apart,
                // about 60 seconds, with no gRPC call to Milvus. A stopped container ends the wait
                // at once with false, and only the first 5 checks post a progress line.
                for (int attempt = 0; attempt < maxAttempts; attempt++)
                {
                    try
                    {
                        // 先检查容器是否还在运行
                        var isContainerRunning = await IsRunningAsync();
                        if (!isContainerRunning)
                        {
                            logCallback?.Invoke("❌ Milvus容器已停止");
                            return false;
                        }
                        
                        if (attempt < 5) // 只在前5次显示日志，避免过多输出
                        {
                            logCallback?.Invoke($"⏳ 等待Milvus启动... ({attempt + 1}/{maxAttempts})");
                        }
                        await Task.Delay(4000); // 每4秒检查一次
                    }
                    catch (Exception ex)
                    {
                        // 如果检查失败，记录错误但继续尝试
                        logCallback?.Invoke($"⚠️ 检查Milvus状态时出错: {ex.Message}");
                        // A failed check still sleeps 4 seconds and uses up one of the 15
                        // attempts, so repeated errors cannot make the loop spin.
                        await Task.Delay(4000); // 检查失败后也等待
                    }
                }

                // 如果容器在运行且没有明显错误，认为成功
                if (await IsRunningAsync())
                {
                    // The loop has no early success exit; true comes only after all 15 checks and
                    // one final container check that still sees it running.
                    logCallback?.Invoke("✅ Milvus容器持续运行，认为服务已就绪");
                    return true;
                }
                
                logCallback?.Invoke("⚠️ Milvus服务启动超时");
                return false;
            }
            catch (Exception ex)
            {
                // Errors go both to the logger and to the caller's callback, and end in false.
                _logger.LogError(ex, "启动 Milvus 服务时发生异常");
                logCallback?.Invoke($"❌ 启动 Milvus 服务时发生异常: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 启动etcd服务
        /// </summary>
        private async Task<bool> StartEtcdAsync(Action<string>? logCallback = null)
        {
            try
            {
                // 检查etcd容器是否存在
                var etcdInfo = await _containerRuntime.GetContainerInfoAsync(_options.EtcdContainerName);
                // A missing container is created from the image, an existing one whose state is
                // anything other than the exact string "running" is started, and a running one is
                // left alone and counts as success.
                if (etcdInfo == null)
                {
                    // 运行etcd容器
                    var etcdPorts = new Dictionary<string, string> { 
                        { EtcdPort.ToString(), EtcdPort.ToString() } 
                    };
                    var etcdEnvironment = new Dictionary<string, string> { 
                        { "ETCD_LISTEN_CLIENT_URLS", "http://0.0.0.0:2379" },
                        { "ETCD_ADVERTISE_CLIENT_URLS", "http://localhost:2379" }
                    };

                    // 持久化etcd数据目录到应用目录下的data/etcd
                    var etcdVolumes = new Dictionary<string, string>();
                    try
                    {
                        // Host directory <application directory>/data/etcd is mounted at
                        // /etcd-data, keyed by host path with the container path as value, so etcd
                        // data outlives the container.
                        var dataRoot = System.IO.Path.Combine(GetApplicationDirectory(), "data", "etcd");
                        // A failure to create the directory is swallowed and the mapping is still
                        // added; the outer catch only covers errors in building the path.
                        try { System.IO.Directory.CreateDirectory(dataRoot); } catch { }
                        etcdVolumes[dataRoot] = "/etcd-data";
                        logCallback?.Invoke($"✅ etcd 数据目录已配置: {dataRoot} -> /etcd-data");
                    }
                    catch (Exception volEx)
                    {
                        // After this branch the container runs with an empty volume map, so data
                        // stays inside the container.
                        logCallback?.Invoke($"⚠️ 配置 etcd 数据目录失败（将使用容器默认路径）: {volEx.Message}");
                    }

                    return await _containerRuntime.RunContainerAsync(EtcdImageName, _options.EtcdContainerName, etcdPorts, etcdEnvironment, etcdVolumes, logCallback);
                }
                else if (etcdInfo.State != "running")
                {
                    // 启动现有容器
                    return await _containerRuntime.StartContainerAsync(_options.EtcdContainerName, logCallback);
                }
                
                return true; // 已经在运行
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "启动 etcd 服务时发生异常");
                return false;
            }
        }

        /// <summary>
        /// 启动MinIO服务
        /// </summary>
        private async Task<bool> StartMinioAsync(Action<string>? logCallback = null)
        {
            try
            {
                // 检查MinIO容器是否存在
                var minioInfo = await _containerRuntime.GetContainerInfoAsync(_options.MinioContainerName);
                // Same create, start or keep flow as StartEtcdAsync, with host data under
                // data/minio mounted at /data.
                if (minioInfo == null)
                {
                    // 运行MinIO容器
                    var minioPorts = new Dictionary<string, string> { 
                        { MinioPort.ToString(), MinioPort.ToString() } 
                    };
                    var minioEnvironment = new Dictionary<string, string> { 
                        { "MINIO_ROOT_USER", "minioadmin" },
                        { "MINIO_ROOT_PASSWORD", "minioadmin" }
                    };

                    // 持久化MinIO数据目录到应用目录下的data/minio
                    var minioVolumes = new Dictionary<string, string>();
                    try
                    {
                        var dataRoot = System.IO.Path.Combine(GetApplicationDirectory(), "data", "minio");
                        try { System.IO.Directory.CreateDirectory(dataRoot); } catch { }
                        minioVolumes[dataRoot] = "/data";
                        logCallback?.Invoke($"✅ MinIO 数据目录已配置: {dataRoot} -> /data");
                    }
                    catch (Exception volEx)
                    {
                        logCallback?.Invoke($"⚠️ 配置 MinIO 数据目录失败（将使用容器默认路径）: {volEx.Message}");
                    }

                    return await _containerRuntime.RunContainerAsync(MinioImageName, _options.MinioContainerName, minioPorts, minioEnvironment, minioVolumes, logCallback);
                }
                else if (minioInfo.State != "running")
                {
                    // 启动现有容器
                    return await _containerRuntime.StartContainerAsync(_options.MinioContainerName, logCallback);
                }
                
                return true; // 已经在运行
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "启动 MinIO 服务时发生异常");
                return false;
            }
        }

        /// <summary>
        /// 启动Milvus主服务
        /// </summary>
        private async Task<bool> StartMilvusAsync(Action<string>? logCallback = null)
        {
            try
            {
                // 确保容器名称已设置
                if (string.IsNullOrEmpty(_milvusContainerName))
                {
                    // An empty field is filled from the options again, so the steps below and the
                    // later status calls use the same name.
                    _milvusContainerName = _options.MilvusContainerName;
                    logCallback?.Invoke($"📋 生成Milvus容器名称: {_milvusContainerName}");
                }

                // 检查 Milvus 容器是否已存在并且正在运行（统一检查逻辑）
                if (await _containerRuntime.IsContainerRunningAsync(_milvusContainerName, logCallback))
                {
                    // A running container is reused as it is: no cleanup, and the ports,
                    // environment and volumes it was created with stay unchanged.
                    logCallback?.Invoke("✅ Milvus 容器已在运行，跳过创建");
                    return true;
                }

                // 清理可能存在的同名容器和快照
                await CleanupExistingContainerAsync(logCallback);
                // These two cleanup steps run only when no running container was found, before a
                // new container is created under the same name.
                await ForceCleanupSnapshotAsync(logCallback);

                // 运行 standalone Milvus 容器（内置 etcd + MinIO）
                logCallback?.Invoke("🐳 启动 Milvus standalone 容器（内置 etcd + MinIO）...");
                
                // Maps 19530 and 9091 one-to-one on the host; the client code reaches Milvus only
                // through 19530 on loopback.
                var milvusPorts = new Dictionary<string, string> { 
                    { MilvusPort.ToString(), MilvusPort.ToString() },
                    { "9091", "9091" }
                };
                // Storage is set to local files under /var/lib/milvus, with embedded etcd keeping
                // its data in /var/lib/milvus/etcd, both inside the volume mounted below.
                var milvusEnvironment = new Dictionary<string, string> { 
                    { "COMMON_STORAGETYPE", "local" },
                    { "MILVUS_COMMON_STORAGETYPE", "local" },
                    { "MILVUS_COMMON_STORAGEPATH", "/var/lib/milvus" },
                    { "ETCD_USE_EMBED", "true" },
                    { "ETCD_DATA_DIR", "/var/lib/milvus/etcd" },
                    { "ETCD_CONFIG_PATH", "/milvus/configs/advanced/etcd.yaml" },
                    { "MINIO_ADDRESS", "localhost" },
                    { "MINIO_ACCESS_KEY", "minioadmin" },
                    { "MINIO_SECRET_KEY", "minioadmin" },
                    { "MINIO_USE_SSL", "false" },
                    { "MINIO_BUCKET_NAME", "milvus-bucket" }
                };

                // 持久化Milvus数据目录到应用目录下的data/milvus
                var milvusVolumes = new Dictionary<string, string>();
                try
                {
                    var dataRoot = System.IO.Path.Combine(GetApplicationDirectory(), "data", "milvus");
                    try { System.IO.Directory.CreateDirectory(dataRoot); } catch { }
                    // The mount target matches the storage path and etcd data directory set in the
                    // environment above; changing one without the others would leave data in the
                    // container's own filesystem, lost when it is recreated.
                    milvusVolumes[dataRoot] = "/var/lib/milvus";
                    logCallback?.Invoke($"✅ Milvus 数据目录已配置: {dataRoot} -> /var/lib/milvus");
                }
                catch (Exception volEx)
                {
                    logCallback?.Invoke($"⚠️ 配置 Milvus 数据目录失败（将使用容器默认路径）: {volEx.Message}");
                }

                // The image comes from the options, unlike the fixed etcd and MinIO images; the
                // container name is the same field that the status methods read.
                return await _containerRuntime.RunContainerAsync(_options.MilvusImageName, _milvusContainerName, milvusPorts, milvusEnvironment, milvusVolumes, logCallback);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "启动 Milvus 服务时发生异常");
                return false;
            }
        }

        /// <summary>
        /// 获取应用目录，优先AppContext.BaseDirectory，其次程序集所在目录，最后当前工作目录
        /// </summary>
        private static string GetApplicationDirectory()
        {
            try
            {
                // Tries AppContext.BaseDirectory, then the executing assembly's folder, then the
                // working directory; the working directory is also the answer if any step throws.
                // Assembly Location can be empty in single-file deployments, which is why its
                // result is checked as well.
                var baseDir = AppContext.BaseDirectory;
                if (!string.IsNullOrEmpty(baseDir))
                {
                    return baseDir;
                }

                var asmDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrEmpty(asmDir))
                {
                    return asmDir;
                }

                return System.IO.Directory.GetCurrentDirectory();
            }
            catch
            {
                return System.IO.Directory.GetCurrentDirectory();
            }
        }

        /// <summary>
        /// 停止Milvus服务
        /// </summary>
        public async Task<bool> StopAsync()
        {
            return await StopMilvusWithDependenciesAsync();
        }

        /// <summary>
        /// 停止Milvus及其所有依赖服务
        /// </summary>
        public async Task<bool> StopMilvusWithDependenciesAsync()
        {
            try
            {
                _logger.LogInformation("⏹️ 停止 Milvus 及其依赖服务");

                // 停止容器顺序：Milvus -> etcd -> MinIO
                var milvusStopped = string.IsNullOrEmpty(_milvusContainerName) ? true : await _containerRuntime.StopContainerAsync(_milvusContainerName);
                // Each stop is awaited on its own line, so a false from one does not skip the
                // next; an exception does, ending in false. An empty Milvus name counts as already
                // stopped, while etcd and MinIO are stopped by their option names whether or not
                // this service started them.
                var etcdStopped = await _containerRuntime.StopContainerAsync(_options.EtcdContainerName);
                var minioStopped = await _containerRuntime.StopContainerAsync(_options.MinioContainerName);

                // True only if all three stops reported success.
                return milvusStopped && etcdStopped && minioStopped;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "停止 Milvus 服务时发生异常");
                return false;
            }
        }

        /// <summary>
        /// 获取服务状态
        /// </summary>
        public async Task<ServiceStatus> GetStatusAsync()
        {
            try
            {
                // The three checks run one after another; with the container up and no client
                // cached yet, the health check can take the full connect backoff of roughly 100
                // seconds or more.
                var isRunning = await IsRunningAsync();
                var version = await GetVersionAsync();
                var isHealthy = await CheckVectorDatabaseHealthAsync();
                
                // State reflects only the container, while IsHealthy and its message reflect the
                // gRPC health check, so a Running status can still be unhealthy.
                return new ServiceStatus(ServiceName, DisplayName, isRunning ? ServiceState.Running : ServiceState.Stopped)
                {
                    Version = version,
                    Port = MilvusPort,
                    IsHealthy = isHealthy,
                    HealthCheckMessage = isHealthy ? "向量数据库连接正常" : "无法连接向量数据库"
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "获取 Milvus 状态时发生异常");
                // Any exception becomes an Error status carrying its message instead of
                // propagating.
                return new ServiceStatus(ServiceName, DisplayName, ServiceState.Error, ex.Message);
            }
        }

        /// <summary>
        /// 测试 Milvus 服务连接
        /// </summary>
        public async Task<bool> TestConnectionAsync()
        {
            // Same as CheckVectorDatabaseHealthAsync, including its container precheck and connect
            // retries.
            return await CheckVectorDatabaseHealthAsync();
        }

        /// <summary>
        /// 获取 Milvus 版本
        /// </summary>
        public async Task<string?> GetVersionAsync()
        {
            try
            {
                // 检查容器是否存在，但不判断运行状态
                if (string.IsNullOrEmpty(_milvusContainerName))
                {
                    return "Unknown";
                }
                var containerInfo = await _containerRuntime.GetContainerInfoAsync(_milvusContainerName);
                if (containerInfo != null)
                {
                    // A fixed label is returned whenever the runtime has any info for the
                    // container, running or not; no version is read from the server.
                    return "Milvus v2.3.3";
                }
                return "Unknown";
            }
            catch
            {
                // Any runtime error yields "Unknown" instead of an exception.
                return "Unknown";
            }
        }

        /// <summary>
        /// 获取 Milvus 详细信息
        /// </summary>
        public async Task<string> GetServiceInfoAsync()
        {
            try
            {
                var status = await GetStatusAsync();
                var version = await GetVersionAsync();
                // GetStatusAsync already runs the version and container checks, and they run again
                // here to build the text; every call below catches its own errors, so the catch is
                // a last resort.
                var clusterStatus = await GetClusterStatusAsync();
                return $"Milvus {version} - {status.State} - 端口: {MilvusPort} - 集群状态: {clusterStatus}";
            }
            catch (Exception ex)
            {
                return $"Milvus 服务信息获取失败: {ex.Message}";
            }
        }

        /// <summary>
        /// 检查向量数据库健康状态
        /// </summary>
        public async Task<bool> CheckVectorDatabaseHealthAsync()
        {
            try
            {
                // 先确认容器处于运行状态，避免反复向不存在的端口发起连接
                if (string.IsNullOrEmpty(_milvusContainerName))
                {
                    return false;
                }
                
                // Only a running container is probed, so a stopped one never triggers the connect
                // retries.
                if (!await _containerRuntime.IsContainerRunningAsync(_milvusContainerName))
                {
                    return false;
                }
                
                var client = await CreateMilvusClientAsync();
                if (client == null)
                {
                    // 不主动探测其他备用端口，直接报不健康
                    return false;
                }
                
                // The client may have been cached long ago, so health is asked again for the
                // current state instead of trusting the probe done when it was cached.
                var state = await client.HealthAsync();
                return state.IsHealthy;
            }
            catch
            {
                // Any failure, including a throwing health call, counts as unhealthy.
                return false;
            }
        }

        /// <summary>
        /// Milvus独立运行的深度自检：容器、端口、Milvus 健康检查（严格 e2e）
        /// </summary>
        public async Task<bool> SelfCheckAsync(Action<string>? logCallback = null)
        {
            try
            {
                logCallback?.Invoke("🔍 Milvus 自检开始...");

                // 1. 检查容器运行状态
                if (!await IsRunningAsync())
                {
                    logCallback?.Invoke("⚠️ Milvus 容器未运行，服务不可用");
                    return false;
                }

                // 2. 创建并验证客户端连接
                var client = await CreateMilvusClientAsync();
                if (client == null)
                {
                    logCallback?.Invoke("⚠️ 无法建立 Milvus 客户端连接，服务不可用");
                    return false;
                }

                // 3. 基础健康检查
                var health = await client.HealthAsync();
                if (!health.IsHealthy)
                {
                    logCallback?.Invoke("⚠️ Milvus 健康检查未通过，服务不可用");
                    return false;
                }

                // 4. 简易数据库连接检查 - 列出集合（兼容性更好的方法）
                var collections = await client.ListCollectionsAsync();
                // Listing has no catch of its own here, so an error listing collections reaches
                // the outer catch and fails the self-check, unlike an E2E failure.
                logCallback?.Invoke($"✅ Milvus 基础健康检查通过：集合数={collections.Count}");

                // 5. 严格 E2E：集合创建-插入-索引-加载-搜索
                var e2eOk = await QuickVectorE2EAsync(client, logCallback);
                if (!e2eOk)
                {
                    // 不因 E2E 失败而整体判定不可用
                    logCallback?.Invoke("ℹ️ 诊断集合 wslcontainerd_e2e_check 读写探测未通过（不影响 memory_vectors 业务集合）");
                    // An E2E failure is only reported: the self-check's result rests on container
                    // state, connection, health and listing.
                    return true;
                }
                else
                {
                    logCallback?.Invoke("✅ 诊断集合 wslcontainerd_e2e_check 读写探测通过");
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Milvus 自检异常");
                logCallback?.Invoke($"❌ Milvus 自检异常：{ex.Message}");
                return false;
            }
        }

        // 严格E2E：集合创建-插入-索引-加载-搜索，用诊断集合验证
        private static async Task<bool> QuickVectorE2EAsync(MilvusClient client, Action<string>? log)
        {
            try
            {
                // The diagnostic collection persists between runs: it is created only when
                // missing, and each run adds one more row.
                const string coll = "wslcontainerd_e2e_check";
                // 1) 创建/确认集合
                if (!await client.HasCollectionAsync(coll))
                {
                    log?.Invoke("📝 创建集合 wslcontainerd_e2e_check...");
                    // An Int64 primary key flagged for automatic ids, which is why the insert
                    // below supplies no id column, plus a memory_id of up to 64 characters, a text
                    // of up to 1024 characters and a 1536-dimensional float vector.
                    var id = FieldSchema.Create("id", MilvusDataType.Int64, true, true, false, "pk");
                    var name = FieldSchema.CreateVarchar("memory_id", 64, false, false, false, "memory id");
                    var text = FieldSchema.CreateVarchar("text", 1024, false, false, false, "content text");
                    var vecField = FieldSchema.CreateFloatVector("vector", 1536, "embedding");
                    var schema = new CollectionSchema
                    {
                        Name = "wslcontainerd_e2e_check",
                        Description = "Sydario memory vectors",
                        EnableDynamicFields = false
                    };
                    schema.Fields.Add(id); schema.Fields.Add(name); schema.Fields.Add(text); schema.Fields.Add(vecField);
                    // Strong consistency lets the search below see the row inserted just before
                    // it.
                    await client.CreateCollectionAsync(
                        "wslcontainerd_e2e_check",
                        schema,
                        ConsistencyLevel.Strong,
                        1);
                }

                // 2) 插入 + 索引 + 加载 + 搜索
                var collection = client.GetCollection("wslcontainerd_e2e_check");
                // Guid "N" format gives 32 hex characters, within the 64 allowed for memory_id;
                // the vector repeats 0.005 1536 times to match the field's dimension, and a length
                // mismatch would make the insert fail.
                var ids = new List<string> { Guid.NewGuid().ToString("N") };
                var texts = new List<string> { "E2E_selfcheck" };
                var vec = Enumerable.Repeat(0.005f, 1536).ToArray();
                var vectors = new List<ReadOnlyMemory<float>> { new(vec) };

                var idFd = new FieldData<string>("memory_id", ids);
                var txtFd = new FieldData<string>("text", texts);
                var vecFd = new FloatVectorFieldData("vector", vectors);
                await collection.InsertAsync(new List<FieldData> { idFd, txtFd, vecFd }, "");
                // Flush, then poll every 200 ms for up to 10 s so the row is persisted before the
                // index is built.
                await collection.FlushAsync();
                await collection.WaitForFlushAsync(
                    TimeSpan.FromMilliseconds(200),
                    TimeSpan.FromSeconds(10));

                // IVF_FLAT with L2 distance: nlist 128 splits the vectors into 128 clusters, and
                // nprobe 8 below searches the 8 nearest of them.
                var extraIdx = new Dictionary<string, string> { { "nlist", "128" } };
                await collection.CreateIndexAsync(
                    "vector",
                    IndexType.IvfFlat,
                    SimilarityMetricType.L2,
                    "vec_idx",
                    extraIdx);
                // Polls every 200 ms for up to 30 s until vec_idx is built, then loads the
                // collection into memory, which Milvus needs before it can search.
                await collection.WaitForIndexBuildAsync(
                    "vector",
                    "vec_idx",
                    TimeSpan.FromMilliseconds(200),
                    TimeSpan.FromSeconds(30));
                await collection.LoadAsync();

                var queries = new List<ReadOnlyMemory<float>> { new(vec) };
                var searchParams = new SearchParameters();
                searchParams.OutputFields.Add("memory_id");
                searchParams.OutputFields.Add("text");
                searchParams.ExtraParameters["nprobe"] = "8";
                // Searches for the single nearest hit to the inserted vector itself; the result is
                // not inspected, so success means every step completed without an exception.
                await collection.SearchAsync<float>(
                    "vector",
                    queries,
                    SimilarityMetricType.L2,
                    1,
                    searchParams);

                log?.Invoke("✅ 向量最小读写与搜索闭环通过");

                return true;
            }
            catch (Exception ex)
            {
                // Errors are reported through the callback and return false; nothing is thrown to
                // SelfCheckAsync.
                log?.Invoke($"⚠️ 向量 E2E 自检失败：{ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 获取集群状态
        /// </summary>
        public async Task<string> GetClusterStatusAsync()
        {
            try
            {
                // Derived only from the container state: running gives "Healthy", otherwise
                // "Unhealthy"; the gRPC health is not consulted.
                return await IsRunningAsync() ? "Healthy" : "Unhealthy";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "获取 Milvus 集群状态时发生异常");
                return "Unknown";
            }
        }

        /// <summary>
        /// 列出所有集合
        /// </summary>
        public async Task<string[]> ListCollectionsAsync()
        {
            try
            {
                var client = await CreateMilvusClientAsync();
                if (client == null)
                {
                    // An unreachable server yields an empty array, the same as a server with no
                    // collections, so callers cannot tell the two apart from the result.
                    _logger.LogWarning("无法创建Milvus客户端，返回空集合列表");
                    return Array.Empty<string>();
                }
                
                var collections = await client.ListCollectionsAsync();
                // Only the names are kept from the collection descriptions the client returns.
                var collectionNames = collections.Select(c => c.Name).ToArray();
                
                _logger.LogInformation("获取到 {0} 个集合", collectionNames.Length);
                return collectionNames;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "获取 Milvus 集合列表时发生异常");
                return Array.Empty<string>();
            }
        }
    }
}
