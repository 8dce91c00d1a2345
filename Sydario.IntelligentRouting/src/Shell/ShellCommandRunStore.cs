/*
 * Stores and reads shell command run records in a PostgreSQL table through an injected database
 * service. Insert and update both build their SQL parameters with ToParams. The two reads turn
 * each returned row into a record with Map and a set of tolerant conversion helpers. Writes let
 * database exceptions reach the caller. Reads catch any exception, log a warning and return null
 * or an empty list instead.
 */
using Sydario.PostgreSQL;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Shell;

public sealed class ShellCommandRunStore : IShellCommandRunStore
{
    /// <summary>
    /// Database name passed as the first argument on every call to the service.
    /// </summary>
    private const string Database = "sydario";

    private readonly IPostgreSQLService _pg;
    private readonly IWslContainerdLogger _logger;

    /// <summary>
    /// Both dependencies are required; a null argument throws at construction instead of failing
    /// later on first use.
    /// </summary>
    public ShellCommandRunStore(IPostgreSQLService pg, IWslContainerdLogger logger)
    {
        _pg = pg ?? throw new ArgumentNullException(nameof(pg));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task InsertAsync(ShellCommandRunRecord run, CancellationToken cancellationToken = default)
    {
        // Writes every column, including created_at. Metadata arrives as text and is cast to JSONB
        // inside the statement. ToParams guarantees that text is at least an empty JSON object.
        await _pg.ExecuteNonQueryAsync(
            Database,
            @"
            INSERT INTO shell_command_runs (
                id, user_id, command, args, cwd, exit_code, status, risk_level, trigger_source,
                stdout, stderr, stdout_truncated, stderr_truncated, full_log_path, duration_ms,
                confirmed_by_user, error_message, created_at, started_at, completed_at, metadata)
            VALUES (
                @Id, @UserId, @Command, @Args, @Cwd, @ExitCode, @Status, @RiskLevel, @TriggerSource,
                @Stdout, @Stderr, @StdoutTruncated, @StderrTruncated, @FullLogPath, @DurationMs,
                @ConfirmedByUser, @ErrorMessage, @CreatedAt, @StartedAt, @CompletedAt,
                CAST(@Metadata AS JSONB));",
            ToParams(run));
    }

    public async Task UpdateAsync(ShellCommandRunRecord run, CancellationToken cancellationToken = default)
    {
        // Overwrites all mutable columns of the row whose id matches. id, user_id and created_at
        // are left untouched. If no row has that id, the statement matches nothing.
        await _pg.ExecuteNonQueryAsync(
            Database,
            @"
            UPDATE shell_command_runs SET
                command = @Command,
                args = @Args,
                cwd = @Cwd,
                exit_code = @ExitCode,
                status = @Status,
                risk_level = @RiskLevel,
                trigger_source = @TriggerSource,
                stdout = @Stdout,
                stderr = @Stderr,
                stdout_truncated = @StdoutTruncated,
                stderr_truncated = @StderrTruncated,
                full_log_path = @FullLogPath,
                duration_ms = @DurationMs,
                confirmed_by_user = @ConfirmedByUser,
                error_message = @ErrorMessage,
                started_at = @StartedAt,
                completed_at = @CompletedAt,
                metadata = CAST(@Metadata AS JSONB)
            WHERE id = @Id;",
            ToParams(run));
    }

    public async Task<ShellCommandRunRecord?> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        try
        {
            var rows = await _pg.ExecuteQueryAsync<dynamic>(
                Database,
                @"
                SELECT id, user_id, command, args, cwd, exit_code, status, risk_level, trigger_source,
                       stdout, stderr, stdout_truncated, stderr_truncated, full_log_path, duration_ms,
                       confirmed_by_user, error_message, created_at, started_at, completed_at, metadata
                FROM shell_command_runs
                WHERE id = @Id
                LIMIT 1;",
                new { Id = id });

            // FirstOrDefault yields null when the query returned no row, so a missing id and a
            // read failure both produce null.
            return rows.Select(Map).FirstOrDefault();
        }
        catch (Exception ex)
        {
            // Only the exception message is logged. The caller just sees null.
            _logger.LogWarning("读取 shell_command_runs 失败: {Error}", ex.Message);
            return null;
        }
    }

    public async Task<IReadOnlyList<ShellCommandRunRecord>> ListByUserAsync(
        string userId,
        int limit = 50,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The requested limit is clamped to 1..500 before it reaches SQL, so 0 becomes 1 and
            // 1000 becomes 500. Results come newest first by created_at.
            var rows = await _pg.ExecuteQueryAsync<dynamic>(
                Database,
                @"
                SELECT id, user_id, command, args, cwd, exit_code, status, risk_level, trigger_source,
                       stdout, stderr, stdout_truncated, stderr_truncated, full_log_path, duration_ms,
                       confirmed_by_user, error_message, created_at, started_at, completed_at, metadata
                FROM shell_command_runs
                WHERE user_id = @UserId
                ORDER BY created_at DESC
                LIMIT @Limit;",
                new { UserId = userId, Limit = Math.Clamp(limit, 1, 500) });

            return rows.Select(Map).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning("列出 shell_command_runs 失败: {Error}", ex.Message);
            // On failure callers get an empty list, the same as a user with no runs.
            return Array.Empty<ShellCommandRunRecord>();
        }
    }

    /// <summary>
    /// Builds an anonymous object whose property names match the @ placeholders in both statements.
    /// Renaming a record member therefore breaks the SQL binding. A null, empty or whitespace
    /// MetadataJson is sent as "{}", so the column is stored as an empty JSON object.
    /// </summary>
    private static object ToParams(ShellCommandRunRecord run)
    {
        return new
        {
            run.Id,
            run.UserId,
            run.Command,
            run.Args,
            run.Cwd,
            run.ExitCode,
            run.Status,
            run.RiskLevel,
            run.TriggerSource,
            run.Stdout,
            run.Stderr,
            run.StdoutTruncated,
            run.StderrTruncated,
            run.FullLogPath,
            run.DurationMs,
            run.ConfirmedByUser,
            run.ErrorMessage,
            run.CreatedAt,
            run.StartedAt,
            run.CompletedAt,
            Metadata = string.IsNullOrWhiteSpace(run.MetadataJson) ? "{}" : run.MetadataJson
        };
    }

    /// <summary>
    /// Each field first tries the snake_case column name and falls back to the PascalCase name when
    /// that yields null. A database NULL in the snake_case column also triggers the fallback. The
    /// helper functions below then coerce each value to the record's type.
    /// </summary>
    private static ShellCommandRunRecord Map(dynamic row)
    {
        return new ShellCommandRunRecord
        {
            Id = GetGuid(row.id ?? row.Id),
            UserId = GetString(row.user_id ?? row.UserId),
            Command = GetString(row.command ?? row.Command),
            Args = GetNullableString(row.args ?? row.Args),
            Cwd = GetNullableString(row.cwd ?? row.Cwd),
            ExitCode = GetNullableInt(row.exit_code ?? row.ExitCode),
            Status = GetString(row.status ?? row.Status),
            RiskLevel = GetNullableString(row.risk_level ?? row.RiskLevel),
            TriggerSource = GetNullableString(row.trigger_source ?? row.TriggerSource),
            Stdout = GetNullableString(row.stdout ?? row.Stdout),
            Stderr = GetNullableString(row.stderr ?? row.Stderr),
            StdoutTruncated = GetBool(row.stdout_truncated ?? row.StdoutTruncated),
            StderrTruncated = GetBool(row.stderr_truncated ?? row.StderrTruncated),
            FullLogPath = GetNullableString(row.full_log_path ?? row.FullLogPath),
            DurationMs = GetNullableInt(row.duration_ms ?? row.DurationMs),
            ConfirmedByUser = GetBool(row.confirmed_by_user ?? row.ConfirmedByUser),
            ErrorMessage = GetNullableString(row.error_message ?? row.ErrorMessage),
            CreatedAt = GetDateTime(row.created_at ?? row.CreatedAt),
            StartedAt = GetNullableDateTime(row.started_at ?? row.StartedAt),
            CompletedAt = GetNullableDateTime(row.completed_at ?? row.CompletedAt),
            MetadataJson = GetMetadataJson(row.metadata ?? row.Metadata)
        };
    }

    /// <summary>
    /// A Guid is taken as is, otherwise its text is parsed. Unparseable or null input becomes
    /// Guid.Empty rather than throwing.
    /// </summary>
    private static Guid GetGuid(object? value)
        => value is Guid g ? g : (Guid.TryParse(value?.ToString(), out var parsed) ? parsed : Guid.Empty);

    /// <summary>
    /// Null maps to an empty string, so required text fields are never null.
    /// </summary>
    private static string GetString(object? value) => value?.ToString() ?? string.Empty;

    private static string? GetNullableString(object? value)
        => value is null || value is DBNull ? null : value.ToString();

    /// <summary>
    /// Accepts int directly and narrows long by cast. Any other type goes through its text form, so
    /// a decimal 42 becomes "42" and then 42, while "4.5" gives null.
    /// </summary>
    private static int? GetNullableInt(object? value)
    {
        if (value is null || value is DBNull) return null;
        if (value is int i) return i;
        if (value is long l) return (int)l;
        return int.TryParse(value.ToString(), out var parsed) ? parsed : null;
    }

    /// <summary>
    /// A bool is used directly. Otherwise the result is true only for text "true" in any case or
    /// "1", so a numeric 1 gives true and null or DBNull gives false.
    /// </summary>
    private static bool GetBool(object? value)
        => value is bool b ? b : value is not null && !(value is DBNull)
            && (string.Equals(value.ToString(), "true", StringComparison.OrdinalIgnoreCase) || value.ToString() == "1");

    /// <summary>
    /// A DateTime is relabeled as UTC without shifting its clock value. Any other value, including
    /// null, falls back to the current UTC time.
    /// </summary>
    private static DateTime GetDateTime(object? value)
        => value is DateTime dt ? DateTime.SpecifyKind(dt, DateTimeKind.Utc) : DateTime.UtcNow;

    /// <summary>
    /// Like GetDateTime, but a null, DBNull or any non-DateTime value gives null instead of the
    /// current time.
    /// </summary>
    private static DateTime? GetNullableDateTime(object? value)
        => value is null || value is DBNull ? null : value is DateTime dt ? DateTime.SpecifyKind(dt, DateTimeKind.Utc) : null;

    /// <summary>
    /// Returns the JSONB value's text form. Null stays null here, unlike the "{}" substituted when
    /// writing.
    /// </summary>
    private static string? GetMetadataJson(object? value)
        => value is null || value is DBNull ? null : value.ToString();
}
