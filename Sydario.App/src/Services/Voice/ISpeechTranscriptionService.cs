/*
 * Transcribes a whole in-memory WAV buffer to text in one async call, with optional cancellation.
 */
namespace Sydario.App.Services.Voice;

/// <summary>将 WAV 音频转写为文本。</summary>
public interface ISpeechTranscriptionService
{
    Task<string> TranscribeAsync(byte[] wavBytes, CancellationToken cancellationToken = default);
}
