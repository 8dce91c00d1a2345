using Sydario.Logging.Interfaces;
using Sydario.Logging.Models;
using Sydario.Logging.Services;
using Sydario.Logging.Transports;

namespace Sydario.Logging;

/// <summary>
/// 全局日志管理器：按 LoggingConfiguration 构建共享的 LoggingService 及其传输器
/// </summary>
public static class LogManager
{
    private static readonly object _lock = new();
    private static LoggingService? _instance;

    /// <summary>
    /// 全局日志服务（未初始化时使用默认配置、无传输器）
    /// </summary>
    public static ILoggingService Instance
    {
        get
        {
            lock (_lock)
            {
                // The first read before Initialize creates a service with default configuration
                // and no transports. It stays usable after Initialize replaces it, but it never
                // gains transports.
                return _instance ??= new LoggingService(new LoggingConfiguration());
            }
        }
    }

    /// <summary>
    /// 按配置创建新的全局日志服务；此前取得的实例保持可用
    /// </summary>
    public static void Initialize(LoggingConfiguration configuration)
    {
        // The transports are built and attached before the swap, so no caller ever gets a service
        // that is only half configured. The lock guards only the reference assignment.
        var service = new LoggingService(configuration);

        foreach (var transportConfig in configuration.Transports.Where(t => t.IsEnabled))
        {
            var transport = CreateTransport(transportConfig);
            if (transport == null)
                continue;

            // The configured level replaces the transport's own Info default.
            transport.MinimumLevel = transportConfig.MinimumLevel;
            service.AddTransport(transport);
        }

        lock (_lock)
        {
            _instance = service;
        }
    }

    /// <summary>
    /// Type: Console；PostgreSQL（或 Database，使用 ConnectionString）。
    /// 未知类型忽略。
    /// </summary>
    private static ILogTransport? CreateTransport(TransportConfiguration config) => config.Type.ToLowerInvariant() switch
    {
        "console" => new ConsoleLogTransport(),
        "postgresql" or "database" => new PostgreSQLLogTransport(config.ConnectionString!),
        _ => null
    };
}
