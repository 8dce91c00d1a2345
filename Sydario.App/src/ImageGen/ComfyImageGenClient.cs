using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sydario.App.Configuration;
using Microsoft.Extensions.Logging;
using WslContainerd.Logging.Abstractions;

namespace Sydario.App.ImageGen;

public static class ComfyImageGenClient
{
    public const int DefaultPort = 8188;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(8) };
    private static readonly object StartLock = new();
    private static Process? _started;
    private static HashSet<string>? _nodeTypes;
    private static string? _extraYamlFingerprint;

    public static string BaseUrl => $"http://127.0.0.1:{DefaultPort}";

    public static async Task<bool> IsListeningAsync(CancellationToken ct)
    {
        try
        {
            using var resp = await Http.GetAsync(BaseUrl + "/system_stats", ct).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public static void StopStarted()
    {
        lock (StartLock)
        {
            try
            {
                if (_started is { HasExited: false })
                    _started.Kill(entireProcessTree: true);
            }
            catch { }
            _started = null;
            _nodeTypes = null;
            _extraYamlFingerprint = null;
        }

        // Also kill any other process bound to our port.
        try
        {
            foreach (var pid in FindPidsListeningOnPort(DefaultPort))
            {
                try
                {
                    using var proc = Process.GetProcessById(pid);
                    proc.Kill(entireProcessTree: true);
                }
                catch { }
            }
        }
        catch { }
    }

    private static IEnumerable<int> FindPidsListeningOnPort(int port)
    {
        var pids = new List<int>();
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "netstat",
                Arguments = "-ano -p tcp",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using var proc = Process.Start(psi);
            if (proc == null) return pids;
            var text = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit(3000);
            var needle = $":{port} ";
            foreach (var line in text.Split('\n'))
            {
                if (!line.Contains("LISTENING", StringComparison.OrdinalIgnoreCase)) continue;
                if (!line.Contains(needle, StringComparison.OrdinalIgnoreCase)) continue;
                var cols = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (cols.Length == 0) continue;
                if (int.TryParse(cols[^1], out var pid) && pid > 0)
                    pids.Add(pid);
            }
        }
        catch { }

        return pids.Distinct();
    }

    public static async Task EnsureStartedAsync(
        ISydarioDataPaths paths,
        ILogger? logger,
        IWslContainerdLogger? appLog,
        CancellationToken ct)
    {
        var yamlPath = WriteExtraModelPaths(paths);
        var yamlFp = File.Exists(yamlPath)
            ? File.ReadAllText(yamlPath)
            : "";
        var yamlChanged = !string.Equals(_extraYamlFingerprint, yamlFp, StringComparison.Ordinal);

        if (await IsListeningAsync(ct).ConfigureAwait(false))
        {
            if (!yamlChanged) return;

            // Model path config changed — must restart so ComfyUI relocates on new extra_model_paths.
            logger?.LogInformation("生图引擎模型路径已更新，正在重启以加载权重目录");
            appLog?.LogInformation("[ImageGen] 模型路径已更新，重启生图引擎");
            StopStarted();
            for (var i = 0; i < 20 && await IsListeningAsync(ct).ConfigureAwait(false); i++)
                await Task.Delay(300, ct).ConfigureAwait(false);
            if (await IsListeningAsync(ct).ConfigureAwait(false))
            {
                logger?.LogWarning("8188 仍被占用，沿用已运行的生图引擎（新权重路径可能尚未加载）");
                appLog?.LogWarning("[ImageGen] 8188 仍被占用，沿用已运行引擎");
                _extraYamlFingerprint = yamlFp;
                return;
            }
        }

        var root = ImageGenPaths.RuntimeDir(paths);
        var python = FindUnder(root, "python.exe", "python_embeded", "python_embedded");
        var mainPy = FindUnder(root, "main.py", "ComfyUI");

        lock (StartLock)
        {
            if (_started is { HasExited: false }) return;

            ProcessStartInfo? psi = null;
            if (!string.IsNullOrWhiteSpace(python) && !string.IsNullOrWhiteSpace(mainPy))
            {
                var args = new StringBuilder();
                args.Append("-s \"").Append(mainPy).Append("\" --listen 127.0.0.1 --port ").Append(DefaultPort);
                if (!string.IsNullOrWhiteSpace(yamlPath) && File.Exists(yamlPath))
                    args.Append(" --extra-model-paths-config \"").Append(yamlPath).Append('"');
                psi = new ProcessStartInfo
                {
                    FileName = python,
                    Arguments = args.ToString(),
                    WorkingDirectory = Path.GetDirectoryName(mainPy) ?? root,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
            }
            else
            {
                // Some packs ship a bootstrap script instead of python+main.py.
                var cmd = Directory.Exists(root)
                    ? Directory.EnumerateFiles(root, "sydario-start.cmd", SearchOption.AllDirectories).FirstOrDefault()
                    : null;
                if (!string.IsNullOrWhiteSpace(cmd))
                    psi = new ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = $"/c \"{cmd}\"",
                        WorkingDirectory = Path.GetDirectoryName(cmd) ?? root,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
            }

            if (psi == null)
            {
                return;
            }

            logger?.LogInformation("启动生图引擎: {File} {Args}", psi.FileName, psi.Arguments);
            appLog?.LogInformation("[ImageGen] 启动引擎 {0} {1}", psi.FileName, psi.Arguments);
            try
            {
                _started = Process.Start(psi);
                _extraYamlFingerprint = yamlFp;
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "启动生图引擎失败");
                appLog?.LogError(ex, "[ImageGen] 启动引擎失败");
            }
        }

        for (var i = 0; i < 90; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (await IsListeningAsync(ct).ConfigureAwait(false))
            {
                appLog?.LogInformation("[ImageGen] 生图引擎已监听 {0}", BaseUrl);
                return;
            }
            await Task.Delay(500, ct).ConfigureAwait(false);
        }

        appLog?.LogError("[ImageGen] 等待引擎启动超时 ({0})", BaseUrl);
    }

    public static async Task<string> RunWorkflowAsync(
        ISydarioDataPaths paths,
        ImageGenJob job,
        ILogger? logger,
        IWslContainerdLogger? appLog,
        CancellationToken ct)
    {
        var modelDir = ImageGenPaths.ResolveModelDir(paths, job.Request.ModelId);
        if (string.IsNullOrWhiteSpace(modelDir))
            throw new InvalidOperationException("未找到已绑定的生图权重目录。");

        var weights = ComfyWorkflowBuilder.Resolve(modelDir);
        appLog?.LogInformation(
            "[ImageGen] 权重 unet={0}({1}) clip={2}({3}) vae={4} mmproj={5}",
            weights.UnetName,
            weights.UnetGguf ? "gguf" : "safe",
            weights.ClipName,
            weights.ClipGguf ? "gguf" : "safe",
            weights.VaeName,
            string.IsNullOrWhiteSpace(weights.MmprojName) ? "(none)" : weights.MmprojName);

        if (job.Kind == ImageGenJobKind.Edit && weights.ClipGguf &&
            string.IsNullOrWhiteSpace(weights.MmprojName))
        {
            throw new InvalidOperationException(
                "图片编辑需要与 GGUF 文本编码器同目录的 mmproj（视觉投影）权重，当前未找到。请重新下载「图片编辑」模型包。");
        }

        var nodes = await GetNodeTypesAsync(ct).ConfigureAwait(false);
        appLog?.LogDebug("[ImageGen] Comfy 节点数={0} has UnetLoaderGGUF={1}", nodes.Count, nodes.Contains("UnetLoaderGGUF"));

        var uploaded = new List<string>();
        string? localEditSource = null;
        if (job.Kind == ImageGenJobKind.Edit)
        {
            foreach (var src in job.Request.SourceImagePaths.Take(4))
            {
                if (!File.Exists(src)) continue;
                localEditSource ??= src;
                uploaded.Add(await UploadImageAsync(src, ct).ConfigureAwait(false));
            }
        }

        var prompt = ComfyWorkflowBuilder.Build(
            job,
            weights,
            nodes,
            job.Request.UseLightning ? ImageGenPaths.FindLightningLoraFileName(paths) : null,
            uploadedEditImages: uploaded,
            localEditSourcePath: localEditSource);

        if (job.Kind == ImageGenJobKind.Edit)
        {
            var (ew, eh) = ComfyWorkflowBuilder.SizeForEditSource(localEditSource, job.Request.AspectRatio);
            var latentClass = prompt.TryGetPropertyValue("111", out var n) && n is JsonObject loader
                ? (loader["class_type"] as JsonValue)?.ToString() ?? "?"
                : "?";
            appLog?.LogInformation(
                "[ImageGen] 编辑图 workflow latent={0}x{1} encode={2} image={3}",
                ew,
                eh,
                latentClass,
                uploaded.FirstOrDefault() ?? "-");
        }

        var payload = JsonSerializer.Serialize(new
        {
            prompt,
            client_id = "sydario-" + job.Id.ToString("N")
        });

        using var content = new StringContent(payload, Encoding.UTF8, "application/json");
        using var resp = await Http.PostAsync(BaseUrl + "/prompt", content, ct).ConfigureAwait(false);
        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            appLog?.LogError("[ImageGen] /prompt 失败 {0}: {1}", (int)resp.StatusCode, Trunc(body, 300));
            throw new InvalidOperationException($"Comfy /prompt 失败 {(int)resp.StatusCode}: {Trunc(body, 400)}");
        }

        using var queued = JsonDocument.Parse(body);
        string? promptId = null;
        if (queued.RootElement.TryGetProperty("prompt_id", out var pid))
            promptId = pid.GetString();
        if (string.IsNullOrWhiteSpace(promptId))
            throw new InvalidOperationException("Comfy 未返回 prompt_id。");

        appLog?.LogInformation("[ImageGen] Comfy prompt_id={0}", promptId);

        var maxWait = job.Kind == ImageGenJobKind.Edit ? 900 : 600;
        for (var i = 0; i < maxWait; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (job.Status == ImageGenJobStatus.Cancelled)
                throw new OperationCanceledException();

            job.ProgressPct = Math.Min(90, 25 + i / 2);
            job.Stage = "生图引擎推理中";

            using var hist = await Http.GetAsync(BaseUrl + "/history/" + promptId, ct).ConfigureAwait(false);
            if (hist.IsSuccessStatusCode)
            {
                var json = await hist.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (TryGetHistoryFailure(json, promptId, out var err))
                {
                    appLog?.LogError("[ImageGen] Comfy 执行失败 prompt_id={0}: {1}", promptId, err);
                    throw new InvalidOperationException("生图引擎执行失败: " + Trunc(err, 300));
                }

                var saved = TryCopyOutputs(json, paths, job.Id, logger);
                if (saved.Count > 0)
                {
                    appLog?.LogInformation("[ImageGen] 输出已落盘 {0}", saved[0]);
                    return saved[0];
                }

                if (IsHistoryCompleted(json, promptId))
                {
                    appLog?.LogError("[ImageGen] Comfy 已完成但无输出图 prompt_id={0}", promptId);
                    throw new InvalidOperationException("生图引擎已完成但没有输出图片。请检查编辑工作流或显存。");
                }
            }

            if (i > 0 && i % 15 == 0)
            {
                appLog?.LogDebug("[ImageGen] 仍在等待推理 prompt_id={0} t={1}s", promptId, i);
            }

            await Task.Delay(1000, ct).ConfigureAwait(false);
        }

        throw new TimeoutException("等待生图引擎完成超时。");
    }

    private static bool IsHistoryCompleted(string historyJson, string promptId)
    {
        try
        {
            using var doc = JsonDocument.Parse(historyJson);
            if (!TryGetPromptEntry(doc.RootElement, promptId, out var entry)) return false;
            if (!entry.TryGetProperty("status", out var status)) return false;
            if (status.TryGetProperty("completed", out var comp) && comp.ValueKind == JsonValueKind.True)
                return true;
            if (status.TryGetProperty("status_str", out var str))
            {
                var s = str.GetString() ?? "";
                return s.Equals("success", StringComparison.OrdinalIgnoreCase)
                    || s.Equals("error", StringComparison.OrdinalIgnoreCase);
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Comfy records failures inside /history (not as HTTP errors). Return detail for logs + UI.
    /// </summary>
    private static bool TryGetHistoryFailure(string historyJson, string promptId, out string error)
    {
        error = "";
        try
        {
            using var doc = JsonDocument.Parse(historyJson);
            if (!TryGetPromptEntry(doc.RootElement, promptId, out var entry)) return false;
            if (!entry.TryGetProperty("status", out var status)) return false;

            var statusStr = status.TryGetProperty("status_str", out var ss) ? ss.GetString() : null;
            if (!string.Equals(statusStr, "error", StringComparison.OrdinalIgnoreCase)) return false;

            if (status.TryGetProperty("messages", out var messages) && messages.ValueKind == JsonValueKind.Array)
            {
                foreach (var m in messages.EnumerateArray())
                {
                    if (m.ValueKind != JsonValueKind.Array || m.GetArrayLength() < 2) continue;
                    var kind = m[0].GetString() ?? "";
                    if (!kind.Contains("error", StringComparison.OrdinalIgnoreCase)) continue;
                    error = m[1].ToString();
                    return true;
                }
            }

            error = statusStr ?? "error";
            return true;
        }
        catch { return false; }
    }

    private static bool TryGetPromptEntry(JsonElement root, string promptId, out JsonElement entry)
    {
        if (!string.IsNullOrWhiteSpace(promptId) && root.TryGetProperty(promptId, out entry))
            return true;
        foreach (var prop in root.EnumerateObject())
        {
            entry = prop.Value;
            return true;
        }

        entry = default;
        return false;
    }

    /// <summary>Single models root + per-pack entries in extra_model_paths.yaml.</summary>
    public static string WriteExtraModelPaths(ISydarioDataPaths paths)
    {
        var root = ImageGenPaths.RuntimeDir(paths);
        Directory.CreateDirectory(root);
        var yamlPath = Path.Combine(root, "sydario-extra-model-paths.yaml");

        var sb = new StringBuilder();
        sb.AppendLine("# Generated by Sydario. Do not edit.");

        var modelsRoot = ImageGenPaths.Root(paths);
        if (Directory.Exists(modelsRoot))
        {
            foreach (var packDir in Directory.GetDirectories(modelsRoot))
            {
                var packName = Path.GetFileName(packDir);
                if (packName.Equals("loras", StringComparison.OrdinalIgnoreCase))
                    continue;
                var key = "sydario_" + SanitizeYamlKey(packName);
                sb.AppendLine(key + ":");
                sb.AppendLine("  base_path: " + YamlQuote(packDir));
                sb.AppendLine("  unet: diffusion_models");
                sb.AppendLine("  diffusion_models: diffusion_models");
                sb.AppendLine("  clip: text_encoders");
                sb.AppendLine("  text_encoders: text_encoders");
                sb.AppendLine("  vae: vae");
            }
        }

        sb.AppendLine("sydario_loras:");
        sb.AppendLine("  base_path: " + YamlQuote(modelsRoot));
        sb.AppendLine("  loras: |");
        sb.AppendLine("    loras");
        sb.AppendLine("    loras/loras");

        var yaml = sb.ToString();
        File.WriteAllText(yamlPath, yaml);

        var foundYamlPath = FindUnder(root, "extra_model_paths.yaml", "ComfyUI");
        if (!string.IsNullOrWhiteSpace(foundYamlPath))
            File.WriteAllText(foundYamlPath, yaml);
        else
        {
            var comfyUiDir = Directory.Exists(root)
                ? Directory.EnumerateDirectories(root, "ComfyUI", SearchOption.AllDirectories).FirstOrDefault()
                : null;
            if (!string.IsNullOrWhiteSpace(comfyUiDir))
                File.WriteAllText(Path.Combine(comfyUiDir, "extra_model_paths.yaml"), yaml);
        }

        return yamlPath;
    }

    public static async Task<HashSet<string>> GetObjectInfoNodeNamesAsync(CancellationToken ct)
        => await GetNodeTypesAsync(ct).ConfigureAwait(false);

    public static void InvalidateNodeCache() => _nodeTypes = null;

    private static async Task<HashSet<string>> GetNodeTypesAsync(CancellationToken ct)
        => await GetNodeTypesAsync(false, ct).ConfigureAwait(false);

    private static async Task<HashSet<string>> GetNodeTypesAsync(bool forceRefresh, CancellationToken ct)
    {
        if (!forceRefresh && _nodeTypes is { Count: > 0 }) return _nodeTypes!;
        using var resp = await Http.GetAsync(BaseUrl + "/object_info", ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var prop in doc.RootElement.EnumerateObject())
            set.Add(prop.Name);
        _nodeTypes = set;
        return set;
    }

    private static async Task<string> UploadImageAsync(string path, CancellationToken ct)
    {
        using var form = new MultipartFormDataContent();
        await using var fs = File.OpenRead(path);
        var content = new StreamContent(fs);
        form.Add(content, "image", Path.GetFileName(path));
        form.Add(new StringContent("true"), "overwrite");

        using var resp = await Http.PostAsync(BaseUrl + "/upload/image", form, ct).ConfigureAwait(false);
        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException("上传参考图失败: " + Trunc(body, 200));

        using var doc = JsonDocument.Parse(body);
        var name = doc.RootElement.TryGetProperty("name", out var n) ? n.GetString() : Path.GetFileName(path);
        return name ?? Path.GetFileName(path);
    }

    private static string? FindUnder(string? root, string fileName, params string[] preferParent)
    {
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            return null;

        var all = Directory.EnumerateFiles(root, fileName, SearchOption.AllDirectories).ToList();
        foreach (var pref in preferParent)
        {
            var hit = all.FirstOrDefault(p =>
                p.Contains(Path.DirectorySeparatorChar + pref + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                p.Contains("/" + pref + "/", StringComparison.OrdinalIgnoreCase));
            if (hit != null) return hit;
        }

        return all.FirstOrDefault();
    }

    private static string SanitizeYamlKey(string name)
        => new(name.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());

    private static string YamlQuote(string path)
        => "\"" + path.Replace('\\', '/').Replace("\"", "\\\"") + "\"";

    private static List<string> TryCopyOutputs(
        string historyJson,
        ISydarioDataPaths paths,
        Guid jobId,
        ILogger? logger)
    {
        var generated = ImageGenPaths.GeneratedDir(paths);
        Directory.CreateDirectory(generated);
        var saved = new List<string>();
        try
        {
            using var doc = JsonDocument.Parse(historyJson);
            foreach (var promptProp in doc.RootElement.EnumerateObject())
            {
                if (!promptProp.Value.TryGetProperty("outputs", out var outputs)) continue;
                foreach (var node in outputs.EnumerateObject())
                {
                    if (!node.Value.TryGetProperty("images", out var images)) continue;
                    foreach (var img in images.EnumerateArray())
                    {
                        string? file = img.TryGetProperty("filename", out var fn) ? fn.GetString() : null;
                        string sub = img.TryGetProperty("subfolder", out var sf) ? sf.GetString() ?? "" : "";
                        string? type = img.TryGetProperty("type", out var tp) ? tp.GetString() : "output";
                        if (string.IsNullOrWhiteSpace(file)) continue;

                        var src = GuessComfyFile(paths, type ?? "output", sub ?? "", file);
                        if (src == null || !File.Exists(src)) continue;
                        var dest = Path.Combine(generated, $"{jobId:N}-{saved.Count:00}{Path.GetExtension(file)}");
                        File.Copy(src, dest, overwrite: true);
                        saved.Add(dest);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logger?.LogDebug(ex, "解析 Comfy history 失败");
        }

        return saved;
    }

    private static string? GuessComfyFile(ISydarioDataPaths paths, string type, string sub, string file)
    {
        var root = ImageGenPaths.RuntimeDir(paths);
        if (!Directory.Exists(root)) return null;
        var name = Path.GetFileName(file);
        foreach (var dir in Directory.EnumerateDirectories(root, type, SearchOption.AllDirectories))
        {
            var candidate = Path.Combine(dir, sub ?? "", name);
            if (File.Exists(candidate)) return candidate;
        }

        return Directory.EnumerateFiles(root, name, SearchOption.AllDirectories).FirstOrDefault();
    }

    private static string Trunc(string s, int n) => s.Length <= n ? s : s[..n] + "…";
}
