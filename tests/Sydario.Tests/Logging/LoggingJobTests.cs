/*
 * Runs Sydario.Logging end to end against a live PostgreSQL logs table. One fact logs through
 * LogManager to both a file consumer and the PostgreSQL transport. Another writes a batch straight
 * to the transport and queries it back, and a third checks retention cleanup. Each fact uses a
 * fresh module name from UniqueModule to tell its rows apart, and its finally block deletes those
 * rows, and the log file, even when an assertion fails.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Sydario.Logging;
using Sydario.Logging.Consumers.FileLog;
using Sydario.Logging.Handlers;
using Sydario.Logging.Models;
using Sydario.Logging.Services;
using Sydario.Logging.Transports;
using Xunit;

namespace Sydario.Tests.Logging;

/// <summary>
/// The three jobs of Sydario.Logging, run against the real PostgreSQL on 127.0.0.1:5432.
/// Each test writes under its own module name and deletes its rows afterwards.
/// </summary>
public class LoggingJobTests
{
    /// <summary>
    /// Shared by the transport, the query and cleanup services, and the direct delete below.
    /// </summary>
    private const string ConnectionString = "Host=127.0.0.1;Port=5432;Database=sydario;Username=sydario;Password=change-me";

    /// <summary>
    /// The GUID in N format makes every module name unique and free of hyphens after the prefix.
    /// </summary>
    private static string UniqueModule() => "test-logging-" + Guid.NewGuid().ToString("N");

    private static async Task DeleteModuleRows(string module)
    {
        await using var connection = new Npgsql.NpgsqlConnection(ConnectionString);
        // Removes only the rows of the given module, using Dapper over a fresh connection.
        await Dapper.SqlMapper.ExecuteAsync(connection, "DELETE FROM logs WHERE module = @module", new { module });
    }

    [Fact]
    public async Task Entry_logged_through_LogManager_reaches_file_consumer_and_logs_table_above_transport_minimum()
    {
        var module = UniqueModule();
        // The log file is named after the module, so each fact writes to a file of its own.
        var file = Path.Combine(Path.GetTempPath(), module + ".log");
        try
        {
            // The global minimum is Debug while the PostgreSQL transport takes only Info and
            // above. Turning off asynchronous processing keeps the checks from depending on a
            // background queue.
            LogManager.Initialize(new LoggingConfiguration
            {
                GlobalMinimumLevel = LogLevel.Debug,
                EnableAsyncProcessing = false,
                Transports = new List<TransportConfiguration>
                {
                    new() { Type = "PostgreSQL", MinimumLevel = LogLevel.Info, ConnectionString = ConnectionString }
                }
            });
            // The cast gives access to AddTransport and SetModule, which the interface does not
            // expose.
            var logging = (LoggingService)LogManager.Instance;
            // The file handler also has an Info minimum, so the Debug entry must reach neither
            // sink.
            var fileHandler = new GenericLogTransportHandler { MinimumLevel = LogLevel.Info };
            var consumer = new FileLogConsumer(file);
            fileHandler.RegisterConsumer(consumer);
            logging.AddTransport(fileHandler);
            // Every entry after this carries the module, which is how the query and the delete
            // find them.
            logging.SetModule(module);
            logging.LogDebug("below the transport minimum");
            // Placeholders are filled by position: Name becomes pg and Port becomes 5432.
            logging.LogInfo("容器 {Name} 已启动, 端口 {Port}", "pg", 5432);
            // Flush pushes buffered entries to the consumer before its history is read.
            fileHandler.Flush();
            // The history reads the current log file, before any rotation.
            Assert.Contains(consumer.GetLogHistory(), e => e.Level == LogLevel.Info && e.Message.EndsWith("容器 pg 已启动, 端口 5432"));
            // The service is disposed before the database and the file are read.
            logging.Dispose();

            var rows = await new LogQueryService(ConnectionString).QueryLogsAsync(module: module);
            // Single also proves that the Debug entry was not stored.
            var row = Assert.Single(rows);
            Assert.Equal("容器 pg 已启动, 端口 5432", row.Message);
            // The file must hold the Info entry but not the Debug one.
            var text = File.ReadAllText(file);
            Assert.Contains("容器 pg 已启动, 端口 5432", text);
            Assert.DoesNotContain("below the transport minimum", text);
        }
        finally
        {
            await DeleteModuleRows(module);
            File.Delete(file);
        }
    }

    [Fact]
    public async Task LogQueryService_finds_entry_by_level_and_text()
    {
        var module = UniqueModule();
        // The Debug minimum lets both entries of the batch be stored.
        var transport = new PostgreSQLLogTransport(ConnectionString) { MinimumLevel = LogLevel.Debug };
        try
        {
            transport.TransportBatch(new[]
            {
                new LogEntry { Level = LogLevel.Info, Module = module, Message = "routine tick" },
                new LogEntry { Level = LogLevel.Error, Module = module, Message = "disk full on /data", Exception = new IOException("no space") }
            });

            // Filtering by Error level and by module leaves only the second entry.
            var errors = await new LogQueryService(ConnectionString).QueryLogsAsync(level: "Error", module: module);

            var row = Assert.Single(errors);
            Assert.Contains("disk full", row.Message);
            // The exception's message is stored in a column of its own.
            Assert.Equal("no space", row.Exception_Message);
        }
        finally
        {
            await DeleteModuleRows(module);
        }
    }

    [Fact]
    public async Task LogCleanupService_removes_entries_older_than_retention_and_keeps_newer()
    {
        var module = UniqueModule();
        var transport = new PostgreSQLLogTransport(ConnectionString);
        var query = new LogQueryService(ConnectionString);
        try
        {
            // With 15-day retention, this 20-day-old entry is old enough to be removed, while the
            // 10-day-old one below is not.
            transport.Transport(new LogEntry { Level = LogLevel.Info, Module = module, Message = "old", Timestamp = DateTime.Now.AddDays(-20) });
            transport.Transport(new LogEntry { Level = LogLevel.Info, Module = module, Message = "new", Timestamp = DateTime.Now.AddDays(-10) });
            var cleanup = new LogCleanupService(query, NullLogger<LogCleanupService>.Instance);

            var deleted = await cleanup.TriggerCleanupAsync(); // default retention: 15 days

            // Cleanup has no module filter, so old rows from elsewhere in the table may add to the
            // count, and only a lower bound is asserted.
            Assert.True(deleted >= 1);
            var left = await query.QueryLogsAsync(module: module);
            Assert.Equal("new", Assert.Single(left).Message);
        }
        finally
        {
            await DeleteModuleRows(module);
        }
    }
}
