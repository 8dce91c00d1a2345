/*
 * Runs PostgreSQL inside a container and gives the app connection strings, SQL execution through
 * Dapper, and dump-based backup and restore. StartAsync chains three steps in order: bring the
 * container up (reuse, restart or create), poll with SELECT 1 until the server answers, then
 * create the application database. Every connection uses the fixed host and port with the
 * configured user, and each query helper opens and disposes its own connection. Backup and restore
 * run pg_dump or psql inside the container through nerdctl exec, passing the password as an
 * environment variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Npgsql;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Net.Abstractions;
using WslContainerd.Services.Abstractions;

namespace WslContainerd.PostgreSQL
{
    /// <summary>
    /// PostgreSQL 服务实现：在容器中运行 PostgreSQL，并提供连接与 SQL 执行能力
    /// </summary>
    public class PostgreSQLService : IServiceModule
    {
        private readonly IWslContainerdLogger _logger;
        private readonly IWslContainerdRuntime _containerRuntime;
        private readonly PostgreSQLServiceOptions _options;

        // 容器端口映射到宿主 127.0.0.1 的同一端口
        private const string Host = "127.0.0.1";
        /// <summary>
        /// Used as both sides of the port mapping and as the port in every connection string.
        /// </summary>
        private const int PostgreSQLPort = 5432;
        /// <summary>
        /// Mount target for the host data directory, so database files outlive the container.
        /// </summary>
        private const string ContainerDataPath = "/var/lib/postgresql/data";

        // 就绪等待：每秒探测一次，最多 60 次
        private const int ReadyMaxAttempts = 60;
        private const int ReadyDelayMs = 1000;

        /// <summary>
        /// Runs once per process and sets a global Dapper flag, so the underscore matching also
        /// applies to any other Dapper use in the process.
        /// </summary>
        static PostgreSQLService()
        {
            // 查询结果列 snake_case（如 diff_json）映射到 PascalCase 属性（DiffJson）
            DefaultTypeMap.MatchNamesWithUnderscores = true;
        }

        /// <summary>
        /// 服务名称
        /// </summary>
        public string ServiceName => "postgresql";

        /// <summary>
        /// 服务显示名称
        /// </summary>
        public string DisplayName => "PostgreSQL 数据库";

        /// <summary>
        /// 初始化 PostgreSQL 服务
        /// </summary>
        /// <param name="logger">日志记录器</param>
        /// <param name="containerRuntime">容器运行时</param>
        /// <param name="options">服务配置选项</param>
        public PostgreSQLService(IWslContainerdLogger logger, IWslContainerdRuntime containerRuntime, PostgreSQLServiceOptions? options = null)
        {
            _logger = logger;
            _containerRuntime = containerRuntime;
            // Without options, the defaults from PostgreSQLServiceOptions are used.
            _options = options ?? new PostgreSQLServiceOptions();
        }

        /// <summary>
        /// 检查 PostgreSQL 容器是否正在运行
        /// </summary>
        public async Task<bool> IsRunningAsync()
        {
            try
            {
                // Runtime failures are reported as not running rather than thrown.
                return await _containerRuntime.IsContainerRunningAsync(_options.ContainerName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "检查 PostgreSQL 运行状态时发生异常");
                return false;
            }
        }

        /// <summary>
        /// 启动 PostgreSQL 容器，等待服务器应答，并确保应用数据库存在
        /// </summary>
        public async Task<bool> StartAsync(Action<string>? logCallback = null)
        {
            try
            {
                logCallback?.Invoke("🚀 启动 PostgreSQL 服务...");
                _logger.LogInformation("启动 PostgreSQL 服务: {0}", _options.ContainerName);

                // Each step must succeed before the next one starts, and a failure returns false
                // straight away.
                if (!await StartContainerAsync(logCallback))
                {
                    logCallback?.Invoke("❌ PostgreSQL 容器启动失败");
                    return false;
                }

                logCallback?.Invoke("🔍 等待 PostgreSQL 服务就绪...");
                if (!await WaitForReadyAsync(logCallback))
                {
                    logCallback?.Invoke("⚠️ PostgreSQL 服务启动超时");
                    return false;
                }
                logCallback?.Invoke("✅ PostgreSQL 服务已就绪");

                // The overall result depends on creating the database, so a running server whose
                // application database cannot be created still returns false.
                return await CreateDatabaseAsync(_options.ApplicationDatabase, logCallback);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "启动 PostgreSQL 服务时发生异常");
                logCallback?.Invoke($"❌ 启动 PostgreSQL 服务时发生异常: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 容器已运行则跳过；已存在则启动；否则按镜像新建并运行
        /// </summary>
        private async Task<bool> StartContainerAsync(Action<string>? logCallback)
        {
            // The checks run from cheapest to most involved: leave a running container alone,
            // restart an existing stopped one, and create a new one only if neither exists.
            if (await _containerRuntime.IsContainerRunningAsync(_options.ContainerName, logCallback))
            {
                logCallback?.Invoke("✅ PostgreSQL 容器已在运行，跳过创建");
                return true;
            }

            if (await _containerRuntime.ContainerExistsAsync(_options.ContainerName))
            {
                logCallback?.Invoke($"▶️ 启动已有容器 {_options.ContainerName}...");
                return await _containerRuntime.StartContainerAsync(_options.ContainerName, logCallback);
            }

            logCallback?.Invoke($"🐳 创建 PostgreSQL 容器 {_options.ContainerName}（镜像 {_options.ImageName}）...");
            // Maps the container port to the same host port, matching the Host/Port used in
            // connection strings.
            var ports = new Dictionary<string, string>
            {
                { PostgreSQLPort.ToString(), PostgreSQLPort.ToString() }
            };
            var environment = new Dictionary<string, string>
            {
                { "POSTGRES_USER", _options.DefaultUser },
                { "POSTGRES_PASSWORD", _options.DefaultPassword },
                { "POSTGRES_DB", _options.DefaultDatabase }
            };

            // 持久化数据目录到应用目录下的 data/postgresql
            var volumes = new Dictionary<string, string>();
            try
            {
                // The directory sits under the application's base directory and is created if
                // missing. If that fails, volumes stays empty and the container is still created,
                // just without a bind mount.
                var dataRoot = Path.Combine(AppContext.BaseDirectory, "data", "postgresql");
                Directory.CreateDirectory(dataRoot);
                volumes[dataRoot] = ContainerDataPath;
                logCallback?.Invoke($"✅ PostgreSQL 数据目录已配置: {dataRoot} -> {ContainerDataPath}");
            }
            catch (Exception volEx)
            {
                logCallback?.Invoke($"⚠️ 配置 PostgreSQL 数据目录失败（将使用容器默认路径）: {volEx.Message}");
            }

            return await _containerRuntime.RunContainerAsync(_options.ImageName, _options.ContainerName, ports, environment, volumes, logCallback);
        }

        /// <summary>
        /// 反复连接默认数据库直到服务器应答 SELECT 1
        /// </summary>
        private async Task<bool> WaitForReadyAsync(Action<string>? logCallback)
        {
            // Up to 60 attempts with 1 s between them, plus each attempt's own connect time. Only
            // the first five are reported, to avoid flooding the log callback.
            for (var attempt = 1; attempt <= ReadyMaxAttempts; attempt++)
            {
                // Probes the default database because the application database may not exist until
                // CreateDatabaseAsync runs.
                if (await IsDatabaseAvailableAsync(_options.DefaultDatabase))
                {
                    return true;
                }
                if (attempt <= 5)
                {
                    logCallback?.Invoke($"⏳ 等待 PostgreSQL 启动... ({attempt}/{ReadyMaxAttempts})");
                }
                await Task.Delay(ReadyDelayMs);
            }
            return false;
        }

        /// <summary>
        /// 停止 PostgreSQL 容器
        /// </summary>
        public async Task<bool> StopAsync()
        {
            try
            {
                _logger.LogInformation("⏹️ 停止 PostgreSQL 服务");
                // Pools are cleared first, so idle pooled connections are not reused against a
                // stopped server.
                NpgsqlConnection.ClearAllPools();
                return await _containerRuntime.StopContainerAsync(_options.ContainerName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "停止 PostgreSQL 服务时发生异常");
                return false;
            }
        }

        /// <summary>
        /// 获取服务状态（各项探测自行处理异常，不会抛出）
        /// </summary>
        public async Task<ServiceStatus> GetStatusAsync()
        {
            // The three probes run one after another and each handles its own failures. State
            // comes only from the container check, and health comes only from the connection test.
            var isRunning = await IsRunningAsync();
            var version = await GetVersionAsync();
            var isHealthy = await TestConnectionAsync();

            return new ServiceStatus(ServiceName, DisplayName, isRunning ? ServiceState.Running : ServiceState.Stopped)
            {
                Version = version,
                Port = PostgreSQLPort,
                IsHealthy = isHealthy,
                HealthCheckMessage = isHealthy ? "数据库连接正常" : "无法连接数据库"
            };
        }

        /// <summary>
        /// 测试数据库连接
        /// </summary>
        public Task<bool> TestConnectionAsync() => IsDatabaseAvailableAsync(_options.DefaultDatabase);

        /// <summary>
        /// 获取服务器版本（无法连接时为 Unknown）
        /// </summary>
        public async Task<string> GetVersionAsync()
        {
            try
            {
                // Any failure, whether connection, query or cast, turns into "Unknown".
                var version = await ExecuteScalarAsync<string>(_options.DefaultDatabase, "SHOW server_version");
                return $"PostgreSQL {version}";
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// 获取 PostgreSQL 详细信息
        /// </summary>
        public async Task<string> GetServiceInfoAsync()
        {
            var status = await GetStatusAsync();
            return $"{status.Version} - {status.State} - 端口: {PostgreSQLPort} - 容器: {_options.ContainerName}";
        }

        /// <summary>
        /// 获取指定数据库的连接字符串
        /// </summary>
        public string GetConnectionString(string database = "postgres")
        {
            // The builder formats each value into the string, so characters such as ';' in the
            // password do not break it.
            var builder = new NpgsqlConnectionStringBuilder
            {
                Host = Host,
                Port = PostgreSQLPort,
                Database = database,
                Username = _options.DefaultUser,
                Password = _options.DefaultPassword
            };
            return builder.ConnectionString;
        }

        /// <summary>
        /// 创建数据库（已存在视为成功）
        /// </summary>
        public async Task<bool> CreateDatabaseAsync(string databaseName, Action<string>? logCallback = null)
        {
            try
            {
                // The existence check uses a bound parameter and runs in the default database,
                // which always exists once the server is ready.
                var exists = await ExecuteScalarAsync<bool>(_options.DefaultDatabase,
                    "SELECT EXISTS (SELECT 1 FROM pg_database WHERE datname = @name)", new { name = databaseName });
                if (exists)
                {
                    return true;
                }

                // 库名无法参数化，按标识符加引号
                await ExecuteNonQueryAsync(_options.DefaultDatabase, $"CREATE DATABASE {QuoteIdentifier(databaseName)}");
                // Reached only when the database was missing. When it already exists, the method
                // returns true without logging.
                logCallback?.Invoke($"✅ 已创建数据库 {databaseName}");
                _logger.LogInformation("已创建数据库 {0}", databaseName);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "创建数据库 {0} 失败", databaseName);
                logCallback?.Invoke($"❌ 创建数据库 {databaseName} 失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 删除数据库（断开其现有连接）
        /// </summary>
        public async Task<bool> DropDatabaseAsync(string databaseName)
        {
            try
            {
                // The unopened connection only identifies the pool to clear, which closes this
                // process's idle connections to that database. WITH (FORCE) then makes the server
                // end any others, so the drop can go ahead.
                NpgsqlConnection.ClearPool(new NpgsqlConnection(GetConnectionString(databaseName)));
                await ExecuteNonQueryAsync(_options.DefaultDatabase, $"DROP DATABASE IF EXISTS {QuoteIdentifier(databaseName)} WITH (FORCE)");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "删除数据库 {0} 失败", databaseName);
                return false;
            }
        }

        /// <summary>
        /// 在容器内用 pg_dump 备份数据库（纯 SQL），取其输出写入 backupPath
        /// </summary>
        public async Task<bool> BackupDatabaseAsync(string databaseName, string backupPath, Action<string>? logCallback = null)
        {
            try
            {
                logCallback?.Invoke($"💾 备份数据库 {databaseName} -> {backupPath}");
                // Runs without -i because pg_dump needs no stdin, and its whole stdout becomes the
                // dump. ShellQuote wraps values in single quotes and turns each embedded ' into
                // '\'', so a user name like o'neil stays one argument.
                var command = $"{ContainerExecPrefix(interactive: false)} pg_dump -h {Host} -U {ShellQuote(_options.DefaultUser)} -d {ShellQuote(databaseName)}";
                var dump = await _containerRuntime.ExecuteWSLCommandAsync(command);
                // Empty output is treated as failure, and no file is written.
                if (string.IsNullOrEmpty(dump))
                {
                    logCallback?.Invoke("❌ 备份失败：pg_dump 无输出");
                    return false;
                }

                // GetFullPath lets a bare file name resolve to the current directory. A root path
                // gives null, and then no directory is created.
                var directory = Path.GetDirectoryName(Path.GetFullPath(backupPath));
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                await File.WriteAllTextAsync(backupPath, dump);
                logCallback?.Invoke("✅ 备份完成");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "备份数据库 {0} 失败", databaseName);
                logCallback?.Invoke($"❌ 备份失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 从 pg_dump 的 SQL 备份恢复：确保库存在，再在容器内用 psql 执行备份文件
        /// </summary>
        public async Task<bool> RestoreDatabaseAsync(string databaseName, string backupPath, Action<string>? logCallback = null)
        {
            try
            {
                if (!File.Exists(backupPath))
                {
                    logCallback?.Invoke($"❌ 备份文件不存在: {backupPath}");
                    return false;
                }
                // Creates the database only if it is missing. An existing database is not emptied,
                // so the dump is applied on top of whatever it already holds.
                if (!await CreateDatabaseAsync(databaseName, logCallback))
                {
                    return false;
                }

                logCallback?.Invoke($"♻️ 恢复数据库 {databaseName} <- {backupPath}");
                // -i lets the shell's input redirection reach psql inside the container. The
                // backup file path is converted to a WSL path for that redirection. ON_ERROR_STOP
                // makes psql exit nonzero on the first error, so the marker is echoed only after a
                // clean run.
                var command = $"{ContainerExecPrefix(interactive: true)} psql -h {Host} -U {ShellQuote(_options.DefaultUser)} -d {ShellQuote(databaseName)} -v ON_ERROR_STOP=1 -q < {ShellQuote(WslPathConverter.ConvertToWslPath(backupPath))} && echo RESTORE_OK";
                var output = await _containerRuntime.ExecuteWSLCommandAsync(command);

                // Success is decided by the echoed marker alone. Null output or a missing marker
                // both give false.
                var ok = output?.Contains("RESTORE_OK") == true;
                logCallback?.Invoke(ok ? "✅ 恢复完成" : "❌ 恢复失败");
                return ok;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "恢复数据库 {0} 失败", databaseName);
                logCallback?.Invoke($"❌ 恢复失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 列出非模板数据库
        /// </summary>
        public async Task<string[]> ListDatabasesAsync()
        {
            // Template databases are excluded, and the names come back sorted.
            var names = await ExecuteQueryAsync<string>(_options.DefaultDatabase,
                "SELECT datname FROM pg_database WHERE NOT datistemplate ORDER BY datname");
            return names.ToArray();
        }

        /// <summary>
        /// 数据库大小（如 "7453 kB"）
        /// </summary>
        public Task<string> GetDatabaseSizeAsync(string databaseName)
            => ExecuteScalarAsync<string>(_options.DefaultDatabase,
                "SELECT pg_size_pretty(pg_database_size(@name))", new { name = databaseName });

        /// <summary>
        /// 执行非查询 SQL，返回受影响行数
        /// </summary>
        public async Task<int> ExecuteNonQueryAsync(string databaseName, string sql, object? parameters = null)
        {
            await using var connection = await CreateConnectionAsync(databaseName);
            return await connection.ExecuteAsync(sql, parameters);
        }

        /// <summary>
        /// 执行标量查询
        /// </summary>
        public async Task<T> ExecuteScalarAsync<T>(string databaseName, string sql, object? parameters = null)
        {
            await using var connection = await CreateConnectionAsync(databaseName);
            return await connection.ExecuteScalarAsync<T>(sql, parameters);
        }

        /// <summary>
        /// 执行查询；T 为 dynamic 时返回行对象，为 Dictionary&lt;string, object&gt; 时返回列名到值的字典
        /// </summary>
        public async Task<IEnumerable<T>> ExecuteQueryAsync<T>(string databaseName, string sql, object? parameters = null)
        {
            await using var connection = await CreateConnectionAsync(databaseName);
            // Dapper's untyped rows implement IDictionary<string, object>, so each row is copied
            // into a plain dictionary keyed by column name.
            if (typeof(T) == typeof(Dictionary<string, object>))
            {
                var rows = await connection.QueryAsync(sql, parameters);
                return rows.Select(row => (T)(object)new Dictionary<string, object>((IDictionary<string, object>)row)).ToList();
            }
            // ToList materializes the rows before the connection is disposed at the end of this
            // method.
            return (await connection.QueryAsync<T>(sql, parameters)).ToList();
        }

        /// <summary>
        /// 创建并打开连接（调用方负责释放）
        /// </summary>
        public async Task<NpgsqlConnection> CreateConnectionAsync(string databaseName)
        {
            // If opening fails, the connection is disposed before rethrowing, so callers only ever
            // own an open connection.
            var connection = new NpgsqlConnection(GetConnectionString(databaseName));
            try
            {
                await connection.OpenAsync();
                return connection;
            }
            catch
            {
                await connection.DisposeAsync();
                throw;
            }
        }

        /// <summary>
        /// 数据库是否可连接并应答
        /// </summary>
        public async Task<bool> IsDatabaseAvailableAsync(string databaseName = "postgres")
        {
            try
            {
                // Any exception, including a refused connection, counts as unavailable.
                return await ExecuteScalarAsync<int>(databaseName, "SELECT 1") == 1;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// nerdctl exec 前缀：以容器内的超级用户密码执行
        /// </summary>
        private string ContainerExecPrefix(bool interactive)
            => $"{ShellQuote(_containerRuntime.NerdctlPath)} exec {(interactive ? "-i " : "")}-e PGPASSWORD={ShellQuote(_options.DefaultPassword)} {_options.ContainerName}";

        /// <summary>
        /// Wraps the name in double quotes and doubles any embedded quote, so my"db becomes
        /// "my""db" and keeps its exact case.
        /// </summary>
        private static string QuoteIdentifier(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

        // 命令经 sh -c "..." 执行，只用单引号
        private static string ShellQuote(string value) => "'" + value.Replace("'", "'\\''") + "'";
    }
}
