/*
 * Tests the chat pane's two voice directions over the program's service container. The first test
 * copies the repository's stubs/piper tree into the folder PiperTtsBootstrap resolves. It builds
 * LocalTtsService with WavCatcher as its logger, which grabs the newest temp WAV when Piper's
 * success line is logged, then checks the header and that the audio is long and loud enough. The
 * second test pulls a model, saves it with the multimodal tag and makes it the default multimodal
 * model. It then records a phrase with espeak-ng, expects the transcription service to return that
 * phrase, and restores the previous default.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Sydario.App.Configuration;
using Sydario.App.DependencyInjection;
using Sydario.App.Services.Voice;
using Sydario.ModelManagement.Interfaces;
using Sydario.Tests.Ollama;
using Sydario.Tests.PostgreSQL;
using WslContainerd.Logging.Abstractions;
using Xunit;

namespace Sydario.Tests.App;

/// <summary>
/// The chat pane's voice (WPF, followed through InitializeChatSession, the speak button and the
/// transcript menu): LocalTtsService over the Piper stand-in (stubs/piper, copied where
/// PiperTtsBootstrap installs Piper), and OllamaSpeechTranscriptionService over the Ollama stand-in.
/// </summary>
[Collection("PostgreSQL")]
public sealed class VoiceJobTests(PostgreSQLFixture postgres) : IClassFixture<PostgreSQLFixture>
{
    /// <summary>
    /// Resolved once for the class by FindRepoRoot.
    /// </summary>
    private static readonly string RepoRoot = FindRepoRoot();

    [Fact]
    public async Task A_reply_spoken_through_Piper_gives_a_wav_of_speech()
    {
        // This test starts neither PostgreSQL nor the Ollama stub. It only resolves the data paths
        // and the logger.
        await using var provider = new ServiceCollection().AddApplicationServices().BuildServiceProvider();
        var installDir = PiperTtsBootstrap.ResolveInstallDir(provider.GetRequiredService<ISydarioDataPaths>());
        // As a Piper release unpacks: piper.exe with espeak-ng-data beside it, and a voice.
        var stub = Path.Combine(RepoRoot, "stubs", "piper");
        // Every file is copied with its subfolders kept, and overwrite lets repeated runs reuse
        // the folder. IsPresent must then accept this layout.
        foreach (var file in Directory.EnumerateFiles(stub, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(installDir, Path.GetRelativePath(stub, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
        Assert.True(PiperTtsBootstrap.IsPresent(installDir));

        // As InitializeChatSession builds it; the WAV is read when the service reports it made,
        // before it is played and deleted.
        var wav = new WavCatcher(provider.GetRequiredService<IWslContainerdLogger>());
        // WavCatcher is passed in as the logger, which is how the test gets at the WAV before the
        // service plays and deletes it.
        using var tts = new LocalTtsService(wav, installDir);
        Assert.True(tts.UsesPiper);
        await tts.SpeakAsync("Hello world, the weather is fine today.");

        // Bytes stays null if no Piper line was logged, and IsType then fails.
        var bytes = Assert.IsType<byte[]>(wav.Bytes);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
        Assert.Equal("WAVE", System.Text.Encoding.ASCII.GetString(bytes, 8, 4));
        // Skip(44) drops the standard 44-byte WAV header, and Chunk(2) turns each byte pair into a
        // little-endian 16-bit sample. For example, 0x10,0x27 gives 10000. A trailing odd byte
        // counts as 0.
        var samples = bytes.Skip(44).Chunk(2).Select(s => s.Length == 2 ? Math.Abs((int)BitConverter.ToInt16(s)) : 0).ToList();
        // The sample count must exceed 22050, as the failure message says.
        Assert.True(samples.Count > 22050, "under a second of audio");
        // A peak amplitude of 3000 or less fails the test as silence.
        Assert.True(samples.Max() > 3000, "silence");
    }

    [Fact]
    public async Task Speech_to_text_returns_the_text_of_a_recorded_wav()
    {
        OllamaTestHost.EnsureStub();
        await postgres.StartedAsync();
        await using var provider = new ServiceCollection().AddApplicationServices().BuildServiceProvider();
        // The user's multimodal model, chosen in the model window.
        var model = OllamaTestHost.NewModel("asr");
        Assert.True(await provider.GetRequiredService<WslContainerd.Ollama.IOllamaService>().DownloadModelAsync(model));
        // The model is saved with the multimodal tag, the tag a multimodal model carries in the
        // model configuration.
        await provider.GetRequiredService<IModelConfigurationService>().SaveConfigurationAsync(new Sydario.ModelManagement.Models.ModelConfiguration
        {
            Id = model, Name = model, OllamaName = model, DownloadedAt = DateTime.UtcNow, FileSize = 1, Tags = new() { "multimodal" }
        });
        var preferences = provider.GetRequiredService<IUserPreferencesService>();
        var prefs = await preferences.GetUserPreferencesAsync();
        // The old default is kept for the finally block.
        var previous = prefs.DefaultMultimodalModelId;
        prefs.DefaultMultimodalModelId = model;
        await preferences.SaveUserPreferencesAsync(prefs);
        try
        {
            // A recording of someone saying "hello world" (espeak-ng as the speaker).
            var wavPath = Path.Combine(Path.GetTempPath(), $"sydtest-rec-{Guid.NewGuid():N}.wav");
            // espeak-ng must be on the PATH. -w writes the speech to wavPath, and WaitForExit
            // makes sure the file is complete before it is read.
            using (var p = Process.Start("espeak-ng", new[] { "-v", "en-us+m3", "-s", "150", "-w", wavPath, "hello world" })!)
                p.WaitForExit();
            var bytes = File.ReadAllBytes(wavPath);
            // The recording is held in memory, so its temp file can go at once.
            File.Delete(wavPath);

            // As the pane: ISpeechTranscriptionService if registered, else built from the services.
            var asr = provider.GetService<ISpeechTranscriptionService>()
                ?? ActivatorUtilities.CreateInstance<OllamaSpeechTranscriptionService>(provider);
            Assert.Equal("hello world", await asr.TranscribeAsync(bytes));
        }
        finally
        {
            // The preferences are read afresh before the old multimodal default is put back and
            // saved.
            prefs = await preferences.GetUserPreferencesAsync();
            prefs.DefaultMultimodalModelId = previous;
            await preferences.SaveUserPreferencesAsync(prefs);
        }
    }

    /// <summary>Passes every line on; when LocalTtsService reports the Piper WAV made, reads it from the temp folder.</summary>
    private sealed class WavCatcher(IWslContainerdLogger inner) : IWslContainerdLogger
    {
        public byte[]? Bytes { get; private set; }

        public void LogInformation(string message, params object[] args)
        {
            // An ordinal prefix match on Piper's success line triggers the read. The newest
            // sydario-piper-*.wav in the temp folder, by last write time, is taken. First throws
            // if there is none. The line is always passed on afterwards.
            if (message.StartsWith("TTS 使用 Piper", StringComparison.Ordinal))
                Bytes = File.ReadAllBytes(Directory.EnumerateFiles(Path.GetTempPath(), "sydario-piper-*.wav")
                    .OrderByDescending(File.GetLastWriteTimeUtc).First());
            inner.LogInformation(message, args);
        }

        /// <summary>
        /// Every other level goes straight to the wrapped logger.
        /// </summary>
        public void LogDebug(string message, params object[] args) => inner.LogDebug(message, args);
        public void LogWarning(string message, params object[] args) => inner.LogWarning(message, args);
        public void LogError(string message, params object[] args) => inner.LogError(message, args);
        public void LogError(Exception exception, string message, params object[] args) => inner.LogError(exception, message, args);
        public void LogCritical(string message, params object[] args) => inner.LogCritical(message, args);
        public void LogCritical(Exception exception, string message, params object[] args) => inner.LogCritical(exception, message, args);
        public bool IsEnabled(WslContainerdLogLevel level) => inner.IsEnabled(level);
    }

    private static string FindRepoRoot()
    {
        // Walks up from the test output folder to the first folder that holds Sydario.slnx. If
        // none is found, dir ends as null and the ! dereference throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Sydario.slnx"))) dir = dir.Parent;
        return dir!.FullName;
    }
}
