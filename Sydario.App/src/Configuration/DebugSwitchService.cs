/*
 * Keeps the developer debug switch in a shared DebugSwitchOptions instance and mirrors it to
 * debug-switch.json in the config directory. The constructor loads the file once through
 * LoadAndApply. After that, SetEnabled is the only path in this class that changes the value, and
 * it saves the file and raises Changed. On a production build the switch is forced off, the file
 * is never read or written, and SetEnabled does nothing.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sydario.App.Configuration;

/// <summary>
/// 调试开关服务：持久化到 config\debug-switch.json，供 Shell、WPF 界面与内置服务共享同一语义。
/// </summary>
public sealed class DebugSwitchService : IDebugSwitchService
{
    private readonly DebugSwitchOptions _options;
    private readonly object _gate = new();

    /// <summary>
    /// debug-switch.json 的 JSON 结构。
    /// </summary>
    private sealed class DebugSwitchStoreDto
    {
        /// <summary>
        /// Defaults to true, so a file whose JSON has no Enabled key loads as on.
        /// </summary>
        public bool Enabled { get; set; } = true;
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
    };

    /// <summary>
    /// 使用已绑定的选项实例创建服务，并立即从磁盘加载上次保存的开关状态。
    /// </summary>
    public DebugSwitchService(DebugSwitchOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        LoadAndApply();
    }

    /// <inheritdoc />
    public bool Enabled => _options.Enabled;

    /// <inheritdoc />
    public bool IsMutable => _options.IsMutable;

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public void SetEnabled(bool enabled)
    {
        // Production builds ignore the call entirely, with no write and no Changed event.
        if (!_options.IsMutable)
        {
            return;
        }

        lock (_gate)
        {
            // Setting the value it already has returns early, with no file write and no Changed
            // event.
            if (_options.Enabled == enabled)
            {
                return;
            }

            _options.Enabled = enabled;
            TrySaveUnlocked();
        }

        // Raised after the lock is released, so handlers run without holding _gate, and only when
        // the value actually changed.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void LoadAndApply()
    {
        _options.NormalizeForBuildChannel();
        if (!_options.IsMutable)
        {
            _options.Enabled = false;
            return;
        }

        try
        {
            var path = GetStorePath();
            if (!File.Exists(path))
            {
                // A missing file is created from the current in-memory value, so the first run
                // writes whatever Enabled held before loading.
                TrySaveUnlocked();
                return;
            }

            var json = File.ReadAllText(path);
            var dto = JsonSerializer.Deserialize<DebugSwitchStoreDto>(json);
            // A file holding JSON null deserializes to null and leaves Enabled unchanged.
            if (dto is not null)
            {
                _options.Enabled = dto.Enabled;
            }
        }
        catch
        {
            // 读取失败或文件损坏时回退为开启
            _options.Enabled = true;
        }
    }

    private void TrySaveUnlocked()
    {
        if (!_options.IsMutable)
        {
            return;
        }

        try
        {
            var path = GetStorePath();
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var dto = new DebugSwitchStoreDto { Enabled = _options.Enabled };
            File.WriteAllText(path, JsonSerializer.Serialize(dto, JsonOptions));
        }
        catch
        {
            // 写入失败不影响运行时内存中的开关状态
        }
    }

    /// <summary>
    /// 与 ConfigurationSetupService 一致：优先 SYDARIO_CONFIG_DIR，否则 &lt;exe&gt;\config。
    /// </summary>
    private static string GetStorePath()
    {
        // An empty or whitespace SYDARIO_CONFIG_DIR counts as unset.
        var configDir = Environment.GetEnvironmentVariable("SYDARIO_CONFIG_DIR");
        if (string.IsNullOrWhiteSpace(configDir))
        {
            configDir = Path.Combine(AppContext.BaseDirectory, "config");
        }

        // Created on every lookup, so both load and save see an existing folder; a failure here is
        // caught by the try blocks around both callers.
        Directory.CreateDirectory(configDir);
        return Path.Combine(configDir, "debug-switch.json");
    }
}
