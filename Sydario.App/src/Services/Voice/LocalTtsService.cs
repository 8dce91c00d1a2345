/*
 * Speaks text aloud locally. It first runs a Piper executable found under an install directory,
 * which writes a temporary WAV that is then played; otherwise it uses System.Speech, loaded by
 * reflection. The constructor discovers Piper and sets up the synthesizer. Each SpeakAsync call
 * stops any current speech, rediscovers Piper and runs one utterance on a pool thread. The running
 * Piper process is shared through _piperProcess: Stop swaps it out and kills it, and the speaking
 * call compares against it to tell an interruption from a failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Media;
using System.Xml.Linq;
using WslContainerd.Logging.Abstractions;

namespace Sydario.App.Services.Voice;

/// <summary>
/// 本地 TTS（自然语音）—— 优先 Piper 神经网络语音，回退 System.Speech。
///
/// 实现细节：System.Speech 通过反射动态加载；
/// 允许随时打断（再次播报或调用 Stop 时取消合成与播放）。
/// </summary>
public sealed class LocalTtsService : IDisposable
{
    private readonly IWslContainerdLogger _logger;
    private readonly string? _piperInstallDir;

    /// <summary>
    /// Reflection handles to the System.Speech synthesizer. _sapiAvailable becomes true only after
    /// both exist, and every SAPI path checks all three.
    /// </summary>
    private object? _synthesizer;
    private Type? _synthType;
    private bool _sapiAvailable;
    /// <summary>
    /// Voice picked once by PreferNaturalVoice; null means the synthesizer's default voice.
    /// </summary>
    private string? _selectedVoiceName;

    private string? _piperExe;
    private string? _piperVoiceOnnx;
    /// <summary>
    /// Piper process of the utterance being synthesised, or null. Stop swaps it out atomically, and
    /// TrySpeakWithPiper clears it only if it still holds its own process.
    /// </summary>
    private Process? _piperProcess;
    private SoundPlayer? _soundPlayer;

    public LocalTtsService(IWslContainerdLogger logger, string? piperInstallDir = null)
    {
        _logger = logger;
        _piperInstallDir = piperInstallDir;
        // Piper is discovered first so TryInitSynthesizer can check UsesPiper before logging that
        // SAPI is the active or only engine.
        TryDiscoverPiper();
        TryInitSynthesizer();
    }

    /// <summary>
    /// IsAvailable needs only the Piper exe, while UsesPiper also needs a voice model. With an exe,
    /// no model and no SAPI, SpeakAsync runs but produces no sound.
    /// </summary>
    public bool IsAvailable => _piperExe is not null || _sapiAvailable;

    public bool UsesPiper => _piperExe is not null && _piperVoiceOnnx is not null;

    /// <summary>异步朗读；Piper 失败时回退 System.Speech。</summary>
    public Task SpeakAsync(string text, CancellationToken cancellationToken = default)
    {
        if (!IsAvailable || string.IsNullOrWhiteSpace(text))
        {
            return Task.CompletedTask;
        }

        var speakText = text.Trim();
        // Text is trimmed and capped at 2000 characters, so a 2500-character message speaks only
        // its first 2000.
        if (speakText.Length > 2000)
        {
            speakText = speakText[..2000];
        }

        return Task.Run(() =>
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Earlier speech is stopped first, so a new call interrupts the old one instead of
                // queueing after it.
                Stop();

                // Discovery is forced on every call, so a Piper install that appears after startup
                // is used without a restart.
                TryDiscoverPiper(force: true);

                if (UsesPiper && TrySpeakWithPiper(speakText, cancellationToken))
                {
                    return;
                }

                _logger.LogInformation("TTS 回退 System.Speech（Piper 不可用或合成失败）");
                SpeakWithSapi(speakText);
            }
            catch (OperationCanceledException)
            {
                Stop();
            }
            catch (TargetInvocationException tie) when (tie.InnerException is OperationCanceledException)
            {
                Stop();
            }
            catch (Exception ex)
            {
                // Other errors are only logged; the returned task still completes normally.
                _logger.LogWarning("TTS 播报失败: {Message}", ex.Message);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Interrupts every output path: it stops and disposes the WAV player, kills the Piper process
    /// tree and cancels queued SAPI speech. Each step swallows its own errors, so one failure does
    /// not skip the rest.
    /// </summary>
    public void Stop()
    {
        try
        {
            _soundPlayer?.Stop();
            _soundPlayer?.Dispose();
            _soundPlayer = null;
        }
        catch
        {
            /* ignore */
        }

        // The process leaves the field before it is killed, so the call that started it sees that
        // it is no longer current as soon as it wakes.
        var process = Interlocked.Exchange(ref _piperProcess, null);
        try
        {
            if (process is { HasExited: false })
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
            /* ignore */
        }
        finally
        {
            process?.Dispose();
        }

        if (_sapiAvailable && _synthesizer is not null && _synthType is not null)
        {
            try
            {
                _synthType.GetMethod("SpeakAsyncCancelAll")?.Invoke(_synthesizer, null);
            }
            catch
            {
                /* ignore */
            }
        }
    }

    public void RefreshPiperDiscovery() => TryDiscoverPiper(force: true);

    /// <summary>
    /// Without force, an earlier successful discovery is kept. A blank or missing install directory
    /// returns without clearing earlier results.
    /// </summary>
    private void TryDiscoverPiper(bool force = false)
    {
        try
        {
            if (!force && _piperExe is not null && _piperVoiceOnnx is not null)
            {
                return;
            }

            var root = _piperInstallDir;
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                return;
            }

            // Prefers a piper.exe that has espeak-ng-data beside it, then the shortest path. For
            // example, root\bin\piper.exe with that folder wins over root\piper.exe without it.
            _piperExe = Directory.EnumerateFiles(root, "piper.exe", SearchOption.AllDirectories)
                .Select(p => new
                {
                    Path = p,
                    HasEspeak = Directory.Exists(Path.Combine(Path.GetDirectoryName(p)!, "espeak-ng-data"))
                })
                .OrderByDescending(x => x.HasEspeak)
                .ThenBy(x => x.Path.Length)
                .Select(x => x.Path)
                .FirstOrDefault();

            // Prefers models whose path contains zh_CN, then the shortest path; any match ending
            // in .json is dropped.
            _piperVoiceOnnx = Directory.EnumerateFiles(root, "*.onnx", SearchOption.AllDirectories)
                .Where(p => !p.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(p => p.Contains("zh_CN", StringComparison.OrdinalIgnoreCase))
                .ThenBy(p => p.Length)
                .FirstOrDefault();

            if (_piperExe is not null && _piperVoiceOnnx is not null)
            {
                var exeDir = Path.GetDirectoryName(_piperExe)!;
                var hasEspeak = Directory.Exists(Path.Combine(exeDir, "espeak-ng-data"));
                _logger.LogInformation(
                    "TTS 已启用（Piper），exe={Exe} voice={Voice} espeak={HasEspeak}",
                    _piperExe, Path.GetFileName(_piperVoiceOnnx), hasEspeak);
                if (!hasEspeak)
                {
                    _logger.LogWarning("Piper 旁缺少 espeak-ng-data，合成可能失败并回退系统语音；请重新打包/下载 piper-zh-cn");
                }
            }
        }
        catch (Exception ex)
        {
            // On failure both paths are cleared, so UsesPiper stays false until a later discovery
            // succeeds.
            _logger.LogDebug("Piper 探测失败: {Message}", ex.Message);
            _piperExe = null;
            _piperVoiceOnnx = null;
        }
    }

    /// <summary>
    /// Returns true when the text was played, or when Stop or a newer call took over the process;
    /// false tells the caller to fall back to SAPI. Text goes to piper on standard input as UTF-8
    /// without a BOM, and the unique temp WAV is deleted in finally.
    /// </summary>
    private bool TrySpeakWithPiper(string text, CancellationToken cancellationToken)
    {
        if (_piperExe is null || _piperVoiceOnnx is null)
        {
            TryDiscoverPiper(force: true);
        }

        if (_piperExe is null || _piperVoiceOnnx is null)
        {
            return false;
        }

        var wavPath = Path.Combine(Path.GetTempPath(), $"sydario-piper-{Guid.NewGuid():N}.wav");
        Process? process = null;
        try
        {
            var workDir = Path.GetDirectoryName(_piperExe)!;
            var psi = new ProcessStartInfo
            {
                FileName = _piperExe,
                WorkingDirectory = workDir,
                Arguments = $"--model \"{_piperVoiceOnnx}\" --output_file \"{wavPath}\"",
                RedirectStandardInput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardInputEncoding = new UTF8Encoding(false)
            };

            process = Process.Start(psi);
            // Published before any waiting so Stop can find and kill it.
            _piperProcess = process;
            if (process is null)
            {
                return false;
            }

            // stderr is read in the background so piper never blocks on a full pipe.
            var stderrTask = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(text);
            process.StandardInput.Close();

            // Piper gets 60 seconds. On timeout the process tree is killed and false sends the
            // text to SAPI.
            if (!process.WaitForExit(60_000))
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                    /* ignore */
                }

                return false;
            }

            // WaitForExit ignores the token, so cancellation is only noticed here, after piper has
            // exited.
            cancellationToken.ThrowIfCancellationRequested();

            // If Stop or a newer utterance ended this process, the call counts as handled.
            if (!ReferenceEquals(_piperProcess, process))
            {
                return true;
            }

            // Output under 44 bytes, the size of a standard WAV header alone, counts as no audio.
            if (process.ExitCode != 0 || !File.Exists(wavPath) || new FileInfo(wavPath).Length < 44)
            {
                var err = "";
                try
                {
                    err = stderrTask.GetAwaiter().GetResult();
                }
                catch
                {
                    /* ignore */
                }

                _logger.LogWarning("Piper 合成失败 exit={Code} err={Err}", process.ExitCode, err);
                return false;
            }

            _logger.LogInformation("TTS 使用 Piper 神经语音播报 ({Bytes} bytes wav)", new FileInfo(wavPath).Length);
            // Kept in the field so Stop can stop and dispose it while PlaySync blocks this thread.
            _soundPlayer = new SoundPlayer(wavPath);
            _soundPlayer.PlaySync();
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning("Piper 播报异常，回退 SAPI: {Message}", ex.Message);
            // An exception counts as handled only if the process started and has since been taken
            // by Stop, so an interruption does not make the caller speak the text again with SAPI.
            return process is not null && !ReferenceEquals(_piperProcess, process);
        }
        finally
        {
            try
            {
                if (File.Exists(wavPath))
                {
                    File.Delete(wavPath);
                }
            }
            catch
            {
                /* ignore */
            }

            process?.Dispose();
            // Clears the field only if it still holds this process, leaving a newer utterance's
            // process in place.
            Interlocked.CompareExchange(ref _piperProcess, null, process);
        }
    }

    /// <summary>
    /// Speaks synchronously by reflection. It prefers SpeakSsml with the chosen voice and falls
    /// back to plain Speak; it returns silently if SAPI never initialised.
    /// </summary>
    private void SpeakWithSapi(string speakText)
    {
        if (!_sapiAvailable || _synthesizer is null || _synthType is null)
        {
            return;
        }

        _synthType.GetMethod("SpeakAsyncCancelAll")?.Invoke(_synthesizer, null);

        TrySetProp(_synthesizer, "Rate", -2);
        TrySetProp(_synthesizer, "Volume", 100);

        if (!string.IsNullOrWhiteSpace(_selectedVoiceName))
        {
            try
            {
                _synthType.GetMethod("SelectVoice", new[] { typeof(string) })?
                    .Invoke(_synthesizer, new object[] { _selectedVoiceName! });
            }
            catch
            {
                /* ignore */
            }
        }

        var ssml = BuildSsml(speakText, _selectedVoiceName);
        var speakSsml = _synthType.GetMethod("SpeakSsml", new[] { typeof(string) });
        if (speakSsml is not null)
        {
            speakSsml.Invoke(_synthesizer, new object[] { ssml });
        }
        else
        {
            _synthType.GetMethod("Speak", new[] { typeof(string) })?
                .Invoke(_synthesizer, new object[] { speakText });
        }
    }

    /// <summary>
    /// Resolves System.Speech by its assembly-qualified name at runtime, so a missing assembly only
    /// disables SAPI. Any failure leaves _sapiAvailable false.
    /// </summary>
    private void TryInitSynthesizer()
    {
        try
        {
            _synthType = Type.GetType("System.Speech.Synthesis.SpeechSynthesizer, System.Speech");
            if (_synthType is null)
            {
                if (!UsesPiper)
                {
                    _logger.LogInformation("System.Speech 不可用，且未找到 Piper，TTS 已禁用。");
                }
                return;
            }

            _synthesizer = Activator.CreateInstance(_synthType);
            if (_synthesizer is null)
            {
                return;
            }

            TrySetProp(_synthesizer, "Rate", -2);
            TrySetProp(_synthesizer, "Volume", 100);

            _selectedVoiceName = PreferNaturalVoice(_synthesizer, _synthType);
            _sapiAvailable = true;
            if (!UsesPiper)
            {
                _logger.LogInformation("TTS 已启用（System.Speech），音色={Voice}",
                    string.IsNullOrWhiteSpace(_selectedVoiceName) ? "(default)" : _selectedVoiceName);
            }
        }
        catch (Exception ex)
        {
            _logger.LogInformation("System.Speech 初始化失败: {Message}", ex.Message);
            _sapiAvailable = false;
        }
    }

    /// <summary>
    /// Scores each enabled installed voice and returns the highest, with ties broken by name. A
    /// Chinese culture adds 100, neural/online/natural in the name adds 50, the listed names add 20
    /// or 30, female adds 5, and the last listed names subtract 30. For example, a female zh-CN
    /// voice whose name contains huihui scores 100+20+5 = 125.
    /// </summary>
    private static string? PreferNaturalVoice(object synth, Type synthType)
    {
        try
        {
            var installed = synthType.GetMethod("GetInstalledVoices", Type.EmptyTypes)?.Invoke(synth, null)
                as IEnumerable;
            if (installed is null)
            {
                return null;
            }

            var candidates = new List<(string Name, int Score)>();

            foreach (var voiceObj in installed)
            {
                if (voiceObj is null)
                {
                    continue;
                }

                var enabled = voiceObj.GetType().GetProperty("Enabled")?.GetValue(voiceObj) as bool?;
                // Only an explicit false skips a voice; if Enabled can't be read, the voice is
                // kept.
                if (enabled == false)
                {
                    continue;
                }

                var voiceInfo = voiceObj.GetType().GetProperty("VoiceInfo")?.GetValue(voiceObj);
                if (voiceInfo is null)
                {
                    continue;
                }

                var name = voiceInfo.GetType().GetProperty("Name")?.GetValue(voiceInfo) as string;
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                var culture = voiceInfo.GetType().GetProperty("Culture")?.GetValue(voiceInfo)
                    as System.Globalization.CultureInfo;
                var gender = voiceInfo.GetType().GetProperty("Gender")?.GetValue(voiceInfo)?.ToString() ?? "";

                var score = 0;
                var n = name.ToLowerInvariant();

                if (culture is not null && (culture.TwoLetterISOLanguageName.Equals("zh", StringComparison.OrdinalIgnoreCase)
                    || culture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase)))
                {
                    score += 100;
                }

                if (n.Contains("neural") || n.Contains("online") || n.Contains("natural"))
                {
                    score += 50;
                }

                if (n.Contains("huihui") || n.Contains("yaoyao") || n.Contains("kangkang"))
                {
                    score += 20;
                }

                if (n.Contains("xiaoxiao") || n.Contains("yunxi") || n.Contains("xiaoyi"))
                {
                    score += 30;
                }

                if (gender.Contains("Female", StringComparison.OrdinalIgnoreCase))
                {
                    score += 5;
                }

                if (n.Contains("microsoft server") || n.Contains("sam"))
                {
                    score -= 30;
                }

                candidates.Add((name, score));
            }

            // With no candidates, FirstOrDefault yields a default tuple whose Name is null, so the
            // default voice is used.
            return candidates
                .OrderByDescending(x => x.Score)
                .ThenBy(x => x.Name)
                .FirstOrDefault().Name;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds one-line SSML in zh-CN with rate -10%, and adds a voice element only when a name is
    /// given. The text is added as element content, so characters such as &lt; and &amp; are
    /// escaped rather than read as markup.
    /// </summary>
    private static string BuildSsml(string text, string? voiceName)
    {
        var ns = XNamespace.Get("http://www.w3.org/2001/10/synthesis");
        var speak = new XElement(
            ns + "speak",
            new XAttribute(XNamespace.Xml + "lang", "zh-CN"),
            new XAttribute("version", "1.0"));

        var prosody = new XElement(
            ns + "prosody",
            new XAttribute("rate", "-10%"),
            new XAttribute("pitch", "0%"),
            text);

        if (!string.IsNullOrWhiteSpace(voiceName))
        {
            var voice = new XElement(
                ns + "voice",
                new XAttribute("name", voiceName),
                prosody);
            speak.Add(voice);
        }
        else
        {
            speak.Add(prosody);
        }

        return speak.ToString(SaveOptions.DisableFormatting);
    }

    private static void TrySetProp(object target, string name, object value)
    {
        try
        {
            target.GetType().GetProperty(name)?.SetValue(target, value);
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// After Dispose, SAPI is off, but a discovered Piper still keeps IsAvailable true.
    /// </summary>
    public void Dispose()
    {
        Stop();
        if (_synthesizer is IDisposable d)
        {
            try
            {
                d.Dispose();
            }
            catch
            {
                /* ignore */
            }
        }

        _synthesizer = null;
        _synthType = null;
        _sapiAvailable = false;
    }
}
