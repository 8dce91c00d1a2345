using NAudio.Utils;
using NAudio.Wave;

namespace Sydario.App.Audio;

/// <summary>
/// Records the default microphone into an in-memory WAV (16 kHz, 16-bit mono) until stopped
/// or cancelled. Completed gets the WAV bytes and the length in milliseconds.
/// </summary>
public sealed class VoiceCapture : IDisposable
{
    private readonly WaveFormat _format = new(16000, 16, 1);
    private WaveInEvent? _waveIn;
    private MemoryStream? _buffer;
    private WaveFileWriter? _writer;
    private long _recordedBytes;
    private bool _cancelled;
    private TaskCompletionSource<bool>? _stopped;

    /// <summary>Raised on the capture thread with the WAV bytes and their duration.</summary>
    public event Action<byte[], int>? Completed;

    /// <summary>Raised when the recording is cancelled or the device fails.</summary>
    public event Action? Cancelled;

    /// <summary>Recorded length so far, raised with each buffer.</summary>
    public event Action<int>? Progress;

    public bool IsRecording => _waveIn is not null;

    public void Start()
    {
        if (_waveIn is not null) return;
        _cancelled = false;
        _recordedBytes = 0;
        _buffer = new MemoryStream();
        _writer = new WaveFileWriter(new IgnoreDisposeStream(_buffer), _format);
        _stopped = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _waveIn = new WaveInEvent { WaveFormat = _format, BufferMilliseconds = 100 };
        _waveIn.DataAvailable += OnDataAvailable;
        _waveIn.RecordingStopped += OnRecordingStopped;
        _waveIn.StartRecording();
    }

    /// <summary>Stops and raises Completed with what was recorded.</summary>
    public Task StopAsync() => StopCoreAsync(cancel: false);

    /// <summary>Stops and drops the recording (raises Cancelled).</summary>
    public Task CancelAsync() => StopCoreAsync(cancel: true);

    private Task StopCoreAsync(bool cancel)
    {
        var waveIn = _waveIn;
        var stopped = _stopped;
        if (waveIn is null || stopped is null) return Task.CompletedTask;
        _cancelled = cancel;
        waveIn.StopRecording();
        return stopped.Task;
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        _writer?.Write(e.Buffer, 0, e.BytesRecorded);
        _recordedBytes += e.BytesRecorded;
        Progress?.Invoke(DurationMs());
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        var waveIn = _waveIn;
        _waveIn = null;
        if (waveIn is not null)
        {
            waveIn.DataAvailable -= OnDataAvailable;
            waveIn.RecordingStopped -= OnRecordingStopped;
            waveIn.Dispose();
        }

        _writer?.Dispose();
        _writer = null;
        var bytes = _buffer?.ToArray() ?? Array.Empty<byte>();
        _buffer?.Dispose();
        _buffer = null;

        if (_cancelled || e.Exception is not null)
            Cancelled?.Invoke();
        else
            Completed?.Invoke(bytes, DurationMs());
        _stopped?.TrySetResult(true);
    }

    private int DurationMs() => (int)(_recordedBytes * 1000 / _format.AverageBytesPerSecond);

    public void Dispose()
    {
        _cancelled = true;
        _waveIn?.StopRecording();
    }
}
