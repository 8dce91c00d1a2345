/*
 * Supplies the list of ports to forward and the smaller set to probe. Both are rebuilt on each
 * call from the database port read out of the configured connection string. Sharing one source
 * keeps the guard's probing, the runtime monitor and the forwarding maps in agreement.
 */
using Sydario.PostgreSQL;
using WslContainerd.Net.Abstractions;

namespace Sydario.App.Services.HostConnectivity;

/// <summary>本机连通性探测与转发映射单一真相源。</summary>
public sealed class HostPortCatalog
{
    private static readonly System.Text.RegularExpressions.Regex PortRegex =
        new(@"Port\s*=\s*(\d+)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.Compiled);

    private readonly IPostgreSQLService? _postgresql;

    public HostPortCatalog(IPostgreSQLService? postgresql = null)
    {
        _postgresql = postgresql;
    }

    /// <summary>构建标准端口转发映射（PG 使用实际配置端口）。</summary>
    public IReadOnlyList<PortProxyMap> BuildMaps()
    {
        var pgPort = ResolvePostgresPort();
        // Grouping by listen port drops a duplicate when the database port equals a fixed one: a
        // configured 9091 yields a single 9091 map. The result is sorted ascending.
        return new List<PortProxyMap>
        {
            new(pgPort, pgPort),
            new(11434, 11434),
            new(19530, 19530),
            new(9091, 9091),
            new(2379, 2379),
        }
        .GroupBy(m => m.ListenPort)
        .Select(g => g.Last())
        .OrderBy(m => m.ListenPort)
        .ToList();
    }

    /// <summary>启动时重点探测的端口（PG / Ollama / Milvus gRPC）。</summary>
    public IReadOnlyList<int> ProbePorts()
    {
        var pgPort = ResolvePostgresPort();
        // Distinct likewise collapses the list when the database port equals 11434 or 19530.
        return new[] { pgPort, 11434, 19530 }.Distinct().ToList();
    }

    private int ResolvePostgresPort()
    {
        try
        {
            if (_postgresql is null)
                return 5432;
            var conn = _postgresql.GetConnectionString("postgres");
            var m = PortRegex.Match(conn ?? "");
            // Uses the first case-insensitive "Port=" match, with optional spaces:
            // "Host=h;Port=5433" gives 5433. No match, a number that doesn't fit an int or lies
            // outside 1–65535, no service, or any exception falls back to 5432.
            if (m.Success && int.TryParse(m.Groups[1].Value, out var port) && port is > 0 and < 65536)
                return port;
        }
        catch
        {
            // ignore — 使用默认 5432
        }

        return 5432;
    }
}
