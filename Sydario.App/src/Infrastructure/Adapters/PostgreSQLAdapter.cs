/*
 * Implements the app's PostgreSQL service interface by forwarding each call to a
 * Sydario.PostgreSQL service passed to the constructor, returning each result unchanged. Two
 * methods reshape the inner status object instead. The status method keeps only its message. The
 * logs method builds a one-line summary from the status's state and message, because the inner
 * service offers no log call. No state is kept beyond the wrapped service reference.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sydario.PostgreSQL;
using Sydario.App.Services;

namespace Sydario.App.Infrastructure.Adapters
{
    /// <summary>
    /// 适配器：将 Sydario.PostgreSQL 的功能适配到 Sydario
    /// </summary>
    public class PostgreSQLAdapter : IPostgresqlService
    {
        private readonly Sydario.PostgreSQL.IPostgreSQLService _postgresqlService;

        public PostgreSQLAdapter(Sydario.PostgreSQL.IPostgreSQLService postgresqlService)
        {
            _postgresqlService = postgresqlService;
        }

        public async Task<bool> IsPostgresqlRunningAsync()
        {
            return await _postgresqlService.IsRunningAsync();
        }

        public async Task<string?> GetPostgresqlVersionAsync()
        {
            return await _postgresqlService.GetVersionAsync();
        }

        public async Task<bool> StartPostgresqlAsync(Action<string>? logCallback = null)
        {
            return await _postgresqlService.StartAsync(logCallback);
        }

        public async Task<bool> StopPostgresqlAsync()
        {
            return await _postgresqlService.StopAsync();
        }

        public async Task<string?> GetPostgresqlStatusAsync()
        {
            var status = await _postgresqlService.GetStatusAsync();
            // As in the logs method below, the status is fetched fresh on every call, and here
            // only its Message is returned.
            return status.Message;
        }

        public async Task<string?> GetPostgresqlLogsAsync()
        {
            // PostgreSQL 没有直接的日志接口，通过状态获取
            var status = await _postgresqlService.GetStatusAsync();
            // The state is formatted with its default string form, so the result looks like
            // "PostgreSQL <state>: <message>" and is a status line, not real log output.
            return $"PostgreSQL {status.State}: {status.Message}";
        }

        public async Task<bool> TestConnectionAsync()
        {
            return await _postgresqlService.TestConnectionAsync();
        }

        public async Task<string?> GetDatabaseInfoAsync()
        {
            return await _postgresqlService.GetServiceInfoAsync();
        }
    }
}
