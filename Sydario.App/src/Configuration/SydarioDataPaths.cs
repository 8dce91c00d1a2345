/*
 * Resolves a fixed set of named directories from config\data-paths.json beside the exe and creates
 * them on disk. The JSON holds an optional data root plus optional per-directory overrides.
 * RecomputeUnlocked turns these into absolute paths, and each path defaults to a fixed subfolder
 * of the data root. LoadOrCreateStore reads the file, or writes a default one on first run.
 * ApplyDataRoot changes the root under _gate, then persists, recomputes and creates folders before
 * raising Changed. Reload re-reads the file and raises Changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sydario.App.Configuration;

/// <summary>
/// 默认在 exe 旁的 data 目录，随 <see cref="AppContext.BaseDirectory"/> 固定；
/// 可通过 config\data-paths.json 将数据根等迁移到其他路径。
/// </summary>
public sealed class SydarioDataPaths : ISydarioDataPaths
{
    /// <summary>
    /// Keys are camelCase (dataRoot, postgresDir and so on) for both reading and writing, and null
    /// overrides are omitted, so a default file contains only dataRoot.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// config\data-paths.json（相对 exe 目录）
    /// </summary>
    private sealed class SydarioDataPathsStore
    {
        /// <summary>
        /// Each property is an optional override; null or whitespace makes that directory fall back
        /// to its default under the data root.
        /// </summary>
        public string? DataRoot { get; set; }
        public string? PostgresDir { get; set; }
        public string? MilvusDir { get; set; }
        public string? EtcdDir { get; set; }
        public string? MinioDir { get; set; }
        public string? ModelsDir { get; set; }
        public string? KnowledgeBlobsDir { get; set; }
        public string? AttachedDir { get; set; }
        public string? TrainingModelsDir { get; set; }
        public string? TrainingAdaptersDir { get; set; }
        public string? TrainingExportsDir { get; set; }
        public string? RuntimeWslDir { get; set; }
        public string? TempDir { get; set; }
        public string? ShellLogsDir { get; set; }
    }

    /// <summary>
    /// Replaced whole by LoadOrCreateStore and edited by ApplyDataRoot; the public path properties
    /// are derived from it by RecomputeUnlocked.
    /// </summary>
    private SydarioDataPathsStore _store;
    private readonly object _gate = new();

    /// <summary>Data 根目录</summary>
    public string DataRoot { get; private set; } = string.Empty;

    /// <summary>config 目录（存放 data-paths.json）</summary>
    public string ConfigDir { get; private set; } = string.Empty;

    /// <inheritdoc />
    public string PostgresDir { get; private set; } = string.Empty;

    /// <inheritdoc />
    public string MilvusDir { get; private set; } = string.Empty;

    /// <inheritdoc />
    public string EtcdDir { get; private set; } = string.Empty;

    /// <inheritdoc />
    public string MinioDir { get; private set; } = string.Empty;

    /// <inheritdoc />
    public string ModelsDir { get; private set; } = string.Empty;

    /// <inheritdoc />
    public string KnowledgeBlobsDir { get; private set; } = string.Empty;

    /// <inheritdoc />
    public string AttachedDir { get; private set; } = string.Empty;

    /// <inheritdoc />
    public string TrainingModelsDir { get; private set; } = string.Empty;

    /// <inheritdoc />
    public string TrainingAdaptersDir { get; private set; } = string.Empty;

    /// <inheritdoc />
    public string TrainingExportsDir { get; private set; } = string.Empty;

    /// <inheritdoc />
    public string RuntimeWslDir { get; private set; } = string.Empty;

    /// <inheritdoc />
    public string TempDir { get; private set; } = string.Empty;

    /// <inheritdoc />
    public string ShellLogsDir { get; private set; } = string.Empty;

    /// <summary>
    /// 从 EXE 同级 config\data-paths.json 加载，并确保相关目录存在。
    /// </summary>
    public SydarioDataPaths()
    {
        // LoadOrCreateStore has already assigned _store and recomputed the paths itself, so this
        // assignment stores the same instance.
        _store = LoadOrCreateStore();
        EnsureDirectories();
    }

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public void EnsureDirectories()
    {
        lock (_gate)
        {
            // A failure is swallowed for each directory separately, unlike
            // EnsureDirectoriesUnlocked, which stops at the first exception.
            foreach (var d in EnumerateManagedDirs())
            {
                try
                {
                    Directory.CreateDirectory(d);
                }
                catch
                {
                    // 单目录失败不打断其它路径的创建
                }
            }
        }
    }

    /// <inheritdoc />
    public void ApplyDataRoot(string newDataRoot)
    {
        if (string.IsNullOrWhiteSpace(newDataRoot))
        {
            throw new ArgumentException("数据根不能为空", nameof(newDataRoot));
        }

        // Trimmed and made absolute against the process working directory, so " data2 " becomes
        // <cwd>\data2. Only DataRoot changes: directories with an override keep their explicit
        // path, and the rest move under the new root.
        var full = Path.GetFullPath(newDataRoot.Trim());

        lock (_gate)
        {
            // The file is written before the paths are recomputed and the folders created. If the
            // write throws, _store already holds the new root while the path properties keep their
            // old values. If folder creation throws, the new root is already persisted. In both
            // cases Changed is not raised.
            _store.DataRoot = full;
            PersistUnlocked();
            RecomputeUnlocked();
            EnsureDirectoriesUnlocked();
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public void Reload()
    {
        lock (_gate)
        {
            // Re-reading also recomputes every path property; unlike ApplyDataRoot, no directories
            // are created here.
            _store = LoadOrCreateStore();
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    private IEnumerable<string> EnumerateManagedDirs()
    {
        yield return ConfigDir;
        yield return DataRoot;
        yield return PostgresDir;
        yield return MilvusDir;
        yield return EtcdDir;
        yield return MinioDir;
        yield return ModelsDir;
        yield return KnowledgeBlobsDir;
        yield return AttachedDir;
        yield return TrainingModelsDir;
        yield return TrainingAdaptersDir;
        yield return TrainingExportsDir;
        yield return RuntimeWslDir;
        yield return TempDir;
        yield return ShellLogsDir;
    }

    private void EnsureDirectoriesUnlocked()
    {
        foreach (var d in EnumerateManagedDirs())
        {
            // Exceptions reach the caller, ApplyDataRoot, and the directories after the failing
            // one in the list are skipped.
            Directory.CreateDirectory(d);
        }
    }

    /// <summary>
    /// Always beside the exe; SYDARIO_CONFIG_DIR, used by the debug switch store, is not consulted
    /// for this file.
    /// </summary>
    private static string GetExeConfigDir()
        => Path.Combine(AppContext.BaseDirectory, "config");

    private static string GetStoreFilePath()
        => Path.Combine(GetExeConfigDir(), "data-paths.json");

    private SydarioDataPathsStore LoadOrCreateStore()
    {
        // The config folder is created before the existence check, so the first-run write below
        // has a folder to write into.
        Directory.CreateDirectory(GetExeConfigDir());
        var path = GetStoreFilePath();
        SydarioDataPathsStore storeLocal;

        if (File.Exists(path))
        {
            try
            {
                var json = File.ReadAllText(path);
                // JSON null, unreadable content or malformed content falls back to the default
                // store. That default is not written back, so the bad file stays on disk.
                storeLocal = JsonSerializer.Deserialize<SydarioDataPathsStore>(json, JsonOptions)
                             ?? CreateDefaultStore();
            }
            catch
            {
                storeLocal = CreateDefaultStore();
            }
        }
        else
        {
            storeLocal = CreateDefaultStore();
            // _store must be set and the paths recomputed before PersistUnlocked, which reads
            // ConfigDir and serializes _store.
            _store = storeLocal;
            RecomputeUnlocked();
            try
            {
                PersistUnlocked();
            }
            catch
            {
                // 只读或拒绝写入时不阻塞应用启动
            }

            return storeLocal;
        }

        _store = storeLocal;
        RecomputeUnlocked();
        return storeLocal;
    }

    private static SydarioDataPathsStore CreateDefaultStore()
        => new()
        {
            DataRoot = Path.Combine(AppContext.BaseDirectory, "data"),
        };

    private void RecomputeUnlocked()
    {
        ConfigDir = GetExeConfigDir();

        // Example: an empty or whitespace dataRoot gives <exe>\data, while D:\Store gives
        // D:\Store.
        DataRoot = string.IsNullOrWhiteSpace(_store.DataRoot)
            ? Path.Combine(AppContext.BaseDirectory, "data")
            : Path.GetFullPath(_store.DataRoot);

        PostgresDir = Resolve(DataRoot, _store.PostgresDir, "postgres");
        MilvusDir = Resolve(DataRoot, _store.MilvusDir, "milvus");
        EtcdDir = Resolve(DataRoot, _store.EtcdDir, "etcd");
        MinioDir = Resolve(DataRoot, _store.MinioDir, "minio");
        ModelsDir = Resolve(DataRoot, _store.ModelsDir, "models");
        KnowledgeBlobsDir = Resolve(DataRoot, _store.KnowledgeBlobsDir, Path.Combine("knowledge", "blobs"));
        AttachedDir = Resolve(DataRoot, _store.AttachedDir, "attached");
        TrainingModelsDir = Resolve(DataRoot, _store.TrainingModelsDir, Path.Combine("training", "models"));
        TrainingAdaptersDir = Resolve(DataRoot, _store.TrainingAdaptersDir, Path.Combine("training", "adapters"));
        TrainingExportsDir = Resolve(DataRoot, _store.TrainingExportsDir, Path.Combine("training", "exports"));

        // Example: with DataRoot C:\App\data this resolves to
        // C:\App\data\runtime\wsl2\Sydario-Container-Runtime.
        var runtimeLeaf = Path.Combine("runtime", "wsl2", "Sydario-Container-Runtime");
        RuntimeWslDir = Resolve(DataRoot, _store.RuntimeWslDir, runtimeLeaf);
        TempDir = Resolve(DataRoot, _store.TempDir, "temp");
        ShellLogsDir = Resolve(DataRoot, _store.ShellLogsDir, Path.Combine("logs", "shell"));
    }

    private static string Resolve(string dataRoot, string? overridePath, string relativeUnderData)
    {
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            // A relative override is resolved against the process working directory, not against
            // the data root.
            return Path.GetFullPath(overridePath);
        }

        return Path.GetFullPath(Path.Combine(dataRoot, relativeUnderData));
    }

    private void PersistUnlocked()
    {
        Directory.CreateDirectory(ConfigDir);
        var path = GetStoreFilePath();
        // The JSON is written in full to a .tmp file beside the target and then copied over the
        // real file, so a failed write leaves the previous data-paths.json in place.
        var tmp = path + ".tmp";
        var json = JsonSerializer.Serialize(_store, JsonOptions);
        File.WriteAllText(tmp, json);
        // Write and copy errors reach the caller; LoadOrCreateStore catches them on first run, but
        // ApplyDataRoot does not.
        File.Copy(tmp, path, overwrite: true);
        try
        {
            File.Delete(tmp);
        }
        catch
        {
            // 临时文件删除失败可忽略
        }
    }
}
