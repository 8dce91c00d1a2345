/*
 * Checks the logging rules directly on SafeStringFormatter, LoggingService and LogHistoryManager,
 * without any host: formatting that tolerates malformed templates, filtering by the global minimum
 * level, and JSON export of the history.
 */
using Sydario.Logging.Managers;
using Sydario.Logging.Models;
using Sydario.Logging.Services;
using Sydario.Logging.Utils;
using Xunit;

namespace Sydario.Tests.Logging;

public class LoggingRuleTests
{
    [Theory]
    [InlineData("端口 {0} / {1}", "端口 5432 / pg")]           // positional
    [InlineData("端口 {Port} / {Name}", "端口 5432 / pg")]     // named, taken in order
    [InlineData("{0} {1} {2}", "5432 pg {2}")]                 // too few args: placeholder kept
    [InlineData("value {0:Q}", "value 5432")]                  // bad format specifier
    [InlineData("{{literal}} {0} {", "{literal} 5432 {")]      // escaped and stray braces
    public void SafeStringFormatter_never_throws(string message, string expected)
    {
        // Every case formats with the same two arguments, 5432 and "pg"; named placeholders take
        // them in order, just as positional ones do.
        Assert.Equal(expected, SafeStringFormatter.Format(message, 5432, "pg"));
    }

    [Theory]
    [InlineData(LogLevel.Warning, 2)] // Info and Debug dropped
    [InlineData(LogLevel.Debug, 4)]
    public void LoggingService_drops_entries_below_global_minimum(LogLevel minimum, int kept)
    {
        // Four entries at four levels: a Warning minimum keeps Warning and Error (2), while a
        // Debug minimum keeps all 4.
        using var logging = new LoggingService(new LoggingConfiguration { GlobalMinimumLevel = minimum });
        logging.LogDebug("d");
        logging.LogInfo("i");
        logging.LogWarning("w");
        logging.LogError("e");

        Assert.Equal(kept, logging.GetLogHistory().Count);
    }

    [Fact]
    public void Json_export_writes_thrown_exceptions_and_health_check_fields()
    {
        using var logging = new LoggingService(new LoggingConfiguration { GlobalMinimumLevel = LogLevel.Debug });
        try { throw new InvalidOperationException("disk full"); }
        catch (Exception ex) { logging.LogError(ex, "save failed"); }
        logging.LogHealthCheck("postgres", "tcp", true, TimeSpan.FromMilliseconds(5));
        var file = Path.GetTempFileName();

        // Export reads the service's history, so the caught exception and the health-check entry
        // must both appear in the JSON written to the file.
        Assert.True(new LogHistoryManager(logging).ExportLogs(file, "json"));

        var json = File.ReadAllText(file);
        Assert.Contains("InvalidOperationException: disk full", json);
        Assert.Contains("\"ServiceName\": \"postgres\"", json);
        File.Delete(file);
    }
}
