/*
 * Turns a WAV recording into text, first by sending the audio to an Ollama model and otherwise by
 * Windows dictation. TranscribeAsync drives the flow: ResolveAsrModelAsync picks a model name from
 * the model configurations, the user's multimodal preference or Ollama's own model list, then
 * TryTranscribeViaOllamaAsync tries a chat request followed by a generate request. If neither
 * yields text, TryTranscribeViaWindowsSpeech runs the recognizer over a temporary WAV file once
 * per candidate culture. Every text path passes through SanitizeTranscript, which turns empty,
 * noise-only or refusal-like replies into null, so a null from any stage means the next stage is
 * tried.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Speech.Recognition;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Sydario.ModelManagement.Interfaces;
using Sydario.ModelManagement.Models;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Ollama;

namespace Sydario.App.Services.Voice;

/// <summary>
/// 优先经 Ollama 多模态大模型转写（ASR 路径）。
/// 若 Ollama 侧无法产出文本，则回退 <see cref="SpeechRecognitionEngine"/>（Windows Speech 听写 API）。
/// </summary>
public sealed class OllamaSpeechTranscriptionService : ISpeechTranscriptionService
{
    private readonly IOllamaInferenceManager _inference;
    /// <summary>
    /// The last three dependencies are optional and may be null; each use checks for null, and a
    /// missing one only narrows the model search.
    /// </summary>
    private readonly IOllamaService _ollamaService;
    private readonly IUserPreferencesService _userPreferences;
    private readonly IModelConfigurationService _modelConfiguration;
    private readonly IWslContainerdLogger _logger;

    public OllamaSpeechTranscriptionService(
        IOllamaInferenceManager inference,
        IWslContainerdLogger logger,
        IOllamaService ollamaService = null,
        IUserPreferencesService userPreferences = null,
        IModelConfigurationService modelConfiguration = null)
    {
        _inference = inference ?? throw new ArgumentNullException(nameof(inference));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _ollamaService = ollamaService;
        _userPreferences = userPreferences;
        _modelConfiguration = modelConfiguration;
    }

    /// <summary>
    /// Returns the first non-blank transcript from Ollama and then Windows dictation, or null when
    /// both fail or the input is too short.
    /// </summary>
    public async Task<string> TranscribeAsync(byte[] wavBytes, CancellationToken cancellationToken = default)
    {
        // 44 bytes is the size of a canonical RIFF/WAV header, so anything shorter cannot hold
        // audio samples and yields null without calling any model.
        if (wavBytes == null || wavBytes.Length < 44)
        {
            return null;
        }

        // Cancellation is checked only at the start of model resolution, and it is rethrown to the
        // caller; a blank model name skips the Ollama path entirely.
        var model = await ResolveAsrModelAsync(cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(model))
        {
            var viaOllama = await TryTranscribeViaOllamaAsync(model, wavBytes, cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(viaOllama))
            {
                _logger.LogInformation("ASR 成功（Ollama/{Model}）：{Preview}", model, Truncate(viaOllama, 48));
                return viaOllama;
            }

            _logger.LogInformation("ASR Ollama 路径未产出文本（模型 {Model}）；回退 Windows 听写。", model);
        }
        else
        {
            _logger.LogInformation("ASR：未解析到多模态/Whisper 模型，直接使用 Windows 听写。");
        }

        // The recognizer blocks, so it runs on a pool thread; the token only stops the task from
        // starting and does not stop a recognition that is already running.
        var viaSpeech = await Task.Run(() => TryTranscribeViaWindowsSpeech(wavBytes), cancellationToken)
            .ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(viaSpeech))
        {
            _logger.LogInformation("ASR 成功（Windows Speech）：{Preview}", Truncate(viaSpeech, 48));
            return viaSpeech;
        }

        _logger.LogWarning("ASR 转写失败：Ollama 与 Windows 听写均无结果。");
        return null;
    }

    private async Task<string> TryTranscribeViaOllamaAsync(string model, byte[] wavBytes, CancellationToken cancellationToken)
    {
        // A GUID-based name keeps concurrent calls from sharing a temporary file, and the finally
        // block removes it on every exit path.
        var tempPath = Path.Combine(Path.GetTempPath(), $"sydario-asr-{Guid.NewGuid():N}.wav");
        try
        {
            await Task.Run(() => File.WriteAllBytes(tempPath, wavBytes), cancellationToken).ConfigureAwait(false);
            // The audio is sent base64-encoded in the Images list, and both request shapes below
            // carry this same payload.
            var b64 = Convert.ToBase64String(wavBytes);

            var request = new OllamaChatRequest
            {
                Model = model,
                Scenario = "语音转写/ASR",
                Stream = false,
                Think = false,
                Temperature = 0.1f,
                NumPredict = 256,
                KeepAlive = "30m",
                Messages = new List<OllamaChatMessage>
                {
                    new()
                    {
                        Role = "system",
                        Content = "你是语音转写引擎。只输出用户说话的纯文本转写，不要解释、不要标点说明、不要加引号。"
                    },
                    new()
                    {
                        Role = "user",
                        Content = "请转写这段语音为文字。",
                        Images = new List<string> { b64 }
                    }
                }
            };

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(TimeSpan.FromSeconds(90));

            OllamaChatResponse response;
            try
            {
                // If the chat call throws, the Ollama path ends with null and the generate retry
                // is skipped; only an empty or filtered reply reaches the retry.
                response = await _inference.ChatAsync(request).ConfigureAwait(false);
            }
            catch (Exception chatEx)
            {
                _logger.LogWarning("ASR Ollama chat 失败: {Message}", chatEx.Message);
                return null;
            }

            var text = SanitizeTranscript(response?.Message?.Content);
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            // Second attempt with the same model and audio through the generate endpoint, used
            // when chat returned nothing usable after sanitizing.
            try
            {
                var generateReq = new OllamaGenerateRequest
                {
                    Model = model,
                    Scenario = "语音转写/ASR-generate",
                    Prompt = "Transcribe the speech in the audio to plain text only.",
                    Temperature = 0.1f,
                    NumPredict = 256,
                    Think = false,
                    KeepAlive = "30m",
                    Images = new List<string> { b64 }
                };

                var gen = await _inference.GenerateTextAsync(generateReq).ConfigureAwait(false);
                return SanitizeTranscript(gen?.Response);
            }
            catch (Exception genEx)
            {
                _logger.LogDebug("ASR Ollama generate 回退失败: {Message}", genEx.Message);
                return null;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("ASR Ollama 转写异常: {Message}", ex.Message);
            return null;
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the transcript or the null
            // already being returned.
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
                // ignore
            }
        }
    }

    /// <summary>
    /// Returns the first sanitized result across the candidate cultures, or null if every culture
    /// throws or recognizes nothing.
    /// </summary>
    private static string TryTranscribeViaWindowsSpeech(byte[] wavBytes)
    {
        var path = Path.Combine(Path.GetTempPath(), $"sydario-win-asr-{Guid.NewGuid():N}.wav");
        try
        {
            File.WriteAllBytes(path, wavBytes);

            foreach (var culture in CandidateCultures())
            {
                try
                {
                    // Throws when no recognizer is installed for the culture; the catch below then
                    // moves on to the next culture.
                    using var engine = new SpeechRecognitionEngine(culture);
                    engine.LoadGrammar(new DictationGrammar());
                    engine.SetInputToWaveFile(path);
                    // Recognition gives up after 2 seconds of initial silence or 2 seconds of
                    // unrecognised sound, and it ends an utterance after 1.2 seconds of trailing
                    // silence.
                    engine.InitialSilenceTimeout = TimeSpan.FromSeconds(2);
                    engine.BabbleTimeout = TimeSpan.FromSeconds(2);
                    engine.EndSilenceTimeout = TimeSpan.FromSeconds(1.2);

                    // Recognize performs a single recognition over the file and returns null if
                    // nothing is recognized within 45 seconds.
                    var result = engine.Recognize(TimeSpan.FromSeconds(45));
                    var text = SanitizeTranscript(result?.Text);
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        return text;
                    }
                }
                catch (Exception)
                {
                    // try next culture
                }
            }

            return null;
        }
        finally
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // ignore
            }
        }
    }

    /// <summary>
    /// Lazily yields the Chinese tags first, then the English ones, then the current UI culture and
    /// the invariant culture. Tags the runtime rejects are skipped, and the last two may repeat an
    /// earlier culture, which is then tried again.
    /// </summary>
    private static IEnumerable<System.Globalization.CultureInfo> CandidateCultures()
    {
        foreach (var tag in new[] { "zh-CN", "zh-Hans", "zh", "en-US", "en" })
        {
            System.Globalization.CultureInfo culture = null;
            try
            {
                culture = System.Globalization.CultureInfo.GetCultureInfo(tag);
            }
            catch
            {
                // skip
            }

            if (culture != null)
            {
                yield return culture;
            }
        }

        yield return System.Globalization.CultureInfo.CurrentUICulture;
        yield return System.Globalization.CultureInfo.InvariantCulture;
    }

    /// <summary>
    /// Picks the model in this order: the user's multimodal preference if it is installed, then the
    /// first installed model tagged multimodal, then the first installed model with whisper in its
    /// Ollama name or display name, and last the Ollama model list. Any exception after the
    /// cancellation check falls back to that list.
    /// </summary>
    private async Task<string> ResolveAsrModelAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            if (_modelConfiguration == null)
            {
                return await ResolveWhisperLikeFromOllamaListAsync().ConfigureAwait(false);
            }

            var all = await _modelConfiguration.GetAllConfigurationsAsync().ConfigureAwait(false);
            // A configuration counts as installed when it has an Ollama name and either is flagged
            // installed or has a download date plus an existing storage file or a positive file
            // size.
            var installed = all
                .Where(m => !string.IsNullOrWhiteSpace(m.OllamaName)
                            && (m.IsInstalled || (m.DownloadedAt.HasValue
                                                  && !string.IsNullOrWhiteSpace(m.StoragePath)
                                                  && File.Exists(m.StoragePath))
                                || (m.DownloadedAt.HasValue && m.FileSize > 0)))
                .ToList();

            if (_userPreferences != null)
            {
                var prefs = await _userPreferences.GetUserPreferencesAsync().ConfigureAwait(false);
                var byPref = MatchInstalled(installed, prefs.DefaultMultimodalModelId);
                if (!string.IsNullOrWhiteSpace(byPref))
                {
                    _logger.LogInformation("ASR 使用功能模型-多模态: {Model}", byPref);
                    return byPref;
                }
            }

            var multimodal = installed.FirstOrDefault(m =>
                m.Tags.Any(t => string.Equals(t, "multimodal", StringComparison.OrdinalIgnoreCase)));
            if (multimodal != null)
            {
                return multimodal.OllamaName;
            }

            var whisper = installed.FirstOrDefault(m =>
                m.OllamaName.Contains("whisper", StringComparison.OrdinalIgnoreCase)
                || m.Name.Contains("whisper", StringComparison.OrdinalIgnoreCase));
            if (whisper != null)
            {
                return whisper.OllamaName;
            }

            return await ResolveWhisperLikeFromOllamaListAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug("解析 ASR 模型失败: {Message}", ex.Message);
            return await ResolveWhisperLikeFromOllamaListAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads the models array from Ollama's list JSON and returns the first omni name, else the
    /// first whisper name, else null; any service or parse failure also yields null.
    /// </summary>
    private async Task<string> ResolveWhisperLikeFromOllamaListAsync()
    {
        try
        {
            if (_ollamaService == null)
            {
                return null;
            }

            var json = await _ollamaService.ListModelsAsync().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("models", out var models)
                || models.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            string firstWhisper = null;
            string firstOmni = null;
            foreach (var item in models.EnumerateArray())
            {
                var name = item.TryGetProperty("name", out var n) ? n.GetString() : null;
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                if (name.Contains("whisper", StringComparison.OrdinalIgnoreCase) && firstWhisper == null)
                {
                    firstWhisper = name;
                }

                if ((name.Contains("omni", StringComparison.OrdinalIgnoreCase)
                     || name.Contains("qwen2.5-omni", StringComparison.OrdinalIgnoreCase))
                    && firstOmni == null)
                {
                    firstOmni = name;
                }
            }

            // Omni wins over whisper regardless of list order: for names whisper-small then
            // qwen2.5-omni:7b, firstWhisper is whisper-small, but qwen2.5-omni:7b is returned.
            return firstOmni ?? firstWhisper;
        }
        catch (Exception ex)
        {
            _logger.LogDebug("列举 Ollama 模型失败: {Message}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Trims the preference value and compares it, ignoring case, with each installed model's
    /// Ollama name, id or display name. It returns the Ollama name of the first match, or null.
    /// </summary>
    private static string MatchInstalled(IReadOnlyList<ModelConfiguration> installed, string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var id = raw.Trim();
        var found = installed.FirstOrDefault(m =>
            string.Equals(m.OllamaName, id, StringComparison.OrdinalIgnoreCase)
            || string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase)
            || string.Equals(m.Name, id, StringComparison.OrdinalIgnoreCase));
        return found?.OllamaName;
    }

    /// <summary>
    /// Matches strings made only of whitespace, punctuation and symbols, including the empty
    /// string.
    /// </summary>
    private static readonly Regex NoiseOnly = new(@"^[\s\p{P}\p{S}]*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Normalizes a raw model or recognizer reply and returns null when nothing that looks like
    /// speech remains.
    /// </summary>
    private static string SanitizeTranscript(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var text = raw.Trim();
        // Strips one leading label word together with its colon or whitespace; for 转写结果：“你好” the
        // label is removed here and the quotes on the next line, which leaves 你好.
        text = Regex.Replace(text, @"^(?:转写结果|识别结果|文本如下)[:：\s]*", "", RegexOptions.IgnoreCase);
        text = text.Trim().Trim('"', '\'', '「', '」', '“', '”');

        if (text.Length == 0 || NoiseOnly.IsMatch(text))
        {
            return null;
        }

        // Short replies containing both 无法 and 听 are treated as a refusal rather than a
        // transcript; replies of 40 characters or more are kept.
        if (text.Contains("无法", StringComparison.Ordinal)
            && text.Contains("听", StringComparison.Ordinal)
            && text.Length < 40)
        {
            return null;
        }

        // Caps the transcript at 2000 characters, so longer output keeps only its first 2000.
        const int maxLen = 2000;
        return text.Length <= maxLen ? text : text[..maxLen];
    }

    /// <summary>
    /// Shortens log previews: with max 48, a 60-character transcript becomes its first 48
    /// characters plus an ellipsis, and null or empty input gives an empty string.
    /// </summary>
    private static string Truncate(string s, int max)
    {
        if (string.IsNullOrEmpty(s))
        {
            return "";
        }

        return s.Length <= max ? s : s[..max] + "…";
    }
}
